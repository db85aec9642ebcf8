/*
 * Builds nothing itself but carries a planner's output: per-integration items, execution groups
 * with their shared-resource and compound-field membership deltas, and a digest over the whole
 * serialized plan. Review and precondition checks recompute that digest first, so any change to
 * scope or deltas after planning is rejected. Membership deltas can also rebuild a partial member
 * list when only some integrations fail.
 */
using System.Collections.Immutable;
using System.Text.Json;
namespace NorreVio.V38.Foundation;

public sealed record SharedDelta(string ResourceId, SharedDeltaKind Kind, string BeforeFingerprint, string TargetFingerprint, ImmutableArray<ResourceDependency> ReleaseOnlyAfterRetirementProof);

public sealed record MembershipDelta(
    string FieldId,
    ImmutableArray<string> Before,
    ImmutableArray<string> After,
    ImmutableSortedDictionary<string, string> RemovedByIntegration)
{
    /// <summary>
    /// Maps each failed integration to the member it removed, then keeps Before's order: with
    /// Before [a,b,c], After [a] and removals {i1:b, i2:c}, failing i1 gives [a,b].
    /// </summary>
    public ImmutableArray<string> RestoreFailedMembers(IEnumerable<string> failed)
    {
        // Rollback restores only members that WE removed for the failed
        // integration. A member deleted by the user or another integration is
        // never resurrected into the newer restore generation.
        var restore = failed.Where(RemovedByIntegration.ContainsKey).Select(id => RemovedByIntegration[id]).ToHashSet(StringComparer.Ordinal);
        return Before.Where(m => After.Contains(m) || restore.Contains(m)).ToImmutableArray();
    }
}

public sealed record ExecutionGroup(
    string Id,
    ImmutableArray<string> IntegrationIds,
    Reconstruction Reconstruction,
    ImmutableArray<SharedDelta> SharedDeltas,
    ImmutableArray<MembershipDelta> MembershipDeltas,
    int ExpectedReviews,
    int ExpectedElevationBoundaries,
    int ExpectedNormalAudioReconstructions);

public sealed record StructuralPlan(string RequestId, ImmutableArray<PlannedItem> Items, ImmutableArray<ExecutionGroup> Groups, string Digest)
{
    public bool IsBatchAtomic => false;
    public bool WritesAreSerialized => true;
    public bool FreshPreflightRequiredBetweenGroups => Groups.Length > 1;
    /// <summary>
    /// The digest is computed over a copy whose Digest is empty, matching how the planner seals its
    /// draft; checking the plan's own Digest would never match.
    /// </summary>
    public void VerifySeal() =>
        Integrity.Require(Digest == Seal(this with { Digest = "" }), "Plan scope/delta changed; new review required");
    internal static string Seal(StructuralPlan plan) => Integrity.Hash(JsonSerializer.Serialize(plan, PersistenceModel.JsonOptions));

    public ReviewedGroup Review(string groupId, IEnumerable<string> explicitlyReviewedIds)
    {
        VerifySeal();
        // Single throws if the id names no group.
        var g = Groups.Single(g => g.Id == groupId);
        // Input order doesn't matter because it is sorted before comparison, but a missing, extra
        // or repeated id fails.
        Integrity.Require(g.IntegrationIds.SequenceEqual(explicitlyReviewedIds.Order(StringComparer.Ordinal)),
            "Review must explicitly name the exact safe group; no silent omission of blocked/other rows");
        return new ReviewedGroup(Digest, g);
    }

    public bool PreconditionsStillMatch(string integrationId, CasBasis fresh)
    {
        VerifySeal();
        // Compares the expected basis recorded at planning time with a freshly observed one; an
        // unknown integration id makes Single throw.
        return StructuralPlanner.SameBasis(Items.Single(i => i.IntegrationId == integrationId).Input.Expected, fresh);
    }
}

public sealed record ReviewedGroup(string PlanDigest, ExecutionGroup Group);
