/*
 * Detects an older-generation audio processing provider attached to an endpoint through a fixed
 * CLSID, gathers committed on-disk proof of its earlier ownership, and turns that proof into a
 * Remove plan that restores the endpoint's recorded state. Observe and Read produce a
 * PriorProviderAuthority that pins the publication and closure files. Native and Restoration
 * derive the target state and its edits from that authority, and PrepareRemove assembles them into
 * a plan. Verify rebuilds both operands from the plan's Before state, so any drift fails.
 * PriorProviderRecovery handles a failed prior-provider operation before commit: it reconciles
 * journaled resource evidence, then disables, rolls back, re-enables and validates the endpoint,
 * recording each phase.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
namespace V40;
internal static class PriorGeneration {
 /// <summary>
 /// Builds the per-endpoint configuration key by mapping the id through Core.GuidOf, the same
 /// mapping that names the owners and actions directories used below.
 /// </summary>
 internal static string Config(string id)=>@"SOFTWARE\NorreVioV37\"+Core.GuidOf(id);
 internal static string Com=>@"SOFTWARE\Classes\CLSID\{E13147F3-CAC7-4EF1-8D37-5A231D90B737}";
 internal static string Apo=>@"SOFTWARE\Classes\AudioEngine\AudioProcessingObjects\{E13147F3-CAC7-4EF1-8D37-5A231D90B737}";
 /// <summary>
 /// Only FX value names accepted by ForeignDisplacement.Attachment are checked, and any one of them
 /// holding the fixed CLSID text, in any letter case, is enough.
 /// </summary>
 internal static bool Attached(ContractState state)=>state.Snapshot.Fx.Values.Keys.Where(ForeignDisplacement.Attachment).Any(k=>string.Equals(RegistryState.Text(state.Snapshot.Fx,k),"{E13147F3-CAC7-4EF1-8D37-5A231D90B737}",StringComparison.OrdinalIgnoreCase));
 internal static ContractState LegacyObservation(ContractState current){
  // Replaces COM, APO, config tree and DLL hash with the separately observed prior-provider values
  // and clears PriorProvider, so the result reads as a plain external observation. It throws
  // rather than inferring anything when that observation is absent.
  var prior=current.Snapshot.PriorProvider??throw new IOException("Current previous-generation registration/configuration observation missing");
  return current with{Snapshot=current.Snapshot with{Com=prior.Com,Apo=prior.Apo,Config=prior.Config,DllHash=prior.DllHash,PriorProvider=null}};
 }
 internal static PriorProviderAuthority Read(string state,ContractState current){
  FilePin Pin(string p)=>new(p,Evidence.FileHash(p));
  var endpoint=current.Snapshot.Endpoint;
  Evidence.Require(Attached(current),"Exact previous-generation attachment required");
  // Ordinal ordering makes the lexically last JSON file the authority; when the directory holds
  // none, the read fails instead of falling back.
  var pub=Directory.EnumerateFiles(Path.Combine(state,"owners",Core.GuidOf(endpoint)),"*.json").Order(StringComparer.Ordinal).LastOrDefault()??throw new IOException("Previous-generation committed restoration authority absent");
  // A publication with a null Owner means ownership was relinquished, so no destructive Remove is
  // built from it.
  var publication=Evidence.Read<Publication>(pub);var owner=publication.Owner??throw new IOException("Previous-generation ownership was relinquished; no destructive Remove authority");
  // Publication and owner must name this endpoint and share one effect hash of 64 characters, and
  // the revision must be positive.
  Evidence.Require(publication.Endpoint==endpoint&&owner.Endpoint==endpoint&&publication.Revision>0&&publication.EffectHash.Length==64&&owner.EffectHash==publication.EffectHash,"Previous-generation publication identity differs");
  var actions=Path.Combine(state,"actions",Core.GuidOf(endpoint));ActionReservation.CheckClear(state,endpoint);
  // The closure file is named after the publication's Operation inside this endpoint's actions
  // directory, and the reservation check runs before it is read.
  var closure=Path.Combine(actions,publication.Operation+".closed.json");var node=JsonNode.Parse(File.ReadAllText(closure))!;
  // A missing field yields null and fails its comparison, so the closure must carry all three
  // values and they must match the publication exactly.
  Evidence.Require(node["Operation"]?.GetValue<string>()==publication.Operation&&node["EffectHash"]?.GetValue<string>()==publication.EffectHash&&node["PublicationRevision"]?.GetValue<long>()==publication.Revision,"Previous-generation committed closure differs");
  var slot=Structural.PlacementSlot(owner.Contract.Contract.Placement);
  // The slot the owner's placement used must hold the CLSID both in the owner's applied snapshot
  // and in the current one, which ties this publication to the attachment seen now.
  Evidence.Require(RegistryState.Text(owner.Contract.Applied.Snapshot.Fx,slot)?.Equals("{E13147F3-CAC7-4EF1-8D37-5A231D90B737}",StringComparison.OrdinalIgnoreCase)==true&&RegistryState.Text(current.Snapshot.Fx,slot)?.Equals("{E13147F3-CAC7-4EF1-8D37-5A231D90B737}",StringComparison.OrdinalIgnoreCase)==true,"Prior publication is not this current bridge-5 attachment");
  var external=LegacyObservation(current);
  // Restoration is refused when the provider DLL hash observed now differs from the hash recorded
  // when the owner applied its contract.
  Evidence.Require(owner.Contract.Applied.Snapshot.DllHash.Equals(external.Snapshot.DllHash,StringComparison.OrdinalIgnoreCase),"Prior provider binary changed; restoration must be reviewed against current authority");
  var current2=ContractResolver.ExternalNow(owner.Contract,external);
  // Retained evidence is the owner's shared dependencies plus the creation receipt of each
  // resource that has one. Resources without a receipt add nothing.
  var retained=owner.Shared.Dependencies.Concat(owner.Resources.Where(r=>r.CreationReceipt!=null).Select(r=>r.CreationReceipt!)).ToArray();
  // Pin hashes each file as it is now, so a later rewrite of the publication or closure can be
  // detected.
  return new PriorProviderAuthority(state,Pin(pub),Pin(closure),owner,current2,retained);
 }
 internal static PriorProviderAuthority? Observe(string[] stores,ContractState current){
  if(!Attached(current))return null;
  string[] owners=stores.Where(s=>Directory.Exists(Path.Combine(s,"owners",Core.GuidOf(current.Snapshot.Endpoint)))).ToArray();
  // Owner records must sit in exactly one store; zero or several stores give null rather than a
  // chosen one.
  if(owners.Length!=1)return null;
  // Only these four exception types turn a failed read into "no authority"; every other exception
  // propagates to the caller.
  try{return Read(owners[0],current);}catch(Exception ex)when(ex is IOException or InvalidOperationException or JsonException or UnauthorizedAccessException){return null;}
 }
 internal static ContractState Native(CurrentState current){
  // Endpoint values come from the historical restored state, while device, technical data and
  // registration observations are taken from the current contract. Only endpoint-level state is
  // rolled back.
  var prior=(current.PriorProvider??throw new IOException("Exact previous-generation restoration authority unavailable; no inferred Remove/Replace")).Restored;var c=current.Contract.Snapshot;
  return prior with{Device=current.Contract.Device,Technical=current.Contract.Technical,Snapshot=prior.Snapshot with{Com=c.Com,Apo=c.Apo,Config=c.Config,DllHash=c.DllHash,Boot=c.Boot,PriorProvider=c.PriorProvider}};
 }
 /// <summary>
 /// Projects the authority's proof fields into an anonymous object, or null when there is no
 /// authority.
 /// </summary>
 internal static object? ConsumedProof(PriorProviderAuthority? p)=>p==null?null:new{p.StateDirectory,p.Publication,p.Closure,p.HistoricalOwner,p.RetainedEvidence};
 static Mutation Restoration(CurrentState current){
  // Requires no current owner and a live attachment, so this path never stands in for a Remove
  // under current ownership.
  var prior=current.PriorProvider??throw new IOException("Previous-generation restoration authority absent");Evidence.Require(current.Owner==null&&Attached(current.Contract),"Previous-generation Remove cannot substitute current ownership");var target=Native(current);var endpoint=current.Contract.Snapshot.Endpoint;var before=current.Contract;var changes=new List<ValueEdit>();
  // Diffs only the FX paths the historical placement touched, minus CandidateProfile.Properties. A
  // missing value compares as the default, and an edit is added only where before and target
  // differ.
  foreach(var path in Structural.TouchedFor(prior.HistoricalOwner.Contract.Contract.Placement).Where(n=>!CandidateProfile.Properties.Contains(n))){var b=before.Snapshot.Fx.Values.GetValueOrDefault(path);var a=target.Snapshot.Fx.Values.GetValueOrDefault(path);if(b!=a)changes.Add(new ValueEdit(Structural.Fx(endpoint),path,b,a));}
  // These two fixed property-store entries are diffed against the Native target in the same way.
  foreach(var name in new[]{"{c876062a-a276-4ed6-b15b-3962e69007f8},2","{c876062a-a276-4ed6-b15b-3962e69007f8},3"}){var b=before.Properties.Values.GetValueOrDefault(name);var a=target.Properties.Values.GetValueOrDefault(name);if(b!=a)changes.Add(new ValueEdit(EffectPolicyIntent.PropertiesPath(endpoint),name,b,a));}
  // The config tree moves from the currently observed prior config to the one the historical owner
  // recorded externally. There are no resource edits, and the last argument is the Quiescent flag
  // that Verify requires.
  return new(changes.ToArray(),new[]{new TreeEdit(Config(endpoint),before.Snapshot.PriorProvider!.Config,prior.HistoricalOwner.Contract.External.Snapshot.Config)},Array.Empty<ResourceEdit>(),true);
 }
 internal static Plan PrepareRemove(CurrentState current,string build,FilePin[] pins,IEnumerable<RecipeEnvelope> recipes,bool discoveryOnly=false){
  // Planner must resolve a successor contract for the restored state; an unsupported decision
  // aborts with its reason.
  var prior=current.PriorProvider??throw new IOException("Previous-generation restoration authority absent");var current2=Native(current);var decision=Planner.Resolve(current2,recipes,discoveryOnly);var contract=decision.Contract??throw new IOException("Restored current endpoint has no usable successor contract: "+decision.Unsupported);var mutation=Restoration(current);
  // Before is the current state and External is the Native target. The publication and closure
  // pins are merged into the given pins without duplicates, and the authority travels as
  // PriorRemoval for Verify.
  return new(Guid.NewGuid().ToString("N"),OperationKind.Remove,contract.Endpoint,Guid.NewGuid().ToString("N"),Guid.NewGuid().ToString("N"),true,current,current2,contract,decision,mutation,Planner.Strategy(contract.Endpoint,build,true),pins.Concat(new[]{prior.Publication,prior.Closure}).Distinct().ToArray(),Planner.Facts,"Fresh reviewed prior-provider endpoint removal. Restore exact native/current endpoint; preserve previous-generation shared COM/DLL, files, history and peers. Prior-provider resources remain under prior responsibility; no resource ownership transfer or cleanup claim.",DateTime.UtcNow,false,null,null,null,null,"V40.3-N4-enrollment2-semantic3-reference1",prior,null);
 }
 /// <summary>
 /// Skipped for ordinary plans. Otherwise it checks the removal profile, then recomputes
 /// Restoration and Native from p.Before and compares their serialized forms with the stored
 /// Mutation and External. Any change in the recorded authority or state between planning and
 /// execution therefore fails.
 /// </summary>
 internal static void Verify(Plan p){if(p.PriorRemoval==null)return;Evidence.Require(p.Kind==OperationKind.Remove&&p.Before.Owner==null&&Evidence.Serialize(p.Before.PriorProvider)==Evidence.Serialize(p.PriorRemoval)&&Attached(p.Before.Contract)&&p.Mutation.Quiescent&&p.Mutation.Resources.Length==0,"Invalid prior-provider removal profile");Evidence.Require(Evidence.Serialize(Restoration(p.Before))==Evidence.Serialize(p.Mutation)&&Evidence.Serialize(Native(p.Before))==Evidence.Serialize(p.External),"Prior-provider restoration operands differ from fresh reviewed authority");}
 /// <summary>
 /// Reads the prior-provider config tree, or Evidence.Empty when none was observed, for that
 /// provider's key; every other path reads the snapshot's own Config.
 /// </summary>
 internal static Tree TreeAt(Snapshot s,string path)=>path==Config(s.Endpoint)?s.PriorProvider?.Config??Evidence.Empty:s.Config;
}

static class PriorProviderRecovery {
 /// <summary>
 /// Accepts explicit prior removals, and also unowned Replace plans over an attached provider whose
 /// prior observation was captured.
 /// </summary>
 internal static bool Supports(Plan plan)=>plan.PriorRemoval!=null||(plan.Kind==OperationKind.Replace&&plan.Before.Owner==null&&PriorGeneration.Attached(plan.Before.Contract)&&plan.Before.Contract.Snapshot.PriorProvider!=null);
 internal static FilePin[] ContinuationPins(string state,Review original){
  FilePin Pin(string p)=>new(p,Evidence.FileHash(p));var pins=new List<FilePin>();
  // Each consumed prior-restoration marker for this plan may point to a continuation directory.
  foreach(var begin in Directory.EnumerateFiles(Path.Combine(state,"actions",Core.GuidOf(original.Plan.Endpoint)),original.Plan.Id+"-prior-restoration-*.consumed.json")){
   // Each marker must name this plan's id, endpoint and plan hash before its continuation
   // directory is used.
   var node=JsonNode.Parse(File.ReadAllText(begin))!;Evidence.Require(node["operation"]?.GetValue<string>()==original.Plan.Id&&node["endpoint"]?.GetValue<string>()==original.Plan.Endpoint&&node["PlanHash"]?.GetValue<string>()==original.PlanHash,"Prior continuation identity differs");var dir=node["continuationDirectory"]!.GetValue<string>();var review=Path.Combine(dir,"review.json");var journal=Path.Combine(dir,"started.json");
   // A continuation leaves pins only when its review or started journal exists. The review must
   // digest identically to the original, and the journal must repeat its identity.
   if(File.Exists(review)||File.Exists(journal)){
    Evidence.Require(Evidence.Digest(Evidence.Read<Review>(review))==Evidence.Digest(original),"Prior continuation review differs");var rs=JsonNode.Parse(File.ReadAllText(journal))!;Evidence.Require(rs["operation"]?.GetValue<string>()==original.Plan.Id&&rs["endpoint"]?.GetValue<string>()==original.Plan.Endpoint&&rs["PlanHash"]?.GetValue<string>()==original.PlanHash,"Prior continuation journal differs");
    // The marker, review, journal and every resource-journal JSON file are pinned at their current
    // hashes.
    var resources=Path.Combine(dir,"resource-journal");pins.AddRange(new[]{begin,review,journal}.Concat(Directory.Exists(resources)?Directory.EnumerateFiles(resources,"*.json"):Array.Empty<string>()).Select(Pin));
   }
  }
  return pins.ToArray();
 }
 internal static QuiescentRecoveryAssessment Prepare(Review original,string failed,IEndpointPlatform platform,string output,ResourceAuthority[]? reviewedCreated=null,FilePin[]? continuationPins=null){
  // Evidence starts as the continuation pins plus pins of the failed operation's resource-journal
  // files.
  Evidence.Require(Supports(original.Plan),"Exact prior-provider operation required");var evidence=new List<FilePin>(continuationPins??Array.Empty<FilePin>());evidence.AddRange(Directory.EnumerateFiles(Path.Combine(failed,"resource-journal"),"*.json").Select(p=>new FilePin(p,Evidence.FileHash(p))));
  // Supplied continuation pins must still match the files before any of them is parsed.
  foreach(var p in evidence)Evidence.Require(Evidence.FileHash(p.Path)==p.Sha256,"Prior continuation evidence changed");
  // Retire only recipe-owned created resources whose exact intent/result and closure reconcile.
  var retired=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var closure in evidence.Where(p=>p.Path.EndsWith("-Retired.json",StringComparison.Ordinal)).ToArray()){var result=JsonNode.Parse(File.ReadAllText(closure.Path))!["Result"]!;var path=result["Path"]!.GetValue<string>();if(result["Absent"]?.GetValue<bool>()!=true||!original.Plan.Mutation.Resources.Any(r=>r.Action=="Create"&&r.Path==path))continue;var intent=evidence.Where(p=>Path.GetDirectoryName(p.Path)==Path.GetDirectoryName(closure.Path)&&p.Path.EndsWith("-RetireIntent.json",StringComparison.Ordinal)&&string.CompareOrdinal(p.Path,closure.Path)<0).Select(p=>JsonSerializer.Deserialize<ResourceAuthority>(JsonNode.Parse(File.ReadAllText(p.Path))!["Result"]!.ToJsonString())!).LastOrDefault(r=>r.Path==path)??throw new IOException("Retirement has no exact attributable intent");var pin=intent.CreationReceipt??throw new IOException("Retired creation authority absent");Evidence.Require(Evidence.Serialize(ResourceJournal.ReadCreated(pin,original.Plan.Endpoint,original.Plan.Id))==Evidence.Serialize(intent),"Retired resource authority differs");var creation=Evidence.Read<ResourceCreationResult>(pin.Path);Evidence.Require(creation.PlanHash==original.PlanHash,"Retired resource plan differs");evidence.Add(pin);evidence.AddRange(creation.ReconstructionEvidence??Array.Empty<FilePin>());retired.Add(path);}
  // Without a reviewed list, every copied file that is now missing must appear in the retired set
  // built above.
  var declaredCreated=reviewedCreated??QuiescentRecoveryAudit.Created(original,failed,output);if(reviewedCreated==null)foreach(var copiedEvidence in evidence.Where(p=>p.Path.EndsWith("-FileCopied.json",StringComparison.Ordinal)).ToArray()){var path=JsonNode.Parse(File.ReadAllText(copiedEvidence.Path))!["Result"]!["Path"]!.GetValue<string>();if(!File.Exists(path))Evidence.Require(retired.Contains(path),"Copied resource absence has no exact retirement evidence");}
  // A created resource stays in scope if its file exists or it was never proven retired.
  var created=reviewedCreated??declaredCreated.Where(r=>File.Exists(r.Path)||!retired.Contains(r.Path)).ToArray();
  // Each created resource must be a planned Create, match its journal receipt, belong to the
  // original plan hash, and still match on disk in identity, stable hash and length.
  foreach(var resource in created){var pin=resource.CreationReceipt??throw new IOException("Created-resource receipt absent");Evidence.Require(original.Plan.Mutation.Resources.Any(r=>r.Action=="Create"&&r.Path==resource.Path)&&Evidence.Serialize(ResourceJournal.ReadCreated(pin,original.Plan.Endpoint,original.Plan.Id))==Evidence.Serialize(resource),"Reviewed failed-operation resource differs");var creation=Evidence.Read<ResourceCreationResult>(pin.Path);Evidence.Require(creation.PlanHash==original.PlanHash,"Resource creation plan differs");evidence.Add(pin);evidence.AddRange(creation.ReconstructionEvidence??Array.Empty<FilePin>());Evidence.Require(File.Exists(resource.Path)&&IpcResources.Identity(resource.Path)==resource.FileIdentity&&IpcResources.StableHash(resource.Path)==resource.StableHash&&new FileInfo(resource.Path).Length==resource.Length,"Current failed-operation file identity/body differs");}
  // Re-checks every pin, including receipts and reconstruction evidence added above, so nothing
  // changed while it was being read.
  foreach(var pin in evidence)Evidence.Require(Evidence.FileHash(pin.Path)==pin.Sha256,"Consumed resource reconstruction evidence changed");
  // State 2, the value awaited after disabling, is read through ReadDisabled. The assessment's
  // evidence is merged with these pins, without duplicates.
  platform.AdmitPrecommitResources(original,created);var state0=platform.State(original.Plan.Endpoint)==2?platform.ReadDisabled(original.Plan):platform.Read(original.Plan.Endpoint);var assessment=QuiescentRecoveryAudit.Assess(original,failed,state0,created,output);return assessment with{Evidence=assessment.Evidence.Concat(evidence).Distinct().ToArray()};
 }
 internal static ExecutionResult Restore(Review original,string failed,IEndpointPlatform platform,Applicability boundary,string output,ResourceAuthority[] created,FilePin[] evidence){
  // Restoration proceeds only for an exact candidate; otherwise the assessment's reasons become
  // the failure message.
  var plan=original.Plan;var assessment=Prepare(original,failed,platform,Path.Combine(output,"assessment"),created,evidence);Evidence.Require(assessment.ExactRestorationCandidate,string.Join("; ",assessment.Reasons));
  var journal=new OperationJournal(output,plan,boundary,platform.Source);journal.Reserve(original);platform.BeginPrecommitRestoration(original,failed,output);var observed=platform.State(plan.Endpoint);
  try{
   // An endpoint in state 1 is first hidden, and state 2 must be observed within three seconds
   // before rollback.
   if(observed==1){journal.Record("DisableRequested");Evidence.Require(platform.Visibility(plan.Endpoint,false)>=0,"Recovery disable failed; retain exact obligation");platform.Observe(plan.Endpoint,2,TimeSpan.FromSeconds(3));journal.Record("DisabledObserved");}
   // Each rollback phase is journaled as it completes.
   platform.Rollback(plan,phase=>journal.Record(phase));journal.Record("RollbackCompleted");
   // The endpoint is then made visible again and must reach state 1 within three seconds.
   journal.Record("EnableRequested");Evidence.Require(platform.Visibility(plan.Endpoint,true)>=0,"Recovery enable failed; retain exact obligation");platform.Observe(plan.Endpoint,1,TimeSpan.FromSeconds(3));journal.Record("ActiveObserved");
   // The restored state is validated before the boundary is retired; the original mutation is
   // never replayed.
   var native=platform.Read(plan.Endpoint);QuiescentRollback.ValidateRestored(plan,native,null,false);boundary.Retire(plan.Endpoint,"Reviewed prior-provider precommit restoration; no mutation replay",plan.Id);journal.Record("ForeignBeforeRestored","Exact previous-generation endpoint state restored; original mutation was not replayed");
   // The receipt marks the operation rolled back and uncommitted, with the scope hash of the
   // restored state, and it is saved as result.json.
   var receipt=new LocalActivationReceipt(plan.Id,plan.Endpoint,plan.Activation.Mechanism,"ROLLED_BACK_UNCOMMITTED",0,boundary.Current(plan.Endpoint),journal.Phases.ToArray(),platform.Source.Notices.ToArray(),Planner.ScopeHash(native,null),true,null,Array.Empty<Timing>());var result=new ExecutionResult(receipt,null,null);Evidence.Save(Path.Combine(output,"result.json"),result);return result;
  }catch(Exception ex){Evidence.Save(Path.Combine(output,"recovery-failure.json"),new{plan.Id,plan.Endpoint,Error=ex.ToString(),Retained=true,NotCommitted=true});throw;}
 }
}
