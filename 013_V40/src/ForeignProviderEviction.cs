/*
 * Completes an endpoint-scoped eviction of a foreign provider's private state after a committed
 * Replace has already made the endpoint's owner a permanent displacement.
 * WindowsEvictionCompletion.Prepare observes the target and observer endpoints read-only and ties
 * the current owner to the historical review and result. It then saves a sealed review with file
 * pins. Worker later reloads that review under an Administrator token, reserves the endpoint and
 * calls ForeignEvictionCompletion.Execute. Execute re-verifies every seal and pin, writes numbered
 * write-ahead phase files, applies only the provider-private store edits, and rolls those edits
 * back if a failure occurs after preparation.
 */
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json.Nodes;
namespace V40;
/// <summary>
/// Shared checks and the execution core; every check goes through Evidence.Require with a message,
/// comparing live data against hashes recorded in the plan.
/// </summary>
internal static class ForeignEvictionCompletion {
  /// <summary>
  /// The seal combines the Planner scope hash with the contract properties and the FX and Config
  /// snapshots, so a change to any of them between preparation and execution yields a different
  /// hash and fails Verify or the per-endpoint validation.
  /// </summary>
  internal static string AuthorityHash(CurrentState s)=>Evidence.Digest(new {Hash=Planner.ScopeHash(s),s.Contract.Properties,s.Contract.Snapshot.Fx,s.Contract.Snapshot.Config});
  /// <summary>
  /// The original result must be a COMPLETED_DIAGNOSTIC_NOT_ACQUIRED activation whose Replace
  /// effect names the original plan id and plan hash and carries that activation's digest. Only
  /// then is the current owner compared with the effect.
  /// </summary>
  internal static void RequireOwner(CurrentState current,ExecutionResult original,Review originalReview){
    var e=original.Effect;EndpointOwner owner=current.Owner;
    Evidence.Require(
      e is not null && original.Activation.Status=="COMPLETED_DIAGNOSTIC_NOT_ACQUIRED" &&
      e.Kind==OperationKind.Replace && e.Operation==originalReview.Plan.Id && e.PlanHash==originalReview.PlanHash &&
      e.ActivationHash==Evidence.Digest(original.Activation),"Historical committed Replace effect binding differs");
    // The owner must be the effect's successor: same endpoint, run and generation, marked for use,
    // carrying the effect's digest, and the contract device state must read 1.
    Evidence.Require(owner is not null && owner.PermanentDisplacement && owner.Endpoint==e.Endpoint &&
      owner.Run==e.Successor?.Run && owner.Generation==e.Successor.Generation && owner.EffectHash==Evidence.Digest(e) && owner.Use &&
      current.Contract.Device["state"]?.GetValue<int>()==1,"Current committed Replace owner/run/generation differs");
    Evidence.Require(ContractSemantics.SameActive(owner.Contract,current.Contract),"Current NorreVio contract is no longer applicable");
    // The slot comes from the owner contract's placement, and the FX value there must still equal
    // the candidate class, compared case-insensitively.
    var slot=Structural.PlacementSlot(owner.Contract.Contract.Placement);
    Evidence.Require(RegistryState.Text(current.Contract.Snapshot.Fx,slot)?.Equals(CandidateProfile.ClassOf(current.Contract.Snapshot),StringComparison.OrdinalIgnoreCase)==true,
      "Current NorreVio attachment absent");
    // For each foreign attachment in the historical review, no FX key with the fixed key prefix
    // may hold that attachment's CLSID again. A missing foreign review gives an empty loop.
    foreach(var attachment in originalReview.Plan.ForeignReview?.Attachments??[])
      Evidence.Require(!current.Contract.Snapshot.Fx.Values.Keys.Any(k=>k.StartsWith("{d04e05a6-594b-4fb6-a80d-01af5eed7d1d},",StringComparison.OrdinalIgnoreCase)&&
        RegistryState.Text(current.Contract.Snapshot.Fx,k)?.Equals(attachment.Clsid,StringComparison.OrdinalIgnoreCase)==true),
        "Foreign Windows attachment returned; completion cannot reclaim it");
  }
  /// <summary>
  /// Prepare calls this before saving, and Worker and Execute call it again, so a review whose
  /// plan, historical files, owner or observations changed is refused before any write. Passing
  /// pins as false skips only the file-hash step.
  /// </summary>
  internal static void Verify(EvictionCompletionReview review,bool pins=true){
    var p=review.Plan;_=Core.GuidOf(p.Endpoint);
    // The length of 32 matches the Guid "N" string that Prepare creates for Operation.
    Evidence.Require(Evidence.Digest(p)==review.PlanHash && p.Operation.Length==32 && review.ReviewText.Length>50,"Private completion review seal differs");
    ForeignPrivateProviders.Verify(p.PrivateState);
    // Exactly one observation may be the target, which the Single call below relies on.
    Evidence.Require(p.PrivateState.Endpoint==p.Endpoint && p.Endpoints.Count(e=>e.Current.Contract.Snapshot.Endpoint==p.Endpoint)==1,"Completion exact endpoint differs");
    var b=Evidence.Read<Review>(p.OriginalReview.Path);var r=Evidence.Read<ExecutionResult>(p.OriginalResult.Path);
    // The historical plan must match its own seal and be the committed Replace this plan names.
    // Its foreign review must resolve to the same provider adapter as the prepared private state.
    Evidence.Require(Evidence.Digest(b.Plan)==b.PlanHash&&b.Plan.Id==p.CommittedReplace && ForeignPrivateProviders.Match(b.Plan.ForeignReview??throw new IOException("Historical foreign review absent"))?.Id==p.PrivateState.Adapter,
      "Historical provider/Replace authority differs");
    var e=p.Endpoints.Single(e=>e.Current.Contract.Snapshot.Endpoint==p.Endpoint);RequireOwner(e.Current,r,b);
    Evidence.Require(Evidence.Digest(e.Current.Owner)==p.OwnerHash && e.Current.Owner.Run==p.Run && e.Current.Owner.Generation==p.Generation,
      "Prepared owner binding differs");
    // Every observation, including observer endpoints, must still match the AuthorityHash recorded
    // for it.
    foreach(var o in p.Endpoints)Evidence.Require(o.AuthorityHash==AuthorityHash(o.Current),"Prepared observation seal differs");
    // The historical review and result files are pinned alongside the plan's own pins.
    if(pins)foreach(var pin in p.Pins.Concat([p.OriginalReview,p.OriginalResult]))Evidence.Require(Evidence.FileHash(pin.Path)==pin.Sha256,"Completion pin changed: "+pin.Path);
  }
  /// <summary>
  /// Status precedence is recovery first, then committed, then rolled back, otherwise
  /// NOT_MUTATED_REPREPARE. committed is set only after RequireAfter and the
  /// PrivateDirectEffectKnown marker.
  /// </summary>
  internal static PrivateEvictionResult Execute(EvictionCompletionReview review,IForeignPrivateStore store,Action validateCurrent,string output,bool verifyPins=true){
    Verify(review,verifyPins);var p=review.Plan;var timings=new Timings();var seq=0;
    // Each phase becomes a numbered file with a counter starting at 1; for example, the first call
    // writes 0001-CompletionWriteAhead.json. Apply and Rollback receive M to log their own phases
    // in the same sequence.
    void M(string phase,object data){Evidence.Save(Path.Combine(output,(++seq).ToString("D4")+"-"+phase+".json"),new{p.Operation,p.Endpoint,PlanHash=review.PlanHash,Phase=phase,Utc=DateTime.UtcNow,Data=data});timings.Mark(phase);}
    void Begin()=>Evidence.Save(Path.Combine(output,"started.json"),review);
    bool prepared=false,committed=false,rolledBack=false;string? failure=null,recovery=null;Begin();
    M("CompletionWriteAhead",new{Plan=p,Contract="Provider-private edits only; committed NorreVio Replace is immutable"});
    try{
      // validateCurrent runs before any write and again after Apply, so a change to the live
      // endpoints during the edit also fails the completion.
      validateCurrent();
      ForeignPrivateEviction.RequireBefore(p.PrivateState,store);
      M("ImmediateCAS",p.OwnerHash);
      // Set only after the before-state check and CAS marker, so an earlier failure skips rollback
      // and reports NOT_MUTATED_REPREPARE.
      prepared=true;
      ForeignPrivateEviction.Apply(p.PrivateState,store,M);
      validateCurrent();ForeignPrivateEviction.RequireAfter(p.PrivateState,store);
      M("PrivateDirectEffectKnown",new{Private=store.Read(p.PrivateState.RootPath),owner=p.OwnerHash});committed=true;
    }catch(SimulatedCrash){throw;}catch(Exception ex){failure=ex.ToString();M("Failure",failure);
      // SimulatedCrash is rethrown with no failure, rollback or result file. Rollback runs only
      // once prepared is set. If rollback itself throws, the PrivateRecoveryRequired record keeps
      // the before and partial states, and recovery takes status precedence.
      if(prepared)try{ForeignPrivateEviction.Rollback(p.PrivateState,store,M);rolledBack=true;}catch(Exception rx){recovery=rx.ToString();M("PrivateRecoveryRequired",new{recovery,rollback=p.PrivateState.Before,partial=p.PrivateState.After,CommittedReplace=p.CommittedReplace,UnknownPromoted=false});}
    }
    Tree? finalState=null;
    // A failed final read sets recovery only if none is set yet, so even a committed run then
    // reports PRIVATE_RECOVERY_REQUIRED.
    try{finalState=store.Read(p.PrivateState.RootPath);}catch(Exception fx){recovery??=fx.ToString();M("FinalReadUnavailable",recovery);}
    // Example: committed with no recovery gives PRIVATE_EVICTION_COMMITTED; a validateCurrent
    // failure before ImmediateCAS gives NOT_MUTATED_REPREPARE.
    var result=new PrivateEvictionResult(p.Operation,p.Endpoint,recovery is not null?"PRIVATE_RECOVERY_REQUIRED":committed?"PRIVATE_EVICTION_COMMITTED":rolledBack?"PRIVATE_ONLY_ROLLBACK_COMPLETE":"NOT_MUTATED_REPREPARE",committed,rolledBack,recovery,failure,finalState,[.. timings.Values]);Evidence.Save(Path.Combine(output,"result.json"),result);return result;
  }
}
internal static class WindowsEvictionCompletion{
  /// <summary>
  /// Evidence goes under output/native/&lt;guid&gt; and output/local-observer/&lt;guid&gt;. Prepare
  /// and Worker's validation both use this method, so their authority hashes are computed the same
  /// way.
  /// </summary>
  internal static EvictionEndpointObservation Read(string inputsPath,string output){
    var inputs=Evidence.Read<WindowsInputs>(inputsPath);
    var owners=new OwnerStore(Path.Combine(inputs.StateDirectory,"owners"));
    var root=Path.Combine(output,"native",Core.GuidOf(inputs.QualifiedEndpoint));
    using var c=new WindowsPlatform(inputs with{EvidenceDirectory=root},owners,new(Path.Combine(output,"local-observer",Core.GuidOf(inputs.QualifiedEndpoint))),false,false,true);
    c.RequireSourceReady();var state=c.Read(inputs.QualifiedEndpoint);
    var app=new Applicability(Path.Combine(inputs.StateDirectory,"applicability"));
    return new(Path.GetFullPath(inputsPath),state,app.Current(inputs.QualifiedEndpoint),ForeignEvictionCompletion.AuthorityHash(state));
  }
  internal static void Prepare(string requestPath){
    var request=Evidence.Read<EvictionCompletionRequest>(requestPath);Directory.CreateDirectory(request.Output);
    var inputs=Evidence.Read<WindowsInputs>(request.TargetInputs);_=Core.GuidOf(inputs.QualifiedEndpoint);
    var owners=new OwnerStore(Path.Combine(inputs.StateDirectory,"owners"));var original=owners.RequireCommitted(inputs.StateDirectory,inputs.QualifiedEndpoint);
    // The target inputs come first and duplicate paths are dropped, giving one observation per
    // distinct inputs file.
    var observed=new[]{request.TargetInputs}.Concat(request.ObserverInputs).Distinct().Select(p=>Read(p,request.Output)).ToArray();
    var target=observed.Single(o=>o.Current.Contract.Snapshot.Endpoint==inputs.QualifiedEndpoint);
    // Comparing the serialized forms catches any owner change between the committed-owner read and
    // the live observation.
    Evidence.Require(Evidence.Serialize(original)==Evidence.Serialize(target.Current.Owner),"Committed owner changed during read-only observation");
    var originalReview=Evidence.Read<Review>(request.OriginalReview);var originalResult=Evidence.Read<ExecutionResult>(request.OriginalResult);
    ForeignEvictionCompletion.RequireOwner(target.Current,originalResult,originalReview);
    Evidence.Save(Path.Combine(request.Output,"endpoint-observations.json"),observed);
    // Without the historical foreign review or a matching provider no cleanup is prepared, since
    // the edits are derived only from those.
    var store=new WindowsForeignPrivateStore();var state=originalReview.Plan.ForeignReview??throw new IOException("No original foreign before authority");
    var provider=ForeignPrivateProviders.Match(state)??throw new IOException("Provider-private state unqualified; cannot invent completion cleanup");
    // The live provider state is saved as evidence and passed to the provider, which derives the
    // private edits from it.
    var confirmedBefore=store.Read(provider.RootPath);Evidence.Save(Path.Combine(request.Output,"private-before.json"),confirmedBefore);
    var privateState=provider.Describe(state.Endpoint,confirmedBefore);
    // Every inputs file and the request itself are pinned by full path and hash, and Verify
    // rehashes them before execution.
    var pins=new[]{request.TargetInputs}.Concat(request.ObserverInputs).Append(requestPath)
      .Select(p=>new FilePin(Path.GetFullPath(p),Evidence.FileHash(p))).ToArray();
    // CommittedReplace is the original effect's operation, and the run, generation and digest bind
    // the plan to the owner read above.
    var plan=new EvictionCompletionPlan(Guid.NewGuid().ToString("N"),inputs.QualifiedEndpoint,
      originalResult.Effect!.Operation,original.Run,original.Generation,Evidence.Digest(original),
      new(Path.GetFullPath(request.OriginalReview),Evidence.FileHash(request.OriginalReview)),
      new(Path.GetFullPath(request.OriginalResult),Evidence.FileHash(request.OriginalResult)),
      privateState,observed,[..EngineOperations.BinaryPins(),..pins,inputs.NativeDll,inputs.NativeProbe],DateTime.UtcNow);
    var text="NorreVio already owns CABLE. Complete endpoint-scoped provider eviction: remove only "+privateState.ChildName+" from "+privateState.RootPath+"/"+privateState.MemberName+" and delete only "+privateState.RootPath+"/"+privateState.ChildName+". Other devices, private/global settings, application files and registration remain untouched. FX/Config/IPC/owner/run/generation/applicability remain unchanged. This never replays Replace or restores foreign Windows attachment. Private-only rollback on failure; ambiguous rollback requires exact Recovery. Explicit operator approval and UAC required.";
    // The new review is verified immediately with pins, and the before state is rechecked, so a
    // review is saved only while it can still execute.
    var review=new EvictionCompletionReview(plan,Evidence.Digest(plan),text,"READ_ONLY_LIVE_PREPARATION");ForeignEvictionCompletion.Verify(review);
    ForeignPrivateEviction.RequireBefore(privateState,store);
    Evidence.Save(Path.Combine(request.Output,"review.json"),review);Evidence.Save(Path.Combine(request.Output,"gate.json"),new{Status="PREPARED_NOT_EXECUTED",plan.Operation,plan.Endpoint,ReviewHash=Evidence.Digest(review),review.PlanHash,Private=privateState,Owner=original,Observations=observed,AcquisitionApi=0,DriverInstall=0,ReplaceReplay=0,AttachmentRestore=0,Committed=false});
  }
  /// <summary>
  /// The digest of the whole review must equal the hash argument and its class must be
  /// READ_ONLY_LIVE_PREPARATION; the process must also hold the Administrator role.
  /// </summary>
  internal static void Worker(string reviewPath,string hash){
    var review=Evidence.Read<EvictionCompletionReview>(reviewPath);Evidence.Require(Evidence.Digest(review)==hash&&review.EvidenceClass=="READ_ONLY_LIVE_PREPARATION","Completion outer review differs");using var id=WindowsIdentity.GetCurrent();Evidence.Require(new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator),"Completion needs reviewed UAC token");
    ForeignEvictionCompletion.Verify(review);var plan=review.Plan;var inputs=Evidence.Read<WindowsInputs>(plan.Endpoints.Single(e=>e.Current.Contract.Snapshot.Endpoint==plan.Endpoint).Inputs);
    var output=Path.Combine(Path.GetDirectoryName(reviewPath)!,"operation-"+plan.Operation);var owners=new OwnerStore(Path.Combine(inputs.StateDirectory,"owners"));
    // The committed owner is checked before the reservation, and again inside validateCurrent
    // through owners.Latest.
    Evidence.Require(Evidence.Digest(owners.RequireCommitted(inputs.StateDirectory,plan.Endpoint))==plan.OwnerHash,"Committed owner changed before private completion");
    // The reservation is disposed when the method ends, but it is closed with the status and
    // result path only when no recovery is required.
    using var reservation=ActionReservation.BeginAuxiliary(inputs.StateDirectory,plan.Endpoint,plan.Operation,Evidence.Digest(review),output);
    using var passive=new PassiveObservation(Path.Combine(output,"passive-observation.json"));
    // The callback re-reads each endpoint from its own inputs and requires unchanged authority
    // hash and applicability.
    var completion=ForeignEvictionCompletion.Execute(review,new WindowsForeignPrivateStore(true),()=>{
      foreach(var o in plan.Endpoints){var current=Read(o.Inputs,output);Evidence.Require(current.AuthorityHash==o.AuthorityHash && current.Applicability==o.Applicability,"Current target/observer authority or applicability changed; no authority transfer");}
      Evidence.Require(Evidence.Digest(owners.Latest(plan.Endpoint)?.Owner)==plan.OwnerHash,"Committed owner changed during completion");
    },output);
    if(completion.Recovery is null)reservation.CloseAuxiliary(completion.Status,Path.Combine(output,"result.json"));
    // A rolled-back or unmutated completion still throws here, after its result.json has been
    // saved.
    Evidence.Require(completion.Committed,"Private completion failed/rolled back; inspect retained result before continuation");
  }
}
