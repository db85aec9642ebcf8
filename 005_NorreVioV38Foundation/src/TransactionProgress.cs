/*
 * Immutable records carry operational proofs, per-transaction progress, shared incidents and their
 * impact, plus a permit pairing a planned item with its proof.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorreVio.V38.Foundation;

public sealed record OperationalProof(string TransactionId, string EndpointId, string Generation, long Epoch, long ScopeRevision, bool Passed, Evidence Evidence);
/// <summary>
/// ProofRevision defaults to 0 when a caller omits it.
/// </summary>
public sealed record TransactionProgress(PlannedItem Item, EndpointProgress State, OperationalProof Proof, Evidence ContainmentEvidence, long ProofRevision = 0);
public sealed record SharedIncident(string IncidentId, SharedFailureKind Kind, ImmutableArray<string> ResourceIds, Evidence Evidence);
public sealed record IncidentImpact(ImmutableArray<string> IntegrationIds, string Reason);
/// <summary>
/// The internal constructor lets only code in this assembly issue permits, while outside code can
/// only read Item and Proof.
/// </summary>
public sealed class CommitPermit { internal CommitPermit(PlannedItem item, OperationalProof proof) { Item=item; Proof=proof; } public PlannedItem Item {get;} public OperationalProof Proof {get;} }
