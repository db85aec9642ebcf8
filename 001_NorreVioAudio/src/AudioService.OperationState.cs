/*
 * Holds the Preview pipeline and the core state of a playback Operation.
 * PreviewOperation.WaitAsync waits for a predecessor, then decodes, trims, processes, renders and
 * waits for one Preview, and maps the result to a single terminal PreviewStage. ConfiguredAsset
 * carries mutable per-variant validation state that other code compares by reference. Rejected is
 * an operation that is already finished. Operation holds a playback's fields behind owner.gate:
 * its constructor joins a group's shared output semaphore and reserves a selection when local
 * monitoring applies, its selection helpers reserve, consume or release the SelectionCycle
 * position, and cancellation moves into a Cancelling stage. The semaphore, and the sequence used
 * to find predecessors, order operations that share a profile and group.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using NorreVio.Core;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Audio;

public sealed partial class AudioService : IAudioPreview, IAudioSampleListening, IAudioService,
    IAudioSourceImporter, IManagedAudioCompressor, IAudioWaveform
{
    private sealed partial class PreviewOperation : IPreviewOperation
    {
        /// <summary>
        /// Waiting for predecessor first queues this Preview behind earlier work. An exception from
        /// predecessor is handled by the same catch clauses as this method's own failures.
        /// </summary>
        public async Task<PreviewResult> WaitAsync(Task predecessor)
        {
            LocalRenderResult? rendered = null;
            PreviewPreparation? preparation = null;
            string? terminalError = null;
            // Failed is the default, so any path that does not set a stage ends as a failure.
            PreviewStage terminal = PreviewStage.Failed;
            try
            {
                await predecessor.ConfigureAwait(false);
                CancellationToken token = cancellation.Token;
                token.ThrowIfCancellationRequested();
                // A missing renderer becomes an exception and ends as "Preview failed: ...".
                if (owner.PreviewRenderer is null)
                    throw new InvalidOperationException("Local Preview output is not configured.");
                PreparedPcm prepared = await owner.decoder.DecodeAsync(Request.Variant.Asset,
                    token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                // UseOriginal skips both the trim and the selection check below.
                PreparedPcm source = AudioService.ApplyTrim(prepared,
                    Request.UseOriginal ? null : Request.Variant.Settings.Trim);
                // The selection error is only recorded in the preparation; it does not stop the
                // Preview.
                string? selectionError = Request.UseOriginal ? null :
                    SelectionError(source.Frames);
                PcmProcessingResult processed = await owner.processor.ProcessAsync(
                    new(source, Request.MasterGain, Request.Processing)
                    {
                        ProfileId = Request.ProfileId,
                        ProfileRevision = Request.ProfileRevision,
                        VariantId = Request.Variant.Id,
                        Asset = Request.Variant.Asset
                    }, token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                // Turning a processing failure into an exception sends it to the general catch, so
                // the Preview ends Failed with the failure code and detail.
                if (!processed.Success)
                    throw new InvalidOperationException(
                        $"Audio processing failed ({processed.Failure}): {processed.Detail}");
                PreparedPcm pcm = processed.Pcm!;
                // The gameplay warning is informational only. For example, 600000 frames at 48000
                // Hz give a text of "12.5 seconds (600000 frames)", and the Preview still plays.
                preparation = new(prepared.OriginalDuration, pcm.Frames, pcm.SampleRate,
                    processed.Path!.Value.ToString(), processed.ElapsedMilliseconds,
                    processed.Reused, selectionError,
                    pcm.Frames > MaximumGameplayFrames
                        ? "Variant '" + Request.Variant.Label + "' at Speed " +
                          Request.Processing.Speed.ToString("G9") + "× produces " +
                          ((double)pcm.Frames / pcm.SampleRate).ToString("G9") +
                          " seconds (" + pcm.Frames + " frames); gameplay permits at most 10 seconds" +
                          " (480000 frames). Full local Preview is permitted."
                        : null);
                Publish(new PreviewState(Request, PreviewStage.Rendering, preparation, null, null));
                lock (sync)
                {
                    // The token is checked again inside the lock that assigns render, so no render
                    // starts if cancellation was already requested by this point.
                    token.ThrowIfCancellationRequested();
                    render = owner.PreviewRenderer.Start(
                        Request.Id.ToString(),
                        new(Request.Variant.Asset.Path, pcm.SampleRate, pcm.Channels,
                            ImmutableCollectionsMarshal.AsArray(pcm.Samples)), Request.Output);
                }
                LocalRenderStart start = await render.Started.ConfigureAwait(false);
                // When the render fails to start, Playing is not published, but Completion is
                // still awaited so the render is fully retired.
                if (start.Started)
                    Publish(new PreviewState(Request, PreviewStage.Playing, preparation, null,
                        start.Endpoint));
                LocalRenderResult local = await render.Completion.ConfigureAwait(false);
                rendered = local;
                terminal = local.Completed ? PreviewStage.Completed
                    : local.Cancelled ? PreviewStage.Cancelled : PreviewStage.Failed;
                // A completion error takes priority; the start error is used only when the render
                // never started.
                terminalError = local.Error ?? (start.Started ? null : start.Error);
                // Clears locals kept alive by the async state machine, including the decoded PCM
                // in prepared, once they are no longer needed.
                token = default;
                prepared = null!;
                selectionError = null;
                start = null!;
            }
            catch (OperationCanceledException)
                when (cancellation.IsCancellationRequested)
            {
                terminal = PreviewStage.Cancelled;
            }
            catch (AssetException reason)
            {
                terminalError = $"Source cannot be previewed ({reason.Reason}): {reason}";
            }
            catch (OutOfMemoryException)
            {
                terminalError = "Preview could not allocate the complete decoded or processed " +
                    "audio. Use a smaller source or a less demanding Speed.";
            }
            catch (Exception reason)
            {
                terminalError = $"Preview failed: {reason}";
            }
            finally
            {
                // If a render was started but no result was collected, it is cancelled and awaited
                // so no output is left running. Only a failure while waiting changes
                // terminalError.
                if (render is not null && rendered is null)
                {
                    render.Cancel();
                    try
                    {
                        rendered = await render.Completion.ConfigureAwait(false);
                    }
                    catch (Exception reason)
                    {
                        terminalError = $"Local output retirement failed: {reason}";
                    }
                }
            }
            lock (sync)
            {
                // A render error wins over any other outcome. Otherwise a stage stored in
                // cancelled overrides the terminal stage computed above.
                if (rendered?.Error is not null)
                {
                    terminal = PreviewStage.Failed;
                    terminalError = rendered.Error;
                }
                else if (cancelled is { } finalCancellation)
                    terminal = finalCancellation;
                state = new(Request, terminal, preparation, terminalError, rendered?.Endpoint);
                // The token source is disposed only here, after its last use.
                cancellation.Dispose();
            }
            // The change callback runs outside sync.
            changed(state);
            return new(state, rendered);
        }
    }

    /// <summary>
    /// Each instance gets a new Id. Operations compare instances by reference against
    /// owner.currentAssets to notice that a variant was reconfigured after admission.
    /// </summary>
    private sealed class ConfiguredAsset(AssetReference asset)
    {
        public Guid Id { get; } = Guid.NewGuid();

        public AssetReference Asset { get; } = asset;

        public bool Failed;

        public bool AutomaticRecoveryFailed;

        /// <summary>
        /// Revision counter for health evidence. RefreshEvidence advances it under owner.gate, and
        /// stale evidence whose revision no longer matches is dropped.
        /// </summary>
        public long ValidationSequence;
    }

    /// <summary>
    /// An operation that is finished from the start, used for a request that never got a playback.
    /// Cancel does nothing because nothing is running.
    /// </summary>
    private sealed class Rejected : IAudioOperation
    {
        public Guid Id { get; }

        public PlaybackStage Stage { get; }

        public Task<PlaybackResult> Completion { get; }

        public PlaybackObservationSnapshot Observation { get; }

        public Rejected(Guid id, PlaybackStage stage, string detail)
        {
            Id = id;
            Stage = stage;
            Completion = Task.FromResult(new PlaybackResult(id, stage, null, false, 0, detail));
            // Failed maps to FailedToCreate and any other stage maps to CancelledBeforeCreation.
            Observation = new(id, 1, stage == PlaybackStage.Failed
                ? PlaybackCreationDisposition.FailedToCreate
                : PlaybackCreationDisposition.CancelledBeforeCreation, 0,
                null, null, null, false, new LogicalRetired(stage, false, detail, null), null,
                PlaybackObservationSource.AdmittedOutput);
        }

        public void Cancel()
        {
        }
    }

    private sealed partial class Operation : IAudioOperation
    {
        private readonly AudioService owner;
        private readonly PlaybackRequest request;
        private readonly SelectionCycle cycle;
        /// <summary>
        /// Variant-to-asset map captured at admission; StartLocalMonitoring compares it with
        /// owner.currentAssets by reference.
        /// </summary>
        private readonly Dictionary<Guid, ConfiguredAsset> admitted;
        private readonly IPlaybackActivation activation;
        /// <summary>
        /// Shared with an existing operation in the same group (see the constructor), so same-group
        /// operations take turns on one slot.
        /// </summary>
        private readonly SemaphoreSlim outputTurn;
        /// <summary>
        /// Ordering value from the owner's counter; Predecessors treats lower values as earlier
        /// operations.
        /// </summary>
        private readonly long sequence;
        private readonly CancellationTokenSource cancellation = new();
        private readonly TaskCompletionSource<PlaybackResult> completion = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource<PlaybackResult> retirement = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource cancelledSignal = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        private ControlledPlayback? playback;
        private ControlledPlayback? monitor;
        private readonly MonitoringOperation localMonitoring;
        private VariantConsumption? selectionConsumption;
        /// <summary>
        /// While true, ReleaseSelection keeps the reservation so a local publication can still
        /// consume it.
        /// </summary>
        private bool localSelectionPending;
        private IPcmOutputOperation? outputOperation;
        private Task<PcmOutputResult>? outputCompletion;
        private PcmOutputResult? outputResult;
        private string? outputCallFailure;
        private Task cancelCallbacks = Task.CompletedTask;
        private Task admittedObservation = Task.CompletedTask;
        private bool outputDispatching, outputStarted;
        private IAdmittedPcmOperation? admittedOperation;
        private AdmittedPcmResult? admittedResult;
        private OutputCleanupFailure? admittedCleanup;
        private string? admittedCancelFailure;
        private bool admittedPending, admittedCancelAttempted, listenerAbsentEnd;
        private Task<StartActivation>? activationWork;
        private StartActivation? activationResult;
        private Task<string?>? pttRetirement;
        private Task<string?> preservationRelease = Task.FromResult<string?>(null);
        private AdmittedPcmLimits? admittedLimits;
        private long? admittedRetirementStarted;
        /// <summary>
        /// Mirrors PreparationState: an admitted first publication exists but has not been observed
        /// yet. BlocksSelection reads it.
        /// </summary>
        private bool firstObservationPending;
        private bool transmissionClosed, authorizationHandedOff, nativeAuthorized;
        private IPlaybackPreservation? preservation;
        private Action? observeOutput;
        private (bool Started, long Frames, bool Delivered, string? Error)? transmitted;
        private (bool Started, long Frames, bool Delivered, string? Error)? monitored;
        private string? pttRetirementError;
        private string? cancellationError;
        private ImmutableArray<AdmittedPcmResult> previousAttempts = [];
        private PresentationText? pttRetirementPresentation;
        private PresentationText? cancellationPresentation;
        private bool cancelled, retiring, committed;
        private PlaybackStage stage;
        private PlaybackObservationSnapshot observation;

        public IGameplayMonitoringOperation? Monitoring => localMonitoring;
        public VariantConsumption? SelectionConsumption
        {
            get
            {
                lock (owner.gate) return selectionConsumption;
            }
        }

        // Caller must hold owner.gate. Consumption is idempotent and
        // deliberately remains after cancellation, decode/render failure, and
        // sink retirement because the cycle position was already published.
        private void ConsumeSelection(Guid variant, VariantPublicationBranch branch)
        {
            // Only the first branch to report a publication consumes, and only for the variant
            // this operation still has reserved. A call for a different variant does nothing.
            if (selectionConsumption is null &&
                cycle.Reserved(Id) == variant)
            {
                cycle.Consume(Id, variant);
                selectionConsumption = new(Id, variant, branch);
            }
        }

        // Failed preparation may have only reserved the selection. The action
        // remains current, so the reservation is withdrawn. A valid-but-silent
        // or channel-incompatible render is different: it preliminarily
        // published the selected variant; it is consumed as compatibility
        // fallback without treating that guarantee as Published.
        private void ReleaseSelection()
        {
            // Held back while local monitoring may still publish.
            if (!localSelectionPending) cycle.Release(Id, true);
        }
        internal void LocalPublication(Guid variant,
            LocalRenderPublication publication)
        {
            lock (owner.gate)
            {
                // Consumes only a publication that reached the device with frames. For example,
                // Published true with 0 DeviceFrames does not consume.
                if (publication.Published && publication.SourceFrames > 0 &&
                    publication.DeviceFrames > 0)
                    ConsumeSelection(variant, VariantPublicationBranch.Local);
                localSelectionPending = false;
                // The reservation is released only when neither an admitted output nor a first
                // observation is still pending.
                if (!admittedPending && !firstObservationPending) ReleaseSelection();
            }
        }

        public Guid Id => request.OperationId;

        /// <summary>
        /// Previews and non-push-to-talk requests never capture a binding.
        /// </summary>
        public Binding? CapturedPttBinding => request.Preview ||
            request.Voice != VoiceInputMode.PushToTalk ? null : request.PttBinding;

        public PlaybackStage Stage
        {
            get
            {
                lock (owner.gate)
                {
                    // With an admitted output, the stored stage is used directly, except while a
                    // cancel is still unfinished.
                    if (owner.admittedOutput is not null)
                    {
                        return cancelled && !completion.Task.IsCompleted
                            ? PlaybackStage.Cancelling : stage;
                    }
                    // Otherwise the stage reads as Playing from the moment either output path
                    // starts until completion.
                    return ((playback?.Started ?? false) || outputStarted)
                        && !completion.Task.IsCompleted
                        ? PlaybackStage.Playing : stage;
                }
            }
        }

        public Task<PlaybackResult> Completion => completion.Task;

        public Task<PlaybackResult> Retirement => retirement.Task;

        public Operation(AudioService owner, PlaybackRequest request, SelectionCycle cycle,
            Dictionary<Guid, ConfiguredAsset> admitted, IPlaybackActivation activation)
        {
            this.owner = owner;
            this.request = request;
            this.cycle = cycle;
            this.admitted = admitted;
            this.activation = activation;
            // Advances the owner's counter, so each Operation gets the next value.
            sequence = ++owner.operationSequence;
            // The observation source prefers the admitted output, then PCM output, then controlled
            // playback, matching whichever output the owner has.
            observation = new(request.OperationId, 0,
                PlaybackCreationDisposition.Pending, 0, null, null, null, false, null, null,
                owner.admittedOutput is not null ? PlaybackObservationSource.AdmittedOutput
                    : owner.output is not null ? PlaybackObservationSource.PcmOutput
                    : PlaybackObservationSource.Controlled);
            // The first existing operation in the same group supplies its semaphore; with none, a
            // new one-slot semaphore is created.
            outputTurn = owner.operations.FirstOrDefault(o => o.InGroup(request))
                ?.outputTurn ?? new(1, 1);
            if (owner.admittedOutput is not null && !request.Preview &&
                request.MonitoringEnabled)
            {
                // The full Variant is the local-output action. Publication
                // alone does not consume it: silence, earlier cancellation,
                // output failure and managed-sink failure can occur later but
                // must preserve the original current Variant on retry. Reserve
                // that action now so an immediate sample makes it noncurrent
                // without stealing the same sound from the Transmission. Only a
                // valid/compatible post-construction publication consumes it.
                localSelectionPending = true;
                owner.localOutputs.Add(Id,
                    localMonitoring = new MonitoringOperation(owner, request, this));
            }
        }

        // A Preview is a short temporary overlay. It must not inherit, queue
        // behind, or remove an active Cue/Variant Sound.
        private Operation[] Predecessors() => !request.Preview && request.Policy is PlaybackPolicy.Replace or
            PlaybackPolicy.RestartIfDifferentOtherwiseIgnore or PlaybackPolicy.InterruptGroup or PlaybackPolicy.InterruptBoth
            ? owner.operations.Where(o => o.sequence < sequence && o.InGroup(request)).ToArray()
            : [];

        private static ImmutableArray<IAdmittedPcmOperation> Handles(
            IEnumerable<Operation> predecessors) => predecessors.Where(o => o.admittedOperation is not null)
            .Select(o => o.admittedOperation!).Distinct().ToImmutableArray();

        // Finalization is idempotent, but a subsequent Prepare must not retain
        // an empty Completed preservation just because the adapter chooses to
        // expose finalizing/absent as an immediate completion.
        private void ReleasePreservation()
        {
            // With nothing held, nothing is released and preservationRelease keeps its previous
            // task.
            if (preservation is null) return;
            try
            {
                preservationRelease = preservation.ReleaseAsync();
            }
            catch (Exception reason)
            {
                // A synchronous failure is turned into a completed task carrying the message, so
                // whoever awaits preservationRelease sees the error instead of an exception here.
                preservationRelease = StringTaskPresentation.Attach(
                    Task.FromResult<string?>("PTT preservation release: " + reason),
                    new StringTaskPresentation.Source
                    {
                        Value = PresentationText.Text("Audio.Retirement.Preservation",
                            "PTT preservation release: " + reason,
                            ExceptionPresentation.ForTechnical(reason))
                    });
            }
            // Cleared even after a failure, so each preservation is released at most once.
            preservation = null;
        }

        /// <summary>
        /// Previews are never in a group, so they neither wait for nor replace gameplay sounds.
        /// </summary>
        internal bool InGroup(PlaybackRequest other) =>
            !request.Preview && request.ProfileId == other.ProfileId &&
            request.GroupId == other.GroupId;

        internal bool Plays(PlaybackRequest other) => InGroup(other) && request.Slot.Id == other.Slot.Id;

        /// <summary>
        /// Only sequential cycles with more than one member are blocked, and only while this
        /// operation is retiring with its first observation still pending.
        /// </summary>
        internal bool BlocksSelection(SelectionCycle candidate) => cycle == candidate &&
            cycle.Mode == SelectionMode.Sequential && cycle.Members.Length > 1 &&
            retiring && firstObservationPending;

        public void Launch() => Task.Run(RunAsync);

        public void Cancel()
        {
            lock (owner.gate) CancelLocked();
        }

        // Caller must hold owner.gate.
        private void CancelLocked()
        {
            // Monitoring is cancelled before the early return, so it is stopped even when the
            // operation is already retiring or complete.
            localMonitoring?.Cancel();
            if (cancelled || retiring || completion.Task.IsCompleted) return;
            cancelled = true;
            playback?.Cancel();
            monitor?.Cancel();
            Observe(observation with { StopRequested = true });
            // With an admitted output, Cancelling is published only once.
            if (owner.admittedOutput is not null && stage != PlaybackStage.Cancelling)
            {
                stage = PlaybackStage.Cancelling;
                owner.Publish(new(Id, stage));
            }
            // Once retirement begins and an admitted sink may still consume
            // it, early cancellation must not permit a newer selection to
            // race an old sound. Ordinary safe selections keep cancel-hold.
            if (!outputDispatching && !admittedPending) ReleaseSelection();
            // CancelAsync keeps token callbacks from running inline while owner.gate is held;
            // their task is kept in cancelCallbacks.
            if (!cancellation.IsCancellationRequested)
                cancelCallbacks = cancellation.CancelAsync();
            cancelledSignal.TrySetResult();
        }

        private void CancelAdmitted()
        {
            IAdmittedPcmOperation? handle;
            lock (owner.gate)
            {
                // The handle is claimed under the gate so only one caller ever cancels it, while
                // the call itself runs outside the gate.
                handle = admittedOperation;
                if (handle is null || admittedCancelAttempted) return;
                admittedCancelAttempted = true;
            }

            // Adapter callbacks can run synchronously, and an observation may
            // need the same gate. The emitting operation records failure.
#pragma warning disable CA1031
            try
            {
                handle.Cancel();
            }
            catch (Exception reason)
            {
                // A failure is recorded under the gate so projections can fold it into the cleanup
                // result.
                lock (owner.gate)
                    admittedCancelFailure = reason.ToString();
            }
#pragma warning restore CA1031
        }
    }
}
