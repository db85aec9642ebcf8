/*
 * Turns a batch of requested structural actions into a sealed plan. Each input is checked alone in
 * Evaluate, where any authority failure marks that item Blocked with the failure message instead
 * of aborting the request. Blocked items are then left out while conflicting shared-field
 * observations are blocked too, and items are demoted to separate operations when they fall into
 * more than one safety class. The rest are grouped by a key of reconstruction, candidate and field
 * safety, and each group gets its shared-resource and membership deltas. The plan is hashed last
 * so later review can detect tampering.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace NorreVio.V38.Foundation;

/// <summary>
/// Plans structural actions without consulting mutable UI settings and without
/// mistaking an untouched sibling's CAS for a cross-endpoint batch.
/// </summary>
public static class StructuralPlanner
{
    /// <summary>
    /// The shared maps are compared entry by entry in enumeration order, so keys and values must
    /// match in the same order, not just as sets.
    /// </summary>
    internal static bool SameBasis(CasBasis a, CasBasis b) =>
        a.AuthorityRevision == b.AuthorityRevision && a.EndpointFingerprint == b.EndpointFingerprint &&
        a.SharedRevisions.SequenceEqual(b.SharedRevisions) && a.SharedFingerprints.SequenceEqual(b.SharedFingerprints);

    /// <summary>
    /// Dependencies are sorted by integration, generation, kind and authority before hashing, so
    /// the recorded order of dependencies never changes the fingerprint that Evaluate compares
    /// against the CAS.
    /// </summary>
    public static string ResourceFingerprint(SharedResource resource) =>
        Integrity.Hash(JsonSerializer.Serialize(resource with
        {
            Dependencies = resource.Dependencies.OrderBy(d => d.IntegrationId, StringComparer.Ordinal)
                .ThenBy(d => d.Generation, StringComparer.Ordinal).ThenBy(d => d.Kind).ThenBy(d => d.AuthorityId, StringComparer.Ordinal).ToImmutableArray(),
        }, PersistenceModel.JsonOptions));

    public static StructuralPlan Plan(string requestId, IEnumerable<StructuralInput> requested, IntegrationCollection collection)
    {
        Integrity.Text(requestId, nameof(requestId));
        // Sorting by integration id makes items, group membership and the seal independent of
        // request order.
        var inputs = requested.OrderBy(i => i.IntegrationId, StringComparer.Ordinal).ToImmutableArray();
        // These checks run outside Evaluate's catch, so a duplicate integration or endpoint fails
        // the whole request rather than blocking one row.
        Integrity.Require(inputs.Select(i => i.IntegrationId).Distinct(StringComparer.Ordinal).Count() == inputs.Length, "One action per integration per request");
        Integrity.Require(inputs.Select(i => i.EndpointId).Distinct(StringComparer.Ordinal).Count() == inputs.Length, "One action per exact endpoint per request");
        var items = inputs.Select(i => Evaluate(requestId, i, collection)).ToArray();
        // For each compound field touched by unblocked items, every item must have observed the
        // same member list. If one saw [a,b,c] and another [a,b], both are blocked. ToArray
        // snapshots the selection so items can be replaced inside the loop.
        foreach (var membership in items.Where(i => i.Batchability != Batchability.Blocked).ToArray()
            .Where(i => i.Input.Replacement?.Membership is not null).GroupBy(i => i.Input.Replacement!.Membership!.FieldId, StringComparer.Ordinal))
        {
            var first = membership.First().Input.Replacement!.Membership!;
            if (membership.Any(i => !i.Input.Replacement!.Membership!.Members.SequenceEqual(first.Members)))
                foreach (var conflicted in membership)
                {
                    var index = Array.IndexOf(items, conflicted);
                    items[index] = conflicted with { Batchability = Batchability.Blocked, Reason = "Conflicting current shared-field observations" };
                }
        }
        // A shared-service epoch boundary is an empty safety class: endpoint
        // commits may be independent, but infrastructure mutation is not one commit.
        if (items.Where(i => i.Batchability != Batchability.Blocked).Select(GroupKey).Distinct(StringComparer.Ordinal).ToArray().Length > 1)
            for (var index = 0; index < items.Length; index++)
                if (items[index].Batchability != Batchability.Blocked)
                    items[index] = items[index] with { Batchability = Batchability.RequiresSeparatePrivilegedOperation, Reason = "Separate lifecycle/candidate or foreign shared-field safety boundary" };
        var groups = ImmutableArray.CreateBuilder<ExecutionGroup>();
        foreach (var members in items.Where(i => i.Batchability != Batchability.Blocked).GroupBy(GroupKey, StringComparer.Ordinal))
        {
            var array = members.ToArray();
            var endpoints = ImmutableArray.ToImmutableArray(array.Select(i => i.IntegrationId));
            var shared = SharedWork(array, collection);
            var membership = ComposeMembership(array);
            // The first item's reconstruction stands for the group, since the group key includes
            // reconstruction.
            var reconstruction = array[0].Input.Reconstruction;
            // A privilege boundary is expected when any item needs privilege or when the group
            // carries shared-resource work.
            var privileged = array.Any(i => i.PrivilegeRequired) || shared.Length > 0;
            // The group id hashes request id and key, so the same request and key always yield the
            // same id. Each group expects one review, at most one elevation boundary and at most
            // one audio-service reconstruction.
            groups.Add(new(Integrity.Hash(requestId + "\n" + members.Key), endpoints, reconstruction, shared, membership,
                1, privileged ? 1 : 0, reconstruction == Reconstruction.AudioService ? 1 : 0));
        }
        var draft = new StructuralPlan(requestId, ImmutableArray.Create(items), groups.ToImmutable(), "");
        // Sealing the draft with an empty digest is the exact form VerifySeal recomputes.
        return draft with { Digest = StructuralPlan.Seal(draft) };
    }

    private static string GroupKey(PlannedItem item) =>
        item.Input.Reconstruction + "/" + item.Input.CandidateFingerprint + "/" + (item.Input.Replacement?.Membership is { SharedFieldSafetyProven: false } ? item.IntegrationId : "compatible");

    private static PlannedItem Evaluate(string request, StructuralInput input, IntegrationCollection collection)
    {
        // Defaults apply only if every check passes; the Replace branch may lower them.
        var b = Batchability.Batchable; var r = "Compatible canonical endpoint action";
        try
        {
            Integrity.Text(input.IntegrationId, "Integration ID"); Integrity.Text(input.EndpointId, "Exact endpoint");
            Integrity.Text(input.TargetGeneration, "Target generation"); Integrity.HashValue(input.CandidateFingerprint, "Candidate fingerprint");
            Integrity.Require(Enum.IsDefined(input.Action) && Enum.IsDefined(input.Reconstruction) && Enum.IsDefined(input.Foreign), "Unsupported action/lifecycle/foreign state");
            input.ActionAssessment.Validate(); input.TargetContract.Validate(); input.Rollback.Validate(); input.CurrentAuthority?.Validate();
            Integrity.Require(input.CanonicalActionAllowed && input.SupportedContract, "Canonical action/contract unsupported");
            Integrity.Require(input.IdentityProven && input.RollbackProven, "Identity or exact rollback authority unproven");
            // Observed must equal Expected before anything else is trusted, so stale inputs are
            // blocked early.
            Integrity.Require(SameBasis(input.Expected, input.Observed), "Stale endpoint/shared CAS");
            Integrity.HashValue(input.Expected.EndpointFingerprint, "Endpoint CAS fingerprint");
            var hasCurrent = collection.Endpoints.TryGetValue(input.IntegrationId, out var cur);
            if (hasCurrent)
            {
                // Authority equality is judged by identical JSON serialization of the stored
                // record and the caller's copy.
                Integrity.Require(input.CurrentAuthority is not null && JsonSerializer.Serialize(cur, PersistenceModel.JsonOptions) == JsonSerializer.Serialize(input.CurrentAuthority, PersistenceModel.JsonOptions), "Current collection authority mismatch");
                Integrity.Require(cur!.EndpointId == input.EndpointId && cur.Revision == input.Expected.AuthorityRevision, "Stale authority revision or changed endpoint binding");
                Integrity.Require(cur.Recovery == RecoveryKind.None && cur.Ownership != OwnershipKind.Ambiguous, "Corrupt/ambiguous recovery authority");
            }
            else
            {
                // An integration with no record must claim revision 0, and its endpoint must not
                // be bound to any other integration.
                Integrity.Require(input.CurrentAuthority is null && input.Expected.AuthorityRevision == 0, "Unexpected current authority for absent integration");
                Integrity.Require(!collection.Endpoints.Values.Any(e => e.EndpointId == input.EndpointId), "Exact endpoint belongs to another lineage");
            }
            switch (input.Action)
            {
                case StructuralAction.Integrate:
                    // Integrate is only for an endpoint with no existing record and no foreign
                    // owner.
                    Integrity.Require(!hasCurrent && input.Foreign == ForeignState.None, "Integrate requires unowned nonforeign endpoint");
                    break;
                case StructuralAction.ReAdapt:
                case StructuralAction.Remove:
                    Integrity.Require(hasCurrent && cur!.Integrated && input.Foreign == ForeignState.None, "Action requires committed endpoint ownership without foreign conflict");
                    break;
                case StructuralAction.Replace:
                    // Replace displaces a known foreign layout and needs a reviewed replacement
                    // plus a before-state hash equal to the foreign rollback hash.
                    Integrity.Require(input.Foreign == ForeignState.Known && input.Replacement is { KnownLayout: true, Reviewed: true }, "Unknown/unreviewed foreign Replace blocked");
                    Integrity.Require(!hasCurrent || cur!.Ownership == OwnershipKind.ExternallySuperseded, "Replace must not displace active NorreVio authority");
                    input.Replacement.Layout.Validate(); Integrity.Require(input.Rollback.PrecommitForeignRollback is not null, "Replace requires exact current foreign rollback");
                    Integrity.Require(input.Rollback.BeforeOperation.Sha256 == input.Rollback.PrecommitForeignRollback.Sha256, "Replace before-state must be exact current foreign rollback authority");
                    b = Batchability.BatchableWithWarning; r = "Reviewed permanent foreign displacement";
                    if (input.Replacement.Membership is { } f)
                    {
                        f.Proof.Validate(); Integrity.Text(f.FieldId, "Compound field");
                        Integrity.Require(f.EndpointLocalReversalProven, "Foreign reversal cannot be contained to endpoint");
                        // The member being removed must be this endpoint, must appear in the
                        // member list, and the list may hold no duplicates.
                        Integrity.Require(f.Members.Distinct(StringComparer.Ordinal).Count() == f.Members.Length && f.RemoveMember == input.EndpointId && f.Members.Contains(input.EndpointId), "Foreign membership identity/duplicate error");
                        // This demotion only names the item; GroupKey is what actually isolates
                        // it.
                        if (!f.SharedFieldSafetyProven) { b = Batchability.RequiresSeparatePrivilegedOperation; r = "Single-endpoint reversal proven; compound shared-field batching not proven"; }
                    }
                    break;
            }
            // Remove reaches these checks only when the switch already proved a current record, so
            // cur is not null there.
            if (input.Action != StructuralAction.Remove && cur is not null)
                Integrity.Require(input.TargetGeneration != cur.Generation, "Structural replacement needs a new tentative generation");
            if (input.Action == StructuralAction.Remove)
                Integrity.Require(input.TargetGeneration == cur!.Generation, "Remove retires existing generation");
            Integrity.Require(input.ResourceIds.Distinct(StringComparer.Ordinal).Count() == input.ResourceIds.Length, "Duplicate resource requirements");
            if (cur is not null) Integrity.Require(cur.ResourceIds.All(input.ResourceIds.Contains), "Current shared dependencies omitted from plan");
            // CAS revision keys must equal the sorted resource ids, so an extra or missing
            // resource in the CAS blocks the item.
            Integrity.Require(input.Expected.SharedRevisions.Keys.SequenceEqual(input.ResourceIds.Order(StringComparer.Ordinal)), "CAS must cover exact required shared resources");
            Integrity.Require(input.Expected.SharedFingerprints.Keys.SequenceEqual(input.Expected.SharedRevisions.Keys), "Shared CAS fingerprints missing");
            foreach (var id in input.ResourceIds)
            {
                Integrity.Require(collection.Resources.TryGetValue(id, out var resource), "Unknown shared resource");
                resource.Validate(); Integrity.Require(input.Expected.SharedRevisions[id] == resource.Revision, "Stale shared resource revision");
                Integrity.Require(input.Expected.SharedFingerprints[id] == ResourceFingerprint(resource), "Stale shared provenance/dependency fingerprint");
                Integrity.Require(resource.Condition is ResourceCondition.Absent or ResourceCondition.VerifiedCompatible, "Shared infrastructure incompatible/ambiguous");
                // Remove is exempt because it retires rather than installs a candidate.
                if (input.Action != StructuralAction.Remove) Integrity.Require(resource.CandidateFingerprint == input.CandidateFingerprint, "Shared candidate incompatible with target");
            }
            // Endpoint delta fields must be unique and each delta must target this item's
            // endpoint.
            Integrity.Require(!input.EndpointDeltas.IsDefault && input.EndpointDeltas.Select(d => d.Field).Distinct().Count() == input.EndpointDeltas.Length, "Duplicate/uninitialized endpoint delta");
            foreach (var d in input.EndpointDeltas)
            { Integrity.Require(d.EndpointId == input.EndpointId && Enum.IsDefined(d.Field), "Delta scope drift"); Integrity.HashValue(d.BeforeFingerprint, "Delta before"); Integrity.HashValue(d.AfterFingerprint, "Delta after"); }
        }
        catch (AuthorityException ex) { b = Batchability.Blocked; r = ex.Message; }
        // The item id hashes the request id with the full serialized input. Blocked items carry no
        // required deltas.
        return new(Integrity.Hash(request + "\n" + JsonSerializer.Serialize(input, PersistenceModel.JsonOptions)), input, b, r,
            b == Batchability.Blocked ? [] : input.EndpointDeltas.Where(d => d.Required).ToImmutableArray(),
            input.Action == StructuralAction.Remove ? "Exact current restoration/retirement proof" : "V37 canonical operational proof for exact endpoint/target generation/final epoch",
            input.Action == StructuralAction.Remove ? "Retire current validation to history" : "New generation validation pending; learn recipe only after canonical commit");
    }

    private static ImmutableArray<SharedDelta> SharedWork(PlannedItem[] items, IntegrationCollection collection)
    {
        var work = ImmutableArray.CreateBuilder<SharedDelta>();
        // Resources are visited once each in ordinal order, so the shared work list is
        // deterministic.
        foreach (var id in items.SelectMany(i => i.Input.ResourceIds).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            // Indexing is safe for these items because Evaluate already confirmed every resource
            // id exists.
            var resource = collection.Resources[id];
            // A resource is still required if any non-Remove item in the group uses it.
            var required = items.Any(i => i.Input.Action != StructuralAction.Remove && i.Input.ResourceIds.Contains(id));
            if (required && resource.Condition == ResourceCondition.Absent)
                work.Add(new(id, SharedDeltaKind.InstallMissing, resource.ObservedFingerprint, resource.ExpectedFingerprint, []));
            if (!required)
            {
                // Only integration-kind dependencies whose integration and generation match a
                // Remove item in this group count as retired.
                var retired = ImmutableArray.ToImmutableArray(resource.Dependencies.Where(d => d.Kind == DependencyKind.Integration && items.Any(i => i.Input.Action == StructuralAction.Remove && i.IntegrationId == d.IntegrationId && i.Input.TargetGeneration == d.Generation)));
                // Cleanup is derived from the resource and the retired set. Kinds other than
                // delete or restore add no work.
                var cleanup = SharedCleanup.Evaluate(resource, retired);
                // Removal packages its exact mutation in the reviewed plan. Absent or
                // unproven infrastructure is never inferred from application cleanup.
                if (cleanup is CleanupKind.DeleteCreated or CleanupKind.RestoreReplaced)
                    work.Add(new(id, cleanup == CleanupKind.DeleteCreated ? SharedDeltaKind.DeleteCreatedIfUnneeded : SharedDeltaKind.RestoreReplacedIfUnneeded, resource.ObservedFingerprint,
                        resource.BeforeReplacement?.Sha256 ?? Integrity.Hash("absent"), retired));
            }
        }
        return work.ToImmutable();
    }

    private static ImmutableArray<MembershipDelta> ComposeMembership(PlannedItem[] items)
    {
        var result = ImmutableArray.CreateBuilder<MembershipDelta>();
        // Conflicting lists were blocked earlier, so unblocked items sharing a field agree on
        // Members and the first list stands for all.
        foreach (var members in items.Where(i => i.Input.Replacement?.Membership is not null).GroupBy(i => i.Input.Replacement!.Membership!.FieldId, StringComparer.Ordinal))
        {
            var initialMembers = members.First().Input.Replacement!.Membership!.Members;
            var removed = members.ToImmutableSortedDictionary(i => i.IntegrationId, i => i.Input.Replacement!.Membership!.RemoveMember, StringComparer.Ordinal);
            // With Members [a,b,c] where i1 removes a and i2 removes b, Before is [a,b,c], After
            // is [c] and RemovedByIntegration is {i1:a, i2:b}.
            result.Add(new(members.Key, initialMembers, [.. initialMembers.Where(m => !removed.Values.Contains(m))], removed));
        }
        return result.ToImmutable();
    }
}
