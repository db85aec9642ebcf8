/*
 * Retires a profile context once its protective Settings clear is published, and settles a
 * profile-editing selection once its workspace transition completes. Deactivation awaits the
 * clear's acknowledgement and the restoration join without the gate. It then rechecks ownership,
 * cancellation and proof under the gate, and tears down the target profile's playback, monitoring,
 * preview, recording and interaction state in one locked step. A background observer continues the
 * cleanup. Editing selection first finalizes entries that will not be admitted, then stores a
 * result only while it still owns the newest request and interaction.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using System.Buffers;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{

    /// <summary>
    /// Returns whether logical retirement happened, which can be true even when the call ends in a
    /// cleanup failure; request.Result is only changed under the gate, because the awaits in
    /// between run without it.
    /// </summary>
    private async Task<bool> DeactivateContextAsync(DeactivationRequest request, RestorationOperation clear)
    {
            try
            {
                // The acknowledgement is recorded before any check, so every later outcome,
                // refusals included, keeps the actual Settings evidence.
                var publication = await clear.Completion.ConfigureAwait(false);
                lock (gate) request.Result = DeactivationPresentation.Carry(request.Result, request.Result with { SettingsAcknowledgement = publication });
                RetirementAcknowledged?.Invoke(clear);
                await JoinRestorationSettingsAsync(clear).ConfigureAwait(false);
                // Ownership, cancellation and proof are rechecked here because they may have
                // changed during the awaits above; everything from here on is one locked step.
                lock (gate)
                {
                    if (!DeactivationCurrent(request, clear))
                    {
                        // While the session is closing, lost ownership is reported as a cancelled
                        // refusal; otherwise it is reported as already inactive.
                        FinishDeactivation(request, closing ? DeactivateDisposition.Refused : DeactivateDisposition.AlreadyInactive, closing ? DeactivateDiagnosis.Cancelled : DeactivateDiagnosis.VerifiedInactive, PresentationText.Text("Deactivation.Detail.ClearSuperseded", "The original context no longer owns this protective clear."));
                        return request.Result.LogicalRetirementOccurred;
                    }
                    if (clear.Cancellation.IsCancellationRequested)
                    {
                        FinishDeactivation(request, DeactivateDisposition.Refused, DeactivateDiagnosis.Cancelled, PresentationText.Text("Deactivation.Detail.CancelledAfterPublish", "Cancelled; the actual Settings acknowledgement is retained. No logical retirement occurred."));
                        return request.Result.LogicalRetirementOccurred;
                    }
                    if (!CanContinueRestorationRetirement(clear))
                    {
                        // Only a write that explicitly failed is a refusal; any other unconfirmed
                        // state, including no write at all, is reported as uncertain.
                        var notCommitted = publication.Write?.Outcome == CommitOutcome.Failed;
                        FinishDeactivation(request, notCommitted ? DeactivateDisposition.Refused : DeactivateDisposition.Uncertain, notCommitted ? DeactivateDiagnosis.SettingsFailed : DeactivateDiagnosis.SettingsUncertain, (publication.Write is { } w ? PortabilityResultPresentation.For(w) : null) ?? PresentationText.Text("Deactivation.Detail.ProofUnconfirmed", "The protective acknowledgement and latest current null Settings proof are not both confirmed."));
                        return request.Result.LogicalRetirementOccurred;
                    }
                    // With no target profile there is nothing to retire, so the confirmed null
                    // proof alone satisfies the deactivation.
                    if (request.Intent.TargetProfileId is not { } targetProfileId)
                    {
                        FinishDeactivation(request, DeactivateDisposition.AlreadyInactive, DeactivateDiagnosis.VerifiedInactive, PresentationText.Text("Deactivation.Detail.InactiveConfirmed", "The same inactive context now has exact current durable null restoration proof. No playback retirement occurred."));
                        return request.Result.LogicalRetirementOccurred;
                    }
                    // Only work owned by the target profile is captured, so retirement and the
                    // later cleanup leave other profiles' operations running.
                    request.Playback = operations.Where(o => playbackProfiles.GetValueOrDefault(o) == targetProfileId).ToArray();
                    request.Monitoring = monitoringOperations.Where(o => o.State.ProfileId == targetProfileId).ToArray();
                    request.Preview = preview is { Request.ProfileId: var owner } && owner == targetProfileId ? preview : null;
                    request.PreviewJoin = request.Preview is null ? null : previewJoin;
                    // The recording join is taken when the owned recording targets this profile,
                    // or else when the join already completed for this profile with a technical
                    // failure; otherwise no recording is retired.
                    request.Recording = ownedRecording is { State.Target.ProfileId: var recordingOwner } && recordingOwner == targetProfileId ? recordingJoin : recordingJoin is { IsCompletedSuccessfully: true, Result: { Target.ProfileId: var joinOwner } recordingResult } && joinOwner == targetProfileId && recordingResult.TechnicalFailure is not null ? recordingJoin : null;
                    var retiredRecording = request.Recording is null ? null as Guid? : ownedRecording is { State.Target.ProfileId: var rOwner } && rOwner == targetProfileId ? ownedRecording.State.OperationId : request.Recording.Result.State.OperationId;
                    // Read before the state changes below, so the comparison afterwards shows
                    // whether any of them queued a new host retirement.
                    var priorHost = lastQueuedHostRetirement;
                    AcceptRestorationContext(null);
                    audio.ResetSelectionCycles(targetProfileId);
                    activeProfile = activePage = null;
                    // Bumping these counters invalidates page and interaction work begun under the
                    // old context; checked arithmetic throws on overflow instead of wrapping back
                    // to an old value.
                    pageContextGeneration = checked(pageContextGeneration + 1);
                    interactionIntentSequence = checked(interactionIntentSequence + 1);
                    interactionState = false;
                    RetireAppearanceEditing(null);
                    if (workspaceResult?.ProfileId == targetProfileId)
                        workspaceResult = workspaceResult with { Capability = null };
                    gameplayGroup = Guid.NewGuid();
                    // The flag is set only after the context state is cleared; the catch below
                    // uses it to tell an accepted retirement with failed cleanup from one that
                    // never happened.
                    request.Result = DeactivationPresentation.Carry(request.Result, request.Result with
                    {
                        LogicalRetirementOccurred = true,
                        Cleanup = DeactivateCleanup.Pending,
                        PlaybackIds = [.. request.Playback.Select(static o => o.Id)],
                        MonitoringIds = [.. request.Monitoring.Select(static o => o.State.PlaybackId)],
                        PreviewId = request.Preview?.Request.Id,
                        RecordingId = retiredRecording,
                    });
                    FenceOverlayContexts();
                    request.Host = lastQueuedHostRetirement != priorHost ? lastQueuedHostRetirement : null;
                    // Cancellation failures are stored in request.CancelError instead of being
                    // thrown, so the accepted result can still be finished.
                    CancelRetiredContext(targetProfileId, request.Playback, request.Monitoring, out request.CancelError);
                    request.Result = DeactivationPresentation.Carry(request.Result, request.Result with { HostRetirementId = request.Host?.Request.RequestId });
                    RefreshDeactivationCleanup(request);
                    FinishDeactivation(request, DeactivateDisposition.Accepted, request.Result.Diagnosis, DeactivationPresentation.For(request.Result));
                    request.CleanupObservation = Task.Run(() => ObserveDeactivationCleanupAsync(request));
                }
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                lock (gate)
                {
                    // After retirement an exception still yields Accepted, because the profile is
                    // already inactive; only the cleanup is marked failed.
                    if (request.Result.LogicalRetirementOccurred)
                    {
                        request.CancelError = ExceptionPresentation.For(error);
                        RefreshDeactivationCleanup(request);
                        FinishDeactivation(request, DeactivateDisposition.Accepted, DeactivateDiagnosis.CleanupFailed, PresentationText.Text("Deactivation.Detail.CleanupException", "Profile is inactive; cleanup failed: " + error.Message, ExceptionPresentation.For(error)));
                    }
                    else
                        FinishDeactivation(request, DeactivateDisposition.Uncertain, DeactivateDiagnosis.UnexpectedFailure, PresentationText.Text("Deactivation.Detail.RetirementException", "Retirement was not accepted; protective Settings evidence is retained: " + error.Message, ExceptionPresentation.For(error)));
                }
            }
            finally
            {
                // The profile-transition claim is released on every path, and state is published
                // only when releasing it reports a change.
                lock (gate) if (request.Claim is { } claim && ReleaseProfileTransition(claim))
                        Publish();
            }
            return request.Result.LogicalRetirementOccurred;
    }
    /// <summary>
    /// The result is kept only while request and generation still match workspaceRequestId and
    /// workspaceRequestGeneration; otherwise a Stale result without capability is returned.
    /// </summary>
    private async Task<ProfileWorkspaceResult> SelectProfileForEditingAsync(WorkspaceTransition transition, Guid id, Guid request, long generation, CancellationToken cancellation)
    {
        ProfileWorkspaceResult result;
        try { result = await transition.Work.ConfigureAwait(false); }
        catch (OperationCanceledException) { result = new(ProfileWorkspaceAccess.Stale, id, request, null, null, null, null, "Editing request cancelled; entered persistence retains its original owner."); }
        bool superseded;
        lock (gate) superseded = generation != workspaceRequestGeneration || request != workspaceRequestId;
        var finalized = false;
        // An entry that will not be admitted is finalized outside the gate because the call is
        // awaited; finalized records whether that succeeded.
        if (result.Access is not (ProfileWorkspaceAccess.EditCapable7 or ProfileWorkspaceAccess.EditCapable8) || cancellation.IsCancellationRequested || superseded)
            finalized = await FinalizeFailedWorkspaceEntryAsync(transition).ConfigureAwait(false);
        lock (gate)
        {
            result = result with { RequestId = request };
            // A superseded request id alone is tolerated once the failed entry is finalized; a
            // closing session, a cancellation or a changed generation always makes the result
            // stale.
            var stale = closing || cancellation.IsCancellationRequested || generation != workspaceRequestGeneration || (request != workspaceRequestId && !finalized);
            if (!stale)
                stale = (result.Access is ProfileWorkspaceAccess.EditCapable7 or ProfileWorkspaceAccess.EditCapable8) && !WorkspaceInteractionCurrent(transition);
            if (stale)
                return result with { Access = ProfileWorkspaceAccess.Stale, Capability = null, Detail = "A newer editing intention owns selection. " + result.Detail };
            if (result.Access is ProfileWorkspaceAccess.EditCapable7 or ProfileWorkspaceAccess.EditCapable8)
            {
                // Only first-entry roots are stored; repeated same-profile
                // selection inherits the immediately previous root.
                result = AdmitWorkspaceLocked(result, request, generation) with
                {
                    InteractionSelectionOrigin = transition.SelectionOrigin,
                    InteractionGameplayReturn = transition.InteractionGameplayReturn,
                };
                // Example: selecting from a page of profile A while the previous workspace was
                // also A keeps the previous root, or the origin when that root is null; after a
                // workspace for another profile, the origin starts a new root.
                result = result with
                {
                    InteractionSelectionRoot = transition.SelectionOrigin is { } origin
                    && transition.PreviousWorkspace is { ProfileId: var previousProfileId }
                    && previousProfileId == origin.Page.ProfileId
                        ? transition.PreviousWorkspace.InteractionSelectionRoot ?? origin
                        : transition.SelectionOrigin,
                };
            }
            // A result without capability replaces only a stored workspace that also lacks one, so
            // a failed selection never discards a live editing capability.
            if (result.Capability is not null || workspaceResult?.Capability is null) workspaceResult = result;
            if (result.Capability is not null)
                AcceptSettledInteraction();
            Publish();
        }
        return result;
    }
}
