namespace NorreVio.Core.Contracts;

public enum PcmEndReason
{
    Normal,
    Natural,
    ExactCancellation,
    OwnedCancellation,
    Preempted,
    ControlLoss,
    ListenerAbsent,
    AllUnavailable,
    DispatchFailure,
    Backend,
    Diagnostic
}
