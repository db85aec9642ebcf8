namespace NorreVio.Core.Contracts;

public enum VariantGameplayEligibility
{
    Unknown,
    Unvalidated,
    Rendering,
    Eligible,
    UsableAtReducedFidelity,
    SourceUnavailable,
    Unavailable,
    ProcessingFailed,
    DurationExceeded,
    OutputTooLong
}
