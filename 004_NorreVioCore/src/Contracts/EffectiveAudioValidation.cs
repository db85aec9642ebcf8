/*
 * Records per-variant audio validation results for one profile revision, and derives from them
 * each variant's gameplay eligibility and a combined error summary.
 */
using System.Collections.Immutable;
using System.Linq;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public sealed record EffectiveVariantValidation(
    SlotLocation Location,
    Guid SlotId,
    Guid VariantId,
    AssetReference Asset,
    AssetHealth SourceHealth,
    int? OutputFrames = null,
    string? Error = null,
    Guid MembershipId = default)
{
    /// <summary>
    /// Page-scoped shorthand that wraps the page id in a PageLocalLocation.
    /// </summary>
    public EffectiveVariantValidation(
        Guid PageId,
        Guid SlotId,
        Guid VariantId,
        AssetReference Asset,
        AssetHealth SourceHealth,
        int? OutputFrames = null,
        string? Error = null,
        Guid MembershipId = default)
        : this(new PageLocalLocation(PageId), SlotId, VariantId, Asset, SourceHealth, OutputFrames, Error, MembershipId)
    { }

    /// <summary>
    /// Null for any location that is not page-local.
    /// </summary>
    public Guid? PageId => (Location as PageLocalLocation)?.PageId;
    public int? SelectedFrames { get; init; }
    /// <summary>
    /// Checks run in priority order: a failed source wins over oversized frame counts, which win
    /// over an error. Eligible needs Good health and positive OutputFrames, so Good health with
    /// OutputFrames null yields Unknown. A null frame count never counts as exceeding the limit.
    /// </summary>
    public VariantGameplayEligibility Eligibility =>
        SourceHealth?.Status == HealthStatus.Fail
            ? VariantGameplayEligibility.SourceUnavailable
            : SelectedFrames > GameplayAudioLimits.MaximumFrames
                || OutputFrames > GameplayAudioLimits.MaximumFrames
                ? VariantGameplayEligibility.DurationExceeded
                : Error is not null
                    ? VariantGameplayEligibility.ProcessingFailed
                    : SourceHealth?.Status == HealthStatus.Good
                        && OutputFrames is > 0
                        ? VariantGameplayEligibility.Eligible
                        : VariantGameplayEligibility.Unknown;
}

public sealed record EffectiveAudioValidation(Guid ProfileId, long ProfileRevision, ImmutableArray<EffectiveVariantValidation> Variants)
{
    public bool Complete { get; init; } = true;
    public bool Valid => Complete;
    /// <summary>
    /// Gives the pending text when incomplete. Otherwise it is null when no variant has an error,
    /// or one entry per failed variant joined with "; ".
    /// </summary>
    public string? Detail => Complete
        ? Variants.Any(v => v.Error is not null)
            ? string.Join("; ", Variants.Where(v => v.Error is not null).Select(v => $"Profile {ProfileId}, {(v.Location is PageLocalLocation page ? $"Page {page.PageId}" : "Independent")}, Slot {v.SlotId}, Variant {v.VariantId}: {v.Error}"))
            : null
        : "Current source evidence is pending.";
}
