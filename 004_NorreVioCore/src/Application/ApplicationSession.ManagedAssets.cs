/*
 * Keeps storage leases on the managed audio assets that profiles refer to, and tracks the
 * background tasks that write to asset or profile storage. RefreshAssetHolds compares a profile's
 * current leases with the assets in its stored and effective documents. It releases leases that
 * are no longer needed and may retire those assets. HoldAssets and ReleaseAssets give short-lived
 * leases around validation. Retirement, profile creation and asset edits are registered in
 * assetWork under their profile id, and a continuation removes each one under gate, so
 * CancelAssetWork and DrainAssetWorkAsync can cancel or wait on them. CreateProfileAsync writes
 * the new profile and publishes it only if the session is still open and the profile was not
 * deleted meanwhile.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>
    /// The wanted set is the union of the pairs from the stored and the effective document, so a
    /// pair in both yields one lease. Pairs are first retained and then released, and the loops
    /// never retain twice: a pair already in held keeps its existing lease.
    /// </summary>
    private void RefreshAssetHolds(Guid profileId, bool retireRemoved = true)
    {
        RefreshApplicationCoverHolds(profileId);
        var storage = ManagedAssets;
        if (storage is null) return;
        var desired = Assets(profiles.GetValueOrDefault(profileId))
            .Concat(Assets(effectiveProfiles.GetValueOrDefault(profileId)))
            .ToHashSet();
        // Creates the per-profile lease map on first use, and removes it again when it becomes
        // empty.
        if (!profileAssetHolds.TryGetValue(profileId, out var held))
            profileAssetHolds[profileId] = held = [];
        foreach (var asset in desired)
            if (!held.ContainsKey(asset)) held[asset] = storage.Retain(asset.Item2);
        // Takes a snapshot of the keys with ToArray, because the loop removes entries from held
        // while it runs.
        foreach (var asset in held.Keys.Where(k => !desired.Contains(k)).ToArray())
        {
            held.Remove(asset, out var lease); lease.Dispose();
            audio.ForgetAuthoringAsset(profileId, asset.Item1, asset.Item2);
            // Retirement is queued only when the caller allows it and the appearance persistence
            // no longer refers to the asset.
            if (retireRemoved && !AppearancePersistenceReferences(profileId, asset.Item2)) TrackAssetRetirement(profileId, asset.Item2);
        }
        if (held.Count is 0) profileAssetHolds.Remove(profileId);
    }
    /// <summary>
    /// Only managed references are retained, each distinct reference once. With no managed storage
    /// the result is an empty array, so a later ReleaseAssets does nothing.
    /// </summary>
    private IDisposable[] HoldAssets(IEnumerable<AssetReference> assets)
    {
        var storage = ManagedAssets;
        if (storage is null) return [];
        var held = new List<IDisposable>();
        try
        {
            foreach (var asset in assets.Where(a => a.IsManaged).Distinct()) held.Add(storage.Retain(asset));
            return [.. held];
        }
        catch
        {
            // If Retain throws partway, the leases already taken are disposed before the exception
            // is rethrown, so none are left open.
            foreach (var h in held) h.Dispose();
            throw;
        }
    }
    private static void ReleaseAssets(IEnumerable<IDisposable> held)
    {
        foreach (var h in held) h.Dispose();
    }
    /// <summary>
    /// Holds the profile's assets while the audio service plans or validates it. The leases are
    /// released at once if starting the call throws or if the task has already finished. Otherwise
    /// they are released in the finally block of the local wrapper, after the task completes in any
    /// state.
    /// </summary>
    private Task<EffectiveAudioValidation> ValidateEffectiveWithHolds(
        ProfileDocument profile, CancellationToken cancellation, bool planned = false)
    {
        var held = HoldAssets(Assets(profile).Select(a => a.Item2));
        Task<EffectiveAudioValidation> work;
        try
        {
            work = planned
                ? audio.PlanEffectiveAsync(profile, cancellation)
                : audio.ValidateEffectiveAsync(profile, cancellation);
        }
        catch { ReleaseAssets(held); throw; }
        // A task that has already completed is returned as it is. Its result, fault or
        // cancellation reaches the caller unchanged.
        if (work.IsCompleted) { ReleaseAssets(held); return work; }
        return Finish();
        async Task<EffectiveAudioValidation> Finish()
        { try { return await work.ConfigureAwait(false); } finally { ReleaseAssets(held); } }
    }
    /// <summary>
    /// Clears both the profile recorded for the playback operation and the leases it held. An
    /// operation with no holds is simply skipped.
    /// </summary>
    private void ReleasePlaybackAssets(IAudioOperation operation)
    {
        playbackProfiles.Remove(operation);
        if (playbackAssetHolds.Remove(operation, out var held)) ReleaseAssets(held);
    }
    /// <summary>
    /// Runs retirement in the background and never throws to the caller. A result that did not
    /// commit is recorded as an error. A committed result that carries detail is recorded as a
    /// non-error diagnostic. OutOfMemoryException is not caught and faults the task.
    /// </summary>
    private void TrackAssetRetirement(Guid id, AssetReference asset)
    {
        var storage = ManagedAssets;
        if (storage is null) return;
        Task work = Task.Run(async () =>
        {
            try
            {
                var write = await storage
                    .RetireAsync(id, asset).ConfigureAwait(false);
                if (write.Outcome is not CommitOutcome.Committed || write.Detail is not null)
                    RecordAssetDiagnostic(
                            write.Detail ?? $"Asset {asset.AssetId} retirement: {write.Outcome}.",
                            write.Outcome is not CommitOutcome.Committed);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            { RecordAssetDiagnostic("Asset retirement failed: " + exception.Message, true); }
        });
        TrackAssetWork(work, id);
    }
    /// <summary>
    /// Adds the task on the caller's thread and removes it under gate when it finishes. A task that
    /// is already finished is removed shortly after it is added.
    /// </summary>
    private void TrackAssetWork(Task work, Guid id)
    {
        assetWork.Add(work, id);
        _ = work.ContinueWith(t => { lock (gate) assetWork.Remove(t); },
            TaskScheduler.Default);
    }
    /// <summary>
    /// Gives each profile one token source linked to the session lifetime. Ending the session, or
    /// cancelling the profile, cancels every asset task that uses this token.
    /// </summary>
    private CancellationToken AssetToken(Guid id)
    {
        if (!assetCancellation.TryGetValue(id, out var source))
            assetCancellation[id] = source =
                CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        return source.Token;
    }
    /// <summary>
    /// Removes the profile's token source, so the next AssetToken call creates a new one, and hands
    /// its cancellation to validation tracking. Returns a snapshot of the tasks still registered
    /// for the profile, which may include some that have just finished.
    /// </summary>
    private Task[] CancelAssetWork(Guid id)
    {
        if (assetCancellation.Remove(id, out var cancellation))
            TrackValidation(CancelValidation(cancellation));
        return assetWork.Where(w => w.Value == id).Select(w => w.Key).ToArray();
    }
    /// <summary>
    /// Cancellations are swallowed only when no task faulted. If any task faulted, the exception
    /// from WhenAll propagates.
    /// </summary>
    private static async Task JoinOwnedAssetTasks(Task[] work)
    {
        try { await Task.WhenAll(work).ConfigureAwait(false); }
        catch (OperationCanceledException) when (work.All(t => !t.IsFaulted)) { }
    }
    /// <summary>
    /// Repeats until a snapshot finds nothing unfinished, since tasks started during a wait are
    /// only caught by a later pass. The snapshot is taken under gate and awaited outside it,
    /// because the removal continuations also lock gate.
    /// </summary>
    private async Task DrainAssetWorkAsync()
    {
        while (true)
        {
            Task[] unfinished;
            lock (gate)
            {
                var work = new List<Task>(assetWork.Keys.Where(t => !t.IsCompleted));
                work.AddRange(RunningConversions());
                unfinished = [.. work];
            }
            if (unfinished.Length is 0) return;
            await JoinOwnedAssetTasks(unfinished).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Everything is built and registered under gate, so the returned task is already in assetWork
    /// when the caller gets it. The storage write uses a token that is cancelled by the caller, the
    /// profile's asset token or the session lifetime.
    /// </summary>
    public Task<Guid> CreateProfileAsync(
        string name, CancellationToken cancellation = default)
    {
        CancellationToken token;
        IProfile8ApplicationStore? storage8;
        Profile8Document? created8;
        IProfile7ApplicationStore? storage7;
        Profile7Document? created7;
        ProfileDocument profile;
        lock (gate)
        {
            Open();
            profile = NewProfile(name);
            storage8 = ApplicationStore8;
            storage7 = ApplicationStore7;
            // Only the document for the store in use is created. The task later uses the version 8
            // store if present, then the version 7 store, then the base store.
            created8 = storage8 is null ? null
                : new Profile8Document(profile, AppearancePresets.CreateDefault(),
                    null, ProfileBehavior.Default);
            created7 = storage7 is null ? null
                : new Profile7Document(profile, AppearancePresets.CreateDefault(), null);
            token = AssetToken(profile.Id);
            var work = Task.Run(async () =>
            {
                using var linked =
                    CancellationTokenSource.CreateLinkedTokenSource(
                        token, cancellation);
                DocumentWrite write;
                if (storage8 is not null)
                    write = await storage8
                        .CreateProfile8Async(created8!, linked.Token)
                        .ConfigureAwait(false);
                else if (storage7 is not null)
                    write = await storage7
                        .CreateProfile7Async(created7!, linked.Token)
                        .ConfigureAwait(false);
                else write = SuccessorLifecycleEnabled
                    ? await ((IProfile6ApplicationStore)store).CreateProfile6Async(
                            new Profile6Document(profile, AppearancePresets.CreateDefault()),
                            linked.Token)
                        .ConfigureAwait(false)
                    : await store.CreateAsync(profile, linked.Token)
                        .ConfigureAwait(false);
                // A write that does not commit faults the returned task with IOException, and
                // nothing is added to memory.
                if (write.Outcome is not CommitOutcome.Committed)
                    throw new IOException(
                            write.Detail
                            ?? $"Profile creation was {write.Outcome}.");
                lock (gate)
                {
                    // Publication happens only if, after the write, the session is not closing and
                    // the profile was not deleted. It registers the stored document, a save queue
                    // loaded at revision 1, the effective profile and an Accepted publication
                    // state with equal revisions.
                    if (!closing && !deletedProfiles.Contains(profile.Id))
                    {
                        if (created8 is not null)
                        {
                            var stored8 = Remember8(created8);
                            SeedProfile8Persistence(stored8, write.Profile8TargetSha256);
                        }
                        else if (created7 is not null)
                        {
                            var stored7 = Remember7(created7);
                            SeedProfile7Persistence(stored7, write.Profile7TargetSha256);
                        }
                        else if (SuccessorLifecycleEnabled)
                        {
                            var stored6 =
                                Remember6(new Profile6Document(profile,
                                    AppearancePresets.CreateDefault()));
                            SeedProfile6Persistence(stored6, null);
                        }
                        profiles.Add(profile.Id, profile);
                        saves.Add(profile.Id, NewQueue(profile.Id));
                        saves[profile.Id]
                            .Loaded(profile.Revision, write.Detail);
                        effectiveProfiles.Add(profile.Id, profile);
                        profilePublication.Add(profile.Id,
                                new ProfilePublicationState(
                                    profile.Revision, profile.Revision,
                                    ProfileValidationStatus.Accepted,
                                    null, null));
                        Configure(profile, null);
                        Publish(profile, null, null,
                                saves[profile.Id].State);
                        return profile.Id;
                    }
                }
                // The session ended or the profile was deleted, so the stored profile is deleted
                // again through the same store version. This deletion takes no cancellation token.
                if (storage8 is not null)
                    write = await storage8.DeleteProfile8Async(created8!)
                        .ConfigureAwait(false);
                else if (storage7 is not null)
                    write = await storage7.DeleteProfile7Async(created7!)
                        .ConfigureAwait(false);
                else
                    write = await store.DeleteAsync(profile.Id)
                        .ConfigureAwait(false);
                if (write.Outcome is not CommitOutcome.Committed)
                    RecordAssetDiagnostic(write.Detail
                            ?? "Unpublished Profile creation cleanup failed.",
                        true);
                // The caller sees cancellation rather than an id for a profile that was never
                // published.
                throw new OperationCanceledException(
                        "Profile creation completed after its session context closed.");
            });
            TrackAssetWork(work, profile.Id);
            return work;
        }
    }
    /// <summary>
    /// A new profile has revision 1, one empty page named "Page 1", no bindings and the
    /// IgnoreWhilePlaying policy. Any error from the settings validation becomes an
    /// ArgumentException.
    /// </summary>
    private ProfileDocument NewProfile(string name)
    {
        var profile = new ProfileDocument(Guid.NewGuid(), 1, name,
            ImmutableCollectionsMarshal.AsImmutableArray([
                new PageDocument(Guid.NewGuid(), "Page 1", ImmutableArray<SlotDocument>.Empty)
            ]), ImmutableDictionary<int, Binding>.Empty, null, PlaybackPolicy.IgnoreWhilePlaying);
        var error = ConfigurationValidation.Error(profile, settings);
        if (error is not null) throw new ArgumentException(error);
        return profile;
    }
    /// <summary>
    /// Returns the edit only when validation reports Good health. Any other status throws, using
    /// the health detail when there is one.
    /// </summary>
    public async Task<VariantEdit> AddVariantAsync(SlotTarget target, string label, string path,
        VariantSettings? variantSettings = null)
    {
        var edit = AddVariant(target, label, path, variantSettings);
        var health = await edit.Validation.ConfigureAwait(false);
        if (health.Status is not HealthStatus.Good)
            throw new InvalidOperationException(health.Detail ?? "Audio could not be added.");
        return edit;
    }
    public Task<VariantEdit> AddVariantAsync(Guid profileId, Guid pageId, Guid slotId, string label,
        string path, VariantSettings? variantSettings = null) =>
        AddVariantAsync(new SlotTarget(profileId,
            new PageLocalLocation(pageId), slotId), label, path, variantSettings);
    /// <summary>
    /// Resolves the slot and advances the profile revision before the label and settings are
    /// checked. The settings are resolved against a gain of 1 and processing (0, 1) for the check.
    /// A new variant id is generated for the edit.
    /// </summary>
    private VariantEdit AddManagedVariant(
        SlotTarget target, string label, string path, VariantSettings? settings,
        OwnedRecording? recording = null,
        CancellationToken cancellation = default)
    {
        Open();
        SlotOwnership.ResolveSlot(profiles[target.ProfileId], target);
        NextProfileRevision(target.ProfileId);
        if (string.IsNullOrWhiteSpace(label) || !ConfigurationValidation.Valid(
            settings.Resolve(new GainSettings(1), new ProfileProcessing(0, 1))))
            throw new ArgumentException("Invalid Variant label or settings.");
        var id = Guid.NewGuid();
        return new VariantEdit(id,
            StartAssetEdit(target, id, label, path, settings, null, recording, cancellation));
    }
    /// <summary>
    /// Keeps the variant's id, label and settings, and passes its current asset as the prior one.
    /// The asset revision is advanced before the edit starts, using the text shown to describe it.
    /// </summary>
    private Task<AssetHealth> ReplaceManagedAsset(SlotTarget target,
        Guid variantId, string path, CancellationToken cancellation = default)
    {
        Open();
        var variant = SlotOwnership.ResolveSlot(profiles[target.ProfileId], target).Variants
            .FirstOrDefault(v => v.Id == variantId)
            ?? throw new ArgumentException("Variant not in specified Slot.");
        NextProfileRevision(target.ProfileId);
        NextRevision(variant.Asset.Revision, $"Asset {target.ProfileId}/{variantId}");
        return StartAssetEdit(target, variantId, variant.Label, path,
            variant.Settings, variant.Asset, cancellation: cancellation);
    }
    private Task<AssetHealth> StartAssetEdit(
        SlotTarget target, Guid variantId, string label, string path,
        VariantSettings settings, AssetReference? prior,
        OwnedRecording? recording = null, CancellationToken cancellation = default)
    {
        RequireProfileMutation(target.ProfileId);
        if (deletedProfiles.Contains(target.ProfileId))
            throw new InvalidOperationException("Profile deletion is in progress.");
        // An owned recording's token takes precedence over the profile's token. Such an edit is
        // therefore cancelled with the recording, not by the profile's asset token.
        var token = recording?.Cancellation.Token ?? AssetToken(target.ProfileId);
        // The generation is read here, before the work starts, and passed to ApplyAudioAsync with
        // the other edit arguments.
        var generation = ProfileContextGeneration(target.ProfileId);
        Task<AssetHealth> work = Task.Run(async () =>
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                token, cancellation);
            return await ApplyAudioAsync(
                    variantId, target, recording, prior, path,
                    generation, label, settings, linked.Token)
                .ConfigureAwait(false);
        });
        TrackAssetWork(work, target.ProfileId);
        return work;
    }
    private static AssetHealth AssetEditFailure(Guid profile, Guid variant,
        AssetReference asset, string detail) =>
        new(profile, variant, asset, HealthStatus.Fail, AssetFailure.FileUnreadable, detail);
    public Task<ManagedAudioConversionResult> ConvertProfileAudioAsync(
        Guid profileId, int batchSize = 64, CancellationToken cancellation = default)
    {
        // A batch size below 1 is rejected before any state is read.
        if (batchSize < 1) throw new ArgumentOutOfRangeException(nameof(batchSize));
        lock (gate)
        {
            // While the session is closing, an already completed result carrying a flag and a
            // message is returned instead of an exception.
            if (closing) return Task.FromResult(new ManagedAudioConversionResult(0,0,0,true,"The Application is closing."));
            var work = Task.Run(() =>
                ConvertImportedWavsAsync(profileId, cancellation, batchSize));
            // Conversions are tracked apart from assetWork. They are not keyed by profile, but
            // DrainAssetWorkAsync still waits for them through RunningConversions.
            conversionWork.Add(work);
            _ = work.ContinueWith(t => { lock (gate) conversionWork.Remove(t); },
                TaskScheduler.Default);
            return work;
        }
    }
    private Task[] RunningConversions() =>
        conversionWork.Where(t => !t.IsCompleted).ToArray();
    /// <summary>
    /// A conversion needs a known profile that is not being deleted, allows mutation and is not the
    /// active profile.
    /// </summary>
    private bool ConversionAllowed(Guid profileId) =>
        profiles.ContainsKey(profileId) && !deletedProfiles.Contains(profileId)
        && ProfileMutationAllowed(profileId)
        && activeProfile != profileId;
    /// <summary>
    /// Any owned recording makes every profile busy. A preview makes only its own profile busy, and
    /// only while it has not completed.
    /// </summary>
    private bool AuthoringBusy(Guid profileId) =>
        ownedRecording is not null || (preview is { } current
                                       && !current.Completion.IsCompleted
                                       && current.Request.ProfileId == profileId);
    /// <summary>
    /// Counts distinct assets rather than variants, so two variants sharing one WAV asset count as
    /// 1. An unknown profile counts as 0.
    /// </summary>
    private int CountWav(Guid profileId)
    {
        lock (gate)
            return !profiles.TryGetValue(profileId, out var profile) ? 0
                : SlotOwnership.EnumerateSlots(profile)
                    .SelectMany(s => s.Item2.Variants)
                    .Select(v => v.Asset)
                    .Distinct()
                    .Count(a => a.GetManagedFormat() is
                        ManagedAudioFormat.Wav);
    }
    /// <summary>
    /// Rebuilds every page slot and every independent slot, applying map to each variant. All other
    /// fields are kept through the with expressions.
    /// </summary>
    private static ProfileDocument MapVariants(
        ProfileDocument profile, Func<VariantDocument, VariantDocument> map) => profile with
        {
            Pages = ImmutableCollectionsMarshal.AsImmutableArray([
                .. profile.Pages.Select(p => p with
                {
                    Slots = ImmutableCollectionsMarshal.AsImmutableArray([
                        .. p.Slots.Select(slot =>
                            slot with { Variants = ImmutableCollectionsMarshal.AsImmutableArray([
                                .. slot.Variants.Select(map)]) })
                    ])
                })
            ]),
            IndependentSlots = ImmutableCollectionsMarshal.AsImmutableArray([
                .. profile.IndependentSlots.Select(slot =>
                    slot with { Slot = slot.Slot with { Variants = ImmutableCollectionsMarshal.AsImmutableArray([
                        .. slot.Slot.Variants.Select(map)]) } })
            ])
        };
    /// <summary>
    /// Does nothing when the candidate has no copied asset. The authoring cache entry for the copy
    /// is cleared before retirement is attempted. Failures are recorded as error diagnostics, not
    /// thrown, except OutOfMemoryException.
    /// </summary>
    private async Task RetireConverted(IProfileAssetStore storage,
        Guid profileId, ConversionCandidate result)
    {
        if (result.Copied is not { } copied) return;
        audio.ForgetAuthoringAsset(profileId, result.VariantId, copied);
        try
        {
            var write = await storage.RetireAsync(profileId,
                    copied).ConfigureAwait(false);
            if (write.Outcome is not CommitOutcome.Committed)
                RecordAssetDiagnostic(write.Detail
                        ?? "Abandoned converted audio cleanup did not commit.",
                    true);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            RecordAssetDiagnostic("Abandoned converted audio cleanup failed: "
                    + exception.Message, true);
        }
    }
}
