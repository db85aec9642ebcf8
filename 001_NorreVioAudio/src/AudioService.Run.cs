/*
 * Runs one playback operation from variant selection to its settled result. RunAsync loops: under
 * owner.gate it takes the variant the cycle reserves for this operation, then prepares PCM through
 * the decoder, trim and processor. The PCM goes to one of three outputs: an admitted output, which
 * may ask for a retry with another variant; a dispatched output that paces itself; or
 * consumer-paced transmission with optional local monitoring. Exceptions become a stage, and
 * FinishAdmittedAsync settles the result when an admitted output exists, otherwise FinishAsync
 * does. Stage, selection and output flags change under owner.gate, while awaited work runs outside
 * it.
 */
using System.Collections.Immutable;
using NorreVio.Core;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Audio;

public sealed partial class AudioService
{
    // Caller may hold gate. True when the probe confirms the admitted operation's listener is absent.
    private bool ListenerUnheardAt(Operation operation)
    {
        var probe = ListenerAbsenceProbe;
        var admitted = operation.LiveAdmittedHandle;
        // A missing probe counts as heard, and so does a missing live handle, which
        // LiveAdmittedHandle gives once completion has resolved.
        if (probe is null || admitted is null) return false;
        // Only a result whose Late flag is true counts as absent. A null result or an exception
        // other than out-of-memory gives false. LiveAdmittedHandle takes owner.gate itself, which
        // a caller already holding it can do because C# lock is reentrant.
        try { return probe(admitted, false) is { Late: true }; }
        catch (Exception exception) when (exception is not OutOfMemoryException) { return false; }
    }

    private sealed partial class Operation
    {
        private Guid? selected;

        private bool SelectionReservedLocked()
        {
            // True only while the operation is neither cancelled nor retiring and the cycle still
            // reserves for this Id the variant RunAsync selected. ConsumeAsync hands this to
            // push-to-talk activation as its reservation check.
            lock (owner.gate)
                return !cancelled && !retiring && selected is { } variant && cycle.Reserved(Id) == variant;
        }

        private void RecordConsumption(string detail)
            => owner.PlaybackTrace?.Record(Id, "audio.consumption", ("detail", detail));

        /// <summary>
        /// Completes once both the cancellation callbacks and the selected activation have been
        /// observed.
        /// </summary>
        private Task ObserveTransmissionAsync() => Task.WhenAll(RetireCancelCallbacks(), ObserveSelectedActivation());

        /// <summary>
        /// Without local monitoring there is nothing to wait for.
        /// </summary>
        private Task ObserveMonitoringAsync() => localMonitoring?.Retirement ?? Task.CompletedTask;

        /// <summary>
        /// One logical playback: prepares the reserved Variant (decode, trim, Pitch/Speed and gain), hands the
        /// PCM to the configured output and settles the result. An admitted output may ask for the next
        /// replacement Variant, which is prepared in turn.
        /// </summary>
        private async Task RunAsync()
        {
            // Variants tried so far. Eligible excludes them when a retry asks for the next
            // replacement.
            var attempted = new HashSet<Guid>();
            PlaybackStage outcome = PlaybackStage.Failed;
            string? detail = null;
            try
            {
                while (true)
                {
                    VariantDocument variant;
                    lock (owner.gate)
                    {
                        cancellation.Token.ThrowIfCancellationRequested();
                        // The reservation is re-read on every pass, so a retry prepares whatever
                        // variant the cycle now reserves. A cancelled token or a missing
                        // reservation leaves the loop through the catch blocks below.
                        selected = cycle.Reserved(Id) ?? throw new InvalidOperationException(
                            "The playback no longer owns a selected Variant.");
                        // First throws if the slot no longer holds the reserved variant, and the
                        // general catch then gives Failed unless the operation was cancelled.
                        variant = request.Slot.Variants.First(v => v.Id == selected);
                        attempted.Add(variant.Id);
                    }
                    var pcm = await PrepareAsync(variant).ConfigureAwait(false);
                    if (owner.admittedOutput is not null)
                    {
                        var clip = new PcmClip(Id, pcm.SampleRate, pcm.Channels, pcm.Samples);
                        var (stage, error, retry) = await RunAsync(variant, clip, [.. Eligible(attempted)]).ConfigureAwait(false);
                        // A retry starts the next pass without settling an outcome.
                        if (retry) continue;
                        (outcome, detail) = (stage, error);
                    }
                    else if (owner.output is not null) (outcome, detail) = await DispatchAsync(variant, pcm).ConfigureAwait(false);
                    else (outcome, detail) = await ConsumeAsync(variant, pcm).ConfigureAwait(false);
                    break;
                }
            }
            catch (OperationCanceledException) when (cancelled) { (outcome, detail) = (PlaybackStage.Cancelled, "Playback cancelled."); }
            catch (AssetException failure) { (outcome, detail) = (PlaybackStage.AssetInvalid, failure.Message); }
            catch (Exception failure) { (outcome, detail) = (cancelled ? PlaybackStage.Cancelled : PlaybackStage.Failed, failure.Message); }
            // A cancellation exception counts as Cancelled only when this operation was cancelled.
            // Otherwise it reaches the general catch and gives Failed. The same admitted-output
            // check as in the loop picks the finishing path.
            if (owner.admittedOutput is not null) await FinishAdmittedAsync(outcome, detail, selected).ConfigureAwait(false);
            else await FinishAsync(outcome, detail).ConfigureAwait(false);
        }

