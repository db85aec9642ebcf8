/*
 * Outcome of promoting an import candidate, carrying the candidate, the profile and optional typed
 * profile variants.
 */
namespace NorreVio.Core.Contracts;

public sealed record ImportPromotionWrite(
    CommitOutcome Outcome,
    ImportCandidate? Candidate = null,
    Domain.ProfileDocument? Profile = null,
    string? Detail = null)
{
    /// <summary>
    /// A Committed outcome is not enough on its own: a committed result with a null Profile still
    /// reports false.
    /// </summary>
    public bool Success => Outcome == CommitOutcome.Committed && Profile is not null;
    public Domain.Profile6Document? Profile6 { get; init; }
    public Domain.Profile7Document? Profile7 { get; init; }
    public Domain.Profile8Document? Profile8 { get; init; }
    public bool RecoveredRegistration { get; init; }
}
