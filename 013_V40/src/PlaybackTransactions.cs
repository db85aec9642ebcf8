/*
 * Bridges managed playback producers to a native context through P/Invoke, with every native call
 * run on one dedicated writer thread. N3Writer owns that thread and its queue.
 * N3NativePlaybackPort sends each reservation, publication, write, observation and retirement
 * request through the writer, turning managed leases into the sequential Lease struct and native
 * results into immutable managed records. A released flag, set on the writer thread, makes later
 * calls throw, except where WithReleaseProof returns fixed retired answers instead. N3Native.Check
 * turns negative native results into IOExceptions that carry the native error text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace V40;

/// <summary>
/// Exact immutable observation copied out of the native registry. Producers never obtain a
/// retained native record, fixed-position SRSW cell, native byte view, or lifetime proof.
/// </summary>
internal sealed record ManagedObservation(
    ManagedLease Lease,
    long ReadFrames,
    bool Terminal,
    bool Natural,
    bool StrongRetired,
    string? Cause = null,
    bool SharedFault = false);

/// <summary>
/// Exact immutable retirement proof copied out of the native registry. These proofs are not
/// native retained records and cannot rewrite a lane or admit a later publication.
/// </summary>
internal sealed record ManagedConnectionRetirement(NativeConnection Identity, bool Detached);

/// <summary>
/// Supplies the playback ports for an endpoint and may adjust participation facts; the default
/// PlaybackFacts returns the facts it is given unchanged.
/// </summary>
internal interface IManagedPlaybackEnvironment
{
    IManagedPlaybackPort[] PlaybackConsumers(string endpoint);

    /// <summary>Optional non-target requirements such as the beacon slot. Missing facts are not inferred from crashes.</summary>
    ParticipationFacts PlaybackFacts(ParticipationFacts facts) => facts;
}

/// <summary>
/// A lost or monotonic observation is shared native failure. It never starts target-safety
/// recovery and cannot forge a natural terminal or strong retirement for any lease.
/// </summary>
internal sealed class ManagedPlaybackSharedObservationException : IOException
{
    public ManagedPlaybackSharedObservationException(string message, Exception? inner = null)
        : base(message, inner) { }
}

/// <summary>Serializes one native context's producer control/lease surface.</summary>
internal sealed class N3Writer : IDisposable
{
    /// <summary>
    /// The default backing store is a FIFO ConcurrentQueue, so queued actions run in the order Call
    /// added them, one at a time.
    /// </summary>
    private readonly BlockingCollection<Action> queue = new();
    private readonly Thread thread;

    internal N3Writer()
    {
        // The loop blocks until an action arrives and ends only after CompleteAdding has been
        // called and the queue is drained. Because the thread is a background thread, it does not
        // keep the process alive.
        thread = new Thread(() =>
        {
            foreach (var item in queue.GetConsumingEnumerable()) item();
        }) { IsBackground = true, Name = "N3 native producer writer" };
        thread.Start();
    }

    /// <summary>
    /// If the caller is already on the writer thread, the action runs inline. Nested calls, such as
    /// WithReleaseProof invoking Info, which calls Call again, would otherwise queue work behind
    /// themselves and wait forever.
    /// </summary>
    internal T Call<T>(Func<T> action)
    {
        if (ReferenceEquals(Thread.CurrentThread, thread))
            return action();
        // RunContinuationsAsynchronously stops SetResult from running a waiter's continuations
        // inline on the writer thread, which would hold up later queued actions.
        var completed = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Once Dispose has called CompleteAdding, this Add throws InvalidOperationException.
        // WithReleaseProof depends on that exception.
        queue.Add(() =>
        {
            // An exception from the action is stored in the task, and GetResult below rethrows it
            // unwrapped to the caller instead of killing the writer thread.
            try { completed.SetResult(action()); }
            catch (Exception error) { completed.SetException(error); }
        });
        return completed.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// The order matters. CompleteAdding lets already queued actions finish, Join waits for the
    /// loop to end, and only then is the queue disposed. Calling Dispose from the writer thread
    /// itself would make Join wait on its own thread.
    /// </summary>
    public void Dispose()
    {
        queue.CompleteAdding();
        thread.Join();
        queue.Dispose();
    }
}

internal static class N3Native
{
    private const string Dll = "NorreVio.Native.N3.dll";
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr n3_error();
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int n3_create(string token, string exe, uint rate,
        uint channels, uint maximum, uint specimen, out IntPtr context);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int n3_info(IntPtr context, out Info info);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int n4_identity(IntPtr context, out V40.
        NativeTransport.Identity identity);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int n3_failed_child(out Info info);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int n3_prepare(IntPtr context, uint lane, Guid op, Guid[] roots, uint count);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int n3_commit(IntPtr context, uint lane, Guid op);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int n3_authorize(IntPtr context, uint lane, Guid op);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int n3_release(IntPtr context, uint lane, Guid op);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int n3_begin(IntPtr context, in Lease lease, uint total,
        float[] pcm, uint count, long tick, out Observation observation);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int n3_write(IntPtr context, in Lease lease, uint offset,
        float[] pcm, uint count);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int n3_cancel(IntPtr context, in Lease lease);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int n3_observe(IntPtr context, in Lease lease, out Observation observation);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int n3_connection(IntPtr context, uint request, out uint detached);

    /// <summary>Exact distinct-lane record copied as one unit under the native lane gate.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int n3_lane(nint context, uint lane, out LaneInfo info);
    /// <summary>Submits one bounded private mix step.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int n3_step_start(IntPtr context, uint frames, uint gate, uint lane);
    /// <summary>Releases one submitted bounded step at the named point.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int n3_gate(IntPtr context, uint release);
    /// <summary>Finishes one submitted bounded step, copying at most the declared private capture bound.</summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int n3_step_finish(IntPtr context, [Out] float[] output, uint length,
        out Reply reply);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int n3_fault(IntPtr context, uint kind, uint lane);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int n3_stop_child(IntPtr context, uint code);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int n3_destroy(IntPtr context);

    /// <summary>
    /// Negative native results mean failure and become an IOException with the native error string,
    /// read as ANSI. Zero and positive results are returned, and callers mostly treat exactly 1 as
    /// success.
    /// </summary>
    internal static int Check(int result)
    {
        if (result < 0) throw new IOException("N3: " + Marshal.PtrToStringAnsi(n3_error()));
        return result;
    }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        internal struct Event
        {
            /// <summary>
            /// A fixed inline buffer of 32 ANSI characters; the native event record must reserve
            /// the same space.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Point;
            public uint Lane;
            public long Wire;
            public long Read;
            public long Ack;
            public long Reason;
        }
    /// <summary>
    /// Sequential layout with this field order is what the native side reads through the in
    /// parameter. Reordering or retyping a field changes the struct that native code sees.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Lease
    {
        public Guid Operation, Instance, Session, Consumer;
        public ulong Epoch;
        public uint Lane, Reserved;
        public long Wire;
        internal Lease(ManagedLease x)
        { Operation = x.Operation; Instance = x.Instance; Session = x.Session;
          // Slot is cast straight to uint, and Reserved is always written as zero.
          Consumer = x.Consumer; Epoch = x.Epoch; Lane = (uint)x.Slot; Reserved = 0; Wire = x.Wire; }
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Info
    {
        public Guid Endpoint, Instance, Session, Consumer;
        public ulong Epoch, Born;
        public uint Pid, Capable;
        public long ConsumerState, ProducerState;
        public uint Rate, Channels, Maximum, Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct LaneInfo
    {
        public Guid Owner, Pending, Prepared;
        public long Playback, Ack, Reason, Read;
        public uint Owned, Sent;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Observation
    {
        /// <summary>
        /// The uint flags are compared only with 1 in Observe, so any other nonzero value counts as
        /// false.
        /// </summary>
        public long Read, Wire, Reason, PublicationBefore, PublicationAfter;
        public uint Terminal, Retired, SharedFault, Sent;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct State
    {
        public long Wire, Next;
        public uint Loaded, Position, Fraction, SourceEnded;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] Carry;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Reply
    {
        public uint Ok, EventCount, Allocations;
        /// <summary>
        /// Both inline arrays have fixed lengths (4 states, 128 events) that must match the native
        /// Reply layout, or marshalling reads the wrong bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public State[] States;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public Event[] Events;
    }
}

/// <summary>
/// Engine port: ordinary producer/engine commands enter the native registry;
/// nothing copies a retained native record out of the authority. Only status/reservation
/// witnesses copied from that registry are read outside.
/// </summary>
internal sealed class N3NativePlaybackPort(
    N3Writer writer,
    IntPtr context,
    NativeConnection identity,
    bool recordEvidence = true)
    : IManagedPlaybackPort, IManagedPlaybackReservations
{
    internal readonly N3Writer Writer = writer;
    internal readonly IntPtr Context = context;
    /// <summary>
    /// Volatile because WithReleaseProof reads it off the writer thread as a fast path; the writer
    /// thread rechecks it before acting.
    /// </summary>
    private volatile bool released;
    private readonly bool recordEvidence = recordEvidence;

    public NativeConnection Connection { get; } = identity;
    /// <summary>
    /// Evidence is a plain List, and the shown callers append to it only from inside actions on the
    /// writer thread.
    /// </summary>
    private void Record(object value) { if (recordEvidence) Evidence.Add(value); }
    internal readonly List<object> Evidence = [];

    /// <summary>
    /// Checking released inside the writer action means the check and the native call cannot
    /// interleave with MarkReleased, which also runs on the writer.
    /// </summary>
    internal T Call<T>(Func<T> action) => Writer.Call(() =>
        released
            ? throw new IOException("Exact candidate native context already retired and released")
            : action());

    /// <summary>
    /// Running on the writer orders the flag after every call queued before it, so those calls
    /// still see the context as live. The bool return exists only to fit Call.
    /// </summary>
    internal void MarkReleased() => Writer.Call(() => { released = true; return true; });

    internal N3Native.Info Info => Call(() =>
    {
        N3Native.Check(N3Native.n3_info(Context, out var raw));
        return raw;
    });

    internal V40.NativeTransport.Identity ExactIdentity => Call(() =>
    {
        N3Native.Check(N3Native.n4_identity(Context, out var raw));
        return raw;
    });

    /// <summary>
    /// Only provable holder release may cross the native lifetime destructors. Otherwise
    /// the candidate remains invariant state; no stale wire/pointer/handle/priority
    /// witness here can prove ownership.
    /// </summary>
    private T WithReleaseProof<T>(Func<T> retired, Func<T> active)
    {
        // After release this answers without touching the writer, which may already be disposed.
        if (released) return retired();
        try
        {
            // Rechecked on the writer thread because release can happen between the fast-path read
            // and the moment this action runs.
            return Writer.Call(() => released ? retired() : active());
        }
        catch (InvalidOperationException) when (released)
        {
            // The destructor won the race and stopped the writer. Retired remains true.
            return retired();
        }
    }

    /// <summary>
    /// Reports false once released. Otherwise it is true only when the native Capable field is
    /// exactly 1; Info's nested Call runs inline because this code is already on the writer thread.
    /// </summary>
    public bool StrongFenceCapability => WithReleaseProof(
        () => false, () => Info.Capable == 1);

    /// <summary>
    /// After release this returns a detached retirement for this connection. While live, native
    /// request 0 queries state, and only a returned value of 1 yields a retirement; any other value
    /// yields null.
    /// </summary>
    public ManagedConnectionRetirement? ConnectionRetirement => WithReleaseProof<ManagedConnectionRetirement?>(
        () => new(Connection, true), () =>
        {
            N3Native.Check(N3Native.n3_connection(Context, 0, out var value));
            return value == 1 ? new(Connection, true) : null;
        });

    /// <summary>
    /// The identity must equal this port's Connection or the call throws. Native request 1 asks for
    /// retirement, and after release it returns 0 without a native call.
    /// </summary>
    public void RequestConnectionRetirement(NativeConnection identity)
    {
        if (identity != Connection)
            throw new IOException("Wrong connection retirement identity");
        WithReleaseProof(
            () => 0, () => N3Native.Check(N3Native.n3_connection(Context, 1, out _)));
    }

    /// <summary>
    /// Only a native result of exactly 1 counts as prepared. The evidence keeps the caller's roots
    /// array itself rather than a copy.
    /// </summary>
    public bool PrepareReservation(Guid op, int lane, Guid[] roots) =>
        Call(() =>
        {
            var ok = N3Native.Check(N3Native.n3_prepare(
                Context, (uint)lane, op, roots, (uint)roots.Length)) == 1;
            Record(new { Kind = "NativeReservation",
                         Operation = op, Lane = lane, Roots = roots, Success = ok });
            return ok;
        });

    /// <summary>
    /// Commit and authorize discard non-negative results; only negative results, which Check turns
    /// into exceptions, signal failure.
    /// </summary>
    public void CommitReservation(Guid op, int lane) =>
        Call(() => N3Native.Check(N3Native.n3_commit(Context, (uint)lane, op)));

    public void AuthorizeReservation(Guid op, int lane) =>
        Call(() => N3Native.Check(N3Native.n3_authorize(Context, (uint)lane, op)));

    /// <summary>
    /// Release reports true only when the native result is 1.
    /// </summary>
    public bool ReleaseReservation(Guid op, int lane) =>
        Call(() => N3Native.Check(N3Native.n3_release(Context, (uint)lane, op)) == 1);

    /// <summary>
    /// Begin copies the initial samples into a new array for marshalling and passes their sample
    /// count, not a frame count. A result of 1 maps to Published. A result of 0 maps to
    /// NotPublished with a refusal reason. Any other positive result maps to NotPublished with no
    /// reason. Stopwatch.Frequency is passed alongside the native PublicationAfter value.
    /// </summary>
    public ManagedPublication Begin(ManagedLease lease, int totalFrames,
        ReadOnlyMemory<float> initial, long tick) => Call<ManagedPublication>(() =>
        {
            var wire = new N3Native.Lease(lease);
            var pcm = initial.ToArray();
            var result = N3Native.Check(N3Native.n3_begin(
                Context, in wire, (uint)totalFrames, pcm, (uint)pcm.Length, 0, out var observation));
            Record(new { Kind = "NativePublication", Lease = lease,
                         TotalFrames = totalFrames,
                         Pcm = recordEvidence ? pcm : null,
                         Result = result, Observation = observation });
            return new(lease, result == 1 ? PublicationEffect.Published : PublicationEffect.NotPublished,
                observation.PublicationAfter,
                result == 0 ? "Native pre-publication refusal" : null, Stopwatch.Frequency);
        });

    /// <summary>
    /// Succeeds only when n3_write returns 1. The offset and sample count are cast to uint, so a
    /// negative offset wraps to a large unsigned value.
    /// </summary>
    public bool Write(ManagedLease lease, int offset, ReadOnlyMemory<float> pcm, long tick) =>
        Call(() =>
        {
            var wire = new N3Native.Lease(lease);
            var data = pcm.ToArray();
            var result = N3Native.Check(N3Native.n3_write(
                Context, in wire, (uint)offset, data, (uint)data.Length)) == 1;
            Record(new { Kind = "NativeWrite", Lease = lease, DrySample = offset,
                         FrameCount = data.Length, Success = result });
            return result;
        });

    /// <summary>
    /// Any result other than 1 throws, so callers never get an observation for a rejected lease.
    /// Evidence is recorded only for terminal or shared-fault observations, which keeps routine
    /// polling out of the log.
    /// </summary>
    public ManagedObservation Observe(ManagedLease lease) => Call(() =>
    {
        var wire = new N3Native.Lease(lease);
        if (N3Native.Check(N3Native.n3_observe(Context, in wire, out var observation)) != 1)
            throw new IOException("Exact native lease observation rejected");
        if (observation.Terminal == 1 || observation.SharedFault == 1)
        {
            Record(new
            {
                Kind = "NativeObservation",
                Lease = lease,
                Observation = observation
            });
        }
        // Natural is true only when Reason is 1. A shared fault takes priority for the cause text.
        // For example, Terminal=1, Reason=3, SharedFault=0 gives "Native terminal reason=3", while
        // Terminal=1, Reason=1 gives no cause.
        return new ManagedObservation(
            lease,
            observation.Read,
            observation.Terminal == 1,
            observation.Reason == 1,
            observation.Retired == 1,
            observation.SharedFault == 1 ? "Native connection lost"
                : observation.Terminal == 1 && observation.Reason != 1
                    ? "Native terminal reason=" + observation.Reason : null,
            observation.SharedFault == 1);
    });

    /// <summary>
    /// The cancel result is recorded as evidence and returned only to satisfy Call's generic type;
    /// callers learn of failure only through the exception Check throws on a negative result.
    /// </summary>
    public void RequestRetirement(ManagedLease lease, string cause) => Call(() =>
    {
        var wire = new N3Native.Lease(lease);
        var result = N3Native.Check(N3Native.n3_cancel(Context, in wire));
        Record(new
        {
            Kind = "NativeCancel",
            Lease = lease,
            Cause = cause,
            Result = result
        });
        return result;
    });
}
