/*
 * Refreshes a Windows discovery record so that it binds to the current build, in two stages: a
 * sealed plan, then a commit. Prepare pins every dependency by hash and seals the plan with a
 * digest of itself. Commit re-checks the plan against disk and the live environment before each of
 * its steps. It writes review.json, started.json, discovery.json and committed.json in that order,
 * reusing any file that already holds identical content, so an interrupted run can be resumed.
 * Validate, InputPins and Pins let later consumers re-prove a committed refresh from those
 * receipts and return the file pins it depends on.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.Versioning;
namespace V40;
/// <summary>
/// Receipt written before the refreshed discovery, tying the operation id and seal to the
/// hash-pinned review copy of the plan.
/// </summary>
internal sealed record BindingRefreshStarted(int Schema,string Operation,string Seal,bool Fixture,FilePin Review);
/// <summary>
/// Final receipt, which also pins the refreshed discovery file and carries the fixed Status string.
/// </summary>
internal sealed record BindingRefreshCommit(int Schema,string Operation,string Seal,bool Fixture,FilePin Review,FilePin Discovery,string Status);
internal static class BindingRefresh
{
 /// <summary>
 /// Status reported for a committed refresh and required verbatim in every commit receipt.
 /// </summary>
 internal const string Status="CURRENT_BUILD_BINDING_NOT_PRIOR_LIVE_STRUCTURAL_QUALIFICATION";
 /// <summary>
 /// Strict read that rejects any JSON member the discovery type does not declare, so unknown fields
 /// cannot be dropped silently before the record is copied forward. Parse errors are rethrown as
 /// IOException.
 /// </summary>
 static WindowsDiscoveryInputs ReadPreimage(string path){try{return JsonSerializer.Deserialize<WindowsDiscoveryInputs>(File.ReadAllText(path),new JsonSerializerOptions{UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow})??throw new IOException("Discovery preimage absent");}catch(JsonException e){throw new IOException("Binding maintenance requires a fully understood discovery schema; preserve the original unchanged",e);}}
 /// <summary>
 /// Checks form only, without touching the file: the path must be fully qualified and Sha256 must
 /// be exactly 64 hex characters, the hex length of a SHA-256 digest, in either letter case.
 /// </summary>
 static void PinShape(FilePin pin)=>Evidence.Require(pin!=null&&!string.IsNullOrWhiteSpace(pin.Path)&&Path.IsPathFullyQualified(pin.Path)&&pin.Sha256?.Length==64&&pin.Sha256.All(Uri.IsHexDigit),"Malformed binding FilePin");
 /// <summary>
 /// Compares the file's current hash case-insensitively, so a pin stored in upper case still
 /// matches.
 /// </summary>
 internal static void Pin(FilePin pin){PinShape(pin);Evidence.Require(Evidence.FileHash(pin.Path).Equals(pin.Sha256,StringComparison.OrdinalIgnoreCase),"Binding dependency changed: "+pin.Path);}
 /// <summary>
 /// Requires only that both build strings are present. Comparing them is what decides UNCHANGED in
 /// Commit and Inspect.
 /// </summary>
 internal static void RequireBuild(string source,string target){Evidence.Require(source!=null&&target!=null,"Malformed diagnostic Windows metadata");}
 /// <summary>
 /// Fixed order matters, because VerifyPlan compares this array's serialization with a
 /// recomputation. Distinct drops repeated pins, so the count can be below seven.
 /// </summary>
 static FilePin[] Dependencies(FilePin source,WindowsDiscoveryInputs before,EngineCandidatePackage candidate,BindingEnvironment environment)=>new FilePin[]{source,before.NativeProbe,before.NativeDll,new(candidate.AdapterPath,candidate.AdapterSha256),new(candidate.InstallationPath,candidate.InstallationSha256),environment.PolicyServer,environment.EnumeratorServer,}.Distinct().ToArray();
 /// <summary>
 /// Produces a plan and writes nothing. The output path must not exist yet, because Commit creates
 /// it.
 /// </summary>
 internal static BindingRefreshPlan Prepare(FilePin source,EngineCandidatePackage candidate,string output,BindingEnvironment environment)
 {
  Pin(source);
  // Older discovery predates the refresh envelope but remains an immutable source; unsupported envelopes cause the enforced deserialization to throw.
  ReadPreimage(source.Path);
  // The typed read is separate from the strict preimage read above, and Before is taken from this
  // one.
  var before=WindowsDiscovery.Read(source.Path,environment.Fixture);RequireBuild(before.WindowsBuild,environment.Build);
  Evidence.Require(environment.Architecture=="X64" && environment.PolicyInterfaceAvailable && environment.EnumeratorAvailable,"Current native binding prerequisites unavailable");
  Evidence.Require(before.NativeDll.Path==candidate.ApoPath && before.NativeDll.Sha256==candidate.ApoSha256 && candidate.InstallationPath!=null && candidate.InstallationSha256!=null,"Binding must preserve exact maintained installed native package");
  Evidence.Require(!Directory.Exists(output)&&!File.Exists(output),"Unused binding maintenance output required");
  Evidence.Require(Path.IsPathFullyQualified(output),"Absolute binding output required");
  // A discovery that already carries an earlier refresh must still validate before it can be
  // refreshed again.
  if(before.BindingRefresh!=null)_=Validate(before,before.WindowsBuild,environment.Fixture);
  var deps=Dependencies(source,before,candidate,environment);foreach(var p in deps)Pin(p);
  // The seal is the digest of the plan with Seal empty, so any later edit to a sealed field
  // changes the recomputed digest.
  var plan=new BindingRefreshPlan(1,Guid.NewGuid().ToString("N"),source,before,candidate,environment,Path.GetFullPath(output),deps,"");return plan with{Seal=Evidence.Digest(plan with{Seal=""})};
 }
 /// <summary>
 /// Checks structure and the seal without hashing dependency files. Hash checks happen in Current
 /// and Pins.
 /// </summary>
 internal static void VerifyPlan(BindingRefreshPlan plan)
 {
  // Null parts are reported as an IOException before any member access can throw a
  // NullReferenceException.
  if(plan==null||plan.Source==null||plan.Before==null||plan.Candidate==null||plan.Environment==null||plan.Dependencies==null||plan.Before.NativeDll==null||plan.Before.NativeProbe==null||plan.Environment.PolicyServer==null||plan.Environment.EnumeratorServer==null)throw new IOException("Incomplete binding refresh proposal");
  Evidence.Require(plan.Schema==1&&Guid.TryParseExact(plan.Operation,"N",out _),"Malformed/unsupported binding refresh proposal");
  WindowsDiscovery.ValidateData(plan.Before);
  Evidence.Require(plan.Seal==Evidence.Digest(plan with{Seal=""}),"Binding proposal seal differs");
  RequireBuild(plan.Before.WindowsBuild,plan.Environment.Build);
  Evidence.Require(plan.Environment.Architecture=="X64" && plan.Environment.PolicyInterfaceAvailable && plan.Environment.EnumeratorAvailable,"Incomplete native binding observation");
  Evidence.Require(Path.IsPathFullyQualified(plan.OutputDirectory)&&Path.IsPathFullyQualified(plan.Source.Path),"Invalid binding paths");
  Evidence.Require(plan.Before.NativeDll.Path==plan.Candidate.ApoPath&&plan.Before.NativeDll.Sha256==plan.Candidate.ApoSha256&&plan.Candidate.InstallationPath!=null&&plan.Candidate.InstallationSha256!=null,"Binding candidate infrastructure differs");
  // A recomputed dependency list must serialize identically, so entries cannot be added, dropped,
  // reordered or swapped.
  Evidence.Require(Evidence.Serialize(plan.Dependencies)==Evidence.Serialize(Dependencies(plan.Source,plan.Before,plan.Candidate,plan.Environment)),"Binding dependencies incomplete or substituted");
  foreach(var p in plan.Dependencies)PinShape(p);
 }
 static string ReviewPath(BindingRefreshPlan p)=>Path.Combine(p.OutputDirectory,"review.json");
 static string DiscoveryPath(BindingRefreshPlan p)=>Path.Combine(p.OutputDirectory,"discovery.json");
 static string CommitPath(BindingRefreshPlan p)=>Path.Combine(p.OutputDirectory,"committed.json");
 /// <summary>
 /// The refreshed record is the old one with only WindowsBuild and BindingRefresh replaced.
 /// </summary>
 static WindowsDiscoveryInputs Next(BindingRefreshPlan p,FilePin review)=>p.Before with{WindowsBuild=p.Environment.Build,BindingRefresh=review};
 /// <summary>
 /// Revision and Build are blanked on both sides, so only those two may drift between prepare and
 /// commit. Any other prerequisite change forces a new prepare.
 /// </summary>
 static void SameEnvironment(BindingEnvironment expected,BindingEnvironment current){var a=Evidence.Serialize(expected with{Revision=0,Build=""});Evidence.Require(a==Evidence.Serialize(current with{Revision=0,Build=""}),"Current Windows binding prerequisites changed; prepare again");}
 /// <summary>
 /// Freshness gate repeated before each Commit step: plan integrity, dependency hashes, an
 /// identical source preimage and the same environment.
 /// </summary>
 static void Current(BindingRefreshPlan p,Func<BindingEnvironment> observe)
 {
  VerifyPlan(p);foreach(var d in p.Dependencies)Pin(d);
  Evidence.Require(Evidence.Serialize(ReadPreimage(p.Source.Path))==Evidence.Serialize(p.Before),"Exact binding preimage differs");
  SameEnvironment(p.Environment,observe());
 }
 /// <summary>
 /// The optional phase callback fires after each durable step, so an interruption can be injected
 /// between them.
 /// </summary>
 internal static EngineBindingRefreshResult Commit(BindingRefreshPlan plan,Func<BindingEnvironment> observe,Action<string>phase=null)
 {
  Current(plan,observe);
  // When the build is equal there is nothing to bind, and the source itself is returned with no
  // output directory created.
  if(plan.Before.WindowsBuild==plan.Environment.Build)return new EngineBindingRefreshResult(plan.Operation,"UNCHANGED",plan.Source.Path,plan.Source.Sha256,null);
  Directory.CreateDirectory(plan.OutputDirectory);
  // Exclusive handle held until the method returns, so a second Commit on the same output cannot
  // open the lock file concurrently.
  using var exclusive=new FileStream(Path.Combine(plan.OutputDirectory,"publication.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
  // An aborted.json marker permanently blocks resuming this output directory.
  Evidence.Require(!File.Exists(Path.Combine(plan.OutputDirectory,"aborted.json")),"Binding refresh was abandoned; prepare a new operation");
  var review=ReviewPath(plan);
  // Write-once pattern, repeated below: an existing file must match exactly, otherwise the
  // expected content is written.
  if(File.Exists(review))Evidence.Require(Evidence.Serialize(Evidence.Read<BindingRefreshPlan>(review))==Evidence.Serialize(plan),"Another binding intent owns this output");
  else Evidence.Save(review,plan);
  var rp=new FilePin(review,Evidence.FileHash(review));
  var started=new BindingRefreshStarted(1,plan.Operation,plan.Seal,plan.Environment.Fixture,rp);var sp=Path.Combine(plan.OutputDirectory,"started.json");
  if(File.Exists(sp))Evidence.Require(Evidence.Serialize(Evidence.Read<BindingRefreshStarted>(sp))==Evidence.Serialize(started),"Binding maintenance started identity differs");else Evidence.Save(sp,started);
  phase?.Invoke("Started");
  // Rechecked after started.json, because the environment or files may have changed while the
  // receipt was being written.
  Current(plan,observe);
  var next=Next(plan,rp);var dp=DiscoveryPath(plan);
  if(File.Exists(dp))Evidence.Require(Evidence.Serialize(Evidence.Read<WindowsDiscoveryInputs>(dp))==Evidence.Serialize(next),"Interrupted binding output differs; no overwrite");
  else Evidence.Save(dp,next);
  phase?.Invoke("DiscoveryWritten");
  Current(plan,observe);
  var dpin=new FilePin(dp,Evidence.FileHash(dp));
  var commit=new BindingRefreshCommit(1,plan.Operation,plan.Seal,plan.Environment.Fixture,rp,dpin,Status);var cp=CommitPath(plan);
  if(File.Exists(cp))Evidence.Require(Evidence.Serialize(Evidence.Read<BindingRefreshCommit>(cp))==Evidence.Serialize(commit),"Committed binding differs");else Evidence.Save(cp,commit);
  phase?.Invoke("Committed");
  // Re-derives the refreshed record through the same path consumers use, so a commit that would
  // fail validation throws here.
  _=Validate(next,plan.Environment.Build,plan.Environment.Fixture);
  return new EngineBindingRefreshResult(plan.Operation,Status,dpin.Path,dpin.Sha256,cp);
 }
 /// <summary>
 /// Reports the state from disk alone. It does not observe the live environment and changes
 /// nothing.
 /// </summary>
 internal static string Inspect(BindingRefreshPlan p)
 {
  VerifyPlan(p);
  if(p.Before.WindowsBuild==p.Environment.Build)return"UNCHANGED";
  if(!Directory.Exists(p.OutputDirectory))return"PREPARED_NOT_STARTED";
  // Presence of committed.json counts as finished only if the discovery it implies validates.
  // Otherwise this throws.
  if(File.Exists(CommitPath(p)))
  {_=Validate(Evidence.Read<WindowsDiscoveryInputs>(DiscoveryPath(p)),p.Environment.Build,p.Environment.Fixture);return Status;}
  return"INCOMPLETE_NOT_SELECTABLE; explicit publication-only Resume with original proposal and fresh prerequisites required";
 }
 /// <summary>
 /// A record with no refresh yields an empty pin set. Otherwise the whole record must equal what
 /// the pinned plan derives from it.
 /// </summary>
 internal static FilePin[] Validate(WindowsDiscoveryInputs input,string expectedBuild,bool allowFixture=false){var r=input.BindingRefresh;if(r==null)return[];var pins=Pins(r,expectedBuild,allowFixture);var p=Evidence.Read<BindingRefreshPlan>(r.Path);Evidence.Require(Evidence.Serialize(input)==Evidence.Serialize(Next(p,r)),"Refreshed binding altered infrastructure, restoration or scope");return pins;}
 /// <summary>
 /// Besides re-proving the refresh, every bound field of the endpoint input must equal what binding
 /// the derived discovery would produce, so the input cannot mix in another refresh's scope.
 /// </summary>
 internal static FilePin[] InputPins(WindowsInputs input){var r=input.BindingRefresh;if(r==null)return[];var pins=Pins(r,input.QualifiedBuild,input.FixtureBinding);var p=Evidence.Read<BindingRefreshPlan>(r.Path);var expected=WindowsDiscovery.Bind(Next(p,r),input.QualifiedEndpoint,input.StateDirectory,input.CurrentEndpointBinding,input.FixtureBinding);Evidence.Require(input.GenericDiscovery && input.NativeProbe==expected.NativeProbe && input.NativeDll==expected.NativeDll && input.IpcPayload==expected.IpcPayload && input.ActivationResearch==expected.ActivationResearch && input.NativeBeforeForeign==expected.NativeBeforeForeign && Evidence.Serialize(input.Recipes)==Evidence.Serialize(expected.Recipes) && Evidence.Serialize(input.BorrowedResources)==Evidence.Serialize(expected.BorrowedResources) && input.CandidateInstallation==new FilePin(p.Candidate.InstallationPath,p.Candidate.InstallationSha256),"Endpoint input borrowed another refreshed binding scope");return pins;}
 /// <summary>
 /// Full receipt check: plan, started and commit receipts, discovery content and dependency hashes.
 /// </summary>
 internal static FilePin[] Pins(FilePin review,string expectedBuild,bool allowFixture=false)
 {
  Pin(review);var plan=Evidence.Read<BindingRefreshPlan>(review.Path);VerifyPlan(plan);
  Evidence.Require(review.Path==ReviewPath(plan)&&plan.Environment.Build==expectedBuild,"Wrong binding identity/build");
  // Binding maintenance is a build-lifecycle mechanism. A controlled fixture can execute it, but its commit is a Fixture transition and must not become an ordinary structurally qualified Windows input/preprepared receipt.
  Evidence.Require(allowFixture || !plan.Environment.Fixture,"Controlled binding receipt cannot authorize Windows composition");
  // Rejects a plan whose build did not change, matching Commit's UNCHANGED path, which writes no
  // receipts.
  Evidence.Require(plan.Before.WindowsBuild!=plan.Environment.Build,"Unchanged binding cannot mint a new transition");
  // The policy and enumerator server pins are hash-checked at commit time but left out here, so
  // they are neither re-hashed nor returned.
  var deps=plan.Dependencies.Where(p=>p!=plan.Environment.PolicyServer && p!=plan.Environment.EnumeratorServer).ToArray();foreach(var p in deps)Pin(p);
  // Record equality compares every field, including the review pin passed in.
  var s=new BindingRefreshStarted(1,plan.Operation,plan.Seal,plan.Environment.Fixture,review);Evidence.Require(Evidence.Read<BindingRefreshStarted>(Path.Combine(plan.OutputDirectory,"started.json"))==s,"Binding started receipt differs");
  var commit=Evidence.Read<BindingRefreshCommit>(CommitPath(plan));Evidence.Require(commit.Schema==1&&commit.Operation==plan.Operation&&commit.Seal==plan.Seal&&commit.Fixture==plan.Environment.Fixture&&commit.Review==review&&commit.Status==Status&&commit.Discovery.Path==DiscoveryPath(plan),"Binding commit attribution differs");Pin(commit.Discovery);
  Evidence.Require(Evidence.Serialize(Evidence.Read<WindowsDiscoveryInputs>(commit.Discovery.Path))==Evidence.Serialize(Next(plan,review)),"Committed binding postcondition differs");
  // Returns the hash-checked dependencies plus review, discovery, commit and started pins, hashing
  // the last two from disk now.
  return deps.Concat([review,commit.Discovery,new FilePin(CommitPath(plan),Evidence.FileHash(CommitPath(plan))),new FilePin(Path.Combine(plan.OutputDirectory,"started.json"),Evidence.FileHash(Path.Combine(plan.OutputDirectory,"started.json")))]).Distinct().ToArray();
 }
}
