/*
 * Moves editing authority between Profiles and checks slot recording against session state.
 * Opening a workspace runs EnterExclusiveWorkspaceInteractionAsync, which returns null or a reason
 * string after it drains the previous owner's pending asset, validation, load and save work, waits
 * for earlier deactivation, Overlay and recording retirements, retires the previous active or
 * editing Profile and enters interaction. FinalizeFailedWorkspaceEntryAsync then either reinstates
 * the prior workspace or leaves interaction. Shared fields are read and written under gate, while
 * awaits happen outside it. For that reason each resumed step re-checks the generation and intent
 * counters captured on the WorkspaceTransition before acting.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>
    /// Collects the unfinished tasks tied to a Profile: asset, scoped validation and load work
    /// whose dictionary value is the id, plus the save queue's join task, or a completed task when
    /// there is no queue. Completed tasks are dropped and duplicates removed, so an empty array
    /// means nothing is outstanding. It reads shared dictionaries, so callers hold gate.
    /// </summary>
    private Task[] PendingWorkspaceAuthoring(Guid id) => assetWork
        .Where(pair => pair.Value == id).Select(pair => pair.Key)
        .Concat(scopedValidationWork.Where(pair => pair.Value == id).Select(pair => pair.Key))
        .Concat(loadWork.Where(pair => pair.Value == id).Select(pair => pair.Key))
        .Append(saves.GetValueOrDefault(id)?.Join() ?? Task.CompletedTask)
        .Where(task => !task.IsCompleted).Distinct().ToArray();

    /// <summary>
    /// Waits until the Profile has no outstanding authoring work. Each pass snapshots the pending
    /// tasks under gate and awaits them outside it. The loop repeats because new work can be
    /// registered while a snapshot is being awaited. It returns only when a fresh snapshot is
    /// empty.
    /// </summary>
    private async Task JoinWorkspaceAuthoringAsync(Guid id)
    {
        while (true)
        {
            Task[] pending;
            lock (gate) pending = PendingWorkspaceAuthoring(id);
            if (pending.Length == 0) return;
            await Task.WhenAll(pending).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Decides what a failed workspace entry leaves behind. It returns true after reinstating the
    /// previous workspace when every counter captured by the transition still matches and that
    /// workspace's owner is still the editing Profile. Otherwise it returns false. Before that, it
    /// leaves interaction if this transition entered it and no Profile is active or editing.
    /// </summary>
    private async Task<bool> FinalizeFailedWorkspaceEntryAsync(WorkspaceTransition transition)
    {
        Task? leave = null;
        lock (gate)
        {
            if (!closing &&
                transition.RequestGeneration == workspaceRequestGeneration &&
                transition.PreviousWorkspace is { Capability: { } owner } previous
                && workspaceResult == previous && restorationContext == transition.RequestedContext
                && profileIntentSequence == transition.ProfileIntent && interactionState
                && !interactionTransition && editingProfile == owner.ProfileId
                && (activeProfile is null || activeProfile == owner.ProfileId))
            {
                // The restored capability is re-stamped with the current request generation.
                // Opening the failed request advanced workspaceRequestGeneration, and the old
                // token's generation would no longer match the one IsWorkspaceIdentityCurrent
                // compares against.
                workspaceRequestId = previous.RequestId;
                workspaceResult = previous with { Capability = owner with { RequestGeneration = workspaceRequestGeneration } };
                Publish(null, null, null, null, default, false);
                return true;
            }

            // Leaving is requested only when the interaction context, intent and page generation
            // are exactly those this transition stored after its own entry, so an interaction
            // begun by a newer request is not torn down. The leave task starts under gate but is
            // awaited after the lock is released.
            if (!closing && activeProfile is null && WorkspaceEditingProfile is null
                && transition.InteractionContext == restorationContext
                && transition.InteractionIntent == interactionIntentSequence
                && transition.PageGeneration == pageContextGeneration && interactionState
                && !interactionTransition)
                leave = SetInteractionStateCoreAsync(false, true);
        }
        if (leave is not null) await leave.ConfigureAwait(false);
        return false;
    }

    /// <summary>
    /// Requests deactivation and then waits for the cleanup observation, but only when the stored
    /// request for this id still carries the same intent. That way the result reflects cleanup and
    /// not just acceptance. If the record is gone or holds another intent, the first result is
    /// returned unchanged. After the wait, the stored result is preferred because cleanup may have
    /// updated it.
    /// </summary>
    public async Task<DeactivateResult> RequestDeactivateProfileAndJoinAsync(DeactivateIntent intent, CancellationToken cancellation = default)
    {
        var result = await RequestDeactivateProfileAsync(intent, cancellation).ConfigureAwait(false);
        Task<bool>? observed; lock (gate) { if (deactivations.GetValueOrDefault(intent.RequestId) is not { } request || request.Intent != intent) return result; observed = request.CleanupObservation; }
        if (observed is not null) await observed.WaitAsync(cancellation).ConfigureAwait(false);
        lock (gate) return deactivations.GetValueOrDefault(intent.RequestId)?.Result ?? result;
    }

    /// <summary>
    /// Makes the Profile the sole interaction target and returns null on success or a reason
    /// string. Each loop pass drains another owner's authoring work, confirms the target's durable
    /// document is unchanged, and waits for outstanding deactivation cleanup, Overlay retirement
    /// and recording retirement. The loop exits only once the other owner has no pending authoring.
    /// At that point it starts that owner's deactivation if the owner is active, or its editing
    /// exit if the owner is only editing.
    /// </summary>
    private async Task<string?> EnterExclusiveWorkspaceInteractionAsync(Guid id, WorkspaceTransition transition)
    {
        DeactivateIntent? intent = null;
        Task<DeactivateResult>? retirement = null;
        Task<ApplicationCommandResult>? exit = null;
        while (true)
        {
            Guid? previousOwner;
            lock (gate) previousOwner = activeProfile ?? WorkspaceEditingProfile;
            // Another Profile holds interaction, either as the active Profile or as the editing
            // workspace. Any recording whose target is that owner is cancelled before the owner's
            // authoring work is joined.
            if (previousOwner is { } owner && owner != id)
            {
                lock (gate)
                {
                    if (!WorkspaceRequestCurrent(transition) ||
                        transition.SelectionOrigin is { } selection && !InteractionSelectionCurrent(selection))
                        return "The originating Interaction selection is no longer current.";
                    if (ownedRecording is { } recordingAtControlApply && recordingAtControlApply.State.Target.ProfileId == owner)
                        CancelRecordingLocked("The explicit Profile editing transfer ended this recording.");
                }
                await JoinWorkspaceAuthoringAsync(owner).ConfigureAwait(false);
                // After joining, the target's evidence is re-read. Entry continues only if the
                // owner is unchanged and the stored document still hashes to the durable SHA-256
                // recorded for the target, so a document rewritten during the wait is not opened.
                ProfileWorkspaceEvidence rejoin = await ReadWorkspaceEvidenceAsync(id, transition.Cancellation.Token).ConfigureAwait(false);
                lock (gate)
                {
                    if (!WorkspaceRequestCurrent(transition) || previousOwner != (activeProfile ?? WorkspaceEditingProfile) ||
                        rejoin.Status != RestorationProfileStatus.Loaded ||
                        rejoin.Sha256 != profile6Persistence.GetValueOrDefault(id)?.DurableSha256)
                        return "The source Profile or editing target changed while authoring work joined.";
                }
            }
            ApplicationSession.DeactivationRequest[] priorRequests;
            OverlayRetirementReceipt? terminal;
            Task<RecordingResult>? recording;
            lock (gate)
            {
                // Snapshots deactivations that logically retired a Profile but whose cleanup has
                // not reached Joined, along with the pending terminal Overlay retirement and any
                // recording join. These are awaited outside gate. Afterwards each deactivation's
                // cleanup state is re-read from its request record under gate, since the awaited
                // task only signals that observation finished.
                priorRequests = deactivations.Values
                    .Where(r => r.Result.LogicalRetirementOccurred && r.Result.Cleanup != DeactivateCleanup.Joined).ToArray();
                terminal = PendingTerminalRetirement();
                recording = recordingJoin;
            }
            foreach (var prior in priorRequests)
            {
                var observed = prior.CleanupObservation;
                if (observed is not null) await observed.WaitAsync(transition.Cancellation.Token).ConfigureAwait(false);
                lock (gate) if (prior.Result.Cleanup != DeactivateCleanup.Joined)
                        return "Previous Profile cleanup remains unresolved: " + prior.Result.Detail;
            }
            if (terminal is not null)
            {
                string? cleanupFailure = await terminal.Completion.WaitAsync(transition.Cancellation.Token).ConfigureAwait(false);
                if (cleanupFailure is not null) return "Previous Overlay retirement remains unconfirmed: " + cleanupFailure;
            }
            if (recording is not null)
            {
                RecordingResult recorded = await recording.WaitAsync(transition.Cancellation.Token).ConfigureAwait(false);
                // A recording that ended with a technical failure has that failure recorded
                // against its target Profile and published before entry is refused.
                if (recorded.TechnicalFailure is { } cleanupFailure)
                {
                    lock (gate)
                    {
                        RecordContextRetirementFailure(recorded.Target.ProfileId, cleanupFailure);
                        Publish(null, null, null, null, default, false);
                    }
                    return "Previous recording retirement remains unconfirmed: " + cleanupFailure;
                }
            }
            Task[] authoring = [];
            lock (gate)
            {
                // Ownership is re-read after all waits. If the other owner picked up new authoring
                // work in the meantime, nothing is retired and the loop runs again. Otherwise the
                // owner's retirement is started inside the same lock, so the check and the start
                // see the same state.
                if (!WorkspaceRequestCurrent(transition) || profileTransitionPending)
                    return "The editing request no longer owns this Profile context.";
                if (transition.SelectionOrigin is { } selection && !InteractionSelectionCurrent(selection))
                    return "The originating Interaction host or Page changed before retirement.";
                if ((activeProfile ?? WorkspaceEditingProfile) is { } current && current != id)
                    authoring = PendingWorkspaceAuthoring(current);
                if (authoring.Length == 0)
                {
                    // An active other Profile is deactivated through a freshly captured intent. If
                    // no Profile is active but another one is editing, its workspace is exited
                    // without the current-request check, because its token was issued for an
                    // earlier request.
                    if (activeProfile is { } p && p != id)
                    {
                        intent = CaptureDeactivateIntent(p);
                        retirement = RequestDeactivateProfileAndJoinAsync(intent, transition.Cancellation.Token);
                    }
                    else if (activeProfile is null && WorkspaceEditingProfile is { } editing && editing != id
                        && workspaceResult?.Capability is { } observedOwner)
                    {
                        exit = ExitWorkspaceEditingCoreAsync(observedOwner, requireCurrentRequest: false);
                    }
                }
            }
            if (authoring.Length == 0) break;
        }
        // Deactivation must be both accepted and joined. Afterwards no Profile may be active, the
        // gameplay context must equal the one the retirement reports, and the deactivation's claim
        // must still be the latest Profile intent. Only then are the transition's requested
        // context and intents refreshed to the post-retirement values, so WorkspaceRequestCurrent
        // keeps passing for this request.
        if (retirement is not null)
        {
            var retired = await retirement.ConfigureAwait(false);
            lock (gate)
            {
                if (retired.Disposition != DeactivateDisposition.Accepted || retired.Cleanup != DeactivateCleanup.Joined)
                    return "Previous Profile retirement is not confirmed: " + retired.Detail;
                if (closing || transition.Cancellation.IsCancellationRequested ||
                    transition.RequestGeneration != workspaceRequestGeneration ||
                    activeProfile is not null || GameplayContext != retired.CurrentContextGeneration ||
                    deactivations.GetValueOrDefault(intent!.RequestId)?.Claim?.IntentSequence != profileIntentSequence)
                    return "A newer Profile intention superseded editing after retirement.";
                transition.RequestedContext = restorationContext;
                transition.ProfileIntent = profileIntentSequence;
                transition.RequestedInteractionIntent = interactionIntentSequence;
            }
        }
        // An editing exit must leave the restoration context and Profile intent as the transition
        // captured them. Only the interaction intent is refreshed, since leaving interaction
        // during the exit may change it.
        if (exit is not null)
        {
            var retired = await exit.ConfigureAwait(false);
            lock (gate)
            {
                if (retired.Disposition != ApplicationCommandDisposition.Accepted)
                    return "Previous editing retirement is not confirmed: " + retired.DiagnosticCode;
                if (closing || transition.Cancellation.IsCancellationRequested ||
                    transition.RequestGeneration != workspaceRequestGeneration ||
                    activeProfile is not null || transition.RequestedContext != restorationContext ||
                    transition.ProfileIntent != profileIntentSequence)
                    return "A newer Profile intention superseded the editing transfer.";
                transition.RequestedInteractionIntent = interactionIntentSequence;
            }
        }
        Task entering;
        lock (gate)
        {
            if (!WorkspaceRequestCurrent(transition) || (activeProfile is { } p && p != id))
                return "The exclusive editing target changed before Interaction entry.";
            // Entry into interaction starts under gate once the request is still current and no
            // other Profile is active. The task is awaited outside the lock.
            entering = SetInteractionStateCoreAsync(true, true);
        }
        await entering.ConfigureAwait(false);
        // The settled interaction context, intent and page generation are stored on the
        // transition. WorkspaceInteractionCurrent and FinalizeFailedWorkspaceEntryAsync later
        // compare against them to tell whether this entry is still the live one.
        lock (gate)
        {
            if (!WorkspaceRequestCurrent(transition) || !interactionState || interactionTransition ||
                (activeProfile is { } p && p != id))
                return "Editing Interaction did not settle in the captured context.";
            transition.InteractionContext = restorationContext;
            transition.InteractionIntent = interactionIntentSequence;
            transition.PageGeneration = pageContextGeneration;
            return null;
        }
    }

    /// <summary>
    /// Public exit for the caller's own token, which must still match the current request's
    /// identity.
    /// </summary>
    public Task<ApplicationCommandResult> ExitWorkspaceEditingAsync(ProfileWorkspaceToken token)
    {
        lock (gate) return ExitWorkspaceEditingCoreAsync(token, requireCurrentRequest: true);
    }

    /// <summary>
    /// Ends editing for a Profile that is editing without being active, and runs under gate. It
    /// cancels that Profile's recording, starts leaving interaction, clears the workspace
    /// capability, fences Appearance and Overlay contexts and publishes immediately. The returned
    /// tracked task then waits for the leave, any host retirement and the recording, and reports
    /// Failed, Accepted or Superseded.
    /// </summary>
    private Task<ApplicationCommandResult> ExitWorkspaceEditingCoreAsync(ProfileWorkspaceToken token, bool requireCurrentRequest)
    {
        var context = GameplayContext;
        if (closing || activeProfile is not null || WorkspaceEditingProfile != token.ProfileId ||
            workspaceResult?.Capability != token || requireCurrentRequest && !IsWorkspaceIdentityCurrent(token))
            return Task.FromResult(CommandResult(ApplicationCommandDisposition.Superseded, token.ProfileId, context, "EditingContextSuperseded"));
        // Comparing lastQueuedHostRetirement before and after fencing shows whether the fences
        // queued a new host retirement. If they did, that one is awaited; otherwise any already
        // pending terminal retirement is awaited.
        var priorRetirement = lastQueuedHostRetirement;
        Guid? recordingOwner = ownedRecording?.State.Target.ProfileId;
        Task<RecordingResult>? recording = recordingOwner == token.ProfileId ? recordingJoin : null;
        if (recording is not null) CancelRecordingLocked("The Profile editing context ended.");
        var leave = SetInteractionStateCoreAsync(false, true);
        workspaceResult = workspaceResult! with { Capability = null };
        // Captured after the leave request is issued, so a different value later means another
        // interaction request followed this exit.
        long intent = interactionIntentSequence;
        FenceAppearanceContexts();
        FenceOverlayContexts();
        var retirement = lastQueuedHostRetirement != priorRetirement
            ? lastQueuedHostRetirement : PendingTerminalRetirement();
        Publish(null, null, null, null, default, false);
        return TrackInteraction(async () =>
        {
            await leave.ConfigureAwait(false);
            // The first failure wins: the host retirement's failure text, otherwise the
            // recording's technical failure. Any failure is recorded against the Profile, and the
            // command fails.
            string? failure = retirement is null ? null : await retirement.Completion.ConfigureAwait(false);
            if (recording is not null)
            {
                RecordingResult recorded = await recording.ConfigureAwait(false);
                failure ??= recorded.TechnicalFailure;
            }
            lock (gate)
            {
                if (failure is not null)
                {
                    RecordContextRetirementFailure(token.ProfileId, failure);
                    Publish(null, null, null, null, default, false);
                    return CommandResult(ApplicationCommandDisposition.Failed, token.ProfileId, context,
                        "EditingHostRetirementUnconfirmed: " + failure);
                }
                // The exit is accepted only if nothing moved since it began. That means the same
                // gameplay context and interaction intent, no active Profile, and interaction
                // fully left. In that case the settled operating state is reset to Unknown with no
                // Profile. Otherwise the exit is reported as Superseded.
                bool restored = !closing && context == GameplayContext && intent == interactionIntentSequence &&
                    activeProfile is null && !interactionState && !interactionTransition;
                if (restored) AcceptSettledOperatingState(null, ProfileOperatingMode.Unknown);
                return CommandResult(restored ? ApplicationCommandDisposition.Accepted : ApplicationCommandDisposition.Superseded,
                    token.ProfileId, context, "EditingExited");
            }
        });
    }
    /// <summary>
    /// Reads the recording state under gate.
    /// </summary>
    public RecordingState Recording { get { lock (gate) return RecordingLocked(); } }
    /// <summary>
    /// Returns the stored recordingState unless an owned recording is active. While one is active,
    /// elapsed seconds come from the capture: for example, 96000 captured frames at a 48000 Hz
    /// sample rate give 2.0 seconds. A missing capture or a sample rate of zero or less returns the
    /// owned state unchanged, which avoids dividing by zero.
    /// </summary>
    private RecordingState RecordingLocked()
    {
        var owned = ownedRecording;
        if (owned is null || !owned.State.IsActive) return recordingState;
        var capture = owned.Capture?.State;
        return capture is null || capture.SampleRate <= 0 ? owned.State : owned.State with
        {
            ElapsedSeconds = capture.CapturedFrames / (double)capture.SampleRate,
            Signal = capture.Signal
        };
    }
    /// <summary>
    /// Reports whether recording can start for a slot. The first failing check supplies the reason:
    /// target validity, an existing owned recording, a missing recording service, then an unset
    /// recording input. The maximum duration comes from the Profile's playback speed and is 0 when
    /// the Profile is missing or its processing is invalid. Only when every check passes is the
    /// configured endpoint looked up by id, outside gate.
    /// </summary>
    public RecordingAvailability InspectRecording(SlotTarget target)
    {
        RecordingAvailability availability;
        lock (gate)
        {
            var document = profiles.GetValueOrDefault(target.ProfileId);
            double maximum = document is not null && ConfigurationValidation.ProcessingError(document.Processing) is null
                ? RecordingDuration.MaximumSeconds(document.Processing.Speed) : 0;
            string? reason = RecordingTargetError(target, null);
            reason ??= ownedRecording is null ? null : "A recording is already capturing or finishing.";
            reason ??= recordingService is null ? "Recording is unavailable in this application composition." : null;
            reason ??= settings.RecordingInput is null
                ? "Choose an explicit recording microphone in Microphones → Recording input." : null;
            availability = new RecordingAvailability(reason is null, reason, maximum, settings.RecordingInput);
        }
        if (!availability.Available) return availability;
        try
        {
            var endpoint = recordingService!.EnumerateInputs()
                .FirstOrDefault(e => e.Id == availability.Endpoint);
            return endpoint is null
                ? availability with
                {
                    Available = false,
                    Detail = "The configured recording microphone is unavailable. Check Microphones → Recording input."
                }
                : availability with { EndpointName = endpoint.Name };
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any enumeration failure other than OutOfMemoryException becomes an unavailable
            // result carrying the exception message, so the exception does not propagate.
            return availability with
            {
                Available = false,
                Detail = "Recording microphone observation failed: " + exception.Message
            };
        }
    }
    /// <summary>
    /// Validates a recording target in this order: session open and Profile present and not
    /// deleted, slot still in its owner, managed audio store present, valid processing, processing
    /// unchanged, and an accepted effective configuration. A null processing skips the unchanged
    /// check. A non-null one must equal the current processing, which detects Pitch or Playback
    /// Speed changes since that processing was captured.
    /// </summary>
    private string? RecordingTargetError(SlotTarget target, ProfileProcessing? processing)
    {
        if (closing || deletedProfiles.Contains(target.ProfileId) || !profiles.TryGetValue(target.ProfileId, out var document))
            return "The recording Profile is unavailable or closing.";
        if (SlotOwnership.FindSlot(document, target) is null)
            return "The recording Slot is no longer in its original owner.";
        if (ManagedAssets is null)
            return "Recording requires the Profile's managed audio store.";
        if (ConfigurationValidation.ProcessingError(document.Processing) is { } problem) return problem;
        if (processing is not null && document.Processing != processing)
            return "Profile Pitch or Playback Speed changed during recording. Start a new recording.";
        // ReferenceEquals requires the stored document and the effective document to be one
        // instance, so a Profile whose working copy differs from the configuration in effect is
        // refused.
        if (!ReferenceEquals(document, effectiveProfiles.GetValueOrDefault(target.ProfileId)) ||
            profilePublication.GetValueOrDefault(target.ProfileId) is not { Validation: ProfileValidationStatus.Accepted } ||
            unavailableEffectiveProfiles.Contains(target.ProfileId))
            return "The recording Profile must have a current valid accepted configuration.";
        return null;
    }
    public Task<RecordingResult> StartRecordingAsync(SlotTarget target) => StartRecordingCoreAsync(target, authoring: null);
    /// <summary>
    /// Prepares the recording and then starts the prepared operation by its id. The public entry
    /// point passes no authoring context.
    /// </summary>
    private Task<RecordingResult> StartRecordingCoreAsync(SlotTarget target, WorkspaceAuthoringContext? authoring)
    {
        var prepared = PrepareRecordingCore(target, authoring);
        return StartPreparedRecordingCore(prepared.OperationId, authoring);
    }
}
