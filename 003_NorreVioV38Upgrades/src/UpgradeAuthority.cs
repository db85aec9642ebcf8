/*
 * Checks that a shared surface was reached from a sealed origin through one unbroken chain of
 * published revisions. Each revision carries a plan, a committed closure and runtime proofs that
 * all hash back to that plan. Resolve interprets the chain, passing the work through the current
 * ObservationReadCycle under a key built from the origin and the revision list when a cycle is
 * active, and then requires the live observation to equal the resolved head. ValidatePlan gates a
 * new plan against a resolved predecessor and a fresh observation, and ValidateClosure and
 * ValidateProofs check what was committed for it. Values are identified throughout by the hash of
 * their JSON serialization.
 */
using System.Collections.Immutable;
using System.Text.Json;
using NorreVio.V38.Foundation;

namespace NorreVio.V38.Upgrades;

/// <summary>Exact shared surface reached from an origin through its committed revisions; HeadHash names the
/// last published revision (the origin itself when none is published).</summary>
public sealed record Resolution(string HeadHash, Surface Current);

/// <summary>Seals, resolves and checks the shared upgrade chain: origin, sealed plans, closures and revisions.</summary>
public static class UpgradeAuthority
{
    /// <summary>
    /// The hash is taken over the default JsonSerializer text of the value, so any change to a
    /// serialized field, or to the order in which fields are written, changes the hash and every
    /// hash that refers to it.
    /// </summary>
    public static string Hash<T>(T value) => Integrity.Hash(JsonSerializer.Serialize(value));

    /// <summary>
    /// Sorts by endpoint, then generation, then authority hash, all ordinal, so the order does not
    /// depend on culture and two dependent sets can be compared with SequenceEqual whatever order
    /// they arrived in. Duplicates are kept, so a repeated dependent still changes the sequence.
    /// </summary>
    public static ImmutableArray<Dependent> Ordered(IEnumerable<Dependent> dependents) =>
        [.. dependents.OrderBy(d => d.Endpoint, StringComparer.Ordinal).ThenBy(d => d.Generation, StringComparer.Ordinal)
            .ThenBy(d => d.AuthorityHash, StringComparer.Ordinal)];

    public static Resolution Resolve(Origin origin, IEnumerable<Artifact> revisions, Observation current)
    {
        // The revisions are snapshotted once, so the hash key and the interpretation see the same
        // sequence even if the enumerable is lazy.
        var published = ImmutableArray.ToImmutableArray(revisions);
        // The key covers the origin and the revisions in their given order, so the same revisions
        // listed in another order give a different key.
        var key = Hash(new { origin, published });
        // Inside an active read cycle the interpretation goes through cycle.Chain under that key;
        // outside one it runs directly.
        var resolution = ObservationReadCycle.Current is { } cycle ? cycle.Chain(key, () => Interpret(origin, published)) : Interpret(origin, published);
        // The resolved head surface must equal the live surface exactly. An observation marked
        // foreign or in recovery is refused even when its surface matches.
        Integrity.Require(!current.ForeignOrRecovery && current.Surface == resolution.Current,
            "Current shared surface is not the exact head of its recorded ancestry");
        return resolution;
    }

    private static Resolution Interpret(Origin origin, ImmutableArray<Artifact> published)
    {
        ValidateOrigin(origin); var originHash = Hash(origin);
        var pending = published.Select(a => (Artifact: a, Revision: a.Read<Revision>())).ToList();
        var head = originHash; var surface = origin.Surface;
        while (pending.Count > 0)
        {
            // Each step picks the one pending revision whose predecessor is the current head: zero
            // candidates means a gap and two or more mean a fork. Example: origin O with A
            // (predecessor O) and B (predecessor A) resolves O, A, B; adding C with predecessor A
            // fails at the step after A. Input order does not matter, and the cost grows with the
            // square of the revision count.
            var next = pending.Where(r => r.Revision.PredecessorHash == head).ToArray();
            Integrity.Require(next.Length == 1, "Revision chain is forked, broken or not rooted at its origin");
            var revision = next[0].Revision; pending.Remove(next[0]);
            Integrity.Require(revision.Schema == 1 && revision.OriginHash == originHash, "Revision belongs to another origin");
            // The plan must start from the current head and surface, so a revision cannot skip a
            // state or restate an earlier one.
            var plan = revision.Plan.Read<Plan>();
            Integrity.Require(plan.OriginHash == originHash && plan.PredecessorHash == head && plan.Before == surface,
                "Published plan does not continue the exact predecessor");
            ValidateClosure(plan, revision.Closure.Read<Closure>());
            // The next head is the Sha256 of the published artifact, not a hash of the revision
            // value, so a later PredecessorHash must name that artifact.
            head = next[0].Artifact.Sha256; surface = plan.After;
        }
        // With no revisions the loop does not run, and the origin hash and the origin surface are
        // returned.
        return new Resolution(head, surface);
    }

