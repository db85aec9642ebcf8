/*
 * Decides when two blob-typed device property values count as the same by comparing their bytes
 * with two header bytes cleared, keeps the latest diagnostic result per endpoint, allows only one
 * running diagnostic job per endpoint, and builds a readiness view from participation facts.
 * HybridLifecycle ties the pieces together, so retiring an endpoint updates applicability, cancels
 * its running job and marks its stored diagnostic stale, in that order.
 */
namespace V40;

using System.Runtime.CompilerServices;
using System.Buffers.Binary;
using System.Text.Json.Nodes;

internal static class DeviceFormatBlob
{
    internal const int Header = 8;
    const ushort VtBlob = 65;

    /// <summary>
    /// Returns the bytes after the 8-byte header, or null if the value is not a Blob, is not valid
    /// base64, is shorter than 26 bytes, or does not start with the VtBlob tag. For example, a
    /// 30-byte blob yields 22 bytes.
    /// </summary>
    internal static byte[]? Payload(Value? value)
    {
        if (value?.Type != (uint)Kind.Blob) return null;
        byte[] blob;
        try { blob = Convert.FromBase64String(value.Bytes); } catch (FormatException) { return null; }
        if (blob.Length < 26) return null;
        if (BitConverter.ToUInt16(blob, 0) != VtBlob) return null;
        return blob[Header..];
    }

    /// <summary>
    /// Two blobs that differ only in bytes 2 and 3 compare equal here. Values that fail Payload are
    /// equal only through the first check.
    /// </summary>
    internal static bool Same(Value? a, Value? b)
    {
        if (a == b) return true;
        return Payload(a) is not null && Payload(b) is not null && Identity(a!) == Identity(b!);
    }

    internal static bool SameProperty(string name, Value? a, Value? b)
    {
        // Only this one property name, matched without regard to case, gets the looser blob
        // comparison.
        if (!name.Equals("{f19f064d-082c-4e27-bc73-6882a1bb8e4c},0", StringComparison.OrdinalIgnoreCase)) return a == b;
        return Same(a, b);
    }

    internal static Value? Identity(Value value)
    {
        if (Payload(value) is null) return value;
        var blob = Convert.FromBase64String(value.Bytes);
        // Returns the same instance when those bytes are already zero, so a new Value is created
        // only when something changes.
        if (blob[2] == 0 && blob[3] == 0) return value;
        blob[2] = 0;
        blob[3] = 0;
        return new Value((uint)Kind.Blob, Convert.ToBase64String(blob));
    }
}

internal record DiagnosticResult(string Attempt, DiagnosticState State, DiagnosticClass EvidenceClass,
    DateTime AcquiredUtc, PlaybackBinding? Binding, ProofTicket? Proof, NativeConnection? Connection,
    string? Path, string? Hash, string? Reason, long EventOrder = 0);

internal sealed class DiagnosticBook
{
    readonly Dictionary<string, DiagnosticResult> last = new(StringComparer.Ordinal);
    readonly object gate = new();

