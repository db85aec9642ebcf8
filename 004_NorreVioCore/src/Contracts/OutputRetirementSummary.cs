/*
 * Builds one readable message about output cleanup left unresolved across playbacks, from the
 * first failure and a running count.
 */
namespace NorreVio.Core.Contracts;

public sealed record OutputRetirementSummary(
    Guid FirstPlaybackId,
    OutputCleanupFailure FirstFailure,
    ulong UnresolvedCount,
    bool CountOverflowed)
{
    /// <summary>
    /// With CountOverflowed the count reads as a lower bound, "at least N"; a null Cause adds no
    /// suffix.
    /// </summary>
    public string Detail => $"Output cleanup unresolved for {(CountOverflowed ? "at least " : "")}{UnresolvedCount} playback(s). " +
        $"First PlaybackId={FirstPlaybackId}: {FirstFailure.Detail}" +
        (FirstFailure.Cause is null ? "" : " Cause: " + FirstFailure.Cause);
}