    private static void ValidateOrigin(Origin origin)
    {
        Integrity.Require(origin.Schema == 1, "Unsupported origin schema"); Integrity.Text(origin.AuthorityId, "Origin authority");
        origin.Surface.Validate(); _ = origin.CanonicalProof.Bytes();
        // Every provenance value must be a declared member of its enum, so an integer cast to the
        // enum outside that set is refused.
        Integrity.Require(origin.Provenance.Values.All(Enum.IsDefined), "Unknown origin provenance");
    }

    public static void ValidatePlan(Origin origin, Resolution predecessor, Plan plan, Observation fresh)
    {
        ValidateOrigin(origin);
        Integrity.Require(plan.Schema == 1, "Unsupported plan schema"); Integrity.Text(plan.OperationId, "Operation");
        // The plan is tied to the resolved predecessor three ways: the origin hash, the head hash
        // and the exact before surface.
        Integrity.Require(plan.OriginHash == Hash(origin) && plan.PredecessorHash == predecessor.HeadHash && plan.Before == predecessor.Current,
            "Plan does not continue the exact resolved predecessor");
        plan.Before.Validate(); plan.After.Validate();
        Integrity.Require(plan.Before.SameExceptBinary(plan.After), "An upgrade replaces only the shared binary");
        // The candidate must be the after binary and the rollback the before binary, both checked
        // by hash.
        Integrity.Require(plan.After.DllHash == plan.Candidate.Sha256 && plan.Before.DllHash == plan.Rollback.Sha256,
            "Candidate/rollback binaries differ from the planned surfaces");
        _ = plan.Candidate.Bytes(); _ = plan.Rollback.Bytes();
        var qualification = plan.Qualification.Read<Qualification>();
        Integrity.Require(qualification.Schema == 1 && qualification.CandidateHash == plan.Candidate.Sha256 &&
            qualification.Abi1Compatible && qualification.AdapterQualified && !qualification.Results.IsDefaultOrEmpty,
            "Candidate is not qualified");
        Integrity.HashValue(qualification.InputSetHash, "Qualification input set");
        foreach (var result in qualification.Results) _ = result.Bytes();
        // A default array is refused before Distinct enumerates it.
        Integrity.Require(!plan.Dependents.IsDefault && plan.Dependents.Distinct().Count() == plan.Dependents.Length, "Duplicate/uninitialized dependents");
        foreach (var d in plan.Dependents) { Integrity.Text(d.Endpoint, "Dependent endpoint"); Integrity.Text(d.Generation, "Dependent generation"); Integrity.HashValue(d.AuthorityHash, "Dependent authority"); }
        // Dependents are compared after sorting both sides, so the same dependents reported in
        // another order still match.
        Integrity.Require(!fresh.ForeignOrRecovery && fresh.Surface == plan.Before && Ordered(fresh.Dependents).SequenceEqual(Ordered(plan.Dependents)),
            "Fresh observation differs from the sealed plan");
    }

    public static void ValidateProofs(Plan plan, long epoch, ImmutableArray<Artifact> proofs)
    {
        var planHash = Hash(plan); var proven = new List<Dependent>();
        foreach (var artifact in proofs)
        {
            var proof = artifact.Read<RuntimeProof>();
            using var result = JsonDocument.Parse(proof.CanonicalResult.Bytes());
            // Each proof must match the plan's operation, the plan hash, the candidate and the
            // given epoch. Passing is required both in the proof record and in the passed property
            // of its canonical result; GetProperty throws when that property is missing.
            Integrity.Require(proof.OperationId == plan.OperationId && proof.PlanHash == planHash && proof.CandidateHash == plan.Candidate.Sha256 &&
                proof.Epoch == epoch && proof.Passed && result.RootElement.GetProperty("passed").GetBoolean(),
                "Runtime proof is stale, failed or belongs to another operation");
            proven.Add(proof.Dependent);
        }
        // Comparing the sorted lists demands exactly one proof per dependent. Example: dependents
        // a and b with proofs for a and a fail, as do a missing proof and an extra one.
        Integrity.Require(Ordered(proven).SequenceEqual(Ordered(plan.Dependents)), "Every exact dependent needs one final-epoch runtime proof");
    }

    public static void ValidateClosure(Plan plan, Closure closure)
    {
        Integrity.Require(closure.Schema == 1 && closure.Disposition == "Committed" && closure.ContainmentClosed &&
            closure.PlanHash == Hash(plan) && closure.Reconstruction is not null, "Closure is not an exact committed closure of its plan");
        // The null check above is what allows the null-forgiving operator here.
        var reconstruction = closure.Reconstruction!.Read<Reconstruction>();
        Integrity.Require(reconstruction.OperationId == plan.OperationId && reconstruction.PlanHash == closure.PlanHash &&
            reconstruction.Epoch == closure.Epoch && reconstruction.Succeeded, "Committed closure lacks its final reconstruction");
        // Proofs are checked against the closure's own epoch, so a proof recorded in an earlier
        // epoch fails.
        ValidateProofs(plan, closure.Epoch, closure.Proofs);
    }
}
