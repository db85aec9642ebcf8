/*
 * Tracks gameplay playback attempts for each slot owner and turns them into presentation state,
 * and also handles profile toggling and edits to import candidates. RegisterGameplayAttempt
 * classifies a trigger and records it on its GameplayOwner. Unless the trigger was ignored or
 * reserved, it also stores a GameplayPlayback in gameplayPlaybacks, keyed by operation id.
 * ApplyGameplayFacts, ObserveGameplayEvent and RecoverGameplay then advance that playback's
 * observation snapshot. GameplayState derives its flags and diagnostic, and
 * GameplayPresentationLocked groups those states under owners that are still current.
 * CompactGameplayHistory later drops owners that are no longer current and have no playbacks,
 * keeping only their latest diagnostic.
 */
namespace NorreVio.Core.Application;

using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

public sealed partial class ApplicationSession {
    private GameplayAttempt RegisterGameplayAttempt(
        GameplayOwner owner, PlaybackRequest request, IAudioOperation operation, TriggerDisposition disposition,
        PlaybackObservationSnapshot? facts, string? observationError) {
        // With no observation facts, creation counts as Unknown, so the operation's own result can
        // still decide failure below.
        var creation = facts?.Creation ?? PlaybackCreationDisposition.Unknown;
        bool ignored = disposition == TriggerDisposition.IgnoredWhilePlaying;
        bool failed = disposition == TriggerDisposition.TemporarilyReserved ||
            creation == PlaybackCreationDisposition.FailedToCreate;
        // The result is read only when the completion task finished successfully; reading Result
        // of a faulted or unfinished task would throw or block.
        PlaybackResult? operationResult = operation.Completion.IsCompletedSuccessfully
            ? operation.Completion.Result : null;
        // Only when creation is Unknown does the result stage decide failure; AssetInvalid,
        // Rejected and EndpointUnavailable mark the attempt failed.
        if (creation == PlaybackCreationDisposition.Unknown && operationResult?.Stage is
            PlaybackStage.AssetInvalid
            or PlaybackStage.Rejected or PlaybackStage.EndpointUnavailable) failed = true;
        // Ignored takes precedence over Failed: an IgnoredWhilePlaying trigger is reported as
        // Ignored even if the creation facts say FailedToCreate.
        var disposition2 = ignored ? GameplayAttemptDisposition.Ignored
            : failed ? GameplayAttemptDisposition.Failed : GameplayAttemptDisposition.AcceptedForPreparation;
        // The operation id is kept only for accepted attempts. A failure reason is taken from the
        // retirement detail, then the result detail, then the operation stage name, so a failed
        // attempt always has a non-null reason.
        var attempt = new GameplayAttempt(request.OperationId, owner.Target, owner.Context,
            request.ProfileRevision, disposition2 == GameplayAttemptDisposition.AcceptedForPreparation ? operation.Id : null,
            disposition, disposition2,
            !failed ? null : (facts?.Retirement?.Detail ?? operationResult?.Detail ?? operation.Stage.ToString()));
        owner.Latest = attempt;
        // Each accepted attempt gets a fresh value from the shared impulse counter, so owners can
        // tell successive accepted triggers apart.
        if (disposition2 == GameplayAttemptDisposition.AcceptedForPreparation)
            owner.Impulse = ++gameplayImpulseSequence;
        else if (failed)
            GameplayFailure(owner, attempt, attempt.Reason!);
        // Playbacks are tracked for every other disposition, including attempts that failed to
        // create. Dictionary.Add throws if the operation id is already registered.
        if (disposition != TriggerDisposition.IgnoredWhilePlaying &&
            disposition != TriggerDisposition.TemporarilyReserved) {
            var playback = new GameplayPlayback(attempt, operation, owner) {
                ObservationError = observationError };
            gameplayPlaybacks.Add(operation.Id, playback);
            // The initial facts pass through the same ordering filter as later snapshots, so the
            // first accepted snapshot becomes the baseline.
            ApplyGameplayFacts(playback, facts);
        }
        return attempt;
    }
    /// <summary>
    /// Returns true only when the snapshot is adopted. It rejects snapshots that are null, for
    /// another playback, not newer by sequence, from a lower native attempt, from the same attempt
    /// but without a terminal that was already seen, or without a retirement already seen. Example:
    /// the current snapshot is sequence 4 with a terminal; sequence 5 for the same native attempt
    /// with no terminal is rejected.
    /// </summary>
    private bool ApplyGameplayFacts(GameplayPlayback playback, PlaybackObservationSnapshot? facts) {
        if (facts is null || facts.PlaybackId != playback.Operation.Id ||
            (playback.Facts is not null && facts.Sequence <= playback.Facts.Sequence)) return false;
        if (playback.Facts is { } current &&
            (facts.NativeAttempt < current.NativeAttempt ||
             facts.NativeAttempt == current.NativeAttempt &&
             current.Terminal is not null && facts.Terminal is null ||
             current.Retirement is not null && facts.Retirement is null))
            return false;
        var previousTerminal = playback.Facts?.Terminal;
        playback.Facts = facts;
        // A terminal episode is opened only when the terminal differs from the one held before,
        // and each episode takes the next value of the shared terminal counter.
        if (facts.Terminal is { } terminal && terminal != previousTerminal) {
            var owner = playback.Owner;
            owner.Terminal = new GameplayTerminalEpisode(++gameplayTerminalSequence, playback.Operation.Id,
                terminal.Certainty, terminal.EndReason, terminal.CancellationRequested);
        }
        // The diagnostic is derived after the new facts are stored. A failure is reported only
        // when the diagnostic text changes, so repeated snapshots with the same problem produce
        // one failure.
        string? diagnostic = GameplayState(playback).Diagnostic;
        PlaybackTrace?.Record(playback.Operation.Id, "application.gameplay-projection",
            ("sequence", facts.Sequence), ("diagnostic", diagnostic),
            ("terminal", facts.Terminal?.EndReason),
            ("retirement", facts.Retirement?.Outcome));
        if (diagnostic is not null && diagnostic != playback.LastDiagnostic) {
            playback.LastDiagnostic = diagnostic;
            GameplayFailure(playback.Owner, playback.Attempt, diagnostic);
        }
        return true;
    }
    /// <summary>
    /// Events without an observation, or for operations not registered as gameplay playbacks, are
    /// ignored and return false.
    /// </summary>
    private bool ObserveGameplayEvent(PlaybackEvent item) {
        if (item.Observation is null ||
            !gameplayPlaybacks.TryGetValue(item.OperationId, out var playback)) return false;
        return ApplyGameplayFacts(playback, item.Observation);
    }
    /// <summary>
    /// Re-reads facts for a registered playback and merges a final result, a retirement signal or
    /// an error into it. It then reports any new diagnostic and forgets the playback once
    /// retirement is certain.
    /// </summary>
    private void RecoverGameplay(IAudioOperation operation, PlaybackResult? result = null,
        bool retired = false, string? error = null) {
        if (!gameplayPlaybacks.TryGetValue(operation.Id, out var playback)) return;
        var recovered = ReadGameplayFacts(operation, out var recoveryError);
        // A clean re-read with no caller error clears an earlier observation error. Otherwise, an
        // existing error is kept and only an empty slot takes the caller's error, then the
        // recovery error.
        if (recovered is not null && recoveryError is null && error is null)
            playback.ObservationError = null;
        playback.ObservationError ??= error ?? recoveryError;
        // A null result never erases an earlier one, and the retired flag is sticky once set.
        if (result is not null) playback.Result = result;
        playback.ActuallyRetired |= retired;
        ApplyGameplayFacts(playback, recovered);
        var state = GameplayState(playback);
        var diagnostic = state.Diagnostic;
        if (diagnostic is not null && diagnostic != playback.LastDiagnostic) {
            playback.LastDiagnostic = diagnostic;
            GameplayFailure(playback.Owner, playback.Attempt, diagnostic);
        }
        // Activation details are attached only when the owner's current failure belongs to this
        // exact attempt and playback, so a newer failure is not mislabelled.
        if (result?.OperationId == operation.Id &&
            result.AdmittedOutput?.Activation is { Success: false } activation &&
            playback.Owner.Failure is { } failure && failure.AttemptId == playback.Attempt.AttemptId &&
            failure.PlaybackId == operation.Id)
            PttResultPresentation.Attach(failure, activation);
        // Playbacks whose end is still uncertain stay registered, so their uncertain state stays
        // visible in the presentation.
        if (playback.ActuallyRetired && !state.UncertainTerminal)
            gameplayPlaybacks.Remove(operation.Id);
    }
    /// <summary>
    /// Derives one playback's flags. Retired means retirement facts or a result exist. Failed means
    /// creation failed, or admission was not accepted and has no native id. Uncertain covers an
    /// uncertain terminal, an observation error, or, when the playback neither ended nor failed, an
    /// unknown first publication, an observation diagnostic, or retirement after native admission
    /// or start or with no facts. Example: a result with no facts gives retired and uncertain.
    /// </summary>
    private GameplayOperationPresentation GameplayState(GameplayPlayback playback) {
        var facts = playback.Facts;
        var terminal = facts?.Terminal;
        bool retired = facts?.Retirement is not null || playback.Result is not null;
        bool actuallyEnded = terminal?.Certainty == PcmTransmissionEnd.Finished;
        bool failed = facts?.Creation == PlaybackCreationDisposition.FailedToCreate ||
            facts?.Admission is { Disposition: not PcmAdmissionDisposition.Accepted, NativeOperationId: null };
        bool uncertain = terminal?.Certainty == PcmTransmissionEnd.Uncertain ||
            playback.ObservationError is not null || (!actuallyEnded && !failed &&
            (facts?.FirstPublication?.Effect == OutputEffect.Unknown ||
             facts?.ObservationDiagnostic is not null || (retired &&
             (facts?.Admission?.NativeOperationId is not null ||
              (playback.Result?.Started ?? false) || facts is null))));
        // Current and waiting are only possible while not retired, with no terminal and no
        // uncertainty. Waiting is the remaining case that is neither failed nor current.
        bool current = !retired && terminal is null && !uncertain &&
            facts?.FirstPublication is { Effect: OutputEffect.Published, CurrentPublication: true };
        bool waiting = !retired && terminal is null && !uncertain && !failed && !current;
        // Diagnostic precedence: observation error, observation diagnostic, terminal diagnostic or
        // fixed text when uncertain, failed or cancelled functional outcome, cleanup diagnostic,
        // and finally failure-stage detail. Each step fills only a still-null value.
        string? diagnostic = playback.ObservationError ?? facts?.ObservationDiagnostic;
        if (uncertain && diagnostic is null)
            diagnostic = terminal?.Diagnostic ?? "Actual transmission end is unconfirmed.";
        if (terminal?.FunctionalOutcome is PcmFunctionalOutcome.Failed or PcmFunctionalOutcome.Cancelled &&
            diagnostic is null)
            diagnostic = $"Output {terminal.FunctionalOutcome}: {terminal.EndReason}";
        diagnostic ??= facts?.Retirement?.CleanupDiagnostic ?? playback.Result?.CleanupError;
        if (facts?.Retirement?.Outcome is PlaybackStage.Failed or PlaybackStage.Cancelled
                or PlaybackStage.Rejected or PlaybackStage.EndpointUnavailable ||
            playback.Result?.Stage is PlaybackStage.Failed or PlaybackStage.Cancelled
                or PlaybackStage.Rejected or PlaybackStage.EndpointUnavailable)
            diagnostic ??= facts?.Retirement?.Detail ?? playback.Result?.Detail ?? "Playback failed.";
        // The flag before the diagnostic is set while the playback has not actually been retired
        // but has either finished or has retirement pending.
        return new(playback.Operation.Id, playback.Attempt.AttemptId, playback.Attempt.Target,
            playback.Attempt.ContextGeneration, playback.Attempt.CapturedEffectiveRevision, facts?.Sequence ?? 0,
            current, waiting, facts?.StopRequested ?? false, uncertain, actuallyEnded, retired,
            !playback.ActuallyRetired && (actuallyEnded || facts?.Retirement?.RetirementPending == true), diagnostic) {
            HadCurrentPositivePublication = facts?.FirstPublication is
                { Effect: OutputEffect.Published, CurrentPublication: true } };
    }
    /// <summary>
    /// States are built for every tracked playback. Owners appear only when current and page-local,
    /// and each owner lists the playbacks that match its context generation and target.
    /// </summary>
    private GameplayPresentation GameplayPresentationLocked() {
        long context = GameplayContext;
        var states = gameplayPlaybacks.Values.Select(GameplayState).ToImmutableArray();
        var owners = gameplayOwners.Values
            .Where(o => CurrentGameplayOwner(o) && o.Target.Location is PageLocalLocation)
            .Select(o => {
                var ownedStates = states.Where(s => s.ContextGeneration == o.Context && s.Target == o.Target)
                    .ToArray();
                return new GameplayOwnerPresentation(o.Target, o.Context, o.Impulse, o.Latest,
                    [.. ownedStates.Where(s => s.Active).Select(s => s.PlaybackId)],
                    [.. ownedStates.Where(s => s.Pending).Select(s => s.PlaybackId)],
                    [.. ownedStates.Where(s => s.StopRequested && !s.TransmissionConfirmedEnded)
                        .Select(s => s.PlaybackId)],
                    [.. ownedStates.Where(s => s.UncertainTerminal).Select(s => s.PlaybackId)],
                    o.Failure, o.Diagnostics, o.Terminal);
            }).ToImmutableArray();
        return new(revision, context, activeProfile, activePage, owners, states, retiredGameplayDiagnostics);
    }
    /// <summary>
    /// An owner is current only if its context matches, its profile is the active one, an effective
    /// profile exists and that profile still contains the owner's slot.
    /// </summary>
    private bool CurrentGameplayOwner(GameplayOwner owner) =>
        owner.Context == GameplayContext && owner.Target.ProfileId == activeProfile &&
        effectiveProfiles.TryGetValue(owner.Target.ProfileId, out var profile) &&
        SlotOwnership.FindSlot(profile, owner.Target) is not null;
    /// <summary>
    /// The candidates are copied to an array first, because the dictionary is modified during the
    /// loop. Only owners that are not current and have no playback are removed, and their latest
    /// diagnostic is folded into the retired list.
    /// </summary>
    private void CompactGameplayHistory() {
        foreach (var owner in gameplayOwners.Where(p => !CurrentGameplayOwner(p.Value) &&
                !gameplayPlaybacks.Values.Any(x => x.Owner == p.Value)).ToArray()) {
            var summary = owner.Value.Diagnostics;
            if (summary is not null)
                retiredGameplayDiagnostics = IncludeGameplayDiagnostic(retiredGameplayDiagnostics, summary.Latest);
            gameplayOwners.Remove(owner.Key);
        }
    }
    public Guid? LastSuccessfullyActiveProfile {
        // Falls back to the persisted settings value when this session has not yet recorded a
        // successful activation.
        get { lock (gate) return lastSuccessfullyActiveProfile ?? settings.LastActiveProfileId; }
    }
    private void RememberSuccessfulActivation(Guid id) {
        lastSuccessfullyActiveProfile = id;
        // The value is persisted only through an ISettings3Store whose schema revision is 5 to 7,
        // and only when it differs; otherwise it lives in memory only.
        if (settingsStore is ISettings3Store settings3 && settings3.SettingsSchemaRevision is >= 5 and <= 7 &&
            settings.LastActiveProfileId != id) {
            CommitSettings(ForSettingsMutation(settings with { LastActiveProfileId = id }));
        }
    }
    public Task<ProfileToggleResult> ToggleActiveProfileAsync(ProfileToggleIntent intent,
        Guid? selectedProfile) {
        ArgumentNullException.ThrowIfNull(intent);
        Guid? previousActive, candidate; long requestContext;
        TaskCompletionSource<ProfileToggleResult> completion;
        lock (gate) {
            // Each intent can be used once; a second call reports it as already finished without
            // doing any work.
            if (intent.Consumed) {
                return Task.FromResult(ProfileTogglePresentation.Attach(
                    new(false, null, false, "This shortcut request has already finished."),
                    PresentationText.Text("Profile.Toggle.Consumed", "This shortcut request has already finished.")));
            }
            intent.Consumed = true;
            if (!InputContextCurrent(intent.Context) || ReportingCommandsSuspended) {
                var retired = new ProfileToggleResult(false, null, false, "The Profile context changed. Try the shortcut again.");
                var presentation = ProfileTogglePresentation.Attach(retired, PresentationText.Text(
                    "Profile.Toggle.ContextChanged",
                    "The Profile context changed. Try the shortcut again."));
                return Task.FromResult(presentation);
            }
            var activeWork = profileToggleWork;
            // Only one toggle runs at a time. The unfinished profileToggleWork task, a pending
            // profile transition or an interaction transition makes the request report busy.
            if (activeWork is { IsCompleted: false } || profileTransitionPending || interactionTransition) {
                var retired = new ProfileToggleResult(false, null, false, "A Profile transition is already in progress.");
                return Task.FromResult(ProfileTogglePresentation.Attach(retired, PresentationText.Text(
                    "Profile.Toggle.Busy", "A Profile transition is already in progress.")));
            }
            // Continuations run asynchronously, so whoever completes the toggle does not run the
            // caller's continuations inline. Storing the task in profileToggleWork makes later
            // calls see it as busy.
            completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            profileToggleWork = completion.Task;
            previousActive = activeProfile;
            candidate = selectedProfile ?? LastSuccessfullyActiveProfile;
            requestContext = GameplayContext;
            // The candidate, previous profile and context are captured under the lock, and the
            // toggle itself runs on the thread pool outside it.
            _ = Task.Run(() => CompleteProfileToggleAsync(previousActive, candidate, requestContext, completion));
        }
        return completion.Task;
    }
    public Task EditImportCandidateBehaviorAsync(ImportCandidateContext context,
        NorreVio.Core.Domain.ProfileBehavior behavior) {
        lock (gate) {
            RequireCandidateContext(context, true);
            var snapshot = context.Snapshot;
            // Behaviour edits need both the Store8 surface and a Profile8 payload; otherwise the
            // call throws.
            if (ApplicationStore8 is null || snapshot.Profile8 is null)
                throw new InvalidOperationException("Complete Candidate4 repair authority is required.");
            // An unchanged behaviour only reschedules import. A change bumps the candidate profile
            // revision before publishing.
            if (snapshot.Behavior == behavior)
                return ScheduleImportLocked(snapshot.Id, default);
            importCandidates[snapshot.Id] = snapshot with {
                Behavior = behavior, Profile = snapshot.Profile with {
                    Revision = NextRevision(snapshot.Profile.Revision, "Import Profile") }
            };
            Publish();
            return ScheduleImportLocked(snapshot.Id, default);
        }
    }
    public Task EditImportCandidateAsync(Guid id, Func<ProfileDocument, ProfileDocument> edit) {
        lock (gate) {
            Open();
            var snapshot = importCandidates[id];
            // Edits are refused once publication of this candidate is approved, and also for any
            // phase other than Pending or Ready.
            if (importPublicationApproved.Contains(id))
                throw new InvalidOperationException("This exact import registration is already committing; wait for its durable result.");
            if (snapshot.Phase is not (ImportCandidatePhase.Pending or ImportCandidatePhase.Ready))
                throw new InvalidOperationException("Only a pending complete candidate is available for repair.");
            var repaired = edit(snapshot.Profile);
            if (repaired.Id != snapshot.Profile.Id)
                throw new ArgumentException("Candidate Profile identity cannot change during repair.");
            // An edit that leaves the profile equal only reschedules. A real change bumps the
            // revision, resets the phase to Pending and recomputes diagnostics, keeping earlier
            // warnings but not earlier errors.
            if (repaired == snapshot.Profile) return ScheduleImportLocked(id, default);
            repaired = repaired with { Revision = NextRevision(snapshot.Profile.Revision, "Import Profile") };
            importCandidates[id] = snapshot with {
                Profile = repaired, Phase = ImportCandidatePhase.Pending,
                Diagnostics = ImportConfigurationDiagnostics(repaired, settings, snapshot.Appearance).AddRange(
                    snapshot.Diagnostics.Where(d => d.Severity == ImportSeverity.Warning)) };
            // If the page being edited no longer exists, editing moves to the first remaining
            // page, or to null when there are no pages.
            if (editingImportCandidate == id &&
                editingImportPage is { } page && !repaired.Pages.Any(p => p.Id == page))
                editingImportPage = repaired.Pages.FirstOrDefault()?.Id;
            // A preview of this profile is cancelled because it would show content from before the
            // edit.
            if (preview?.Request.ProfileId == repaired.Id)
                CancelPreviewLocked();
            Publish();
            return ScheduleImportLocked(id, default);
        }
    }
}
