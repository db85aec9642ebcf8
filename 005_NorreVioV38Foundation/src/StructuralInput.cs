/*
 * Immutable records carry the data for one structural action on an endpoint. StructuralInput
 * gathers authority, contract, CAS bases, proof flags, deltas and a foreign-state review.
 * PlannedItem pairs that input with a transaction id, a batchability value and the endpoint deltas
 * it requires.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace NorreVio.V38.Foundation;

public sealed record ForeignReview(
    bool KnownLayout,
    bool Reviewed,
    Evidence Layout,
    ForeignMembership Membership);

public sealed record StructuralInput(
    string IntegrationId,
    string EndpointId,
    StructuralAction Action,
    EndpointAuthority CurrentAuthority,
    string TargetGeneration,
    TechnicalContract TargetContract,
    CasBasis Expected,
    CasBasis Observed,
    Evidence ActionAssessment,
    bool CanonicalActionAllowed,
    bool SupportedContract,
    bool IdentityProven,
    bool RollbackProven,
    RestorationAuthority Rollback,
    ImmutableArray<EndpointDelta> EndpointDeltas,
    ImmutableArray<string> ResourceIds,
    Reconstruction Reconstruction,
    string CandidateFingerprint,
    ForeignState Foreign,
    ForeignReview Replacement);

public sealed record PlannedItem(
    string TransactionId,
    StructuralInput Input,
    Batchability Batchability,
    string Reason,
    ImmutableArray<EndpointDelta> RequiredEndpointDeltas,
    string ExpectedProof,
    string ValidationConsequence)
{
    public string IntegrationId => Input.IntegrationId;
    /// <summary>
    /// True when any required endpoint delta is privileged, or when the input asks for a
    /// reconstruction other than None; an empty delta list with Reconstruction.None yields false.
    /// </summary>
    public bool PrivilegeRequired =>
        RequiredEndpointDeltas.Any(d => d.Privileged) ||
        Input.Reconstruction != Reconstruction.None;
}
