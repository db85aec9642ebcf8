/*
 * Keeps a resolution search as an immutable state snapshot and carries it through JSON in an
 * envelope holding a digest of that state. ToJson seals the state with Evidence.Digest, and
 * FromJson rebuilds a search only when the stored hash equals a fresh digest of the deserialized
 * state. Candidate summaries are derived on every read from the decision's candidates and the
 * attempt history.
 */
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace V40;

public record EngineCandidateQualification(EngineResolutionSearch Search, EngineOperationalResult Result);

internal record CandidateAttempt(string Candidate, string Operation, string Outcome, string Reason, string? ReceiptHash);
/// <summary>
/// History is redeclared with a public setter, so it can be replaced after construction; because
/// the seal digests the whole state, replacing it changes the hash ToJson writes.
/// </summary>
internal record CandidateSearchState(string Id, string Endpoint, string StateDirectory, int Revision, CurrentState Before, string ScopeHash, ResolutionDecision Decision, CandidateAttempt[] History, Review? Pending, string Phase) { public CandidateAttempt[] History { get; set; } = History; }
internal record CandidateSearchEnvelope(CandidateSearchState State, string Hash);

/// <summary>Digest-bound existing resolution process; not stable candidate or settings identity.</summary>
public sealed class EngineResolutionSearch
{
    internal CandidateSearchState State { get; }
    internal EngineResolutionSearch(CandidateSearchState state) => State = state;
    public string Id => State.Id;
    public string Endpoint => State.Endpoint;
    public string Source => State.Decision.Source;
    public string Outcome => State.Phase;
    /// <summary>
    /// Ranks are 1-based by list position. Outcome is the last history attempt for that candidate;
    /// with none, a candidate without a contract reports its failure code or "NotApplicable",
    /// otherwise "Inferred".
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<EngineCandidateSummary> Candidates => Options(State).Select((c, i) => new EngineCandidateSummary(c.Id, i + 1, State.History.LastOrDefault(h => h.Candidate == c.Id)?.Outcome ?? (c.Contract is null ? c.Failure ?? "NotApplicable" : "Inferred"), c.Failure == "INSUFFICIENT_PROVENANCE" ? "Required preservation evidence is incomplete" : c.Failure == "UNSAFE_PRESERVATION" ? "Existing processing cannot be safely preserved by this candidate" : c.Contract is null ? "Current technical requirements do not apply" : "Candidate inference requires reviewed execution and independent operational qualification")).ToArray();
    public string ToJson() => Evidence.Serialize(new CandidateSearchEnvelope(State, Evidence.Digest(State)));
    public static EngineResolutionSearch FromJson(string json) { var e = JsonSerializer.Deserialize<CandidateSearchEnvelope>(json) ?? throw new IOException("Resolution search absent"); Evidence.Require(e.Hash == Evidence.Digest(e.State), "Resolution search seal differs"); return new EngineResolutionSearch(e.State); }
    /// <summary>
    /// Explicit decision candidates win; otherwise a decision contract yields one candidate scored
    /// 100, and no contract yields an empty list.
    /// </summary>
    internal static TechnicalCandidate[] Options(CandidateSearchState state) => state.Decision.Candidates ?? (state.Decision.Contract is null ? [] : [new TechnicalCandidate(RecipeKnowledge.TechnicalId(state.Decision.Fingerprint, state.Decision.Contract), state.Decision.Contract.Placement, 100, ["Applicable recipe"], [], state.Decision.Contract, null!)]);
}

public sealed record EngineTextDescriptor(string Code, string Canonical, ImmutableArray<object> Arguments);
public sealed record EngineTextSequence(string Separator, ImmutableArray<object> Values);
