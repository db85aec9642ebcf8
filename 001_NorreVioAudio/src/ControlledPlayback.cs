/*
 * Hands out samples from a prepared PCM source in blocks sized by the caller, advancing a cursor
 * under a lock object supplied by the creator. The first non-empty Consume calls the started
 * callback and publishes an Active event. Cancel marks the session cancelled and starts cancelling
 * the token. RetireAsync marks it terminal, awaits those cancellation callbacks, disposes the
 * token source and completes Retirement, then reports how far consumption got.
 */
using System.Collections.Immutable;
using System.Threading.Channels;
using NorreVio.Core.Contracts;

namespace NorreVio.Audio;

/// <summary>
/// Consumer-paced PCM session.
/// Consume advances only frames the caller accepts and returns a copy.
/// RetireAsync awaits any pending cancellation callbacks
/// and returns the number of confirmed-consumed frames.
/// </summary>
public sealed class ControlledPlayback
{
    private readonly object gate;
    private readonly Action started;
    private readonly Action<PlaybackEvent> publish;
    private readonly PreparedPcm source;
    private readonly Guid variantId;
    private readonly CancellationTokenSource cancellation = new();
    private readonly TaskCompletionSource retiredSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Counts samples across all channels, not frames; frames are cursor divided by Channels.
    /// </summary>
    private int cursor;
    private bool terminal;
    private bool cancelled;
    private Task cancellationCallbacks = Task.CompletedTask;

    internal Task Retirement => retiredSignal.Task;
    public Guid Id { get; }
    public long FramesConsumed
    {
        get
        {
            lock (gate)
                return cursor / source.Channels;
        }
    }
    public bool Started => Volatile.Read(ref cursor) > 0;
    public double Sum { get; private set; }

    internal CancellationToken Token => cancellation.Token;

    internal ControlledPlayback(object gate, Guid id, Guid variant, PreparedPcm source, Action started, Action<PlaybackEvent> publish)
    {
        this.gate = gate;
        Id = id;
        variantId = variant;
        this.source = source;
        this.started = started;
        this.publish = publish;
    }

    public PcmBlock Consume(int maximumFrames)
    {
        if (maximumFrames <= 0) throw new ArgumentOutOfRangeException(nameof(maximumFrames));
        lock (gate)
        {
            if (terminal || cancelled) return new PcmBlock(Id, source.SampleRate, source.Channels, ImmutableArray<float>.Empty);
            // Caps the request at the samples left, and the long multiply keeps maximumFrames
            // times Channels from overflowing int. Example: 1000 frames on 2 channels with 500
            // samples left yields 500 samples, or 250 frames.
            var count = (int)Math.Min((long)maximumFrames * source.Channels, source.Samples.Length - cursor);
            if (count == 0) return new PcmBlock(Id, source.SampleRate, source.Channels, ImmutableArray<float>.Empty);
            var samples = source.Samples.Slice(cursor, count);
            foreach (var value in samples) Sum += value;
            // Checked before the cursor moves, so the started callback and the Active event fire
            // only on the first non-empty block.
            var first = cursor == 0;
            cursor += count;
            if (first)
            {
                started();
                publish(new(Id, PlaybackStage.Active, variantId));
            }
            return new PcmBlock(Id, source.SampleRate, source.Channels, samples);
        }
    }

    internal void Cancel()
    {
        lock (gate)
        {
            if (terminal || cancelled) return;
            cancelled = true;
            // The callbacks task is stored for RetireAsync to await; a second Cancel, or a Cancel
            // after retirement, does nothing.
            cancellationCallbacks = cancellation.CancelAsync();
        }
    }

    internal async Task<(bool Started, long Frames, bool Delivered, string? Error)> RetireAsync()
    {
        Task callbacks;
        lock (gate)
        {
            terminal = true;
            callbacks = cancellationCallbacks;
        }
        string? error = null;
        // A failing cancellation callback does not stop retirement; its message is returned as
        // Error.
        try { await callbacks.ConfigureAwait(false); } catch (Exception exception) { error = exception.Message; }
        cancellation.Dispose();
        retiredSignal.TrySetResult();
        // Delivered is true only when every source sample was consumed.
        lock (gate)
            return (cursor > 0, cursor / source.Channels, cursor == source.Samples.Length, error);
    }

    internal bool Exhausted { get { lock (gate) return cursor == source.Samples.Length; } }
}
