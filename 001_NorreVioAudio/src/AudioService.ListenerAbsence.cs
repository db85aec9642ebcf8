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
            var probe = vg.owner.ListenerAbsenceProbe;
            var admitted = vg.admittedOperation;
            if (probe is null || admitted is null || terminalTask?.IsCompleted != false || failure is not null) return false;
            bool Present()
            {
                try { return probe(admitted, false) is { Item1: true }; }
                catch (Exception exception) when (exception is not OutOfMemoryException) { return false; }
            }
            if (!Present()) return false;
            await Task.Delay(ListenerAbsenceConfirm, vg.owner.timeProvider).ConfigureAwait(false);
            if (terminalTask?.IsCompleted != false || failure is not null || vg.cancelled || !Present()) return false;
            vg.owner.PlaybackTrace?.Record(vg.Id, "audio.listener-absent", ("nativeOperation", admitted.OperationId));
            listenerStopIssued = true;
            RequestStop();
            var issued = vg.owner.timeProvider.GetTimestamp();
            (bool Terminal, bool Natural)? observed;
            for (;;)
            {
                lock (vg.owner.gate) if (terminalTask?.IsCompleted != false || failure is not null
                    || vg.admittedCancelFailure is not null) return false;
                try { observed = probe(admitted, true); }
                catch (Exception exception) when (exception is not OutOfMemoryException) { observed = null; }
                if (observed is { Terminal: true }) break;
                if (vg.owner.timeProvider.GetElapsedTime(issued) >= ListenerStopObservation) return false;
                await Task.Delay(TimeSpan.FromMilliseconds(15), vg.owner.timeProvider).ConfigureAwait(false);
            }
            lock (observationGate)
            {
                if (terminalObserved) return false;
                lock (vg.owner.gate)
                {
                    vg.listenerAbsentEnd = true;
                    vg.Observe(vg.observation with
                    {
                        Terminal = new TransmissionTerminalObserved(vg.observation.NativeAttempt, admitted.OperationId,
                            PcmEndReason.ListenerAbsent, observed.Value.Natural
                            ? PcmFunctionalOutcome.Completed : PcmFunctionalOutcome.Failed,
                            PcmTransmissionEnd.Completed, true, NotTransmittedDiagnostic + PcmEndReason.ListenerAbsent)
                    });
                }
            }
            vg.owner.PlaybackTrace?.Record(vg.Id, "audio.listener-absent-ended",
                ("nativeOperation", admitted.OperationId), ("natural", observed.Value.Natural));
            return true;
        }
    }
}
