namespace NorreVio.Core.Contracts;

public enum PcmFunctionalOutcome
{
    Success,
    Succeeded,
    Completed,
    AudibleCompleted,
    Skipped,
    Cancelled,
    Failed,
    ObservationFailed
}
