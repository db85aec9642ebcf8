/*
 * Collects a bounded, in-memory list of playback trace events for one time window, scrubbing them
 * as they arrive. Record copies each event's fields into strings under one lock and charges an
 * estimated character cost. After stop, the deadline or either cap, events are refused. Snapshot
 * returns a copy of everything so far and can end the capture.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace NorreVio.Core.Contracts;

/// <summary>One bounded, opt-in forensic reconstruction. It is never a setting,
/// recurring schedule, file writer or environment-variable side effect.</summary>
public sealed class PlaybackTraceCapture
{
    public static readonly TimeSpan MaximumDuration = TimeSpan.FromMinutes(3);
    public const int MaximumEvents = 2048;
    public const int MaximumCharacters = 1_000_000;
    /// <summary>
    /// Matches a drive-letter or UNC prefix through to the line end. A 30 ms timeout throws, which
    /// Record catches and counts as a dropped event.
    /// </summary>
    static readonly Regex Paths = new(@"(?:[A-Za-z]:[\\/]|\\\\)[^\r\n]+",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(30));
    static readonly Regex Addresses = new(@"https?://\S+|[\w.+-]+@[\w.-]+\.[A-Za-z]{2,}",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(30));
    public Guid CaptureId { get; } = Guid.NewGuid();
    public DateTimeOffset StartedUtc { get; } = DateTimeOffset.UtcNow;
    readonly long started = Stopwatch.GetTimestamp(), deadline;
    readonly object gate = new();
    readonly List<PlaybackTraceEntry> entries = [];
    int characters, dropped, truncated, observers, declinedObservers;
    bool stopped;

    public PlaybackTraceCapture(TimeSpan? duration = null)
    {
        var d = duration ?? MaximumDuration;
        if (d <= TimeSpan.Zero || d > MaximumDuration)
            throw new ArgumentOutOfRangeException(nameof(duration));
        // The deadline is in Stopwatch ticks: 3 minutes at a frequency of 10,000,000 Hz adds
        // 1,800,000,000 ticks to the start.
        deadline = started + (long)(d.TotalSeconds * Stopwatch.Frequency);
    }

    public bool IsCollecting
    {
        get
        {
            lock (gate) return !stopped && Stopwatch.GetTimestamp() <= deadline &&
                entries.Count < MaximumEvents && characters < MaximumCharacters;
        }
    }
    public TimeSpan Remaining => TimeSpan.FromSeconds(Math.Max(0,
        (double)(deadline - Stopwatch.GetTimestamp()) / Stopwatch.Frequency));

    /// <summary>Reserve before constructing an observer so a decline cannot pin a
    /// retired OutputManager for the whole bounded reconstruction window.</summary>
    public bool TryReserveObserver()
    {
        // IsCollecting takes gate again, which Monitor allows on the same thread. Each refusal is
        // counted in declinedObservers.
        lock (gate)
            if (!IsCollecting || observers >= 64) { declinedObservers++; return false; }
            else { observers++; return true; }
    }
    string Clean(string value, int maximum)
    {
        // Cuts to the limit before scrubbing, and each cut increments truncated.
        if (value.Length > maximum) { value = value[..maximum]; truncated++; }
        return Addresses.Replace(Paths.Replace(value, "<path>"), "<address>");
    }
    public void Record(Guid attempt, string phase, params (string Name, object? Value)[] fields)
    {
        try { lock (gate) {
            // Events after stop or the deadline are ignored without being counted, unlike events
            // rejected by the caps below.
            if (stopped || Stopwatch.GetTimestamp() > deadline) return;
            if (entries.Count >= MaximumEvents || characters >= MaximumCharacters)
                { dropped++; return; }
            var copied = new Dictionary<string, string?>(StringComparer.Ordinal);
            // Keeps at most 32 fields. A later field whose cleaned name collides with an earlier
            // one overwrites it. Numbers use invariant culture, and unknown types become a fixed
            // placeholder.
            foreach (var (name, value) in fields.Take(32))
                copied[Clean(name, 64)] = value switch
                {
                    null => null, string s => s, Guid g => g.ToString("D"), Enum e => e.ToString(),
                    bool b => b ? "true" : "false", byte or short or int or long or ushort or
                        uint or ulong or float or double or decimal => ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture),
                    _ => "<unsupported diagnostic field>"
                } is { } text ? Clean(text, 512) : null;
            if (fields.Length > 32) truncated += fields.Length - 32;
            phase = Clean(phase, 80);
            // The estimate is phase, names and values plus 96. For example, phase "open" with
            // field "id"="42" costs 4 + 4 + 96 = 104.
            var size = phase.Length + copied.Sum(p => p.Key.Length + (p.Value?.Length ?? 0)) + 96;
            if (characters + size > MaximumCharacters) { dropped++; return; }
            characters += size;
            // Sequence is 1-based in arrival order, and the timestamp is in ticks since
            // construction.
            entries.Add(new(entries.Count + 1, Stopwatch.GetTimestamp() - started, attempt,
                phase, new ReadOnlyDictionary<string, string?>(copied)));
        } }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A diagnostic defect must have the same settled behaviour as an
            // overfull ring: count it and keep audio/cancellation independent.
            lock (gate) dropped++;
        }
    }
    public PlaybackTraceSnapshot Snapshot(bool stop = false)
    {
        lock (gate)
        {
            // Stopping is one-way; nothing sets stopped back to false.
            if (stop) stopped = true;
            // Entries are copied to a new array, so later recording does not change this snapshot.
            return new(CaptureId, StartedUtc, Stopwatch.Frequency, MaximumEvents, MaximumCharacters,
                (double)(deadline - started) / Stopwatch.Frequency,
                stopped || Stopwatch.GetTimestamp() > deadline, dropped, truncated,
                entries.ToArray(), observers, declinedObservers);
        }
    }
}
/// <summary>
/// RelativeQpc is in Stopwatch ticks; divide it by the snapshot's frequency to get seconds.
/// </summary>
public sealed record PlaybackTraceEntry(long Sequence, long RelativeQpc, Guid AttemptId,
    string Phase, IReadOnlyDictionary<string, string?> Fields);
