/*
 * Stops an admitted playback operation when ListenerAbsenceProbe reports true twice,
 * ListenerAbsenceConfirm apart, then waits for the native side to report termination. A confirmed
 * stop is recorded as the operation's terminal observation with reason ListenerAbsent; a check
 * that finds the operation already ended, failed or cancelled returns false.
 */
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using System.Collections.Concurrent;
using System.Collections.Immutable;
namespace NorreVio.Audio;
public sealed partial class AudioService
{
    private sealed partial class Operation : IAudioOperation
    {
        private async Task<bool> MonitorListenerAbsence()
        {
            var probe = operation.owner.ListenerAbsenceProbe;
            var admitted = operation.admittedOperation;
            // A terminalTask that is null or already completed counts as finished; the same test
            // follows each wait.
            if (probe is null || admitted is null || terminalTask?.IsCompleted != false || failure is not null) return false;
            bool Present()
            {
                // A probe that throws counts as false, so a probe fault never triggers a stop.
                try { return probe(admitted, false) is { Item1: true }; }
                catch (Exception exception) when (exception is not OutOfMemoryException) { return false; }
            }
            if (!Present()) return false;
            await Task.Delay(ListenerAbsenceConfirm, operation.owner.timeProvider).ConfigureAwait(false);
            if (terminalTask?.IsCompleted != false || failure is not null || operation.cancelled || !Present()) return false;
            operation.owner.PlaybackTrace?.Record(operation.Id, "audio.listener-absent", ("nativeOperation", admitted.OperationId));
            listenerStopIssued = true;
            RequestStop();
            var issued = operation.owner.timeProvider.GetTimestamp();
            (bool Terminal, bool Natural)? observed;
            // Polls every 15 ms through the owner's TimeProvider and returns false once
            // ListenerStopObservation passes without a terminal report, or once the operation
            // ends, fails or records a cancel failure.
            for (;;)
            {
                lock (operation.owner.gate) if (terminalTask?.IsCompleted != false || failure is not null
                    || operation.admittedCancelFailure is not null) return false;
                try { observed = probe(admitted, true); }
                catch (Exception exception) when (exception is not OutOfMemoryException) { observed = null; }
                if (observed is { Terminal: true }) break;
                if (operation.owner.timeProvider.GetElapsedTime(issued) >= ListenerStopObservation) return false;
                await Task.Delay(TimeSpan.FromMilliseconds(15), operation.owner.timeProvider).ConfigureAwait(false);
            }
            // observationGate is taken before the owner's gate; if another path already observed
            // the terminal, this one leaves it. A natural end is recorded as Completed, any other
            // as Failed.
            lock (observationGate)
            {
                if (terminalObserved) return false;
                lock (operation.owner.gate)
                {
                    operation.listenerAbsentEnd = true;
                    operation.Observe(operation.observation with
                    {
                        Terminal = new TransmissionTerminalObserved(operation.observation.NativeAttempt, admitted.OperationId,
                            PcmEndReason.ListenerAbsent, observed.Value.Natural
                            ? PcmFunctionalOutcome.Completed : PcmFunctionalOutcome.Failed,
                            PcmTransmissionEnd.Completed, true, NotTransmittedDiagnostic + PcmEndReason.ListenerAbsent)
                    });
                }
            }
            operation.owner.PlaybackTrace?.Record(operation.Id, "audio.listener-absent-ended",
                ("nativeOperation", admitted.OperationId), ("natural", observed.Value.Natural));
            return true;
        }
    }
}
