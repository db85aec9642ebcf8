/*
 * Two thread-static scopes for synchronous observation work. ObservationReadCycle keeps a private
 * copy of each file's bytes, keyed by full path, and attaches derived values to that copy: digest,
 * Base64 text and parsed artifacts. It reuses them only when the caller's bytes match the copy
 * exactly. Chain memoizes a Resolution along with the exact inputs captured while computing it,
 * and rereads those inputs before each reuse. A write disables the cycle for the rest of its life.
 * ObservedSharedArtifacts records validated artifacts into the innermost receipt, and both scopes
 * must be disposed on their creating thread in nesting order.
 */
using System.Collections.Immutable;
using System.IO;
using System.Runtime.CompilerServices;

namespace NorreVio.V38.Upgrades;

/// <summary>Synchronous same-thread observer state. Exact bytes are cached per path for the cycle's lifetime;
/// any write disables the cycle and clears every entry.</summary>
public sealed class ObservationReadCycle : IDisposable
{
    [ThreadStatic]
    private static ObservationReadCycle? current;
    private readonly int thread = Environment.CurrentManagedThreadId;
    private readonly Dictionary<string, Entry> files = new(StringComparer.Ordinal);
    private readonly ConditionalWeakTable<byte[], Entry> captures = new();
    private List<(string Path, byte[] Bytes)>? collecting;
    private readonly Dictionary<string, (Resolution Resolution, (string Path, byte[] Bytes)[] Inputs)> chains = new(StringComparer.Ordinal);
    private long retained;
    private bool usable = true;
    private bool disposed;
    private bool completeClosure;
    private const long ByteLimit = 64L * 1024 * 1024;
    /// <summary>
    /// Yields null once a write has disabled the cycle, so callers stop caching. The thread-static
    /// field stays set until Dispose, so a new cycle still cannot be opened.
    /// </summary>
    public static ObservationReadCycle? Current => current is { usable: true } c ? c : null;
    public ObservationReadCycle()
    {
        if (current is not null) throw new InvalidOperationException("Nested observation read cycles are not supported");
        current = this;
        ObservationIO.Count("reuse.cycle");
    }
    private sealed class Entry
    {
        internal readonly byte[] Bytes;
        internal string? Digest, Base64;
        internal readonly Dictionary<Type, object> Parsed = new();
        public Entry(byte[] bytes)
        {
            Bytes = bytes;
        }
    }
    private Entry? Capture(string path, byte[] bytes)
    {
        // Calls from another thread or after invalidation get no entry, and callers then compute
        // without caching.
        if (!usable || Environment.CurrentManagedThreadId != thread) return null;
        path = Path.GetFullPath(path);
        if (!files.TryGetValue(path, out var e) || !bytes.AsSpan().SequenceEqual(e.Bytes))
        {
            if (e is not null) files.Remove(path);
            // Entries are capped at 4096 per cycle and 64 MiB of retained bytes. For example, with
            // 60 MiB retained a 5 MiB file misses, because 5 exceeds the 4 MiB left. A miss leaves
            // that input unrecorded, so the running Chain must not be memoized.
            if (files.Count >= 4096 || bytes.Length > ByteLimit - retained) { completeClosure = false; ObservationIO.Count("reuse.capacity-miss"); return null; }
            // Stores a copy so later changes to the caller's array cannot alter the cached bytes.
            e = new Entry([.. bytes]);
            files[path] = e;
            retained += bytes.Length;
            ObservationIO.Count("reuse.content-miss");
        }
        else ObservationIO.Count("reuse.exact-byte-hit");
        // ConditionalWeakTable.Add throws on an existing key, so any previous mapping for this
        // array instance is removed first.
        captures.Remove(bytes);
        captures.Add(bytes, e);
        // Records the stored copy, not the caller's array, as an input of the Chain being
        // computed.
        collecting?.Add((path, e.Bytes));
        return e;
    }
    internal void Read(string path, byte[] bytes) => Capture(path, bytes);
    private Entry? Find(byte[] bytes, string? path = null)
    {
        if (!usable) return null;
        // The lookup is by array identity, so the content check catches an array mutated after it
        // was captured.
        if (captures.TryGetValue(bytes, out var e) && bytes.AsSpan().SequenceEqual(e.Bytes)) return e;
        return path is null ? null : Capture(path, bytes);
    }
    internal string Digest(byte[] bytes, string path, Func<string> compute)
    {
        var e = Find(bytes, path);
        if (e?.Digest is { } d) { ObservationIO.Count("reuse.digest-hit", bytes: bytes.Length); return d; }
        ObservationIO.Count("reuse.digest-miss");
        var computed = compute();
        if (e is not null) e.Digest = computed;
        return computed;
    }
    internal T Parse<T>(byte[] bytes, Func<T> parse)
    {
        // Only these artifact types are cached. Because no path is passed, only arrays captured
        // earlier can hit, and other types always parse.
        var e = typeof(T) == typeof(Origin) || typeof(T) == typeof(Qualification) || typeof(T) == typeof(Plan) || typeof(T) == typeof(Revision) || typeof(T) == typeof(Closure) || typeof(T) == typeof(RuntimeProof) || typeof(T) == typeof(Reconstruction) ? Find(bytes) : null;
        if (e is not null && e.Parsed.TryGetValue(typeof(T), out var v)) { ObservationIO.Count("reuse.artifact-parse-hit"); return (T)v; }
        ObservationIO.Count("reuse.artifact-parse-miss");
        var r = parse();
        // Null results are not stored, so they are parsed again on every call.
        if (e is not null && r is not null) e.Parsed[typeof(T)] = r;
        return r;
    }
    internal string Encode(byte[] bytes, string path)
    {
        var e = Find(bytes, path);
        if (e?.Base64 is { } d) { ObservationIO.Count("reuse.export-hit"); return d; }
        ObservationIO.Count("reuse.export-miss");
        var computed = Convert.ToBase64String(bytes);
        if (e is not null) e.Base64 = computed;
        return computed;
    }
    internal Resolution Chain(string key, Func<Resolution> interpret)
    {
        if (chains.TryGetValue(key, out var cached))
        {
            var valid = true;
            foreach (var input in cached.Inputs)
                if (!ObservationIO.Bytes(input.Path).AsSpan().SequenceEqual(input.Bytes)) { valid = false; break; }
            if (valid) { ObservationIO.Count("reuse.chain-hit"); return cached.Resolution; }
            chains.Remove(key);
        }
        ObservationIO.Count("reuse.chain-miss");
        collecting = []; completeClosure = true;
        try
        {
            var result = interpret();
            // The result is stored only if no write or capacity miss happened, fewer than 128
            // chains exist, and every path was read with identical bytes each time. A file that
            // changed between two reads blocks caching.
            if (usable && completeClosure && chains.Count < 128 && collecting.GroupBy(x => x.Path, StringComparer.Ordinal).All(g => g.All(x => x.Bytes.AsSpan().SequenceEqual(g.First().Bytes))))
                chains[key] = (result, collecting.DistinctBy(x => x.Path, StringComparer.Ordinal).ToArray());
            return result;
        }
        finally { collecting = null; }
    }
    public static void InvalidateForWrite()
    {
        // Clears the thread's cycle but leaves it current, so its owner can still dispose it
        // normally.
        if (current is { } c) { c.usable = false; c.files.Clear(); c.captures.Clear(); c.chains.Clear(); c.retained = 0; ObservationIO.Count("reuse.write-invalidated"); }
    }
    public void Dispose()
    {
        if (disposed) return;
        // Disposal must happen on the owning thread while this cycle is still current.
        if (Environment.CurrentManagedThreadId != thread || !ReferenceEquals(current, this)) throw new InvalidOperationException("Observation cycle crossed its synchronous owner boundary");
        disposed = true; usable = false; current = null; files.Clear(); captures.Clear(); chains.Clear(); collecting = null; retained = 0;
    }
}

