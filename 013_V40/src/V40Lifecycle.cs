/*
 * Guards actions against one endpoint with marker files under the actions folder, keyed by
 * Core.GuidOf of the endpoint. Each reservation entry point opens action.lock with FileShare.None
 * and keeps that handle in the returned ActionReservation until Dispose, so another open of the
 * same lock fails while it lives. Begin-style calls write an operation's .started.json only when
 * every earlier started marker has its .closed.json. Resume-style calls instead require that the
 * named original is the single open operation, then write a .consumed.json attempt receipt. Close
 * methods write the .closed.json that clears the endpoint, and RecoveryContinuation.Direct reads
 * publication receipts back to locate continuation effects.
 */
using System.Text.Json.Nodes;
using Core = V40.Core;
using System.Security.Cryptography;
using System.Security.Principal;
using static V40.Core;
namespace V40;
internal static class RecoveryContinuation
{
    /// <summary>
    /// Returns the directory holding the effect for the operation plus file pins of the receipts
    /// that justify it, or null when no continuation effect is found.
    /// </summary>
    internal static (string Directory, FilePin[] Usable)? Direct(string state, string endpoint, string operation, string originalDirectory)
    {
        // An effect already in the original directory wins without consulting receipts, so it
        // carries no pins.
        if (File.Exists(Path.Combine(originalDirectory, "effect.json"))) return (originalDirectory, []);
        // With no actions directory nothing was ever reserved for this endpoint, so the result is
        // null.
        var directory = Path.Combine(state,"actions", Core.GuidOf(endpoint)); if(!Directory.Exists(directory)) return null;
        List<(string Directory, FilePin[] Usable)> matches = [];
        // For operation "op1" this matches files such as op1-publication-2.consumed.json, the name
        // ResumePublication writes.
        foreach(var receiptPath in Directory.EnumerateFiles(directory,operation+"-publication-*.consumed.json")){
            var receipt=JsonNode.Parse(File.ReadAllText(receiptPath))!; var continuation=receipt["continuationDirectory"]?.GetValue<string>();
            // Receipts with no continuation directory, or whose continuation has no effect.json
            // yet, are skipped rather than rejected.
            if(continuation is null || !File.Exists(Path.Combine(continuation,"effect.json"))) continue;
            // Identity and mode are checked only once a continuation effect exists, and the mode
            // must be one of the two publication modes.
            Evidence.Require(receipt["endpoint"]?.GetValue<string>()==endpoint && receipt["original"]?.GetValue<string>()==operation &&
                receipt["mode"]?.GetValue<string>() is "CompleteActiveRemoval" or "EnableKnownMutation","Continuation receipt identity/mode differs");
            var effect=Evidence.Read<ActionEffectReceipt>(Path.Combine(continuation,"effect.json")); var result=Evidence.Read<ExecutionResult>(Path.Combine(continuation,"result.json")); var rev=Evidence.Read<Review>(Path.Combine(originalDirectory,"review.json"));
            // Binds the continuation to the original: the plan hash comes from the original
            // review, and the effect must digest equal to result.Effect and reference the digest
            // of result.Activation.
            Evidence.Require(effect.Operation==operation && effect.Endpoint==endpoint && effect.PlanHash==rev.PlanHash &&
                effect.ActivationHash==Evidence.Digest(result.Activation) && Evidence.Digest(effect)==Evidence.Digest(result.Effect!),"Continuation direct effect is not bound to the consumed original operation");
            // Pins the receipt by full path and file hash so later readers can detect a changed
            // receipt.
            matches.Add((continuation,[new FilePin(Path.GetFullPath(receiptPath),Evidence.FileHash(receiptPath))]));
        }
        // Two receipts each leading to a valid effect are a conflict rather than a choice; zero
        // matches fall through to null, as with a missing directory.
        Evidence.Require(matches.Count<=1,"Conflicting continuation direct effects require exact reconciliation");
        return matches.Count==0 ? (null) : matches[0];
    }
}
internal sealed class ActionReservation:IDisposable
{
    /// <summary>
    /// The lease stream is the lock itself; directory and operation say where and under which name
    /// the close markers are written.
    /// </summary>
    private readonly FileStream lease;private readonly string directory,operation;
    private ActionReservation(FileStream lease,string directory,string operation){this.lease=lease;this.directory=directory;this.operation=operation;}
    private static string DirectoryFor(string root,string id)=>Path.Combine(root,"actions",Core.GuidOf(id));
    /// <summary>
    /// Passes for a missing directory; otherwise every started marker needs its closed twin, e.g.
    /// a.started.json without a.closed.json blocks all new Begin calls.
    /// </summary>
    internal static void CheckClear(string root,string id)
    {
        string d=DirectoryFor(root,id);if(!Directory.Exists(d)) return;
        foreach(string started in Directory.EnumerateFiles(d,"*.started.json"))
        {
            string operation=Path.GetFileName(started)[..^".started.json".Length];
            Evidence.Require(File.Exists(Path.Combine(d,operation+".closed.json")),"Exact endpoint has unfinished action/recovery: "+operation);
        }
    }
    /// <summary>
    /// The lock is taken before CheckClear, so the check and the started write cannot interleave
    /// with another reservation on the same endpoint.
    /// </summary>
    internal static ActionReservation Begin(string root,Review review,string evidence)
    {
        string d=DirectoryFor(root,review.Plan.Endpoint);Directory.CreateDirectory(d);
        FileStream f=new(Path.Combine(d,"action.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        // On any failure the lock handle is disposed before rethrowing, so a rejected Begin leaves
        // the endpoint unlocked.
        try{CheckClear(root,review.Plan.Endpoint);Evidence.Save(Path.Combine(d,review.Plan.Id+".started.json"),new{review.Plan.Endpoint,review.Plan.Id,review.PlanHash,Evidence=evidence,Time=DateTime.UtcNow});return new(f,d,review.Plan.Id);}
        catch{f.Dispose();throw;}
    }
    /// <summary>
    /// Path helper that CheckRecovery uses to test whether the original was ever started.
    /// </summary>
    internal static string Started(string root,string endpoint,string operation)=>Path.Combine(DirectoryFor(root,endpoint),operation+".started.json");
    /// <summary>
    /// Same protocol as Begin, but keyed by an explicit operation name and hash instead of a
    /// reviewed plan.
    /// </summary>
    internal static ActionReservation BeginPackage(string root,string endpoint,string operation,string hash,string evidence)
    {
        string d=DirectoryFor(root,endpoint);Directory.CreateDirectory(d);
        FileStream f=new(Path.Combine(d,"action.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        try{CheckClear(root,endpoint);Evidence.Save(Path.Combine(d,operation+".started.json"),new{Endpoint=endpoint,Operation=operation,Hash=hash,Evidence=evidence,Mode="PackageTransition",Time=DateTime.UtcNow});return new(f,d,operation);}
        catch{f.Dispose();throw;}
    }
    /// <summary>
    /// Closes with a fixed status and the hash of the receipt file, so the receipt must exist when
    /// this runs.
    /// </summary>
    internal void ClosePackageRollback(string receipt)
        =>Evidence.Save(Path.Combine(directory,operation+".closed.json"),new{Operation=operation,Status="PACKAGE_REGISTRATION_RESTORED_ACTIVATION_UNQUALIFIED",Receipt=Evidence.FileHash(receipt),Time=DateTime.UtcNow});
    /// <summary>
    /// No CreateDirectory here: resuming needs the endpoint directory from an earlier Begin,
    /// otherwise opening the lock throws.
    /// </summary>
    internal static ActionReservation ResumePackageRecovery(string root,string endpoint,string operation,string attempt,string mode,string reviewHash)
    {
        string d=DirectoryFor(root,endpoint);
        FileStream f=new(Path.Combine(d,"action.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        try
        {
            CheckRecovery(root,endpoint,operation);
            // The restore flag is true only for mode "RestoreRegistration"; the attempt name makes
            // each recovery receipt a separate file.
            Evidence.Save(Path.Combine(d,operation+"-package-recovery-"+attempt+".consumed.json"),new{endpoint,original=operation,attempt,mode,reviewHash,restore=mode=="RestoreRegistration",forget=false,Time=DateTime.UtcNow});
            return new(f,d,operation);
        }
        catch{f.Dispose();throw;}
    }
    internal static ActionReservation ResumePriorRestoration(string root,Review original,string attempt,string continuationDirectory)
    {
        Plan p=original.Plan;
        // Only plans accepted by PriorProviderRecovery.Supports may take this path, checked before
        // any lock is taken.
        Evidence.Require(PriorProviderRecovery.Supports(p),"Prior-provider restoration profile required");
        string d=DirectoryFor(root,p.Endpoint);
        FileStream f=new(Path.Combine(d,"action.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        try
        {
            CheckRecovery(root,p.Endpoint,p.Id);
            Evidence.Save(Path.Combine(d,p.Id+"-prior-restoration-"+attempt+".consumed.json"),new{
                Endpoint=p.Endpoint,Original=p.Id,Attempt=attempt,Value=true,
                Scope="Exact precommit rollback and endpoint-local cycle only",
                OriginalReview=original.PlanHash,ContinuationDirectory=Path.GetFullPath(continuationDirectory),
                MutableCreated=p.Mutation.Resources.Any(r=>r.Action=="Create"),
                Restored="Only exact resources created by this failed operation",
                Published=false,Time=DateTime.UtcNow});
            return new(f,d,p.Id);
        }
        catch{f.Dispose();throw;}
    }
    internal static ActionReservation ResumePublication(string root,string endpoint,string operation,string attempt,string? continuationDirectory=null,string? mode=null)
    {
        string d=DirectoryFor(root,endpoint);
        FileStream f=new(Path.Combine(d,"action.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        try
        {
            CheckRecovery(root,endpoint,operation);
            // This receipt is what RecoveryContinuation.Direct later reads; publication is true
            // only for the two modes Direct accepts, and a null continuation stays null so Direct
            // skips it.
            Evidence.Save(Path.Combine(d,operation+"-publication-"+attempt+".consumed.json"),new{endpoint,original=operation,attempt,other=false,continuationDirectory=continuationDirectory is null?null:Path.GetFullPath(continuationDirectory),mode,publication=mode is "CompleteActiveRemoval" or "EnableKnownMutation",Time=DateTime.UtcNow});
            return new(f,d,operation);
        }
        catch{f.Dispose();throw;}
    }
    internal static ActionReservation BeginAuxiliary(string root,string endpoint,string operation,string hash,string evidence)
    {
        string d=DirectoryFor(root,endpoint);Directory.CreateDirectory(d);
        FileStream f=new(Path.Combine(d,"action.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        // Unlike Begin, an operation name with any started marker, even a closed one, is refused,
        // so each auxiliary operation runs once.
        try{CheckClear(root,endpoint);Evidence.Require(!File.Exists(Path.Combine(d,operation+".started.json")),"Auxiliary operation is consumed; no replay");Evidence.Save(Path.Combine(d,operation+".started.json"),new{Endpoint=endpoint,Operation=operation,Hash=hash,Evidence=evidence,Mode="CompleteForeignEndpointEviction",Time=DateTime.UtcNow});return new(f,d,operation);}
        catch{f.Dispose();throw;}
    }
    internal void CloseAuxiliary(string status,string receipt)
    { Evidence.Require(status is "PRIVATE_EVICTION_COMMITTED" or "PRIVATE_ONLY_ROLLBACK_COMPLETE" or "NOT_MUTATED_REPREPARE","Unresolved auxiliary Recovery cannot be closed"); Evidence.Save(Path.Combine(directory,operation+".closed.json"),new{Operation=operation,Status=status,Receipt=Evidence.FileHash(receipt),Time=DateTime.UtcNow}); }
    internal static void CheckRecovery(string root,string endpoint,string original)
    {
        string d=DirectoryFor(root,endpoint);
        // The original must be started and not yet closed.
        Evidence.Require(File.Exists(Started(root,endpoint,original)) && !File.Exists(Path.Combine(d,original+".closed.json")),"Original Recovery reservation is absent or already closed");
        // Lists open operations; with a and b started and only b closed this yields ["a"], which
        // passes only when original is "a".
        string[] o=Directory.EnumerateFiles(d,"*.started.json").Where(p=>!File.Exists(p.Replace(".started.json",".closed.json"))).Select(p=>Path.GetFileName(p)[..^".started.json".Length]).ToArray();
        Evidence.Require(o.Length==1 && o[0]==original,"Other unresolved operation prevents this continuation");
    }
    /// <summary>
    /// Writes the successor's started marker while the original stays open, so the endpoint then
    /// has two open operations until both are closed.
    /// </summary>
    internal static ActionReservation BeginRecovery(string root,Review review,string evidence,string original)
    {
        string d=DirectoryFor(root,review.Plan.Endpoint);
        FileStream f=new(Path.Combine(d,"action.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        try{CheckRecovery(root,review.Plan.Endpoint,original);Evidence.Save(Path.Combine(d,review.Plan.Id+".started.json"),new{review.Plan.Endpoint,review.Plan.Id,review.PlanHash,Evidence=evidence,Recovered=original,Time=DateTime.UtcNow});return new(f,d,review.Plan.Id);}
        catch{f.Dispose();throw;}
    }
    internal void CloseRecovered(string original,A7Receipt a7)
    {
        // The successor's own closed marker must already exist, so Complete must run before this
        // closes the original.
        Evidence.Require(a7.Usable && a7.Operation==operation && a7.NextKind==OperationKind.Integrate && File.Exists(Path.Combine(directory,operation+".closed.json")),"Recovery successor must be durably usable first");
        Evidence.Save(Path.Combine(directory,original+".closed.json"),new{Operation=original,Status="RESTORED_BY_REVIEWED_RECOVERY",Recovery=operation,a7.EffectHash,a7.PublicationRevision,Time=DateTime.UtcNow});
    }
    internal void Complete(A7Receipt a7,string? evidenceDirectory=null)
    {
        Evidence.Require(a7.Usable && a7.Operation==operation,"Cannot close reservation without exact usable A7");
        FilePin? evidence=null;
        // When an evidence directory is given, its a7.json must digest equal to the passed
        // receipt, and it is pinned by path and file hash.
        if(evidenceDirectory is not null){string p=Path.Combine(evidenceDirectory,"a7.json");Evidence.Require(Evidence.Digest(Evidence.Read<A7Receipt>(p))==Evidence.Digest(a7),"Durable closure A7 differs");evidence=new(Path.GetFullPath(p),Evidence.FileHash(p));}
        Evidence.Save(Path.Combine(directory,operation+".closed.json"),new{a7.Operation,a7.EffectHash,a7.PublicationRevision,Evidence=evidence,Time=DateTime.UtcNow});
    }
    // Only preparation failures before side-effect evidence may reserve this outcome.
    internal void CloseUnmutated(ExecutionResult result)
    {
        // Refuses when there is an effect, a recovery, or any MutationRequested or
        // DisableRequested phase.
        Evidence.Require(result.Activation.Operation==operation && result.Effect is null && result.Activation.Recovery is null && !result.Activation.Phases.Any(p=>p.Phase is "MutationRequested" or "DisableRequested"),"Cannot abandon a potentially mutating operation");
        Evidence.Save(Path.Combine(directory,operation+".closed.json"),new{Operation=operation,Status="NOT_MUTATED_REPREPARE",Activation=result.Activation.Status,Time=DateTime.UtcNow});
    }
    internal void CloseRolledBack(ExecutionResult result)
    {
        // Accepts only a ROLLED_BACK_UNCOMMITTED activation that recorded a ForeignBeforeRestored
        // phase and produced no effect.
        Evidence.Require(result.Activation.Operation==operation && result.Effect is null && result.Activation.Recovery is null && result.Activation.Status=="ROLLED_BACK_UNCOMMITTED" && result.Activation.Phases.Any(p=>p.Phase=="ForeignBeforeRestored"),"Cannot close an unproven precommit rollback");
        Evidence.Save(Path.Combine(directory,operation+".closed.json"),new{Operation=operation,Status="ROLLED_BACK_UNCOMMITTED",ActivationHash=Evidence.Digest(result.Activation),Time=DateTime.UtcNow});
    }
    internal static ActionReservation ResumeForget(string root,string endpoint,string operation,string attempt,string continuationDirectory)
    {
        string d=DirectoryFor(root,endpoint);
        FileStream f=new(Path.Combine(d,"action.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        try
        {
            CheckRecovery(root,endpoint,operation);string path=Path.Combine(d,operation+"-forget-completion-"+attempt+".consumed.json");
            // Each forget attempt name can be consumed once; replaying the same attempt is refused
            // after the lock is taken.
            Evidence.Require(!File.Exists(path),"Forget completion attempt is consumed; no replay");
            Evidence.Save(path,new{Endpoint=endpoint,Original=operation,Attempt=attempt,Forget=true,Scope="Remaining reviewed Forget edits only, each at its exact reviewed before-state",ContinuationDirectory=Path.GetFullPath(continuationDirectory),Time=DateTime.UtcNow});
            return new(f,d,operation);
        }
        catch{f.Dispose();throw;}
    }
    internal void CloseForgotten(ActionEffectReceipt effect,long revision)
    { Evidence.Require(effect.Operation==operation && effect.Kind==OperationKind.Forget && effect.Successor is null,"Forget closure requires its exact effect");Evidence.Save(Path.Combine(directory,operation+".closed.json"),new{Operation=operation,EffectHash=Evidence.Digest(effect),Revision=revision,Status="FORGOTTEN_ABSENT_ENDPOINT",Time=DateTime.UtcNow});}
    /// <summary>
    /// Releases only the lock; the started, consumed and closed markers stay on disk.
    /// </summary>
    public void Dispose()=>lease.Dispose();
}
record DirectoryObservation(string Path,bool Existed,string Identity,string Outcome);
