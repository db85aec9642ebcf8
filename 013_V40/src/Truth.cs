/*
 * Records each endpoint's facts, one set per fact kind, as numbered JSON files and caches the
 * newest in memory, and checks whether a failed operation left nothing written. A caller takes a
 * FactTicket from Begin, which holds the sequence it saw. Publish writes sequence plus one only if
 * that sequence is still the newest, so a stale ticket returns false. Notice and effect handlers
 * derive several facts from one digest. UnwrittenCandidateRecovery checks a failed operation's
 * journal against current state and returns hashes of the files it relied on.
 */
namespace V40;
/// <summary>
/// Sequence rises by one with each publication for the same endpoint and kind.
/// </summary>
record Fact(long Sequence, string Status, string EvidenceHash, string Generation, long? Applicability, ProofTicket RuntimeTicket = null);
record FactTicket(string Endpoint,FactKind Kind,long Sequence);
sealed class TruthBook {
    readonly string directory; readonly object gate=new(); readonly Dictionary<(string,FactKind),Fact>facts=new();
    /// <summary>
    /// Each JSON file under the directory is read, and only the highest sequence per endpoint and
    /// kind is kept in the cache.
    /// </summary>
    internal TruthBook(string directory){this.directory=directory;Directory.CreateDirectory(directory);foreach(var path in Directory.EnumerateFiles(directory,"*.json",SearchOption.AllDirectories)){var row=Evidence.Read<FactPublication>(path);var key=(row.Endpoint,row.Kind);if(!facts.TryGetValue(key,out var current)||current.Sequence<row.Value.Sequence)facts[key]=row.Value;}}
    /// <summary>
    /// Sequences are zero-padded to 20 digits, so the last name in lexical order is the newest. For
    /// example, "Runtime-…0010" sorts after "Runtime-…0009". The disk copy replaces the cache, and
    /// the cache is used only when no shard or file is found.
    /// </summary>
    internal Fact Get(string id,FactKind kind){lock(gate){var shard=Path.Combine(directory,Core.GuidOf(id));if(Directory.Exists(shard)){var file=Directory.EnumerateFiles(shard,kind+"-*.json").Order().LastOrDefault();if(file!=null){var row=Evidence.Read<FactPublication>(file);facts[(id,kind)]=row.Value;}}return facts.GetValueOrDefault((id,kind));}}
    /// <summary>
    /// A missing fact counts as sequence 0, so the first publication writes sequence 1.
    /// </summary>
    internal FactTicket Begin(string id,FactKind kind)=>new(id,kind,Get(id,kind)?.Sequence??0);
    /// <summary>
    /// The check is made under both the gate and a per-kind lock file, after a fresh disk read by
    /// Get, which can take the gate again on the same thread. A ticket with sequence 4 writes
    /// "Kind-00000000000000000005.json".
    /// </summary>
    internal bool Publish(FactTicket ticket,string status,string evidence,string generation=null,long?applicability=null,ProofTicket runtimeTicket=null){lock(gate){var shard=Path.Combine(directory,Core.GuidOf(ticket.Endpoint));Directory.CreateDirectory(shard);using var _=LocalPublicationLock.Open(Path.Combine(shard,ticket.Kind+".lock"));if((Get(ticket.Endpoint,ticket.Kind)?.Sequence??0)!=ticket.Sequence)return false;var next=new Fact(ticket.Sequence+1,status,evidence,generation,applicability,runtimeTicket);Evidence.Save(Path.Combine(shard,ticket.Kind+"-"+next.Sequence.ToString("D20")+".json"),new FactPublication(ticket.Endpoint,ticket.Kind,next));facts[(ticket.Endpoint,ticket.Kind)]=next;return true;}}
    /// <summary>
    /// The Publish result is discarded, so a lost race leaves the existing fact unchanged.
    /// </summary>
    internal void Pending(string id,FactKind kind,string evidence){lock(gate)Publish(Begin(id,kind),"Pending",evidence);}
    /// <summary>
    /// Publishes nothing when id is not the owner's endpoint. Otherwise admission decides whether
    /// the callback runs, and the runtime fact becomes On or Off by proof.Positive.
    /// </summary>
    internal bool Runtime(string id,RuntimeProof proof,EndpointOwner owner,ProcessIdentity process,string continuity,RuntimeAdmission admission)=>id==owner.Endpoint&&admission.PublishCurrent(proof,owner,process,continuity,()=>Publish(Begin(id,FactKind.Runtime),proof.Positive?"On":"Off",proof.ArtifactHash,owner.Generation,proof.EndApplicability,proof.Ticket));
    internal Effective EffectiveNow(string id,EndpointOwner owner,Applicability boundary,ProcessIdentity process,string continuity){
        var fact=Get(id,FactKind.Runtime);
        if(owner==null)return Effective.NotApplicable;
        // Any mismatch in generation, applicability boundary, run, process or source continuity
        // yields Pending rather than On or Off.
        if(fact?.Generation!=owner.Generation||fact.Applicability!=boundary.Current(id)||fact.RuntimeTicket?.Run!=owner.Run||fact.RuntimeTicket.Process!=process||fact.RuntimeTicket.SourceContinuity!=continuity)return Effective.Pending;
        // Any status other than On or Off, such as Stale, also reads as Pending.
        return fact.Status=="On"?Effective.On:fact.Status=="Off"?Effective.Off:Effective.Pending;}
    /// <summary>
    /// Only On or Off facts are retired. Generation, applicability and ticket are carried over, so
    /// only the status changes.
    /// </summary>
    void RetireLegacyRuntime(string id,string evidence){var fact=Get(id,FactKind.Runtime);if(fact?.Status is "On"or "Off")Publish(Begin(id,FactKind.Runtime),"Stale",evidence,fact.Generation,fact.Applicability,fact.RuntimeTicket);}
    internal void SourceNotice(Notice notice){
        if(notice.Kind==NoticeKind.Unavailable)return;
        var evidence=Evidence.Digest(notice);RetireLegacyRuntime(notice.Endpoint,evidence);
        // The two patterns together match every kind at or below Property in enum order.
        if(notice.Kind is NoticeKind.Property or <= NoticeKind.Property)Pending(notice.Endpoint,FactKind.Structural,evidence);}
    internal void Direct(ActionEffectReceipt effect,long boundary){
        var evidence=Evidence.Digest(effect);var generation=effect.Successor?.Generation;
        // Each fact takes its own ticket, and results are ignored. With no successor the facts
        // become NotIntegrated, None and NotInUse.
        Publish(Begin(effect.Endpoint,FactKind.Structural),effect.Successor==null?"NotIntegrated":"Integrated",evidence,generation);Publish(Begin(effect.Endpoint,FactKind.Ownership),effect.Successor==null?"None":"Owned",evidence,generation);
        // Recovery alone carries the boundary as its applicability.
        Publish(Begin(effect.Endpoint,FactKind.Intent),effect.Successor?.Use==true?"Use":"NotInUse",evidence,generation);RetireLegacyRuntime(effect.Endpoint,evidence);Publish(Begin(effect.Endpoint,FactKind.Recovery),"None",evidence,generation,applicability:boundary);}
    record FactPublication(string Endpoint,FactKind Kind,Fact Value);
}
static class UnwrittenCandidateRecovery {
    internal static FilePin[]Validate(Review review,string failed,CurrentState current){
        Planner.VerifyContinuation(review);var plan=review.Plan;
        // Only a quiescent Integrate with no prior owner qualifies.
        Evidence.Require(plan.Mutation.Quiescent&&QuiescentRollback.Integrate(plan)&&plan.Before.Owner==null,"Not an unwritten reviewed candidate Integrate");
        Evidence.Require(!File.Exists(Path.Combine(failed,"effect.json")),"A committed effect cannot be treated as unwritten");
        var review_path=Path.Combine(failed,"review.json");Evidence.Require(Evidence.Digest(Evidence.Read<Review>(review_path))==Evidence.Digest(review),"Consumed worker review differs");
        var resources=new ResourceJournal(review,failed);Evidence.Require(Directory.Exists(resources.DirectoryPath)&&resources.NoWriteIntents,"A durable write intent excludes unwritten-enable Recovery");
        var phase_files=OperationJournal.PhaseFiles(failed);var phases=phase_files.Select(OperationJournal.ReadPhase).ToArray();
        // A DisableReturned phase must exist, and no phase may show a mutation or write request.
        Evidence.Require(phases.Any(v=>v.Phase=="DisableReturned")&&!phases.Any(v=>v.Phase is "MutationCompleted"or "ResourceCreateRequested"or "ConfigWriteRequested"or "ValueWriteRequested"),"Unwritten disabled boundary is not established");
        Evidence.Require(Directory.EnumerateFiles(resources.DirectoryPath,"*-QuiescentWriteAhead.json").Count()==1,"Exact quiescent write-ahead is missing or ambiguous");
        // A value edit is compared with the Fx snapshot when its path is the endpoint's Fx path,
        // and with Properties otherwise.
        QuiescentRollback.ValidateUntouched(plan,current,2);foreach(var edit in plan.Mutation.Values)Evidence.Require(((edit.Path==Structural.Fx(plan.Endpoint)?current.Contract.Snapshot.Fx:current.Contract.Properties).Values.GetValueOrDefault(edit.Name))==edit.Before,"Reviewed value differs from unwritten before state");
        foreach(var edit in plan.Mutation.Trees)Evidence.Require(RegistryState.Equal(current.Contract.Snapshot.Config,edit.Before),"Reviewed configuration differs from unwritten before state");
        // Every planned resource must be a Create whose file is absent, and current resources must
        // serialize exactly as before.
        Evidence.Require(plan.Mutation.Resources.All(r=>r.Action=="Create"&&!File.Exists(r.Path))&&Evidence.Serialize(current.Resources)==Evidence.Serialize(plan.Before.Resources),"Unattributed resource excludes unwritten-enable Recovery");
        // Pins the review, started.json, every phase file and every resource-journal JSON by full
        // path and file hash.
        return new[]{review_path,Path.Combine(failed,"started.json")}.Concat(phase_files).Concat(Directory.EnumerateFiles(resources.DirectoryPath,"*.json")).Select(path=>new FilePin(Path.GetFullPath(path),Evidence.FileHash(path))).ToArray();
    }
}
