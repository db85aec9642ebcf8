using System.Diagnostics;
using System.IO.MemoryMappedFiles;

namespace V40.NativeTransport;

/// <summary>Why the producer ended a lane.</summary>
public enum Retirement : long { ConnectionClosed = 2 }

/// <summary>One copied observation of a lane and of the consumer's progress.</summary>
public readonly record struct LaneProgress(long Playback, long Frame, long CallbackTick, long Terminal, long Reason, long CopiedFrames);

/// <summary>
/// The producer side of one ABI 2 shared mapping: a header (identity, clock, producer and consumer state),
/// then per lane a header (playback, frame range, terminal, reason, copied frames) and a ring of PCM slots.
/// The producer writes PCM ahead of the consumer by at most the ring, never behind it, and never waits.
/// </summary>
public sealed class Producer : IDisposable
{
    // Header layout (168 bytes).
    const int MagicAt = 0, VersionAt = 4, RateAt = 8, LanesAt = 12, SlotsAt = 16, ChunkAt = 20, LagAt = 24, OriginAt = 32,
        FrequencyAt = 40, IdentityAt = 48, ProducerStateAt = 120, ProducerFrameAt = 128, ConsumerStateAt = 136,
        ConsumerFrameAt = 144, CallbackTickAt = 152;
    // Lane header layout (56 bytes).
    const int PlaybackAt = 0, StartAt = 8, EndAt = 16, WrittenAt = 24, TerminalAt = 32, ReasonAt = 40, CopiedAt = 48;
    // Producer states and consumer states.
    const long ProducerOpen = 1, ProducerRetiring = 2, ConsumerAttached = 1, ConsumerDetached = 2;

    readonly MemoryMappedFile map;
    readonly MemoryMappedViewAccessor view;
    readonly object gate = new();
    bool readerTerminated;
    long firstPcmQpc;

    public Configuration Config { get; }
    public Identity Identity { get; }
    public bool IsDisposed { get; private set; }
    public long FirstPcmQpc => Volatile.Read(ref firstPcmQpc);

    public Producer(Configuration config, Identity identity, string? name = null, FileStream? backingFile = null)
    {
        config.Validate();
        Contract.ValidateIdentity(identity);
        Config = config; Identity = identity;
        map = backingFile is not null
            ? MemoryMappedFile.CreateFromFile(backingFile, null, config.Bytes, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, true)
            : MemoryMappedFile.CreateNew(OperatingSystem.IsWindows() ? name : null, config.Bytes);
        view = map.CreateViewAccessor(0, config.Bytes);
        view.Write(MagicAt, Contract.Magic); view.Write(VersionAt, Contract.Version); view.Write(RateAt, config.Rate);
        view.Write(LanesAt, config.Lanes); view.Write(SlotsAt, config.Slots); view.Write(ChunkAt, config.ChunkFrames);
        view.Write(LagAt, config.LagFrames); view.Write(OriginAt, config.ClockOrigin); view.Write(FrequencyAt, config.ClockFrequency);
        view.Write(IdentityAt, ref identity);
        view.Write(ProducerStateAt, ProducerOpen);
        view.Flush();
    }

    long LaneOffset(int lane) => 168 + lane * Config.LaneBytes;
    long SlotOffset(int lane, long slot) => LaneOffset(lane) + 56 + slot * Config.SlotBytes;
    long Read(long at) => Interlocked.Read(ref Unsafe(at));
    unsafe ref long Unsafe(long at)
    {
        byte* pointer = null;
        view.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
        try { return ref *(long*)(pointer + view.PointerOffset + at); }
        finally { view.SafeMemoryMappedViewHandle.ReleasePointer(); }
    }
    void Write(long at, long value) => Interlocked.Exchange(ref Unsafe(at), value);

    /// <summary>The consumer has attached and neither side has retired the connection.</summary>
    public bool Connected
    {
        get { lock (gate) { ObjectDisposedException.ThrowIf(IsDisposed, this); return !readerTerminated && Read(ProducerStateAt) == ProducerOpen && Read(ConsumerStateAt) == ConsumerAttached; } }
    }

    /// <summary>The connection is retired and the consumer acknowledged it (or its process ended).</summary>
    public bool Quiesced
    {
        get { lock (gate) return IsDisposed || readerTerminated || Read(ProducerStateAt) == ProducerRetiring && Read(ConsumerStateAt) is 0 or ConsumerDetached; }
    }

