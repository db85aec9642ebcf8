namespace NorreVio.Core.Contracts;

public enum PcmEndReason
{
    Natural,
    ExactCancellation,
    OwnedCancellation,
    Preempted,
    ControlLoss,
    ListenerAbsent,
    AllUnavailable,
    DispatchFailure,
    Backend,
}
