namespace NorreVio.Core.Contracts;

public enum PcmAuthorizationResult
{
    Authorized,
    Granted,
    RetryWhenObservationChanges,
    PreexistingTransmission,
    Preempted,
    InvalidReplacementSet,
    AllUnavailable,
    DispatchFailure,
    Closed,
    Cancelled
}
