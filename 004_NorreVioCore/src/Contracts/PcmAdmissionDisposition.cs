namespace NorreVio.Core.Contracts;

public enum PcmAdmissionDisposition
{
    Accepted,
    Queued,
    Busy,
    RefusedCapacity,
    RefusedStaleness,
    SkippedNoIntent,
    SkippedCapability,
    AllUnavailable,
    DispatchFailure,
    Cancelled
}
