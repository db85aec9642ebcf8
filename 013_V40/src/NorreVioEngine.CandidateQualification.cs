/*
 * Runs a background loop that takes aliases from the catch-up channel and reconciles each one, and
 * checks operational evidence for a search's pending integration. The pump removes each alias from
 * the shared queued set under gate before reconciling it. Qualification requires the search to
 * await evidence with its plan still the endpoint's latest owner operation.
 */
using System.Collections.Immutable;
using System.Threading.Channels;

namespace V40;

public sealed partial class NorreVioEngine : IDisposable
{
    /// <summary>Drains the catch-up alias queue and reconciles each alias until the engine stops.</summary>
    public async Task PumpAliasSourceAsync()
    {
        // Dequeuing from queued first lets an alias be queued again while it reconciles.
        // Cancellation after stop ends the pump quietly. Any other failure is recorded for that
        // alias and the loop continues.
        try { await foreach (string alias in catchup.Reader.ReadAllAsync(stop.Token)) { lock (gate) queued.Remove(alias); try { await ReconcileAsync(alias, stop.Token).ConfigureAwait(false); } catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; } catch (ObjectDisposedException) when (stop.IsCancellationRequested) { return; } catch (Exception exception) { RecordReconciliationFailure(alias, exception); } } }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception exception) { RecordReconciliationFailure("source-pump", exception); }
    }

    /// <summary>Qualifies the committed integration awaiting operational evidence and records the outcome in the search history.</summary>
    public async Task<EngineCandidateQualification> QualifyCandidateAsync(EngineResolutionSearch search, CancellationToken cancellation = default)
    {
        RequireSearch(search);
        CandidateSearchState state = search.State;
        Evidence.Require(state.Phase == "AwaitingOperationalEvidence" && state.Pending != null, "Candidate has no committed usable integration awaiting qualification");
        // Reads the owners store from disk on each call, so a newer commit blocks qualification.
        Evidence.Require(new OwnerStore(Path.Combine(environment.StateDirectory, "owners")).Latest(state.Endpoint)?.Operation == state.Pending.Plan.Id, "A different committed operation cannot qualify this candidate");
        EngineOperationalResult result = await QualifyIntegration(state.Endpoint, cancellation).ConfigureAwait(false);
        // Any outcome other than Qualified or Failed maps to not-ready.
        string phase = result.Outcome switch
        {
            "Qualified" => "OperationallyProven",
            "Failed" => "OPERATIONAL_EVIDENCE_FAILED",
            _ => "OPERATIONAL_NOT_READY"
        };
        // Last throws if no history entry carries the plan id.
        string candidate = state.History.Last(h => h.Operation == state.Pending.Plan.Id).Candidate;
        CandidateSearchState advanced = state with { Phase = phase, History = [.. state.History, new CandidateAttempt(candidate, state.Pending.Plan.Id, phase, result.Outcome, result.RecipeHash)] };
        return new EngineCandidateQualification(AdvanceSearch(advanced), result);
    }
}
