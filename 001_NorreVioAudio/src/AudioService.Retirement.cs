/*
 * Drives the end of one playback operation and its commit against peer operations. Closing or
 * finishing sets the final stage and cancels the operation's token, then starts push-to-talk
 * retirement through one cached task. Finishing waits for transmission, monitoring, push-to-talk
 * and the admitted observation for a bounded time, publishes a logical result, and later publishes
 * the settled result once all that work has ended. Commit decides under the owner's gate whether a
 * prepared variant still matches the random replacement candidate, and cancels peers in the same
 * group. Observation snapshots are numbered, traced and published as events, and a later recheck
 * can upgrade a pending terminal to finished.
 */
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NAudio.Wave;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text.Json;

namespace NorreVio.Audio;

public sealed partial class AudioService : IAudioPreview, IAudioSampleListening, IAudioService, IAudioSourceImporter, IManagedAudioCompressor, IAudioWaveform
{
    private sealed partial class Operation : IAudioOperation
    {
        /// <summary>
        /// The stored task is reused, so closing and finishing share one retirement through this
        /// path.
        /// </summary>
        private Task<string?> RetirePtt() => pttRetirement ??= RetirePttCore();
        private Task<string?> RetirePttCore()
        {
            Task<string?> task;
            // With no activation the result is an already completed null task. A synchronous throw
            // from RetireAsync becomes a completed task that carries the error text instead of
            // propagating.
            try { task = pttRetirement = activation?.RetireAsync(Id) ?? Task.FromResult<string?>(null); }
            catch (Exception ex)
            {
                var failure = Task.FromResult<string?>("PTT retirement: " + ex);
                // The failure text also gets a presentation with a text key and technical
                // exception details, attached to the same task.
                var presented = new StringTaskPresentation.Source { Value = PresentationText.Text("Audio.Retirement.Ptt", "PTT retirement: " + ex, ExceptionPresentation.ForTechnical(ex)) };
                task = pttRetirement = StringTaskPresentation.Attach(failure, presented);
            }
            return task;
        }
        private void CloseTransmission()
        {
            lock (owner.gate)
            {
                // A local monitor that has already retired drops its local output entry before the
                // stage changes.
                RetireMonitoringOpportunity();
                transmissionClosed = true;
                // Cancelled wins over Completed. The event is published only when the stage
                // actually changes, so repeated closes publish once.
                var closing = cancelled ? PlaybackStage.Cancelled : PlaybackStage.Completed;
                if (stage != closing)
                {
                    stage = closing;
                    owner.Publish(new PlaybackEvent(Id, stage));
                }
                // Only the first close sets the timestamp, so FinishAdmittedAsync measures its
                // wait budget from that first close.
                admittedRetirementStarted ??= owner.timeProvider.GetTimestamp();
                // The task from running cancellation callbacks is kept. The token is not cancelled
                // a second time.
                if (!cancellation.IsCancellationRequested) cancelCallbacks = cancellation.CancelAsync();
            }
            // Started outside the lock. Its result is read later through the cached task.
            _ = RetirePtt();
        }
        private async Task FinishAdmittedAsync(PlaybackStage outcome, string? detail, Guid? selected)
        {
            lock (owner.gate) RetireMonitoringOpportunity();
            var ptt = RetirePtt();
            var transmissionWork = ObserveTransmissionAsync();
            var monitoringWork = ObserveMonitoringAsync();
            var pttWork = ObservePttAsync(ptt);
            var all = Task.WhenAll(admittedObservation!, transmissionWork, monitoringWork, pttWork);
            bool listenerAbsent;
            lock (owner.gate) listenerAbsent = listenerAbsentEnd;
            // When the listener was absent at the end, the bounded wait skips the admitted
            // observation and covers only transmission, monitoring and push-to-talk.
            var logicalWork = listenerAbsent ? Task.WhenAll(transmissionWork, monitoringWork, pttWork) : all;
            if (!logicalWork.IsCompleted && admittedLimits is { } limits)
            {
                using var timer = new CancellationTokenSource();
                var elapsed = admittedRetirementStarted is { } started ? owner.timeProvider.GetElapsedTime(started) : TimeSpan.Zero;
                // Example: with a 2 s observation limit, a 0.5 s margin and 1 s already elapsed,
                // the wait is 1.5 s. Past 2.5 s elapsed, no wait happens.
                var remaining = limits.RetirementObservation + limits.CompletionNotificationMargin - elapsed;
                if (remaining > TimeSpan.Zero)
                    await Task.WhenAny(logicalWork, Task.Delay(remaining, owner.timeProvider, timer.Token)).ConfigureAwait(false);
                // Stops the pending delay when the work finished first.
                timer.Cancel();
            }
            lock (owner.gate)
            {
                // From here on, Commit returns false.
                retiring = true;
                // While a first observation is pending, the selection is released only in the
                // final block.
                if (!firstObservationPending) ReleaseSelection();
                // The result is marked retirement pending when the logical work outlasted the
                // wait.
                var result = FinishedResult(outcome, detail, ptt, !logicalWork.IsCompleted);
                stage = result.Stage;
                ObserveRetirement(result);
                owner.Publish(new PlaybackEvent(Id, stage, selected, Detail: result.Detail));
                // Completion resolves here, before all work is joined, and LiveAdmittedHandle
                // returns null from now on.
                completion.TrySetResult(result);
            }
            // Waits without a limit for every task, including the admitted observation.
            await all.ConfigureAwait(false);
            lock (owner.gate)
            {
                // Recomputed without the pending flag, since all work has now ended.
                var result = FinishedResult(outcome, detail, ptt, false);
                ObserveRetirement(result);
                var finished = admittedResult?.Completion;
                // The operation leaves the owner's list only if it has no native admission, or if
                // its native completion finished with all cleanup observed and nothing unresolved.
                // Otherwise it stays listed.
                if (admittedOperation is null
                    || finished is { Transmission: PcmTransmissionEnd.Finished, Cleanup: { CompletionObserved: true, ManagedWorkJoined: true, NativeRetirement: PcmNativeRetirement.Complete, UnresolvedCount: 0, CountOverflowed: false } })
                    owner.operations.Remove(this);
                ReleaseSelection();
                // The token is disposed only after all work has ended.
                cancellation.Dispose();
                // Retirement resolves last, after completion.
                retirement.TrySetResult(result);
            }
        }
        /// <summary>
        /// Variants that were admitted but not yet attempted.
        /// </summary>
        private HashSet<Guid> Eligible(HashSet<Guid> attempted) => admitted.Keys.Except(attempted).ToHashSet();
        private bool Commit(Guid preparedVariant, HashSet<Guid> attempted, out bool selectionChanged)
        {
            lock (owner.gate)
            {
                selectionChanged = false;
                // Nothing commits after cancellation, after retirement begins, or after an earlier
                // commit.
                if (cancelled || retiring || committed) return false;
                // For a non-preview replace in random mode, the prepared variant must still be the
                // cycle's candidate among the eligible variants. Otherwise selectionChanged tells
                // the caller the choice has moved.
                if (!request.Preview && request.Policy == PlaybackPolicy.Replace && cycle.Mode == SelectionMode.Random
                    && cycle.ReplacementCandidate(Eligible(attempted)) != preparedVariant)
                {
                    selectionChanged = true;
                    return false;
                }
                committed = true;
                if (!request.Preview && request.Policy == PlaybackPolicy.Replace)
                {
                    // Every other operation in the same group as this request is cancelled while
                    // the gate is held.
                    foreach (var peer in owner.operations.Where(o => o != this && o.InGroup(request)).ToArray())
                        peer.CancelLocked();
                    if (cycle.Mode == SelectionMode.Random)
                        cycle.AssignReplacement(Id, preparedVariant);
                }
                return true;
            }
        }
        private static string? Combine(string? first, string? second)
            => first == null ? second : second == null ? first : first + "; " + second;
        private void RetireMonitoringOpportunity()
        {
            localMonitoring?.RetireOpportunity();
            // The local output is dropped only when the monitor completed successfully and
            // reported itself retired.
            if (localMonitoring is { Completion.IsCompletedSuccessfully: true } monitoring && monitoring.Completion.Result.Retired)
            {
                localSelectionPending = false;
                owner.localOutputs.Remove(Id);
            }
        }
        internal IAdmittedPcmOperation? LiveAdmittedHandle
        {
            // Null after the logical end, so callers cannot reach the native operation after
            // completion.
            get { lock (owner.gate) return completion.Task.IsCompleted ? null : admittedOperation; }
        }
        /// <summary>
        /// Returns null when no verdict is possible, false when the recorded result rules out
        /// confirmation, and true when the probe confirms.
        /// </summary>
        public bool? RecheckOutputRetirement()
        {
            IAdmittedPcmOperation? handle;
            AdmittedPcmResult? result;
            lock (owner.gate)
            {
                handle = admittedOperation;
                result = admittedResult;
            }
            // Both values are read under the gate, but the probe is called outside it.
            if (handle is null || result?.Completion is not { } finished) return null;
            // Any ambiguity, failure or incomplete cleanup in the recorded result gives false
            // without calling the probe.
            if (result.FirstPublication is null || finished.Effect == OutputEffect.Unknown
                || !finished.Cleanup.CompletionObserved || !finished.Cleanup.ManagedWorkJoined || finished.Cleanup.CountOverflowed
                || result.Failure != null || result.CancellationFailure != null)
                return false;
            var probe = owner.RetirementProbe;
            if (probe == null) return null;
            bool? confirmed;
            // A probe exception other than out-of-memory yields null.
            try { confirmed = probe(handle); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
            // A false or null from the probe is returned unchanged.
            if (confirmed != true) return confirmed;
            lock (owner.gate)
            {
                // Only a terminal still marked RetirementPending is upgraded. Its earlier
                // diagnostic is kept after the new prefix.
                if (observation.Terminal is { Certainty: PcmTransmissionEnd.Uncertain } terminal)
                    Observe(observation with { Terminal = terminal with { Certainty = PcmTransmissionEnd.Finished, Diagnostic = "Native retirement confirmed by the output owner on recheck. Sealed: " + terminal.Diagnostic } });
            }
            // Recorded even when no terminal needed upgrading.
            owner.PlaybackTrace?.Record(Id, "audio.retirement-recheck-confirmed", ("nativeOperation", handle.OperationId));
            return true;
        }
        public PlaybackObservationSnapshot Observation
        {
            get { lock (owner.gate) return observation; }
        }
        /// <summary>
        /// Every shown caller holds owner.gate. The sequence is always the current one plus one,
        /// replacing whatever sequence next carried.
        /// </summary>
        private void Observe(PlaybackObservationSnapshot next)
        {
            observation = next with { Sequence = observation.Sequence + 1 };
            owner.PlaybackTrace?.Record(Id, "audio.observation",
                ("sequence", observation.Sequence),
                ("attempt", observation.NativeAttempt),
                ("admission", observation.Admission?.Disposition),
                ("nativeOperation", observation.Admission?.NativeOperationId),
                ("effect", observation.FirstPublication?.Effect),
                ("currentPublication", observation.FirstPublication?.CurrentPublication),
                ("terminal", observation.Terminal?.EndReason),
                ("functional", observation.Terminal?.FunctionalOutcome),
                ("certainty", observation.Terminal?.Certainty),
                ("stop", observation.StopRequested),
                ("retirement", observation.Retirement?.Outcome),
                ("pending", observation.Retirement?.RetirementPending),
                ("detail", observation.Retirement?.Detail));
            // Each observation change publishes an Observed event carrying the snapshot.
            owner.Publish(new PlaybackEvent(Id, PlaybackStage.Observed) { Observation = observation });
        }
        private void ObserveRetirement(PlaybackResult result)
            => Observe(observation with { Retirement = new LogicalRetired(result.Stage, result.RetirementPending, result.Detail, result.CleanupError) });
        private bool BlocksSelectionPeer(Operation o) => o != this && o.BlocksSelection(cycle);
        /// <summary>
        /// Another operation sharing this exact cycle object whose completion has not finished.
        /// </summary>
        private bool PendingInCycle(Operation o) => o != this && ReferenceEquals(o.cycle, cycle) && !o.Completion.IsCompleted;
        /// <summary>
        /// Example: a sample of 0.5 with a gain of 0.8 gives 0.4.
        /// </summary>
        private float ApplyMonitoringGain(float sample) => sample * request.MonitoringGain;
        private async Task<string?> TransmitAsync()
        {
            string? error = null;
            // A preview goes to the monitoring consumer and anything else to the main consumer.
            // Cancellation after cancel is not an error.
            try { await (request.Preview ? owner.monitoring : owner.consumer).ConsumeAsync(playback!, playback!.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (cancelled) { }
            catch (Exception ex) { error = "Output: " + ex.Message; }
            // Playback is retired whether consumption succeeded or failed, and its error joins the
            // consumption error.
            transmitted = await playback!.RetireAsync().ConfigureAwait(false);
            error = Combine(error, transmitted.Value.Error);
            // End reasons: cancelled gives ExactCancellation, no error with exhausted playback
            // gives Natural, and anything else gives Backend. Certainty is always Finished on this
            // path.
            lock (owner.gate) Observe(observation with { Terminal = new TransmissionTerminalObserved(0, null, cancelled ? PcmEndReason.ExactCancellation : error == null && playback!.Exhausted ? PcmEndReason.Natural : PcmEndReason.Backend, cancelled ? PcmFunctionalOutcome.Cancelled : error == null && playback!.Exhausted ? PcmFunctionalOutcome.AudibleCompleted : PcmFunctionalOutcome.ObservationFailed, PcmTransmissionEnd.Finished, cancelled, error) });
            // The cycle slot is released only when retiring reported no cleanup error.
            lock (owner.gate) if (transmitted.Value.Error is null) cycle.Release(Id, true);
            if (activation != null)
            {
                // Here push-to-talk retirement is awaited directly, and its error and presentation
                // are stored apart from the cached retirement task.
                var release = activation.RetireAsync(Id);
                pttRetirementError = await release.ConfigureAwait(false);
                pttRetirementPresentation = StringTaskPresentation.For(release);
                error = Combine(error, pttRetirementError);
            }
            return error;
        }
        private async Task<string?> MonitorAsync()
        {
            // With no monitor there is no monitoring work and no error.
            if (monitor == null) return null;
            string? error = null;
            try
            {
                await owner.monitoring.ConsumeAsync(monitor, monitor.Token).ConfigureAwait(false);
                // Returning before the monitor is exhausted counts as an error.
                if (!monitor.Exhausted) error = "Monitoring returned before completion.";
            }
            catch (OperationCanceledException) when (cancelled) { }
            catch (Exception ex) { error = "Monitoring: " + ex.Message; }
            // The monitor is retired on every path, and its error joins the earlier one.
            monitored = await monitor.RetireAsync().ConfigureAwait(false);
            return Combine(error, monitored.Value.Error);
        }
    }
}
