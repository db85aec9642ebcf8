/*
 * Covers gameplay admission, monitoring tracking, exit-time settings conflict resolution and
 * re-checking of complete-profile structure for the session. Each async method follows the same
 * pattern: take a snapshot under `gate`, do the store or audio work outside the lock, then lock
 * again and apply the result only if the captured context, settings or profile references are
 * unchanged. Monitoring operations run as tracked tasks. A continuation removes each task from its
 * set, and any operation that has not retired moves on to a late-retirement watcher. Gameplay
 * failures are stored per owner, keyed by context generation and target, with a diagnostic count
 * that stops at its maximum instead of wrapping around.
 */
using System.Collections.Immutable;
using System.Threading.Channels;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>
    /// Throws unless the active effective profile is a complete Profile8. Returns the store's
    /// evidence in every case, but fences the profile only when the evidence arrives for the same
    /// restoration context.
    /// </summary>
    public async Task<Profile8ApplicationEvidence> RecheckActiveProfile8StructureAsync(CancellationToken cancellation = default)
    {
        RestorationContextToken context;
        lock (gate)
        {
            Open();
            context = restorationContext;
            if (!activeProfile.HasValue || Complete8(effectiveProfiles.GetValueOrDefault(activeProfile.Value)) is null) throw new InvalidOperationException("No active complete Profile8.");
        }
        // The store read happens outside the lock. The context captured before it is compared
        // again afterwards, so a result that arrives after a context change is ignored.
        var evidence = await ApplicationStore8.ReadProfile8ApplicationEvidenceAsync(context.ProfileId!.Value, cancellation).ConfigureAwait(false);
        lock (gate)
        {
            if (!closing && !cancellation.IsCancellationRequested && context == restorationContext
                && evidence.Status is RestorationProfileStatus.Missing or RestorationProfileStatus.Invalid)
            {
                // Marks the profile both structurally invalid and unavailable. The unavailable
                // mark is what blocks the overlay and gameplay admission.
                structurallyInvalidProfiles.Add(context.ProfileId!.Value);
                unavailableEffectiveProfiles.Add(context.ProfileId.Value);
                FenceInvalidEffectiveContext(context.ProfileId.Value, evidence.Detail ?? "Authoritative complete Profile8 structure is invalid.");
                Publish();
            }
        }
        return evidence;
    }
    /// <summary>
    /// Returns true when there is nothing to revalidate, either because the successor lifecycle is
    /// off or because the profile is not marked invalid. It returns false when any precondition or
    /// check fails, and true only after the corrected document has replaced both the working and
    /// effective copies.
    /// </summary>
    private async Task<bool> RevalidateCorrectedSourceAsync(Guid id, long intent)
    {
        ProfileDocument captured;
        lock (gate)
        {
            if (!SuccessorLifecycleEnabled || !structurallyInvalidProfiles.Contains(id)) return true;
            captured = effectiveProfiles.GetValueOrDefault(id);
            // Requires the effective and working copies to be the same instance and the save to be
            // clean, so reloading cannot discard an unsaved edit.
            if (captured is null || !ReferenceEquals(profiles.GetValueOrDefault(id), captured) || saves[id].State.State != NorreVio.Core.Contracts.SaveState.Clean)
            {
                activationDiagnostic = "Preserve and resolve the pending working edit/save before reloading a corrected Profile.";
                Publish();
                return false;
            }
        }
        CompleteApplicationProfile original;
        lock (gate) original = CompleteProfile(captured) ?? throw new InvalidOperationException("Complete corrected-source association is unavailable.");
        var first = await ReadCompleteProfileEvidenceAsync(original).ConfigureAwait(false);
        if (first.Status != RestorationProfileStatus.Loaded || first.Profile is not { } corrected) return false;
        var measured = await ValidateEffectiveWithHolds(corrected.Content, lifetime.Token, false).ConfigureAwait(false);
        // Reads the evidence a second time after validation. A matching Sha256 below shows the
        // source did not change while it was being validated.
        var second = await ReadCompleteProfileEvidenceAsync(original).ConfigureAwait(false);
        lock (gate)
        {
            // Gives up if a newer activation request exists, the profile was deleted or is in
            // transition, either reference changed, or the validation or settings check failed.
            if (closing || intent < acceptedActivationRequest || intent <= activationRequestFence || deletedProfiles.Contains(id) || ProfileTransitionBlocked(id)
                || !ReferenceEquals(profiles.GetValueOrDefault(id), captured) || !ReferenceEquals(effectiveProfiles.GetValueOrDefault(id), captured) || second.Status != RestorationProfileStatus.Loaded
                || second.Sha256 != first.Sha256 || !measured.Valid || !audio.IsCurrentEffectiveValidation(measured)
                || ConfigurationValidation.Error(corrected.Content, settings) is { }) return false;
            SeedCompletePersistence(corrected, second.Sha256);
            RememberComplete(corrected);
            profiles[id] = corrected.Content;
            // Marks the save queue as loaded at the corrected revision, so the replaced document
            // is not treated as a pending edit.
            saves[id].Loaded(corrected.Content.Revision);
            AcceptEffective(corrected.Content, false, false);
            structurallyInvalidProfiles.Remove(id);
            Publish(corrected.Content);
            return true;
        }
    }
    /// <summary>
    /// Starts a background confirmation of the restoration pin for the given context. It returns
    /// without doing anything when the lifecycle or the operating state does not allow it, and it
    /// returns after setting a diagnostic when the settings schema cannot represent the profile's
    /// format.
    /// </summary>
    private void TrackRestorationIntent(RestorationContextToken context)
    {
        if (!SuccessorLifecycleEnabled) return;
        var operatingState = Settings4Enabled ? settledProfileOperation : null;
        if (Settings4Enabled && (restoringOperatingState || operatingStateExitFrozen || operatingState is null || !SettledOperationCurrent(operatingState))) return;
        if (context.ProfileId is { } profileId && CompleteProfile(effectiveProfiles.GetValueOrDefault(profileId)) is { } complete
            && (settingsStore is not NorreVio.Core.Contracts.ISettings3Store settings3
                || !NorreVio.Core.Domain.Settings3Capabilities.SupportsProfile(settings3.SettingsSchemaRevision, complete.FormatVersion)))
        {
            restorationDiagnostic = complete.FormatVersion == 7 ? "Profile7 restoration remains deferred to I06; no Profile6 restoration pin was written." : "Restoration is deferred until the exact Settings schema supports this complete Profile format; no historical-format pin was written.";
            return;
        }
        // The sequence stops at `long.MaxValue` instead of wrapping, and the `checked` increment
        // below keeps that rule.
        if (restorationRefreshSequence == long.MaxValue) { restorationDiagnostic = "Restoration request generation is exhausted."; return; }
        var refresh = restorationRefreshSequence = checked(restorationRefreshSequence + 1);
        var visible = rememberedOverlayVisibility;
        // Passes `refresh` so the confirmation can be matched to the request that started it. The
        // task is tracked as validation work for the profile.
        var task = Task.Run(() => ConfirmRestorationIntentAsync(refresh, context, operatingState!, visible));
        TrackValidation(task, context.ProfileId);
    }
    private void ProfileSaveChanged(Guid id, Durability durability)
    {
        Publish(null, null, null, durability);
        // A restoration pin is tracked only after a committed, clean save of the active profile
        // (or, under Settings4, the workspace editing profile) with no running or pending revision
        // and no protective clear in progress.
        if ((successorFirstContact is not null || VersionedSettingsEnabled) && (activeProfile == id || Settings4Enabled && WorkspaceEditingProfile == id) && protectiveClear is null
            && durability is not null && durability.State == NorreVio.Core.Contracts.SaveState.Clean && durability.LastOutcome == CommitOutcome.Committed && durability.RunningRevision is null && durability.PendingRevision is null) TrackRestorationIntent(restorationContext);
    }
    public ShutdownResult? InitialShutdownFailure { get; private set; }
    /// <summary>
    /// True when the failed shutdown was blocked only by the settings write. That means the store
    /// supports conflicts, settings are Failed with an UnknownRequired verification, every profile
    /// document is Clean or Deleted, and every operation error matches the last settings write.
    /// </summary>
    private bool OnlyExitSettingsConflict(ShutdownResult result) => !result.Saved && settingsStore is ISettingsConflictStore
        && settingsSave.State.State is NorreVio.Core.Contracts.SaveState.Failed && lastSettingsWrite?.SettingsVerification is
        { Status: SettingsVerificationStatus.UnknownRequired } && result.Documents.Where(d => d.ProfileId is not null).All(d => d.State is NorreVio.Core.Contracts.SaveState.Clean or NorreVio.Core.Contracts.SaveState.Deleted) && result.OperationErrors.All(MatchesLastSettingsWrite);
    /// <summary>
    /// Returns null unless exit finished with only a settings conflict. Each successful call issues
    /// a new token that replaces any earlier one.
    /// </summary>
    public async Task<ExitSettingsConflict?> InspectExitSettingsConflictAsync()
    {
        ApplicationSettings local;
        lock (gate)
        {
            if (shutdown is not { IsCompletedSuccessfully: true } || !OnlyExitSettingsConflict(shutdown.Result)) return null;
            local = settings;
        }
        var observation = await ((ISettingsConflictStore)settingsStore!).ObserveSettingsConflictAsync().ConfigureAwait(false);
        if (observation is null) return null;
        lock (gate)
        {
            // Discards the observation if settings were replaced while the store was being read.
            if (!ReferenceEquals(settings, local) || !OnlyExitSettingsConflict(shutdown.Result)) return null;
            var token = new ExitSettingsConflict(Guid.NewGuid());
            exitSettingsChoice = (token, local, observation);
            return token;
        }
    }
    public async Task<ShutdownResult> ResolveExitSettingsConflictAsync(ExitSettingsConflict token, SettingsConflictChoice choice)
    {
        // Calls are serialized, so two resolutions cannot adopt settings at the same time.
        await exitSettingsOrder.WaitAsync().ConfigureAwait(false);
        try
        {
            ApplicationSettings local; SettingsConflictObservation observation;
            ShutdownResult failed;
            lock (gate)
            {
                if (shutdown is not { IsCompletedSuccessfully: true })
                    throw new InvalidOperationException("Exit must finish joining first.");
                failed = shutdown.Result;
                if (!OnlyExitSettingsConflict(failed) || exitSettingsChoice is not (var current, var capturedSettings, var observed)
                    || current != token || !ReferenceEquals(settings, capturedSettings))
                    return failed;
                // Clearing the stored choice before calling the store makes each token single-use.
                // After a store result that is not accepted, a new inspection is needed.
                local = capturedSettings; observation = observed; exitSettingsChoice = null;
            }
            var result = await ((ISettingsConflictStore)settingsStore!).ResolveSettingsConflictAsync(local, observation, choice).ConfigureAwait(false);
            lock (gate)
            {
                // Adopts the result only when it was committed and verified as current. Otherwise
                // the original failed result is returned unchanged.
                if (result is not { Settings: { } adopted, Write.Outcome: CommitOutcome.Committed,
                    Write.SettingsVerification.Status: SettingsVerificationStatus.ConfirmedCurrent })
                    return failed;
                // Keeps only the first failure, so it survives later successful resolutions.
                InitialShutdownFailure ??= failed;
                settings = adopted; lastSettingsWriteSnapshot = adopted; lastSettingsWrite = result.Write;
                settingsSave.ConfirmResolved(adopted.Revision);
                // Builds a successful result in which the settings entry is replaced by the
                // current settings durability and the operation errors are empty.
                var adoptedResult = new ShutdownResult(true,
                    [.. failed.Documents.Select(d => d.ProfileId is null ? settingsSave.State : d)], []);
                // Replaces the stored shutdown task, so later reads see the adopted result.
                shutdown = Task.FromResult(adoptedResult);
                return adoptedResult;
            }
        }
        finally { exitSettingsOrder.Release(); }
    }
    public string? GameplayAdmissionDiagnostic(Guid id) { lock (gate) return GameplayAdmissionError(id); }
    /// <summary>
    /// Runs the checks in order and returns the first message that applies: not loaded, settings or
    /// completeness error, invalid publication, publication not accepted for this revision or not
    /// effective, unavailable, failed save, unconfirmed Profile6 save, then successor eligibility.
    /// A null result means admission is allowed.
    /// </summary>
    private string? GameplayAdmissionError(Guid id)
    {
        if (!profiles.TryGetValue(id, out var profile)) return "The Profile is not loaded.";
        var settingsError = ConfigurationValidation.Error(profile, settings) ?? (SuccessorLifecycleEnabled ? CompleteProfileError(profile) : null);
        if (settingsError is not null) return "Gameplay cannot start until the Profile configuration is valid. " + settingsError;
        var publication = profilePublication.GetValueOrDefault(id);
        if (publication?.Validation == ProfileValidationStatus.Invalid) return "Gameplay cannot start until the current Profile changes are valid. " + publication.Detail;
        // The accepted revision must match the working revision, and the working document must be
        // the effective instance. Otherwise admission waits for publication to finish.
        if (publication is not { Validation: ProfileValidationStatus.Accepted } || publication.WorkingRevision != profile.Revision
            || !ReferenceEquals(profile, effectiveProfiles.GetValueOrDefault(id))) return "The current Profile changes are still being validated or published. Try again when validation finishes.";
        if (unavailableEffectiveProfiles.Contains(id)) return "The current Profile publication is unavailable. Recheck the reported configuration problem.";
        var save = saves.GetValueOrDefault(id)?.State;
        if (save is { State: NorreVio.Core.Contracts.SaveState.Failed }) return "The current Profile could not be saved. Retry Save before starting Gameplay. " + save.Error;
        if (profile6Persistence.GetValueOrDefault(id)?.Uncertain is not null) return "The Profile save is unconfirmed. Resolve its save status before starting Gameplay.";
        return SuccessorEligibilityError(profile);
    }
    /// <summary>
    /// Does nothing when the playback has no monitoring. Otherwise it keeps the operation in
    /// `monitoringOperations` until a result reports that it has retired.
    /// </summary>
    private void TrackMonitoring(IAudioOperation playback)
    {
        var local = playback.Monitoring;
        if (local is null) return;
        monitoringOperations.Add(local);
        var task = Task.Run(async () =>
        {
            MonitoringResult result;
            try { result = await local.Completion.ConfigureAwait(false); }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                lock (gate)
                {
                    // When completion fails, the operation stays in the set and a late watcher
                    // waits for its retirement instead.
                    RecordContextRetirementFailure(local.State.ProfileId, $"Monitoring {local.State.PlaybackId} completion failed; ownership retained: {exception.Message}");
                    TrackLateMonitoring(local);
                    Publish();
                    return;
                }
            }
            lock (gate)
            {
                // Prefers a retirement result that has already succeeded when the completion
                // result does not report retirement.
                if (!result.Retired && local.Retirement.IsCompletedSuccessfully) result = local.Retirement.Result;
                lastMonitoring = result;
                if (result.Retired) _ = monitoringOperations.Remove(local); else if (!local.Retirement.IsCompletedSuccessfully) TrackLateMonitoring(local);
                Publish();
            }
        });
        monitoringWork.Add(task);
        // The continuation removes the finished task under `gate`, so the set only holds work that
        // is still running.
        task.ContinueWith(t => { lock (gate) _ = monitoringWork.Remove(t); }, TaskScheduler.Default);
    }
    private void TrackLateMonitoring(IGameplayMonitoringOperation local)
    {
        var task = Task.Run(async () =>
        {
            MonitoringResult result;
            try { result = await local.Retirement.ConfigureAwait(false); }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                lock (gate) { RecordContextRetirementFailure(local.State.ProfileId, $"Monitoring {local.State.PlaybackId} retirement failed; ownership retained: {exception.Message}"); Publish(); return; }
            }
            lock (gate)
            {
                lastMonitoring = result;
                if (result.Retired) _ = monitoringOperations.Remove(local);
                Publish();
            }
        });
        lateMonitoringWork.Add(task); task.ContinueWith(t => { lock (gate) _ = lateMonitoringWork.Remove(t); }, TaskScheduler.Default);
    }
    /// <summary>
    /// Cancels every monitoring operation and waits only on the primary monitoring tasks. The array
    /// copy protects against the continuations that change the set.
    /// </summary>
    private Task CancelMonitoringLocked()
    {
        foreach (var operation in monitoringOperations) operation.Cancel();
        return Task.WhenAll(monitoringWork.ToArray());
    }
    private ImmutableArray<NorreVio.Core.Contracts.MonitoringState> MonitoringStates() =>
        monitoringOperations.Select(o => o.State).ToImmutableArray();

    /// <summary>
    /// Successor sessions key gameplay by restoration generation; other sessions use the accepted
    /// profile intent.
    /// </summary>
    private long GameplayContext => SuccessorLifecycleEnabled ? restorationContext.ContextGeneration : acceptedProfileIntent;
    public GameplayPresentation GetGameplayPresentation() { lock (gate) return GameplayPresentationLocked(); }
    public GameplayPresentation ResynchronizeGameplay()
    {
        lock (gate)
        {
            // Iterates over a copy because recovery may change `gameplayPlaybacks`.
            foreach (var playback in gameplayPlaybacks.Values.ToArray()) RecoverGameplay(playback.Operation, null, false, null);
            Publish();
            return GameplayPresentationLocked();
        }
    }
    public StateSubscription SubscribeGameplay()
    {
        lock (gate)
        {
            Open();
            // Disposing the subscription removes it under `gate` and completes its channel.
            var subscription = new StateSubscription(s => { lock (gate) { _ = subscriptions.Remove(s); _ = s.Channel.Writer.TryComplete(); } }, true);
            subscriptions.Add(subscription);
            // Sends the current view and gameplay presentation right away, so a new subscriber
            // starts from the current state.
            _ = subscription.Channel.Writer.TryWrite(new Publication(ViewLocked(), null, null, null, null, default, null, null, default, null) { Gameplay = GameplayPresentationLocked() });
            return subscription;
        }
    }
    private GameplayOwner CaptureGameplayOwner(SlotTarget target)
    {
        var key = (GameplayContext, target);
        // Creates the owner the first time a (generation, target) pair is seen and returns the
        // same instance after that.
        if (!gameplayOwners.TryGetValue(key, out var owner)) gameplayOwners.Add(key, owner = new GameplayOwner(target, key.Item1));
        return owner;
    }
    /// <summary>
    /// The first diagnostic fills both detail slots with count 1. After that only `Latest` changes,
    /// and the count increases until it reaches `ulong.MaxValue`, where it stays and
    /// `CountOverflowed` is set. Example: a count of 5 becomes 6.
    /// </summary>
    private static GameplayDiagnosticSummary IncludeGameplayDiagnostic(GameplayDiagnosticSummary? previous, GameplayDiagnostic detail) => previous is null
        ? new(detail, detail, 1, false)
        : previous with { Latest = detail, Count = previous.Count == ulong.MaxValue ? ulong.MaxValue : previous.Count + 1, CountOverflowed = previous.CountOverflowed || previous.Count == ulong.MaxValue };
    private void GameplayFailure(GameplayOwner owner, GameplayAttempt attempt, string detail)
    {
        var diagnostic = new GameplayDiagnostic(attempt.AttemptId, attempt.PlaybackId, attempt.Target, attempt.ContextGeneration, detail);
        owner.Diagnostics = IncludeGameplayDiagnostic(owner.Diagnostics, diagnostic);
        // Repeated failures for the same attempt keep their sequence number. A new attempt takes
        // the next global sequence number.
        var sequence = owner.Failure?.AttemptId == attempt.AttemptId ? owner.Failure.Sequence : ++gameplayFailureSequence;
        owner.Failure = new(sequence, attempt.AttemptId, attempt.PlaybackId, detail);
    }
    /// <summary>
    /// Returns null together with an error message when reading the observation throws, other than
    /// for out-of-memory.
    /// </summary>
    private PlaybackObservationSnapshot? ReadGameplayFacts(IAudioOperation operation, out string? error)
    {
        error = null;
        try { return operation.Observation; }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        { error = "Audio observation unavailable: " + exception.Message; return null; }
    }
}
