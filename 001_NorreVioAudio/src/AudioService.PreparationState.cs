/*
 * Holds the PreparationState helpers for an Operation's admitted-output attempt.
 * StartLocalMonitoring starts local monitoring only when the operation is live and its variant
 * configuration is unchanged. ObserveFirst takes two native tasks in a fixed order: the first
 * publication, then the terminal completion. It updates the operation's observation, stage and
 * selection under owner.gate. Every call ends by projecting the attempt into admittedResult and
 * admittedCleanup. ObserveLocked serializes these observations on observationGate, and the flags
 * set before each GetResult keep each task from being observed twice.
 */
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
                lock (operation.owner.gate)
                {
                    // The reference check confirms that the variant's current ConfiguredAsset is
                    // still the one captured at admission, so a reconfigured variant is not
                    // monitored.
                    if (!operation.cancelled && !operation.retiring && !operation.completion.Task.IsCompleted && !reprepare
                        && ReferenceEquals(((IReadOnlyDictionary<(Guid, Guid), ConfiguredAsset>)operation.owner.currentAssets).GetValueOrDefault((operation.request.ProfileId, variant)), operation.admitted[variant])
                        && operation.localMonitoring != null && operation.localMonitoring.CanStart)
                    {
                        // Set before Start so the selection reservation is held until the local
                        // publication reports.
                        operation.localSelectionPending = true;
                        operation.localMonitoring.Start(clip, variant, basis);
                    }
                }
            }

            /// <summary>
            /// A rival shares the same SelectionCycle instance, is a different operation, and holds
            /// an admitted handle.
            /// </summary>
            internal bool IsRival(Operation o) => !ReferenceEquals(o, operation) && ReferenceEquals(o.cycle, operation.cycle) && o.admittedOperation != null;

            internal void ProjectAdmittedTerminalAndFailures()
            {
                lock (operation.owner.gate)
                {
                    // Pending while a first publication task exists but its result has not yet
                    // been observed.
                    operation.firstObservationPending = firstTask != null && !firstObserved;
                    operation.admittedResult = new AdmittedPcmResult(admission, authorization, first, terminal, consumption, failure, operation.admittedCancelFailure, operation.activationResult) { PreviousAttempts = operation.previousAttempts };
                    // A probe result of not transmitted counts as clean only when the first
                    // publication was seen with a known consumption and no failure was recorded.
                    bool notStartedBlocksPreparation = notTransmitted && first != null && consumption != PcmConsumption.Indeterminate && failure == null && operation.admittedCancelFailure == null;
                    // Otherwise, a NotTransmitted terminal observation is replaced by the native
                    // terminal's own transmission certainty and cleanup cause.
                    if (notTransmitted && !notStartedBlocksPreparation && terminal != null && operation.observation.Terminal is { Certainty: PcmTransmissionEnd.NotTransmitted } current) operation.Observe(operation.observation with { Terminal = current with { Certainty = terminal.Transmission, Diagnostic = terminal.Cleanup.FirstCause } });
                    bool cancelTerminalBlocksPreparation = operation.listenerAbsentEnd && terminal == null && first != null && consumption != PcmConsumption.Indeterminate && failure == null && operation.admittedCancelFailure == null;
                    // A listener-absent end with no terminal that does not qualify as clean is
                    // downgraded to Uncertain, with the collected failures as the diagnostic.
                    if (operation.listenerAbsentEnd && terminal == null && !cancelTerminalBlocksPreparation && operation.observation.Terminal is { Certainty: PcmTransmissionEnd.NotTransmitted } cancelCurrent) operation.Observe(operation.observation with { Terminal = cancelCurrent with { Certainty = PcmTransmissionEnd.Uncertain, Diagnostic = Combine(failure, operation.admittedCancelFailure) } });
                    // Cleanup is null for a refusal, for either clean case above, or for a fully
                    // resolved terminal: completion observed, work joined, native retirement
                    // complete, no unresolved or overflowed counts. Anything else records an
                    // unresolved cleanup failure that combines every known cause.
                    operation.admittedCleanup = refused || notStartedBlocksPreparation || cancelTerminalBlocksPreparation || (first != null && consumption != PcmConsumption.Indeterminate && terminal != null && terminal.Effect != OutputEffect.Refused && terminal.Transmission != PcmTransmissionEnd.Uncertain && terminal.Cleanup.CompletionObserved && terminal.Cleanup.ManagedWorkJoined && terminal.Cleanup.NativeRetirement == PcmNativeRetirement.Complete && terminal.Cleanup.UnresolvedCount == 0 && !terminal.Cleanup.CountOverflowed) ? null : PlaybackResultPresentation.Output(new OutputCleanupFailure(null, "Admitted output observation or retirement is unresolved.", Combine(Combine(failure, operation.admittedCancelFailure), terminal?.Cleanup.FirstCause), terminal?.Cleanup.CompletionObserved == true, terminal?.Cleanup.ManagedWorkJoined == true, terminal?.Cleanup.NativeRetirement == PcmNativeRetirement.Complete), PresentationText.Text("Audio.Retirement.Unresolved", "Admitted output observation or retirement is unresolved."), PlaybackResultPresentation.Join(PlaybackResultPresentation.Join(failurePresentation, PlaybackResultPresentation.Raw(operation.admittedCancelFailure)), PlaybackResultPresentation.Raw(terminal?.Cleanup.FirstCause)));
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
                // True when the terminal task has finished but the first publication it must
                // follow has not yet been observed.
                return !terminalObserved && terminalTask?.IsCompleted == true && !firstObserved && firstTask != null;
            }

            internal void ObserveFirst()
            {
                if (!firstObserved && firstTask?.IsCompleted == true)
                {
                    // The flag is set before GetResult, so a faulted task goes through the catch
                    // once and is never read again.
                    firstObserved = true;
                    try
                    {
                        var value = firstTask.GetAwaiter().GetResult();
                        if (value.OperationId != nativeOperation) throw ExceptionPresentation.Attach(new InvalidOperationException("FirstPublication identity mismatch."), PresentationText.Text("Audio.Retirement.FirstIdentity", "FirstPublication identity mismatch."));
                        first = value;
                        lock (operation.owner.gate)
                        {
                            // The boolean records whether the publication arrived while the
                            // operation was authorized and still live.
                            operation.Observe(operation.observation with { FirstPublication = new FirstPublicationObserved(operation.observation.NativeAttempt, value.OperationId, value.Effect, value.Qpc, value.QpcFrequency, operation.nativeAuthorized && !operation.cancelled && !operation.transmissionClosed && !operation.retiring && !operation.completion.Task.IsCompleted && terminalTask?.IsCompleted != true, value.Cause) });
                            if (first.Effect == OutputEffect.Publishable)
                            {
                                // Only the first publishable result consumes the selection and
                                // marks output as started; Playing is published only if the
                                // operation is still live.
                                if (!operation.outputStarted)
                                {
                                    operation.ConsumeSelection(variant, VariantPublicationBranch.Selected);
                                    operation.outputStarted = true;
                                    if (!operation.cancelled && !operation.transmissionClosed && !operation.retiring && !operation.completion.Task.IsCompleted)
                                    {
                                        operation.stage = PlaybackStage.Playing;
                                        operation.owner.Publish(new PlaybackEvent(operation.Id, operation.stage, variant));
                                        operation.localMonitoring?.Published(first);
                                    }
                                }
                                // Consumption is Consumed even when the operation is no longer
                                // live and Playing was not published.
                                consumption = PcmConsumption.Consumed;
                            }
                            else if (first.Effect == OutputEffect.NotStarted) { consumption = PcmConsumption.NotStarted; operation.ReleaseSelection(); }
                            else operation.ReleaseSelection();
                        }
                    }
                    catch (Exception exception)
                    {
                        // A failed or mismatched observation cancels the admitted handle and
                        // releases the selection.
                        ReportFailure("Observe FirstPublication", "Audio.Retirement.ObserveFirst", exception);
                        operation.CancelAdmitted();
                        lock (operation.owner.gate) operation.ReleaseSelection();
                    }
                }
                // The terminal result is read only after the first publication has been observed,
                // or when there is no first publication task.
                if (!terminalObserved && terminalTask?.IsCompleted == true && (firstObserved || firstTask == null))
                {
                    terminalObserved = true;
                    try
                    {
                        var value = terminalTask.GetAwaiter().GetResult();
                        if (value.OperationId != nativeOperation || value.PlaybackId != operation.Id) throw ExceptionPresentation.Attach(new InvalidOperationException("Completion identity mismatch."), PresentationText.Text("Audio.Retirement.CompletionIdentity", "Completion identity mismatch."));
                        terminal = value;
                        // The probe runs only when cleanup completed and joined without overflow
                        // but transmission is Uncertain or native retirement is incomplete. A null
                        // result or a probe exception other than out-of-memory leaves
                        // notTransmitted false.
                        if (value != null && value.Effect != OutputEffect.Refused && value.Cleanup is { CompletionObserved: true, ManagedWorkJoined: true, CountOverflowed: false } && (value.Transmission == PcmTransmissionEnd.Uncertain || value.Cleanup.NativeRetirement != PcmNativeRetirement.Complete) && operation.owner.ConsumptionProbe != null && operation.admittedOperation != null)
                        {
                            try { notTransmitted = operation.owner.ConsumptionProbe(operation.admittedOperation).GetValueOrDefault(); } catch (Exception exception) when (exception is not OutOfMemoryException) { notTransmitted = false; }
                        }
                        // When the probe reports the PCM was not transmitted, the terminal
                        // certainty is overridden and the diagnostic is prefixed.
                        lock (operation.owner.gate) operation.Observe(operation.observation with { Terminal = new TransmissionTerminalObserved(operation.observation.NativeAttempt, value.OperationId, value.Reason, value.Functional, notTransmitted ? PcmTransmissionEnd.NotTransmitted : value.Transmission, value.CancellationRequested, notTransmitted ? NotTransmittedDiagnostic + value.Cleanup.FirstCause : value.Cleanup.FirstCause) });
                        if (notTransmitted) operation.owner.PlaybackTrace?.Record(operation.Id, "audio.not-transmitted", ("nativeOperation", value.OperationId), ("reason", value.Reason));
                    }
                    catch (Exception exception) { ReportFailure("Observe Completion", "Audio.Retirement.ObserveCompletion", exception); operation.CancelAdmitted(); }
                }
                // The projection runs on every call, even when nothing new was observed.
                ProjectAdmittedTerminalAndFailures();
            }

            /// <summary>
            /// True when this admission listed the other operation's handle among its superseded
            /// reservations.
            /// </summary>
            internal bool Supersedes(Operation o) => admission.SupersededReservations.Any(h => ReferenceEquals(h, o.admittedOperation));
        }
    }

}
