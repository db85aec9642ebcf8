/*
 * Recognizes when a current effects layout holds a foreign attachment that can be displaced back
 * to a saved native layout, and describes the provider-private registry state that must also
 * change. Recognize checks the device, the Config tree and the format and policy values, then
 * diffs the attachment slots to produce the foreign attachments and the value edits that restore
 * native values. ForeignPrivateProviders picks the one adapter whose CLSID and binary hash match
 * those attachments. The adapter seals a before and after copy of its private tree. Verify later
 * rebuilds that description from the stored Before tree and compares the JSON, which
 * PrivateTreeJson writes with keys in sorted order.
 */
using System.Text.Json; using System.Text.Json.Serialization;

namespace V40;
/// <summary>
/// The private trees are serialized with PrivateTreeJson so that equal trees give identical JSON,
/// which Verify depends on.
/// </summary>
internal record ForeignProviderEndpointState(string Adapter,string Endpoint,string RootPath,string MemberName,string ChildName,[property:JsonConverter(typeof(PrivateTreeJson))]Tree Before,[property:JsonConverter(typeof(PrivateTreeJson))]Tree After);
internal sealed class PrivateTreeJson:JsonConverter<Tree>{
 /// <summary>
 /// The whole JSON value is buffered into a JsonDocument so the recursive reader can look up the
 /// Exists, Security, Values and Children properties in any order.
 /// </summary>
 public override Tree Read(ref Utf8JsonReader reader,Type type,JsonSerializerOptions options){using var d=JsonDocument.ParseValue(ref reader);return ReadTree(d.RootElement);} 
 /// <summary>
 /// Rebuilds both maps with case-insensitive ordinal keys, matching the registry-style lookups
 /// elsewhere. Add throws when two names differ only by case, so such input fails instead of
 /// silently merging.
 /// </summary>
 private static Tree ReadTree(JsonElement e){var v=new SortedDictionary<string,Value>(StringComparer.OrdinalIgnoreCase);foreach(var p in e.GetProperty("Values").EnumerateObject())v.Add(p.Name,JsonSerializer.Deserialize<Value>(p.Value));var c=new SortedDictionary<string,Tree>(StringComparer.OrdinalIgnoreCase);foreach(var p in e.GetProperty("Children").EnumerateObject())c.Add(p.Name,ReadTree(p.Value));return new(e.GetProperty("Exists").GetBoolean(),e.GetProperty("Security").GetString()!,v,c);} 
 /// <summary>
 /// Values and children are written in case-insensitive ordinal order at every depth. Two trees
 /// with the same content therefore serialize to the same string whatever order their dictionaries
 /// enumerated in.
 /// </summary>
 public override void Write(Utf8JsonWriter w,Tree tree,JsonSerializerOptions options){w.WriteStartObject();w.WriteBoolean("Exists",tree.Exists);w.WriteString("Security",tree.Security);w.WritePropertyName("Values");w.WriteStartObject();foreach(var v in tree.Values.OrderBy(x=>x.Key,StringComparer.OrdinalIgnoreCase)){w.WritePropertyName(v.Key);JsonSerializer.Serialize(w,v.Value,options);}w.WriteEndObject();w.WritePropertyName("Children");w.WriteStartObject();foreach(var c in tree.Children.OrderBy(x=>x.Key,StringComparer.OrdinalIgnoreCase)){w.WritePropertyName(c.Key);Write(w,c.Value,options);}w.WriteEndObject();w.WriteEndObject();}
}
/// <summary>Qualified families are supporting data only; exact authority is the registered CLSID/binary+root predicate.
/// Unrecognized layouts remain non-replaceable rather than matched by display name or prefix.</summary>
internal static class ForeignDisplacement{
 /// <summary>Replace is permitted only for a foreign attachment when the restoration boundary itself still matches native.
 /// It rewrites only the changed attachment+mode slots back to the native restoration values.</summary>
 internal static ForeignLayoutReview Recognize(CurrentState current,ContractState native){
  // The endpoint id and the current contract are the reference point for every check below.
  string id=current.Contract.Snapshot.Endpoint;var now=current.Contract;
  // The device state must be 1, the device must match the native one and the endpoint id must be
  // identical, otherwise the native values would be restored onto a different endpoint.
  Evidence.Require(now.Device["state"]?.GetValue<int>()==1&&RestoreStatus.SameDevice(native.Device,now.Device)&&native.Snapshot.Endpoint==id,"Replace requires exact current native/foreign identity");
  bool retainedNorreVioConfig=ForeignOwnership.RetainedConfig(current);
  // Current Config may exist only when it is retained configuration from this program's own
  // ownership, and native Config must be absent, because Replace never rewrites Config.
  Evidence.Require((!now.Snapshot.Config.Exists||retainedNorreVioConfig)&&!native.Snapshot.Config.Exists,"Foreign Config lacks exact retained NorreVio provenance, or native restoration Config is not empty");
  // Replacement is refused when FX security, the device format blob or either compared policy
  // value differs from native, since restoring only attachment slots would leave those differences
  // in place.
  Evidence.Require(now.Snapshot.Fx.Security==native.Snapshot.Fx.Security&&DeviceFormatBlob.Same(Evidence.RegistryValue(now.Properties,"{f19f064d-082c-4e27-bc73-6882a1bb8e4c},0"),Evidence.RegistryValue(native.Properties,"{f19f064d-082c-4e27-bc73-6882a1bb8e4c},0"))
   &&Evidence.RegistryValue(now.Properties,"{c876062a-a276-4ed6-b15b-3962e69007f8},2")==Evidence.RegistryValue(native.Properties,"{c876062a-a276-4ed6-b15b-3962e69007f8},2")
   &&ContractSemantics.Equivalent(Evidence.RegistryValue(now.Snapshot.Fx,"{1da5d803-d492-4edd-8c23-e0c0ffee7f0e},5"),Evidence.RegistryValue(native.Snapshot.Fx,"{1da5d803-d492-4edd-8c23-e0c0ffee7f0e},5")),"Native restoration authority intersects changed format, explicit policy or FX security");
  // Both FX trees are copied into case-insensitive dictionaries so the key union and lookups below
  // ignore casing.
  Tree nowFx=now.Snapshot.Fx with{Values=new SortedDictionary<string,Value>(now.Snapshot.Fx.Values,StringComparer.OrdinalIgnoreCase)};
  Tree oldFx=native.Snapshot.Fx with{Values=new SortedDictionary<string,Value>(native.Snapshot.Fx.Values,StringComparer.OrdinalIgnoreCase)};
  // Prevent ordinary Unowned drift from crossing the destructive replacement authority boundary merely
  // because it names a NorreVio slot. NorreVio still requires Recovery according to its own History.
  Evidence.Require(!nowFx.Values.Where(x=>Attachment(x.Key)).Any(x=>CandidateProfile.IsCandidate(RegistryState.Text(nowFx,x.Key))
   &&(current.Owner==null||current.Owner.Endpoint!=id||!RestoreStatus.SameDevice(current.Owner.Contract.Applied.Device,now.Device)
   ||!x.Key.Equals(Structural.PlacementSlot(current.Owner.Contract.Contract.Placement),StringComparison.OrdinalIgnoreCase)
   ||!RegistryState.Text(nowFx,x.Key).Equals(CandidateProfile.OwnerClass(current.Owner),StringComparison.OrdinalIgnoreCase))),"Unowned NorreVio layout requires Recovery, not Replace");
  // A Config foreign attachment cannot be forced straight into native/empty Config and remain lawful.
  // Replace is admitted only for ordinary FX attachment slots; foreign Config still requires Recovery.
  string[] changed=nowFx.Values.Keys.Union(oldFx.Values.Keys,StringComparer.OrdinalIgnoreCase).Where(Attachment).Where(k=>nowFx.Values.GetValueOrDefault(k)!=oldFx.Values.GetValueOrDefault(k)).Order(StringComparer.OrdinalIgnoreCase).ToArray();
  // The changed set is the union of both key sets, limited to attachment slots whose values
  // differ. For example, a slot present now but absent natively is included, and its edit later
  // restores null.
  Evidence.Require(changed.Length!=0,"No exact conflicting foreign attachment to displace");
  var foreign=new List<ForeignAttachment>();var edits=new List<ValueEdit>();
  // A missing value becomes an empty string, which later fails the GUID check. The slot counts as
  // the owner's own only when both its CLSID and its placement slot match the recorded owner.
  foreach(var slot in changed){string clsid=RegistryState.Text(nowFx,slot)??"";string old=RegistryState.Text(oldFx,slot);bool ownSlot=current.Owner!=null&&clsid.Equals(CandidateProfile.OwnerClass(current.Owner),StringComparison.OrdinalIgnoreCase)&&slot.Equals(Structural.PlacementSlot(current.Owner.Contract.Contract.Placement),StringComparison.OrdinalIgnoreCase);
   // Every changed value must be a non-empty GUID. It may be a candidate CLSID only in the owner's
   // own slot, and the native value must be absent or a GUID.
   Evidence.Require(Guid.TryParse(clsid,out _)&&Guid.Parse(clsid)!=Guid.Empty&&(!CandidateProfile.IsCandidate(clsid)||ownSlot)&&(oldFx.Values.GetValueOrDefault(slot)==null||Guid.TryParse(old,out _)),"Foreign attachment and native restoration value must be exact GUID/absence: "+slot);
   // SingleOrDefault throws if two observed effects share this CLSID. A null Technical section
   // leaves observed null.
   var observed=now.Technical?.Effects.SingleOrDefault(x=>x.Clsid.Equals(clsid,StringComparison.OrdinalIgnoreCase));
   // A foreign slot needs a registered effect with a 64-character binary hash, and that hash
   // becomes part of the adapter match.
   Evidence.Require(ownSlot||observed?.Registered==true&&observed.BinaryHash?.Length==64,"Current foreign attachment needs an exact installed binary for safe rollback: "+slot);
   if(!ownSlot)foreign.Add(new(slot,clsid,observed.BinaryHash));
   // Each edit records the FX key, the slot, the current value and the native value to write back.
   edits.Add(new(Structural.Fx(id),slot,nowFx.Values.GetValueOrDefault(slot),oldFx.Values.GetValueOrDefault(slot)));
   // The paired mode value is edited only when it also differs from native.
   string m=Mode(slot);if(nowFx.Values.GetValueOrDefault(m)!=oldFx.Values.GetValueOrDefault(m))edits.Add(new(Structural.Fx(id),m,nowFx.Values.GetValueOrDefault(m),oldFx.Values.GetValueOrDefault(m)));}
  // A diff that touches only the owner's own slot is not foreign occupancy.
  Evidence.Require(foreign.Count>0,"Replace requires a current foreign attachment; ownership history is not foreign occupancy");
  // Every differing placement value must already have an edit, so no placement change is left
  // outside the write set.
  Evidence.Require(nowFx.Values.Keys.Union(oldFx.Values.Keys,StringComparer.OrdinalIgnoreCase).Where(ContractRoles.PlacementValue).Where(k=>nowFx.Values.GetValueOrDefault(k)!=oldFx.Values.GetValueOrDefault(k)).All(k=>edits.Any(e=>e.Name.Equals(k,StringComparison.OrdinalIgnoreCase))),"A different attachment/mode changed outside the exact foreign displacement set");
  // The native and current placement digests are returned with the write set. The reason code
  // depends on whether one specific CLSID appears among the foreign attachments.
  return new(id,foreign.ToArray(),edits.ToArray(),Evidence.Digest(ContractRoles.Placement(oldFx)),Evidence.Digest(ContractRoles.Placement(nowFx)),
   foreign.Any(a=>a.Clsid.Equals("{E13147F3-CAC7-4EF1-8D37-5A231D90B737}",StringComparison.OrdinalIgnoreCase))?"PRIOR_GENERATION_PROVIDER_EXPLICIT_REPLACE_WITH_REVERSIBLE_WRITE_SET":
   "EXACT_REGISTERED_FOREIGN_CONFLICT_WITH_REVERSIBLE_WRITE_SET");}
 /// <summary>
 /// The suffix after the comma must be an integer in 1, 2 or 5–20. For example, a suffix of 7
 /// qualifies, 3 does not, and a non-numeric suffix fails TryParse.
 /// </summary>
 internal static bool Attachment(string key)=>key.StartsWith("{d04e05a6-594b-4fb6-a80d-01af5eed7d1d},",StringComparison.OrdinalIgnoreCase)&&int.TryParse(key[("{d04e05a6-594b-4fb6-a80d-01af5eed7d1d}".Length+1)..],out int n)&&(n is >=5 and <=20 or 1 or 2);
 /// <summary>
 /// Keeps the slot's ",n" suffix and swaps the attachment prefix for the mode prefix. The slot must
 /// already begin with that prefix, because its length is cut blindly.
 /// </summary>
 internal static string Mode(string slot)=>"{d3993a3f-99c2-4402-b5ec-a92a0367664b}"+slot["{d04e05a6-594b-4fb6-a80d-01af5eed7d1d}".Length..];
}
/// <summary>Provider-specific read-only eviction state is used only for exact, already-installed exclusions.</summary>
internal sealed class UniteFxEndpointAdapter:IForeignEndpointEvictionAdapter{internal const string Clsid="{27384E53-9860-0AC3-9519-C60EBCAA2C71}";internal const string Binary="18FAFA76D588242E0919EE6B0294DC8B899179EE02BB96B7F5120571249A2061";
 /// <summary>
 /// Verify finds the adapter again through this Id string.
 /// </summary>
 public string Id=>"UniteFx-v3-measured-endpoint-membership"; public string RootPath=>@"SOFTWARE\Leppsoft\UniteFx";
 /// <summary>
 /// Both the CLSID and the exact binary hash must match, so another build of the same CLSID is not
 /// supported.
 /// </summary>
 public bool Supports(ForeignAttachment a)=>a.Clsid.Equals(Clsid,StringComparison.OrdinalIgnoreCase)&&a.BinaryHash.Equals(Binary,StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// The check reads the Before child, the state as it was before eviction.
 /// </summary>
 public void RequireTakeover(ForeignProviderEndpointState state,string slot,string foreignClsid){Tree child=state.Before.Children[state.ChildName];string original=RegistryState.Text(child,"Original-Apo");string current=RegistryState.Text(child,slot);
  // The child's backup must exist and differ from the foreign CLSID. An empty backup requires the
  // slot to be absent; otherwise the backup must be a GUID equal to the current slot value.
  Evidence.Require(original!=null&&!original.Equals(foreignClsid,StringComparison.OrdinalIgnoreCase)&&(original.Length==0?current==null:Guid.TryParse(original,out _)&&original.Equals(current,StringComparison.OrdinalIgnoreCase)),"Foreign child/backup relationship is incoherent");}
 /// <summary>
 /// Exactly one child must be named by the endpoint GUID, the membership value must exist and that
 /// child's Version must equal DWORD 3, or the description fails instead of guessing.
 /// </summary>
 public ForeignProviderEndpointState Describe(string endpoint,Tree current){string id=Core.GuidOf(endpoint);Evidence.Require(current.Exists,"Known provider private root absent; review current eviction state");string[] keys=current.Children.Keys.Where(k=>k.Equals(id,StringComparison.OrdinalIgnoreCase)).ToArray();Evidence.Require(keys.Length==1,"Known provider target child missing/ambiguous; no guessed cleanup");string child=keys[0];Value members=current.Values.GetValueOrDefault("CaptureDevices")??throw new IOException("Known provider membership missing");Evidence.Require(current.Children[child].Values.GetValueOrDefault("Version")==Evidence.Dword(3),"Unqualified provider-private schema version");
  // After removes the endpoint from the membership value and drops its child, while Before keeps
  // the tree exactly as it was read.
  Tree after=Evidence.Set(current,"CaptureDevices",ForeignPrivateEviction.RemoveMember(members,id));var children=new SortedDictionary<string,Tree>(after.Children);children.Remove(child);return new(Id,endpoint,RootPath,"CaptureDevices",child,current,after with{Children=children});}}
internal static class ForeignPrivateProviders{
 /// <summary>
 /// Match and Verify consult only this list.
 /// </summary>
 internal static readonly IForeignEndpointEvictionAdapter[] Adapters=[new UniteFxEndpointAdapter()];
 /// <summary>
 /// Returns null when no adapter supports any foreign attachment, and fails when more than one
 /// does.
 /// </summary>
 internal static IForeignEndpointEvictionAdapter Match(ForeignLayoutReview foreign){var match=Adapters.Where(a=>foreign.Attachments.Any(a.Supports)).ToArray();Evidence.Require(match.Length<=1,"Ambiguous provider-private authority");return match.SingleOrDefault();}
 /// <summary>
 /// Reads the adapter's root only when an adapter matched; otherwise it returns null without
 /// reading.
 /// </summary>
 internal static ForeignProviderEndpointState Describe(ForeignLayoutReview foreign,Func<string,Tree> read){var a=Match(foreign);return a==null?null:a.Describe(foreign.Endpoint,read(a.RootPath));}
 /// <summary>
 /// The stored state is re-derived from its own Before tree. Any difference in scope, child,
 /// membership or After makes the serialized forms differ and fails the check.
 /// </summary>
 internal static void Verify(ForeignProviderEndpointState state){var match=Adapters.SingleOrDefault(a=>a.Id==state.Adapter)??throw new IOException("Unqualified private-state adapter");Evidence.Require(Evidence.Serialize(match.Describe(state.Endpoint,state.Before))==Evidence.Serialize(state),"Private eviction scope/seal differs from provider schema");}
}
