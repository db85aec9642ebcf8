/*
 * Drives local rendering for preview and monitoring operations. PreviewOperation keeps its stage
 * under its own lock, turns a cancel into one Cancelling transition and forwards it to the active
 * render. ExecuteLocalAsync starts a render, waits for start, completion or cancellation,
 * publishes stage changes, then settles two results in order: completion, which may be reported
 * while start or publication is still pending, and retirement, after which the owner's local
 * output entry can be removed.
 */
using System.Buffers;
using System.Collections.Immutable;
using NorreVio.Core;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Audio;

/// <summary>An application Audio Service owning source inspection, waveform analysis, and preparation.</summary>
public sealed partial class AudioService :
  IAudioSourceImporter,
  IAudioWaveform,
  IManagedAudioCompressor,
  IAudioPreview,
  IAudioService,
  IAudioSampleListening
{
  private sealed partial class PreviewOperation : IPreviewOperation
  {
    private readonly AudioService owner;
    private readonly Action<PreviewState> changed;
    private readonly object sync = new();
    private readonly CancellationTokenSource cancellation = new();
    private PreviewState state;
    private PreviewStage? cancelled;
    private ILocalRenderPlayback? render;

    internal PreviewOperation(
      AudioService owner,
      PreviewRequest request,
      Task predecessor,
      Action<PreviewState> changed)
    {
      this.owner = owner;
      Request = request;
      this.changed = changed;
      state = new(request, PreviewStage.Preparing);
      // Completion is the WaitAsync task for the predecessor, started on the thread pool from the
      // constructor.
      Completion = Task.Run(() => WaitAsync(predecessor));
    }

    public PreviewRequest Request { get; }
    public PreviewState State { get { lock (sync) return state; } }
    public Task<PreviewResult> Completion { get; }

    /// <summary>
    /// Does nothing once the stage is terminal or a cancel is recorded; only Replaced is kept as a
    /// distinct outcome, any other argument becomes Cancelled.
    /// </summary>
    public void Cancel(PreviewStage outcome = PreviewStage.Cancelled)
    {
      lock (sync)
      {
        if (
          state.Stage is PreviewStage.Completed or PreviewStage.Stopped or PreviewStage.Cancelled
          or PreviewStage.Replaced or PreviewStage.Failed || cancelled.HasValue)
          return;
        cancelled = outcome == PreviewStage.Replaced ? outcome : PreviewStage.Cancelled;
        state = state with { Stage = PreviewStage.Cancelling };
        cancellation.Cancel();
        render?.Cancel();
      }
    }

    /// <summary>
    /// Updates after a cancel are dropped, and the callback runs after sync is released.
    /// </summary>
    private void Publish(PreviewState next)
    {
      lock (sync)
      {
        if (cancelled.HasValue)
          return;
        state = next;
      }
      changed(next);
    }
  }

  private sealed partial class MonitoringOperation : IGameplayMonitoringOperation
  {
    public async Task ExecuteLocalAsync(PcmClip clip)
    {
      Task<LocalRenderResult>? completion = null;
      Task<LocalRenderStart>? startTask = null;
      var startObserved = false;
      var publication = Task.CompletedTask;
      LocalRenderResult? result = null;
      PresentationText? error = null;

      try
      {
        try
        {
          bool start;
          lock (sync)
            start = !cancelled;
          if (start)
          {
            var renderer = owner.PreviewRenderer
              ?? throw ExceptionPresentation.Attach(
                new InvalidOperationException("Local output is not configured."),
                PresentationText.Text(
                "Monitoring.Detail.NotConfigured",
                "Local output is not configured."));
            var render = renderer.Start(
              request.OperationId.ToString(),
              new(request.OperationId.ToString(), clip.SampleRate, clip.Channels, clip.Samples.AsMemory()),
              request.LocalOutput);
            // Storing the render and rechecking the cancel flag under one lock lets a cancel that
            // arrived while Start ran still reach the new render.
            lock (sync)
            {
              this.render = render;
              if (cancelled)
                CancelRender();
            }
            publication = ObservePublication(render);
          }
          if (this.render is not null)
          {
            completion = this.render.Completion;
            startTask = this.render.Started;
            await Task.WhenAny(
              startTask,
              completion,
              cancelledSignal.Task).ConfigureAwait(false);
            // Whichever of start, completion or cancellation finishes first picks the branch; if
            // completion wins, StartObserved takes in the start later.
            if (cancelledSignal.Task.IsCompleted)
            {
              CancelRender();
            }
            else if (startTask.IsCompleted)
            {
              startObserved = true;
              var started = await startTask.ConfigureAwait(false);
              // Resolve replacement and publication as one operation-gate section.
              lock (owner.gate)
              {
                lock (sync)
                {
                  // Replaced operations are cancelled only once this render has actually started
                  // under the Replace policy.
                  if (!cancelled && started.Started &&
                      request.Policy == PlaybackPolicy.Replace)
                    foreach (var operation in replaced)
                      operation.Cancel();
                  if (!cancelled)
                    state = state with
                    {
                      Stage = started.Started
                        ? MonitoringStage.Playing
                        : MonitoringStage.Cancelled,
                      Endpoint = started.Endpoint,
                      Detail = started.Error
                    };
                  Publish();
                }
              }
            }
            await Task.WhenAny(completion, cancelledSignal.Task).ConfigureAwait(false);
            if (cancelledSignal.Task.IsCompleted) CancelRender();
            result = await completion.ConfigureAwait(false);
          }
        }
        catch (Exception operational)
        {
          error = Join(error, PresentationText.Text(
            "Monitoring.Detail.Failure",
            $"Local Monitoring failed: {operational.Message}",
            ExceptionPresentation.For(operational)));
        }
      }
      finally
      {
        // Any exit without a result, including a failure, cancels the render and waits for its
        // completion so retirement is confirmed or its failure recorded.
        if (this.render is not null && result is null)
        {
          CancelRender();
          try
          {
            result = await (completion ?? this.render.Completion).ConfigureAwait(false);
          }
          catch (Exception observed)
          {
            error = Join(error, PresentationText.Text(
              "Monitoring.Detail.Retirement",
              $"Local retirement unconfirmed: {observed.Message}",
              ExceptionPresentation.For(observed)));
          }
        }
      }

      // When no render was created and no publication observer ran, one not-begun publication is
      // reported for the variant.
      if (this.render is null && publication == Task.CompletedTask)
        playback.LocalPublication(
          State.VariantId ?? Guid.Empty,
          new(false, 0, 0, 0, 0, error?.Canonical ?? "Local rendering did not begin."));
      // Start and publication still running are not awaited before completion is reported; that
      // result then marks Retired as false, and they are awaited before retirement.
      var pendingStart = startTask is not null && !startTask.IsCompleted;
      var pendingPublication = !publication.IsCompleted;
      if (!pendingPublication) await publication.ConfigureAwait(false);
      if (!pendingStart) await StartObserved().ConfigureAwait(false);
      lock (sync)
      {
        this.completion.TrySetResult(Propagate(pendingStart || pendingPublication));
        Publish();
      }
      if (pendingStart) await StartObserved().ConfigureAwait(false);
      if (pendingPublication) await publication.ConfigureAwait(false);
      lock (sync)
      {
        retirement.TrySetResult(Propagate(false));
        Publish();
      }
      // The local output entry is removed only when the retirement result says Retired.
      lock (owner.gate)
        if (retirement.Task.Result.Retired)
          owner.localOutputs.Remove(state.PlaybackId);

      // Takes in a start that the run did not observe before it ended.
      async Task StartObserved()
      {
        if (startTask is null || startObserved)
          return;
        startObserved = true;
        try
        {
          // A start that reports failure copies its endpoint and error into state, keeping
          // existing values where they are null.
          var started = await startTask.ConfigureAwait(false);
          lock (sync)
            if (!started.Started)
              state = state with { Endpoint = started.Endpoint ?? state.Endpoint, Detail = started.Error ?? state.Detail };
        }
        catch (Exception observed)
        {
          error = Join(error, PresentationText.Text(
            "Monitoring.Detail.Start",
            $"Local start observation failed: {observed.Message}",
            ExceptionPresentation.For(observed)));
        }
      }

      // Caller holds sync. Settles the terminal stage from the render result.
      MonitoringResult Propagate(bool pending)
      {
        // Failure wins: an error, or a result neither completed nor cancelled, gives Failed;
        // otherwise a cancel flag, a cancelled result or no result gives Cancelled, and only a
        // completed result gives Completed.
        var stage = error is not null || result is { Completed: false, Cancelled: false }
            ? MonitoringStage.Failed
          : cancelled || result is { Cancelled: true } || result is null
            ? MonitoringStage.Cancelled
            : MonitoringStage.Completed;
        // Error text takes precedence over the render's error, which takes precedence over the
        // existing detail.
        state = state with
        {
          Stage = stage,
          Endpoint = result?.Endpoint ?? state.Endpoint,
          Detail = error?.Canonical ?? result?.Error ?? state.Detail
        };
        return new MonitoringResult(state, result!, !pending);
      }
    }
  }
}
