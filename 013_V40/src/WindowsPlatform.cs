/*
 * Reads and changes the Windows state of one qualified audio capture endpoint behind
 * IEndpointPlatform. Reads combine a pinned native probe process, the 64-bit HKLM registry and
 * NAudio's MMDevice enumerator into a CurrentState. Writes and rollbacks go through a
 * ResourceJournal and compare each registry value or tree with its reviewed before-state first.
 * BeginOperation or BeginPrecommitRestoration must run before Apply, Rollback or RetireResources,
 * and Preflight must store a policy object before Visibility can run. The created map, the active
 * plan and the executed eviction are shared by admission, reads, Apply and Rollback, and Dispose
 * releases the enumerator callback and the policy.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
namespace V40;

sealed partial class WindowsPlatform:IEndpointPlatform,IDisposable{
 /// <summary>
 /// Allow-list for InprocPath: a registration path that names any %VAR% outside this list is
 /// treated as having no usable path.
 /// </summary>
 static readonly string[] MachineVariables=["SystemRoot","windir","SystemDrive","ProgramFiles","ProgramFiles(x86)","ProgramW6432","CommonProgramFiles","CommonProgramFiles(x86)","CommonProgramW6432","ProgramData"];
 /// <summary>
 /// One enumerator serves the notification callback, default-role queries, state polling, disabled
 /// reads and capture opens, and Dispose releases it.
 /// </summary>
 readonly MMDeviceEnumerator enumerator=new();
 /// <summary>
 /// Resource authorities keyed case-insensitively by path. Admission methods and Apply add to it,
 /// Rollback and RetireResources remove from it, and ObserveResources reports its entries beside
 /// the owner's and borrowed ones.
 /// </summary>
 readonly Dictionary<string,ResourceAuthority> created=new(StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// Set by BeginOperation. Apply and Rollback require it, and RetireResources requires it when a
 /// plan retires anything.
 /// </summary>
 ResourceJournal? resourceJournal;
 /// <summary>
 /// Read by SelectInstallation and ReadCore for class-migration handling and completion references,
 /// so reads taken during an operation follow its plan.
 /// </summary>
 Plan?activePlan;
 /// <summary>
 /// When set, Rollback takes the failed-open directory, recorded tree after-states and created Fx
 /// security from this journal instead of the current one.
 /// </summary>
 ResourceJournal? priorRollbackJournal;
 readonly WindowsInputs inputs;
 readonly OwnerStore owners;
 readonly Callbacks callback;
 readonly ScopedRegistrySource registrySource;
 readonly PropertySourceInputs propertyInputs;
 /// <summary>
 /// Protected() refuses every mutation unless this is true. ReadCore also carries a consumed prior
 /// provider forward from an earlier read only in this mode.
 /// </summary>
 readonly bool protectedMode;
 /// <summary>
 /// Eviction bound and applied by Apply. Rollback undoes it, and BeginOperation clears it.
 /// </summary>
 ForeignProviderEndpointState? executedPrivate;
 static readonly Guid endpointVolumeProperty=new("9855c4cd-df8c-449c-a181-8191b68bd06c");
 /// <summary>
 /// The owner contract reaches propertyInputs before Callbacks is built, so property notices are
 /// filtered by it from the first notice. The truth book subscribes before the callback is
 /// registered, and startup retirement runs only when retireOnStartup is set.
 /// </summary>
 internal WindowsPlatform(WindowsInputs i,OwnerStore o,Applicability a,bool protectedMode=false,bool publishTruth=true,bool retireOnStartup=true){
  inputs=i;owners=o;Source=new(a,i.QualifiedEndpoint);var current=o.Latest(i.QualifiedEndpoint)?.Owner;propertyInputs=new(i.QualifiedEndpoint);propertyInputs.Update(current?.Contract);if(publishTruth){var truth=new TruthBook(Path.Combine(i.StateDirectory,"truth"));Source.Observed+=truth.SourceNotice;}this.protectedMode=protectedMode;callback=new(Source,propertyInputs);enumerator.RegisterEndpointNotificationCallback(callback);if(retireOnStartup)a.Startup([i.QualifiedEndpoint]);
  // Dependencies are the current owner's contract dependencies, or none without an owner, plus
  // three previous-generation entries: config used as Contract, COM and APO used as Shared. The
  // last argument is the candidate installation's class when one is configured.
  registrySource=new(i.QualifiedEndpoint,Source,i.EvidenceDirectory,RegistryHive.LocalMachine,null,[.. current is null?[]:ContractRoles.Dependencies(current.Contract.External,current.Contract.Contract),new(PriorGeneration.Config(i.QualifiedEndpoint),null,"Previous-generation restoration observation",DependencyUse.Contract),new(PriorGeneration.Com,null,"Previous-generation provider",DependencyUse.Shared),new(PriorGeneration.Apo,null,"Previous-generation provider",DependencyUse.Shared)],propertyInputs,inputs.CandidateInstallation==null?null:CandidateClassMigration.Read(inputs.CandidateInstallation).Class);
 }
internal void RequireSourceReady()=>registrySource.RequireReady();
/// <summary>
/// A recovery may only re-admit the endpoint's reference.pcm, with a creation receipt, created by
/// the original operation. Its serialized form must equal what the journal reads back from that
/// receipt. A later entry with the same path replaces an earlier one.
/// </summary>
internal void AdmitRecoveryResources(OperationRecoveryAuthority authority){
 Evidence.Require(authority.Endpoint==inputs.QualifiedEndpoint,"Recovery resource endpoint differs");
 foreach(var resource in authority.Created){
  Evidence.Require(resource.Path==Path.Combine(Structural.Data(authority.Endpoint),"reference.pcm")&&resource.CreationReceipt!=null&&resource.CreatorOperation==authority.OriginalOperation,"Recovery cannot borrow or transfer resource authority");
  Evidence.Require(Evidence.Serialize(ResourceJournal.ReadCreated(resource.CreationReceipt,authority.Endpoint,authority.OriginalOperation))==Evidence.Serialize(resource),"Recovery resource descriptor differs from durable result");
  created[resource.Path]=resource;
 }
}
public void AdmitPrecommitResources(Review review,ResourceAuthority[] resources)=>AdmitUncommittedResources(review,resources);
/// <summary>
/// Each resource must match a Create action in the plan that had no before-state, must be created
/// by this plan, and must serialize identically to the receipt read back from the journal.
/// </summary>
internal void AdmitUncommittedResources(Review review,ResourceAuthority[] resources){
 Evidence.Require(review.Plan.Endpoint==inputs.QualifiedEndpoint,"Uncommitted resource endpoint differs");
 foreach(var resource in resources){
  Evidence.Require(review.Plan.Mutation.Resources.Any(e=>e.Action=="Create"&&e.Path==resource.Path&&e.Before==null)&&resource.CreationReceipt!=null&&resource.CreatorOperation==review.Plan.Id,"Uncommitted resource cannot become borrowed or owned");
  Evidence.Require(Evidence.Serialize(ResourceJournal.ReadCreated(resource.CreationReceipt,review.Plan.Endpoint,review.Plan.Id))==Evidence.Serialize(resource),"Uncommitted resource receipt differs");
  created[resource.Path]=resource;
 }
}
/// <summary>
/// Adopts the recovery plan as active, so later reads apply its migration and completion
/// references. It marks the prior provider consumed when the recovery supports it, and ReadCore
/// keeps that mark in protected mode.
/// </summary>
public void BindRecoveryReview(Review review){
 Planner.VerifyContinuation(review);activePlan=review.Plan;
 Evidence.Require(review.Plan.Endpoint==inputs.QualifiedEndpoint,"Recovery operand scope differs");
 if(PriorProviderRecovery.Supports(review.Plan))registrySource.PriorProviderConsumed=true;
}
/// <summary>
/// The new journal receives this run's records. The journal over failedDirectory becomes the source
/// that Rollback consults for earlier recorded state.
/// </summary>
public void BeginPrecommitRestoration(Review review,string failedDirectory,string directory){
 BeginOperation(review,directory);priorRollbackJournal=new(review,failedDirectory,null);
}
/// <summary>
/// For a quiescent mutation, the whole reviewed plan and its rule text are written to the journal
/// as a write-ahead record before any change is made.
/// </summary>
public void BeginOperation(Review review,string directory){
 activePlan=review.Plan;executedPrivate=null;resourceJournal=new(review,directory,null);
 if(review.Plan.Mutation.Quiescent)resourceJournal.Record("QuiescentWriteAhead",new{review.Plan.Id,review.PlanHash,review.Plan.Endpoint,review.Plan.Kind,review.Plan.Before,review.Plan.External,review.Plan.Contract,review.Plan.Mutation,review.Plan.Pins,rule="Exact prior reviewed edits only; no ownership commit or mutation replay",review.Plan.Mutation.Resources});
}
/// <summary>
/// Does nothing without a provider eviction. It checks through a store built with false, the same
/// form Apply binds with, while Apply performs its writes through a store built with true.
/// </summary>
public void ValidatePrivate(Plan plan,bool before){
 if(plan.ProviderEviction is not{} eviction)return;var store=new WindowsForeignPrivateStore(false,null);
 if(before)ForeignPrivateExecution.RequireBefore(eviction,store);else ForeignPrivateExecution.RequireAfter(eviction,store);
}
internal bool SourceReady=>registrySource.Ready;
public SourceAccounting Source{get;}
/// <summary>
/// Forces an extended-length path. For example, C:\e\x.json becomes \\?\C:\e\x.json,
/// \\srv\share\x.json becomes \\?\UNC\srv\share\x.json, and a path already starting with \\?\ is
/// returned unchanged.
/// </summary>
internal static string NativeOutputPath(string path){var full=Path.GetFullPath(path);if(full.StartsWith(@"\\?\",StringComparison.Ordinal))return full;if(!full.StartsWith(@"\\",StringComparison.Ordinal))return@"\\?\"+full;return@"\\?\UNC\"+full[2..];}
/// <summary>
/// Checks the probe's hash before every run and writes to a fresh GUID-named file, so each call
/// parses only its own output. The process record goes beside that file with a .process.json
/// suffix.
/// </summary>
internal JsonObject Device(string id,CancellationToken cancellation=default,bool allowAbsent=false){
 Core.GuidOf(id);Evidence.Require(Evidence.FileHash(inputs.NativeProbe.Path)==inputs.NativeProbe.Sha256,"Pinned exact native observer changed");var output=Path.Combine(inputs.EvidenceDirectory,"native-exact-"+Guid.NewGuid().ToString("N")+".json");Directory.CreateDirectory(inputs.EvidenceDirectory);
 var start=new ProcessStartInfo(inputs.NativeProbe.Path){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=inputs.Repository};foreach(var arg in new[]{"inventory-exact",id,NativeOutputPath(output)})start.ArgumentList.Add(arg);NativeReadProcess.Run(start,output+".process.json",cancellation);
 return ExactDevice(JsonNode.Parse(File.ReadAllText(output))!.AsObject(),id,allowAbsent);
}
/// <summary>
/// With allowAbsent, an empty endpoints array plus absentEndpoint equal to id yields a synthetic
/// object with state 4 and mmDeviceAbsent set. In every other case there must be exactly one
/// endpoint with this id and no absentEndpoint.
/// </summary>
internal static JsonObject ExactDevice(JsonObject result,string id,bool allowAbsent){
 Core.GuidOf(id);
 if(result["endpoints"]?.AsArray() is not{} a)throw new IOException("Exact native endpoint receipt missing");
 if(allowAbsent&&a.Count==0&&result["absentEndpoint"]?.GetValue<string>()==id)return new(){["id"]=id,["state"]=4,["mmDeviceAbsent"]=true};
 Evidence.Require(a.Count==1&&a[0]?["id"]?.GetValue<string>()==id&&result["absentEndpoint"]==null,"Current exact MMDevice absent or receipt identity differs");
 return a[0]!.AsObject();
}
public CurrentState Read(string id)=>ReadCore(id,false);
/// <summary>
/// Reads in presentation mode, so an absent device is allowed, then insists the endpoint really is
/// absent.
/// </summary>
public CurrentState ReadAbsent(string id){var state=ReadCore(id,true);Evidence.Require(ForgetAbsentEndpoint.Absent(state.Contract.Device),"Exact endpoint is present; Forget does not apply");return state;}
/// <summary>
/// Selection order: during a class migration, the migration witness wins once any attachment slot
/// in Fx already holds the {08599fd6…} class. Otherwise, when a candidate is configured but the
/// owner's DLL differs from the native DLL, the owner must pair candidate class {08599fd6…} with
/// owner class {10c42b04…}, and the owner's own witness is used. With nothing selected, the native
/// DLL and class {10c42b04…} apply, with no candidate pin.
/// </summary>
private (string CandidateClass,FilePin Native,FilePin? Candidate) SelectInstallation(Tree fx,EndpointOwner? owner){
 var selected=inputs.CandidateInstallation;
 if(activePlan?.ClassMigration is{} migration&&fx.Values.Keys.Where(ForeignDisplacement.Attachment).Any(slot=>RegistryState.Text(fx,slot)=="{08599fd6-4a89-4b97-b9c9-75402589dc70}"))selected=migration.Witness;
 else if(selected!=null&&owner!=null&&owner.Shared.DllPath!=inputs.NativeDll.Path){
  Evidence.Require(CandidateClassMigration.Read(selected).Class=="{08599fd6-4a89-4b97-b9c9-75402589dc70}"&&CandidateProfile.OwnerClass(owner)=="{10c42b04-4722-4c8a-9d21-4b4e34420001}","Selected owner requires its exact B-bound composition; no package authority transfer");
  selected=CandidateClassMigration.WitnessFor(owner.Shared);
 }
 if(selected==null)return("{10c42b04-4722-4c8a-9d21-4b4e34420001}",inputs.NativeDll,null);
 var installation=CandidateClassMigration.Read(selected);return(CandidateProfile.ClassOf(installation.Class),new(installation.DllPath,installation.DllSha256),selected);
}
/// <summary>
/// Does nothing without a migration. The existing installation's COM, APO and DLL hash must still
/// equal plan.Before, and the installed {08599fd6…} COM and APO must equal the witness. Apply
/// repeats this check just before writing the placement slot.
/// </summary>
public void ValidateClassMigration(Plan plan){
 if(plan.ClassMigration is not{} migration)return;CandidateClassMigration.Verify(plan);
 migration.RequireTargetComposition(inputs.CandidateInstallation,inputs.NativeDll);CandidateConstruction.VerifyWindowsInstallation(migration.Installation);
 using var root=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64);
 Evidence.Require(RegistryState.Equal(RegistryState.Read(root,Structural.Com),plan.Before.Contract.Snapshot.Com)&&RegistryState.Equal(RegistryState.Read(root,Structural.Apo),plan.Before.Contract.Snapshot.Apo)&&Evidence.FileHash(plan.Before.Shared.DllPath)==plan.Before.Shared.DllHash,"Existing A installation changed during owned migration");
 Evidence.Require(RegistryState.Equal(RegistryState.Read(root,Structural.ComFor("{08599fd6-4a89-4b97-b9c9-75402589dc70}")),migration.Installation.Com)&&RegistryState.Equal(RegistryState.Read(root,Structural.ApoFor("{08599fd6-4a89-4b97-b9c9-75402589dc70}")),migration.Installation.Apo),"Installed B COM/APO differs from reviewed witness");
}
internal CurrentState ReadForPresentation(string id,CancellationToken cancellation=default)=>ReadCore(id,true,cancellation);
/// <summary>
/// Order matters. The device read comes first, and in presentation mode an absent device is
/// allowed. The installation selection decides which COM and APO keys are read, and its DLL must
/// hash to the pinned value before a snapshot is built.
/// </summary>
CurrentState ReadCore(string id,bool presentation,CancellationToken cancellation=default){
  using var root=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64);NorreVioEngine.TraceLatency("Device.Begin",id,inputs.StateDirectory);var device=Device(id,cancellation,presentation);NorreVioEngine.TraceLatency("Device.End",id,inputs.StateDirectory);
 var fx=RegistryState.Read(root,Structural.Fx(id));var config=RegistryState.Read(root,Structural.Config(id));
 var publication=owners.Latest(id);var current=publication?.Owner;
 NorreVioEngine.TraceLatency("Installation.Begin",id,inputs.StateDirectory);var selectedInstallation=SelectInstallation(fx,current);NorreVioEngine.TraceLatency("Installation.End",id,inputs.StateDirectory);var com=RegistryState.Read(root,Structural.ComFor(selectedInstallation.CandidateClass));var apo=RegistryState.Read(root,Structural.ApoFor(selectedInstallation.CandidateClass));
 var properties=RegistryState.Read(root,EffectPolicyIntent.PropertiesPath(id));
 var binary=Evidence.FileHash(selectedInstallation.Native.Path);Evidence.Require(binary==selectedInstallation.Native.Sha256,"Installed native binary differs from reviewed candidate");
 // Role text comes from Fx slot ,5, then slot ,1, and is empty if neither holds text.
 var role=RegistryState.Text(fx,"{d04e05a6-594b-4fb6-a80d-01af5eed7d1d},5")??RegistryState.Text(fx,"{d04e05a6-594b-4fb6-a80d-01af5eed7d1d},1")??"";
 // The timestamp is the last boot time derived from uptime: UtcNow minus TickCount64 milliseconds.
 // CandidateClass stays null for the default {10c42b04…} class.
 var snapshot=new Snapshot(id,fx,com,apo,config,binary.ToUpperInvariant(),role,DateTime.UtcNow-TimeSpan.FromMilliseconds(Environment.TickCount64)){CandidateClass=selectedInstallation.CandidateClass=="{10c42b04-4722-4c8a-9d21-4b4e34420001}"?null:selectedInstallation.CandidateClass};
 // Recomputed on every read. The flag is true when a prior generation is attached now, or in
 // protected mode when an earlier read already set it.
 registrySource.PriorProviderConsumed=PriorGeneration.Attached(new ContractState(device,snapshot,properties))||protectedMode&&registrySource.PriorProviderConsumed;
 snapshot=snapshot with{PriorProvider=registrySource.PriorProviderConsumed?ReadPrior(root,id):null};
 var foundation=CandidateNativeBaseline.ObservationReferences(inputs,id).Concat(CandidateNativeBaseline.CompletionReferences(activePlan,id));
 // Joins observation and completion references with the prior provider's references when one is
 // read, then drops nulls and duplicates ignoring case.
 var restorationReferences=foundation.Concat(snapshot.PriorProvider is{} prior?new[]{"{E13147F3-CAC7-4EF1-8D37-5A231D90B737}",RegistryState.Text(prior.Config,"OriginalSfx")}:[]).Where(x=>x!=null).Select(x=>x!).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
 // Technical discovery runs first, and recorded capture-open failures are merged into its result
 // afterwards.
 NorreVioEngine.TraceLatency("Technical.Begin",id,inputs.StateDirectory);var technical=Technical(device,snapshot,root,restorationReferences);technical=WithOpenFailures(technical,inputs.StateDirectory,id);NorreVioEngine.TraceLatency("Technical.End",id,inputs.StateDirectory);
 var currentSnapshot=new ContractState(device,snapshot,properties,technical);_=Evidence.Digest(new{com,apo,binary});
 // Collects every capture endpoint whose FxProperties slot ,5, ,1 or ,6 names the selected class,
 // written as a full capture id with the same {0.0.1.00000000}. prefix that Callbacks recognises.
 var ancestry=new List<string>();using(var capture=root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio\Capture")){if(capture!=null)foreach(var candidate in capture.GetSubKeyNames()){using var key=capture.OpenSubKey(candidate+@"\FxProperties");if(key!=null&&new[]{"{d04e05a6-594b-4fb6-a80d-01af5eed7d1d},5","{d04e05a6-594b-4fb6-a80d-01af5eed7d1d},1","{d04e05a6-594b-4fb6-a80d-01af5eed7d1d},6"}.Any(name=>key.GetValue(name) is string value&&value.Equals(selectedInstallation.CandidateClass,StringComparison.OrdinalIgnoreCase)))ancestry.Add("{0.0.1.00000000}."+candidate);}}
 // Consumers are sorted, so the same set of endpoints always gives the same order.
 NorreVioEngine.TraceLatency("Shared.Begin",id,inputs.StateDirectory);var observedShared=CandidateConstruction.Observe(selectedInstallation.Candidate,selectedInstallation.Native,com,apo,[.. ancestry.Order()]);
 // During a migration to the {08599fd6…} class, the migration's shared record is used with today's
 // consumers. Otherwise RetainedShared combines the current owner with the observation.
 if(activePlan?.ClassMigration is{} sharedMigration&&selectedInstallation.CandidateClass=="{08599fd6-4a89-4b97-b9c9-75402589dc70}")observedShared=sharedMigration.Shared with{Consumers=[.. ancestry.Order()]};
 else observedShared=CandidateClassMigration.RetainedShared(current,observedShared);
 NorreVioEngine.TraceLatency("Shared.End",id,inputs.StateDirectory);
 // When defaults are preserved, the bindings are captured once and the role mask is derived from
 // them rather than queried separately.
 var correctedDefaults=ResearchActivation.PreserveDefaults(inputs)?DefaultBindings():null;
 var foreignHistory=publication?.ForeignHistory;
 // Refreshes the filter that the notification callback uses, so property notices follow the latest
 // owner contract.
 propertyInputs.Update(current?.Contract);
 var resources=ObserveResources(id,presentation);
 return new CurrentState(currentSnapshot,current,observedShared,resources,0,Source.Continuity,correctedDefaults==null?DefaultRoles(id):DefaultRolePreservation.Mask(correctedDefaults,id),correctedDefaults){ForeignHistory=foreignHistory,PriorProvider=PriorGeneration.Observe(inputs.PriorGenerationStateDirectories??[],currentSnapshot)};
}
/// <summary>
/// Hashes the expanded InprocServer32 default path only when that file exists. A missing path or a
/// missing file both give an empty hash string.
/// </summary>
internal static PriorProviderSurface ReadPrior(RegistryKey root,string id){var com=RegistryState.Read(root,PriorGeneration.Com);var apo=RegistryState.Read(root,PriorGeneration.Apo);var config=RegistryState.Read(root,PriorGeneration.Config(id));var path=RegistryState.Text(com.Children.GetValueOrDefault("InprocServer32")??Evidence.Empty,"");if(path!=null)path=Environment.ExpandEnvironmentVariables(path);return new(com,apo,config,path!=null&&File.Exists(path)?Evidence.FileHash(path).ToUpperInvariant():"");}
internal bool ConsumesPriorProvider=>registrySource.PriorProviderConsumed;
/// <summary>
/// Sets bit (int)role for each role whose default capture endpoint is this one; a COMException with
/// that HResult leaves the bit clear. For example, defaults for Console (0) and Communications (2)
/// give mask 0b101, which is 5.
/// </summary>
internal int DefaultRoles(string endpoint){int mask=0;foreach(Role role in Enum.GetValues<Role>()){try{using var device=enumerator.GetDefaultAudioEndpoint(DataFlow.Capture,role);if(device.ID==endpoint)mask|=1<<(int)role;}catch(COMException ex)when(ex.HResult==unchecked((int)0x80070490)){}}return mask;}
/// <summary>
/// Produces one entry per flow and role, Capture then Render, with a null id where a query raises
/// that HResult.
/// </summary>
internal DefaultRoleBinding[] DefaultBindings(){var bindings=new List<DefaultRoleBinding>();foreach(DataFlow flow in new[]{DataFlow.Capture,DataFlow.Render})foreach(Role role in Enum.GetValues<Role>()){string? id=null;try{using var device=enumerator.GetDefaultAudioEndpoint(flow,role);id=device.ID;}catch(COMException ex)when(ex.HResult==unchecked((int)0x80070490)){}bindings.Add(new(flow.ToString(),(int)role,id));}return[.. bindings];}
/// <summary>
/// Uses the first driver value in the ancestry. It is trusted only as a bare *.inf file name under
/// the Windows INF folder, and without readable INF text a ranking problem is recorded.
/// </summary>
internal static TechnicalObservation Technical(JsonObject d,Snapshot snapshot,RegistryKey root,string[]? restorationReferences=null){var ancestry=d["ancestry"];var inf=ancestry?.AsArray().Select(n=>n?["driver"]?["value"]?.GetValue<string>()).FirstOrDefault(s=>s!=null);string? infPath=null,infText=null,infHash=null;var rankingProblems=new List<string>();if(inf!=null&&Path.GetFileName(inf)==inf&&inf.EndsWith(".inf",StringComparison.OrdinalIgnoreCase)){infPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"INF",inf);if(File.Exists(infPath)){infText=File.ReadAllText(infPath);infHash=Evidence.FileHash(infPath);}}if(infText==null)rankingProblems.Add("Installed INF unavailable: interface ranking unknown");
// Candidates are the Fx values under the {d04e05a6…} prefix, the current child and the restoration
// references. Non-GUID text and the empty GUID are dropped, and duplicates are removed ignoring
// case.
var implementations=new List<EffectImplementation>();foreach(var clsid in snapshot.Fx.Values.Where(x=>x.Key.StartsWith("{d04e05a6-594b-4fb6-a80d-01af5eed7d1d}",StringComparison.OrdinalIgnoreCase)).Select(x=>RegistryState.Text(snapshot.Fx,x.Key)).Append(CandidateProfile.CurrentChild(snapshot)).Concat(restorationReferences??[]).Where(x=>Guid.TryParse(x,out var guid)&&guid!=Guid.Empty).Distinct(StringComparer.OrdinalIgnoreCase)){
 var registration=RegistryState.Read(root,@"SOFTWARE\Classes\CLSID\"+clsid);var binary=InprocPath(registration);var registered=binary!=null&&File.Exists(binary);var system=registered&&SystemComponent(binary!);var declared=infText!=null&&TechnicalDiscovery.DeclaresEffect(infText,clsid);
 // A component the INF does not declare and that is not a system component keeps this problem
 // unless a device-isolated registration replaces it.
 string?deviceIsolatedKey=null,deviceIsolatedEvidence=null,problem=declared||system?null:"Unproven foreign component requires explicit Replace authority";
 // Only tried when there is no usable global registration and Fx slot clsid,100 holds an
 // SWD\DRIVERENUM\ instance path without "..".
 if(!registered&&RegistryState.Text(snapshot.Fx,clsid+",100") is{} childRuntime&&childRuntime.StartsWith(@"SWD\DRIVERENUM\",StringComparison.OrdinalIgnoreCase)&&!childRuntime.Contains("..")){
  var subsystem="SYSTEM\\CurrentControlSet\\Enum\\"+childRuntime+"\\Device Parameters";var localRegistration=RegistryState.Read(root,subsystem+@"\Classes\CLSID\"+clsid);
  // Falls back to the driver class key, and only for a Driver value shaped like a GUID, a
  // backslash and exactly four ASCII digits.
  if(!localRegistration.Exists){using var device=root.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\"+childRuntime);var driver=device?.GetValue("Driver",null,RegistryValueOptions.DoNotExpandEnvironmentNames) as string;var parts=driver?.Split('\\');if(parts?.Length==2&&Guid.TryParse(parts[0],out _)&&parts[1].Length==4&&parts[1].All(char.IsAsciiDigit)){subsystem="SYSTEM\\CurrentControlSet\\Control\\Class\\"+driver;localRegistration=RegistryState.Read(root,subsystem+@"\Classes\CLSID\"+clsid);}}
  // A device-isolated binary replaces the global one for hashing and identity, but the component
  // still carries a problem.
  var localBinary=InprocPath(localRegistration);if(localRegistration.Exists&&localBinary!=null&&File.Exists(localBinary)){binary=localBinary;deviceIsolatedKey=subsystem;deviceIsolatedEvidence=Evidence.Digest(localRegistration);problem="Current device-isolated registration found; delegation through the installed native APO's unscoped CoCreateInstance is not established by the reviewed preservation primitive";}
 }
 var hash=binary==null||!File.Exists(binary)?null:Evidence.FileHash(binary).ToUpperInvariant();
 // Registered needs both the CLSID key and an existing binary.
 implementations.Add(new(clsid,hash,registration.Exists&registered,declared,system,problem,deviceIsolatedKey,deviceIsolatedEvidence){Identity=ProviderIdentity.Observe(binary,hash)});}
 return new TechnicalObservation(TechnicalDiscovery.Interfaces(infText??""),[.. implementations],infPath,infHash,[.. rankingProblems]);
}
/// <summary>
/// Returns the input unchanged when nothing is recorded. Otherwise each empty array becomes null,
/// and each unreadable record name becomes a problem message.
/// </summary>
internal static TechnicalObservation WithOpenFailures(TechnicalObservation technical,string stateDirectory,string endpoint){
 var(failures,problems)=OpenFailures.Read(stateDirectory,endpoint);return failures.Length==0&&problems.Length==0?technical:technical with{OpenFailures=failures.Length==0?null:failures,OpenFailureProblems=problems.Length==0?null:[.. problems.Select(name=>$"Unreadable capture-open failure record ignored: {name}")]};
}
/// <summary>
/// Takes the default value of InprocServer32 and expands it only when every %VAR% in it is
/// allow-listed. For example, %SystemRoot%\System32\a.dll expands, while %USERPROFILE%\a.dll gives
/// null.
/// </summary>
internal static string? InprocPath(Tree registration){var raw=RegistryState.PathText(registration.Children.GetValueOrDefault("InprocServer32")??Evidence.Empty,"");if(raw==null)return null;var names=Regex.Matches(raw,"%([^%]+)%").Select(m=>m.Groups[1].Value).ToArray();if(!names.All(n=>MachineVariables.Contains(n,StringComparer.OrdinalIgnoreCase)))return null;var value=Environment.ExpandEnvironmentVariables(raw);return value;}
/// <summary>
/// True only for an existing, non-reparse file directly inside Windows\System32, not in a
/// subfolder, whose owner SID equals the literal. An ACL read that fails with an I/O, access or
/// security error gives false.
/// </summary>
internal static bool SystemComponent(string binary){
 var full=Path.GetFullPath(binary);
 var installation=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"System32");
 if(!string.Equals(Path.GetDirectoryName(full),installation,StringComparison.OrdinalIgnoreCase)||!File.Exists(full)||(File.GetAttributes(full)&FileAttributes.ReparsePoint)!=0)return false;
 try{var owner=new FileInfo(full).GetAccessControl(AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier));return owner?.Value=="S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or System.Security.SecurityException){return false;}
 }
/// <summary>
/// Tests only whether the APO key exists; it does not compare any of its contents.
/// </summary>
internal static bool ForeignApoRegistered(string clsid){using var root=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64);return RegistryState.Read(root,$"SOFTWARE\\Classes\\AudioEngine\\AudioProcessingObjects\\{clsid}").Exists;}
public ResourceAuthority[] Resources(string id)=>ObserveResources(id,false);
/// <summary>Resources now present for the endpoint: its owner's, this operation's created and its borrowed ones, each
/// returned as its recorded authority while the file still has that exact identity, length and body, otherwise as an
/// unattributed observation. A presentation read skips files it cannot observe.</summary>
ResourceAuthority[] ObserveResources(string id,bool presentation){
 // On duplicate paths the last entry wins, so a borrowed entry beats a created one, and a created
 // one beats the owner's.
 var known=(owners.Latest(id)?.Owner?.Resources??[]).Concat(created.Values).Concat(inputs.BorrowedResources)
  .GroupBy(r=>r.Path,StringComparer.OrdinalIgnoreCase).Select(g=>g.Last()).ToArray();
 var result=new List<ResourceAuthority>();
 foreach(var r in known){
  // A missing file is left out rather than reported.
  if(!File.Exists(r.Path))continue;
  ResourceFileObservation o;
  try{o=IpcResources.ObserveExact(r.Path);}
  catch(Exception e)when(presentation&&e is IOException or System.ComponentModel.Win32Exception or UnauthorizedAccessException){continue;}
  // A recorded authority keeps its attribution only when length and hash match, and when the file
  // identity also matches if one was recorded.
  bool same=o.Length==r.Length&&o.StableHash==r.StableHash&&(r.FileIdentity is null||o.FileIdentity==r.FileIdentity);
  // Changed content is reported as an unattributed observation with the observed hash, length and
  // identity.
  result.Add(same?r:new ResourceAuthority(r.Path,ProvenanceKind.Unattributed,o.StableHash,o.Length,"",null,o.FileIdentity));
 }
 return [.. result.OrderBy(r=>r.Path,StringComparer.OrdinalIgnoreCase)];
}
/// <summary>
/// Creates the COM object by CLSID and requires the IPolicyConfig interface. On any failure it
/// releases whatever was created and rethrows.
/// </summary>
internal static IPolicyConfig AcquirePolicy(){object? instance=null;try{instance=Activator.CreateInstance(Type.GetTypeFromCLSID(new("870af99c-171d-4f9e-af0d-e63df40c2bc9"),true)!)!;return instance as IPolicyConfig??throw new InvalidCastException("Required IPolicyConfig IID is unavailable");}catch{if(instance!=null&&Marshal.IsComObject(instance))Marshal.ReleaseComObject(instance);throw;}}
/// <summary>
/// Never throws. Checks run in this order: qualification and default policy, endpoint, mechanism,
/// live defaults, source readiness, then acquisition. Any exception becomes a false result whose
/// reason holds the type name and HRESULT as eight hex digits.
/// </summary>
internal static bool PreflightCore(WindowsInputs input,ActivationStrategy strategy,Func<int> defaults,Action sourceReady,Func<IPolicyConfig> acquire,out IPolicyConfig? selected,out string reason){
 selected=null;try{
  var qualification=ResearchActivation.Qualification(input);Evidence.Require(strategy.Qualification==qualification&&strategy.PreserveDefaultRoles==ResearchActivation.PreserveDefaults(input),"Reviewed activation qualification/default-role policy differs from exact inputs");Evidence.Require(strategy.Endpoint==input.QualifiedEndpoint,"Reviewed activation endpoint differs from exact current inputs");Evidence.Require(strategy.Mechanism=="IPolicyConfig.SetEndpointVisibility","Unsupported activation mechanism");Evidence.Require(defaults()==0||strategy.PreserveDefaultRoles,"Cycling a current default capture role needs exact routing preservation/review");
  sourceReady();selected=acquire()??throw new IOException("Required IPolicyConfig interface is unavailable");
  reason="Current activation interface available; execution and native postconditions remain required";return true;
 }catch(Exception x){selected=null;reason="Activation prerequisite unavailable: "+x.GetType().Name+" (0x"+x.HResult.ToString("X8")+"): "+x.Message;return false;}
}
/// <summary>
/// Releases the policy held from an earlier preflight first, then keeps the new one, which is null
/// when preflight fails.
/// </summary>
public bool Preflight(ActivationStrategy strategy,out string reason){if(policy!=null){Marshal.FinalReleaseComObject(policy);policy=null;}var ready=PreflightCore(inputs,strategy,()=>DefaultRoles(strategy.Endpoint),registrySource.RequireReady,AcquirePolicy,out var p,out reason);policy=p;return ready;}
/// <summary>
/// Mutation needs both protected mode and an administrator token.
/// </summary>
IPolicyConfig? policy;void Protected(){Evidence.Require(protectedMode,"Read-only adapter cannot mutate");using var identity=WindowsIdentity.GetCurrent();Evidence.Require(new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator),"Protected worker requires UAC administrative token");}
public void RequireExecutionAuthority()=>Protected();
/// <summary>
/// Order: checks, private eviction, resource creation, tree edits, value edits, then Fx retirement.
/// Every tree or value is compared with its before-state immediately before writing, and each write
/// sits between journal intent and result records and phase reports. When a value's key is missing,
/// its creation is journaled as well.
/// </summary>
public void Apply(Plan p,Action<string>phase){Protected();ValidateClassMigration(p);ResearchActivation.RequireOperation(inputs,p.Kind);if(p.Mutation.Quiescent)QuiescentRollback.RequireMutation(p,State(p.Endpoint));using var root=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64);Evidence.Require(resourceJournal!=null,"Durable operation resource journal required");if(p.ProviderEviction is{} eviction){executedPrivate=ForeignPrivateExecution.Bind(eviction,new WindowsForeignPrivateStore(false,null));ForeignPrivateExecution.Apply(executedPrivate,new WindowsForeignPrivateStore(true,null),(name,data)=>{resourceJournal.Record(name,data);phase(name);});}foreach(var resource in p.Mutation.Resources.Where(r=>r.Action=="Create")){phase("ResourceCreateRequested");created[resource.Path]=resourceJournal.Create(resource,false);phase("ResourceCreated");}foreach(var edit in p.Mutation.Trees){Evidence.Require(RegistryState.Equal(RegistryState.Read(root,edit.Path),edit.Before),"Immediate config CAS failed");resourceJournal.RegistryIntent(edit);phase("ConfigWriteRequested");WriteTree(root,edit.Path,edit.After);resourceJournal.RegistryResult(edit,RegistryState.Read(root,edit.Path));phase("ConfigWritten");}foreach(var edit in p.Mutation.Values){if(p.ClassMigration!=null&&edit.Path==Structural.Fx(p.Endpoint)&&edit.Name==Structural.PlacementSlot(p.Contract!.Placement))ValidateClassMigration(p);var createdByPlan=!RegistryState.Read(root,edit.Path).Exists;if(createdByPlan)resourceJournal.Record("RegistryKeyCreateIntent",new{edit});using var key=RegistryState.OpenForRestore(root,edit.Path);if(createdByPlan)resourceJournal.Record("RegistryKeyCreated",new{edit,before=RegistryState.Read(root,edit.Path)});Evidence.Require(RegistryState.Get(key,edit.Name)==edit.Before,"Immediate value CAS failed: "+edit.Name);resourceJournal.RegistryIntent(edit);phase("ValueWriteRequested");RegistryState.Set(key,edit.Name,edit.After);key.Flush();resourceJournal.RegistryResult(edit,RegistryState.Read(root,edit.Path));phase("ValueWritten");}
 // The key's recorded before security is the expected security that DeleteCreatedKey compares
 // against.
 if(CreatedRegistryKeys.RetiresFx(p))DeleteCreatedKey(root,Structural.Fx(p.Endpoint),p.Before.Contract.Snapshot.Fx.Security,resourceJournal,phase,"Remove");
}
 /// <summary>
 /// Deletes only an empty key whose security equals the recorded one. A key with any values or
 /// subkeys, or one that DeleteForRestore declines, is kept and journaled as retained rather than
 /// treated as failure.
 /// </summary>
 static void DeleteCreatedKey(RegistryKey root,string path,string expectedSecurity,ResourceJournal journal,Action<string> phase,string kind){
  var before=RegistryState.Read(root,path);if(!before.Exists)return;Evidence.Require(expectedSecurity!=null&&before.Security==expectedSecurity,kind+" created-key deletion CAS failed: security differs from the recorded creation security");
  if(before.Values.Count!=0||before.Children.Count!=0){
   journal.Record(kind+"KeyRetained",new{path,before,reason="Content NorreVio did not write is present; key kept"});phase(kind+"KeyRetained");return;
  }
  journal.Record(kind+"KeyDeleteIntent",new{path,before});phase(kind+"KeyDeleteRequested");
  var deleted=RegistryState.DeleteForRestore(root,path,expectedSecurity);var afterKey=RegistryState.Read(root,path);journal.Record(kind+(deleted?"KeyDeleteResult":"KeyRetained"),new{path,before=afterKey,reason=deleted?(string?)null:"Content NorreVio did not write appeared before deletion; key kept"});
  if(!deleted){phase(kind+"KeyRetained");return;}
  Evidence.Require(!afterKey.Exists,kind+" created-key deletion readback differs");phase(kind+"KeyDeleted");
 }
 /// <summary>
 /// A target that does not exist deletes the subtree, which is not an error when it is already
 /// gone. Otherwise subkeys must already match, values outside the target are removed, and every
 /// target value is set.
 /// </summary>
 static void WriteTree(RegistryKey root,string path,Tree tree){
  if(!tree.Exists){root.DeleteSubKeyTree(path,false);return;}Evidence.Require(Evidence.Serialize(RegistryState.Read(root,path).Children)==Evidence.Serialize(tree.Children),"Endpoint configuration child edits exceed current routing responsibility");using var key=root.CreateSubKey(path,true)!;
  foreach(var name in key.GetValueNames().Except(tree.Values.Keys))key.DeleteValue(name);foreach(var v in tree.Values)RegistryState.Set(key,v.Key,v.Value);key.Flush();
 }
public void Rollback(Plan plan,Action<string>phase){
 ValidateClassMigration(plan);Protected();ResearchActivation.RequireOperation(inputs,plan.Kind);
 // Rollback is refused once the endpoint's removal was observed.
 var journal=resourceJournal??throw new IOException("Durable rollback journal required");Evidence.Require(!Source.Notices.Any(n=>n.Endpoint==plan.Endpoint&&n.Kind is NoticeKind.Removed),"Endpoint/source coverage lost; automatic rollback requires reviewed Recovery");
 // The failed-open marker is read from the parent of the prior journal directory when one exists,
 // and from the current one otherwise. The disabled state read here is used for both the untouched
 // check and resource responsibility.
 bool priorFailedOpen=QuiescentRollback.AfterFailedOpen(Path.GetDirectoryName((priorRollbackJournal??journal).DirectoryPath)!);var disabled=ReadDisabled(plan);QuiescentRollback.ValidateUntouched(plan,disabled,2,(priorRollbackJournal??journal).DirectoryPath,priorFailedOpen);
 if(executedPrivate is{} evicted)ForeignPrivateEviction.Rollback(evicted,new WindowsForeignPrivateStore(true,null),(name,data)=>{journal.Record(name,data);phase(name);});
 using var root=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64);
 // When the plan recorded an INF hash, the same file must still exist with that hash.
 if(plan.Before.Contract.Technical?.InfHash is{} expectedInfHash){Evidence.Require(plan.Before.Contract.Technical.InfPath!=null&&File.Exists(plan.Before.Contract.Technical.InfPath)&&Evidence.FileHash(plan.Before.Contract.Technical.InfPath).Equals(expectedInfHash,StringComparison.OrdinalIgnoreCase),"Reviewed driver INF changed during quiescence");}
 // Each required binary needs a 64-character recorded hash and a registered entry in the plan, and
 // its current registration must resolve to a file with that same hash.
 foreach(var requiredId in TechnicalStrategies.RequiredBinaryIds(plan)){
  var effect=plan.Before.Contract.Technical?.Effects.SingleOrDefault(x=>x.Clsid.Equals(requiredId,StringComparison.OrdinalIgnoreCase));
  var expectedHash=effect?.BinaryHash??throw new IOException("Reviewed old child/foreign APO has no exact binary authority");
  Evidence.Require(effect!.Registered&&expectedHash.Length==64,"Reviewed old child/foreign APO has no exact binary authority");
  var binary=InprocPath(RegistryState.Read(root,@"SOFTWARE\Classes\CLSID\"+requiredId))??throw new IOException("Referenced old child/foreign APO registration disappeared");
  Evidence.Require(File.Exists(binary)&&Evidence.FileHash(binary).Equals(expectedHash,StringComparison.OrdinalIgnoreCase),"Referenced old child/foreign APO registration or binary changed during quiescence");
 }
 // This pass and the tree pass below call Restore on every edit before the first rollback write.
 // Under a failed open, enhancement-fallback values are left out of this pass.
 foreach(var v in plan.Mutation.Values){
  var now=RegistryState.Read(root,v.Path).Values.GetValueOrDefault(v.Name);if(!priorFailedOpen||!QuiescentRollback.EnhancementFallback(plan,v.Path,v.Name,now))QuiescentRollback.Restore(now,v.Before,v.After);}
 foreach(var e in plan.Mutation.Trees){
  var now=RegistryState.Read(root,e.Path);
  if(!RegistryState.Equal(now,e.Before))QuiescentRollback.Restore(now,e.Before,(priorRollbackJournal??journal).RecordedTreeAfter(e));}
 foreach(var resource in plan.Mutation.Resources.Where(r=>r.Action=="Create")){
  // Responsibility is demanded whenever the resource is tracked, any write intent was journaled,
  // or the file exists. It must then be tracked, created by this plan, and present unchanged in
  // the disabled read.
  if(created.ContainsKey(resource.Path)||!journal.NoWriteIntents||File.Exists(resource.Path))if(!created.TryGetValue(resource.Path,out var owned)||owned.CreatorOperation!=plan.Id||!disabled.Resources.Any(r=>Evidence.Serialize(r)==Evidence.Serialize(owned)))throw new IOException("Created resource has no exact current operation responsibility; separate Recovery required");
 }
 // Decided before values are restored. The enhancement slot is ignored under fallback, and any
 // other foreign content in the created Fx key makes it retained.
 bool retainCreatedFxKey=false;if(CreatedRegistryKeys.CreatesFx(plan)){var now=RegistryState.Read(root,Structural.Fx(plan.Endpoint));if(priorFailedOpen&&QuiescentRollback.EnhancementFallback(plan,Structural.Fx(plan.Endpoint),"{1da5d803-d492-4edd-8c23-e0c0ffee7f0e},5",now.Values.GetValueOrDefault("{1da5d803-d492-4edd-8c23-e0c0ffee7f0e},5")))now=now with{Values=new(now.Values.Where(v=>v.Key!="{1da5d803-d492-4edd-8c23-e0c0ffee7f0e},5").ToDictionary(v=>v.Key,v=>v.Value),StringComparer.OrdinalIgnoreCase)};retainCreatedFxKey=now.Exists&&!CreatedRegistryKeys.OnlyOwnContent(plan,now);}
 // Values are undone in reverse order. Each must still equal its After value, or under fallback
 // the value just read, and is then set to Before and read back.
 foreach(var edit in Enumerable.Reverse(plan.Mutation.Values)){
  using var key=RegistryState.OpenForRestore(root,edit.Path);var now=RegistryState.Get(key,edit.Name);var fallback=priorFailedOpen&&QuiescentRollback.EnhancementFallback(plan,edit.Path,edit.Name,now)&&edit.Before!=now;if(!fallback&&!QuiescentRollback.Restore(now,edit.Before,edit.After))continue;journal.Record("RollbackValueIntent",edit);phase("RollbackValueRequested");Evidence.Require(RegistryState.Get(key,edit.Name)==(fallback?now:edit.After),"Rollback immediate value CAS failed");RegistryState.Set(key,edit.Name,edit.Before);key.Flush();var afterRollback=RegistryState.Get(key,edit.Name);journal.Record("RollbackValueResult",new{edit,before=afterRollback});Evidence.Require(afterRollback==edit.Before,"Rollback value readback differs");phase("RollbackValueRestored");
}
 // Under a failed open, restores the enhancement slot to its reviewed before-value when no value
 // edit and no created Fx key already cover it.
 if(priorFailedOpen&&!CreatedRegistryKeys.CreatesFx(plan)&&!plan.Mutation.Values.Any(e=>e.Path==Structural.Fx(plan.Endpoint)&&e.Name=="{1da5d803-d492-4edd-8c23-e0c0ffee7f0e},5")){using var fx=RegistryState.OpenForRestore(root,Structural.Fx(plan.Endpoint));var now=RegistryState.Get(fx,"{1da5d803-d492-4edd-8c23-e0c0ffee7f0e},5");var before=plan.Before.Contract.Snapshot.Fx.Values.GetValueOrDefault("{1da5d803-d492-4edd-8c23-e0c0ffee7f0e},5");
  if(QuiescentRollback.EnhancementFallback(plan,Structural.Fx(plan.Endpoint),"{1da5d803-d492-4edd-8c23-e0c0ffee7f0e},5",now)&&before!=now){var edit=new ValueEdit(Structural.Fx(plan.Endpoint),"{1da5d803-d492-4edd-8c23-e0c0ffee7f0e},5",before,now);journal.Record("RollbackEnhancementFallbackIntent",edit);phase("RollbackEnhancementFallbackRequested");RegistryState.Set(fx,"{1da5d803-d492-4edd-8c23-e0c0ffee7f0e},5",before);fx.Flush();var after=RegistryState.Get(fx,"{1da5d803-d492-4edd-8c23-e0c0ffee7f0e},5");journal.Record("RollbackEnhancementFallbackResult",new{edit,before=after});Evidence.Require(after==before,"Enhancement switch readback differs");phase("RollbackEnhancementFallbackRestored");}}
 // Trees are undone in reverse order. A tree already at Before is skipped, and the rest must equal
 // the recorded after-state before being rewritten.
 foreach(var edit in Enumerable.Reverse(plan.Mutation.Trees)){
  var now=RegistryState.Read(root,edit.Path);if(RegistryState.Equal(now,edit.Before))continue;
  var recorded=(priorRollbackJournal??journal).RecordedTreeAfter(edit);
  if(!QuiescentRollback.Restore(now,edit.Before,recorded))continue;journal.Record("RollbackTreeIntent",edit);phase("RollbackTreeRequested");Evidence.Require(RegistryState.Equal(RegistryState.Read(root,edit.Path),recorded),"Rollback immediate tree CAS failed");WriteTree(root,edit.Path,edit.Before);var after=RegistryState.Read(root,edit.Path);journal.Record("RollbackTreeResult",new{edit,before=after});Evidence.Require(RegistryState.Equal(after,edit.Before),"Rollback tree readback differs");phase("RollbackTreeRestored");
 }
 // A created Fx key is either kept with its values restored or deleted against the security
 // recorded when it was created.
 if(CreatedRegistryKeys.CreatesFx(plan)){
  if(retainCreatedFxKey){journal.Record("RollbackKeyRetained",new{path=Structural.Fx(plan.Endpoint),before=RegistryState.Read(root,Structural.Fx(plan.Endpoint)),reason="Content NorreVio did not write is present; key kept with NorreVio values restored"});phase("RollbackKeyRetained");}
  else DeleteCreatedKey(root,Structural.Fx(plan.Endpoint),CreatedRegistryKeys.RecordedFxSecurity((priorRollbackJournal??journal).DirectoryPath,plan),journal,phase,"Rollback");
 }
 // Retires only created resources still tracked and created by this plan, removing each from the
 // map after its journal retirement.
 foreach(var resource in plan.Mutation.Resources.Where(r=>r.Action=="Create"&&created.ContainsKey(r.Path))){if(!created.TryGetValue(resource.Path,out var authority)||authority.CreatorOperation!=plan.Id)throw new IOException("Created resource has no exact operation authority; separate Recovery required");phase("RollbackResourceRetirementRequested");journal.Retire(authority);created.Remove(resource.Path);phase("RollbackResourceRetired");}
}
/// <summary>
/// Needs a policy from Preflight and the qualified endpoint. It passes 1 to show or 0 to hide and
/// returns the policy call's result.
/// </summary>
public int Visibility(string endpoint,bool enabled){Protected();Evidence.Require(endpoint==inputs.QualifiedEndpoint&&policy!=null,"No preflight policy/target authority");return policy.SetEndpointVisibility(endpoint,enabled?1:0);}
public int State(string endpoint){using var d=enumerator.GetDevice(endpoint);return(int)d.State;}
public CaptureOpen OpenCapture(string endpoint)=>OpenCapture(enumerator,endpoint);
public void RecordOpenFailure(OpenFailure failure)=>OpenFailures.Write(inputs.StateDirectory,failure);
/// <summary>
/// The worker is not cancelled on timeout; the caller just receives Failed with that code.
/// </summary>
internal static CaptureOpen OpenCapture(MMDeviceEnumerator enumerator,string endpoint){
 // Open on a thread-pool (MTA) worker and wait with a bound.
 var opening=Task.Run(()=>OpenCaptureCore(enumerator,endpoint));
 if(!opening.Wait(TimeSpan.FromSeconds(10)))return new(CaptureOpenOutcome.Failed,unchecked((int)0x800705B4),"Ordinary capture did not open within 10 s");
 return opening.Result;
}
/// <summary>
/// WASAPI buffer duration is in 100-ns units, so 1_000_000 asks for 100 ms. Transient errors are
/// retried every 100 ms for up to 2 s, environmental ones give NotVerifiable, any other gives
/// Failed, and OutOfMemoryException propagates.
/// </summary>
static CaptureOpen OpenCaptureCore(MMDeviceEnumerator enumerator,string endpoint){
 var transient=Stopwatch.StartNew();while(true)try{
 using var device=enumerator.GetDevice(endpoint);using var audio=device.AudioClient;var format=audio.MixFormat;
 audio.Initialize(AudioClientShareMode.Shared,AudioClientStreamFlags.None,1_000_000,0,format,Guid.Empty);
 audio.Start();Thread.Sleep(30);audio.Stop();
 return new(CaptureOpenOutcome.Opened,0,$"Shared DEFAULT capture opened: {format.Encoding} {format.SampleRate} Hz {format.BitsPerSample} bit {format.Channels} ch");
}catch(Exception x)when(!(x is OutOfMemoryException)&&CaptureOpenCheck.Transient(x.HResult)&&transient.Elapsed<TimeSpan.FromSeconds(2)){Thread.Sleep(100);}catch(Exception x)when(!(x is OutOfMemoryException)&&CaptureOpenCheck.Environmental(x.HResult)){
 return new(CaptureOpenOutcome.NotVerifiable,x.HResult,"Capture refused for a reason the integration cannot cause: "+x.Message);
}catch(Exception x)when(!(x is OutOfMemoryException)){return new(CaptureOpenOutcome.Failed,x.HResult,$"{x.GetType().Name}: {x.Message}");}
}
/// <summary>
/// Polls the state every 10 ms and throws if the expected value has not appeared by the timeout.
/// </summary>
public void Observe(string endpoint,int expected,TimeSpan timeout){var watch=Stopwatch.StartNew();while(watch.Elapsed<timeout){if(State(endpoint)==expected)return;Thread.Sleep(10);}throw new IOException("Exact endpoint state not observed: "+expected);}
/// <summary>
/// Rebuilds the before-state from the current registry, native hash and selection, with the device
/// state forced to 2. Consumers come from the plan, and Technical does too unless a migration to
/// the {08599fd6…} class is in place.
/// </summary>
public CurrentState ReadDisabled(Plan plan){
 using var device=enumerator.GetDevice(plan.Endpoint);Evidence.Require(device.ID==plan.Endpoint&&device.State==DeviceState.Disabled,"Exact disabled MMDevice disappeared");
 using var root=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64);var before=plan.Before.Contract.Device.DeepClone().AsObject();before["state"]=2;var old=plan.Before.Contract.Snapshot;var fx=RegistryState.Read(root,Structural.Fx(plan.Endpoint));var selected=SelectInstallation(fx,owners.Latest(plan.Endpoint)?.Owner);var snapshot=old with{Fx=fx,Config=RegistryState.Read(root,Structural.Config(plan.Endpoint)),Com=RegistryState.Read(root,Structural.ComFor(selected.CandidateClass)),Apo=RegistryState.Read(root,Structural.ApoFor(selected.CandidateClass)),DllHash=Evidence.FileHash(selected.Native.Path).ToUpperInvariant(),CandidateClass=selected.CandidateClass=="{10c42b04-4722-4c8a-9d21-4b4e34420001}"?null:selected.CandidateClass,PriorProvider=old.PriorProvider==null?null:ReadPrior(root,plan.Endpoint)};
 var shared=CandidateConstruction.Observe(selected.Candidate,selected.Native,snapshot.Com,snapshot.Apo,plan.Before.Shared.Consumers);if(plan.ClassMigration is{} migration&&selected.CandidateClass=="{08599fd6-4a89-4b97-b9c9-75402589dc70}")shared=migration.Shared;else shared=CandidateClassMigration.RetainedShared(plan.Before.Owner,shared);
 var technical=plan.Before.Contract.Technical;if(plan.ClassMigration!=null&&selected.CandidateClass=="{08599fd6-4a89-4b97-b9c9-75402589dc70}")technical=CandidateClassMigration.ProjectTarget(plan.Before.Contract,plan.ClassMigration.Installation).Technical;
 var correctedDefaults=plan.Activation.PreserveDefaultRoles?DefaultBindings():null;
 return plan.Before with{Owner=owners.Latest(plan.Endpoint)?.Owner,Resources=Resources(plan.Endpoint),Shared=shared,SourceContinuity=Source.Continuity,TargetDefaultRoles=correctedDefaults==null?DefaultRoles(plan.Endpoint):DefaultRolePreservation.Mask(correctedDefaults,plan.Endpoint),DefaultBindings=correctedDefaults,Contract=plan.Before.Contract with{Device=before,Snapshot=snapshot,Technical=technical,Properties=RegistryState.Read(root,EffectPolicyIntent.PropertiesPath(plan.Endpoint))}};
}
/// <summary>
/// The journal is only required when the plan retires something. The recovery is passed on only for
/// the resources it covers.
/// </summary>
public void RetireResources(Plan p,Action<string>phase,ReconstructedResourceRetirement? recovery=null){Protected();foreach(var resource in p.Mutation.Resources.Where(r=>r.Action=="Retire")){Evidence.Require(resourceJournal!=null,"Durable retirement journal required");phase("RetirementRequested");resourceJournal.Retire(resource.Before,recovery?.Covers(p,resource.Before)==true?recovery:null);created.Remove(resource.Path);phase("Retired");}}
public void CommitResources(Plan p){}
/// <summary>
/// Stops the registry source before unregistering the callback and disposing the enumerator, then
/// releases any policy.
/// </summary>
public void Dispose(){registrySource.Dispose();enumerator.UnregisterEndpointNotificationCallback(callback);enumerator.Dispose();if(policy!=null)Marshal.FinalReleaseComObject(policy);}
internal sealed class Callbacks:IMMNotificationClient{
 SourceAccounting source;PropertySourceInputs? propertyInputs;
public Callbacks(SourceAccounting source,PropertySourceInputs? propertyInputs=null){this.source=source;this.propertyInputs=propertyInputs;}
 /// <summary>
 /// Notices for the qualified endpoint go through Ingress, and notices for any other capture
 /// endpoint are recorded as unowned.
 /// </summary>
 void Observe(string id,NoticeKind kind,int?state=null,string?property=null){if(id==source.Endpoint)source.Ingress(id,kind,state,property);else source.ObserveUnowned(id,kind,state,property);}
 /// <summary>
 /// Only ids with the capture prefix pass.
 /// </summary>
 static bool Capture(string? id)=>id?.StartsWith("{0.0.1.00000000}.",StringComparison.OrdinalIgnoreCase)==true;
 public void OnDeviceStateChanged(string id,DeviceState state){if(Capture(id))Observe(id,NoticeKind.State,(int)state);}
 public void OnDeviceAdded(string id){if(Capture(id))Observe(id,NoticeKind.Added);}
 public void OnDeviceRemoved(string id){if(Capture(id))Observe(id,NoticeKind.Removed);}
 /// <summary>
 /// Render default changes are ignored.
 /// </summary>
 public void OnDefaultDeviceChanged(DataFlow flow,Role role,string id){if(flow==DataFlow.Capture&&Capture(id))Observe(id,NoticeKind.Default);}
 /// <summary>
 /// For the qualified endpoint, a property that propertyInputs does not consume is reported as
 /// Unavailable rather than as a property change.
 /// </summary>
 public void OnPropertyValueChanged(string id,PropertyKey key){if(!Capture(id))return;if(!RequiresCanonicalObservation(key))return;var name=PropertyIdentity(key);Observe(id,id==source.Endpoint&&propertyInputs is not null&&!propertyInputs.Consumes(name)?NoticeKind.Unavailable:NoticeKind.Property,null,name);} }
 /// <summary>
 /// False only for property id 0 of the endpointVolumeProperty format, which is skipped.
 /// </summary>
 static bool RequiresCanonicalObservation(PropertyKey key)=>key.formatId!=endpointVolumeProperty||key.propertyId!=0;
/// <summary>
/// Gives the braced lowercase GUID, a comma and the id, e.g.
/// {d04e05a6-594b-4fb6-a80d-01af5eed7d1d},5, the same form as the Fx slot names used above.
/// </summary>
internal static string PropertyIdentity(PropertyKey key)=>$"{key.formatId:B},{key.propertyId.ToString(CultureInfo.InvariantCulture)}";
}
