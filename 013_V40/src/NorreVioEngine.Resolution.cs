/*
 * Resolves endpoint contracts without mutating anything, runs a revisioned candidate search,
 * suspends reviewed transport and takes in source notices that mark cached observations stale.
 * Results go through `SaveResolutionPresentation`, which keeps one entry per endpoint in
 * `resolutions` and rewrites a hashed snapshot file under `gate`. The search is a chain of sealed
 * files: `BeginIntegrationResolution` writes revision 0, and each later step checks the current
 * revision with `RequireSearch` before writing the next one. `SourceEvent` filters notices by
 * source instance and sequence under `gate`, publishes a stale observation and queues the endpoint
 * on `catchup`. Queued endpoints are only re-observed after `StartReconciliationAsync` has set
 * `automatic` and started the pump.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace V40;

public sealed partial class NorreVioEngine : IDisposable {
    /// <summary>
    /// Never mutates the endpoint, and every path records its outcome in the presentation snapshot,
    /// including the unresolved ones.
    /// </summary>
    public EngineResolutionResult ResolveEndpoint(string endpoint) {
        // When the reasons overlap, the Recovery reason wins, then source, then shared. For
        // example, `SourceCurrent` false together with `Recovery` "Pending" reports the Recovery
        // message. This path also writes an evidence file, which the catch path below does not.
        Core.GuidOf(endpoint); var observation=environment.Observe(endpoint); Publish(observation); if(!observation.SourceCurrent||!observation.SharedCurrent||observation.Recovery!="None"){var reason=observation.Recovery!="None"?"Operation Recovery requires its separate reviewed continuation":!observation.SourceCurrent?"Current endpoint source authority is uncertain":"Current shared infrastructure authority is uncertain";var unresolved=new EngineResolutionResult(endpoint,"Unresolved","NOT_RESOLVED",reason,"",null,false);Evidence.Save(Path.Combine(environment.StateDirectory,"engine-evidence",$"resolution-unresolved-{Guid.NewGuid():N}.json"),new{endpoint,observation.SourceCurrent,observation.SharedCurrent,observation.Recovery,observation.Applicability,observation.Continuity,message=reason,mutationAttempted=false,formalAuthoritySlotsWritten=false});SaveResolutionPresentation(unresolved);return unresolved;}
        // An unowned endpoint is treated as integration-external; an owned one is resolved against
        // its owner's contract. Only IO and invalid-operation failures become an Unresolved
        // result; any other exception propagates to the caller.
        ContractState originalState; try{var owner=observation.State.Owner; originalState=owner is null?ForeignOwnership.IntegrationExternal(observation.State):ContractResolver.ExternalNow(owner.Contract,observation.State.Contract);}catch(Exception e)when(e is IOException or InvalidOperationException){var unresolved=new EngineResolutionResult(endpoint,"Unresolved","NOT_RESOLVED",e.Message,"",null,false);SaveResolutionPresentation(unresolved);return unresolved;}
        // The stopwatch covers resolution and building the presentation; the elapsed time is read
        // when the evidence object is built on the next line.
        var timer = Stopwatch.StartNew(); var decision = ResolveCurrent(originalState,endpoint); var result=ResolutionPresentation(endpoint,decision);
        Evidence.Save(Path.Combine(environment.StateDirectory,"engine-evidence",$"resolution-{Guid.NewGuid():N}.json"),new{endpoint,decision,originalState,contractHash=decision.Contract is null?null:Evidence.Digest(decision.Contract),elapsedMs=timer.Elapsed.TotalMilliseconds,readOnly=true,mutationAttempted=false,reads="Current exact MMDevice/native inventory, raw FX/format/selection and installed interface/effect provenance; no placement hint",formalAuthoritySlotsUntouched=true});
        // A returned result is also a read-only validation answer.
        SaveResolutionPresentation(result); return result;
    }
    /// <summary>
    /// Status is "Unsupported" when no contract resolved, otherwise "Resolved". The recipe id comes
    /// from the first accepted LOCAL or BUNDLED attempt and is null if there is none. The last flag
    /// is true if any attempt used TECHNICAL_DISCOVERY.
    /// </summary>
    static EngineResolutionResult ResolutionPresentation(string endpoint,ResolutionDecision decision) => new(endpoint,decision.Contract is null?"Unsupported":"Resolved",decision.Source,
        decision.Unsupported ?? "Canonical current EndpointContract resolved; review and operational qualification remain separate",decision.Fingerprint,
        decision.Attempts.FirstOrDefault(a=>a.Accepted&&(a.Source is "LOCAL" or "BUNDLED"))?.Id,decision.Attempts.Any(a=>a.Source=="TECHNICAL_DISCOVERY"));
    public EngineResolutionPolicy ResolutionPolicy { get { lock(gate) return resolutionPolicy; } }
    /// <summary>
    /// The enum value is checked before taking the lock, and a disposed engine rejects the change
    /// while holding `gate`.
    /// </summary>
    public void SetResolutionPolicy(EngineResolutionPolicy policy){Evidence.Require(Enum.IsDefined(policy),"Unknown resolution policy");lock(gate){ObjectDisposedException.ThrowIf(disposed,this);resolutionPolicy=policy;}}
    /// <summary>
    /// Under the bypass policy an empty recipe list is passed, so `environment.Recipes` is never
    /// called.
    /// </summary>
    ResolutionDecision ResolveCurrent(ContractState state,string endpoint){var bypass=ResolutionPolicy==EngineResolutionPolicy.BypassRecipeReadsForResearch;return Planner.Resolve(state,bypass?[]:environment.Recipes(endpoint),bypass);}
    string ResolutionSnapshot=>Path.Combine(environment.StateDirectory,"engine-last-resolution.json");
    /// <summary>
    /// A missing file is silently skipped. The snapshot is accepted only if it has schema 1, at
    /// most 256 results, a digest matching its results and unique endpoint ids under ordinal
    /// comparison. The listed exception types are swallowed, but entries loaded before a later
    /// `GuidOf` failure stay in `resolutions`.
    /// </summary>
    void HydrateResolutionPresentation(){if(!File.Exists(ResolutionSnapshot))return;try{var s=Evidence.Read<ResolutionPresentationSnapshot>(ResolutionSnapshot);Evidence.Require(s.Schema==1&&s.Results.Length<=256&&s.Hash==Evidence.Digest(s.Results)&&s.Results.Select(r=>r.Endpoint).Distinct(StringComparer.Ordinal).Count()==s.Results.Length,"Resolution presentation snapshot invalid");foreach(var r in s.Results){Core.GuidOf(r.Endpoint);resolutions[r.Endpoint]=r;}}catch(Exception e)when(e is IOException or JsonException or InvalidOperationException or ArgumentException){}}
    /// <summary>
    /// The whole update runs under `gate`, so two concurrent saves cannot interleave their
    /// dictionary writes or file replacement.
    /// </summary>
    void SaveResolutionPresentation(EngineResolutionResult result){lock(gate){
        resolutions[result.Endpoint]=result;
        // Sorting by ordinal endpoint makes the digest independent of dictionary enumeration
        // order.
        var results=resolutions.Values.OrderBy(r=>r.Endpoint,StringComparer.Ordinal).ToArray();
        var snapshot=new ResolutionPresentationSnapshot(1,results,Evidence.Digest(results));
        // The snapshot is written to a uniquely named temp file and then moved over the target
        // with overwrite, so the final path only ever receives a finished file.
        var temp=ResolutionSnapshot+".pending-"+Guid.NewGuid().ToString("N");Evidence.Save(temp,snapshot);File.Move(temp,ResolutionSnapshot,true);}}
    // Search revisions are immutable evidence; the newest valid revision is authority.
    string SearchPath(CandidateSearchState state,int revision)=>Path.Combine(environment.StateDirectory,"engine-evidence","resolution-search",state.Id,revision.ToString("D4")+".json");
    /// <summary>
    /// A search handle is single-use. Revision r must exist and revision r+1 must not. For example,
    /// a handle at revision 2 is rejected once 0003.json has been written. The stored envelope hash
    /// must equal the digest of both the caller's state and the stored state. Revisions are
    /// formatted with D4, so revision 7 is 0007.json.
    /// </summary>
    void RequireSearch(EngineResolutionSearch search){var s=search.State;Core.GuidOf(s.Endpoint);Evidence.Require(Guid.TryParseExact(s.Id,"N",out _)&&s.Revision>=0&&Path.GetFullPath(s.StateDirectory)==Path.GetFullPath(environment.StateDirectory),"Resolution search instance/store differs");Evidence.Require(!File.Exists(SearchPath(s,s.Revision+1))&&File.Exists(SearchPath(s,s.Revision)),"Resolution search revision is consumed or absent");var e=Evidence.Read<CandidateSearchEnvelope>(SearchPath(s,s.Revision));Evidence.Require(e.Hash==Evidence.Digest(s)&&e.Hash==Evidence.Digest(e.State),"Durable resolution search seal differs");}
    /// <summary>
    /// The state is round-tripped through serialization, so the state that is saved and returned is
    /// a new object rebuilt from its serialized form, and digests computed later match the file.
    /// </summary>
    EngineResolutionSearch SaveSearch(CandidateSearchState s){s=JsonSerializer.Deserialize<CandidateSearchState>(Evidence.Serialize(s));Evidence.Save(SearchPath(s,s.Revision),new CandidateSearchEnvelope(s,Evidence.Digest(s)));return new(s);}
    /// <summary>
    /// The `with` copy leaves the caller's state unchanged and only bumps `Revision` on the new
    /// state.
    /// </summary>
    EngineResolutionSearch AdvanceSearch(CandidateSearchState s)=>SaveSearch(s with{Revision=s.Revision+1});
    /// <summary>
    /// The observation is published before the check, so the cached state is refreshed even when
    /// continuation is refused.
    /// </summary>
    EngineObservation SearchCurrent(string endpoint){var observation=environment.Observe(endpoint);Publish(observation);Evidence.Require(observation.SourceCurrent&&observation.SharedCurrent&&observation.Recovery=="None","Current scoped authority or separate operation Recovery prevents candidate continuation");return observation;}
    /// <summary>
    /// Only unowned endpoints can start a search. The new search gets a fresh N-format id, revision
    /// 0, the scope hash of the observed state, the decision, an empty history, no pending review
    /// and phase "Ready". Timings are written next to revision 0.
    /// </summary>
    public EngineResolutionSearch BeginIntegrationResolution(string endpoint){Core.GuidOf(endpoint);var lookupTimer=Stopwatch.StartNew();var observation=SearchCurrent(endpoint);var preparationMs=lookupTimer.Elapsed.TotalMilliseconds;Evidence.Require(observation.State.Owner is null,"An owned endpoint requires existing Remove/Re-adapt/Recovery semantics");var discoverTimer=Stopwatch.StartNew();var decision=ResolveCurrent(ForeignOwnership.IntegrationExternal(observation.State),endpoint);var discoverMs=discoverTimer.Elapsed.TotalMilliseconds;SaveResolutionPresentation(ResolutionPresentation(endpoint,decision));var search=SaveSearch(new(Guid.NewGuid().ToString("N"),endpoint,Path.GetFullPath(environment.StateDirectory),0,observation.State,Planner.ScopeHash(observation.State),decision,[],null,"Ready"));Evidence.Save(Path.Combine(Path.GetDirectoryName(SearchPath(search.State,0))!,"initial-timings.json"),new
        {preparationMs,discoverMs,decision.DiscoveryTimings,strategyLayoutHash="v40-dynamic-strategies-1",decision.Source,mutationAttempted=false,formalAuthoritySlotsWritten=false});return search;}
    public EngineResolutionSearch CompleteIntegrationCandidate(EngineResolutionSearch search,EngineActionResult result) {
        // A search with no pending review fails here with IOException, before any phase check.
        RequireSearch(search);var s=search.State;var review=s.Pending??throw new IOException("No prepared candidate");
        // The action result must belong to this endpoint and to exactly the pending plan's
        // operation id.
        Evidence.Require(s.Phase=="Prepared"&&result.Endpoint==s.Endpoint&&result.Operation==review.Plan.Id,"Candidate operation identity differs");
        Planner.Verify(review,true);
        var reservation=Evidence.Read<JsonObject>(ActionReservation.Started(environment.StateDirectory,s.Endpoint,result.Operation));
        // The started reservation must name the same endpoint, operation, plan hash and evidence
        // directory; directories are compared as full paths.
        Evidence.Require(reservation["Endpoint"]?.GetValue<string>()==s.Endpoint&&reservation["Id"]?.GetValue<string>()==result.Operation&&reservation["PlanHash"]?.GetValue<string>()==review.PlanHash&&Path.GetFullPath(reservation["Evidence"]!.GetValue<string>())==Path.GetFullPath(result.EvidenceDirectory),"Candidate reservation/evidence directory differs");
        var execution=Evidence.Read<ExecutionResult>(Path.Combine(result.EvidenceDirectory,"result.json"));
        // The stored review must serialize identically to the pending one, and a recorded effect
        // must be present exactly when the result claims a direct effect.
        Evidence.Require(Evidence.Serialize(Evidence.Read<Review>(Path.Combine(result.EvidenceDirectory,"review.json")))==Evidence.Serialize(review)&&execution.Activation.Operation==review.Plan.Id&&execution.Activation.Endpoint==s.Endpoint&&execution.Activation.Status==result.Status&&(execution.Effect is not null)==result.DirectEffect,"Candidate result does not bind exact maintained operation evidence");
        // `quiescentRestoration` becomes true only in the final branch, where nothing was
        // committed and the endpoint is back in its reviewed scope.
        string reason;string message;bool quiescentRestoration=false;
        // Pending activation Recovery takes precedence, then a committed effect that is not
        // usable, then a committed usable effect.
        if(execution.Activation.Recovery is not null){reason="OPERATION_RECOVERY_REQUIRED";message="Resolve existing operation Recovery before any candidate continuation";}
        else if(execution.Effect is not null&&!result.Usable){reason="OPERATION_RECOVERY_REQUIRED";message="Committed direct effect awaits existing usable-successor Recovery";}
        else if(execution.Effect is not null){
            // The committed owner must be usable and carry the plan's run and generation, with a
            // contract equivalent to the plan's.
            var committed=new OwnerStore(Path.Combine(environment.StateDirectory,"owners")).RequireCommitted(environment.StateDirectory,s.Endpoint);Evidence.Require(result.Usable&&committed.Run==review.Plan.Run&&committed.Generation==review.Plan.Generation&&RecipeKnowledge.Equivalent(committed.Contract.Contract,review.Plan.Contract),"Direct effect has no committed usable A7 successor");
            reason="AwaitingOperationalEvidence";message="Committed direct effect/A7; independent Operational evidence remains required";
        }else{
            // With no direct effect, a fresh observation decides whether the search may continue.
            var after=environment.Observe(s.Endpoint);Publish(after);
            if(!after.SourceCurrent||!after.SharedCurrent){reason="SOURCE_UNCERTAINTY";message="Scoped current source/shared authority is uncertain; this is distinct from operation Recovery";}
            else if(after.Recovery!="None"){reason="OPERATION_RECOVERY_REQUIRED";message="Existing reservation/Recovery prevents continuation";}
            else if(Planner.ScopeHash(after.State)!=s.ScopeHash){reason="CAS_CHANGED";message="Current authority differs; a fresh explicit resolution is required";}
            else {
                // A rolled-back activation must show that the plan's prior state was actually
                // restored before the attempt counts as quiescent.
                if(execution.Activation.Status=="ROLLED_BACK_UNCOMMITTED")QuiescentRollback.ValidateRestored(review.Plan,after.State,null,false);
                ActionReservation.CheckClear(environment.StateDirectory,s.Endpoint);
                // Maps the activation status to a reason code; any other status becomes
                // NOT_EXECUTED_REPREPARE. The message prefers the execution error over the raw
                // status.
                reason=execution.Activation.Status=="ROLLED_BACK_UNCOMMITTED"?"ACTIVATION_FAILED_RESTORED":execution.Activation.Status=="UNSUPPORTED_UNQUALIFIED"?"ACTIVATION_UNSUPPORTED":"NOT_EXECUTED_REPREPARE";message=execution.Error??execution.Activation.Status;quiescentRestoration=true;
            }
        }
        // The candidate comes from the latest history entry for this plan id. `Last` throws if no
        // such entry exists.
        var attempt=s.History.Last(h=>h.Operation==review.Plan.Id).Candidate;
        // After a quiescent restoration the pending review is dropped and the phase becomes
        // "Continue". Otherwise the phase is the reason code and the review stays pending.
        var next=s with{Phase=quiescentRestoration?"Continue":reason,Pending=quiescentRestoration?null:review};
        // Each history entry binds the hash of the exact result.json it was judged from.
        next.History=[..s.History,new(attempt,review.Plan.Id,reason,message,Evidence.FileHash(Path.Combine(result.EvidenceDirectory,"result.json")))];
        return AdvanceSearch(next);
    }
    public EngineResolutionSearch ContinueAfterCandidateRemoval(EngineResolutionSearch search,EngineActionResult removal){
        // Continuation is allowed only after a failed operational-evidence phase, with a pending
        // candidate and a usable direct-effect removal on the same endpoint.
        RequireSearch(search);var s=search.State;Evidence.Require(s.Phase=="OPERATIONAL_EVIDENCE_FAILED"&&s.Pending is not null&&removal.Endpoint==s.Endpoint&&removal.DirectEffect&&removal.Usable,"Only exact reviewed removal after failed operational evidence can restore search applicability");
        var removalReview=Evidence.Read<Review>(Path.Combine(removal.EvidenceDirectory,"review.json"));Planner.Verify(removalReview,true);
        var removalResult=Evidence.Read<ExecutionResult>(Path.Combine(removal.EvidenceDirectory,"result.json"));
        // The removal must be a Remove plan whose prior owner has the pending plan's run and
        // generation, and its effect must leave no successor.
        Evidence.Require(removalReview.Plan.Id==removal.Operation&&removalReview.Plan.Kind==OperationKind.Remove&&removalReview.Plan.Before.Owner?.Run==s.Pending.Plan.Run&&removalReview.Plan.Before.Owner.Generation==s.Pending.Plan.Generation&&removalResult.Activation.Operation==removal.Operation&&removalResult.Effect?.Kind==OperationKind.Remove&&removalResult.Effect.Successor is null,"Removal does not retire the exact failed candidate generation");
        // After removal the endpoint must be unowned with the original scope hash and no active
        // reservation. Otherwise the search stops here.
        var observation=SearchCurrent(s.Endpoint);ActionReservation.CheckClear(environment.StateDirectory,s.Endpoint);Evidence.Require(observation.State.Owner is null&&Planner.ScopeHash(observation.State)==s.ScopeHash,"Normal Remove did not establish exact attributable restoration/current authority; stop search");
        var attempt=s.History.Last(h=>h.Operation==s.Pending.Plan.Id).Candidate;
        // The pending review is cleared, so the next candidate needs its own preparation.
        var next=s with{Pending=null,Phase="Continue"};next.History=[..s.History,new(attempt,removal.Operation,"OPERATIONAL_EVIDENCE_FAILED_RESTORED","Normal reviewed Remove/A7 restored current native authority; next attempt needs new preparation/seal/CAS",Evidence.FileHash(Path.Combine(removal.EvidenceDirectory,"result.json")))];
        return AdvanceSearch(next);
    }
    /// <summary>
    /// Uses the session's cached observation rather than a fresh read. Under the plan's contract,
    /// the scope hash of the current state must equal that of the plan's Before state.
    /// </summary>
    public Task<IDisposable> SuspendReviewedTransport(PreparedEngineAction action,CancellationToken cancellation=default){Planner.Verify(action.Review,true);var observation=Observation(action.Endpoint)??throw new IOException("Exact session endpoint is absent");Evidence.Require(observation.SourceCurrent&&Planner.ScopeHash(observation.State,action.Review.Plan.Contract)==Planner.ScopeHash(action.Review.Plan.Before,action.Review.Plan.Contract),"Reviewed action differs from this session's cached current authority");return SuspendReviewedEndpoint(action.Endpoint,cancellation);}
    /// <summary>
    /// A recovery suspension requires that the current observation still reports Recovery.
    /// </summary>
    public Task<IDisposable> SuspendReviewedTransport(PreparedEngineRecovery recovery,CancellationToken cancellation=default){Planner.VerifyContinuation(recovery.Original);var observation=Observation(recovery.Endpoint)??throw new IOException("Exact session Recovery endpoint is absent");Evidence.Require(observation.SourceCurrent&&observation.Recovery!="None","Current affected Recovery authority required");return SuspendReviewedEndpoint(recovery.Endpoint,cancellation);}
    async Task<IDisposable> SuspendReviewedEndpoint(string endpoint,CancellationToken cancellation){
        // Take the audio lease before suspending transport; a conflicting audio operation fails first.
        var audio=AudioJob(endpoint)??throw new IOException("Conflicting endpoint audio operation is active");
        // If suspending transport fails, the audio lease is disposed before the exception is
        // rethrown; on success both are owned by the returned lease.
        try{return new ReviewedTransportLease(await environment.SuspendTransport(endpoint,cancellation).ConfigureAwait(false),audio);}catch{audio.Dispose();throw;}}
    public EngineStartup Startup { get; }
    public Task Bootstrap { get; internal set; } = Task.CompletedTask;
    public Exception? ReconciliationFailure { get; private set; }
    public Exception? SnapshotPersistenceFailure { get; private set; }
    public event Action<EngineEndpointState>? StateChanged;
    public event Action<EngineFormalReference>? FormalReferenceSubmitted;
    public event Action<EngineFormalReference>? FormalSourceReferenceAvailable;
    public static NorreVioEngine Open(EngineOptions options) => OpenCandidate(options);
    /// <summary>
    /// Each handler is invoked separately and its exceptions are swallowed, so one failing
    /// subscriber does not stop the others.
    /// </summary>
    void ForwardFormalSourceReference(EngineFormalReference reference){foreach(var d in FormalSourceReferenceAvailable?.GetInvocationList()??[])try{((Action<EngineFormalReference>)d)(reference);}catch{}}
    void ForwardFormalReference(EngineFormalReference reference){foreach(var d in FormalReferenceSubmitted?.GetInvocationList()??[])try{((Action<EngineFormalReference>)d)(reference);}catch{}}
    /// <summary>
    /// Returns an ordinal-sorted copy taken under `gate`, so callers can enumerate it without
    /// holding the lock.
    /// </summary>
    public IReadOnlyList<EngineEndpointState> GetEndpoints() { lock (gate) return [.. endpoints.Values.Select(e => e.Published).OrderBy(e => e.Endpoint, StringComparer.Ordinal)]; }
    public EngineEndpointState? GetEndpointState(string endpoint) { lock (gate) return endpoints.GetValueOrDefault(endpoint)?.Published; }

    /// <summary>
    /// Disposing the returned subscription detaches this exact delegate.
    /// </summary>
    public IDisposable SubscribeStateChanges(Action<EngineEndpointState> subscriber) {
        StateChanged += subscriber;
        return new Subscription(() => StateChanged -= subscriber);
    }

    public EngineTransportDiagnostics GetTransportDiagnostics() => environment.TransportDiagnostics();

    /// <summary>
    /// Returns null for an endpoint the session has never observed.
    /// </summary>
    internal EngineObservation? Observation(string id) { lock (gate) return endpoints.GetValueOrDefault(id)?.Observation; }
    /// <summary>
    /// Binding a new source instance clears that endpoint's sequence watermarks, so sequence
    /// numbers from the new instance start fresh.
    /// </summary>
    internal void AttachSource(string id, string instance){lock(gate){sources[id]=instance;foreach(var k in sourceSequences.Keys.Where(k=>k.Item1==id).ToArray())sourceSequences.Remove(k);work[id]=work.GetValueOrDefault(id)+1;dirty.Add(id);}}
    internal void SourceEvent(Notice notice) {
        var id = notice.Endpoint;
        // Metadata can arrive before the later exact formal/diagnostic result. Advancing
        // the question generation prevents that older in-flight read from publishing.
        lock (gate) { if (disposed) return; var instance=notice.SourceInstance??notice.Continuity;
            // Notices from a different source instance are dropped, and an unknown endpoint adopts
            // the first instance it sees. Sequence watermarks are kept per endpoint and category.
            // For example, a Structural notice with sequence 4 after one with 5 is ignored, and a
            // sequence of 0 is never accepted for a fresh key. Only non-transport notices bump
            // `work` and mark the endpoint dirty.
            if(sources.TryGetValue(id,out var knownInstance)){if(knownInstance!=instance)return;}else sources[id]=instance;var k=(id,notice.Kind==NoticeKind.Transport?"Transport":notice.Kind==NoticeKind.Unavailable?"Metadata":notice.Kind==NoticeKind.NamespaceChanged?"Publication:"+notice.Property:"Structural");if(notice.SourceSequence<=sourceSequences.GetValueOrDefault(k))return;sourceSequences[k]=notice.SourceSequence;if(notice.Kind!=NoticeKind.Transport){work[id]=work.GetValueOrDefault(id)+1;dirty.Add(id);} }
        this.TraceLatency("Source.Accepted."+notice.Kind,id,notice.Qpc==0?null:notice.Qpc);
        // An unavailable source only schedules a catch-up; the cached observation is left as it
        // is.
        if (notice.Kind == NoticeKind.Unavailable) { QueueCatchup(id); return; }
        // Transport notices never queue a catch-up. They only update readiness, where state 1
        // means ready.
        if (notice.Kind == NoticeKind.Transport) {
            if (Observation(id) is {} observation) {
                // Consumer lifecycle change without format/device/data change; no replan.
                var diagnostic = observation.Diagnostic; if (diagnostic?.State == DiagnosticState.Verified) { diagnostic = diagnostic with { State = DiagnosticState.Stale, Reason = "Native consumer lifecycle changed; diagnostic history retained" }; new DiagnosticStore(Path.Combine(environment.StateDirectory, "diagnostics")).Save(id, diagnostic); }
                Publish(observation with { TransportReady = notice.State == 1, Diagnostic = diagnostic });
            }
            return;
        }
        if (Observation(id) is { } current) {
            // Scoped authority changes DResolve/applicability/Recovery for the endpoint.
            if (notice.Kind == NoticeKind.NamespaceChanged && notice.Property is "Formal" or "Diagnostic") { QueueCatchup(id); return; }
            RetireEnvironment(id,"Source "+notice.Kind);
            var recipeChanged = notice.Kind == NoticeKind.NamespaceChanged && notice.Property == "Intent";
            var state = current.State;
            // The device JSON is deep-cloned before patching, so the prior observation's contract
            // is not altered. A removal without a state writes 4.
            if (notice.State is not null || notice.Kind==NoticeKind.Removed) { var device = state.Contract.Device.DeepClone().AsObject(); device["state"] = notice.State ?? 4; state = state with { Contract = state.Contract with { Device = device } }; }
            // Previous no-longer-authoritative native coordinates/format/A0 remain only history; no cache eligibility.
            var observation = current with { State = state, SourceCurrent = false };
            // The formal record becomes Missing when it had no selection, and Stale otherwise.
            observation.Formal = current.Formal with { State = current.Formal.Selection is null ? ValidationState.Missing : ValidationState.Stale };
            // Continuity/plan/recipe/CacheEligibility invalidation without losing append-only Diagnostic history.
            var diagnostic = current.Diagnostic; if (!recipeChanged && current.Diagnostic?.State == DiagnosticState.Verified) diagnostic = diagnostic with { State = DiagnosticState.Stale, Reason = "Endpoint source/applicability changed" };
            observation.Diagnostic = diagnostic;
            Publish(observation);}
        // A catch-up is queued even when the endpoint has no cached observation yet.
        QueueCatchup(id);
    }
    /// <summary>
    /// The `queued` set keeps each endpoint in the channel at most once until the pump dequeues it.
    /// Before automatic mode is on, nothing is written.
    /// </summary>
    void QueueCatchup(string id) { lock (gate) if (automatic && !disposed && queued.Add(id)) catchup.Writer.TryWrite(id); }
    public Task StartReconciliationAsync(CancellationToken cancellation = default) {
        lock (gate) {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (!automatic) {
                automatic = true;
                // The id leaves `queued` before it is processed, so a new notice can queue it
                // again. Endpoints that are uncached or already current are skipped. For an owned
                // endpoint, a committed owner record is also required. A failure publishes
                // Recovery "SourceException" unless stopping. Cancellation on stop exits quietly,
                // and any other error is stored in `ReconciliationFailure` and ends the pump.
                pump = Task.Run(async () => { try { while (await catchup.Reader.WaitToReadAsync(stop.Token).ConfigureAwait(false)) { while (catchup.Reader.TryRead(out var id)) { lock (gate) queued.Remove(id); if (stop.IsCancellationRequested || Observation(id) is not { SourceCurrent: false } current) continue; try { var fresh = environment.Observe(id); Publish(fresh); if (fresh.State.Owner is not null) new OwnerStore(Path.Combine(environment.StateDirectory, "owners")).RequireCommitted(environment.StateDirectory, id); } catch when(!stop.IsCancellationRequested) { Publish(current with { SourceCurrent = false, Recovery = "SourceException" }); } } } } catch (OperationCanceledException) when (stop.IsCancellationRequested) { } catch (Exception error) { ReconciliationFailure = error; } });
            }
        }
        // A reconciliation pass is started on every call, even when the pump was already running.
        return ReconcileAsync(null, cancellation);
    }
}
