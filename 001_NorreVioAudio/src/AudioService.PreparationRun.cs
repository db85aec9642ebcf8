/*
 * Drives the authorization step of a prepared PCM operation, the later watch over its runtime
 * tasks, and the retirement bookkeeping tied to a preparation run. AuthorizeAsync holds the
 * operation's output turn while it takes predecessor snapshots under the owner's gate. It then
 * asks the admitted operation to authorize publication, and loops while the answer is a retry that
 * waits on another operation's first publication. Shared operation state is read and written only
 * inside the gate, while callbacks, preservation and the authorization call run outside it.
 * Retirement enters its stopping phase once and restarts its deadline with the cleanup bound.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Audio;

public sealed partial class AudioService : IAudioService, IAudioPreview, IAudioSampleListening, IManagedAudioCompressor, IAudioWaveform, IAudioSourceImporter
{
    private sealed partial class Operation : IAudioOperation
    {
        internal sealed partial class PreparationRun
        {
            /// <summary>
            /// Returns null when the run loses authority, its terminal task has finished or
            /// authorization was already handed off before any attempt; after a retry wait that
            /// ends because the terminal task completed, it returns RetryWhenObservationChanges.
            /// </summary>
            internal async Task<PcmAuthorizationResult?> AuthorizeAsync()
            {
                await operation.outputTurn.WaitAsync(operation.cancellation.Token).ConfigureAwait(false);
                // Tracks whether the output turn is held, so the finally block releases it only
                // when owned; it is false during the retry wait and stays false if the loop exits
                // from that wait.
                bool entered = true;
                try
                {
                    PcmAuthorizationResult? result = null;
                    var authorizationStarted = operation.owner.timeProvider.GetTimestamp();
                    for (; ; )
                    {
                        Operation[] predecessors;
                        (Operation Owner, IAdmittedPcmOperation Operation)[] conditionedPredecessors;
                        lock (operation.owner.gate)
                        {
                            predecessors = operation.Predecessors();
                            // Publication conditions apply only to Flood requests in a Repeat
                            // cycle with more than one member; then every other operation sharing
                            // the same cycle object and holding an admitted operation becomes a
                            // conditioned predecessor.
                            conditionedPredecessors = operation.request.Policy == PlaybackPolicy.Flood && operation.cycle.Mode == SelectionMode.Repeat && operation.cycle.Members.Length > 1
                                ? operation.owner.operations.Where(o => !ReferenceEquals(o, operation) && ReferenceEquals(o.cycle, operation.cycle) && o.admittedOperation is not null).Select(o => (o, o.admittedOperation!)).ToArray() : [];
                        }
                        var pendingFirsts = conditionedPredecessors.Select(o => (o.Owner, o.Operation, Task: o.Operation.FirstPublication)).ToArray();
                        // A first-publication task still running maps to Pending; a finished one
                        // maps Committed to Established, CancelledBeforeCommit to itself and any
                        // other effect to Unknown. Index order matches pendingFirsts, which the
                        // retry branch relies on.
                        var conditions = ImmutableArray.ToImmutableArray(pendingFirsts.Select(o => new PcmPublicationCondition(o.Operation,
                            !o.Task.IsCompleted ? PcmPublicationState.Pending : o.Task.GetAwaiter().GetResult().Effect switch { OutputEffect.Committed => PcmPublicationState.Established, OutputEffect.CancelledBeforeCommit => PcmPublicationState.CancelledBeforeCommit, _ => PcmPublicationState.Unknown })));
                        // Observation callbacks run outside the gate, once per distinct owner even
                        // when it is both a predecessor and a conditioned predecessor.
                        foreach (var owned in predecessors.Concat(conditionedPredecessors.Select(o => o.Owner)).Distinct()) { owned.observeOutput?.Invoke(); }
                        ImmutableArray<IAdmittedPcmOperation> resources;
                        lock (operation.owner.gate)
                        {
                            // Re-checked after the unlocked work above, since authority, the
                            // terminal task or the hand-off flag may have changed meanwhile.
                            if (!PreparationIsStillAuthoritative() || terminalTask?.IsCompleted == true || operation.authorizationHandedOff)
                            { break; }
                            // If the cycle would now pick a different variant, the run is marked
                            // for re-preparation and returns without authorizing.
                            if (operation.request.Policy == PlaybackPolicy.Flood && operation.cycle.Mode == SelectionMode.Repeat && operation.cycle.ReplacementCandidate(eligible) != variant)
                            { reprepare = true; break; }
                            // Predecessors are read again so the resources reflect the current
                            // set, deduplicated against the initial handles.
                            predecessors = operation.Predecessors();
                            resources = ImmutableArray.ToImmutableArray(initialHandles.Concat(Handles(predecessors)).Distinct());
                        }
                        operation.preservation?.Include(ImmutableArray.ToImmutableArray(predecessors.Select(o => o.request)));
                        lock (operation.owner.gate)
                        {
                            // Hand-off is claimed in a second locked section because preservation
                            // ran unlocked; setting the flag makes a concurrent pass break out at
                            // the earlier check.
                            if (!PreparationIsStillAuthoritative() || terminalTask?.IsCompleted == true)
                            { break; }
                            operation.authorizationHandedOff = true;
                        }
                        PcmAuthorizationResult authorizationResult;
                        // The overload without conditions is used when there are no conditioned
                        // predecessors. Any exception cancels every predecessor and this operation
                        // under the gate before it is rethrown.
                        try { authorizationResult = conditions.IsEmpty ? operation.admittedOperation!.AuthorizePublication(resources) : operation.admittedOperation!.AuthorizePublication(resources, conditions); }
                        catch
                        { lock (operation.owner.gate) { foreach (var owned in predecessors) { owned.CancelLocked(); } operation.CancelLocked(); } throw; }
                        if (authorizationResult == PcmAuthorizationResult.RetryWhenObservationChanges)
                        {
                            result = authorization = authorizationResult;
                            // Only conditions built as Pending can change, so only their tasks are
                            // awaited; the Where index lines up with conditions.
                            Task[] observations = pendingFirsts.Where((o, i) => conditions[i].Expected == PcmPublicationState.Pending).Select(o => o.Task).ToArray();
                            if (observations.Length == 0) { throw ExceptionPresentation.Attach(new InvalidOperationException("Immutable publication condition changed without a pending observation."), PresentationText.Text("Audio.Retirement.PublicationChanged", "Immutable publication condition changed without a pending observation.", [])); }
                            var elapsed = operation.owner.timeProvider.GetElapsedTime(authorizationStarted);
                            // The budget spans the whole authorization: limits of 5 s, 2 s and 1 s
                            // with 3 s elapsed leave 5 s, while 9 s elapsed leaves a negative
                            // value and throws.
                            var remaining = operation.admittedLimits.AuthorizationWait + operation.admittedLimits.RetirementObservation + operation.admittedLimits.CompletionNotificationMargin - elapsed;
                            if (remaining <= TimeSpan.Zero)
                            { throw ExceptionPresentation.Attach(new TimeoutException("Conditional publication observation bound exceeded."), PresentationText.Text("Audio.Retirement.ConditionalBound", "Conditional publication observation bound exceeded.", [])); }
                            // The turn is not held across the await, and entered is cleared so
                            // finally does not release it a second time.
                            operation.outputTurn.Release();
                            entered = false;
                            // Completes when any pending first publication or the terminal task
                            // finishes; exceeding remaining throws TimeoutException, and
                            // cancellation throws an OperationCanceledException.
                            await Task.WhenAny(observations.Cast<Task>().Append(terminalTask!)).WaitAsync(remaining, operation.owner.timeProvider, operation.cancellation.Token)
                                .ConfigureAwait(false);
                            if (terminalTask!.IsCompleted) { break; }
                            foreach (var first in pendingFirsts) { first.Owner.observeOutput?.Invoke(); }
                            await operation.outputTurn.WaitAsync(operation.cancellation.Token).ConfigureAwait(false);
                            entered = true;
                            // Clearing the hand-off flag lets the next pass claim it again before
                            // retrying.
                            lock (operation.owner.gate) { operation.authorizationHandedOff = false; }
                            continue;
                        }
                        lock (operation.owner.gate)
                        {
                            // PreexistingTransmission counts as native authorization but does not
                            // commit or cancel predecessors below.
                            operation.nativeAuthorized = authorizationResult is PcmAuthorizationResult.Authorized or PcmAuthorizationResult.PreexistingTransmission;
                            if (operation.nativeAuthorized) { operation.localMonitoring?.Authorized(); }
                            if (authorizationResult == PcmAuthorizationResult.Authorized && operation.request.Policy == PlaybackPolicy.Flood && !operation.request.Preview)
                            {
                                // Only an Authorized, non-preview Flood result commits:
                                // predecessors from the earlier snapshot and the current set are
                                // cancelled, and replaced monitoring for this request is stopped.
                                foreach (var owned in predecessors.Concat(operation.Predecessors()).Distinct()) { owned.CancelLocked(); }
                                operation.owner.CancelReplacedMonitoring(operation.request);
                                operation.committed = true;
                            }
                            AudioTrace("Validated gameplay PCM; Engine authorization: " + authorizationResult);
                        }
                        result = authorizationResult;
                        break;
                    }
                    return result;
                }
                finally
                {
                    // Preservation is released on every exit, exceptions included.
                    if (entered) { operation.outputTurn.Release(); }
                    operation.ReleasePreservation();
                }
            }

            /// <summary>
            /// Loops until both the first and terminal tasks are observed, waking on whichever
            /// finishes and handing it to RecordRuntimeFault. A null task, or a terminal task whose
            /// fault is already owned, is left out; with nothing to wait on, the loop exits early.
            /// </summary>
            internal async Task ObserveRuntimeFaultsAsync()
            {
                while (!firstObserved || !terminalObserved)
                {
                    List<Task> faults = [];
                    if (!firstObserved && firstTask != null) { faults.Add(firstTask); }
                    if (!terminalObserved && terminalTask != null && !TerminalFaultAlreadyOwned()) { faults.Add(terminalTask); }
                    if (faults.Count == 0) { break; }
                    await Task.WhenAny(faults).ConfigureAwait(false);
                    RecordRuntimeFault();
                }
                FinishObservation();
                // admittedPending is cleared on every exit, but selection is released only when
                // the first task was observed.
                lock (operation.owner.gate) { operation.admittedPending = false; if (firstObserved) { operation.ReleaseSelection(); } }
            }
        }

        internal sealed partial class RetirementState
        {
            /// <summary>
            /// Replaced on each ResetDeadline; the earlier Delay task is cancelled through its
            /// timer rather than left to fire.
            /// </summary>
            public Task deadline;
            public bool stopping;
            public string phase;
            public PresentationText phasePresentation;
            public TimeSpan cleanupBound;
            public PreparationRun run;

            /// <summary>
            /// Requires run.phaseTimer to exist; cancelling and disposing it before creating a new
            /// source means only the latest deadline can complete normally.
            /// </summary>
            internal void ResetDeadline(TimeSpan bound)
            {
                run.phaseTimer.Cancel();
                run.phaseTimer.Dispose();
                run.phaseTimer = new CancellationTokenSource();
                deadline = Task.Delay(bound, run.operation.owner.timeProvider, run.phaseTimer.Token);
            }

            internal void BeginRetirement()
            {
                // Later calls return at once, so retirement runs once per state.
                if (stopping) { return; }
                stopping = true;
                phase = "retirement"; phasePresentation = PresentationText.Text("Audio.Retirement.RetirementPhase", "retirement", []);
                // During re-preparation the transmission stays open, while the admitted operation
                // is cancelled in either case.
                if (!run.reprepare)
                {
                    run.AudioTrace("Validated gameplay PCM; Engine transmission retiring without a local dependency");
                    run.operation.CloseTransmission();
                }
                run.operation.CancelAdmitted();
                // Cleanup gets its own deadline, measured from now with cleanupBound.
                ResetDeadline(cleanupBound);
            }
        }
    }
}
