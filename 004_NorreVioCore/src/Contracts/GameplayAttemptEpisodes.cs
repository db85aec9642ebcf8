/*
 * Immutable records describe how a gameplay attempt ends: a failure, a playback's terminal state,
 * or diagnostics condensed into a summary.
 */
namespace NorreVio.Core.Contracts;

/// <summary>
/// PlaybackId is nullable, so a failure can be reported with no playback attached.
/// </summary>
public sealed record GameplayFailureEpisode(long Sequence, Guid AttemptId, Guid? PlaybackId, string Reason);

public sealed record GameplayTerminalEpisode(
    long Sequence,
    Guid PlaybackId,
    PcmTransmissionEnd Certainty,
    PcmEndReason EndReason,
    bool CancellationRequested);

public sealed record GameplayDiagnostic(
    Guid AttemptId,
    Guid? PlaybackId,
    NorreVio.Core.Domain.SlotTarget Target,
    long ContextGeneration,
    string Detail);

/// <summary>
/// Only the first and latest diagnostics are kept, beside a count and its overflow flag.
/// </summary>
public sealed record GameplayDiagnosticSummary(
    GameplayDiagnostic First,
    GameplayDiagnostic Latest,
    ulong Count,
    bool CountOverflowed);
