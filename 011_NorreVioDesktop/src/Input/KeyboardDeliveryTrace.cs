/*
 * Records one keyboard observation's passage through routing: timestamps for submission,
 * dispatcher entry and finish, the stage reached, the modifier sampling window, the radial view
 * before and after, and an optional input winner and attempt.
 */
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;

namespace NorreVio.Input;

/// How one keyboard observation went through KeyboardRouting, for the runtime diagnostics.
public sealed record KeyboardDeliveryTrace(
    KeyboardObservation Observation,
    long Submitted,
    long DispatcherEntered,
    long Finished,
    string Stage,
    string? Diagnostic,
    TriggerDisposition? Disposition,
    long ModifierSampleStarted,
    long ModifierSampleFinished,
    RadialSessionView? Radial,
    InputContextToken? CurrentContext,
    RadialSessionView? Before)
{
    public string? InputWinner { get; init; }
    public GameplayAttempt? Attempt { get; init; }
}
