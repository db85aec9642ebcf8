/*
 * Tracks the local monitoring output attached to one gameplay playback. It starts Pending, stamps
 * Stopwatch timestamps as the owning Operation reports progress, and then either starts a local
 * render on the thread pool, is retired while still Pending, or is cancelled. Every write to the
 * MonitoringState record takes the private sync lock and assigns a new copy made with `with`, so
 * State returns whichever record was current at the read. The AudioService members after the class
 * work under owner.gate: they check validation results against the current asset health, and they
 * replace health evidence only when no newer evidence or health record has appeared.
 */
using System.Buffers.Binary;
using System.Buffers;
using NorreVio.Core;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NAudio.Wave;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace NorreVio.Audio;

public sealed partial class AudioService : IAudioService, IAudioSourceImporter, IManagedAudioCompressor,
    IAudioPreview, IAudioSampleListening, IAudioWaveform
{
    private static readonly TimeSpan ListenerAbsenceRecheck = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan ListenerAbsenceConfirm = TimeSpan.FromMilliseconds(50);
    private static readonly TimeSpan ListenerStopObservation = TimeSpan.FromMilliseconds(750);
    /// <summary>
    /// Half the logical processors, limited to 1..4. For example, 12 processors give 6, which is
    /// clamped to 4, and 1 processor gives 0, which is raised to 1.
    /// </summary>
    private static readonly int EffectiveParallelism =
        Math.Clamp(Environment.ProcessorCount / 2, 1, 4);

    private sealed partial class MonitoringOperation(
        AudioService owner,
        PlaybackRequest request,
        Operation playback) : IGameplayMonitoringOperation
    {
        private readonly object sync = new();
        /// <summary>
        /// RunContinuationsAsynchronously matters because RetireOpportunity completes this task
        /// while holding sync, and awaiting code must not resume inline inside that lock.
        /// </summary>
        private readonly TaskCompletionSource<MonitoringResult> completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource<MonitoringResult> retirement =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource cancelledSignal =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// The record begins Pending, with every optional timing empty and ActivationTick stamped
        /// when the object is constructed.
        /// </summary>
        private MonitoringState state = new(
            request.OperationId, request.ProfileId, request.GroupId,
            request.LocalOutput, MonitoringStage.Pending, null, null, null, 0, null, 0)
        { ActivationTick = Stopwatch.GetTimestamp() };
        private ILocalRenderPlayback? render;
        private bool cancelled;
        private bool cancelAttempted;
        private PresentationText? cancellationError;
        /// <summary>
        /// Filled only by Start under the Replace policy: other monitoring outputs for the same
        /// profile and group that are Starting or Playing at that moment.
        /// </summary>
        private MonitoringOperation[] replaced = [];

        public MonitoringState State { get { lock (sync) return state; } }
        public Task<MonitoringResult> Completion => completion.Task;
        public Task<MonitoringResult> Retirement => retirement.Task;
        /// <summary>
        /// True only while the output is still Pending and has not been cancelled; Start enforces
        /// the same two conditions again inside its own lock.
        /// </summary>
        internal bool CanStart { get { lock (sync) return state.Stage == MonitoringStage.Pending && !cancelled; } }

        /// <summary>
        /// Reads state without locking; every caller shown already holds sync, so the published
        /// snapshot matches the last write.
        /// </summary>
        private void Publish() => owner.Publish(new PlaybackEvent(
            state.PlaybackId, PlaybackStage.Monitoring, Monitoring: state));

        /// <summary>
        /// Prepared and the four markers after it stamp timing fields without checking the stage,
        /// so they can be recorded in any stage, including after a cancel.
        /// </summary>
        internal void Prepared(double milliseconds)
        {
            lock (sync) state = state with
            {
                PcmPreparedTick = Stopwatch.GetTimestamp(),
                ProcessingMilliseconds = milliseconds
            };
        }

        internal void Admitted()
        {
            lock (sync) state = state with { AdmittedTick = Stopwatch.GetTimestamp() };
        }

        internal void PttReady()
        {
            lock (sync) state = state with { PttReadyTick = Stopwatch.GetTimestamp() };
        }

        internal void Authorized()
        {
            lock (sync) state = state with { AuthorizedTick = Stopwatch.GetTimestamp() };
        }

        /// <summary>
        /// Uses the QPC tick and frequency reported by the first publication rather than a local
        /// Stopwatch reading, so the frequency is kept with the tick for later conversion.
        /// </summary>
        internal void Published(PcmFirstPublication first)
        {
            lock (sync) state = state with
            { FirstPublicationTick = first.Qpc, FirstPublicationFrequency = first.QpcFrequency };
        }

        internal void Start(PcmClip clip, Guid variant, string basis)
        {
            lock (sync)
            {
                // A repeated Start is ignored, because the first call has already moved the stage
                // to Starting.
                if (state.Stage != MonitoringStage.Pending || cancelled) return;
                state = state with
                {
                    Stage = MonitoringStage.Starting, VariantId = variant,
                    RequestTick = Stopwatch.GetTimestamp(), StartBasis = basis
                };
                // This reads State on other monitoring outputs, which takes each one's own sync
                // lock while this lock is held.
                if (request.Policy == PlaybackPolicy.Replace)
                    replaced = owner.localOutputs.Values.Where(o =>
                        !ReferenceEquals(o, this) && o.State.ProfileId == request.ProfileId &&
                        o.State.GroupId == request.GroupId &&
                        o.State.Stage is MonitoringStage.Starting or MonitoringStage.Playing).ToArray();
                // The render runs on the thread pool and its task is discarded, so Start returns
                // while still inside the lock without waiting for any output.
                _ = Task.Run(() => ExecuteLocalAsync(clip));
            }
        }

        internal void RetireOpportunity()
        {
            lock (sync)
            {
                // Only a Pending output can be retired; Cancel relies on this when it calls in,
                // because Monitor locks are re-entrant.
                if (state.Stage != MonitoringStage.Pending) return;
                state = state with { Stage = MonitoringStage.Retired };
                // Completion and Retirement both get this same result object, so a waiter on
                // either task sees the same retired snapshot.
                var result = new MonitoringResult(state, null, true);
                completion.TrySetResult(result);
                retirement.TrySetResult(result);
            }
        }

        public void Cancel()
        {
            lock (sync)
            {
                // A second Cancel, or a Cancel after completion, does nothing, so CancelTick keeps
                // its first value.
                if (completion.Task.IsCompleted || cancelled) return;
                cancelled = true;
                state = state with { CancelTick = Stopwatch.GetTimestamp() };
                // A Pending output never started a render, so it is retired directly instead of
                // passing through Cancelling.
                if (state.Stage == MonitoringStage.Pending) RetireOpportunity();
                else
                {
                    state = state with { Stage = MonitoringStage.Cancelling };
                    CancelRender();
                }
                cancelledSignal.TrySetResult();
                Publish();
            }
        }

        private void CancelRender()
        {
            lock (sync)
            {
                // When render is still null, cancelAttempted stays false, so a later call can
                // still make the single attempt once a render exists.
                if (render is null || cancelAttempted) return;
                cancelAttempted = true;
                try { render.Cancel(); }
                catch (Exception exception)
                {
                    // A failed render cancel is recorded and joined with earlier errors instead of
                    // propagating out of Cancel.
                    cancellationError = Join(cancellationError, PresentationText.Text(
                        "Monitoring.Detail.Cancellation", "Local cancellation failed: " + exception.Message,
                        ExceptionPresentation.For(exception)));
                }
            }
        }

        private static PresentationText? Join(PresentationText? first, PresentationText? second)
        {
            // A null side returns the other unchanged. Two texts "A" and "B" become the canonical
            // "A; B", and both parts are kept as a sequence.
            if (first is null) return second;
            if (second is null) return first;
            return PresentationText.Text(
                "Monitoring.Detail.Parts", first.Canonical + "; " + second.Canonical,
                new PresentationTextSequence("; ", [first, second]));
        }

        private async Task ObservePublication(ILocalRenderPlayback handle)
        {
            LocalRenderPublication publication;
            try { publication = await handle.FirstPublication.ConfigureAwait(false); }
            catch (Exception exception)
            {
                // A faulted FirstPublication becomes a publication that is not published and has
                // zero counts, so the handling below always runs.
                publication = new LocalRenderPublication(false, 0, 0, 0, 0,
                    "Local publication observation failed: " + exception.Message);
            }
            // Called outside sync; the Operation's LocalPublication takes owner.gate. VariantId is
            // set only by Start, so this path assumes Start has already run.
            playback.LocalPublication(State.VariantId!.Value, publication);
            lock (sync)
            {
                state = state with { LocalPublication = publication };
                Publish();
            }
        }
    }

    public bool IsCurrentEffectiveValidation(
        NorreVio.Core.Contracts.EffectiveAudioValidation result)
    {
        // Returns true only if each variant still has the same membership id and the very same
        // health record instance; a replaced record counts as stale. An empty Variants list
        // returns true.
        lock (gate) return result.Variants.All(v =>
            CurrentMembership(result.ProfileId, v.VariantId, v.Asset) == v.MembershipId &&
            ReferenceEquals(EffectiveSourceHealth(
                result.ProfileId, v.VariantId, v.Asset), v.SourceHealth));
    }

    private void RefreshEvidence(AssetHealth previous, PreparedPcm pcm, AssetException? failure)
    {
        lock (gate)
        {
            // Stops if the health record has been replaced since previous was read.
            if (!ReferenceEquals(CurrentHealth(
                previous.ProfileId, previous.VariantId, previous.Asset), previous)) return;
            var configured = currentAssets[(previous.ProfileId, previous.VariantId)];
            // Stops if the validation sequence has moved past the revision this evidence was built
            // from.
            if (configured.ValidationSequence != previous.EvidenceRevision) return;
            // Both branches advance the sequence. For example, with sequence 3 and
            // EvidenceRevision 3, the new record gets revision 4 and the sequence becomes 4, so a
            // repeat call with the same previous stops at one of the checks above.
            var updated = failure is null ? previous with
            {
                EvidenceRevision = ++configured.ValidationSequence,
                OriginalDuration = pcm.OriginalDuration,
                PreparedFrames = pcm.Frames,
                SourceSha256 = PcmProcessor.SourceIdentity(pcm)
            } : previous with
            {
                EvidenceRevision = ++configured.ValidationSequence,
                Status = HealthStatus.Fail, Reason = failure.Reason,
                Detail = failure.Message, OriginalDuration = failure.OriginalDuration,
                PreparedFrames = null, SourceSha256 = null
            };
            health[(updated.ProfileId, updated.VariantId, updated.Asset)] = updated;
            // Failed follows the new status, so a later successful refresh clears it.
            configured.Failed = updated.Status == HealthStatus.Fail;
            // Guid.Empty is used because this event belongs to the configured variant and not to
            // any playback.
            Publish(new PlaybackEvent(Guid.Empty, PlaybackStage.ConfiguredVariants, updated.VariantId, updated));
        }
    }
}
