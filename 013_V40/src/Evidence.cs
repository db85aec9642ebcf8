/*
 * Stores, reads and checks the JSON evidence for one audio capture endpoint: diagnostic results,
 * request attempts and registry snapshots. Endpoint IDs become one normalized GUID, and that GUID
 * keys the registry paths, data folders and diagnostic directories. Registry contents are kept as
 * Tree/Value records whose bytes are base64. DiagnosticStore uses Evidence to write files
 * atomically and to hash them. When a stored result is read back it is checked against the current
 * owner, applicability and process, and it is marked Stale if anything differs.
 */
using System;using System.IO;using System.Text;using System.Text.Json;using System.Text.Json.Serialization;using System.Linq;using System.Runtime.InteropServices;using System.Security.Cryptography;using System.ComponentModel;
using System.Collections.Generic;using NAudio.CoreAudioApi;using NAudio.CoreAudioApi.Interfaces;using System.Threading;using System.Threading.Channels;
using System.Diagnostics;
using System.Collections.Immutable;
using System.Security.Principal;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Runtime.Versioning;
using Core=V40.Core;
using Snapshot=V40.Snapshot;
using Structural=V40.Structural;
using EffectPolicyIntent=V40.EffectPolicyIntent;
using RestoreStatus=V40.RestoreStatus;
using ContractCandidates=V40.ContractCandidates;
using Nvidia=V40.Nvidia;
namespace V40{
/// <summary>
/// GuidOf accepts only IDs that start with the capture prefix followed by a braced GUID; anything
/// else throws IOException. It returns the GUID in uppercase braced form, so IDs that differ only
/// in case map to the same keys and folders.
/// </summary>
static class Core{internal const string Clsid="{10c42b04-4722-4c8a-9d21-4b4e34420001}";internal static string GuidOf(string id){Guid g;if(!id.StartsWith("{0.0.1.00000000}.",StringComparison.Ordinal)||!Guid.TryParseExact(id.Substring("{0.0.1.00000000}.".Length),"B",out g)){throw new IOException("Exact capture MMDevice ID required");}return g.ToString("B").ToUpperInvariant();}internal static string Home=System.IO.Path.Combine(AppContext.BaseDirectory,"data");}
/// <summary>
/// CandidateClass and PriorProvider are left out of the written JSON when they are null.
/// </summary>
record Snapshot(string Endpoint,Tree Fx,Tree Com,Tree Apo,Tree Config,string DllHash,string OriginalSfx,DateTime Boot){[JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public string? CandidateClass{get;init;}
[JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public PriorProviderSurface? PriorProvider{get;init;}}
static class Structural{
internal const string Sfx="{d04e05a6-594b-4fb6-a80d-01af5eed7d1d},5";internal const string Modes="{d3993a3f-99c2-4402-b5ec-a92a0367664b},5";internal const string Disable="{1da5d803-d492-4edd-8c23-e0c0ffee7f0e},5";internal const string Mfx="{d04e05a6-594b-4fb6-a80d-01af5eed7d1d},6";internal const string MfxModes="{d3993a3f-99c2-4402-b5ec-a92a0367664b},6";
/// <summary>
/// Unknown placement names throw here, so a new placement must be added to this switch before any
/// slot can be chosen for it.
/// </summary>
internal static string PlacementSlot(string placement)=>placement switch{"LFX1"=>"{d04e05a6-594b-4fb6-a80d-01af5eed7d1d},1","SFX1_DEFAULT" or "SFX1_CASCADE"=>Sfx,"MFX1_DEFAULT" or "MFX1_CASCADE"=>Mfx,_=>throw new IOException("Unreviewed placement primitive")};
/// <summary>
/// This does not throw on unknown names: LFX1 has no modes key (null), any name starting with MFX1_
/// gets MfxModes, and every other name falls back to Modes.
/// </summary>
internal static string? PlacementModes(string placement)=>placement=="LFX1"?null:placement.StartsWith("MFX1_",StringComparison.Ordinal)?MfxModes:Modes;
/// <summary>
/// Unknown placements fall through to the default SFX set. Candidate profile properties are always
/// appended.
/// </summary>
internal static string[] TouchedFor(string placement)=>(placement=="LFX1"?Nvidia.Structural.Touched:placement.StartsWith("MFX1_",StringComparison.Ordinal)?new[]{Mfx,MfxModes,Disable}:Touched).Concat(CandidateProfile.Properties).ToArray();
/// <summary>
/// The union of every key set that any placement can touch, with duplicates removed.
/// </summary>
internal static string[] AllTouched=>Touched.Concat(Nvidia.Structural.Touched).Concat(new[]{Mfx,MfxModes}).Concat(CandidateProfile.Properties).Distinct().ToArray();
internal static readonly string[] Touched=new[]{Sfx,Modes,Disable};
internal static string Fx(string id)=>$@"SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio\Capture\{Core.GuidOf(id)}\FxProperties";
internal static string Com=>$@"SOFTWARE\Classes\CLSID\{Core.Clsid}";
internal static string Apo=>$@"SOFTWARE\Classes\AudioEngine\AudioProcessingObjects\{Core.Clsid}";
internal static string ComFor(string clsid)=>$@"SOFTWARE\Classes\CLSID\{CandidateProfile.ClassOf(clsid)}";
internal static string ApoFor(string clsid)=>$@"SOFTWARE\Classes\AudioEngine\AudioProcessingObjects\{CandidateProfile.ClassOf(clsid)}";
internal static string Config(string id)=>$@"SOFTWARE\NorreVioV403Candidate\{Core.GuidOf(id)}";
internal static string Data(string id)=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"NorreVioV403Candidate",Core.GuidOf(id));}
/// <summary>
/// Compares the four fields by their serialized JSON text, so a field missing on both sides counts
/// as equal.
/// </summary>
static class RestoreStatus{internal static bool SameDevice(System.Text.Json.Nodes.JsonObject a,System.Text.Json.Nodes.JsonObject b)=>
a["id"]?.ToJsonString()==b["id"]?.ToJsonString()&&
a["adapterId"]?.ToJsonString()==b["adapterId"]?.ToJsonString()&&
a["adapterInstance"]?.ToJsonString()==b["adapterInstance"]?.ToJsonString()&&
a["instance"]?.ToJsonString()==b["instance"]?.ToJsonString();}
/// <summary>
/// Removes the trailing "FxProperties" from the endpoint's Fx path and appends "Properties", which
/// gives the sibling key under the same endpoint.
/// </summary>
static class EffectPolicyIntent{internal static string PropertiesPath(string id){var p=Structural.Fx(id);return p.Substring(0,p.Length-"FxProperties".Length)+"Properties";}}
static class ContractCandidates{
internal static string FileName=>Path.Combine(Core.Home,"experimental-contracts.json");
internal static string[] DefaultModes=>new[]{"{C18E2F7E-933D-4965-B7D1-1EEF228D2AF3}"};
/// <summary>
/// Only a type-7 (multi-string) value is decoded: base64 to UTF-16, then split on NUL with empty
/// parts dropped. A missing value or any other type gives an empty array.
/// </summary>
internal static string[] Modes(Tree fx)=>fx.Values.GetValueOrDefault(Structural.Modes) is {Type:7}v?System.Text.Encoding.Unicode.GetString(Convert.FromBase64String(v.Bytes)).Split('\0',StringSplitOptions.RemoveEmptyEntries):Array.Empty<string>();
/// <summary>
/// A cascade is valid only when the applied modes are non-empty and include the default mode, and
/// the snapshot's modes match them in the same order. The saved original SFX must also parse as a
/// non-empty GUID and must not be a candidate class.
/// </summary>
internal static bool ValidCascade(ContractState s,ContractCapabilities c)=>c.AppliedModes is {Length:>0}&&c.AppliedModes.Contains(DefaultModes[0],StringComparer.OrdinalIgnoreCase)&&Modes(s.Snapshot.Fx).SequenceEqual(c.AppliedModes)&&Guid.TryParse(s.Snapshot.OriginalSfx,out var sf)&&sf!=Guid.Empty&&!CandidateProfile.IsCandidate(s.Snapshot.OriginalSfx);
}
sealed class DiagnosticStore{private string d;internal DiagnosticStore(string directory){d=directory;}
private string Dir(string id)=>Path.Combine(d,Core.GuidOf(id));
internal void Attempt(FunctionalRequest r){Evidence.Save(Path.Combine(Dir(r.Endpoint),r.Request+"-attempt.json"),r);}
/// <summary>
/// A named mutex derived from the uppercased full directory path serializes writers. An abandoned
/// mutex counts as acquired. Orders must be non-negative and positive orders unique. The next order
/// is max+1, so an empty directory gives 1. The 20-digit padding makes the ordinal file-name order
/// follow the event order, and the random GUID keeps names distinct.
/// </summary>
internal void Save(string id,DiagnosticResult result){var full=Path.GetFullPath(Dir(id));Directory.CreateDirectory(full);using var m=new Mutex(false,@"Local\NorreVio.V40.Diagnostic."+Evidence.Digest(full.ToUpperInvariant()));try{m.WaitOne();}catch(AbandonedMutexException){}try{var old=Results(id).ToArray();Evidence.Require(old.All(x=>x.r.EventOrder>=0)&&old.Where(x=>x.r.EventOrder>0).GroupBy(x=>x.r.EventOrder).All(g=>g.Count()==1),"Ambiguous diagnostic event order");long next=checked(old.Select(x=>x.r.EventOrder).DefaultIfEmpty(0).Max()+1);Evidence.Save(Path.Combine(full,"event-"+next.ToString("D20")+"-"+Guid.NewGuid().ToString("N")+"-result.json"),result with{EventOrder=next});}finally{m.ReleaseMutex();}}
private IEnumerable<(string p,DiagnosticResult r)>Results(string id){return !Directory.Exists(Dir(id))?Array.Empty<(string,DiagnosticResult)>():Directory.EnumerateFiles(Dir(id),"*-result.json").Select(p=>(p,Evidence.Read<DiagnosticResult>(p)));}
/// <summary>
/// The functional flag picks capture results or everything else. The result with the highest
/// EventOrder wins; ties go to the later AcquiredUtc, then to a Stale state, then to the lowest
/// file name.
/// </summary>
internal DiagnosticResult? Last(string id,bool functional)=>!Directory.Exists(Dir(id))?null:Results(id)
.Where(d=>(d.r.EvidenceClass==DiagnosticClass.FunctionalCapture)==functional)
.OrderByDescending(d=>d.r.EventOrder).ThenByDescending(d=>d.r.AcquiredUtc).ThenByDescending(d=>d.r.State==DiagnosticState.Stale).ThenBy(d=>Path.GetFileName(d.p),StringComparer.Ordinal).Select(d=>d.r).FirstOrDefault();
internal FunctionalRequest? LastAttempt(string id)=>!Directory.Exists(Dir(id))?null:Directory.EnumerateFiles(Dir(id),"*-attempt.json").Select(Evidence.Read<FunctionalRequest>).OrderByDescending(d=>d.RequestedUtc).FirstOrDefault();
/// <summary>
/// Only Verified results can be demoted. Any mismatch in owner, run, generation, applicability,
/// process, contract or shared hash, or a missing or changed artifact, returns a Stale copy. A null
/// Binding makes the contract comparison true, so short-circuiting stops before Binding.SharedHash
/// is dereferenced.
/// </summary>
internal static DiagnosticResult Freshness(DiagnosticResult d,EndpointOwner? owner,long applicability,ProcessIdentity? process)
=>d.State==DiagnosticState.Verified&&(d.Proof is null||owner is null||d.Proof.Endpoint!=owner.Endpoint||d.Proof.Run!=owner.Run||d.Proof.Generation!=owner.Generation||d.Proof.Applicability!=applicability||d.Proof.Process!=process||d.Binding?.ContractHash!=Evidence.Digest(owner.Contract)||d.Binding.SharedHash!=Planner.SharedConsumed(owner.Shared)||d.Path is null||!File.Exists(d.Path)||Evidence.FileHash(d.Path)!=d.Hash)?d with{State=DiagnosticState.Stale,Reason="Stored diagnostic no longer has exact current owner/graph/process/artifact authority"}:d;
/// <summary>
/// GuidOf is called only to reject a malformed ID. If the process lookup fails, proc stays null and
/// Freshness then demotes a Verified result.
/// </summary>
internal static void Debug(string inputsPath,string id,string output){var i=Evidence.Read<WindowsInputs>(inputsPath);Core.GuidOf(id);var store=new DiagnosticStore(Path.Combine(i.StateDirectory,"diagnostics"));var d=store.Last(id,true);var owner=new OwnerStore(Path.Combine(i.StateDirectory,"owners")).Latest(id)?.Owner;var app=new Applicability(Path.Combine(i.StateDirectory,"applicability")).Current(id);ProcessIdentity? proc=null;if(d?.Proof is not null){try{proc=WindowsProof.Identity(d.Proof.Process.Pid);}catch{}}
if(d is not null)d=Freshness(d,owner,app,proc);
// Even a result that is still fresh is reported as Stale, because this session cannot show
// continuity with the earlier run.
if(d?.State==DiagnosticState.Verified)d=d with{State=DiagnosticState.Stale,Reason="Functional acquisition was verified then; continuous graph/source history is not established in this new Debug session"};
// The report includes the latest attempt and the latest non-functional result, and it always
// states that it grants no admission.
Evidence.Save(output,new{Endpoint=id,State=d?.State.ToString()??DiagnosticState.NotChecked.ToString(),Class=d?.EvidenceClass.ToString()??DiagnosticClass.None.ToString(),Last=d,LastAttempt=store.LastAttempt(id),LastBridgeHealth=store.Last(id,false),Applicability=app,ExclusiveInstance=d?.Connection?.Instance,ExclusiveInstanceLimitation="ABI1 capture diagnostics have no per-instance identity; ABI2 transport records it separately",PreservedAcrossAdmissionClear=false,GrantsAdmission=false});}}
/// <summary>
/// Digest hashes the compact serialization, not the indented Json options, so digests do not depend
/// on file formatting.
/// </summary>
static class Evidence{internal static readonly JsonSerializerOptions Json=new(){WriteIndented=true};internal static string Serialize<T>(T v)=>JsonSerializer.Serialize(v);internal static string Digest<T>(T v)=>Hash(Encoding.UTF8.GetBytes(Serialize(v)));
/// <summary>
/// The file is opened with shared write and delete access, so it can be hashed while another handle
/// has it open.
/// </summary>
internal static string Hash(byte[] b)=>Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();internal static string FileHash(string p){using var s=new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete);return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();}
internal static T Read<T>(string p)=>JsonSerializer.Deserialize<T>(System.IO.File.ReadAllText(p))??throw new IOException("Missing JSON value: "+p);
/// <summary>
/// Content goes to a unique pending file and is flushed to disk, then moved into place without
/// overwrite. An existing target makes the move throw, so saved files are never replaced or partly
/// visible.
/// </summary>
internal static void Save<T>(string p,T v){Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(p))!);var pending=p+".pending-"+Guid.NewGuid().ToString("N");using(var s=new FileStream(pending,FileMode.CreateNew,FileAccess.Write,FileShare.None)){JsonSerializer.Serialize(s,v,Json);s.Flush(true);}File.Move(pending,p,false);}
internal static void Require(bool b,string message){if(!b)throw new InvalidOperationException(message);}
internal static Tree Empty=>new(false,null,new SortedDictionary<string,Value>(),new SortedDictionary<string,Tree>());
/// <summary>
/// Type 1 holds one string with its NUL terminator; Multi (type 7) joins the strings with NUL and
/// ends with a double NUL; Dword (type 4) stores the four bytes of the integer.
/// </summary>
internal static Value Text(string s)=>new(1,Convert.ToBase64String(Encoding.Unicode.GetBytes(s+"\0")));
internal static Value Multi(string[] s)=>new(7,Convert.ToBase64String(Encoding.Unicode.GetBytes(string.Join('\0',s)+"\0\0")));
internal static Value Dword(uint n)=>new(4,Convert.ToBase64String(BitConverter.GetBytes(n)));
/// <summary>
/// The lookup ignores case. A missing name gives null, and two names that differ only in case make
/// SingleOrDefault throw.
/// </summary>
internal static Value? RegistryValue(Tree t,string n)=>t.Values.SingleOrDefault(x=>x.Key.Equals(n,StringComparison.OrdinalIgnoreCase)).Value;
/// <summary>
/// Returns a changed copy that keeps an existing key's casing. A null value removes the key. The
/// result is always marked as existing.
/// </summary>
internal static Tree Set(Tree t,string n,Value? v){var dict=new SortedDictionary<string,Value>(t.Values);var existing=t.Values.Keys.SingleOrDefault(k=>k.Equals(n,StringComparison.OrdinalIgnoreCase))??n;if(v is null)dict.Remove(existing);else dict[existing]=v;return t with{Exists=true,Values=dict};}}
}
