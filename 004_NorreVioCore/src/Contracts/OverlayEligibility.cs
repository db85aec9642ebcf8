namespace NorreVio.Core.Contracts;

public enum OverlayEligibility
{
    None,
    Eligible,
    Available,
    Ready,
    NoActiveProfile,
    NoEffectiveProfile,
    NoPages,
    TransitionPending,
    Closing,
    HostUnavailable
}
