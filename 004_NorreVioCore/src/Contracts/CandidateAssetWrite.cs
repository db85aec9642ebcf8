/*
 * Carries the outcome of writing a candidate asset, with an optional reference and detail.
 */
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public sealed record CandidateAssetWrite(
    CommitOutcome Outcome,
    AssetReference? Asset = null,
    string? Detail = null);
