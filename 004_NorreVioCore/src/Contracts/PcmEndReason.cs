/*
 * Names why a PCM transmission ended; Natural is the zero member.
 */
namespace NorreVio.Core.Contracts;

public enum PcmEndReason
{
    Natural,
    ExactCancellation,
    OwnedCancellation,
    Preempted,
    ControlLoss,
    AllUnavailable,
    DispatchFailure,
    Backend,
}
