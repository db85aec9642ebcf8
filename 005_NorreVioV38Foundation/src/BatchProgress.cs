/*
 * Drives the per-transaction state machine for one reviewed batch as an immutable record, where
 * every transition checks its input with Integrity.Require and returns a new copy instead of
 * mutating. Reserve builds the batch from a sealed plan. Writes, proofs, local failures,
 * containment, shared incidents and reconstruction boundaries then move each transaction between
 * EndpointProgress states. Epoch and each transaction's ProofRevision are raised by
 * reconstructions and shared incidents, so proofs captured earlier stop matching. CanCommit gates
 * CommitRecorded, whose CommitPermit is consumed by CollectionCommit.Apply, and RecoverAfterCrash
 * collapses in-flight states after a restart.
 */
using System.Collections.Immutable;

namespace NorreVio.V38.Foundation;

public sealed record BatchProgress
{
    /// <summary>
    /// Keyed by integration id with ordinal ordering; indexing with an id outside the batch throws
    /// instead of returning a default.
    /// </summary>
    public ImmutableSortedDictionary<string, TransactionProgress> Transactions { get; private init; }
    /// <summary>
    /// Starts at 0 and grows by one per completed reconstruction; proofs must carry the current
    /// value, so a proof observed before a reconstruction is refused afterwards.
    /// </summary>
    public long Epoch { get; private init; }
    public bool ReconstructionPending { get; private init; }
    public int NormalReconstructions { get; private init; } // planned boundary then service restart
    public int ContainmentReconstructions { get; private init; }
    public int RebootCompletions { get; private init; }
    public ImmutableSortedDictionary<string, IncidentImpact> SharedIncidents { get; private init; }
    /// <summary>
    /// Integration ids whose candidate proofs the pending reconstruction invalidates; both the
    /// constructor and ContainmentCompleted fill it with every key of the batch.
    /// </summary>
    private ImmutableArray<string> ReconstructionImpact { get; init; }
    private Reconstruction PendingReconstructionKind { get; init; }
    /// <summary>
    /// Set only by ContainmentCompleted; ReconstructionCompleted reads it to decide whether an
    /// AudioService boundary counts as normal or containment.
    /// </summary>
    private bool IsContainmentReconstruction { get; init; }
    /// <summary>
    /// A group whose Reconstruction is anything but None starts with that boundary already pending,
    /// so proofs are refused until ReconstructionCompleted runs.
    /// </summary>
    private BatchProgress(ImmutableSortedDictionary<string,TransactionProgress> transactions, Reconstruction reconstruction)
    { Transactions = transactions; ReconstructionPending = reconstruction != Reconstruction.None; PendingReconstructionKind = reconstruction; ReconstructionImpact = transactions.Keys.ToImmutableArray(); SharedIncidents = ImmutableSortedDictionary.Create<string, IncidentImpact>(StringComparer.Ordinal); }
    public static BatchProgress Reserve(StructuralPlan plan, ReviewedGroup review)
    {
        plan.VerifySeal(); Integrity.Require(review.PlanDigest == plan.Digest && plan.Groups.Contains(review.Group), "Review does not match sealed plan");
        // Only plan items of the reviewed group are taken, each starting Reserved with no proof or
        // containment evidence and revision 0; duplicate integration ids would make the dictionary
        // build throw.
        var trs = plan.Items.Where(i=>review.Group.IntegrationIds.Contains(i.IntegrationId)).ToImmutableSortedDictionary(i=>i.IntegrationId,i=>new TransactionProgress(i,EndpointProgress.Reserved,null,null,0), StringComparer.Ordinal);
        // Runs after filtering, so a Blocked item elsewhere in the plan does not stop this group.
        Integrity.Require(trs.Values.All(t=>t.Item.Batchability!=Batchability.Blocked), "Blocked item cannot reserve");
        return new BatchProgress(trs, review.Group.Reconstruction);
    }
    private BatchProgress Update(string id, TransactionProgress transaction) => this with { Transactions=Transactions.SetItem(id,transaction)};
    /// <summary>
    /// Reserved is the only accepted predecessor, so recording the same mutation twice fails.
    /// </summary>
    public BatchProgress MutationRecorded(string id)
    { var t=Transactions[id]; Integrity.Require(t.State==EndpointProgress.Reserved, "Mutation must follow independent reservation"); return Update(id,t with{State=EndpointProgress.Mutated}); }
    public BatchProgress ReconstructionCompleted(Evidence serviceEvidence)
    {
        serviceEvidence.Validate(); Integrity.Require(ReconstructionPending, "No planned reconstruction boundary pending");
        // Every transaction must have left Reserved, by mutation, cancellation or later steps,
        // before the boundary can close.
        Integrity.Require(Transactions.Values.All(t=>t.State!=EndpointProgress.Reserved),"Resolve every planned write or prewrite closure before reconstruction");
        var trs=Transactions;
        foreach (var id in ReconstructionImpact)
        {
            // Only the impact set is revisited, and a committed member aborts the whole
            // transition.
            var t=trs[id]; Integrity.Require(t.State!=EndpointProgress.Committed,"Later containment cannot invalidate an already committed batch candidate");
            // Candidates lose their proof and must be proved again under the new epoch; other
            // states are left as they are.
            if (t.State is EndpointProgress.CommitCandidate or EndpointProgress.ReproofRequired) trs=trs.SetItem(id,t with{State=EndpointProgress.ReproofRequired,Proof=null});
        }
        // AudioService adds to NormalReconstructions, or to ContainmentReconstructions when
        // containment scheduled it; Reboot adds to RebootCompletions; other kinds only advance the
        // epoch. Example: Epoch 2 with a pending containment AudioService boundary yields Epoch 3
        // and ContainmentReconstructions plus one.
        return this with{ Epoch=checked(Epoch+1), ReconstructionPending=false, NormalReconstructions=NormalReconstructions+(PendingReconstructionKind==Reconstruction.AudioService && !IsContainmentReconstruction?1:0), ContainmentReconstructions=ContainmentReconstructions+(PendingReconstructionKind==Reconstruction.AudioService && IsContainmentReconstruction?1:0), RebootCompletions=RebootCompletions+(PendingReconstructionKind==Reconstruction.Reboot?1:0), Transactions=trs };
    }
    public BatchProgress ObserveProof(string id, OperationalProof proof)
    {
        var t=Transactions[id]; proof.Evidence.Validate(); Integrity.Require(!ReconstructionPending,"Proof before required reconstruction is not final");
        Integrity.Require(t.State is EndpointProgress.Mutated or EndpointProgress.ReproofRequired,"Proof not expected in current transaction phase");
        // The proof must name this transaction, endpoint and target generation and carry the
        // current Epoch and this transaction's ProofRevision, so a proof taken before a shared
        // incident raised the revision is rejected.
        Integrity.Require(proof.TransactionId==t.Item.TransactionId && proof.EndpointId==t.Item.Input.EndpointId && proof.Generation==t.Item.Input.TargetGeneration && proof.Epoch==Epoch && proof.ScopeRevision==t.ProofRevision,"Operational proof has stale/cross-endpoint transaction/generation/epoch");
        // A failing proof is still stored, and moves the transaction to ContainmentRequired
        // instead of CommitCandidate.
        return Update(id,t with{State=proof.Passed?EndpointProgress.CommitCandidate:EndpointProgress.ContainmentRequired,Proof=proof});
    }
    /// <summary>
    /// A failure before any write cancels the transaction; after a write it requires containment,
    /// and the failure becomes its containment evidence.
    /// </summary>
    public BatchProgress LocalWriteFailed(string id, Evidence failure)
    { failure.Validate(); var t=Transactions[id]; Integrity.Require(t.State is EndpointProgress.Reserved or EndpointProgress.Mutated,"Local failure phase invalid"); return Update(id,t with{State=t.State==EndpointProgress.Reserved?EndpointProgress.Cancelled:EndpointProgress.ContainmentRequired,ContainmentEvidence=failure}); }
    /// <summary>
    /// Allowed only when nothing beyond cancellation happened: epoch 0, no completed boundaries, no
    /// shared incidents, a non-empty batch and every transaction Cancelled without proof. It then
    /// drops any pending boundary so the batch is not left waiting on one.
    /// </summary>
    public BatchProgress CompleteWithoutMutation()
    { Integrity.Require(Epoch==0 && NormalReconstructions==0 && ContainmentReconstructions==0 && RebootCompletions==0 && SharedIncidents.Count==0 && Transactions.Count>0 && Transactions.Values.All(t=>t.State==EndpointProgress.Cancelled&&t.Proof==null),"Only an entirely cancelled prewrite batch can close without mutation"); return this with{ReconstructionPending=false,ReconstructionImpact=ImmutableArray<string>.Empty,PendingReconstructionKind=Reconstruction.None}; }
    public BatchProgress ContainmentCompleted(string id, Evidence restorationProof, string restoredBeforeFingerprint, bool restorationSucceeded, bool requiresSecondReconstruction)
    {
        var t=Transactions[id]; restorationProof.Validate(); Integrity.Require(t.State==EndpointProgress.ContainmentRequired,"Only failed endpoint can be contained");
        // A successful restoration must reproduce the SHA-256 fingerprint recorded before the
        // operation; an unsuccessful one skips this check and leaves the transaction in Recovery.
        if(restorationSucceeded) Integrity.Require(restoredBeforeFingerprint==t.Item.Input.Rollback.BeforeOperation.Sha256,"Exact pre-operation restoration not proven");
        var updated=Update(id,t with{State=restorationSucceeded?EndpointProgress.Restored:EndpointProgress.Recovery,ContainmentEvidence=restorationProof});
        if(requiresSecondReconstruction)
        {
            // Refused once any transaction has committed, because ReconstructionCompleted would
            // then fail on that committed member.
            Integrity.Require(!updated.Transactions.Values.Any(x=>x.State==EndpointProgress.Committed),"Containment was not safe before commit");
            // The new boundary covers the whole batch and is counted as a containment
            // reconstruction when it completes.
            updated=updated with{ReconstructionPending=true,ReconstructionImpact=updated.Transactions.Keys.ToImmutableArray(),PendingReconstructionKind=Reconstruction.AudioService,IsContainmentReconstruction=true};
        }
        return updated;
    }
    public BatchProgress ContainUnresolvedLocalRecovery(string id, Evidence noRemainingSharedImpact)
    {
        // Accepts only a Recovery transaction and closes it locally, a state CanCommit treats as
        // settled for the rest of the batch.
        noRemainingSharedImpact.Validate(); var t=Transactions[id]; Integrity.Require(t.State==EndpointProgress.Recovery,"No local Recovery to scope");
        return Update(id,t with{State=EndpointProgress.LocalRecoveryContained,ContainmentEvidence=noRemainingSharedImpact});
    }
    public BatchProgress RestorationVerifiedAfterReconstruction(string id, Evidence exactRestoration, string beforeFingerprint)
    {
        // Requires any pending boundary to be finished and the restored fingerprint to equal the
        // pre-operation SHA-256.
        exactRestoration.Validate(); var t=Transactions[id]; Integrity.Require(t.State==EndpointProgress.Recovery && !ReconstructionPending,"Post-reconstruction restoration proof is not expected"); Integrity.Require(beforeFingerprint==t.Item.Input.Rollback.BeforeOperation.Sha256,"Restoration authority differs");
        return Update(id,t with{State=EndpointProgress.Restored,ContainmentEvidence=exactRestoration});
    }
    public static IncidentImpact ClassifySharedImpact(SharedIncident incident, IntegrationCollection collection)
    {
        incident.Evidence.Validate(); Integrity.Text(incident.IncidentId,"Shared incident"); Integrity.Require(Enum.IsDefined(incident.Kind),"Unknown shared failure category");
        // An invalidated service epoch affects every endpoint in the collection, not only this
        // batch, and needs no resource list.
        if(incident.Kind==SharedFailureKind.ServiceEpochInvalidated) return new IncidentImpact(collection.Endpoints.Keys.ToImmutableArray(),"Evidence invalidates shared service epoch; all declared service dependents");
        Integrity.Require(!incident.ResourceIds.IsDefaultOrEmpty,"Shared failure requires concrete resource evidence");
        // Each listed resource must exist in the collection; dependents of all of them merge into
        // an ordinal sorted set, so an integration named by two resources appears once.
        var ids=ImmutableSortedSet.CreateBuilder<string>(StringComparer.Ordinal); foreach(var rid in incident.ResourceIds){Integrity.Require(collection.Resources.TryGetValue(rid,out var r),"Unknown shared failure resource"); foreach(var d in r.Dependencies) ids.Add(d.IntegrationId);} return new IncidentImpact(ids.ToImmutableArray(),"Evidence invalidates only exact resource dependents");
    }
    public BatchProgress SharedFailure(SharedIncident incident, IntegrationCollection collection)
    {
        var impact=ClassifySharedImpact(incident,collection);
        // Widens the classified ids with batch members whose own input resources overlap the
        // incident, then deduplicates and orders them ordinally; ids outside this batch stay in
        // the impact but are skipped below.
        var ids=impact.IntegrationIds.Concat(Transactions.Values.Where(t=>incident.Kind==SharedFailureKind.ServiceEpochInvalidated || t.Item.Input.ResourceIds.Intersect(incident.ResourceIds).Any()).Select(t=>t.Item.IntegrationId)).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToImmutableArray();
        impact=impact with { IntegrationIds=ids };
        var trs=Transactions;
        // Committed transactions are untouched, candidates drop their proof and need reproof, and
        // every other member only has its ProofRevision raised so a proof still in flight no
        // longer matches. Example: a Mutated item at revision 0 moves to 1, and its next proof
        // must carry ScopeRevision 1.
        foreach(var id in ids.Where(trs.ContainsKey)){ var t=trs[id]; if(t.State is EndpointProgress.CommitCandidate or EndpointProgress.ReproofRequired) trs=trs.SetItem(id,t with{State=EndpointProgress.ReproofRequired,Proof=null,ProofRevision=checked(t.ProofRevision+1)}); else if(t.State!=EndpointProgress.Committed) trs=trs.SetItem(id,t with{ProofRevision=checked(t.ProofRevision+1)}); }
        // The incident stays recorded until SharedAuthorityRestored removes it, and CanCommit
        // refuses its ids meanwhile; reusing an incident id replaces the earlier impact.
        return this with{Transactions=trs,SharedIncidents=SharedIncidents.SetItem(incident.IncidentId,impact)};
    }
    public BatchProgress SharedAuthorityRestored(string incidentId, Evidence proof)
    { proof.Validate(); Integrity.Require(SharedIncidents.ContainsKey(incidentId),"No such shared incident"); return this with{SharedIncidents=SharedIncidents.Remove(incidentId)}; }
    /// <summary>
    /// Needs a passing proof from the current epoch and revision, no pending boundary, no open
    /// incident naming the id, and every transaction in the batch settled, so one Mutated or
    /// ContainmentRequired member blocks all the others.
    /// </summary>
    public bool CanCommit(string id) => !ReconstructionPending && Transactions[id].State==EndpointProgress.CommitCandidate && Transactions[id].Proof is {Passed:true} p && p.Epoch==Epoch && p.ScopeRevision==Transactions[id].ProofRevision && !SharedIncidents.Values.Any(i=>i.IntegrationIds.Contains(id)) && Transactions.Values.All(t=>t.State is EndpointProgress.CommitCandidate or EndpointProgress.Restored or EndpointProgress.LocalRecoveryContained or EndpointProgress.Committed or EndpointProgress.Cancelled);
    /// <summary>
    /// The caller vouches for shared-dependency durability and the compare-and-swap check; the
    /// permit carries the item and its accepted proof into CollectionCommit.Apply.
    /// </summary>
    public (BatchProgress Batch, CommitPermit Permit) CommitRecorded(string id, bool sharedDependenciesDurable, bool currentCasHolds)
    { Integrity.Require(CanCommit(id) && sharedDependenciesDurable && currentCasHolds,"Commit blocked until containment, final proof, CAS and shared dependencies are safe"); var t=Transactions[id]; return (Update(id,t with{State=EndpointProgress.Committed}),new CommitPermit(t.Item,t.Proof!)); }
    /// <summary>
    /// Unwritten Reserved items are cancelled, settled states are kept and every other state falls
    /// back to Recovery; proofs survive only on committed transactions.
    /// </summary>
    public BatchProgress RecoverAfterCrash()
    { var trs=Transactions; foreach(var (id,t) in Transactions) trs=trs.SetItem(id,t with{State=t.State==EndpointProgress.Reserved?EndpointProgress.Cancelled:(t.State is EndpointProgress.Restored or EndpointProgress.LocalRecoveryContained or EndpointProgress.Committed or EndpointProgress.Cancelled?t.State:EndpointProgress.Recovery),Proof=t.State==EndpointProgress.Committed?t.Proof:null}); return this with{Transactions=trs}; }
    /// <summary>
    /// Reachable only from a commit-ready state; the transaction is closed locally instead of
    /// committing.
    /// </summary>
    public BatchProgress LocalClosureFailed(string id, Evidence failure)
    { failure.Validate(); Integrity.Require(CanCommit(id),"Exact commit-ready local closure required"); var t=Transactions[id]; return Update(id,t with{State=EndpointProgress.LocalRecoveryContained,ContainmentEvidence=failure}); }
}
