/*
 * Applies reviewed global binding confirmations, reports Profile completeness and load results,
 * opens sessions, retries saves, and runs Profile deactivation requests. ConfirmGlobalBinding
 * checks every stale condition and settings validity before it changes state. It then updates
 * working and effective Profiles and settings together and publishes once. A deactivation request
 * is registered under its RequestId before any check, so refusals are retained and repeated calls
 * return the same result. An accepted request claims the Profile transition and hands restoration
 * clearing to tracked interaction work. FinishDeactivation releases the claim, publishes the final
 * result, and trims the retained history.
 */
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using System.Collections.Immutable;
using System.Threading.Channels;
using static NorreVio.Core.Contracts.PresentationText;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>Apply a reviewed global-assignment confirmation without accepting renderer-authored winners.</summary>
    public BindingConfirmation ConfirmGlobalBinding(Guid reviewId, bool accept)
    {
        lock (gate)
        {
            Open();
            // A review is marked resolved before the accept check. So a cancel, or a
            // refresh-required outcome, still consumes it, and a later call returns
            // AlreadyResolved.
            if (resolvedReviews.Contains(reviewId)) return BindingConfirmation.AlreadyResolved;
            if (!reviews.Remove(reviewId, out var review)) throw new ArgumentException("Unknown session review.");
            resolvedReviews.Add(reviewId);
            if (!accept) return BindingConfirmation.Cancelled;
            if (!Enum.IsDefined(review.Action)) return BindingConfirmation.RefreshRequired;
            // Stale if the action's global binding moved, another action now uses the binding, or
            // current conflicts differ from the reviewed assignments in content or order.
            if (settings.Bindings.GetValueOrDefault(review.Action) != review.PreviousGlobal ||
                settings.Bindings.Any(b => b.Key != review.Action && b.Value == review.Binding) ||
                !Conflicts(review.Binding).Select(a => (a.ProfileId, a.Kind, a.Position, a.SlotId, a.Binding)).SequenceEqual(
                    review.Assignments.Select(a => (a.ProfileId, a.Kind, a.Position, a.SlotId, a.Binding)))) return BindingConfirmation.RefreshRequired;
            if (review.Assignments.Any(a => !ProfileMutationAllowed(a.ProfileId))) return BindingConfirmation.RefreshRequired;
            var changedBuilder = ImmutableArray.CreateBuilder<ProfileDocument>();
            var cascade = new List<ProfileDocument>();
            // Each Profile's assignments are applied to its working document. When the effective
            // document differs, they are applied there too, and the effective copy takes the first
            // new revision while the working copy takes the next.
            foreach (var group in review.Assignments.GroupBy(a => a.ProfileId)) {
                var profile = profiles[group.Key];
                var winner = ApplyReviewedClosure(profile, [.. group]); var next = NextProfileRevision(profile.Id, 1);
                var effective = effectiveProfiles.GetValueOrDefault(profile.Id);
                if (effective is not null && effective != profile) {
                    var effectiveWinner = ApplyReviewedClosure(effective, [.. group]);
                    if (effectiveWinner != effective) {
                        cascade.Add(effectiveWinner with { Revision = next });
                        next = NextRevision(next, $"Profile {profile.Id}");
                    }
                }
                winner = winner with { Revision = next };
                // When the effective document equals the working one, the working winner also
                // becomes the new effective document.
                if (effectiveProfiles.GetValueOrDefault(profile.Id) == profile) cascade.Add(winner);
                changedBuilder.Add(winner);
            }
            // Settings change only when the reviewed binding is not already the action's global
            // binding.
            var settingsChanged = settings.Bindings.GetValueOrDefault(review.Action) != review.Binding;
            var nextSettings = settingsChanged ? ForSettingsMutation(settings with { Revision = NextRevision(settings.Revision, "Settings"), Bindings = settings.Bindings.SetItem(review.Action, review.Binding) }) : settings;
            var invalidSettings = ConfigurationValidation.Error(nextSettings);
            // Validation throws before any field is assigned, so a rejected review leaves Profiles
            // and settings untouched.
            if (invalidSettings is not null) throw new ArgumentException(invalidSettings);
            // Appearance is inherited from the document being replaced before the replacement is
            // stored.
            foreach (var document in cascade) InheritAppearance(document, effectiveProfiles[document.Id]);
            foreach (var document in changedBuilder) { InheritAppearance(document, profiles[document.Id]); profiles[document.Id] = document; }
            // Publication status gets both new revisions. Effective documents that are not the
            // working object are re-evaluated.
            settings = nextSettings; foreach (var effective in cascade) { effectiveProfiles[effective.Id] = effective; if (profilePublication.TryGetValue(effective.Id, out var status)) profilePublication[effective.Id] = status with { WorkingRevision = profiles[effective.Id].Revision, EffectiveRevision = effective.Revision }; if (!ReferenceEquals(profiles[effective.Id], effective)) ReevaluatePublished(effective, false); }
            foreach (var profile in changedBuilder) EvaluateWorking(profile);
            if (settingsChanged) settingsSave.Enqueue(settings.Revision, settings);
            if (settingsChanged || changedBuilder.Count > 0) Publish(applicationSettings: settings, changedProfiles: changedBuilder.ToImmutable());
            // A settings change can alter candidate validity, so import candidates are rechecked.
            if (settingsChanged) RecheckImportCandidatesLocked();
            return BindingConfirmation.Applied;
        }
    }

    /// <summary>Explain effective completeness without hiding the maximum addressable footswitch position.</summary>
    public ProfileCompleteness Completeness(Guid profileId)
    {
        lock (gate)
        {
            var profile = profiles[profileId];
            // Positions run from 1 to the largest page's slot count. For example, pages with 3 and
            // 5 slots check positions 1 to 5, and a Profile with no pages checks none.
            var maxPageSlots = profile.Pages.Select(p => p.Slots.Length).DefaultIfEmpty(0).Max();
            return new(Enumerable.Range(1, maxPageSlots).Where(p => !profile.PositionBindings.ContainsKey(p)).ToImmutableArray(),
                profile.Pages.Length > 0 && profile.NextPageBinding is null) { MissingIndependentSlots = profile.IndependentSlots.Where(member => member.DirectBinding is null).Select(member => member.Slot.Id).ToImmutableArray() };
        }
    }

    /// <summary>
    /// Each entry point forwards to OpenCoreAsync. The successor variants set successorLifecycle,
    /// and the Profile 7 and 8 variants add their own lifecycle flag. Only Profile 8 passes
    /// discovery and time-provider options.
    /// </summary>
    public static async Task<SessionOpenResult> OpenAsync(IAudioService audio, IProfileStore profiles, IApplicationSettingsStore settings, IPttOutput? ptt = null, CancellationToken cancellation = default, IAudioRecordingService? recording = null)
        => await OpenCoreAsync(audio, profiles, settings, ptt, cancellation, recording, successorLifecycle: false).ConfigureAwait(false);

    public static Task<SessionOpenResult> OpenSuccessorAsync(IAudioService audio, IProfile6ApplicationStore profiles, ISettings3Store settings, IPttOutput? ptt = null, CancellationToken cancellation = default, IAudioRecordingService? recording = null)
        => OpenCoreAsync(audio, profiles, settings, ptt, cancellation, recording, successorLifecycle: true);

    public static Task<SessionOpenResult> OpenProfile7Async(IAudioService audio, IProfile7ApplicationStore profiles, ISettings3Store settings, IPttOutput? ptt = null, CancellationToken cancellation = default, IAudioRecordingService? recording = null)
        => OpenCoreAsync(audio, profiles, settings, ptt, cancellation, recording, successorLifecycle: true, profile7Lifecycle: true);

    public static Task<SessionOpenResult> OpenProfile8Async(IAudioService audio, IProfile8ApplicationStore profiles, ISettings3Store settings, IPttOutput? ptt = null, CancellationToken cancellation = default, IAudioRecordingService? recording = null, bool discoverImportCandidates = true, TimeProvider? timeProvider = null)
        => OpenCoreAsync(audio, profiles, settings, ptt, cancellation, recording, successorLifecycle: true, profile8Lifecycle: true, discoverImportCandidates: discoverImportCandidates, timeProvider: timeProvider);

    public async Task<DocumentLoad<ProfileDocument>> LoadForEditingResultAsync(Guid id)
    {
        // On failure, Closed takes precedence over a deletion in this session, then any recorded
        // load result, then plain Missing.
        if (!await LoadForEditingAsync(id).ConfigureAwait(false))
            lock (gate) return closing ? new(LoadStatus.Closed) : deletedProfiles.Contains(id) ? new(LoadStatus.Missing, Detail: "Profile removed in this session.") : loadResults.GetValueOrDefault(id) ?? new(LoadStatus.Missing);
        lock (gate)
        {
            if (closing) return new(LoadStatus.Closed);
            if (!profiles.TryGetValue(id, out var profile)) return new(LoadStatus.Missing);
            // A loaded Profile that fails validation against current settings is returned as
            // Conflict along with the document.
            var error = ConfigurationValidation.Error(profile, settings);
            return new(error is null ? LoadStatus.Readable : LoadStatus.Conflict, profile, error);
        }
    }

    /// <summary>
    /// Lists every open Profile that fails validation against current settings.
    /// </summary>
    public ImmutableArray<CatalogEntry> ConfigurationConflicts { get { lock (gate) return [.. profiles.Values.Select(p => (Document: p, Error: ConfigurationValidation.Error(p, settings))).Where(x => x.Error is not null).Select(x => new CatalogEntry(x.Document.Name, x.Document.Id, LoadStatus.Conflict, x.Error!))]; } }

    /// <summary>True only after the injected authority has exhausted the catalog needed for durable cross-profile review.</summary>
    public bool BindingReviewUniverseComplete { get { lock (gate) return catalogComplete; } }

    /// <summary>Retry an explicitly author-initiated failed durable save without changing any snapshot.</summary>
    public void RetrySave(Guid? profileId = null)
    {
        lock (gate)
        {
            Open();
            if (profileId is { } id)
            {
                RequireProfileMutation(id);
                var document = effectiveProfiles.GetValueOrDefault(id);
                // A Profile save is retried only when an effective document exists, is available,
                // and its save Failed. Without an id, only a failed settings save is re-queued at
                // the current revision.
                if (document is not null && !unavailableEffectiveProfiles.Contains(id) && saves[id].State.State == SaveState.Failed) ReevaluatePublished(document, true);
            }
            else if (settingsSave.State.State == SaveState.Failed) settingsSave.Enqueue(settings.Revision, settings);
        }
    }

    /// <summary>Capture the immutable authority of an ordinary deactivation request.</summary>
    public DeactivateIntent CaptureDeactivateIntent(Guid? targetProfileId, Guid? requestId = null)
    {
        // Captures the restoration context generation, Profile intent sequence and deactivation
        // session id. These are the values that RequestDeactivateProfileAsync later compares
        // against.
        lock (gate) return new(requestId ?? Guid.NewGuid(), targetProfileId, restorationContext.ContextGeneration, profileIntentSequence, deactivationSessionId);
    }

    /// <summary>Return the one retained result snapshot for this exact request.</summary>
    public DeactivateResult? Deactivation(Guid requestId)
    {
        lock (gate) return deactivations.GetValueOrDefault(requestId)?.Result;
    }

    private DeactivateResult? DeactivationSnapshotLocked() => latestDeactivation is { } id ? deactivations.GetValueOrDefault(id)?.Result : null;
    /// <summary>
    /// Builds a result that is not yet retired and has no cleanup, stamped with the current context
    /// generation and active Profile.
    /// </summary>
    private DeactivateResult DeactivationResult(DeactivateIntent intent, Guid operationId, DeactivateDisposition disposition, DeactivateDiagnosis diagnosis, NorreVio.Core.Contracts.PresentationText detail) => DeactivationPresentation.Attach(new DeactivateResult(intent.RequestId, operationId, intent.TargetProfileId, intent.ExpectedContextGeneration, restorationContext.ContextGeneration, activeProfile, disposition, false, DeactivateCleanup.None, diagnosis, detail.Canonical), detail);

    public Task<DeactivateResult> RequestDeactivateProfileAsync(DeactivateIntent intent, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(intent);
        DeactivationRequest request; RestorationOperation? clear;
        lock (gate)
        {
            // A repeated RequestId with the same intent returns the retained result or its pending
            // task. A different intent is refused without touching the stored request.
            if (deactivations.TryGetValue(intent.RequestId, out var existing))
                return existing.Intent != intent ? Task.FromResult(DeactivationResult(intent, existing.Result.OperationId, DeactivateDisposition.Refused, DeactivateDiagnosis.ConflictingRequest, Text("Deactivation.Detail.ConflictingRequest", "RequestId is already bound to a different exact intent."))) : existing.Finished.Task.IsCompleted ? Task.FromResult(existing.Result) : existing.Finished.Task;
            var operationId = Guid.NewGuid();
            // The request is stored and made the latest before any check, so every refusal below
            // is retained and returned to repeats.
            request = new(intent, DeactivationResult(intent, operationId, DeactivateDisposition.Clearing, DeactivateDiagnosis.SavingRestorationChange, Text("Deactivation.Detail.Saving", "Deactivating — saving restoration change"))); deactivations.Add(intent.RequestId, request); latestDeactivation = intent.RequestId;
            if (intent.RequestId == Guid.Empty || intent.SessionId != deactivationSessionId || intent.TargetProfileId == Guid.Empty) return FinishDeactivation(request, DeactivateDisposition.Refused, DeactivateDiagnosis.InvalidAuthority, Text("Deactivation.Detail.InvalidAuthority", "The captured caller/session authority is invalid."));
            if (closing) return FinishDeactivation(request, DeactivateDisposition.Refused, DeactivateDiagnosis.Closing, Text("Deactivation.Detail.Closing", "Application shutdown has closed lifecycle admission."));
            if (!SuccessorLifecycleEnabled || !Settings3Enabled) return FinishDeactivation(request, DeactivateDisposition.Unavailable, DeactivateDiagnosis.SettingsUnavailable, Text("Deactivation.Detail.SettingsUnavailable", "Acknowledged successor Settings authority is unavailable."));
            // The target must be the active Profile. For example, a null target while nothing is
            // active passes here and can reach the AlreadyInactive check.
            if (intent.ExpectedContextGeneration != restorationContext.ContextGeneration || intent.ExpectedProfileIntentSequence != profileIntentSequence || intent.TargetProfileId != activeProfile || restorationContext.ProfileId != activeProfile) return FinishDeactivation(request, DeactivateDisposition.Stale, DeactivateDiagnosis.StaleContext, Text("Deactivation.Detail.StaleContext", "The captured Profile, context or intent has been superseded."));
            if (currentProfileTransition is not null || (intent.TargetProfileId is { } claimedTarget && deletedProfiles.Contains(claimedTarget))) return FinishDeactivation(request, DeactivateDisposition.Refused, DeactivateDiagnosis.ConflictingTransition, Text("Deactivation.Detail.ConflictingTransition", "Another accepted Profile transition owns this context."));
            if (cancellation.IsCancellationRequested) return FinishDeactivation(request, DeactivateDisposition.Refused, DeactivateDiagnosis.Cancelled, Text("Deactivation.Detail.CancelledBeforePublish", "Cancelled before Settings publication."));
            // Inactive with confirmed null restoration settings completes without a write or
            // cleanup.
            if (activeProfile is null && CurrentNullSettingsConfirmed()) return FinishDeactivation(request, DeactivateDisposition.AlreadyInactive, DeactivateDiagnosis.VerifiedInactive, Text("Deactivation.Detail.AlreadyInactive", "Inactive with exact current durable null restoration proof; no new write or cleanup."));
            try
            {
                // Probes each counter the clear will increment, discarding the results. An
                // overflow throws before the claim and maps to GenerationExhausted.
                if (activeProfile is not null) checked { _ = restorationContext.ContextGeneration + 1; _ = pageContextGeneration + 1; _ = interactionIntentSequence + 1; _ = settings.Revision + 2; _ = settings.RestoreGeneration + 2; }
                // The claim is released by FinishDeactivation on any later failure.
                request.Claim = ClaimProfileTransition(ProfileTransitionReason.Deactivation, activeProfile, operationId);
                clear = activeProfile is null ? BeginInactiveRestorationClear(restorationContext, cancellation) : BeginOrRenewRestorationClear(restorationContext, cancellation); request.Result = DeactivationPresentation.Carry(request.Result, request.Result with { SettingsOperation = clear });
                Publish();
                // The returned task completes when the tracked clearing work finishes the request.
                this.TrackInteraction(() => DeactivateContextAsync(request, clear));
                return request.Finished.Task;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { return FinishDeactivation(request, DeactivateDisposition.FailedBeforeRetirement, ex is OverflowException ? DeactivateDiagnosis.GenerationExhausted : ex is OperationCanceledException ? DeactivateDiagnosis.Cancelled : DeactivateDiagnosis.UnexpectedFailure, NorreVio.Core.Contracts.ExceptionPresentation.For(ex)); }
        }
    }
    private Task<DeactivateResult> FinishDeactivation(DeactivationRequest request, DeactivateDisposition disposition, DeactivateDiagnosis diagnosis, NorreVio.Core.Contracts.PresentationText detail)
    {
        if (request.Claim is { } claim) ReleaseProfileTransition(claim);
        // The final result is restamped with the current context generation and active Profile.
        request.Result = DeactivationPresentation.Attach(request.Result with { Disposition = disposition, Diagnosis = diagnosis, Detail = detail.Canonical, CurrentContextGeneration = restorationContext.ContextGeneration, CurrentProfileId = activeProfile }, detail);
        // Retention keeps at most 64 finished requests. The latest request, and requests that
        // retired logically without joined cleanup, are re-queued instead of removed. The bound
        // stops the loop after one pass over the queue, even if every entry is kept.
        if (!request.Finished.Task.IsCompleted) { completedDeactivations.Enqueue(request.Intent.RequestId); var bound = completedDeactivations.Count; while (completedDeactivations.Count > 64 && bound-- > 0) { var oldest = completedDeactivations.Dequeue(); if (oldest == latestDeactivation || (deactivations.TryGetValue(oldest, out var old) && old.Result.LogicalRetirementOccurred && old.Result.Cleanup != DeactivateCleanup.Joined)) completedDeactivations.Enqueue(oldest); else deactivations.Remove(oldest); } }
        Publish();
        // TrySetResult leaves an already completed request unchanged.
        request.Finished.TrySetResult(request.Result);
        return request.Finished.Task;
    }
    /// <summary>
    /// A clearing pass stays current only while it owns its claim, the intent sequence and active
    /// Profile are unchanged, and the restoration context is the one it started from.
    /// </summary>
    private bool DeactivationCurrent(DeactivationRequest request, RestorationOperation clear) => !closing && request.Claim is { } claim && OwnsProfileTransition(claim) && profileIntentSequence == claim.IntentSequence && activeProfile == request.Intent.TargetProfileId && restorationContext == clear.Context && restorationContext.ContextGeneration == request.Intent.ExpectedContextGeneration;
}
