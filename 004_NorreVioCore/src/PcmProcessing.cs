/*
 * Runs one playback as a guarded sequence. It optionally holds push-to-talk and waits the
 * pre-roll, then hands transmission to the transmit function along with a one-shot start callback,
 * and local monitoring begins inside that callback. After transmission it waits the post-roll
 * while the key is still held. On failure it cancels monitoring and rethrows, and every step is
 * reported with a Stopwatch timestamp.
 */
namespace NorreVio.Core;

public sealed record ProcessedPcm(string SourceId, int SampleRate, int Channels, ReadOnlyMemory<float> Samples);

public sealed record PlaybackOptions(VoiceInputMode Voice, bool Monitoring, TimeSpan PreRoll, TimeSpan PostRoll);

public sealed record LifecycleEvent(string PlaybackId, string Kind, long Tick, string? Detail = null);

public sealed class PlaybackLifecycle(IPushToTalkInput input, IAudioMonitor monitor, Action<LifecycleEvent> observe)
{
    private void Event(string id, string kind, string? detail = null)
    {
        try
        {
            observe(new LifecycleEvent(id, kind, System.Diagnostics.Stopwatch.GetTimestamp(), detail));
        }
        catch
        {
            // Observation never changes playback behavior or suppresses the lifecycle result.
        }
    }

    public T Run<T>(string id, ProcessedPcm source, PlaybackOptions options, Func<Action, CancellationToken, T> transmit, CancellationToken cancellation = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        // Negative rolls are rejected before any event is raised or the input is acquired.
        if (options.PreRoll < TimeSpan.Zero || options.PostRoll < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(options));

        IDisposable? ptt = null;
        IMonitoringPlayback? monitoring = null;
        // Shared with the start callback, so a second call throws instead of starting monitoring
        // twice.
        var started = false;

        Event(id, "Accepted", source.SourceId);
        try
        {
            cancellation.ThrowIfCancellationRequested();
            if (options.Voice == VoiceInputMode.PushToTalk)
            {
                ptt = input.Acquire(id);
                Event(id, "PttReady");
                Delay(options.PreRoll, cancellation);
            }

            // If transmit never invokes the callback, monitoring never starts and no
            // TransmissionBeginning event is raised.
            var result = transmit(() =>
            {
                if (started) throw new InvalidOperationException("One output start per logical playback");
                started = true;
                cancellation.ThrowIfCancellationRequested();
                if (options.Monitoring)
                {
                    // A monitoring failure is only reported, and playback continues without it.
                    try { monitoring = monitor.Start(id, source); Event(id, "MonitoringRequested"); }
                    catch (Exception exception) { Event(id, "MonitoringUnavailable", exception.Message); }
                }
                Event(id, "TransmissionBeginning");
            }, cancellation);
            Event(id, "LogicalCompleted");
            // Post-roll runs only when the key was acquired, so the key stays held for that time
            // before finally releases it.
            if (ptt is not null) Delay(options.PostRoll, cancellation);
            return result;
        }
        catch (Exception exception)
        {
            Event(id, exception is OperationCanceledException ? "LogicalCancelled" : "LogicalFailed", exception.Message);
            try { monitoring?.Cancel(); } catch (Exception monitorException) { Event(id, "MonitoringCancelFailed", monitorException.Message); }
            throw;
        }
        finally
        {
            // Release runs on success, failure and cancellation alike; a release error is reported
            // and then propagates.
            if (ptt is not null) { Event(id, "PttReleaseAttempt"); try { ptt.Dispose(); Event(id, "PttReleased"); } catch (Exception error) { Event(id, "PttReleaseFailed", error.Message); throw; } }
            Event(id, "LifecycleClosed");
        }
    }

    private static void Delay(TimeSpan delay, CancellationToken token)
    {
        // WaitOne returns true only when the token is signalled before the delay elapses, so
        // cancellation ends the wait early; the second check also covers a zero delay.
        if (delay > TimeSpan.Zero && token.WaitHandle.WaitOne(delay)) token.ThrowIfCancellationRequested();
        token.ThrowIfCancellationRequested();
    }
}