/// <summary>Per-observer receipt of exact inputs consumed from the Stable shared observation cycle.</summary>
public sealed class ObservedSharedArtifacts : IDisposable
{
    [ThreadStatic]
    private static ObservedSharedArtifacts? current;
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the enclosing receipt
    /// before this one becomes current.
    /// </summary>
    private readonly ObservedSharedArtifacts? previous = current;
    private readonly int thread = Environment.CurrentManagedThreadId;
    /// <summary>
    /// Paths compare case-insensitively here, unlike the ordinal keys of the read cycle.
    /// </summary>
    private readonly Dictionary<string, Artifact> inputs = new(StringComparer.OrdinalIgnoreCase);
    private bool disposed;
    public bool Complete { get; private set; } = true;
    public ObservedSharedArtifacts() => current = this;
    public static void CurrentReference(string path)
    {
        // Reads the artifact's bytes only while a receipt is active, and discards the result.
        if (current is not null) _ = Artifact.At(path).Bytes();
    }
    internal static void Validated(Artifact input)
    {
        var c = current;
        if (c is null) return;
        var p = Path.GetFullPath(input.Path);
        // A second sighting of a path with a different hash, or more than 4096 inputs, marks the
        // receipt incomplete and leaves the entry unrecorded. The same hash simply overwrites the
        // entry.
        if (c.inputs.Count >= 4096 || (c.inputs.TryGetValue(p, out var old) && old.Sha256 != input.Sha256)) { c.Complete = false; return; }
        c.inputs[p] = input with { Path = p };
    }
    /// <summary>
    /// Ordinal path order gives a stable listing regardless of insertion order.
    /// </summary>
    public ImmutableArray<Artifact> Inputs => [.. inputs.Values.OrderBy(a => a.Path, StringComparer.Ordinal)];
    public void Dispose()
    {
        if (disposed) return;
        if (thread != Environment.CurrentManagedThreadId || !ReferenceEquals(current, this)) throw new InvalidOperationException("Shared observer receipt crossed its synchronous scope");
        // Restores the enclosing receipt, so receipts must be disposed innermost first.
        disposed = true; current = previous;
    }
}
