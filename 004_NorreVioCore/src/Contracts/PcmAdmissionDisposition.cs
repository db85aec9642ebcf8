namespace NorreVio.Core.Contracts;

public enum PcmAdmissionDisposition
{
    Accepted,
    Admitted,
    Queued,
    Busy,
    Rejected,
    RefusedCapacity,
    RefusedStaleness,
    SkippedNoIntent,
    SkippedCapability,
    AllUnavailable,
    DispatchFailure,
    Cancelled
}