    /// <summary>
    /// Reading never changes the book. A binding mismatch returns a stale copy and leaves the
    /// stored entry as it was.
    /// </summary>
    internal DiagnosticResult Get(string id, PlaybackBinding? current)
    {
        lock (gate)
        {
            if (!last.TryGetValue(id, out var d))
                return new("", DiagnosticState.NotChecked, DiagnosticClass.None, DateTime.MinValue, current, null, null, null, null, "No dedicated processing verification requested");
            if (d.Binding != current) return d with { State = DiagnosticState.Stale, Reason = "Endpoint applicability/authority changed; retained historical diagnostic" };
            return d;
        }
    }
    internal void Record(string id, DiagnosticResult d) // non-regressive by acquisition time
    {
        lock (gate)
        {
            // An older acquisition time never replaces a newer one. On equal times, the later call
            // wins.
            if (!last.TryGetValue(id, out var old) || old.AcquiredUtc <= d.AcquiredUtc) last[id] = d;
        }
    }
    /// <summary>
    /// The entry is keyed by the connection's endpoint. Any error gives NotProven and BenignTrap.
    /// Otherwise the class goes to ExactMetadata if the job progressed, to TechnicalTransport if it
    /// was only acknowledged, and to Structural if neither happened.
    /// </summary>
    internal void Transport(string attempt, NativeConnection c, bool acknowledged, bool progressed, string? error = null)
        => Record(c.Binding.Endpoint, new(attempt,
            error is null ? DiagnosticState.NativeOpen : DiagnosticState.NotProven,
            error is not null ? DiagnosticClass.BenignTrap : progressed ? DiagnosticClass.ExactMetadata : acknowledged ? DiagnosticClass.TechnicalTransport : DiagnosticClass.Structural,
            DateTime.UtcNow, c.Binding, null, c, null, null, error ?? "Technical transport evidence only; no captured/acoustic verification"));
    internal void Retire(string id, string reason)
    { lock (gate)
        {
            // An unknown id is ignored, so retiring never creates an entry.
            if (last.TryGetValue(id, out var old)) last[id] = old with { State=DiagnosticState.Stale, Reason=reason };
        } }
}

internal sealed class DiagnosticJobs
{
    readonly Dictionary<string, CancellationTokenSource> active = new(StringComparer.Ordinal);
    internal int Started { get; private set; }
    internal IDisposable Start(string id, out CancellationToken cancellation)
    {
        lock (active)
        {
            // A second start for the same id fails until the first lease is disposed, even after
            // Invalidate.
            if (active.ContainsKey(id)) throw new IOException("Exact endpoint diagnostic already in flight");
            var cts = new CancellationTokenSource();
            active.Add(id, cts); Started++; cancellation = cts.Token;
            // Disposing the lease is the only thing that frees the id and disposes the token
            // source.
            return new Lease(() => { lock (active) { active.Remove(id); cts.Dispose(); } });
        }
    }
    internal void Invalidate(string id)
    {
        // This cancels the token but leaves the entry, so the job's own lease still has to release
        // it.
        lock (active) if (active.TryGetValue(id, out var cts)) cts.Cancel();
    }
    sealed class Lease(Action done) : IDisposable { public void Dispose() => done(); }
}

internal record NormalView(string Endpoint, bool Integrated, bool Use, string Availability, string Validation, string Contract, string Recovery, bool StructuralReady, bool TransportReady, string Readiness, string? PlaybackError);

internal static class HybridPresentation
{
    internal static NormalView Normal(ParticipationFacts f, NativeConnection c, bool formalPassed = false, string? playbackError = null)
    {
        var s = Participation.Structural(f); var t = Participation.Transport(f, c); var id=f.Current.Contract.Snapshot.Endpoint;
        bool integrated = f.Current.Owner is not null, use = f.Current.Owner?.Use ?? false;
        // A missing state or any unlisted number is shown as Unavailable.
        var state = f.Current.Contract.Device["state"]?.GetValue<int>() switch { 1=>"Active",2=>"Disabled",4=>"NotPresent",8=>"Unplugged",_=>"Unavailable"}; // DEVICE_STATE numbering
        return new(id, integrated, use, state, formalPassed ? "Pass" : "NotValidated",
            s.Allowed ? "Current" : s.Reason, f.Recovery, s.Allowed, t.Allowed, t.Allowed ? "Ready to attempt playback" : t.Reason, playbackError);
    }
}

internal sealed class HybridLifecycle(Applicability applicability, DiagnosticJobs jobs, DiagnosticBook diagnostics)
{
    internal long Retire(string id, string reason)
    {
        // Returns the sequence number from the applicability retirement.
        var b = applicability.Retire(id, reason); jobs.Invalidate(id); diagnostics.Retire(id, reason); return b.Sequence;
    }
    internal void Startup(IEnumerable<string> ids) { foreach (var i in ids) Retire(i, "Startup missing graph history"); }
}
