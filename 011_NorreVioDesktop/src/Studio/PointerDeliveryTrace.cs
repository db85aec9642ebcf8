/*
 * Immutable record bundling an observed input with long markers and session views from before and
 * after.
 */
namespace NorreVio.Desktop.Studio;

internal sealed record PointerDeliveryTrace(
    NorreVio.Input.ObservedInput Observation,
    long Submitted,
    long DispatcherEntered,
    long Finished,
    NorreVio.Core.Contracts.RadialSessionView Before,
    NorreVio.Core.Contracts.RadialSessionView After)
{
    /// <summary>
    /// Required but not positional, so each construction must also set it in an object initializer.
    /// </summary>
    public required long DecisionStarted { get; init; }
}
