/*
 * Wraps file reads, directory listings, SHA-256 hashing, JSON parsing and Base64 encoding so that
 * each operation reports counts and start timestamps to callbacks held in AsyncLocal slots.
 * Measure installs those callbacks for the current async flow and returns a scope that puts back
 * the previous ones when disposed. Digest, Parse and Encode hand their work to
 * ObservationReadCycle.Current when one is active, and Bytes passes every file it reads to that
 * cycle.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using NorreVio.V38.Foundation;

namespace NorreVio.V38.Upgrades;

public static class ObservationIO {
    /// <summary>
    /// Receives (name, count, bytes, path); AsyncLocal keeps each async flow's hooks separate from
    /// concurrent flows.
    /// </summary>
    private static readonly AsyncLocal<Action<string, long, long, string?>?> sink = new();
    private static readonly AsyncLocal<Action<string, long, long>?> timing = new();
    private static readonly AsyncLocal<Action<string, long, long, string?>?> attribution = new();
    private sealed class Scope(Action close) : IDisposable { public void Dispose() => close(); }
    public static IDisposable Measure(Action<string, long, long, string?> record, Action<string, long, long>? elapsed = null,
        Action<string, long, long, string?>? detail = null) {
        // All three slots are replaced, even with null, so a nested Measure without elapsed or
        // detail silences the outer ones until its scope is disposed; disposing in reverse order
        // restores each level.
        var previous = sink.Value; var priorTiming = timing.Value; var priorDetail = attribution.Value; sink.Value = record;
        timing.Value = elapsed; attribution.Value = detail; return new Scope(() => { sink.Value = previous; timing.Value = priorTiming; attribution.Value = priorDetail; }); }
    private static void Timed(string name, long start, long bytes = 0, string? path = null) {
        // Callbacks get the raw Stopwatch start timestamp, not a duration, and must subtract it
        // themselves; exceptions from hooks are swallowed so measurement cannot fail the I/O.
        try { timing.Value?.Invoke(name, start, bytes); attribution.Value?.Invoke(name, start, bytes, path); } catch { } }
    public static void Count(string name, long count=1, long bytes=0, string? path=null) {
        try { sink.Value?.Invoke(name, count, bytes, path); } catch { } }
    public static byte[] Bytes(string path) { var start = Stopwatch.GetTimestamp();
        using var file = DurableFile.OpenObservation(path); using var output = new MemoryStream(); file.CopyTo(output);
        var result = output.ToArray(); Timed("io.file-read", start, result.Length, path);
        Count("io.physical-read", 1, result.Length, path); ObservationReadCycle.Current?.Read(path, result); return result; }
    public static string Text(string path) { var start = Stopwatch.GetTimestamp(); using var file = DurableFile.OpenObservation(path); using var reader = new StreamReader(file);
        // The byte count is the on-disk file length, not the decoded character count, and is
        // looked up only when a count sink is installed; otherwise timing also reports 0.
        var result = reader.ReadToEnd(); var bytes = 0L; if (sink.Value is not null) { try { bytes = new FileInfo(path).Length; } catch { } }
        Timed("io.text-read", start, bytes, path); Count("io.physical-read", 1, bytes, path); return result; }
    public static string Digest(byte[] bytes, string? path = null) {
        string Compute() {
            var start = Stopwatch.GetTimestamp();
            Count("sha256.compute", 1, bytes.Length, path);
            var value = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
            Timed("io.sha256", start, bytes.Length, path);
            return value; }
        // With an active cycle, the cycle decides whether Compute runs, so "sha256.compute" is
        // counted only when hashing actually happens.
        return ObservationReadCycle.Current is { } scope
            ? scope.Digest(bytes, path, Compute)
            : Compute();
    }
    public static string FileHash(string path) => Digest(Bytes(path), path);
    public static T? Parse<T>(byte[] bytes) {
        T? Deserialize() {
            // The finally block reports timing even when deserialization throws; no path is passed
            // here.
            var start = Stopwatch.GetTimestamp(); Count("json.parse", 1); Count("artifact.parse", 1);
            try { return System.Text.Json.JsonSerializer.Deserialize<T>(bytes); }
            finally { Timed("io.immutable-json-parse", start, bytes.Length); } }
        return ObservationReadCycle.Current is { } scope
            ? scope.Parse<T>(bytes, Deserialize)
            : Deserialize(); }
    public static string Encode(byte[] bytes, string path) {
        // The path is only used by an active cycle; otherwise this is plain Base64.
        return ObservationReadCycle.Current is { } scope
            ? scope.Encode(bytes, path)
            : Convert.ToBase64String(bytes);
    }
    public static string[] Directories(string path) { var start = Stopwatch.GetTimestamp(); var result = Directory.GetDirectories(path);
        Timed("io.directory-list", start, 0, path); Count("directory.list", 1, 0, path); return result; }
    public static string[] Files(string path, string pattern, SearchOption option = SearchOption.TopDirectoryOnly) { var start = Stopwatch.GetTimestamp();
        var result = Directory.GetFiles(path, pattern, option); Timed("io.directory-scan", start, 0, path);
        // "directory.files" carries the match count, so a scan finding 3 files records count 3.
        Count("directory.scan", 1, 0, path); Count("directory.files", result.Length, 0, path); return result; }
}