        private async Task<PreparedPcm> PrepareAsync(VariantDocument variant)
        {
            var token = cancellation.Token;
            AssetHealth? known;
            // Health is read under the gate, and decoding runs outside it.
            lock (owner.gate) known = owner.CurrentHealth(request.ProfileId, variant.Id, variant.Asset);
            PreparedPcm decoded;
            try { decoded = await owner.decoder.DecodeAsync(variant.Asset, token).ConfigureAwait(false); }
            catch (AssetException failure)
            {
                // A decode failure is recorded as evidence with no decoded PCM before rethrowing,
                // and RunAsync then reports AssetInvalid.
                if (known is not null) owner.RefreshEvidence(known, null!, failure);
                throw;
            }
            // Evidence from a successful decode is recorded only when the known health has no
            // source hash yet.
            if (known is { SourceSha256: null }) owner.RefreshEvidence(known, decoded, null);
            token.ThrowIfCancellationRequested();
            var source = ApplyTrim(decoded, variant.Settings.Trim);
            // Previews skip both the selection check and the capacity check.
            if (!request.Preview && SelectionError(source.Frames) is { } selectionError)
                throw new InvalidOperationException(selectionError);
            var processed = await owner.processor.ProcessAsync(
                new(source, request.MasterGain, variant.Settings.Resolve(request.Slot.Defaults, request.Processing))
                {
                    ProfileId = request.ProfileId,
                    ProfileRevision = request.ProfileRevision,
                    VariantId = variant.Id,
                    Asset = variant.Asset
                }, token).ConfigureAwait(false);
            // Cancellation is checked after each awaited step, so no further work starts on a
            // cancelled token.
            token.ThrowIfCancellationRequested();
            if (!processed.Success)
                throw new InvalidOperationException($"Audio processing failed ({processed.Failure}): {processed.Detail}");
            var pcm = processed.Pcm!;
            if (!request.Preview && CapacityError(pcm.Frames, request.Processing) is { } capacityError)
                throw new InvalidOperationException(capacityError);
            localMonitoring?.Prepared(processed.ElapsedMilliseconds);
            lock (owner.gate)
            {
                // The stage check stops Prepared from being published twice in a row, and a
                // cancelled operation publishes nothing here.
                if (!cancelled && stage != PlaybackStage.Prepared)
                {
                    stage = PlaybackStage.Prepared;
                    owner.Publish(new PlaybackEvent(Id, stage, variant.Id));
                }
            }
            return pcm;
        }

        // Consumer-paced output: the gameplay (or Preview) consumer and, with Monitoring, the local monitor.
        private async Task<(PlaybackStage, string?)> ConsumeAsync(VariantDocument variant, PreparedPcm pcm)
        {
            // Push-to-talk activation applies only to non-preview requests whose voice mode is not
            // Continuous. Activation receives SelectionReservedLocked so it can check that the
            // reservation still holds.
            if (activation is not null && !request.Preview && request.Voice != VoiceInputMode.Continuous)
            {
                var started = await activation.ActivateAsync(request, SelectionReservedLocked, cancellation.Token).ConfigureAwait(false);
                lock (owner.gate) activationResult = started;
                // A failed activation without its own error text gets a fallback detail.
                if (!started.Success) return (PlaybackStage.Failed, started.Error ?? "Start permission retired.");
            }
            lock (owner.gate)
            {
                cancellation.Token.ThrowIfCancellationRequested();
                // The playback consumes the selection through its callback and publishes events
                // through the owner.
                playback = new ControlledPlayback(owner.gate, Id, variant.Id, pcm,
                    () => ConsumeSelection(variant.Id, VariantPublicationBranch.Selected), owner.Publish);
                // The monitor gets a gain-scaled copy of the samples and no-op callbacks, so only
                // the main playback consumes the selection or publishes.
                if (!request.Preview && request.MonitoringEnabled && owner.monitoring is not null)
                    monitor = new ControlledPlayback(owner.gate, Id, variant.Id,
                        pcm with { Samples = [.. pcm.Samples.Select(ApplyMonitoringGain)] }, () => { }, _ => { });
            }
            // Transmission and monitoring run together and both errors are kept. Cancel wins over
            // any error, so a cancelled run is Cancelled even if output failed.
            var errors = await Task.WhenAll(TransmitAsync(), MonitorAsync()).ConfigureAwait(false);
            var error = Combine(errors[0], errors[1]);
            return (cancelled ? PlaybackStage.Cancelled : error is null ? PlaybackStage.Completed : PlaybackStage.Failed, error);
        }

