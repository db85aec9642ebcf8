using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Channels;
using System.Runtime.CompilerServices;
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using NAudio.Wave;
using NorreVio.Core.Contracts;
using static System.Threading.Interlocked;

namespace NorreVio.Audio;
public sealed partial class AudioService :
    IAudioService,
    IAudioPreview,
    IManagedAudioCompressor,
    IAudioWaveform,
    IAudioSampleListening,
    IAudioSourceImporter
{
    private sealed partial class Operation : IAudioOperation
    {
        internal sealed partial class PreparationState
        {
            internal void StartLocalMonitoring(string basis)
            {
                lock (vg.owner.gate)
                {
                    if (!vg.cancelled && !vg.retiring && !vg.completion.Task.IsCompleted && !reprepare
                        && ReferenceEquals(((IReadOnlyDictionary<(Guid, Guid), ConfiguredAsset>)vg.owner.currentAssets).GetValueOrDefault((vg.request.ProfileId, variant)), vg.admitted[variant])
                        && vg.localMonitoring != null && vg.localMonitoring.CanStart)
                    {
                        vg.localSelectionPending = true;
                        vg.localMonitoring.Start(clip, variant, basis);
                    }
                }
            }

            internal bool IsRival(Operation o) => !ReferenceEquals(o, vg) && ReferenceEquals(o.cycle, vg.cycle) && o.admittedOperation != null;

            internal void ProjectAdmittedTerminalAndFailures()
            {
                lock (vg.owner.gate)
                {
                    vg.firstObservationPending = firstTask != null && !firstObserved;
                    vg.admittedResult = new AdmittedPcmResult(admission, authorization, first, terminal, consumption, failure, vg.admittedCancelFailure, vg.activationResult) { PreviousAttempts = vg.previousAttempts };
                    bool notStartedBlocksPreparation = notTransmitted && first != null && consumption != PcmConsumption.Indeterminate && failure == null && vg.admittedCancelFailure == null;
                    if (notTransmitted && !notStartedBlocksPreparation && terminal != null && vg.observation.Terminal is { Certainty: PcmTransmissionEnd.NotTransmitted } current) vg.Observe(vg.observation with { Terminal = current with { Certainty = terminal.Transmission, Diagnostic = terminal.Cleanup.FirstCause } });
                    bool cancelTerminalBlocksPreparation = vg.listenerAbsentEnd && terminal == null && first != null && consumption != PcmConsumption.Indeterminate && failure == null && vg.admittedCancelFailure == null;
                    if (vg.listenerAbsentEnd && terminal == null && !cancelTerminalBlocksPreparation && vg.observation.Terminal is { Certainty: PcmTransmissionEnd.NotTransmitted } cancelCurrent) vg.Observe(vg.observation with { Terminal = cancelCurrent with { Certainty = PcmTransmissionEnd.Uncertain, Diagnostic = Combine(failure, vg.admittedCancelFailure) } });
                    vg.admittedCleanup = refused || notStartedBlocksPreparation || cancelTerminalBlocksPreparation || (first != null && consumption != PcmConsumption.Indeterminate && terminal != null && terminal.Effect != OutputEffect.Refused && terminal.Transmission != PcmTransmissionEnd.Uncertain && terminal.Cleanup.CompletionObserved && terminal.Cleanup.ManagedWorkJoined && terminal.Cleanup.NativeRetirement == PcmNativeRetirement.Complete && terminal.Cleanup.UnresolvedCount == 0 && !terminal.Cleanup.CountOverflowed) ? null : PlaybackResultPresentation.Output(new OutputCleanupFailure(null, "Admitted output observation or retirement is unresolved.", Combine(Combine(failure, vg.admittedCancelFailure), terminal?.Cleanup.FirstCause), terminal?.Cleanup.CompletionObserved == true, terminal?.Cleanup.ManagedWorkJoined == true, terminal?.Cleanup.NativeRetirement == PcmNativeRetirement.Complete), PresentationText.Text("Audio.Retirement.Unresolved", "Admitted output observation or retirement is unresolved."), PlaybackResultPresentation.Join(PlaybackResultPresentation.Join(failurePresentation, PlaybackResultPresentation.Raw(vg.admittedCancelFailure)), PlaybackResultPresentation.Raw(terminal?.Cleanup.FirstCause)));
                }
            }

            internal void ObserveLocked()
            {
                lock (observationGate)
                {
                    ObserveFirst();
                }
            }

            internal bool TerminalAwaitsFirst()
            {
                return !terminalObserved && terminalTask?.IsCompleted == true && !firstObserved && firstTask != null;
            }

            internal void ObserveFirst()
            {
                if (!firstObserved && firstTask?.IsCompleted == true)
                {
                    firstObserved = true;
                    try
                    {
                        var value = firstTask.GetAwaiter().GetResult();
                        if (value.OperationId != nativeOperation) throw ExceptionPresentation.Attach(new InvalidOperationException("FirstPublication identity mismatch."), PresentationText.Text("Audio.Retirement.FirstIdentity", "FirstPublication identity mismatch."));
                        first = value;
                        lock (vg.owner.gate)
                        {
                            vg.Observe(vg.observation with { FirstPublication = new FirstPublicationObserved(vg.observation.NativeAttempt, value.OperationId, value.Effect, value.Qpc, value.QpcFrequency, vg.nativeAuthorized && !vg.cancelled && !vg.transmissionClosed && !vg.retiring && !vg.completion.Task.IsCompleted && terminalTask?.IsCompleted != true, value.Cause) });
                            if (first.Effect == OutputEffect.Publishable)
                            {
                                if (!vg.outputStarted)
                                {
                                    vg.ConsumeSelection(variant, VariantPublicationBranch.Selected);
                                    vg.outputStarted = true;
                                    if (!vg.cancelled && !vg.transmissionClosed && !vg.retiring && !vg.completion.Task.IsCompleted)
                                    {
                                        vg.stage = PlaybackStage.Playing;
                                        vg.owner.Publish(new PlaybackEvent(vg.Id, vg.stage, variant));
                                        vg.localMonitoring?.Published(first);
                                    }
                                }
                                consumption = PcmConsumption.Consumed;
                            }
                            else if (first.Effect == OutputEffect.NotStarted) { consumption = PcmConsumption.NotStarted; vg.ReleaseSelection(); }
                            else vg.ReleaseSelection();
                        }
                    }
                    catch (Exception exception)
                    {
                        ReportFailure("Observe FirstPublication", "Audio.Retirement.ObserveFirst", exception);
                        vg.CancelAdmitted();
                        lock (vg.owner.gate) vg.ReleaseSelection();
                    }
                }
                if (!terminalObserved && terminalTask?.IsCompleted == true && (firstObserved || firstTask == null))
                {
                    terminalObserved = true;
                    try
                    {
                        var value = terminalTask.GetAwaiter().GetResult();
                        if (value.OperationId != nativeOperation || value.PlaybackId != vg.Id) throw ExceptionPresentation.Attach(new InvalidOperationException("Completion identity mismatch."), PresentationText.Text("Audio.Retirement.CompletionIdentity", "Completion identity mismatch."));
                        terminal = value;
                        if (value != null && value.Effect != OutputEffect.Refused && value.Cleanup is { CompletionObserved: true, ManagedWorkJoined: true, CountOverflowed: false } && (value.Transmission == PcmTransmissionEnd.Uncertain || value.Cleanup.NativeRetirement != PcmNativeRetirement.Complete) && vg.owner.ConsumptionProbe != null && vg.admittedOperation != null)
                        {
                            try { notTransmitted = vg.owner.ConsumptionProbe(vg.admittedOperation).GetValueOrDefault(); } catch (Exception exception) when (exception is not OutOfMemoryException) { notTransmitted = false; }
                        }
                        lock (vg.owner.gate) vg.Observe(vg.observation with { Terminal = new TransmissionTerminalObserved(vg.observation.NativeAttempt, value.OperationId, value.Reason, value.Functional, notTransmitted ? PcmTransmissionEnd.NotTransmitted : value.Transmission, value.CancellationRequested, notTransmitted ? NotTransmittedDiagnostic + value.Cleanup.FirstCause : value.Cleanup.FirstCause) });
                        if (notTransmitted) vg.owner.PlaybackTrace?.Record(vg.Id, "audio.not-transmitted", ("nativeOperation", value.OperationId), ("reason", value.Reason));
                    }
                    catch (Exception exception) { ReportFailure("Observe Completion", "Audio.Retirement.ObserveCompletion", exception); vg.CancelAdmitted(); }
                }
                ProjectAdmittedTerminalAndFailures();
            }

            internal bool Supersedes(Operation o) => admission.SupersededReservations.Any(h => ReferenceEquals(h, o.admittedOperation));
        }
    }

}
