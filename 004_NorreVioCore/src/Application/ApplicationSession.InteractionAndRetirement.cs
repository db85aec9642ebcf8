/*
 * Moves the session into and out of interaction, retires playback operations, shuts the session
 * down, traces triggers, runs import lookahead batches and schedules automatic portability
 * recovery. State is changed under the gate lock, and most changes end with Publish. Entering
 * interaction cancels running operations and awaits their retirement in a tracked task, and sets
 * interactionState only if no leave request or context change came in meanwhile. Leaving retires
 * editing, preview, recording and overlay at once under the lock, and reports any failure to
 * confirm them later through the returned task. Playback retirement runs in two stages: the
 * completion result first, then the late retirement result if it was still pending.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>
    /// value is true to enter interaction and false to leave it. workspaceEntry lets an entry
    /// proceed without an active page, and lets a leave skip the admission check.
    /// </summary>
    private Task SetInteractionStateCoreAsync(bool value, bool workspaceEntry)
    {
        lock (gate)
        {
            Open();
            // A leave is refused while the active profile has a gameplay admission error. The
            // error is published as the activation diagnostic and returned as a faulted task
            // instead of being thrown.
            if (!value && !workspaceEntry && interactionState && activeProfile is { } admittedProfile &&
                GameplayAdmissionError(admittedProfile) is { } admissionError)
            {
                activationDiagnostic = admissionError;
                Publish();
                return Task.FromException(new InvalidOperationException(admissionError));
            }

            if (!value)
            {
                // Each leave request raises the intent sequence, and a pending entry only
                // completes if its captured intent still equals the sequence. The checked
                // arithmetic throws on overflow instead of wrapping around.
                interactionIntentSequence = checked(interactionIntentSequence + 1);
            }
            if (interactionTransition)
            {
                // Example: an entry starts with sequence 5, so interactionEntryIntent is 5. A
                // leave then raises the sequence to 6. A new entry request sees 5 != 6 and queues
                // a retry after the previous entry. The retry returns false unless the sequence is
                // still 6 and the restoration context and page generation are unchanged.
                if (value && interactionEntryIntent != interactionIntentSequence)
                {
                    var previous = interactionEntry!;
                    var intent = interactionIntentSequence;
                    var context = restorationContext;
                    var pageGeneration = pageContextGeneration;
                    return TrackInteraction<bool>(async () =>
                    {
                        await previous.ConfigureAwait(false);
                        Task followup;
                        lock (gate)
                        {
                            if (closing || intent != interactionIntentSequence || context != restorationContext ||
                                pageGeneration != pageContextGeneration)
                            {
                                return false;
                            }
                            followup = SetInteractionStateCoreAsync(true, workspaceEntry);
                        }
                        await followup.ConfigureAwait(false);
                        return true;
                    });
                }
                // Any other request made during the transition, including a leave, gets the
                // pending entry task back. A leave has already taken effect through the raised
                // sequence.
                return interactionEntry!;
            }
            if (interactionState == value)
            {
                // A repeated leave still republishes and asks again for automatic gameplay
                // visibility. A repeated entry does nothing.
                if (!value)
                {
                    Publish();
                    RequestAutomaticGameplayVisibilityLocked();
                }
                return Task.CompletedTask;
            }

            if (!value)
            {
                Guid? noProfile = null;
                RetireAppearanceEditing(noProfile);
                CancelPreviewLocked();
                interactionState = false;
                var recording = recordingJoin;
                if (recording is not null)
                {
                    CancelRecordingLocked("Interaction ended. The recording is being retired.");
                }
                if (workspaceResult?.Capability is not null)
                {
                    workspaceResult = workspaceResult with { Capability = null };
                }
                if (activeProfile is { } selectedCycleProfile)
                {
                    audio.ResetSelectionCycles(selectedCycleProfile);
                }
                // Overlay retirement is only started when OrdinaryOnDemand is set; a null task
                // makes the await below skip the overlay.
                var overlayRetirement = OrdinaryOnDemand ? RetireOrdinaryInteractionPresentation() : null;
                Publish();
                RequestAutomaticGameplayVisibilityLocked();
                var previewRetirement = JoinPreviewForContext(previewJoin);
                return TrackInteraction<bool>(async () =>
                {
                    // The overlay, preview and recording are awaited in that order. A recording
                    // failure is checked first and is also recorded against its profile and
                    // published. So when both recording and overlay fail, only the recording
                    // failure is thrown.
                    var overlayFailure = overlayRetirement is null
                        ? null
                        : await overlayRetirement.ConfigureAwait(false);
                    await previewRetirement.ConfigureAwait(false);
                    var recordingResult = recording is null ? null : await recording.ConfigureAwait(false);
                    var recordingFailure = recordingResult?.TechnicalFailure;
                    if (recordingFailure is not null)
                    {
                        var failure = "Recording retirement unconfirmed: " + recordingFailure;
                        lock (gate)
                        {
                            RecordContextRetirementFailure(recordingResult!.Target.ProfileId, failure);
                            Publish();
                        }
                        throw new InvalidOperationException(failure);
                    }
                    if (overlayFailure is not null)
                    {
                        throw new InvalidOperationException("Overlay retirement unconfirmed: " + overlayFailure);
                    }
                    return true;
                });
            }

            // With the successor lifecycle on, an entry is dropped without any state change if
            // there is no active page (unless this is a workspace entry) or a profile transition
            // is pending.
            if (SuccessorLifecycleEnabled && ((!workspaceEntry && activePage is null) || profileTransitionPending))
            {
                return Task.CompletedTask;
            }
            // The unacknowledged-show state is read before RetireOrdinaryPresentation runs. Only
            // in that case is the presentation hidden explicitly.
            var overlayWasShowing = ordinaryPresentation is { ShowAcknowledged: false };
            RetireOrdinaryPresentation();
            if (overlayWasShowing)
            {
                HideOrdinaryPresentation(false);
            }
            // These snapshots are compared after the awaits below to decide whether the entry
            // still applies.
            var interactionContext = restorationContext;
            var interactionPageGeneration = pageContextGeneration;
            var interactionIntent = interactionEntryIntent = interactionIntentSequence;
            // Set before any await, so calls that arrive meanwhile take the transition branch
            // above and join or chain onto this entry.
            interactionTransition = true;
                Guid? noGameplayProfile = null;
                RetireAppearanceEditing(noGameplayProfile);
            foreach (var operation in operations)
            {
                operation.Cancel();
            }

            // The array copies retirementWork as it is now, plus the monitoring cancellation, so
            // work added later does not change the set being awaited.
            var retiring = retirementWork.Append(CancelMonitoringLocked()).ToArray();
            Publish();
            return interactionEntry = TrackInteraction<bool>(async () =>
            {
                await Task.WhenAll(retiring).ConfigureAwait(false);
                var failures = await ObservePttJoinAsync(false).ConfigureAwait(false);
                lock (gate)
                {
                    interactionTransition = false;
                    // lifecycleError is recomputed from the push-to-talk failures whether or not
                    // the entry is accepted.
                    lifecycleError = RetirementError(failures);
                    // The entry is accepted only if no leave came in. With the successor lifecycle
                    // on, the context and page generation must also be unchanged, a page (or a
                    // workspace entry) must still be present, and no profile transition may be
                    // pending. Otherwise the transition ends with interactionState still false.
                    if (interactionIntent == interactionIntentSequence &&
                        (!SuccessorLifecycleEnabled || (interactionContext == restorationContext &&
                                                       interactionPageGeneration == pageContextGeneration &&
                                                       (workspaceEntry || activePage is not null) &&
                                                       !profileTransitionPending)))
                    {
                        interactionState = true;
                        // Each accepted entry starts a new gameplay group id.
                        gameplayGroup = Guid.NewGuid();
                        AcceptSettledInteraction();
                    }
                    Publish();
                    return true;
                }
            });
        }
    }

    /// <summary>
    /// Awaits the operation's completion and then settles it under the lock. Removing the operation
    /// and releasing its assets waits until its retirement result is known, either here or in
    /// ObserveLateRetirementAsync.
    /// </summary>
    private async Task RetireAsync(IAudioOperation operation)
    {
        PlaybackResult result;
        try
        {
            result = await operation.Completion.ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
                // If the completion faults, TryAdd keeps the first failure message per operation
                // id. Gameplay is recovered with no result, and the operation stays in operations
                // while the late observer waits on its retirement.
                lock (gate)
                {
                    playbackRetirementFailures.TryAdd(operation.Id,
                        $"Playback {operation.Id}: completion failed; actual retirement remains owned: {exception.Message}");
                    RecoverGameplay(operation, null, false, exception.Message);
                    lifecycleError = RetirementError([]);
                    Publish();
                    // Not awaited: the observer catches its own exceptions and takes the lock
                    // itself once retirement ends.
                    ObserveLateRetirementAsync(operation);
                    return;
                }
        }
        lock (gate)
        {
            RecoverGameplay(operation, result, false, null);
            // An output cleanup failure from the completion is retained here only when retirement
            // is not pending. Otherwise the late retirement path decides.
            if (!result.RetirementPending && result.OutputCleanup is { } completionFailure)
            {
                RetainOutputFailure(operation, completionFailure);
                lifecycleError = RetirementError([]);
            }
            if (result.PttCleanupError is { } cleanupFailure)
            {
                // ??= keeps the first unresolved push-to-talk message and ignores later ones.
                unresolvedPtt ??= $"Playback {operation.Id}: {cleanupFailure}";
                lifecycleError = RetirementError([]);
            }
            // If retirement has already finished successfully, the operation is settled now.
            // Otherwise the late observer settles it once retirement completes or fails.
            if (!result.RetirementPending && operation.Retirement is { IsCompletedSuccessfully: true } retired)
            {
                var retirement = retired.Result;
                RecoverGameplay(operation, retirement, true, null);
                if (retirement.PttCleanupError is { } finalCleanup)
                {
                    unresolvedPtt ??= $"Playback {operation.Id}: {finalCleanup}";
                }
                // The retirement's output failure is only retained when the completion reported
                // none, so at most one output failure is retained per operation.
                if (retirement.OutputCleanup is { } finalOutput && result.OutputCleanup is null)
                {
                    RetainOutputFailure(operation, finalOutput);
                }
                operations.Remove(operation);
                ReleasePlaybackAssets(operation);
                lifecycleError = RetirementError([]);
            }
            else
            {
                ObserveLateRetirementAsync(operation);
            }
            Publish();
        }
    }

    private async Task ObserveLateRetirementAsync(IAudioOperation operation)
    {
        try
        {
            var result = await operation.Retirement.ConfigureAwait(false);
            lock (gate)
            {
                RecoverGameplay(operation, result, true, null);
                if (result.PttCleanupError is { } lateCleanup)
                {
                    unresolvedPtt ??= $"Playback {operation.Id}: {lateCleanup}";
                }
                // Example: the completion succeeded, was not pending and reported output failure
                // "x". RetireAsync then retained "x", so the late failure is skipped. If the
                // completion faulted, was pending or reported nothing, the late failure is
                // retained.
                if (result.OutputCleanup is { } lateOutput &&
                    (!operation.Completion.IsCompletedSuccessfully || operation.Completion.Result.RetirementPending ||
                     operation.Completion.Result.OutputCleanup is null))
                {
                    RetainOutputFailure(operation, lateOutput);
                }
                operations.Remove(operation);
                ReleasePlaybackAssets(operation);
                lifecycleError = RetirementError([]);
                Publish();
            }
        }
        catch (Exception exception)
        {
            lock (gate)
            {
                playbackRetirementFailures.TryAdd(operation.Id,
                    $"Playback {operation.Id}: late retirement failed; ownership retained: {exception.Message}");
                RecoverGameplay(operation, null, false, exception.Message);
                lifecycleError = RetirementError([]);
                Publish();
            }
        }
    }

    /// <summary>
    /// The first call builds and caches the shutdown task, and every later call returns that same
    /// task. closing is set before the cancellations, so lambdas that check closing after an await
    /// drop their follow-up work.
    /// </summary>
    public Task<ShutdownResult> ShutdownAsync()
    {
        Task[] work;
        lock (gate)
        {
            if (shutdown is not null)
            {
                return shutdown;
            }
            FreezeOperatingStateForExit();
            closing = true;
            foreach (var operation in operations)
            {
                operation.Cancel();
            }
            TrackValidation(portabilityStopping.CancelAsync());
            CancelSampleListeningLocked();
            foreach (var id in preparingProfiles.Keys.ToArray())
            {
                CancelProfilePreparation(id);
            }
            foreach (var transition in workspaceTransitions.Values)
            {
                TrackValidation(transition.Cancellation.CancelAsync());
            }
            CloseOverlayHostLocked();
            // Only retirements not yet accepted are cancelled and completed as Cancelled. Accepted
            // ones are left to finish and are awaited with the rest of the work.
            foreach (var request in effectiveRetirements.Values.Where(r => r.Status != EffectiveRetirementStatus.Accepted))
            {
                TrackValidation(request.Cancellation.CancelAsync(), request.Working.Id);
                CompleteRetirement(request, EffectiveRetirementStatus.Cancelled, "Application is closing.");
            }
            CancelRecordingLocked();
            CancelPreviewLocked();
            foreach (var cancellation in effectiveValidationCancellation.Values)
            {
                TrackValidation(CancelValidation(cancellation));
            }
            // Each dictionary is cleared after its cancellations are tracked, so no later lookup
            // finds a source that was already cancelled.
            effectiveValidationCancellation.Clear();
            foreach (var cancellation in publishedValidationCancellation.Values)
            {
                TrackValidation(CancelValidation(cancellation));
            }
            publishedValidationCancellation.Clear();
            foreach (var cancellation in assetCancellation.Values)
            {
                TrackValidation(CancelValidation(cancellation));
            }
            assetCancellation.Clear();
            // Takes a snapshot of every outstanding task while still under the lock.
            // ShutdownCoreAsync then runs on the thread pool so that it does not hold the gate.
            work = operations.Select(o => o.Completion)
                .Concat(retirementWork).Concat(validationWork).Concat(loadWork.Keys).Concat(interactionWork)
                .Concat(assetWork.Keys)
                .Append(previewJoin!)
                .Append(CancelMonitoringLocked())
                .ToArray();
            return shutdown = Task.Run(() => ShutdownCoreAsync(work));
        }
    }

    /// <summary>
    /// Records a trace entry only while a capture is collecting and the trigger was bound. The id
    /// comes from the attempt, else the operation, else a new Guid so that the entry still gets an
    /// id. The result is returned unchanged so callers can wrap their return values in this call.
    /// </summary>
    private TriggerResult TraceTrigger(TriggerResult result, string phase)
    {
        var capture = PlaybackTrace;
        if (capture is { IsCollecting: true } && result.Disposition != TriggerDisposition.Unbound)
        {
            capture.Record(result.Attempt?.AttemptId ?? result.Operation?.Id ?? Guid.NewGuid(), phase,
                ("disposition", result.Disposition), ("winner", result.InputWinner));
        }
        return result;
    }
    public PlaybackTraceCapture? PlaybackTrace { get => playbackCoordinator.PlaybackTrace; set => playbackCoordinator.PlaybackTrace = value; }

    /// <summary>
    /// The callers in this file hold the gate when they register. The continuation removes the task
    /// from both collections under the lock once it ends, whether it succeeded, faulted or was
    /// cancelled.
    /// </summary>
    private void TrackImportBatch(Task work, Guid profileId)
    {
        importBatchWork[work] = profileId;
        validationWork.Add(work);
        work.ContinueWith(t =>
        {
            lock (gate)
            {
                importBatchWork.Remove(t);
                validationWork.Remove(t);
            }
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// First signals cancellation to every preparation, and only then awaits them one by one, so no
    /// preparation keeps working while an earlier one is awaited. A source that is already disposed
    /// is skipped.
    /// </summary>
    private async Task ReleasePreparedAsync(IReadOnlyCollection<PreparedImport> unused)
    {
        foreach (var preparation in unused)
        {
            try
            {
                await preparation.Cancellation.CancelAsync().ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
            }
        }
        foreach (var preparation in unused)
        {
            IPreparedAudioSource? prepared = null;
            try
            {
                // A faulted or cancelled preparation is ignored. Its cancellation source is
                // disposed in every case.
                prepared = await preparation.Work.ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
            }
            finally
            {
                preparation.Cancellation.Dispose();
            }

            if (prepared is not null)
            {
                try
                {
                    // A dispose failure is recorded as an asset diagnostic instead of being
                    // thrown, so the remaining preparations are still released.
                    prepared.Dispose();
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    RecordAssetDiagnostic("Import staging cleanup failed: " + exception.Message);
                }
                prepared = null;
            }
        }
    }

    /// <summary>Bounded, profile-scoped lookahead.</summary>
    public IAsyncDisposable PrepareAudioImportsAhead(SlotTarget target, IReadOnlyList<string> paths)
    {
        lock (gate)
        {
            // A no-op batch is returned when the audio service is not an importer, there are no
            // managed assets, the session is closing, the profile is deleted, fewer than two paths
            // are given, or the profile already has a batch. For example, a single path gets
            // NoImportBatch.
            if (audio is not IAudioSourceImporter importer || ManagedAssets is null || closing || deletedProfiles.Contains(target.ProfileId)
                || paths.Count < 2 || importBatches.ContainsKey(target.ProfileId))
            {
                return NoImportBatch.Instance;
            }
            var batch = new ImportBatch(this, target, importer, paths, AssetToken(target.ProfileId));
            // Only one batch per profile: it is registered under the profile id before its pump
            // starts.
            importBatches[target.ProfileId] = batch;
            batch.Start();
            return batch;
        }
    }

    /// <summary>Select only a prepared item that still matches the exact target and caller-supplied path, and cancel its
    /// now-redundant lookahead neighbours in the same batch.</summary>
    private PreparedImport? TakePreparedImport(SlotTarget target, string path)
    {
        lock (gate)
        {
            // Returns null when the profile has no batch or its batch was made for a different
            // target.
            if (!importBatches.TryGetValue(target.ProfileId, out var batch) || batch.Target != target)
            {
                return null;
            }
            var (taken, stale) = batch.Take(path);
            if (stale.Length != 0)
            {
                // The stale neighbours are released on the thread pool. That work is tracked both
                // in the batch's Releases and in the session's import and validation work for the
                // profile.
                var releaseWork = Task.Run(() => ReleasePreparedAsync(stale));
                batch.Releases.Add(releaseWork);
                TrackImportBatch(releaseWork, target.ProfileId);
            }
            return taken;
        }
    }

    public AutomaticPortabilityRecoveryState AutomaticPortabilityRecovery
    {
        get
        {
            lock (gate) return automaticPortabilityState;
        }
    }

    public Task AutomaticPortabilityRecoveryCompletion
    {
        get
        {
            // Returns a completed task when no recovery has been started.
            lock (gate) return automaticPortabilityRecovery ?? Task.CompletedTask;
        }
    }

    private void ScheduleAutomaticPortabilityRecovery()
    {
        lock (gate)
        {
            // Nothing is scheduled while closing, when the Profile8 lifecycle is off, or when
            // there is no ApplicationStore8.
            if (closing || !Profile8LifecycleEnabled || ApplicationStore8 is null) return;
            // The request flag is set before the running check, so a call made while recovery is
            // running still leaves it set.
            automaticPortabilityRequested = true;
            if (automaticPortabilityRunning) return;
            // Together with the early return above, at most one recovery task is started until
            // automaticPortabilityRunning is cleared again.
            automaticPortabilityRunning = true;
            automaticPortabilityRecovery = Task.Run(AutomaticPortabilityRecoveryAsync);
            TrackValidation(automaticPortabilityRecovery);
        }
    }
}
