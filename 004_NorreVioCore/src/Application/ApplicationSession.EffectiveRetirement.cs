/*
 * Retires a Profile's effective context when its working edit becomes a protected empty edit, and
 * takes an active Profile out of use when its stored structure proves invalid.
 * ProtectEffectiveRetirement keeps one request per Profile. Its background task waits for any
 * earlier protective clear, claims the Profile transition and starts a restoration clear. Only
 * after that clear is acknowledged and validation still holds does it drop the active page and
 * Profile, cancel owned playback and monitoring, and accept the candidate as effective. The task
 * changes session state only inside gate blocks and awaits outside them, so each resumed step
 * first rechecks that the request is still current; cancel and retry work on the same per-Profile
 * request map.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>
    /// Returns false only when the candidate is not a protected empty edit; every other path
    /// returns true, because the retirement request now owns this candidate's outcome, whether it
    /// is started, blocked or already running. The measured audio validation may be null, in which
    /// case the audio part of the later revalidation is skipped.
    /// </summary>
    private bool ProtectEffectiveRetirement(ProfileDocument candidate, long generation, EffectiveAudioValidation measured)
    {
        if (!IsProtectedEmptyEdit(candidate)) return false;
        // A request is reused only while it tracks this exact working document instance; a new
        // candidate object, even with equal content, replaces it with a fresh request capturing
        // the current effective Profile, restoration context and intent sequence.
        if (!effectiveRetirements.TryGetValue(candidate.Id, out var request) || !ReferenceEquals(request.Working, candidate))
        {
            request = new(candidate, effectiveProfiles[candidate.Id], restorationContext, profileIntentSequence, [], []);
            effectiveRetirements[candidate.Id] = request;
        }
        // Only a request in Started status launches the clear; any later status means an earlier
        // call already drove it, so a repeated validation pass leaves it alone.
        if (request.Status != EffectiveRetirementStatus.Started) return true;
        // Another transition holds admission, so the request ends Blocked and publication stays
        // Pending against the old effective revision; RetryEffectiveRetirementAsync accepts a
        // Blocked request once no transition is current.
        if (currentProfileTransition is not null)
        {
            CompleteRetirement(request, EffectiveRetirementStatus.Blocked,
                "Another active Profile transition owns retirement admission.");
            profilePublication[candidate.Id] = new(candidate.Revision, request.Effective.Revision,
                ProfileValidationStatus.Pending, request.Detail);
            return true;
        }
        // The generation is recorded and publication set to Pending before the task starts, so the
        // candidate is not shown as published while the clear is outstanding.
        request.ValidationGeneration = generation;
        profilePublication[candidate.Id] = new(candidate.Revision, request.Effective.Revision, ProfileValidationStatus.Pending,
            "Pending effective retirement: protective Settings3 durability must be confirmed before publication.");
        request.Status = EffectiveRetirementStatus.Clearing;
        var clear = Task.Run(async () =>
        {
            try
            {
                RestorationOperation ownedClear;
                lock (gate) ownedClear = protectiveClear;
                // Waits for an already running protective clear so two clears do not overlap; only
                // its completion matters, its result is discarded.
                if (ownedClear is not null) _ = await ownedClear.Completion.ConfigureAwait(false);
                lock (gate)
                {
                    // State may have changed during the await, so the request must still match the
                    // current context before anything is claimed.
                    if (!RetirementCurrent(request))
                    {
                        CompleteRetirement(request, EffectiveRetirementStatus.Stale, "Deletion context changed before clear.");
                        return;
                    }
                    if (!TryPrepareEffectiveAppearance(candidate, out var candidateAppearance))
                    {
                        Publish(candidate);
                        return;
                    }
                    // These discarded checked additions throw OverflowException if any counter the
                    // later steps advance is already at its limit, so the failure reaches the
                    // catch below before the transition is claimed or the clear begins. Settings
                    // revision and restore generation are checked with room for two increments.
                    _ = checked(restorationContext.ContextGeneration + 1);
                    _ = checked(pageContextGeneration + 1);
                    _ = checked(profileIntentSequence + 1);
                    _ = checked(settings.Revision + 2);
                    _ = checked(settings.RestoreGeneration + 2);
                    // The claim makes Eligibility report ProfileTransitionPending and blocks
                    // retries; the finally block releases it on every path.
                    request.Claim = ClaimProfileTransition(ProfileTransitionReason.ProtectedEmpty, candidate.Id, request.Id);
                    request.Clear = BeginOrRenewRestorationClear(request.Context, request.Cancellation.Token);
                    Publish(candidate);
                }
                // Awaited outside the lock; the acknowledgement supplies the write detail used if
                // the clear turns out not to be exactly confirmed.
                var acknowledgement = await request.Clear.Completion.ConfigureAwait(false);
                // Raised outside gate, so handlers do not run while the session lock is held.
                RetirementAcknowledged?.Invoke(request.Clear);
                await JoinRestorationSettingsAsync(request.Clear).ConfigureAwait(false);
                lock (gate)
                {
                    // Cancellation or a changed context means the acknowledged clear no longer
                    // reserves the former context; the current working document, which may no
                    // longer be the candidate, is published.
                    if (!RetirementCurrent(request) || request.Cancellation.IsCancellationRequested)
                    {
                        CompleteRetirement(request, request.Cancellation.IsCancellationRequested ? EffectiveRetirementStatus.Cancelled : EffectiveRetirementStatus.Stale,
                            "The acknowledged clear does not reserve the former Profile/edit context.");
                        Publish(profiles.GetValueOrDefault(candidate.Id));
                        return;
                    }
                    if (!CanContinueRestorationRetirement(request.Clear))
                    {
                        CompleteRetirement(request, EffectiveRetirementStatus.Blocked,
                            acknowledgement.Write?.Detail ?? "Protective clear is not exactly confirmed.");
                        profilePublication[candidate.Id] = new(candidate.Revision, request.Effective.Revision,
                            ProfileValidationStatus.Pending, request.Detail);
                        Publish(candidate);
                        return;
                    }
                    // && binds tighter than ||, so the audio proof is required only when a
                    // measurement was supplied, while the configuration and complete-profile
                    // checks apply regardless. Any of these failing ends the request Stale.
                    if
                    (
                        measured is not null &&
                        (!measured.Complete || !audio.IsCurrentEffectiveValidation(measured)) || ConfigurationValidation.Error(candidate, settings) is not null ||
                        CompleteProfileError(candidate) is not null
                    )
                    {
                        CompleteRetirement(request, EffectiveRetirementStatus.Stale,
                            "Current validation no longer proves this deletion.");
                        Publish(candidate);
                        return;
                    }
                    if (!TryPrepareEffectiveAppearance(candidate, out var appearance))
                    {
                        Publish(candidate);
                        return;
                    }
                    // The next page generation is computed before any field changes, so an
                    // overflow throws while the old context is still intact.
                    var pageGeneration = checked(pageContextGeneration + 1);
                    AcceptRestorationContext(null);
                    // The active page and Profile are cleared, a new gameplay group is started and
                    // interaction is reset, so no session field points at the retired context.
                    activePage = activeProfile = null;
                    pageContextGeneration = pageGeneration;
                    gameplayGroup = Guid.NewGuid();
                    interactionState = false;
                    // Playbacks and monitoring owned by this Profile are captured before
                    // AcceptEffective changes effective state, so exactly those operations are
                    // cancelled below.
                    request.Playbacks = operations.Where(o => playbackProfiles.GetValueOrDefault(o) == candidate.Id).ToArray();
                    request.Monitoring = monitoringOperations.Where(m => m.State.ProfileId == candidate.Id).ToArray();
                    AcceptEffective(candidate, deferTechnical: true);
                    profilePublication[candidate.Id] = profilePublication[candidate.Id] with
                    {
                        Issues = EffectiveAuthoringIssues(candidate, measured),
                        AudioValidation = measured,
                    };
                    // From here cleanup failures are recorded per Profile rather than thrown, so
                    // technical cleanup cannot undo acceptance; CancelRetiredContext records its
                    // own failures.
                    _ = CancelRetiredContext(candidate.Id, request.Playbacks, request.Monitoring, out _);
                    try { RefreshAssetHolds(candidate.Id, true); }
                    catch (Exception exception) when (exception is not OutOfMemoryException)
                    { RecordContextRetirementFailure(candidate.Id, "Managed asset retirement: " + exception.Message); }
                    try { Configure(candidate, request.Effective); }
                    catch (Exception exception) when (exception is not OutOfMemoryException)
                    { RecordContextRetirementFailure(candidate.Id, "Audio configuration retirement: " + exception.Message); }
                    // Accepted is set before the save is queued; if anything later throws, the
                    // catch keeps Accepted and only appends the failure to the detail.
                    CompleteRetirement(request, EffectiveRetirementStatus.Accepted,
                        "Effective Profile retired; technical cleanup and Profile durability are separate outcomes.");
                    Publish(candidate);
                    EnqueueProfileSave(candidate);
                }
            }
            catch (Exception failure) when (failure is not OutOfMemoryException)
            {
                // A failure before acceptance ends the request Cancelled when cancellation was
                // requested, otherwise Failed; publication returns to Pending only while the
                // candidate is still the current working document.
                lock (gate)
                {
                    if (request.Status != EffectiveRetirementStatus.Accepted)
                        CompleteRetirement(request, request.Cancellation.IsCancellationRequested ? EffectiveRetirementStatus.Cancelled : EffectiveRetirementStatus.Failed, failure.Message);
                    else request.Detail = "Effective retirement accepted; subsequent failure: " + failure.Message;
                    if (ReferenceEquals(profiles.GetValueOrDefault(candidate.Id), candidate) && request.Status != EffectiveRetirementStatus.Accepted)
                        profilePublication[candidate.Id] = new(candidate.Revision, effectiveProfiles.GetValueOrDefault(candidate.Id)?.Revision, ProfileValidationStatus.Pending, request.Detail);
                    Publish(profiles.GetValueOrDefault(candidate.Id));
                }
            }
            finally
            {
                lock (gate)
                {
                    // A claim exists only if the task got past ClaimProfileTransition; state is
                    // republished only when the release actually took effect.
                    if (request.Claim is { } claim && ReleaseProfileTransition(claim)) Publish(profiles.GetValueOrDefault(candidate.Id));
                }
            }
        });
        TrackValidation(clear, candidate.Id);
        return true;
    }
    /// <summary>
    /// Ignores an unknown Profile, a mismatched operation id and an already Accepted request, so a
    /// cancel aimed at an earlier attempt cannot touch a newer one. The request is completed
    /// Cancelled at once while the token is cancelled asynchronously, which the background task
    /// observes after its clear.
    /// </summary>
    public void CancelEffectiveRetirement(Guid profileId, Guid operationId)
    {
        lock (gate)
        {
            if (!effectiveRetirements.TryGetValue(profileId, out var request) || request.Id != operationId ||
                request.Status is EffectiveRetirementStatus.Accepted) return;
            TrackValidation(request.Cancellation.CancelAsync(), profileId);
            CompleteRetirement(request, EffectiveRetirementStatus.Cancelled,
                "Pending working deletion cancelled; previous effective context retained.");
            Publish(profiles.GetValueOrDefault(profileId));
        }
    }
    /// <summary>
    /// Retries only a Blocked, Failed or Stale request when the restoration context, the intent
    /// sequence (the claim's if one was taken, else the request's own), the active Profile and the
    /// exact working and effective instances all still match; otherwise it throws
    /// InvalidOperationException. The replacement keeps the removed pages and independent items,
    /// takes the current intent sequence, and the caller receives its Finished task.
    /// </summary>
    public Task<EffectiveRetirementState> RetryEffectiveRetirementAsync(Guid profileId)
    {
        lock (gate)
        {
            Open();
            if (!effectiveRetirements.TryGetValue(profileId, out var request) ||
                request.Status is not (EffectiveRetirementStatus.Blocked or
                    EffectiveRetirementStatus.Failed or EffectiveRetirementStatus.Stale) ||
                request.Context != restorationContext || (request.Claim?.IntentSequence ?? request.ProfileIntent) != profileIntentSequence ||
                currentProfileTransition is not null || activeProfile != profileId ||
                !ReferenceEquals(profiles.GetValueOrDefault(profileId), request.Working) ||
                !ReferenceEquals(effectiveProfiles.GetValueOrDefault(profileId), request.Effective))
                throw new InvalidOperationException("Retirement retry requires the same current working/effective context.");
            var replacement = new RetirementRequest(request.Working, request.Effective, request.Context,
                profileIntentSequence, request.RemovedPages, request.RemovedIndependent);
            effectiveRetirements[profileId] = replacement;
            EvaluateWorking(replacement.Working);
            Publish(replacement.Working);
            return replacement.Finished.Task;
        }
    }
    private string CancelRetiredContext(Guid id, IAudioOperation[] affected, IGameplayMonitoringOperation[] local)
        => CancelRetiredContext(id, affected, local, out _);

    /// <summary>
    /// Cancels the given playback and monitoring operations, then any preview or recording owned by
    /// the Profile, collecting every failure instead of stopping at the first. Returns null when
    /// nothing failed; otherwise the canonical texts joined by "; ", so two failed playbacks give
    /// "A; B", and that same string is recorded as a retirement failure. Playback and monitoring
    /// catches take any exception; preview and recording catches exclude OutOfMemoryException.
    /// </summary>
    private string CancelRetiredContext(Guid id, IAudioOperation[] affected, IGameplayMonitoringOperation[] local, out PresentationText presentation)
    {
        var details = new List<PresentationText>();
        foreach (var operation in affected)
        {
            try { operation.Cancel(); }
            catch (Exception exception) { details.Add(PresentationText.Text("Deactivation.Detail.CancelPlayback", $"Playback {operation.Id} cancellation failed; ownership retained: {exception.Message}", operation.Id.ToString(), ExceptionPresentation.For(exception))); }
        }
        foreach (var operation in local)
        {
            try { operation.Cancel(); }
            catch (Exception exception) { details.Add(PresentationText.Text("Deactivation.Detail.CancelMonitoring", $"Monitoring {operation.State.PlaybackId} cancellation failed; ownership retained: {exception.Message}", operation.State.PlaybackId.ToString(), ExceptionPresentation.For(exception))); }
        }
        try { if (preview?.Request.ProfileId == id) CancelPreviewLocked(PreviewStage.Stopped, false); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { details.Add(PresentationText.Text("Deactivation.Detail.CancelPreview", "Preview cancellation: " + exception.Message, ExceptionPresentation.For(exception))); }
        try { if (ownedRecording?.State.Target.ProfileId == id) CancelRecordingLocked("The effective Profile context retired."); }
        catch (Exception exception) when (exception is not OutOfMemoryException) { details.Add(PresentationText.Text("Deactivation.Detail.CancelRecording", "Recording cancellation: " + exception.Message, ExceptionPresentation.For(exception))); }
        var result = details.Count == 0 ? null : string.Join("; ", details.Select(static detail => detail.Canonical));
        presentation = result is null ? null : PresentationText.Text("Deactivation.Detail.CancellationParts", result, new PresentationTextSequence("; ", [.. details.ToArray()]));
        if (result is not null) RecordContextRetirementFailure(id, result);
        return result;
    }
    private void RecordContextRetirementFailure(Guid id, string detail)
    {
        // Failures accumulate per Profile: an earlier "x" plus a new "y" becomes "x; y". The
        // lifecycle error is then recomputed.
        contextRetirementFailures[id] = contextRetirementFailures.TryGetValue(id, out var prior) ? prior + "; " + detail : detail;
        lifecycleError = RetirementError([]);
    }
    /// <summary>
    /// Takes an active Profile out of use when its stored structure is invalid; does nothing unless
    /// the successor lifecycle is enabled and this Profile is the active one. A transition is
    /// claimed for the duration and released in the finally.
    /// </summary>
    private void FenceInvalidEffectiveContext(Guid id, string detail)
    {
        if (!SuccessorLifecycleEnabled || activeProfile != id) return;
        ProfileTransitionClaim claim = null;
        var previous = currentProfileTransition;
        // If the claim overflows the intent generation, the previous transition is released,
        // pending activation requests are fenced at the current sequence, and retirement continues
        // without a claim.
        try { claim = ClaimProfileTransition(ProfileTransitionReason.InvalidContext, id, Guid.NewGuid()); }
        catch (OverflowException)
        {
            if (previous is not null) ReleaseProfileTransition(previous);
            activationRequestFence = activationRequestSequence;
            RecordContextRetirementFailure(id, "Invalid Profile retirement exhausted the Profile intent generation.");
        }
        try
        {
            // If the empty context cannot be accepted, the context generation is advanced locally,
            // staying at long.MaxValue once there, and the protective clear is dropped, so
            // retirement still completes in memory.
            try { AcceptRestorationContext(null); }
            catch (Exception exception) when (exception is InvalidOperationException or OverflowException)
            {
                restorationContext = new(restorationContext.ContextGeneration == long.MaxValue ? long.MaxValue : restorationContext.ContextGeneration + 1, null);
                protectiveClear = null;
                RecordContextRetirementFailure(id, "Invalid Profile retired locally; protective Settings persistence unavailable: " + exception.Message);
            }
            activeProfile = activePage = null;
            // Saturating increment: at long.MaxValue the generation stays put instead of throwing.
            if (pageContextGeneration < long.MaxValue) pageContextGeneration++;
            gameplayGroup = Guid.NewGuid();
            interactionState = false;
            _ = CancelRetiredContext(id, [.. operations.Where(o => playbackProfiles.GetValueOrDefault(o) == id)],
                [.. monitoringOperations.Where(m => m.State.ProfileId == id)]);
            activationDiagnostic = detail + " Correct the Profile and activate it explicitly.";
            TrackRestorationIntent(restorationContext);
        }
        finally { if (claim is not null) ReleaseProfileTransition(claim); }
    }
    /// <summary>
    /// Profile8 checks are delegated; a complete Profile7 is answered Unavailable and pointed to
    /// its own recheck; otherwise the Profile6 store evidence is read outside the lock.
    /// </summary>
    public async Task<RestorationProfileEvidence> RecheckActiveStructureAsync(CancellationToken cancellation = default)
    {
        RestorationContextToken context;
        // The context is captured under gate so the result is applied only if the same context is
        // still current after the read.
        lock (gate) { Open(); if (!SuccessorLifecycleEnabled || activeProfile is not { } id) throw new InvalidOperationException("No active successor Profile."); context = restorationContext; }
        if (Profile8LifecycleEnabled)
        {
            var profile8 = await RecheckActiveProfile8StructureAsync(cancellation).ConfigureAwait(false);
            return new(profile8.Status, null, profile8.Sha256, profile8.Detail) { Profile8 = profile8.Profile };
        }
        lock (gate) if (Complete7(effectiveProfiles.GetValueOrDefault(context.ProfileId.Value)) is not null)
                return new(RestorationProfileStatus.Unavailable, null, null, "Use RecheckActiveProfile7StructureAsync for complete Profile7; Settings3 restoration remains deferred to I06.");
        var evidence = await ((IProfile6ApplicationStore)store).ReadApplicationProfileEvidenceAsync(context.ProfileId.Value, cancellation).ConfigureAwait(false);
        // Fences only while the session is open, the call is not cancelled and the context is the
        // captured one; Missing, MissingProfile or Unrecoverable marks the Profile structurally
        // invalid and unavailable. The evidence is returned either way.
        lock (gate) if (!closing && !cancellation.IsCancellationRequested && context == restorationContext &&
                evidence.Status is RestorationProfileStatus.Missing or RestorationProfileStatus.MissingProfile or RestorationProfileStatus.Unrecoverable)
            {
                structurallyInvalidProfiles.Add(context.ProfileId.Value);
                unavailableEffectiveProfiles.Add(context.ProfileId.Value);
                FenceInvalidEffectiveContext(context.ProfileId.Value, evidence.Detail ?? "Authoritative Profile structure is invalid.");
                Publish();
            }
        return evidence;
    }
    public async Task<Profile7ApplicationEvidence> RecheckActiveProfile7StructureAsync(CancellationToken cancellation = default)
    {
        RestorationContextToken context;
        lock (gate)
        {
            Open(); context = restorationContext;
            if (activeProfile is not { } id || Complete7(effectiveProfiles.GetValueOrDefault(id)) is null)
                throw new InvalidOperationException("No active complete Profile7.");
        }
        var evidence = await ApplicationStore7.ReadProfile7ApplicationEvidenceAsync(context.ProfileId.Value, cancellation).ConfigureAwait(false);
        lock (gate)
        {
            // Same guard as the successor recheck, with Missing or Corrupt as the statuses that
            // fence the Profile.
            if (!closing && !cancellation.IsCancellationRequested && context == restorationContext &&
                evidence.Status is RestorationProfileStatus.Missing or RestorationProfileStatus.Corrupt)
            {
                structurallyInvalidProfiles.Add(context.ProfileId.Value);
                unavailableEffectiveProfiles.Add(context.ProfileId.Value);
                FenceInvalidEffectiveContext(context.ProfileId.Value, evidence.Detail ?? "Authoritative complete Profile7 structure is invalid.");
                Publish();
            }
        }
        return evidence;
    }
}