        // A dispatched output owns the pacing; the operation observes its completion.
        private async Task<(PlaybackStage, string?)> DispatchAsync(VariantDocument variant, PreparedPcm pcm)
        {
            var clip = new PcmClip(Id, pcm.SampleRate, pcm.Channels, pcm.Samples);
            // An unsupported clip returns EndpointUnavailable before anything is dispatched, and
            // FinishAsync releases the selection afterwards.
            var capability = owner.output.Check(clip);
            if (!capability.Supported) return (PlaybackStage.EndpointUnavailable, capability.Reason);
            lock (owner.gate)
            {
                cancellation.Token.ThrowIfCancellationRequested();
                outputDispatching = true;
            }
            // A dispatch exception other than cancellation releases the selection at once and
            // returns Failed. A cancellation exception propagates to RunAsync.
            try { outputOperation = await owner.output.DispatchAsync(clip, cancellation.Token).ConfigureAwait(false); }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                lock (owner.gate) { outputCallFailure = exception.Message; outputDispatching = false; ReleaseSelection(); }
                return (PlaybackStage.Failed, "Output: " + exception.Message);
            }
            lock (owner.gate)
            {
                outputStarted = true;
                // The selection is consumed only after the output has accepted the clip.
                ConsumeSelection(variant.Id, VariantPublicationBranch.Selected);
                outputCompletion = outputOperation.Completion;
                if (!cancelled)
                {
                    stage = PlaybackStage.Playing;
                    owner.Publish(new PlaybackEvent(Id, stage, variant.Id));
                }
            }
            // While the completion is awaited, cancelling the token forwards to the output
            // operation. The registration is removed once the completion ends.
            using (cancellation.Token.Register(() => outputOperation.Cancel()))
                outputResult = await outputCompletion.ConfigureAwait(false);
            lock (owner.gate) outputDispatching = false;
            // Cancelled wins over the output's own success or failure.
            return (cancelled ? PlaybackStage.Cancelled : outputResult.Success ? PlaybackStage.Completed : PlaybackStage.Failed,
                outputResult.Failure);
        }

        private async Task FinishAsync(PlaybackStage outcome, string? detail)
        {
            // The token is cancelled even after a natural end so that cancellation callbacks run,
            // and the result is settled only after they have been awaited.
            lock (owner.gate) if (!cancellation.IsCancellationRequested) cancelCallbacks = cancellation.CancelAsync();
            await RetireCancelCallbacks().ConfigureAwait(false);
            lock (owner.gate)
            {
                retiring = true;
                ReleaseSelection();
                var error = Combine(pttRetirementError, cancellationError);
                // A run that completed but left a push-to-talk or cancellation error becomes
                // TechnicalFailed. Frames come from transmission, then from the dispatched output,
                // then 0. For example, a null detail and an error "X" combine to just "X".
                var result = new PlaybackResult(Id, error is not null && outcome == PlaybackStage.Completed ? PlaybackStage.TechnicalFailed : outcome,
                    selected, transmitted?.Started ?? outputStarted, transmitted?.Frames ?? outputResult?.FramesSubmitted ?? 0,
                    Combine(detail, error), error, outputResult, null, pttRetirementError);
                result = PlaybackResultPresentation.Attach(result, cancellationPresentation, pttRetirementPresentation);
                stage = result.Stage;
                ObserveRetirement(result);
                owner.Publish(new PlaybackEvent(Id, stage, selected, Detail: result.Detail));
                // Unlike FinishAdmittedAsync, this path removes the operation from the list
                // unconditionally. Completion and retirement resolve together, and the token is
                // disposed last.
                owner.operations.Remove(this);
                completion.TrySetResult(result);
                retirement.TrySetResult(result);
                cancellation.Dispose();
            }
        }
    }
}
