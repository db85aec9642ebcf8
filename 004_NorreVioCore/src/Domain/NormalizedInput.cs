/*
 * Key input as scan code and modifiers, with optional acquisition timestamp and observation source
 * and sequence.
 */
namespace NorreVio.Core.Domain;

public sealed record NormalizedInput(
    int ScanCode,
    Modifiers Modifiers,
    bool Injected = false,
    bool Repeat = false)
{
    public long? AcquiredTimestamp { get; init; }

    public Guid? ObservationSource { get; init; }

    public long? ObservationSequence { get; init; }
}
