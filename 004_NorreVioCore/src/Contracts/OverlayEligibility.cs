namespace NorreVio.Core.Contracts;

public enum OverlayEligibility
{
    Eligible,
    Ready,
    NoActiveProfile,
    NoEffectiveProfile,
    NoPages,
    TransitionPending,
    Closing,
    HostUnavailable
}
