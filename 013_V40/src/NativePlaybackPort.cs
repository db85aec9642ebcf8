/*
 * Connects a playback run to native producers and guards the files that run depends on. Each port
 * wraps one enrolled instance's producer and holds the lane that its Begin call returned. A run
 * opens every active endpoint's port when it is built, then takes repeated Publish and Observe
 * calls and a final Complete check. Any endpoint that throws, is rejected or ends abnormally is
 * failed on its own and its port retired, while the other endpoints carry on. Separately, an
 * authority object keeps pinned files open and hash-checked and goes stale on any change to the
 * shared history store, and a per-endpoint lock file gives exclusive audio leases.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using V40.NativeTransport;

namespace V40;

internal sealed partial class NativePlaybackPort(EnrolledInstance instance, NativeConnection connection) : IPlaybackPort
{
    /// <summary>
    /// Stays -1 until Begin gets a lane; while negative, Publish returns false and Retire skips the
    /// lane and only retires the connection.
    /// </summary>
    int lane = -1;
    public bool RetirementComplete => instance.Producer.IsDisposed;
    public long FirstPcmQpc => instance.Producer.FirstPcmQpc;
    public NativeConnection Connection
    {
        get
        {
            // A disposed producer throws on Connected, so the port then reports a copy of the
            // connection marked disconnected instead of failing.
            try { return connection with { Connected = instance.Producer.Connected }; }
            catch (ObjectDisposedException) { return connection with { Connected = false }; }
        }
    }
    public bool Begin(long id, long start, long end, ReadOnlySpan<float> initial = default)
    { lane = instance.Producer.Begin(id, start, end, initial); return lane >= 0; }
    public bool Publish(long id, long frame, ReadOnlySpan<float> pcm, long tick)
    {
        // The producer clock advances before the lane check, so ticks are delivered even when this
        // port has no lane to publish into.
        instance.Producer.Advance(tick);
        return lane >= 0 && instance.Producer.Publish(lane, id, frame, pcm);
    }
    public void Retire(long id, string reason)
    {
        // The lane is retired with ConnectionClosed whatever the reason text is, and the whole
        // connection is retired afterwards in every case.
        if (lane >= 0) instance.Producer.Retire(lane, id, Retirement.ConnectionClosed);
        instance.Producer.RetireConnection();
    }
    public PlaybackProgress Observe(long id)
    {
        var p = instance.Producer.Observe(lane);
        // Adds this connection's endpoint, instance and epoch to the producer's lane snapshot and
        // stamps it with the current UTC time.
        return new(connection.Binding.Endpoint, instance.Instance, connection.Epoch, id, p.Frame, p.CallbackTick,
            p.Terminal, p.Reason, p.CopiedFrames, DateTime.UtcNow);
    }
}

internal sealed class PlaybackRun
{
    readonly Dictionary<string, IPlaybackPort> ports;
    readonly PlaybackParticipation participation;
    /// <summary>
    /// Holds the endpoints whose Begin succeeded; Observe polls only these.
    /// </summary>
    readonly HashSet<string> begun = new(StringComparer.Ordinal);
    readonly DiagnosticBook diagnostics;
    readonly long id, start, end;
    internal long StartFrame => start; internal long EndFrame => end;
    internal long FirstPcmTick { get; private set; }
    internal long ConnectionReadyTick { get; private set; }
    internal PlaybackParticipation Participation => participation;
    internal PlaybackRun(long id, long start, int frames, IEnumerable<(ParticipationFacts, IPlaybackPort?)> targets,
        DiagnosticBook diagnostics, bool monitoringRequested = false, bool preview = false,
        ReadOnlyMemory<float> initial = default, Func<long>? immediateStart = null)
    {
        this.id = id; this.diagnostics = diagnostics;
        var resolved = targets.ToArray();
        // Targets with a null port get no entry here but still join participation with a null
        // connection; a duplicate endpoint makes ToDictionary throw.
        ports = resolved.Where(x => x.Item2 is not null)
            .ToDictionary(x => x.Item1.Current.Contract.Snapshot.Endpoint, x => x.Item2!, StringComparer.Ordinal);
        participation = new(resolved.Select(x => (x.Item1, x.Item2?.Connection)), monitoringRequested, preview);
        ConnectionReadyTick = Stopwatch.GetTimestamp();
        // The start frame is resolved after the connection-ready tick is taken, and the checked
        // sum throws on overflow; for example start 1000 with 480 frames gives end 1480.
        this.start = immediateStart is null ? start : immediateStart();
        end = checked(this.start + frames);
        // Iterates a snapshot of members, so the loop is not disturbed if Fail changes
        // participation while it runs.
        foreach (var m in participation.Members.ToArray()) if (m.Active) try
        {
                // Any exception, including a missing port entry, fails only this endpoint.
                if (ports[m.Endpoint].Begin(id, this.start, end, initial.Span))
            {
                begun.Add(m.Endpoint);
                // FirstPcmTick is set only when initial PCM was handed to Begin; it prefers the
                // native QPC and falls back to now, and the last endpoint that succeeded sets the
                // value.
                if (!initial.IsEmpty)
                        FirstPcmTick = ports[m.Endpoint].FirstPcmQpc > 0
                            ? ports[m.Endpoint].FirstPcmQpc : Stopwatch.GetTimestamp();
            }
            else Fail(m.Endpoint, "Native playback lease unavailable");
        }
        catch (Exception e) { Fail(m.Endpoint, "Playback lease: " + e.Message); }
    }
    internal void Publish(long frame, ReadOnlySpan<float> pcm, long tick, Func<string, ParticipationFacts> current)
    {
        foreach (var m in participation.Members.ToArray()) if (m.Active)
        {
                var port = ports[m.Endpoint];
                try
                {
                    // Authority is checked again before every block against the caller's current
                    // facts; a rejected publish fails the endpoint at once because nothing is
                    // queued for a retry.
                    if (!participation.Current(m.Endpoint, current(m.Endpoint), port.Connection)) { Fail(m.Endpoint, "Current authority retired"); diagnostics.Retire(m.Endpoint, "Current authority retired"); }
                    else if (!port.Publish(id, frame, pcm, tick)) Fail(m.Endpoint, "PCM publication rejected; no backlog");
                }
                catch (Exception e) { Fail(m.Endpoint, "PCM publication: " + e.Message); }
            }
    }
    internal PlaybackProgress[] Observe()
    {
        var observations = new List<PlaybackProgress>();
        foreach (var m in participation.Members.ToArray()) if (m.Active && begun.Contains(m.Endpoint)) try
        {
                var p = ports[m.Endpoint].Observe(id);
                observations.Add(p);
                // A terminal state for this run with any reason other than EndpointEnded fails the
                // endpoint; otherwise progress counts as flowing only when the frame has passed
                // start and a callback tick exists, so frame 1000 with start 1000 reports no
                // progress.
                if (p.Terminal == id && p.Reason != (long)TerminalReason.EndpointEnded)
                    Fail(m.Endpoint, "Native terminal reason " + (TerminalReason)p.Reason);
                else diagnostics.Transport(id.ToString(), ports[m.Endpoint].Connection, false, p.Frame > start && p.CallbackTick > 0, null);
            }
                    catch (Exception e) { Fail(m.Endpoint, "Progress observation: " + e.Message); }
        return observations.ToArray();
    }
    internal void Fail(string endpoint, string reason)
    {
        // Participation records the failure before retirement is tried; if retirement throws, the
        // extended reason is recorded again and is also the one sent to diagnostics.
        participation.Fail(endpoint, reason);
        if (ports.TryGetValue(endpoint, out var port))
        {
            try { port.Retire(id, reason); } catch (Exception e) { reason += "; retirement: " + e.Message; participation.Fail(endpoint, reason); }
            diagnostics.Transport(id.ToString(), port.Connection, false, false, reason);
        }
    }
    internal void Complete()
    {
        foreach (var m in participation.Members.ToArray()) if (m.Active) try
        {
                var p = ports[m.Endpoint].Observe(id);
                // Completion must be exact: the terminal must belong to this run, end with
                // EndpointEnded and stop at exactly end, so with end 1480 a frame of 1479 fails.
                if (p.Terminal != id || p.Reason != (long)TerminalReason.EndpointEnded || p.Frame != end)
                    Fail(m.Endpoint, "No exact completed native contribution in bounded observation");
            }
                    catch (Exception e) { Fail(m.Endpoint, "Completion: " + e.Message); }
    }
}

internal static class TransportIdentity
{
    static Guid GuidOf(ulong a, ulong b)
    {
        var raw = new byte[16];
        // Puts a at bytes 0 to 7 and b at bytes 8 to 15, in BitConverter's platform byte order.
        BitConverter.GetBytes(a).CopyTo(raw, 0); BitConverter.GetBytes(b).CopyTo(raw, 8);
        return new Guid(raw);
    }
    internal static NativeConnection From(EnrolledInstance e, PlaybackBinding binding) =>
        checked(new(binding, e.Instance, new((int)e.ProcessId, e.ProcessBirth),
            GuidOf(e.Identity.Session0, e.Identity.Session1), GuidOf(e.Identity.Consumer0, e.Identity.Consumer1), e.Identity.Epoch,
                2u, (int)e.Rate, (int)e.Channels, e.Producer.Connected));
    internal static EndpointBinding Enrollment(PlaybackBinding b) =>
        new(b.Endpoint, b.Endpoint, Guid.Parse(Core.GuidOf(b.Endpoint)), b.Generation, b.ContractHash, Evidence.Digest(b),
            b.Run, b.Applicability, b.Continuity, b.SharedHash, b.Rate, b.Channels);
}

internal sealed class PlaybackAuthority : IDisposable
{
    /// <summary>
    /// 0 means current; a watcher thread sets it to 1 through Interlocked and it never returns to
    /// 0.
    /// </summary>
    int dirty;
    internal bool Current => Volatile.Read(ref dirty) == 0;
    readonly List<FileStream> files = [];
    readonly List<FileSystemWatcher> watchers = [];
    internal PlaybackAuthority(WindowsInputs inputs, SourceAccounting source,
        FilePin[]? retainedDependencies = null)
    {
        try
        {
            FilePin[] roots = [inputs.NativeDll, inputs.NativeProbe];
            // Paths are de-duplicated case-insensitively, so a file pinned twice is opened once
            // and only its first pin's hash is checked.
            var dependencies = roots.Concat(inputs.CandidateInstallation is null
                    ? [] : [inputs.CandidateInstallation])
                .Concat(retainedDependencies ?? [])
                .Concat(inputs.SharedHistory?.RetainedStoreFiles ?? [])
                .Concat(inputs.SharedHistory is null ? [] : inputs.SharedHistory.Revisions)
                .Concat(inputs.SharedHistory is null ? [] : [inputs.SharedHistory.Origin,
                    inputs.SharedHistory.SurfaceWitness, inputs.SharedHistory.ConfigurationWitness])
                .DistinctBy(p => p.Path, StringComparer.OrdinalIgnoreCase);
            if (inputs.SharedHistory is not null)
            {
                // The watcher starts before the files are hashed, so a store change made during
                // verification still marks the authority stale.
                var watcher = new FileSystemWatcher(inputs.SharedHistory.Store)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite
                };
                watcher.Created += (_, _) => Stale();
                watcher.Changed += (_, _) => Stale();
                watcher.Deleted += (_, _) => Stale();
                watcher.Renamed += (_, _) => Stale();
                watcher.Error += (_, _) => Stale();
                watcher.EnableRaisingEvents = true;
                watchers.Add(watcher);
            }
            foreach (var p in dependencies)
            {
                // Each handle stays open with FileShare.Read, which blocks writers for this
                // object's lifetime, and the hash is taken through that same held stream.
                var file = new FileStream(p.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
                files.Add(file);
                Evidence.Require(Convert.ToHexString(SHA256.HashData(file)).Equals(p.Sha256, StringComparison.OrdinalIgnoreCase),
                    "Current authority pin changed: " + p.Path);
            }
        }
        catch { Dispose(); throw; }
        // Every watcher event, including Error, is treated as a change: it marks the authority
        // stale and reports a source failure for the endpoint.
        void Stale()
        {
            Interlocked.Exchange(ref dirty, 1);
            source.Ingress(inputs.QualifiedEndpoint, NoticeKind.SourceFailure, null,
                "Shared publication history changed; exact reconciliation required");
        }
    }
    public void Dispose() { foreach (var w in watchers) w.Dispose(); foreach (var f in files) f.Dispose(); }
}

internal static class EndpointAudioLease
{
    internal static FileStream Open(string state, string endpoint)
    {
        var directory = Path.Combine(state, "audio-leases");
        Directory.CreateDirectory(directory);
        // FileShare.None makes a second open of the same endpoint's lease fail while this stream
        // is held; the caller owns the stream, and disposing it frees the lease.
        return new(Path.Combine(directory, Core.GuidOf(endpoint) + ".lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
    }
}