    /// <summary>Publishes the producer's clock position so the consumer can tell a live producer.</summary>
    public void Advance(long tick)
    {
        lock (gate) { ObjectDisposedException.ThrowIf(IsDisposed, this); Write(ProducerFrameAt, Config.FrameAt(tick)); }
    }

    /// <summary>Claims a free lane for one playback of frames [start, end) and writes its first PCM; -1 when none is free.</summary>
    public int Begin(long playback, long start, long end, ReadOnlySpan<float> initial = default)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(IsDisposed, this);
            if (playback <= 0 || end <= start || !Connected) return -1;
            for (int lane = 0; lane < Config.Lanes; lane++)
            {
                var at = LaneOffset(lane);
                var owner = Read(at + PlaybackAt);
                if (owner != 0 && Read(at + TerminalAt) != owner) continue;
                Write(at + TerminalAt, 0); Write(at + ReasonAt, 0); Write(at + CopiedAt, 0);
                Write(at + StartAt, start); Write(at + EndAt, end); Write(at + WrittenAt, start);
                Write(at + PlaybackAt, playback);
                if (!initial.IsEmpty && !Publish(lane, playback, start, initial)) { Retire(lane, playback, Retirement.ConnectionClosed); return -1; }
                return lane;
            }
            return -1;
        }
    }

    /// <summary>Writes PCM of one lane at its next frame; false when it is out of order, past the end or would overrun the consumer.</summary>
    public bool Publish(int lane, long playback, long frame, ReadOnlySpan<float> pcm)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(IsDisposed, this);
            if (lane < 0 || lane >= Config.Lanes) return false;
            var at = LaneOffset(lane);
            if (Read(at + PlaybackAt) != playback || Read(at + TerminalAt) != 0) return false;
            if (frame != Read(at + WrittenAt) || frame + pcm.Length > Read(at + EndAt)) return false;
            long capacity = (long)Config.Slots * Config.ChunkFrames;
            if (frame + pcm.Length - Math.Max(Read(ConsumerFrameAt), Read(at + StartAt)) > capacity + Config.LagFrames) return false;
            int offset = 0;
            while (offset < pcm.Length)
            {
                long position = frame + offset;
                long chunk = position / Config.ChunkFrames;
                int within = (int)(position % Config.ChunkFrames);
                int count = (int)Math.Min(Config.ChunkFrames - within, pcm.Length - offset);
                long slot = SlotOffset(lane, chunk % Config.Slots);
                view.WriteArray(slot + 24 + within * 4L, pcm.Slice(offset, count).ToArray(), 0, count);
                view.Write(slot + 8, chunk * Config.ChunkFrames);
                view.Write(slot + 16, (uint)(within + count));
                Write(slot, checked(chunk + 1));
                offset += count;
            }
            Write(at + WrittenAt, frame + pcm.Length);
            if (pcm.Length > 0) Interlocked.CompareExchange(ref firstPcmQpc, Stopwatch.GetTimestamp(), 0);
            return true;
        }
    }

    /// <summary>Ends one playback's lane with the given reason; the consumer stops reading it.</summary>
    public void Retire(int lane, long playback, Retirement reason)
    {
        lock (gate)
        {
            if (IsDisposed || lane < 0 || lane >= Config.Lanes) return;
            var at = LaneOffset(lane);
            if (Read(at + PlaybackAt) != playback || Read(at + TerminalAt) != 0) return;
            Write(at + ReasonAt, (long)reason);
            Write(at + TerminalAt, playback);
        }
    }

    /// <summary>Copies one lane's state and the consumer's progress.</summary>
    public LaneProgress Observe(int lane)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(IsDisposed, this);
            if (lane < 0 || lane >= Config.Lanes) throw new ArgumentOutOfRangeException(nameof(lane));
            var at = LaneOffset(lane);
            return new(Read(at + PlaybackAt), Read(ConsumerFrameAt), Read(CallbackTickAt), Read(at + TerminalAt), Read(at + ReasonAt), Read(at + CopiedAt));
        }
    }

    /// <summary>Asks the consumer to detach; the mapping is released only once it is quiesced.</summary>
    public void RetireConnection()
    {
        lock (gate) { if (!IsDisposed) Write(ProducerStateAt, ProducerRetiring); }
    }

    /// <summary>The proven exit of the reading process quiesces the connection.</summary>
    public void ReaderProcessTerminated()
    {
        lock (gate) readerTerminated = true;
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (IsDisposed) return;
            IsDisposed = true;
            view.Dispose(); map.Dispose();
        }
    }
}
