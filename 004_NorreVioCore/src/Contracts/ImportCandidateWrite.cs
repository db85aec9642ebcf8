/*
 * Carries the outcome of an import candidate write, its diagnostics and any profile documents it
 * produced.
 */
using System.Collections.Immutable;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

/// <summary>
/// Diagnostics defaults to an uninitialized ImmutableArray, so check IsDefault before enumerating
/// it.
/// </summary>
public sealed record ImportCandidateWrite(
    CommitOutcome Outcome,
    ImportCandidate? Candidate = null,
    ImmutableArray<ImportDiagnostic> Diagnostics = default,
    string? Detail = null)
{
    public Profile7Document? Profile7 { get; init; }
    public Profile8Document? Profile8 { get; init; }
    /// <summary>
    /// Profile8 takes precedence when both are set, and each read builds a new wrapper.
    /// </summary>
    public CompleteApplicationProfile? Profile => Profile8 is not null ? new CompleteApplicationProfile(Profile8) : Profile7 is not null ? new CompleteApplicationProfile(Profile7) : null;
    public CoverOmission? OmittedCover { get; init; }
    /// <summary>
    /// A committed write that carries no candidate and neither profile still counts as failure.
    /// </summary>
    public bool Success => Outcome == CommitOutcome.Committed && (Candidate is not null || Profile7 is not null || Profile8 is not null);
}
