/*
 * Immutable records for an upgrade plan, its reconstruction and runtime proofs, a closure, and a
 * revision that holds plan and closure as artifacts. They are linked by string hashes and
 * operation IDs, not by object references.
 */
using System.Collections.Immutable;

namespace NorreVio.V38.Upgrades;

public sealed record Plan(
    int Schema, string OperationId,
    string OriginHash, string PredecessorHash,
    Surface Before, Surface After,
    ImmutableArray<Dependent> Dependents,
    Artifact Candidate, Artifact Rollback,
    Artifact Qualification);

public sealed record Reconstruction(
    string OperationId, string PlanHash,
    long Epoch, bool Succeeded);

public sealed record RuntimeProof(
    string OperationId, string PlanHash,
    Dependent Dependent, string CandidateHash,
    long Epoch, bool Passed, Artifact CanonicalResult);

/// <summary>
/// Reconstruction defaults to null, so a closure can be built without one.
/// </summary>
public sealed record Closure(
    int Schema, string PlanHash,
    string Disposition, long Epoch,
    ImmutableArray<Artifact> Proofs,
    bool ContainmentClosed,
    Artifact? Reconstruction = null);

public sealed record Revision(
    int Schema, string OriginHash, string PredecessorHash,
    Artifact Plan, Artifact Closure);
