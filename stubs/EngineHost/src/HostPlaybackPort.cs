/*
 * Stand-in for one native consumer of an endpoint: the engine's processing object running in the audio engine
 * (audiodg) and connected over NorreVio.Native.N3, with its four lanes. It takes the PCM the engine publishes, reads it
 * at the endpoint's real-time rate of 48 kHz frames from the moment of publication, and keeps every frame it was handed
 * as a HostRecording that a run reads back.
 */
using System.Diagnostics;
using V40;

namespace NorreVio.EngineHost;

internal sealed class HostPlaybackPort : IManagedPlaybackPort, IManagedPlaybackReservations
{
    const int Lanes = 4;
    const int Rate = 48_000;

    sealed class Reservation { internal Guid Operation; internal bool Committed, Authorized; }

    sealed class Stream(ManagedLease lease, int total, long begun)
    {
        internal readonly ManagedLease Lease = lease;
        internal readonly int Total = total;
        internal readonly long Begun = begun;
        internal readonly List<float> Frames = [];
        internal long Read;
        internal bool Terminal, Natural;
        internal string? Cause;
    }

    readonly object gate = new();
    readonly Reservation?[] reservations = new Reservation?[Lanes];
    readonly Stream?[] streams = new Stream?[Lanes];
    readonly Action<HostRecording> recorded;
    bool detached;

    internal HostPlaybackPort(NativeConnection connection, Action<HostRecording> recorded)
    {
        Connection = connection; this.recorded = recorded;
    }

    public NativeConnection Connection { get; }

    internal bool Detached { get { lock (gate) return detached; } }

    public bool StrongFenceCapability { get { lock (gate) return !detached; } }

    public ManagedConnectionRetirement? ConnectionRetirement { get { lock (gate) return detached ? new(Connection, true) : null; } }

    public void RequestConnectionRetirement(NativeConnection identity)
    {
        if (identity != Connection) throw new IOException("Wrong connection retirement identity");
        Detach("Connection retired");
    }

    /// <summary>The processing object went away (its endpoint left the graph or its binding changed): every lane ends unnaturally.</summary>
    internal void Detach(string cause)
    {
        lock (gate)
        {
            if (detached) return;
            detached = true;
            for (var lane = 0; lane < Lanes; lane++)
            {
                if (streams[lane] is { Terminal: false } stream) { Advance(stream); End(stream, false, cause); }
                reservations[lane] = null;
            }
        }
    }

    public bool PrepareReservation(Guid op, int lane, Guid[] roots)
    {
        lock (gate)
        {
            Lane(lane);
            if (detached) return false;
            if (reservations[lane] is { } held && held.Operation != op && !roots.Contains(held.Operation)) return false;
            if (streams[lane] is { Terminal: false } live && live.Lease.Operation != op && !roots.Contains(live.Lease.Operation)) return false;
            reservations[lane] = new Reservation { Operation = op };
            return true;
        }
    }

    public void CommitReservation(Guid op, int lane)
    {
        lock (gate) Held(op, lane).Committed = true;
    }

    public void AuthorizeReservation(Guid op, int lane)
    {
        lock (gate)
        {
            var reservation = Held(op, lane);
            if (!reservation.Committed) throw new InvalidOperationException("Lane reservation is not committed");
            reservation.Authorized = true;
        }
    }

    public bool ReleaseReservation(Guid op, int lane)
    {
        lock (gate)
        {
            Lane(lane);
            if (streams[lane] is { Terminal: false } live && live.Lease.Operation == op) return false;
            if (reservations[lane]?.Operation == op) reservations[lane] = null;
            return true;
        }
    }

    public ManagedPublication Begin(ManagedLease lease, int totalFrames, ReadOnlyMemory<float> initial, long tick)
    {
        lock (gate)
        {
            Lane(lease.Slot);
            if (detached) return new(lease, PublicationEffect.NotPublished, 0, "Native consumer connection retired", Stopwatch.Frequency);
            if (!Own(lease)) return new(lease, PublicationEffect.NotPublished, 0, "Native pre-publication refusal", Stopwatch.Frequency);
            if (totalFrames <= 0 || initial.Length > totalFrames)
                return new(lease, PublicationEffect.NotPublished, 0, "Native pre-publication refusal", Stopwatch.Frequency);
            if (streams[lease.Slot] is { Terminal: false } replaced) { Advance(replaced); End(replaced, false, "Replaced"); }
            var now = Stopwatch.GetTimestamp();
            var stream = new Stream(lease, totalFrames, now);
            stream.Frames.AddRange(initial.ToArray());
            streams[lease.Slot] = stream;
            reservations[lease.Slot] = null;
            return new(lease, PublicationEffect.Published, now, null, Stopwatch.Frequency);
        }
    }

    public bool Write(ManagedLease lease, int offset, ReadOnlyMemory<float> pcm, long tick)
    {
        lock (gate)
        {
            if (detached || Current(lease) is not { Terminal: false } stream) return false;
            if (offset != stream.Frames.Count || offset + pcm.Length > stream.Total) return false;
            stream.Frames.AddRange(pcm.ToArray());
            return true;
        }
    }

    public ManagedObservation Observe(ManagedLease lease)
    {
        lock (gate)
        {
            var stream = Current(lease) ?? throw new IOException("Exact native lease observation rejected");
            if (!stream.Terminal) Advance(stream);
            return new ManagedObservation(lease, stream.Read, stream.Terminal, stream.Natural, stream.Terminal,
                stream.Terminal && !stream.Natural ? stream.Cause : null);
        }
    }

    public void RequestRetirement(ManagedLease lease, string cause)
    {
        lock (gate)
        {
            if (Current(lease) is not { Terminal: false } stream) return;
            Advance(stream);
            if (!stream.Terminal) End(stream, false, cause);
        }
    }

    /// <summary>Reads what has been written, no faster than real time from publication; the stream ends naturally once all of it is read.</summary>
    void Advance(Stream stream)
    {
        var due = (long)((Stopwatch.GetTimestamp() - stream.Begun) * (decimal)Rate / Stopwatch.Frequency);
        stream.Read = Math.Max(stream.Read, Math.Min(due, stream.Frames.Count));
        if (stream.Read == stream.Total) End(stream, true, null);
    }

    void End(Stream stream, bool natural, string? cause)
    {
        stream.Terminal = true; stream.Natural = natural; stream.Cause = cause;
        recorded(new HostRecording(Connection.Binding.Endpoint, stream.Lease.Operation, stream.Total, [.. stream.Frames], stream.Read, natural, cause));
    }

    Stream? Current(ManagedLease lease)
    {
        if (lease.Slot is < 0 or >= Lanes) return null;
        return streams[lease.Slot] is { } stream && stream.Lease == lease ? stream : null;
    }

    /// <summary>The lease names this connection, and its lane is not reserved for another operation.</summary>
    bool Own(ManagedLease lease) =>
        lease.Instance == Connection.Instance && lease.Session == Connection.Session && lease.Consumer == Connection.Consumer &&
        lease.Epoch == Connection.Epoch && (reservations[lease.Slot] is not { } held || held.Operation == lease.Operation);

    Reservation Held(Guid op, int lane)
    {
        Lane(lane);
        return reservations[lane] is { } held && held.Operation == op ? held : throw new InvalidOperationException("Lane is not reserved for this operation");
    }

    static void Lane(int lane)
    {
        if (lane is < 0 or >= Lanes) throw new IOException("Native lane out of range: " + lane);
    }
}
