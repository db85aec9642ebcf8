/*
 * Immutable record of one playback trace capture: its limits, stop state, drop and truncation
 * counts, captured entries and observer counts.
 */
namespace NorreVio.Core.Contracts;

using NorreVio.Core.Domain;
using System.Runtime.CompilerServices;

public sealed record PlaybackTraceSnapshot(
    Guid CaptureId,
    DateTimeOffset StartedUtc,
    long QpcFrequency,
    int EventLimit,
    int CharacterLimit,
    double DurationLimitSeconds,
    bool Stopped,
    int DroppedEvents,
    int TruncatedFields,
    IReadOnlyList<PlaybackTraceEntry> Events,
    int ObserverCount,
    int DeclinedObservers);
