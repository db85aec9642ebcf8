/*
 * Names PCM authorization outcomes; Authorized is the zero member and the default.
 */
namespace NorreVio.Core.Contracts;

public enum PcmAuthorizationResult
{
    Authorized,
    RetryWhenObservationChanges,
    PreexistingTransmission,
    InvalidReplacementSet,
    AllUnavailable,
    DispatchFailure,
    Closed,
}
