/*
 * Keeps a registry from each ProfileDocument instance to its complete versioned profile (6, 7 or
 * 8), with locked accessors for the working, effective and durable forms. RememberComplete keeps
 * registered revisions unchanged and raises a per-profile revision high-water mark, which
 * NextProfileRevision uses to give out revisions. The file also queues saves, checks eligibility
 * and compares profiles. It runs portability reconciliation as tracked background work, ordered
 * one at a time by a semaphore. Its startup entry points open a Profile8, Profile7 or core
 * session, and only the Profile8 and core paths run startup restoration.
 */
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    public Task<PortabilityRecoveryResult> ReconcilePortabilityAsync(
        PortabilityRecoveryEntry entry,
        CancellationToken cancellation = default)
    {
        IProfile7PortabilityStore storage;
        lock (gate)
        {
            Open();
            // The Profile8 store is preferred over the Profile7 store, and having neither throws.
            storage = ApplicationStore8 ??
                ApplicationStore7 ??
                throw new InvalidOperationException("Complete Profile portability unavailable.");
            // Cover recovery is refused while a cover save or admission for the profile is
            // pending. It returns Uncertain without starting any work.
            if (entry.Kind is PortabilityRecoveryKind.ProfileCover1 &&
                (HasPendingCoverSave(entry.ProfileId) || coverAdmissions.Contains(entry.ProfileId)))
            {
                return Task.FromResult(new PortabilityRecoveryResult(
                    CommitOutcome.Uncertain,
                    "The accepted cover save remains owned by Application. Use Retry save in its workspace.",
                    null, null, null, null));
            }

            var work = Task.Run(async () =>
            {
                // The linked token ends the work on either caller cancellation or portability
                // shutdown.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, portabilityStopping.Token);
                var entered = false;
                try
                {
                    // `portabilityOrder` runs one reconciliation at a time. `entered` makes sure
                    // that a wait cancelled before entry does not release a slot it never took.
                    await portabilityOrder.WaitAsync(linked.Token).ConfigureAwait(false);
                    entered = true;
                    PortabilityRecoveryResult result;
                    if (storage is IProfile8ApplicationStore successor && Profile8LifecycleEnabled)
                    {
                        result = await successor.ReconcileProfile8PortabilityAsync(entry, linked.Token).ConfigureAwait(false);
                    }
                    else
                    {
                        result = await storage.ReconcilePortabilityAsync(entry, linked.Token).ConfigureAwait(false);
                    }
                    lock (gate)
                    {
                        // A committed result is published only while the session is open and only
                        // if the profile id is not already loaded. Profile7 results are published
                        // only when the Profile8 lifecycle is off.
                        if (!closing && result.Outcome == CommitOutcome.Committed && result.Profile8 is { } profile8 &&
                            !profiles.ContainsKey(profile8.Content.Id))
                        { PublishPortability8(profile8, false); }
                        if (!closing && !Profile8LifecycleEnabled && result.Outcome == CommitOutcome.Committed && result.Profile is { } profile7 &&
                            !profiles.ContainsKey(profile7.Content.Id))
                        { PublishPortability7(profile7, false); }
                    }
                    return result;
                }
                catch (OperationCanceledException) when (linked.IsCancellationRequested)
                {
                    return new PortabilityRecoveryResult(
                        CommitOutcome.Uncertain,
                        "Investigation cancelled; original receipt and destination remain retained.", null, null, null, null);
                }
                finally { if (entered) { portabilityOrder.Release(); } }
            });
            TrackAssetWork(work, entry.ProfileId);
            return work;
        }
    }
    public Task DeleteWorkspaceProfileAsync(WorkspaceCopyIntent intent)
    {
        lock (gate)
        {
            var context = new WorkspaceAuthoringContext(
                intent.Workspace, intent.WorkingRevision, null, null, null);
            // Workspace admission must pass, and its issues are joined into the exception message.
            var stale = WorkspaceAdmission(context);
            if (stale is not null)
            { throw new InvalidOperationException(string.Join(" ", stale.Issues.Select(i => i.Detail))); }
            // The effective revision must match the confirmed one. A missing effective profile
            // yields null, which fails against any confirmed revision.
            var currentRevision = effectiveProfiles.GetValueOrDefault(intent.Workspace.ProfileId)?.Revision;
            if (currentRevision != intent.EffectiveRevision)
            {
                throw new InvalidOperationException(
                    "The confirmed Profile changed. Reopen Delete from its current workspace.");
            }
            // The delete is started while the lock is held, and its task is returned as it is.
            return DeleteProfileAsync(intent.Workspace.ProfileId);
        }
    }
    public bool SuccessorLifecycleEnabled { get; }
    /// <summary>
    /// The lookup key is the document itself. A null document or an unregistered one returns null.
    /// </summary>
    private CompleteApplicationProfile? CompleteProfile(ProfileDocument? content)
        => content is not null && completeProfiles.TryGetValue(content, out var value) ? value : null;
    private ProfileAppearance? CompleteAppearance(ProfileDocument? content) => CompleteProfile(content)?.Appearance;
    private Profile6Document? Complete6(ProfileDocument? content)
        => CompleteProfile(content)?.Profile6;
    private Profile7Document? Complete7(ProfileDocument? content)
        => CompleteProfile(content)?.Profile7;
    private Profile8Document? Complete8(ProfileDocument? content)
        => CompleteProfile(content)?.Profile8;
    /// <summary>
    /// A registered profile reports its own validation error, and an unregistered document gets a
    /// fixed message.
    /// </summary>
    private string? CompleteProfileError(ProfileDocument? content)
        => CompleteProfile(content)?.ValidationError() ??
            (CompleteProfile(content) is null ? "An explicitly supported complete Profile value is required." : null);
    /// <summary>
    /// Registering the same content twice returns the earlier instance. A different format,
    /// appearance, cover or Behavior throws instead of replacing it.
    /// </summary>
    private CompleteApplicationProfile RememberComplete(CompleteApplicationProfile full)
    {
        if (completeProfiles.TryGetValue(full.Content, out var existing))
        {
            if (existing.FormatVersion != full.FormatVersion || existing.Appearance != full.Appearance ||
                existing.Cover != full.Cover || existing.Behavior != full.Behavior)
                throw new InvalidOperationException("An immutable Profile revision cannot change format, appearance, cover or Behavior.");
            return existing;
        }

        completeProfiles.Add(full.Content, full);
        // The high-water mark only rises, so a revision is never given out again even after its
        // document is replaced.
        profileRevisionHighWater[full.Content.Id] = Math.Max(profileRevisionHighWater.GetValueOrDefault(full.Content.Id), full.Content.Revision);
        return full;
    }
    private Profile6Document Remember6(Profile6Document full) => RememberComplete(full).Profile6;
    private Profile7Document Remember7(Profile7Document full) => RememberComplete(full).Profile7;
    private Profile8Document Remember8(Profile8Document full) => RememberComplete(full).Profile8;
    private void InheritAppearance(ProfileDocument next, ProfileDocument previous)
    {
        // Nothing is registered when the previous document is not a complete profile.
        if (CompleteProfile(previous) is { } inherited)
            RememberComplete(inherited.WithContent(next));
    }
    /// <summary>
    /// The highest value comes from the high water, the working, effective, queued and persisted
    /// revisions. With high water 7, working 5, effective 6 and persisted 9, a count of 1 gives 10.
    /// Overflow is reported as InvalidOperationException.
    /// </summary>
    private long NextProfileRevision(Guid id, int count = 1)
    {
        var highest = Math.Max(
            profileRevisionHighWater.GetValueOrDefault(id),
            Math.Max(profiles.GetValueOrDefault(id)?.Revision ?? 0, effectiveProfiles.GetValueOrDefault(id)?.Revision ?? 0));
        if (saves.TryGetValue(id, out var queue))
            highest = Math.Max(highest, Math.Max(queue.State.CurrentRevision, queue.State.PersistedRevision));
        try { return checked(highest + count); }
        catch (OverflowException error) { throw new InvalidOperationException(
            $"Profile {id} revision is exhausted; edit rejected.", error); }
    }
    private void EnqueueProfileSave(ProfileDocument content)
    {
        var complete = CompleteProfile(content);
        // Under the successor lifecycle a complete snapshot is required. A save without one
        // records acceptance sequence 0.
        if (SuccessorLifecycleEnabled && complete is null)
            throw new InvalidOperationException("A complete Profile snapshot is required.");
        // The indexer assumes that a save queue already exists for the profile.
        saves[content.Id].Enqueue(content.Revision, new(
            content, complete, complete is null ? 0 : AppearanceAcceptanceLocked(complete).Sequence,
            ProfileContextGeneration(content.Id)));
    }
    public Profile6Document? WorkingProfile6(Guid id) { lock (gate) return Complete6(profiles.GetValueOrDefault(id)); }
    public Profile6Document? EffectiveProfile6(Guid id) { lock (gate) return Complete6(effectiveProfiles.GetValueOrDefault(id)); }
    public Profile7Document? WorkingProfile7(Guid id) { lock (gate) return Complete7(profiles.GetValueOrDefault(id)); }
    public Profile7Document? EffectiveProfile7(Guid id) { lock (gate) return Complete7(effectiveProfiles.GetValueOrDefault(id)); }
    /// <summary>
    /// The durable forms come from the persistence record, not from the working or effective maps.
    /// </summary>
    public Profile7Document? DurableProfile7(Guid id) { lock (gate) return profile6Persistence.GetValueOrDefault(id)?.Durable.Profile7; }
    public Profile8Document? WorkingProfile8(Guid id) { lock (gate) return Complete8(profiles.GetValueOrDefault(id)); }
    public Profile8Document? EffectiveProfile8(Guid id) { lock (gate) return Complete8(effectiveProfiles.GetValueOrDefault(id)); }
    public Profile8Document? DurableProfile8(Guid id) { lock (gate) return profile6Persistence.GetValueOrDefault(id)?.Durable.Profile8; }
    private string? SuccessorEligibilityError(ProfileDocument profile)
    {
        // This check does nothing when the successor lifecycle is off.
        if (!SuccessorLifecycleEnabled)
            return null;

        var full = CompleteProfile(profile);
        if (full is { } validated)
        {
            var structuralError = validated.ValidationError();
            if (structuralError is not null)
                return structuralError;
            // A valid profile still needs at least one Page or Independent Slot before it can be
            // activated.
            return profile.Pages.IsEmpty && profile.IndependentSlots.IsEmpty
                ? "Add a Page or an Independent command before activating this Profile."
                : null;
        }
        return "A supported durably registered complete Profile is required; migrate explicitly before successor activation.";
    }
    public string? CheckStyleEligibility(Guid profileId, OverlayStyle style)
    { lock (gate) return Profile6Validation.StyleEligibilityError(profiles[profileId], style)
        ?? (effectiveProfiles.TryGetValue(profileId, out var effective)
            ? Profile6Validation.StyleEligibilityError(effective, style) : null); }
    private void RequireCompatibleMutation(ProfileDocument candidate)
    {
        if (!SuccessorLifecycleEnabled)
            return;
        // Eligibility is checked against the style selected in the current working appearance, not
        // the candidate's. The message lists the Slot count of each Page.
        var appearance = CompleteProfile(profiles[candidate.Id])!.Appearance;
        if (Profile6Validation.StyleEligibilityError(candidate, appearance.SelectedStyle) is { } style)
            throw new ArgumentException("TacticalPageLimit: " + style + " Requested Page-local counts: " +
                string.Join(", ", candidate.Pages.Select(page => $"{page.Id:D}={page.Slots.Length}")) +
                ". Tactical supports up to 12 Slots per Page. Switch to Classic, Modern or Glass to add more.");
    }
    /// <summary>
    /// With includeRevision set to false, only the revision may differ.
    /// </summary>
    internal static bool SameProfile6(
        Profile6Document a, Profile6Document b, bool includeRevision = true)
        => a.Appearance == b.Appearance &&
            (!includeRevision || a.Content.Revision == b.Content.Revision) && SameContent(a.Content, b.Content);
    internal static bool SameProfile6(
        Profile6Document a, CompleteApplicationProfile b, bool includeRevision = true)
        => b.Profile6 is { } full && SameProfile6(a, full, includeRevision);
    internal static bool SameCompleteProfile(
        CompleteApplicationProfile a, CompleteApplicationProfile b, bool includeRevision = true)
        => a.FormatVersion == b.FormatVersion && a.Appearance == b.Appearance &&
            a.Cover == b.Cover && a.Behavior == b.Behavior &&
            (!includeRevision || a.Content.Revision == b.Content.Revision) &&
            SameContent(a.Content, b.Content);
    /// <summary>
    /// PositionBindings are compared as key–value sets, regardless of order. Pages, their Slots and
    /// Independent Slots are compared pair by pair in order.
    /// </summary>
    private static bool SameContent(ProfileDocument a, ProfileDocument b)
        => a.Id == b.Id && a.Name == b.Name && a.Processing == b.Processing &&
            a.Policy == b.Policy && a.NextPageBinding == b.NextPageBinding &&
            a.TacticalKeys == b.TacticalKeys && a.HideOverlayBinding == b.HideOverlayBinding &&
            a.PositionBindings.Count == b.PositionBindings.Count &&
            a.PositionBindings.All(x => b.PositionBindings.TryGetValue(x.Key, out var other) && x.Value == other) &&
            a.Pages.Length == b.Pages.Length && a.Pages.Zip(b.Pages).All(x =>
                x.First.Id == x.Second.Id && x.First.Name == x.Second.Name &&
                x.First.Slots.Length == x.Second.Slots.Length && x.First.Slots.Zip(x.Second.Slots).All(s =>
                    ExactIndependentSlotMatch(s.First, s.Second))) &&
            a.IndependentSlots.Length == b.IndependentSlots.Length && a.IndependentSlots.Zip(b.IndependentSlots).All(x =>
                x.First.DirectBinding == x.Second.DirectBinding && ExactIndependentSlotMatch(x.First.Slot, x.Second.Slot));

    public Task<(RestorationEvaluation evaluation, ApplicationCommandResult? reactivation,
        ApplicationCommandResult? clear)> RestoreProfile8StartupAsync(CancellationToken cancellation = default)
    {
        if (!Profile8LifecycleEnabled)
            throw new InvalidOperationException("Native Profile8 startup is required.");
        return RestoreStartupContextAsync(cancellation);
    }

    /// <summary>
    /// Activation stays current only while the session is open and not cancelled, the settings and
    /// restoration context are unchanged, and the intent is at least the accepted request and above
    /// the fence. There must also be no protective clear and no active profile.
    /// </summary>
    private bool StartupActivationCurrent(StartupActivation restore, long intent)
        => !closing && !restore.Cancellation.IsCancellationRequested &&
            ReferenceEquals(settings, restore.Settings) &&
            restorationContext == restore.Context && intent >= acceptedActivationRequest &&
            intent > activationRequestFence && protectiveClear is null && activeProfile is null;

    public static async Task<SuccessorStartupResult> OpenProfile8WithRestorationAsync(
        IAudioService audio, IProfile8ApplicationStore profiles, ISettings3Store settings,
        IPttOutput? ptt = null, CancellationToken cancellation = default,
        IAudioRecordingService? recording = null)
    {
        var opened = await OpenProfile8Async(audio, profiles, settings, ptt, cancellation,
            recording).ConfigureAwait(false);
        // A failed open reports restoration as Unavailable and carries no reactivation or clear
        // results.
        if (opened.Session is not { } session)
            return new(opened, ImmutableDictionary<Guid, ProfileMigrationResult>.Empty,
                new RestorationEvaluation(RestorationEligibility.Unavailable), null, null);
        var restored = await session.RestoreStartupContextAsync(cancellation).ConfigureAwait(false);
        return new(opened, ImmutableDictionary<Guid, ProfileMigrationResult>.Empty,
            restored.evaluation, restored.reactivation, restored.clear);
    }

    public static async Task<SuccessorStartupResult> OpenSuccessorWithRestorationAsync(
        IAudioService audio, IProfile6ApplicationStore profiles, ISettings3Store settings,
        Func<Guid, CancellationToken, Task<ProfileMigrationResult>> migrateRegisteredProfile,
        IPttOutput? ptt = null, CancellationToken cancellation = default,
        IAudioRecordingService? recording = null)
    {
        ArgumentNullException.ThrowIfNull(migrateRegisteredProfile);
        // An enabled Profile8 store opens without restoration. An enabled Profile7 store opens,
        // records a gating diagnostic and also skips restoration. Only the core path migrates
        // registered profiles and restores.
        if (profiles is IProfile8ApplicationStore successor8 && successor8.Profile8ApplicationEnabled)
        {
            return new(await OpenProfile8Async(audio, successor8, settings, ptt, cancellation, recording
                    ).ConfigureAwait(false),
                ImmutableDictionary<Guid, ProfileMigrationResult>.Empty,
                new RestorationEvaluation(RestorationEligibility.Unavailable), null, null);
        }
        if (profiles is IProfile7ApplicationStore commercial && commercial.Profile7ApplicationEnabled)
        {
            var session7 = await OpenProfile7Async(
                audio, commercial, settings, ptt, cancellation, recording).ConfigureAwait(false);
            if (session7.Session is { } successor)
            {
                lock (successor.gate)
                { successor.restorationDiagnostic = "Profile7 commercial startup restoration remains gated; the version-aware diagnostic capability does not authorize first-contact migration or restoration."; }
            }
            return new(session7, ImmutableDictionary<Guid, ProfileMigrationResult>.Empty,
                new RestorationEvaluation(RestorationEligibility.Unavailable), null, null);
        }
        var opened = await OpenCoreAsync(audio, profiles, settings, ptt, cancellation, recording,
            migrateProfile6: migrateRegisteredProfile, successorLifecycle: true).ConfigureAwait(false);
        if (opened.Session is not { } session)
            return new(opened, ImmutableDictionary<Guid, ProfileMigrationResult>.Empty,
                new RestorationEvaluation(RestorationEligibility.Unavailable), null, null);
        var restored = await session.RestoreStartupContextAsync(cancellation).ConfigureAwait(false);
        // The migration results are copied under the lock so the snapshot matches the session
        // state.
        lock (session.gate)
            return new(opened, session.successorMigrations.ToImmutableDictionary(),
                restored.evaluation, restored.reactivation, restored.clear);
    }

}
