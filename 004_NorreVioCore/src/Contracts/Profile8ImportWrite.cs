/*
 * Carries the result of a profile import; Diagnostics left unset stays a default ImmutableArray,
 * not an empty one.
 */
using System.Collections.Immutable;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public sealed record Profile8ImportWrite(
    CommitOutcome Outcome,
    Profile8Document? Profile = null,
    ImportCandidate? Candidate = null,
    ImmutableArray<ImportDiagnostic> Diagnostics = default,
    CoverOmission? OmittedCover = null,
    string? Detail = null);
