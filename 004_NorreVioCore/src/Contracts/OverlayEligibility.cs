/*
 * Holds Eligible, the zero value, or one of six named ineligibility reasons.
 */
namespace NorreVio.Core.Contracts;

public enum OverlayEligibility
{
    Eligible,
    NoActiveProfile,
    NoEffectiveProfile,
    NoPages,
    TransitionPending,
    Closing,
    HostUnavailable
}
