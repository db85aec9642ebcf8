/*
 * Resolves an endpoint contract for the current state by trying sources in a fixed order: bundled
 * recipes, then local recipes, then reviewed hints, then technical discovery. Each attempt is
 * logged in a shared trace, and the first accepted candidate is returned. A recipe is accepted
 * only if its stored digest matches its re-serialized content, its resolver version and
 * fingerprint match, the canonical resolver accepts it, and its placement has no open failure.
 * Discovery-only mode skips straight to discovery. Helpers also save recipes, compare contracts
 * and derive placement-independent ids.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace V40;

/// <summary>Provider-neutral knowledge resolver plus bounded technical synthesis.</summary>
internal record ResolutionDecision(EndpointContract Contract,string Source,bool RecipesDisabled,ResolutionAttempt[] Attempts,string[] Rules,string? Unsupported,string Fingerprint,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] TechnicalCandidate[]? Candidates=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] DiscoveryTimings? DiscoveryTimings=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] CandidateSpaceAudit? CandidateSpace=null){
 /// <summary>
 /// The id depends only on the fingerprint, so decisions from different sources share it.
 /// </summary>
 public string? CandidateId=>$"v37-discovery-1:{Fingerprint}";
 /// <summary>
 /// Hints and discovery results both report DISCOVERED_CANDIDATE; only the two recipe sources keep
 /// their own label.
 /// </summary>
 public string? KnowledgeState=>Source is "VALIDATED_RECIPE" or "OPERATIONAL_RECIPE"?Source:"DISCOVERED_CANDIDATE";
 /// <summary>
 /// Modes fall back in order: the applied modes, else none for LFX1, else the defaults. The Chain
 /// text depends only on whether a strategy is present.
 /// </summary>
 public object? Plan=>Contract==null?null:new {Contract.Placement,Contract.Lifecycle,Modes=Contract.Capabilities.AppliedModes??(Contract.Placement=="LFX1"?Array.Empty<string>():ContractCandidates.DefaultModes),Writes=Structural.TouchedFor(Contract.Placement),Claim=Contract.PolicyVariant,Acquisition="Create or borrow only through canonical SharedInstallation provenance",Chain=Contract.Capabilities.Strategy==null?"Original selected stream/pre-mix child delegated; other OEM/system slots and private state retained":"Original selected child delegated only when consumed; unrelated chains retained exactly outside the write set",Equivalence="Same-channel engine float32; actual negotiation, child initialization and frame advancement require independent operational proof",RequiredProof=Contract.Dependencies,ForbiddenActions="No arbitrary slot sweep, offload/composite ABI, unknown foreign eviction or unsupported format transformation"};
}
/// <summary>Validated recipes and optional operational proof are immutable inputs, ahead of reviewed hints and discovery.</summary>
internal static class RecipeKnowledge{
 /// <summary>
 /// Fixture paths, when set, replace the home and base-directory defaults.
 /// </summary>
 internal static string? FixtureLocal,FixtureBundled;internal static string Local=>FixtureLocal??Path.Combine(Core.Home,"recipes","local");internal static string Bundled=>FixtureBundled??Path.Combine(AppContext.BaseDirectory,"recipes","bundled");
 /// <summary>
 /// Decide uses this only when its isolated argument is null.
 /// </summary>
 internal static bool DiscoveryOnly {get;set;}
 /// <summary>
 /// Returns null with a reason instead of throwing for the three listed exception types; any other
 /// exception still propagates. If the resolver returns null, the default rejection reason is kept.
 /// </summary>
 static EndpointContract? Applicable(ContractState state,ContractCapabilities capability,out string reason){reason="Canonical current-contract applicability rejected candidate";try{
  // For a complete envelope applicability is the canonical contract resolver itself.
  // OverlayPacks must be present even when zero; absence is malformed.
  if(capability?.OverlayPacks==null){reason="Malformed capability: overlay-pack collection absent";return null;}
  var result=ContractResolver.Resolve(state,capability);if(result!=null)reason="Canonical current-contract applicability accepted";return result;
 }catch(Exception e)when(e is FormatException or ArgumentException or InvalidOperationException){reason="Malformed candidate/current applicability input: "+e.Message;return null;}
 }
 /// <summary>
 /// The envelope digest must equal the hash of the recipe serialized again, so editing any recipe
 /// field invalidates the file. The operational hash must be 64 hex characters; the fingerprint is
 /// checked only for length.
 /// </summary>
 internal static bool Valid(RecipeEnvelope? e){var r=e?.Recipe;if(r==null||r.Contract?.Capabilities==null||r.Contract.Capabilities.OverlayPacks==null||r.OperationalSha256==null||r.OperationalSha256.Length!=64||r.Fingerprint==null||r.Fingerprint.Length!=64||r.Id==null||r.Id.Length==0||r.OperationalSha256.Any(c=>!Uri.IsHexDigit(c))||e!.Sha256!=TechnicalDiscovery.Hash(JsonSerializer.Serialize(r)))return false;
  if(r.Version==1&&r.Status=="VALIDATED_RECIPE"&&r.SampleSha256!=null&&r.SampleSha256.Length==64&&r.SampleSha256.All(Uri.IsHexDigit))return true;
  // Any other version and status pairing is invalid; for example, version 2 labelled
  // VALIDATED_RECIPE fails.
  return r.Version==2&&r.Status=="OPERATIONAL_RECIPE"&&r.SampleSha256==null&&r.SampleReceipt==null;
 }
 internal static IEnumerable<RecipeEnvelope> Read(string directory,List<ResolutionAttempt> trace,string source){
  // Files are visited in sorted name order. A failed validation is raised as an IOException so it
  // reaches the same trace entry as read and parse errors. Because the iterator is lazy, these
  // entries are added to the trace in step with Decide's own attempts.
  if(!Directory.Exists(directory))yield break;foreach(var path in Directory.GetFiles(directory,"*.json").Order()){RecipeEnvelope? recipe=null;try{recipe=JsonSerializer.Deserialize<RecipeEnvelope>(File.ReadAllText(path));if(!Valid(recipe))throw new IOException("Invalid recipe validation envelope");}catch(Exception e)when(e is IOException or JsonException or ArgumentException){trace.Add(new(source,path,false,e.Message));recipe=null;}if(recipe!=null)yield return recipe;}
 }
 internal static ResolutionDecision Decide(ContractState state,bool? isolated=null,IEnumerable<RecipeEnvelope>? bundled=null,IEnumerable<RecipeEnvelope>? local=null,IEnumerable<ContractCapabilities>? hints=null){
  // An explicit argument overrides the static DiscoveryOnly flag.
  var only=isolated??DiscoveryOnly;
  var attempts=new List<ResolutionAttempt>();
  var fingerprint=TechnicalDiscovery.Fingerprint(state);
  // Recipe and hint results carry no rules or unsupported text; only discovery fills those.
  ResolutionDecision Result(EndpointContract? v,string source)=>new(v,source,only,attempts.ToArray(),Array.Empty<string>(),null,fingerprint);
  // One immutable snapshot of open failures before search.
  var failures=OpenFailures.Placements(state,fingerprint);
  if(!only){
   // Bundled recipes are tried before local ones, so a matching bundled recipe wins.
   foreach(var(class_,envelopes)in new[]{("BUNDLED",bundled),("LOCAL",local)}){
    // Supplied sequences bypass the disk; a null sequence falls back to reading that directory.
    var supplied=envelopes??Read(class_=="BUNDLED"?Bundled:Local,attempts,class_);
    // Checks run in this order, and only the first failure is reported: envelope validity,
    // resolver version, then fingerprint.
    foreach(var envelope in supplied){var recipe=envelope.Recipe;string? reject=null;EndpointContract? accepted=null;if(!Valid(envelope))reject="Invalid immutable validated recipe";else if(recipe.ResolverVersion!="v37-discovery-1")reject="Recipe resolver semantics are stale or unknown";else if(recipe.Fingerprint!=fingerprint)reject="Current technical dependencies differ";else{
      // Driver shape, effect shape and evidence are overwritten with values from the current
      // state, so applicability is judged against the live device rather than the values recorded
      // in the recipe.
      var cap=recipe!.Contract.Capabilities with{DriverShape=ContractResolver.DriverShape(state.Device),FxShape=JsonSerializer.Serialize(ContractResolver.PlacementInputs(state.Snapshot.Fx)),Evidence="recipe:"+recipe.Id};
      accepted=Applicable(state,cap,out var reason);
      // The resolver may accept the recipe yet return a different lifecycle or policy; that counts
      // as a rejection.
      if(accepted==null||accepted.PolicyVariant!=recipe.Contract.PolicyVariant||accepted.Lifecycle!=recipe.Contract.Lifecycle){accepted=null;reject=reason+"; retained lifecycle/policy must agree";}
      else if(failures.Contains(accepted.Placement)){reject=OpenFailures.Rejection(accepted.Placement);accepted=null;}
     }attempts.Add(new(class_,recipe?.Id??"invalid",accepted!=null,reject??"All canonical current dependencies and applicability matched"));if(accepted!=null)return Result(accepted,recipe!.Version==1?"VALIDATED_RECIPE":"OPERATIONAL_RECIPE");}
   }
   // A missing file or a null parse gives no hints. A read or parse error is logged once and also
   // gives no hints.
   try{hints??=File.Exists(ContractCandidates.FileName)?JsonSerializer.Deserialize<ContractCapabilities[]>(File.ReadAllText(ContractCandidates.FileName))??[]:[];}catch(Exception e)when(e is IOException or JsonException){attempts.Add(new("REVIEWED_HINT",ContractCandidates.FileName,false,e.Message));hints=[];}
   // Null entries reach Applicable, which rejects them as malformed and logs their evidence as
   // "invalid".
   foreach(var cap in hints!){var candidate=Applicable(state,cap,out var reason);if(candidate!=null&&failures.Contains(candidate.Placement)){reason=OpenFailures.Rejection(candidate.Placement);candidate=null;}attempts.Add(new("REVIEWED_HINT",cap?.Evidence??"invalid",candidate!=null,reason));if(candidate!=null)return Result(candidate,"REVIEWED_HINT");}
  }
  // Discovery runs whenever no earlier source was accepted, including in discovery-only mode.
  var disc=TechnicalDiscovery.Discover(state);
  attempts.Add(new("TECHNICAL_DISCOVERY","v37-discovery-1",disc.Contract!=null,disc.Unsupported??"Reviewed primitive composition selected"));
  return new(disc.Contract,"TECHNICAL_DISCOVERY",only,attempts.ToArray(),disc.Rules,disc.Unsupported,fingerprint,disc.Candidates,disc.Timings,disc.Space);
 }
 /// <summary>
 /// CreateNew throws if a recipe with this id already exists. The digest covers only the recipe, so
 /// indented formatting of the envelope does not affect later validation. Flush(true) pushes the
 /// data to disk before returning.
 /// </summary>
 internal static string SaveValidated(string directory,ValidatedRecipe recipe){Directory.CreateDirectory(directory);var path=Path.Combine(directory,recipe.Id+".json");string digest=TechnicalDiscovery.Hash(JsonSerializer.Serialize(recipe));var envelope=new RecipeEnvelope(recipe,digest);using var f=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.Read);JsonSerializer.Serialize(f,envelope,new JsonSerializerOptions{WriteIndented=true});f.Flush(true);return path;}
 /// <summary>
 /// Copies a's evidence into b, so two contracts that differ only in evidence compare as equal.
 /// </summary>
 internal static bool Equivalent(EndpointContract a,EndpointContract b)=>JsonSerializer.Serialize(a) is var left && JsonSerializer.Serialize(b with{Capabilities=b.Capabilities with{Evidence=a.Capabilities.Evidence}}) is var right && left==right;
 internal static string TechnicalId(string fingerprint,EndpointContract contract){
  var guid=Core.GuidOf(contract.Endpoint);
  // Clears endpoint-specific fields and replaces the endpoint's GUID in dependency paths with a
  // placeholder, ignoring case. Identical contracts on different endpoints therefore hash to the
  // same id.
  var abstractContract=contract with{Endpoint="",Capabilities=contract.Capabilities with{Evidence="",DriverShape="",FxShape=""},Dependencies=[.. contract.Dependencies.Select(d=>d with{Path=d.Path.Replace(guid,"{endpoint}",StringComparison.OrdinalIgnoreCase)})]};
  // The result has the form "fingerprint-hash", so contracts with different fingerprints never
  // share an id.
  return fingerprint+"-"+TechnicalDiscovery.Hash(JsonSerializer.Serialize(abstractContract));
 }
}
/// <summary>Complete property value plus exact type.</summary>
internal record Value(uint Type,string Bytes);
/// <summary>A persistent-preference presence tree, including absent child records.</summary>
internal record Tree(bool Exists,string Security,SortedDictionary<string,Value> Values,SortedDictionary<string,Tree> Children);
