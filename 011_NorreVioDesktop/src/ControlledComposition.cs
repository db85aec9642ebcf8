/*
 * Opens an ApplicationSession whose audio goes to a ControlledPcmSink and whose PTT output
 * defaults to SimulatedPttOutput, which returns a completed result without touching a device. The
 * sink advances playback only on request. ConsumeAsync registers a playback and waits, and Drain
 * reads every registered playback to its end and releases it. State reports frame counts and sums
 * for each playback, and Changed fires when a playback is registered and when it finishes.
 */
using NorreVio.Audio;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Persistence;

namespace NorreVio.Desktop;

public sealed class ControlledComposition(IPttOutput? ptt = null, ILocalAudioRenderer? previewRenderer = null, IAudioRecordingService? recording = null)
{
    public ControlledPcmSink Pcm { get; } = new();
    public IPttOutput Ptt { get; } = ptt ?? new SimulatedPttOutput();
    public Task<SessionOpenResult> OpenAsync(string root, CancellationToken cancellation = default)
    {
        var profiles = new JsonProfileStore(root);
        // The decoder and the session share one profile store rooted at the same directory.
        return ApplicationSession.OpenAsync(new AudioService(new WaveAssetDecoder(root, profiles), Pcm, null, null) { PreviewRenderer = previewRenderer },
            profiles, new JsonApplicationSettingsStore(root), Ptt, cancellation, recording);
    }
}

public sealed record ControlledConsumption(Guid Id, long Frames, bool Finished, double Sum = 0);
public sealed class ControlledPcmSink : IPcmConsumer
{
    readonly object gate = new();
    readonly Dictionary<Guid, (ControlledPlayback Playback, TaskCompletionSource Done)> active = [];
    readonly Dictionary<Guid, ControlledConsumption> results = [];
    public System.Collections.Immutable.ImmutableArray<ControlledConsumption> State { get { lock (gate) return [.. results.Values]; } }
    public event Action? Changed;
    public async Task ConsumeAsync(ControlledPlayback playback, CancellationToken cancellation)
    {
        // Continuations run asynchronously, so TrySetResult in Drain does not run the finally
        // block, which takes the lock, inline on the draining thread.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Dictionary.Add throws if a playback with the same Id is already active.
        lock (gate) { active.Add(playback.Id, (playback, done)); results[playback.Id] = new(playback.Id, 0, false); }
        Changed?.Invoke();
        try { await done.Task.WaitAsync(cancellation).ConfigureAwait(false); }
        finally { lock (gate) { active.Remove(playback.Id); results[playback.Id] = new(playback.Id, playback.FramesConsumed, true, playback.Sum); }
            Changed?.Invoke(); }
    }
    public void Drain()
    {
        (ControlledPlayback, TaskCompletionSource)[] work;
        // Work is copied under the lock, then consumed outside it, so ConsumeAsync can remove
        // entries meanwhile.
        lock (gate) work = [.. active.Values];
        foreach ((var playback, var done) in work)
        {
            // Reads in chunks of 4096 frames until a read returns zero frames.
            while (playback.Consume(4096).Frames != 0) { }
            done.TrySetResult();
        }
    }
}
public sealed class SimulatedPttOutput : IPttOutput { public Task<KeyOperationResult> SetKeyAsync(int scanCode, bool down) => Task.FromResult(new KeyOperationResult(true, down, false)); }
