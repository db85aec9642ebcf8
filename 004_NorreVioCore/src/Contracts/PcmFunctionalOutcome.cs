namespace NorreVio.Core.Contracts;

public enum PcmFunctionalOutcome
{
    Success,
    Completed,
    AudibleCompleted,
    Skipped,
    Cancelled,
    Failed,
    ObservationFailed
}
