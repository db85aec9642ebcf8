/*
 * Names a variant's gameplay eligibility; Unknown is the default value.
 */
namespace NorreVio.Core.Contracts;

public enum VariantGameplayEligibility
{
    Unknown,
    Eligible,
    SourceUnavailable,
    ProcessingFailed,
    DurationExceeded,
}
