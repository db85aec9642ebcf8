/*
 * Defines two immutable record snapshots: one for a single playback attempt's state flags, and one
 * summarizing an owner's slot with playback ids grouped by state, plus latest attempt and episode
 * data.
 */
using System;
using System.Collections.Immutable;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

/// <summary>
/// The flags are independent booleans, and nothing here stops several being true at once.
/// </summary>
public sealed record GameplayOperationPresentation(
    Guid PlaybackId,
    Guid AttemptId,
    SlotTarget Target,
    long ContextGeneration,
    long CapturedEffectiveRevision,
    long ObservationSequence,
    bool Active,
    bool Pending,
    bool StopRequested,
    bool UncertainTerminal,
    bool TransmissionConfirmedEnded,
    bool LogicalRetired,
    bool CleanupPending,
    string Diagnostic)
{
    /// <summary>
    /// This property sits outside the positional list, so it stays false unless set in an object
    /// initializer and is left out of Deconstruct, though record equality still compares it.
    /// </summary>
    public bool HadCurrentPositivePublication { get; init; }
}

/// <summary>
/// Record equality compares the ImmutableArray fields by underlying array reference, so two
/// snapshots listing the same ids in separate arrays are not equal.
/// </summary>
public sealed record GameplayOwnerPresentation(
    SlotTarget Target,
    long ContextGeneration,
    long LatestAcceptedImpulseSequence,
    GameplayAttempt? LatestAttempt,
    ImmutableArray<Guid> ActivePlaybackIds,
    ImmutableArray<Guid> PendingPlaybackIds,
    ImmutableArray<Guid> StopRequestedPlaybackIds,
    ImmutableArray<Guid> UncertainTerminalPlaybackIds,
    GameplayFailureEpisode? RecentFailureEpisode,
    GameplayDiagnosticSummary PersistentDiagnostics,
    GameplayTerminalEpisode? LatestTransmissionTerminal);
