namespace V40;

public sealed partial class NorreVioEngine
{
    /// <summary>
    /// Prepares the highest-ranked applicable candidate of the search that has not been attempted, on the
    /// unchanged endpoint the search began with. A candidate whose preparation is refused is recorded and
    /// the next one is tried; when none remains the search is exhausted and no action is returned.
    /// </summary>
    public EngineCandidatePreparation PrepareNextIntegrationCandidate(EngineResolutionSearch search)
    {
        RequireSearch(search);
        var s = search.State;
        Evidence.Require(s.Phase is "Ready" or "Continue", "Resolution search is not ready for another candidate");
        var observation = SearchCurrent(s.Endpoint);
        Evidence.Require(Planner.ScopeHash(observation.State) == s.ScopeHash,
            "Endpoint changed since the resolution search began; begin a fresh search");
        var history = s.History.ToList();
        foreach (var candidate in EngineResolutionSearch.Options(s).Where(c => c.Contract is not null))
        {
            if (history.Any(h => h.Candidate == candidate.Id)) continue;
            var resolution = s.Decision.Source == "TECHNICAL_DISCOVERY" ? s.Decision with { Contract = candidate.Contract, Unsupported = null } : null;
            PreparedEngineAction action;
            try { action = Prepare(OperationKind.Integrate, s.Endpoint, resolution, s.Id); }
            catch (Exception e) when (e is IOException or InvalidOperationException)
            {
                history.Add(new(candidate.Id, "", "PREPARATION_REFUSED", e.Message, null));
                continue;
            }
            history.Add(new(candidate.Id, action.Operation, "Prepared", string.Join("; ", candidate.Support), null));
            var prepared = AdvanceSearch(s with { Phase = "Prepared", Pending = action.Review, History = [.. history] });
            return new(prepared, "Prepared", action);
        }
        var outcome = history.Count == 0 ? s.Decision.Unsupported is null ? "NO_APPLICABLE_CANDIDATE" : "UNSUPPORTED" : "CANDIDATES_EXHAUSTED";
        return new(AdvanceSearch(s with { Phase = outcome, Pending = null, History = [.. history] }), outcome, null);
    }
}
