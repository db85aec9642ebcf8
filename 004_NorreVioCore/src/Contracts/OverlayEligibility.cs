namespace NorreVio.Core.Contracts;

public enum OverlayEligibility
{
    None,
    Eligible,
    Ready,
    NoActiveProfile,
    NoEffectiveProfile,
    NoPages,
    TransitionPending,
    Closing,
    HostUnavailable
}
