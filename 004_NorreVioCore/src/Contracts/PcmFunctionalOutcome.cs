/*
 * Names six functional PCM outcomes, from Success to ObservationFailed.
 */
namespace NorreVio.Core.Contracts;

public enum PcmFunctionalOutcome
{
    Success,
    AudibleCompleted,
    Skipped,
    Cancelled,
    Failed,
    ObservationFailed
}
