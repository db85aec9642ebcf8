/*
 * Shared contracts for native playback: a per-endpoint progress snapshot, the port interface a
 * playback run drives through begin, publish, observe and retire, and a record naming an
 * invariant's dependency.
 */
using System;

namespace V40;

internal sealed record PlaybackProgress(string Endpoint, Guid Instance, ulong Epoch, long Playback, long Frame, long CallbackTick, long Terminal, long Reason, long CopiedFrames, DateTime Utc);

internal interface IPlaybackPort
{
    NativeConnection Connection { get; }
    bool RetirementComplete { get; }
    bool Begin(long playback, long start, long end, ReadOnlySpan<float> initial = default);
    bool Publish(long playback, long firstFrame, ReadOnlySpan<float> pcm, long tick);
    PlaybackProgress Observe(long playback);
    void Retire(long playback, string reason);
    /// <summary>
    /// Defaults to 0, which PlaybackRun reads as no native first-PCM timestamp and replaces with
    /// the current Stopwatch tick.
    /// </summary>
    long FirstPcmQpc => 0;
}

internal sealed record InvariantBinding(string Path, string Name, DependencyUse Use, string Meaning);
