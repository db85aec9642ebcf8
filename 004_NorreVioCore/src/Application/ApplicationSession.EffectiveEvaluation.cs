/*
 * Moves profile documents from working to accepted state through validation that finishes either
 * inline or on the thread pool. EvaluateWorking starts a generation-stamped validation of a
 * working revision. FinishEffective applies the result only if that generation, the profile's
 * context generation and the stored document are unchanged; AcceptEffective then publishes the
 * document, repairs the active page and queues a save. ReevaluatePublished rechecks an already
 * accepted document on its own cancellation source. Import candidates run in per-identity chains,
 * serialized by portabilityOrder and made stale by bumping importGenerations, and profile
 * transitions are single-owner claims numbered by profileIntentSequence.
 */
using System.Buffers;
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using static NorreVio.Core.Domain.ConfigurationValidation;

namespace NorreVio.Core.Application;

/// <summary>Owns accepted profiles and settings, one coalescing writer per identity, and one explicitly previewable powered slot per accepted page.</summary>
public sealed partial class ApplicationSession
{
    /// <summary>
    /// Queues one import approval after any earlier work for the same identity, so runs for one
    /// candidate never overlap, and portabilityOrder admits one run at a time across identities.
    /// The new generation lets ImportCurrent recognise superseded runs.
    /// </summary>
    private Task ScheduleImportLocked(Guid id, CancellationToken cancellation = default)
    {
        // An abandoned candidate gets no further work, and the completed task stands for nothing
        // queued.
        if (importCandidates[id].Phase is ImportCandidatePhase.Abandoned) return Task.CompletedTask;
        var generation = importGenerations[id] = importGenerations.GetValueOrDefault(id) + 1;
        var prior = importWork.GetValueOrDefault(id) ?? Task.CompletedTask;
        Task current = Task.Run(async () =>
        {
            // The previous run's failure is ignored; it only sets the order.
            try { await prior.ConfigureAwait(false); }
            catch (Exception exception) when (exception is not OutOfMemoryException) { }
            // Cancelled by session lifetime, by the caller's token or by portability stopping,
            // whichever comes first.
            using var yielded = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellation, portabilityStopping.Token);
            // entered makes sure the semaphore is released only if it was acquired. Cancellation
            // is absorbed only when the linked token caused it; other exceptions fault the task.
            var entered = false; try { await portabilityOrder.WaitAsync(yielded.Token).ConfigureAwait(false); entered = true; await ApproveImportProfileCoreAsync(id, generation, yielded.Token).ConfigureAwait(false); } catch (OperationCanceledException) when (yielded.IsCancellationRequested) { } finally { if (entered) portabilityOrder.Release(); }
        });
        importWork[id] = current;
        TrackValidation(current);
        return current;
    }

    /// <summary>
    /// A run is current only if the session is open, no newer generation was scheduled, and the
    /// candidate still holds this exact profile object in the Ready, Pending or PreparingPromotion
    /// phase.
    /// </summary>
    private bool ImportCurrent(Guid id, long generation, ProfileDocument profile) => !closing && importGenerations.GetValueOrDefault(id) == generation && importCandidates.GetValueOrDefault(id) is { } candidate && ReferenceEquals(candidate.Profile, profile) && candidate.Phase is ImportCandidatePhase.Ready or ImportCandidatePhase.Pending or ImportCandidatePhase.PreparingPromotion;

    /// <summary>
    /// Appends a blocking diagnostic to the candidate: for detail X and outcome NotCommitted it
    /// reads "X (NotCommitted). Use Recheck after resolving the cause." Does nothing if the
    /// candidate no longer exists.
    /// </summary>
    private void AddImportFailureLocked(Guid id, string detail, CommitOutcome outcome, ImportIssue code = ImportIssue.StorageFailure, PresentationText? presentation = null)
    {
        if (!importCandidates.TryGetValue(id, out var candidate)) return;
        importCandidates[id] = candidate with { Diagnostics = candidate.Diagnostics.Add(PortabilityResultPresentation.Diagnostic(new(code, $"{detail} ({outcome}). Use Recheck after resolving the cause.", ImportSeverity.Blocking), "Portability.Import.FailureRecheck", presentation ?? PresentationText.Raw(detail), outcome.ToString())) };
        if (!closing) Publish(null);
    }

    /// <summary>
    /// Bumping the generation first makes any running import stale. That work is awaited outside
    /// the lock before the durable revision is read, so abandonment uses the revision it left
    /// behind.
    /// </summary>
    public async Task<DocumentWrite> AbandonImportCandidateAsync(Guid id)
    {
        Task prior;
        lock (gate) { Open(); importGenerations[id] = importGenerations.GetValueOrDefault(id) + 1; prior = importWork.GetValueOrDefault(id) ?? Task.CompletedTask; }
        await prior.ConfigureAwait(false);
        long revision;
        lock (gate)
        {
            if (!importCandidates.ContainsKey(id)) return PortabilityResultPresentation.Document(new(CommitOutcome.NotCommitted, "This candidate has already completed."), "Portability.Import.AlreadyCompleted");
            revision = importDurableRevisions[id];
        }
        // The preview context is left before storage is asked to abandon the candidate at that
        // revision.
        await LeavePreviewContextAsync().ConfigureAwait(false);
        var result = await Portability.AbandonImportCandidateAsync(id, revision).ConfigureAwait(false);
        // A committed abandonment clears the candidate's state; any other outcome keeps the
        // candidate and adds a blocking diagnostic.
        lock (gate) if (result.Outcome == CommitOutcome.Committed)
            {
                // Only the duplicateNames removal depends on finding an approved profile. The
                // other per-candidate maps are cleared on every committed abandonment, and an
                // editor open on this candidate is closed.
                if (importCandidates.TryGetValue(id, out var committed) && importApprovedProfiles.Remove(committed.Profile.Id, out var approvedProfile)) duplicateNames.Remove(approvedProfile.Name); importPublicationApproved.Remove(id); importCandidates.Remove(id); importDurableRevisions.Remove(id); importGenerations.Remove(id); if (editingImportCandidate == id) editingImportCandidate = editingImportPage = null; Publish(null);
            }
            else AddImportFailureLocked(id, result.Detail ?? "Candidate abandonment did not complete.", result.Outcome, ImportIssue.StorageFailure, PortabilityResultPresentation.For(result) ?? PresentationText.Text("Portability.Import.AbandonmentIncomplete", "Candidate abandonment did not complete."));
        return result;
    }

    /// <summary>Validates a strict effective candidate. Source parsing, root containment, decode, and stability checks remain in this host.</summary>
    internal Func<ProfileDocument, Task<EffectiveProfileValidation>>? ValidateEffectiveProfile { get; init; }
    /// <summary>Accepted effective document for the profile, if any.</summary>
    public ProfileDocument? EffectiveProfile(Guid id) { lock (gate) return effectiveProfiles.GetValueOrDefault(id); }
    /// <summary>Accepted and candidate revisions together with current validation outcome.</summary>
    public ProfilePublicationState PublicationState(Guid id) { lock (gate) return profilePublication[id]; }

    /// <summary>
    /// Starts validating a working revision, replacing any earlier validation of this profile with
    /// a new generation and cancellation source. A supplied recording validation is taken as the
    /// audio result and accepted at once. Structural or lifecycle errors mark the revision Invalid
    /// without running validation; otherwise validation completes inline when possible, or on the
    /// thread pool.
    /// </summary>
    private void EvaluateWorking(ProfileDocument candidate, EffectiveAudioValidation? validatedRecording = null)
    {
        var contextGeneration = ProfileContextGeneration(candidate.Id);
        var generation = effectiveValidationGeneration.GetValueOrDefault(candidate.Id) + 1;
        effectiveValidationGeneration[candidate.Id] = generation;
        if (effectiveValidationCancellation.Remove(candidate.Id, out var obsolete)) TrackValidation(CancelValidation(obsolete), candidate.Id);
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        effectiveValidationCancellation[candidate.Id] = cancellation;
        // Acceptance defers technical work, so asset holds refresh and Configure runs only after
        // the issues and audio validation are recorded.
        if (validatedRecording is not null) { var before = effectiveProfiles.GetValueOrDefault(candidate.Id); AcceptEffective(candidate, deferTechnical: true); profilePublication[candidate.Id] = profilePublication[candidate.Id] with { Issues = EffectiveAuthoringIssues(candidate, validatedRecording), AudioValidation = validatedRecording }; RefreshAssetHolds(candidate.Id, true); Configure(candidate, before); return; }
        var structural = ProcessingError(candidate.Processing);
        var terminalError = structural ?? (SuccessorLifecycleEnabled ? CompleteProfileError(candidate) : null);
        if (terminalError is not null)
        {
            InvalidRetirementCandidate(candidate, terminalError);
            // For a structural error, pitch is checked again with speed set to 1: if that passes,
            // speed is the invalid field, otherwise pitch. A lifecycle error names a field only
            // when the Profile 8 diagnostic message equals the error.
            profilePublication[candidate.Id] = new(candidate.Revision, effectiveProfiles.GetValueOrDefault(candidate.Id)?.Revision, ProfileValidationStatus.Invalid, terminalError, profilePublication.GetValueOrDefault(candidate.Id)?.PublishedValidationError)
            { InvalidField = structural is not null ? ProcessingError(new(candidate.Processing.PitchSemitones, 1f)) is null ? AuthoringField.Speed : AuthoringField.PitchSemitones : Complete8(candidate) is { } complete && Profile8Validation.Diagnostic(complete) is { } diagnostic && diagnostic.Message == terminalError ? ProfileDiagnosticField(diagnostic.Path) : null };
            return;
        }
        var validation = ValidateEffectiveWithHolds(candidate, cancellation.Token);
        // Without a fixture validator, an audio validation that has already finished is applied
        // inline and the Pending state is skipped.
        if (ValidateEffectiveProfile is null && validation.IsCompletedSuccessfully)
        { FinishEffective(candidate, generation, contextGeneration, validation.Result, null); return; }
        // Until the background task finishes, the publication reports Pending and the accepted
        // revision stays as it was.
        profilePublication[candidate.Id] = new(candidate.Revision, effectiveProfiles.GetValueOrDefault(candidate.Id)?.Revision, ProfileValidationStatus.Pending, "Effective validation pending; working revision is not saved.", profilePublication.GetValueOrDefault(candidate.Id)?.PublishedValidationError);
        var task = Task.Run(async () =>
        {
            EffectiveProfileValidation? result = null; EffectiveAudioValidation? measured = null;
            // A cancelled run exits without touching state. Any other failure becomes an invalid
            // fixture result, which FinishEffective treats as a rejection.
            try { measured = await validation.ConfigureAwait(false); if (ValidateEffectiveProfile is not null) result = await ValidateEffectiveProfile(candidate).ConfigureAwait(false); }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return; }
            catch (Exception exception) when (exception is not OutOfMemoryException) { result = new(false, $"Effective validation failed: {exception}"); }
            lock (gate)
            {
                // Results are dropped if the session closed, the profile was deleted, a newer
                // validation or context began, or the stored working document no longer equals
                // this candidate.
                if (closing || deletedProfiles.Contains(candidate.Id) || effectiveValidationGeneration.GetValueOrDefault(candidate.Id) != generation || ProfileContextGeneration(candidate.Id) != contextGeneration || profiles.GetValueOrDefault(candidate.Id) != candidate) return;
                FinishEffective(candidate, generation, contextGeneration, measured, result); Publish(candidate);
            }
        });
        TrackValidation(task, candidate.Id);
    }

    /// <summary>
    /// Carries an audio validation across a revision change that left content equal: a validation
    /// for revision 4 is returned unchanged but stamped with revision 5. Returns null when it
    /// belonged to another document or revision, when content differs, or when the audio layer no
    /// longer reports it current.
    /// </summary>
    private EffectiveAudioValidation? UnchangedAudioProjection(ProfilePublicationState previous, ProfileDocument before, ProfileDocument after)
    {
        var recorded = previous.AudioValidation;
        if (recorded is null || recorded.ProfileId != before.Id || recorded.ProfileRevision != before.Revision || !SameContent(before, after) || !audio.IsCurrentEffectiveValidation(recorded)) return null;
        return recorded with { ProfileRevision = after.Revision };
    }

    /// <summary>
    /// Registers background work while it runs. The continuation removes it under gate once it
    /// ends, whatever the outcome.
    /// </summary>
    private void TrackValidation(Task task, Guid? profileId = null)
    {
        validationWork.Add(task);
        if (profileId is { } id) scopedValidationWork[task] = id;
        _ = task.ContinueWith(t => { lock (gate) { validationWork.Remove(t); scopedValidationWork.Remove(t); } }, TaskScheduler.Default);
    }
    /// <summary>
    /// Disposes the source even if cancellation throws.
    /// </summary>
    private static async Task CancelValidation(CancellationTokenSource source) { try { await source.CancelAsync().ConfigureAwait(false); } finally { source.Dispose(); } }
    /// <summary>
    /// Applies a validation result after the same staleness checks as the background task.
    /// Incomplete or outdated audio evidence keeps the revision Pending. A null result counts as
    /// passing; acceptance can still be stopped by appearance sequence exhaustion or by
    /// ProtectEffectiveRetirement. On rejection, if the rejected candidate is the accepted
    /// document, it becomes unavailable and its context is fenced.
    /// </summary>
    private void FinishEffective(ProfileDocument candidate, long generation, long contextGeneration, EffectiveAudioValidation? measured, EffectiveProfileValidation? fixture) { if (closing || deletedProfiles.Contains(candidate.Id) || effectiveValidationGeneration.GetValueOrDefault(candidate.Id) != generation || ProfileContextGeneration(candidate.Id) != contextGeneration || profiles.GetValueOrDefault(candidate.Id) != candidate) return; if (measured is not null && (!measured.Complete || !audio.IsCurrentEffectiveValidation(measured))) { profilePublication[candidate.Id] = new(candidate.Revision, effectiveProfiles.GetValueOrDefault(candidate.Id)?.Revision, ProfileValidationStatus.Pending, "Source evidence changed or is pending; awaiting current scoped validation.", profilePublication.GetValueOrDefault(candidate.Id)?.PublishedValidationError); return; } if (measured?.Valid != false && fixture?.Valid != false) { if (!TryPrepareEffectiveAppearance(candidate, out _)) return; if (ProtectEffectiveRetirement(candidate, generation, measured)) return; AcceptEffective(candidate); profilePublication[candidate.Id] = profilePublication[candidate.Id] with { Issues = EffectiveAuthoringIssues(candidate, measured), AudioValidation = measured }; } else { InvalidRetirementCandidate(candidate, measured?.Detail ?? fixture?.Detail); if (effectiveProfiles.GetValueOrDefault(candidate.Id) == candidate) { unavailableEffectiveProfiles.Add(candidate.Id); FenceInvalidEffectiveContext(candidate.Id, measured?.Detail ?? fixture?.Detail ?? "Effective Profile validation failed."); } profilePublication[candidate.Id] = new(candidate.Revision, effectiveProfiles.GetValueOrDefault(candidate.Id)?.Revision, ProfileValidationStatus.Invalid, measured?.Detail ?? fixture?.Detail ?? "Invalid effective Profile configuration.", profilePublication.GetValueOrDefault(candidate.Id)?.PublishedValidationError) { Issues = EffectiveAuthoringIssues(candidate, measured), AudioValidation = measured }; } }
    /// <summary>
    /// Revalidates the working document, and also the accepted document when that is a different
    /// object.
    /// </summary>
    private void ReevaluateAudioEvidence(Guid id)
    {
        var candidate = profiles[id];
        EvaluateWorking(candidate);
        if (effectiveProfiles.GetValueOrDefault(id) is { } published && !ReferenceEquals(candidate, published)) ReevaluatePublished(published);
    }

    /// <summary>
    /// Rechecks an already accepted document. Any earlier recheck is cancelled, and finish applies
    /// a result only while this cancellation source is still registered and the accepted document
    /// is unchanged. Missing, incomplete or outdated evidence and a failed check all invalidate the
    /// document. A pass restores Accepted and reconfigures, and with retrySave it queues the save
    /// again.
    /// </summary>
    private void ReevaluatePublished(ProfileDocument published, bool retrySave = false)
    {
        var id = published.Id;
        var contextGeneration = ProfileContextGeneration(id);
        if (publishedValidationCancellation.Remove(id, out var previous)) TrackValidation(CancelValidation(previous), id);
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        publishedValidationCancellation[id] = cancellation;
        var validation = ValidateEffectiveWithHolds(published, cancellation.Token);
        void finish(EffectiveAudioValidation? measured)
        {
            lock (gate)
            {
                if (closing || publishedValidationCancellation.GetValueOrDefault(id) != cancellation || ProfileContextGeneration(id) != contextGeneration || effectiveProfiles.GetValueOrDefault(id) != published) return;
                var previous = profilePublication.GetValueOrDefault(id);
                if (measured is null || !measured.Complete || previous is null || !audio.IsCurrentEffectiveValidation(measured)) { InvalidateEffectiveProfile(id, measured?.Detail ?? "Audio validation is unavailable."); return; }
                if (measured.Valid)
                {
                    profilePublication[id] = previous with { Validation = ProfileValidationStatus.Accepted, Detail = null, Issues = EffectiveAuthoringIssues(published, measured), AudioValidation = measured }; Configure(published);
                    if (retrySave) EnqueueProfileSave(published);
                }
                else InvalidateEffectiveProfile(id, measured.Detail ?? "Source headroom rejected");
                Publish(published);
            }
        }
        // A validation that has already succeeded is applied inline. Otherwise a tracked task
        // applies it, and any failure other than cancellation becomes missing evidence.
        var audioResult = validation.IsCompletedSuccessfully ? null : Task.Run(async () => { try { finish(await validation.ConfigureAwait(false)); } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { } catch (Exception exception) when (exception is not OutOfMemoryException) { finish(null); } });
        if (audioResult is not null) TrackValidation(audioResult, id); else finish(validation.Result);
    }

    /// <summary>
    /// Computes a new appearance acceptance only when the complete profile's appearance differs
    /// from the recorded one. The sequence increment is overflow-checked: at its maximum, the
    /// candidate is marked Invalid and false stops acceptance. Returns true with null when no new
    /// acceptance is needed.
    /// </summary>
    private bool TryPrepareEffectiveAppearance(ProfileDocument candidate, out AppearanceAcceptance? nextAppearance)
    {
        nextAppearance = null;
        if (CompleteProfile(candidate) is { } complete && appearanceAcceptances.TryGetValue(candidate.Id, out var current) && current.Appearance != complete.Appearance)
        {
            try { nextAppearance = new(candidate.Id, checked(current.Sequence + 1), candidate.Revision, complete.Appearance); }
            catch (OverflowException)
            {
                InvalidRetirementCandidate(candidate, "Appearance acceptance sequence is exhausted; working content remains unpublished.");
                profilePublication[candidate.Id] = new(candidate.Revision, effectiveProfiles.GetValueOrDefault(candidate.Id)?.Revision, ProfileValidationStatus.Invalid, "Appearance acceptance sequence is exhausted; working content remains unpublished.", null);
                return false;
            }
        }
        return true;
    }

    private void AcceptEffective(ProfileDocument candidate, bool save = true, bool deferTechnical = false)
    {
        if (!TryPrepareEffectiveAppearance(candidate, out var nextAppearance)) return;
        var before = effectiveProfiles.GetValueOrDefault(candidate.Id);
        // Replacing the accepted document with a different object cancels any recheck of the
        // previous one.
        if (!ReferenceEquals(before, candidate) && publishedValidationCancellation.Remove(candidate.Id, out var obsolete)) TrackValidation(CancelValidation(obsolete), candidate.Id);
        if (nextAppearance is not null) appearanceAcceptances[candidate.Id] = nextAppearance;
        effectiveProfiles[candidate.Id] = candidate;
        if (!deferTechnical) RefreshAssetHolds(candidate.Id, true);
        unavailableEffectiveProfiles.Remove(candidate.Id);
        profilePublication[candidate.Id] = new(candidate.Revision, candidate.Revision, ProfileValidationStatus.Accepted, null, null);
        if (activeProfile == candidate.Id && !candidate.Pages.Any(p => p.Id == activePage))
        {
            // If the active page vanished, the page at the old page's index is chosen, clamped.
            // With old pages A, B, C, C active, and new pages A, B, index 2 clamps to 1, so B.
            // With no previous document, or an old index of -1, the first page is used; with no
            // pages, none is active.
            var index = before is not null ? before.Pages.FindIndex(p => p.Id == activePage) : 0;
            activePage = candidate.Pages.IsEmpty ? null : candidate.Pages[Math.Clamp(index, 0, candidate.Pages.Length - 1)].Id;
            if (SuccessorLifecycleEnabled)
            {
                // Under the successor lifecycle, a page change advances pageContextGeneration, and
                // interaction state ends when no page remains and the format is neither 7 nor 8.
                pageContextGeneration = checked(pageContextGeneration + 1);
                if (activePage is null && CompleteProfile(candidate)?.FormatVersion is not (7 or 8)) interactionState = false;
            }
        }
        if (!deferTechnical) Configure(candidate, before);
        // A save is queued for a new object, or for a revision newer than the save state's current
        // revision, so accepting the same saved document again queues nothing.
        if (save && (!ReferenceEquals(before, candidate) || candidate.Revision > saves[candidate.Id].State.CurrentRevision)) EnqueueProfileSave(candidate);
    }

    private bool profileTransitionPending => currentProfileTransition is not null;

    /// <summary>Monotonic profile-intent sequence used by trusted lifecycle/diagnostic continuity.</summary>
    public long ProfileIntentSequence { get { lock (gate) return profileIntentSequence; } }
    /// <summary>Current retained nonidentifying transition claim, for bounded trusted continuity only.</summary>
    public ProfileTransitionClaim? CurrentProfileTransition { get { lock (gate) return currentProfileTransition; } }
    /// <summary>
    /// Overflow throws instead of wrapping.
    /// </summary>
    private long ReserveActivationRequest() => activationRequestSequence = checked(activationRequestSequence + 1);
    /// <summary>
    /// Each claim takes the next intent sequence, which also becomes the accepted intent, and
    /// replaces any earlier claim, so earlier owners fail OwnsProfileTransition. A claim for any
    /// reason other than activation stores the latest reserved activation request number as the
    /// fence.
    /// </summary>
    private ProfileTransitionClaim ClaimProfileTransition(ProfileTransitionReason reason, Guid? target, Guid operationId)
    {
        var sequence = checked(profileIntentSequence + 1);
        var claim = new ProfileTransitionClaim(sequence, operationId, reason, target, restorationContext.ContextGeneration);
        profileIntentSequence = acceptedProfileIntent = sequence;
        currentProfileTransition = claim;
        if (reason != ProfileTransitionReason.Activation) activationRequestFence = activationRequestSequence;
        return claim;
    }
    private bool OwnsProfileTransition(ProfileTransitionClaim claim) => ReferenceEquals(currentProfileTransition, claim);
    /// <summary>Only the current owner may release its transition. A quiescent control therefore cannot clear a successor.</summary>
    private bool ReleaseProfileTransition(ProfileTransitionClaim claim)
    {
        // A stale claim gets false and leaves the current claim in place.
        if (!OwnsProfileTransition(claim)) return false;
        currentProfileTransition = null;
        return true;
    }

    /// <summary>Opt into the NorreVio Profile 7 transactional lifecycle for candidate import/media replacement.</summary>
    public bool Profile7LifecycleEnabled { get; private set; }
    /// <summary>Opt into Profile 8 sequencing/templates. The lifecycle flag also permits upgraded accepted documents.</summary>
    public bool Profile8LifecycleEnabled { get; private set; }
    /// <summary>
    /// True when either profile lifecycle flag is set.
    /// </summary>
    private bool CompleteWorkspaceLifecycleEnabled => Profile8LifecycleEnabled || Profile7LifecycleEnabled;
}
