/*
 * Immutable records hold each endpoint's share of a logical playback, plus a diagnostic that
 * groups those shares with exclusions and sealed predecessor ids.
 */
using System.Collections.Immutable;

namespace V40;

/// <summary>One single-layer endpoint contribution to engine-owned logical playback.</summary>
public sealed record EnginePlaybackContribution(string Endpoint, Guid Instance, Guid Consumer,
    ulong Epoch, int Slot, long? WirePlayback, string State, PublicationEffect Effect,
    bool Natural, bool Retired, string Cause)
{
    /// <summary>
    /// This is init-only and outside the positional parameters, so it stays 0 unless an object
    /// initializer or a with expression sets it.
    /// </summary>
    public long PublishedFrames { get; init; }

    /// <summary>
    /// This also defaults to 0, and a with expression carries it over unchanged unless it is set
    /// again.
    /// </summary>
    public long ObservedReadFrames { get; init; }
}

/// <summary>The closed-vocabulary, read-only engine diagnostic surface.</summary>
public sealed record EnginePlaybackDiagnostic(Guid OperationId,
    ImmutableArray<EnginePlaybackContribution> Contributions,
    ImmutableArray<EnginePlaybackExclusion> Exclusions, ImmutableArray<Guid> SealedPredecessors);
