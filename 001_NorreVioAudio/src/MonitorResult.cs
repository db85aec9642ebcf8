/*
 * Immutable outcome of one monitored playback, holding timing ticks, source and device progress
 * counters, lifecycle counts and the end reason or error.
 */
namespace NorreVio.Audio;

public sealed record MonitorResult
(
    string PlaybackId,
    string Endpoint,
    int Streams,
    long StartTick,
    long EndTick,
    long FirstReadTick,
    int SourceSamplesRead,
    long DevicePositionBytes,
    string Reason,
    string Error,
    int PlayersCreated = 0,
    int StopCalls = 0,
    int StoppedEvents = 0,
    bool Disposed = false,
    string DeviceName = null,
    long SourceFramesSubmitted = 0,
    long DeviceFramesRendered = 0,
    int OutputBlockAlign = 0
)
{
    /// <summary>
    /// Not in the positional constructor, so these are set only by object initializers or
    /// with-expressions and otherwise stay zero.
    /// </summary>
    public long RequestTick { get; init; }
    public long InitializationStartedTick { get; init; }
    public long InitializedTick { get; init; }
    public long CancelTick { get; init; }
    public long DisposalStartedTick { get; init; }
}
