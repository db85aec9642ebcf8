/*
 * Immutable records for a discovery result: an endpoint contract with rules, plus optional
 * candidate, timing and candidate-count details that System.Text.Json leaves out when null.
 */
using System.Text.Json.Serialization;
namespace V40;
/// <summary>
/// Failure and Strategy default to null and are then left out of the JSON, so a plain candidate
/// writes only its seven required members.
/// </summary>
internal record TechnicalCandidate(
    string Id,
    string Placement,
    int Score,
    string[] Support,
    string[] Constraints,
    EndpointContract Contract,
    string Rejection,
    [property:JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Failure = null,
    [property:JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] StrategyDimensions? Strategy = null);
internal sealed record DiscoveryTimings(
    double CandidateGenerationMs,
    double CandidateRankingMs);
internal sealed record CandidateSpaceAudit(
    int Generated,
    int ReadOnlyRejected,
    int EquivalentMerged,
    int Viable,
    string Scope);
/// <summary>
/// A result can be built from the first three arguments alone.
/// </summary>
internal sealed record DiscoveryResult(
    EndpointContract Contract,
    string[] Rules,
    string? Unsupported,
    [property:JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] TechnicalCandidate[]? Candidates = null,
    [property:JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DiscoveryTimings? Timings = null,
    [property:JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] CandidateSpaceAudit? Space = null);
