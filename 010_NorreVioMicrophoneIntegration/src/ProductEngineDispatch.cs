/*
 * Prepares and runs one reviewed engine batch or recovery in a separate host process, then checks
 * and reconciles what it returns. On the parent side, ExecuteAsync or RecoverAsync calls
 * PrepareAsync. That writes a single-use operation package with the request token, the selection
 * and a hash-pinned manifest, either for a prebuilt installed host or for a host compiled from
 * pinned repository sources. The parent then suspends engine transport per endpoint, re-checks the
 * pins in LaunchAsync, runs the host, reads the terminal result file and reconciles every
 * endpoint. Inside the child, TryParseWorkerArguments and RunWorker check scope and elevation,
 * consume a single-use ledger entry and write the result files that the parent reads back.
 */
namespace NorreVio.MicrophoneIntegration;using System.Diagnostics;using System.Text.Json;using System.Security.Principal;using System.Security.Cryptography;using System.Text;using System.Text.RegularExpressions;using System.Xml.Linq;
public static class ProductEngineDispatch
{
 /// <summary>
 /// PrepareProduct requires this executable, its sibling .dll and the catalog below to exist in the
 /// worker directory.
 /// </summary>
 public const string ProductHostName="NorreVio.ProductHost.exe";
 public const string ProductHostCatalogName="NorreVio.ProductHost.catalog.json";
 /// <summary>
 /// Copied verbatim into every manifest and scope object, so the host sees the same authority text
 /// on both preparation routes.
 /// </summary>
 public const string ProductAuthority="Exact sealed public Engine batch; independent members, UAC and immediate CAS remain required";
 static readonly JsonSerializerOptions Json=new(){WriteIndented=true};
 /// <summary>
 /// Accepts only "p05-" followed by exactly 32 lowercase hex digits, so request ids on the product
 /// route must be 32 lowercase hex characters. Uppercase hex or any other id length is rejected
 /// both when preparing and when the worker checks its evidence path.
 /// </summary>
 static readonly Regex OperationName=new("^p05-[0-9a-f]{32}$",RegexOptions.CultureInvariant);
 /// <summary>
 /// These roots are mutable statics seeded from ProductInstallation, so code in the same assembly
 /// can point them elsewhere before calling the product-route methods.
 /// </summary>
 internal static string ProductOperationsRoot=ProductInstallation.OperationsRoot;
 internal static string ProductLedgerRoot=ProductInstallation.LedgerRoot;
 internal static string ProductEvidenceRoot=ProductInstallation.EvidenceRoot;
 internal static string ProductMachineConfiguration=ProductInstallation.MachineConfiguration;
 /// <summary>
 /// When false, the composition and discovery files must still exist, but their administrator-only
 /// ownership is not checked.
 /// </summary>
 internal static bool RequireAdministratorOwnedComposition=true;
 /// <summary>
 /// Json is the serialized batch or recovery token written verbatim to token.json. Recovery selects
 /// both the worker's "--recovery" argument and the result file name.
 /// </summary>
 internal sealed record Request(string Id,string Kind,string[] Endpoints,string Json,bool Recovery);
 /// <summary>
 /// The hashes are captured once at preparation and compared again by LaunchAsync just before the
 /// host starts. HostArgs and Output stay null on the repository route.
 /// </summary>
 internal sealed record Prepared(string Root,string Host,string Manifest,string Package,string Receipt,string HostHash,string AssemblyHash,string ManifestHash,string TokenHash,string[]? HostArgs=null,string? Output=null)
 {
  /// <summary>
  /// On the product route Output is the evidence-root path "&lt;op&gt;/execution". Otherwise
  /// results land in the package's own "execution" folder, which matches the path passed to the
  /// worker.
  /// </summary>
  public string Execution=>Output??Path.Combine(Package,"execution");
 }
 public sealed record ProductHostManifest(int Version,string Id,string OperationId,string Kind,bool Recovery,string[] Endpoints,string TokenSha256,string SelectionSha256,string EngineHash,bool StructuralMutation,int ServiceControls,int UnrelatedProcessControls,string Authority);
 /// <summary>
 /// Lowercase hex SHA-256 of the whole file. Every pin comparison in this class depends on both
 /// sides using this lowercase form.
 /// </summary>
 static string Hash(string path)=>Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));
 /// <summary>
 /// Every failed check throws IOException, so callers that filter on IOException also catch these
 /// rule violations.
 /// </summary>
 static void Need(bool value,string reason){if(!value)throw new IOException(reason);}
 /// <summary>
 /// Serializing as object writes the runtime type's properties, which is what lets anonymous types
 /// be saved as evidence.
 /// </summary>
 static void Save(string path,object value)=>File.WriteAllText(path,JsonSerializer.Serialize<object>(value,Json));
 /// <summary>
 /// Produces a quoted, escaped JSON string. The generated C# source uses it as a string literal,
 /// relying on JSON's escapes also being valid in C# literals.
 /// </summary>
 internal static string Literal(string value)=>JsonSerializer.Serialize(value);
 /// <summary>
 /// Walks up from the application base directory and returns the first directory containing
 /// AGENTS.md. It throws if no ancestor has one.
 /// </summary>
 static string Repository()
 {
  for(var directory=new DirectoryInfo(AppContext.BaseDirectory);directory!=null;directory=directory.Parent)
   if(File.Exists(Path.Combine(directory.FullName,"AGENTS.md")))return directory.FullName;
  throw new IOException("The maintained NorreVio TaskHost repository is unavailable.");
 }
 /// <summary>
 /// Prepares first, then suspends transport for each action, launches the host and validates the
 /// batch result. Every endpoint is reconciled whether launch succeeded or not, and any captured
 /// failure is rethrown only after that.
 /// </summary>
 internal static async Task<V40.EngineBatchExecution?> ExecuteAsync(V40.NorreVioEngine engine,ProductEngineSessionSelection selection,V40.PreparedEngineBatch batch,CancellationToken cancellation)
 {
  // A preparation failure propagates here before any transport is suspended, so nothing needs
  // reconciling in that case.
  var prepared=await PrepareAsync(selection,batch,cancellation).ConfigureAwait(false);
  // Guards are collected one by one so that a failure partway through suspension still disposes
  // the ones already taken.
  var guards=new List<IDisposable>();V40.EngineBatchExecution? result=null;
  var observationFailures=new Dictionary<string,string>(StringComparer.Ordinal);
  Exception? failure=null;
  try{foreach(var reviewedAction in batch.Actions)guards.Add(await engine.SuspendReviewedTransport(reviewedAction,cancellation).ConfigureAwait(false));
    // Cancellation is honoured only up to this point. LaunchAsync takes no token, so once the host
    // starts the parent waits for it to finish.
    cancellation.ThrowIfCancellationRequested();await LaunchAsync(prepared).ConfigureAwait(false);
    var executed=JsonSerializer.Deserialize<V40.EngineBatchExecution>(File.ReadAllText(Path.Combine(prepared.Execution,"product-batch-result.json")))??throw new IOException("Protected worker result is absent; inspect retained operation, no replay.");
    // Each reviewed action must match exactly one member by endpoint and operation. For example,
    // two actions on endpoint A with results [A/op, A/op] pass the count check but fail here,
    // because A/op matches twice.
    Need(executed.Batch==batch.Id&&executed.Members.Count==batch.Actions.Count
      &&batch.Actions.All(a=>executed.Members.Count(m=>m.Endpoint==a.Endpoint&&m.Operation==a.Operation)==1),
      "Protected terminal must account for every exact reviewed endpoint and operation.");
    result=executed;}
  catch(Exception ex){failure=ex;}
  finally{foreach(var item in guards.AsEnumerable().Reverse())item.Dispose();}
  foreach(var reviewedAction in batch.Actions)
  {
   var detail=await ReconcileRetainingTerminal(engine,reviewedAction.Endpoint,prepared.Package).ConfigureAwait(false);
   if(detail!=null)observationFailures[reviewedAction.Endpoint]=detail;
  }
  // Rethrowing through ExceptionDispatchInfo keeps the original stack trace after reconciliation
  // has finished.
  if(failure!=null)System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
  if(result==null)return null;
  // The copy keeps the deserialized result untouched while Members is replaced on the copy.
  var final=result with{};
  // Members whose endpoint failed reconciliation keep their status but get the failure appended.
  // For example, reason "ok" becomes "ok; current parent publication unavailable: <message>;
  // protected terminal retained".
  final.Members=result.Members.Select(m=>
    !observationFailures.TryGetValue(m.Endpoint,out var reason)?m:m with{Reason=m.Reason+"; current parent publication unavailable: "+reason+"; protected terminal retained"}).ToArray();
  return final;
 }
 /// <summary>
 /// Runs one recovery for a single endpoint. It uses the recovery attempt as the request id and
 /// sets Recovery so the worker writes product-recovery-result.json.
 /// </summary>
 internal static async Task<V40.EngineActionResult> RecoverAsync(V40.NorreVioEngine engine,ProductEngineSessionSelection selection,V40.PreparedEngineRecovery recovery,CancellationToken cancellation)
 {
  var prepared=await PrepareAsync(selection,new Request(recovery.Attempt,"Recovery",new[]{recovery.Endpoint},recovery.ToJson(),true),cancellation).ConfigureAwait(false);
  try
  {
   // The suspension is disposed when this block exits, before the finally block reconciles the
   // endpoint.
   using(await engine.SuspendReviewedTransport(recovery,cancellation).ConfigureAwait(false))
   {
    cancellation.ThrowIfCancellationRequested();
    await LaunchAsync(prepared).ConfigureAwait(false);
    var result=JsonSerializer.Deserialize<V40.EngineActionResult>(File.ReadAllText(Path.Combine(prepared.Execution,"product-recovery-result.json")))
      ??throw new IOException("Protected Recovery result absent; inspect operation, no replay.");
    Need(result.Endpoint==recovery.Endpoint,"Recovery terminal endpoint differs.");
    return result;
   }
  }
  finally{await ReconcileRetainingTerminal(engine,recovery.Endpoint,prepared.Package).ConfigureAwait(false);}
 }
 /// <summary>
 /// Returns null when reconciliation succeeds, or the error message otherwise.
 /// CancellationToken.None lets it run even after the caller's token was cancelled.
 /// </summary>
 internal static async Task<string?> ReconcileRetainingTerminal(V40.NorreVioEngine engine,string endpoint,string package)
 {
  try{await engine.ReconcileAsync(endpoint,CancellationToken.None).ConfigureAwait(false);return null;}
  catch(Exception e)
  {
   // The file name uses the text after the last '{' with trailing '}' removed. Endpoint "dev{abc}"
   // gives "parent-reconciliation-failure-abc.json", and an endpoint without braces is used whole.
   Save(Path.Combine(package,"parent-reconciliation-failure-"+endpoint.Split('{').Last().TrimEnd('}')+".json"),
     new{Endpoint=endpoint,Error=e.ToString(),TerminalRetained=true,Replayed=false});
   return e.Message;
  }
 }
 /// <summary>
 /// Turns a batch into a non-recovery Request. qualificationWorkerDirectory replaces the
 /// application directory as the source of the worker and its dependencies.
 /// </summary>
 internal static Task<Prepared> PrepareAsync(ProductEngineSessionSelection selection,V40.PreparedEngineBatch batch,CancellationToken cancellation,string? qualificationWorkerDirectory=null)
  =>PrepareAsync(selection,new Request(batch.Id,batch.Kind.ToString(),batch.Actions.Select(a=>a.Endpoint).ToArray(),batch.ToJson(),false),cancellation,qualificationWorkerDirectory);
 /// <summary>
 /// Chooses the route: an operations directory in the selection means the prebuilt product host.
 /// Otherwise it builds a host from pinned repository sources, runs its fixtures and preflights its
 /// manifest.
 /// </summary>
 static async Task<Prepared> PrepareAsync(ProductEngineSessionSelection selection,Request request,CancellationToken cancellation,string? qualificationWorkerDirectory=null)
 {
  if(selection.OperationsDirectory!=null)return PrepareProduct(selection,request,qualificationWorkerDirectory??AppContext.BaseDirectory);
  var root=Repository();
  Need(selection.ConfigurationEnabled,"This legacy CABLE composition does not enable product structural configuration.");
  var pins=selection.HostPreparationPins??throw new IOException("Pinned maintained TaskHost preparation inputs are absent.");
  // A relative HostPreparationDirectory is resolved against the application base directory.
  // Without one, sources come from the repository root.
  var hostRoot=selection.HostPreparationDirectory is{} hostDirectory?Path.GetFullPath(hostDirectory,AppContext.BaseDirectory):root;
  // Returns a forward-slash path relative to the repository root. It rejects anything that
  // resolves outside it, including a different drive, where GetRelativePath returns a rooted path.
  string Relative(string path)
  {
   var relative=Path.GetRelativePath(root,Path.GetFullPath(path)).Replace('\\','/');
   Need(!relative.StartsWith("../",StringComparison.Ordinal)&&!Path.IsPathRooted(relative),"Prepared transport paths must stay inside NorreVio.");
   return relative;
  }
  // Accepts only a .cs path whose resolved form relative to hostRoot reproduces the input exactly.
  // "a/../b.cs" resolves to "b.cs", differs, and is rejected, as are backslashes and "./"
  // prefixes.
  string Source(string relative)
  {
   var full=Path.GetFullPath(Path.Combine(hostRoot,relative));
   var back=Path.GetRelativePath(hostRoot,full).Replace('\\','/');
   Need(!Path.IsPathRooted(relative)&&!back.StartsWith("../",StringComparison.Ordinal)&&back==relative&&Path.GetExtension(full)==".cs","Invalid maintained TaskHost source path: "+relative);
   return full;
  }
  // Called only for its check that hostRoot lies inside the repository. The returned path is
  // discarded.
  Relative(hostRoot);
  // Every pinned source must still hash to its pinned value before anything is generated.
  foreach(var pin in pins)Need(Hash(Source(pin.Key))==pin.Value,"TaskHost source pin differs: "+pin.Key);
  // With an explicit host directory, these six inputs must appear among the pins, since the source
  // list below is taken from the pin keys.
  if(selection.HostPreparationDirectory!=null)
   foreach(var required in new[]{"tools/norrevio-task-host/Program.cs","tools/norrevio-task-host/RegisteredJobs.cs",".codex-local/hosts/BuildAuthority.g.cs",".codex-local/hosts/ToolBuildAuthority.g.cs","research/apo-deployment/diagnostics/harness-v40.1/execution-host/V40HostFixtures.cs","tools/norrevio-admin/maintenance/BindingProtocol.cs"})
    Need(pins.ContainsKey(required),"Required maintained TaskHost input is absent: "+required);
  // Both branches leave out the Program and RegisteredJobs templates, because generated copies of
  // them are compiled instead. The pinned branch is sorted ordinally, so the compile order is
  // stable.
  var sources=selection.HostPreparationDirectory!=null
   ?pins.Keys.Where(p=>p is not("tools/norrevio-task-host/Program.cs" or "tools/norrevio-task-host/RegisteredJobs.cs")).Order(StringComparer.Ordinal).Select(Source).ToArray()
   :Directory.GetFiles(Path.Combine(root,"tools/norrevio-task-host"),"*.cs").Where(p=>Path.GetFileName(p) is not("Program.cs" or "RegisteredJobs.cs"))
     .Concat(new[]{Path.Combine(root,".codex-local/hosts/BuildAuthority.g.cs"),Path.Combine(root,".codex-local/hosts/ToolBuildAuthority.g.cs"),Path.Combine(root,"research/apo-deployment/diagnostics/harness-v40.1/execution-host/V40HostFixtures.cs")}).ToArray();
  // Every compiled input, templates included, must be a pin key relative to hostRoot. On the
  // default branch this forces the directory-listed files to be pinned as well.
  foreach(var file in sources.Concat(new[]{Source("tools/norrevio-task-host/Program.cs"),Source("tools/norrevio-task-host/RegisteredJobs.cs")}))
  {
   var relative=Path.GetRelativePath(hostRoot,file).Replace('\\','/');
   Need(pins.ContainsKey(relative),"Unpinned maintained TaskHost preparation input: "+relative);
  }
  var op="p05-product-reviewed-"+request.Id;
  var package=Path.Combine(root,".codex-local/p05-control",request.Id);
  // An existing package means this id was already prepared, so preparation stops rather than reuse
  // it.
  Need(!Directory.Exists(package),"This reviewed operation already has preparation evidence; no replay.");
  Directory.CreateDirectory(package);
  var hostSource=Path.Combine(package,"host-source");
  var bin=Path.Combine(root,".codex-local/hosts",op);
  Directory.CreateDirectory(hostSource);
  var token=Path.Combine(package,"token.json");var selectionPath=Path.Combine(package,"selection.json");var execution=Path.Combine(package,"execution");
  // Written before hashing, so the manifest, scope and later launch checks all refer to these
  // exact bytes.
  File.WriteAllText(token,request.Json);Save(selectionPath,selection);
  var receipt=Path.Combine(root,".codex-local/hosts/runs",op);
  var workerDirectory=qualificationWorkerDirectory??AppContext.BaseDirectory;
  // Keys are repository-relative, so Relative throws if the worker directory lies outside the
  // repository.
  var dependencies=Directory.GetFiles(workerDirectory)
    .Where(p=>Path.GetExtension(p) is ".exe" or ".dll"||p.EndsWith(".deps.json",StringComparison.Ordinal)||p.EndsWith(".runtimeconfig.json",StringComparison.Ordinal))
    .ToDictionary(Relative,Hash,StringComparer.Ordinal);
  dependencies[Relative(selectionPath)]=Hash(selectionPath);
  dependencies[Relative(token)]=Hash(token);
  if(selection.DiscoveryConfiguration is{} discovery)dependencies[Relative(discovery)]=Hash(discovery);
  var worker=Path.Combine(workerDirectory,"NorreVio.Desktop.exe");
  Need(File.Exists(worker),"Product worker executable is absent.");
  // Carries the same fields as ProductHostManifest, with zero service and unrelated-process
  // controls declared.
  var scope=new{Endpoints=request.Endpoints,OperationId=request.Id,Kind=request.Kind,Recovery=request.Recovery,TokenSha256=Hash(token),SelectionSha256=Hash(selectionPath),
    EngineHash=ProductEngineSession.EngineSha256,StructuralMutation=true,ServiceControls=0,UnrelatedProcessControls=0,Authority=ProductAuthority};
  var scopeJson=JsonSerializer.Serialize(scope);
  // There is no "--expect-sha256", and this route's selection has no operations directory.
  // RequireProductWorkerScope therefore returns the token without hash or elevation checks.
  var workerArgs=request.Recovery?new[]{"--p05-engine-worker",selectionPath,token,execution,"--recovery"}:new[]{"--p05-engine-worker",selectionPath,token,execution};
  // Builds C# source text for a single catalog entry. Every string goes through Literal, so paths,
  // hashes and the scope JSON are embedded as escaped literals.
  var job="new RegisteredJob(\"STRUCTURAL_PRIVILEGED\","+Literal(op)+","+Literal(Relative(worker))+","+Literal(Hash(worker))+",JsonNode.Parse("+Literal(scopeJson)+")!.AsObject(),true,new Dictionary<string,string>{"
    +string.Join(",",dependencies.Select(p=>"{"+Literal(p.Key)+","+Literal(p.Value)+"}"))+"},new string[]{"+string.Join(",",workerArgs.Select(Literal))+"},false)";
  var template=File.ReadAllText(Source("tools/norrevio-task-host/RegisteredJobs.cs"));
  // Everything from the Validate method onward is reused from the template. If the marker is
  // missing, the template is treated as changed and preparation stops.
  var validate=template.IndexOf(" public static void Validate(Request r,RegisteredJob job)",StringComparison.Ordinal);
  Need(validate>=0,"Maintained TaskHost catalog template changed.");
  // The generated catalog holds exactly this one job. Find uses SingleOrDefault, so only a request
  // matching both class and operation resolves.
  var catalog="#nullable enable\nusing System.Text.Json.Nodes;\nrecord RegisteredJob(string Class,string Operation,string Executable,string Sha256,JsonObject ExactScope,bool Uac,IReadOnlyDictionary<string,string> Dependencies,string[]? Arguments=null,bool Desktop=false);\nstatic class RegisteredJobs {internal static readonly RegisteredJob[] Catalog=["
    +job+"]; public static RegisteredJob? Find(Request r)=>Catalog.SingleOrDefault(x=>x.Class==r.Class&&x.Operation==r.Operation);\n"+template.Substring(validate);
  var program=File.ReadAllText(Source("tools/norrevio-task-host/Program.cs"));
  const string entry=" static int Main(string[] args){string? output=null;try{";
  // Splitting into exactly two parts proves the entry text occurs once, so the Replace below
  // injects code at exactly one place.
  Need(program.Split(entry).Length==2,"Maintained TaskHost entry changed.");
  // Adds two modes at the start of Main: "--v41-fixtures" runs the fixtures, and
  // "--v41-check-manifest" reads a manifest, prints VALIDATED_NOT_EXECUTED and returns 0 without
  // executing.
  program=program.Replace(entry,entry+" if(args.SequenceEqual(new[]{\"--v41-fixtures\"}))return V40HostFixtures.Run(); if(args.Length==2&&args[0]==\"--v41-check-manifest\"){var checkedRequest=ReadManifest(args[1]);Console.WriteLine(\"VALIDATED_NOT_EXECUTED \"+checkedRequest.Id);return 0;}",StringComparison.Ordinal);
  File.WriteAllText(Path.Combine(hostSource,"RegisteredJobs.g.cs"),catalog);
  File.WriteAllText(Path.Combine(hostSource,"Program.g.cs"),"#nullable enable\n"+program);
  // Default compile items are off, so only the listed sources and the two generated files are
  // compiled, and any warning fails the build.
  var project=new XDocument(new XElement("Project",new XAttribute("Sdk","Microsoft.NET.Sdk"),
    new XElement("PropertyGroup",new XElement("OutputType","Exe"),new XElement("TargetFramework","net10.0-windows"),new XElement("AssemblyName","NorreVioTaskHost"),
      new XElement("ImplicitUsings","enable"),new XElement("Nullable","enable"),new XElement("TreatWarningsAsErrors","true"),new XElement("EnableDefaultCompileItems","false")),
    new XElement("ItemGroup",sources.Concat(new[]{Path.Combine(hostSource,"Program.g.cs"),Path.Combine(hostSource,"RegisteredJobs.g.cs")}).Select(p=>new XElement("Compile",new XAttribute("Include",p))))));
  var projectPath=Path.Combine(hostSource,"Host.csproj");
  project.Save(projectPath);
  // The build, fixture and preflight steps each stop preparation on a non-zero exit, before
  // anything is dispatched.
  await OfflineAsync("build",new[]{"dotnet","build",projectPath,"-c","Release","-o",bin,"--nologo","--disable-build-servers"},package,root,cancellation).ConfigureAwait(false);
  var host=Path.Combine(bin,"NorreVioTaskHost.exe");
  await OfflineAsync("catalog-fixture",new[]{host,"--v41-fixtures"},package,root,cancellation).ConfigureAwait(false);
  var manifest=Path.Combine(root,".codex-local/hosts/manifests",op+".json");
  Save(manifest,new{Version=1,Id=op,Class="STRUCTURAL_PRIVILEGED",Operation=op,Receipt=Relative(receipt),ExactScope=scope});
  // The .sha256 sidecar holds the manifest's lowercase hash, computed after the manifest is fully
  // written.
  File.WriteAllText(manifest+".sha256",Hash(manifest));
  await OfflineAsync("manifest-preflight",new[]{host,"--v41-check-manifest",Relative(manifest)},package,root,cancellation).ConfigureAwait(false);
  // HostArgs and Output are left null, so LaunchAsync passes "--manifest" with the root-relative
  // manifest path and results go to package/execution.
  var prepared=new Prepared(root,host,manifest,package,receipt,Hash(host),Hash(Path.ChangeExtension(host,".dll")),Hash(manifest),Hash(token));
  Save(Path.Combine(package,"dispatch-preparation.json"),new{Status="PREPARED_NOT_EXECUTED",Prepared=prepared,HostRoot=hostRoot,Pins=pins,Dependencies=dependencies,Scope=scope,DispatchStarted=false});
  return prepared;
 }
 /// <summary>
 /// Installs nothing and builds nothing. It checks the operation identity and location, writes the
 /// token, selection and manifest into a fresh package under the machine operations root, and
 /// points execution output at the evidence root.
 /// </summary>
 internal static Prepared PrepareProduct(ProductEngineSessionSelection selection,Request request,string workerDirectory)
 {
   var operations=Path.GetFullPath(ProductOperationsRoot);
   // The comparison ignores case, so the same Windows path in different casing is accepted.
   Need(Path.GetFullPath(selection.OperationsDirectory!).Equals(operations,StringComparison.OrdinalIgnoreCase),"The selection does not use the machine operations directory.");
   var operationName="p05-"+request.Id;
   Need(OperationName.IsMatch(operationName),"Product operation identity is not an exact reviewed Engine id.");
   Need(Directory.Exists(operations),"Machine operations directory is unavailable.");
   ProductInstallation.RequireNoReparse(operations,Path.GetDirectoryName(Path.GetDirectoryName(operations)));
   var package=Path.Combine(operations,operationName);
   // Even a stray file with the package name blocks preparation, because CreateDirectory would
   // otherwise fail later.
   Need(!Directory.Exists(package)&&!File.Exists(package),"This reviewed operation already has preparation evidence; no replay.");
   var worker=Path.Combine(Path.GetFullPath(ProductEvidenceRoot),operationName,"execution");
   // Existing evidence for this operation name also blocks it, so an id whose package was removed
   // still cannot be prepared again.
   Need(!Directory.Exists(Path.GetDirectoryName(worker)),"This reviewed operation already has protected evidence; no replay.");
   Directory.CreateDirectory(package);
   var host=Path.Combine(workerDirectory,ProductHostName);
   Need(File.Exists(host)&&File.Exists(Path.ChangeExtension(host,".dll"))
     &&File.Exists(Path.Combine(workerDirectory,ProductHostCatalogName)),
     "The prebuilt product host is absent from this installation.");
   var token=Path.Combine(package,"token.json");var selectionPath=Path.Combine(package,"selection.json");
   File.WriteAllText(token,request.Json);Save(selectionPath,selection);
   var manifest=new ProductHostManifest(1,operationName,request.Id,request.Kind,request.Recovery,
     request.Endpoints,Hash(token),Hash(selectionPath),
     ProductEngineSession.EngineSha256,
     true,0,0,ProductAuthority);
   var manifestPath=Path.Combine(package,"manifest.json");Save(manifestPath,manifest);File.WriteAllText(manifestPath+".sha256",Hash(manifestPath));
   // LaunchAsync reads result.json from this "host" folder inside the package.
   var receipt=Path.Combine(package,"host");
   var prepared=new Prepared(operations,host,manifestPath,package,receipt,Hash(host),
     Hash(Path.ChangeExtension(host,".dll")),Hash(manifestPath),Hash(token),
     new[]{"--manifest",operationName},worker);
   Save(Path.Combine(package,"dispatch-preparation.json"),new{Status="PREPARED_NOT_EXECUTED",Transport="ProductHost",Prepared=prepared,Manifest=manifest,DispatchStarted=false});
   return prepared;
 }
 /// <summary>
 /// Arguments go through ArgumentList, so each one reaches the process as a separate argument
 /// without manual quoting.
 /// </summary>
 static ProcessStartInfo Start(string executable,string root,IEnumerable<string> args,bool redirected=true)
 {
  var info=new ProcessStartInfo(executable){WorkingDirectory=root,UseShellExecute=false,
   CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,
   RedirectStandardOutput=redirected,RedirectStandardError=redirected};
  foreach(var a in args)info.ArgumentList.Add(a);
  return info;
 }
 /// <summary>
 /// Runs one unelevated preparation step and always saves a "&lt;phase&gt;-process.json" record.
 /// Cancellation takes precedence over the exit code, and a non-zero exit stops preparation.
 /// </summary>
 static async Task OfflineAsync(string phase,string[] args,string package,string root,
   CancellationToken cancellation)
 {
  cancellation.ThrowIfCancellationRequested();
  using var p=Process.Start(Start(args[0],root,args.Skip(1)))??
    throw new IOException("Offline TaskHost preparation did not launch.");
  // Both streams start draining before the wait, so a child that fills its output pipe cannot
  // stall.
  var stdout=p.StandardOutput.ReadToEndAsync();var stderr=p.StandardError.ReadToEndAsync();
  var cancelled=false;
  try{await p.WaitForExitAsync(cancellation).ConfigureAwait(false);}
  catch(OperationCanceledException)when(cancellation.IsCancellationRequested){cancelled=true;}
  finally{if(!p.HasExited){try{p.Kill(true);}catch(InvalidOperationException)when(p.HasExited){}}
    // The record is written on success, failure and cancellation alike, with exit code and
    // captured output.
    await p.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);Save(Path.Combine(package,phase+"-process.json"),new{Arguments=args,ProcessId=p.Id,ExitCode=p.ExitCode,Stdout=await stdout,Stderr=await stderr,Cancelled=cancelled,DispatchStarted=false,Elevated=false});}
  cancellation.ThrowIfCancellationRequested();
  Need(p.ExitCode==0,"First offline preparation failure preserved; protected dispatch not started.");
 }
 /// <summary>
 /// Re-hashes host, assembly, manifest and token, and refuses to start if any changed. It then
 /// waits without a token for the host and interprets its result.json.
 /// </summary>
 static async Task LaunchAsync(Prepared prepared)
 {
  Need(Hash(prepared.Host)==prepared.HostHash&&Hash(Path.ChangeExtension(prepared.Host,".dll"))==prepared.AssemblyHash
    &&Hash(prepared.Manifest)==prepared.ManifestHash&&Hash(Path.Combine(prepared.Package,"token.json"))==prepared.TokenHash,"Prepared transport pins changed; no execution.");
  using var host=Process.Start(Start(prepared.Host,prepared.Root,prepared.HostArgs??new[]{"--manifest",Path.GetRelativePath(prepared.Root,prepared.Manifest).Replace('\\','/')}))
    ??throw new IOException("TaskHost did not launch; inspect operation, no retry.");
  var stdout=host.StandardOutput.ReadToEndAsync();var stderr=host.StandardError.ReadToEndAsync();
  await host.WaitForExitAsync().ConfigureAwait(false);
  // Recorded before the exit code is checked, so even a rejected dispatch leaves its output in the
  // package.
  Save(Path.Combine(prepared.Package,"task-host-process.json"),new{ProcessId=host.Id,ExitCode=host.ExitCode,Stdout=await stdout,Stderr=await stderr,DispatchStarted=true});
  Need(host.ExitCode==0,"TaskHost rejected or failed; no replay.");
  using var result=JsonDocument.Parse(File.ReadAllText(Path.Combine(prepared.Receipt,"result.json")));
  var element=result.RootElement;
  var status=element.TryGetProperty("status",out var statusElement)?statusElement.GetString():null;
  // A declined elevation prompt becomes OperationCanceledException, distinguishing it from a
  // failed execution.
  if(status=="NOT_EXECUTED"&&element.TryGetProperty("reason",out var reason)&&reason.GetString()=="UAC_CANCELLED")
   throw new OperationCanceledException("Windows permission declined; protected operation did not execute.");
  // A child exit of 3 with the worker's refusal file is surfaced as a typed privileges exception
  // rather than a generic failure.
  if(status=="CHILD_COMPLETED_REVIEW_ITS_RECEIPTS"&&element.TryGetProperty("exit",out var childExit)&&PrivilegeRefusal(childExit.GetInt32(),prepared.Execution) is{} refusal)
   throw refusal;
  // The only accepted outcome is this status with a child exit of exactly 0.
  Need(status=="CHILD_COMPLETED_REVIEW_ITS_RECEIPTS"&&element.TryGetProperty("exit",out var exitCode)&&exitCode.GetInt32()==0,
    "Protected child has no successful terminal receipt; inspect operation before any new action.");
 }
 /// <summary>
 /// Pairs with RefuseWithoutPrivileges and RunWorker's return of 3. It returns null unless the exit
 /// is 3, the refusal file exists and its reason matches.
 /// </summary>
 internal static ProductPrivilegesUnavailableException? PrivilegeRefusal(int exit,string execution)
 {
  if(exit!=3||execution.Length==0)return null;
  var refused=Path.Combine(execution,"product-worker-refused.json");
  if(!File.Exists(refused))return null;
  using var document=JsonDocument.Parse(File.ReadAllText(refused));
  if(!document.RootElement.TryGetProperty("reason",out var reason)||reason.GetString()!="NORREVIO_PRIVILEGES_UNAVAILABLE")return null;
  // A missing or null diagnostics field gives an empty message.
  return new ProductPrivilegesUnavailableException(document.RootElement.TryGetProperty("diagnostics",out var diagnostics)?diagnostics.GetString()??"":"");
 }
 /// <summary>
 /// An empty missing list returns false and writes nothing. The diagnostics delegate is invoked
 /// only when a refusal is recorded.
 /// </summary>
 internal static bool RefuseWithoutPrivileges(string evidence,IReadOnlyList<string> missing,Func<string> diagnostics)
 {
  if(missing.Count==0)return false;
  Save(Path.Combine(evidence,"product-worker-refused.json"),new{reason="NORREVIO_PRIVILEGES_UNAVAILABLE",missing,diagnostics=diagnostics(),refused=true});
  return true;
 }
 public static int RunWorker(string selectionPath,string tokenPath,string evidence,bool recovery)
  =>RunWorker(selectionPath,tokenPath,evidence,recovery,null,null);
 /// <summary>
 /// Returns 0 on success, 3 when privileges are missing, and 1 on any other failure.
 /// </summary>
 public static int RunWorker(string selectionPath,string tokenPath,string evidence,bool recovery=false,string? expectedTokenSha256=null,string? expectedSelectionSha256=null)
 {
   // Supplying either expected hash marks a product run, so the evidence path is validated before
   // anything is created there.
   if(expectedTokenSha256!=null||expectedSelectionSha256!=null)
   {
    try{RequireProductEvidenceLocation(evidence);}
    catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or ArgumentException){Console.Error.WriteLine(ex.Message);return 1;}
   }
   Directory.CreateDirectory(evidence);
   try{
    // The same bytes are hashed and parsed, so the content that was checked is exactly the content
    // that is used.
    var selectionBytes=File.ReadAllBytes(selectionPath);var tokenBytes=File.ReadAllBytes(tokenPath);
    var s=JsonSerializer.Deserialize<ProductEngineSessionSelection>(selectionBytes)??throw new IOException("Exact product selection absent.");
    var tokenText=RequireProductWorkerScope(s,selectionBytes,tokenBytes,expectedSelectionSha256,expectedTokenSha256,recovery);
    // Refusal comes after the scope checks but before the ledger, so a refused run does not
    // consume the operation.
    if(RefuseWithoutPrivileges(evidence,ProductPrivileges.Missing(),ProductPrivileges.Diagnostics))return 3;
    // The ledger is consumed before the engine opens. A second run with the same operation fails
    // there rather than executing twice.
    ConsumeProductLedger(s,evidence);
    // Native transport, reconciliation and presentation snapshots are disabled for the worker's
    // engine instance.
    var o=ProductEngineSession.CreateOptions(s)with{EnableNativeTransport=false,StartReconciliation=false,PersistPresentationSnapshot=false};
    using var e=ProductEngineSession.OpenEngine(s,o);
    if(recovery){var rr=V40.PreparedEngineRecovery.FromJson(tokenText);Save(Path.Combine(evidence,"product-recovery-result.json"),e.Recover(rr,Path.Combine(evidence,"recovery")));}
    else
    {
     // Each action writes its evidence into a subfolder named after its operation.
     var result=V40.EngineStructuralBatch.Execute(V40.PreparedEngineBatch.FromJson(tokenText),action=>e.ExecuteReviewedAction(action,Path.Combine(evidence,action.Operation)));
     Save(Path.Combine(evidence,"product-batch-result.json"),result);
    }
    return 0;
   }
   catch(Exception ex){Save(Path.Combine(evidence,"product-worker-first-failure.json"),new{Error=ex.ToString(),DispatchStarted=true});return 1;}
 }
 /// <summary>
 /// Expected layout: "--p05-engine-worker selection token output", then optionally "--recovery",
 /// then optionally "--expect-sha256 &lt;token&gt; &lt;selection&gt;". The token hash comes first;
 /// any other trailing text makes parsing fail.
 /// </summary>
 public static bool TryParseWorkerArguments(string[] args,out string selection,out string token,out string output,out bool recovery,out string? expectedToken,out string? expectedSelection)
 {
  selection=token=output="";recovery=false;expectedToken=expectedSelection=null;
  if(args.Length<4||args[0]!="--p05-engine-worker")return false;
  var rest=args.Skip(4).ToArray();
  if(rest.FirstOrDefault()=="--recovery"){recovery=true;rest=rest.Skip(1).ToArray();}
  // Requires exactly three remaining items. Something like "--expect-sha256 abc" alone is left in
  // rest and rejected below.
  if(rest.Length==3&&rest[0]=="--expect-sha256"){expectedToken=rest[1];expectedSelection=rest[2];rest=Array.Empty<string>();}
  if(rest.Length!=0)return false;
  selection=args[1];token=args[2];output=args[3];
  return true;
 }
 /// <summary>
 /// A non-product selection with no expected hashes returns the token unchecked. Every other
 /// combination must be a product selection with both hashes, elevation and a matching machine
 /// composition.
 /// </summary>
 internal static string RequireProductWorkerScope(ProductEngineSessionSelection selection,byte[] selectionBytes,byte[] tokenBytes,string? expectedSelection,string? expectedToken,bool recovery)
 {
  var product=selection.OperationsDirectory!=null;
  if(!product&&expectedSelection==null&&expectedToken==null)return Encoding.UTF8.GetString(tokenBytes);
  // Both hashes must be 64 characters. A non-product selection with hashes fails here, as does a
  // product selection without them.
  Need(product&&expectedSelection is{Length:64}&&expectedToken is{Length:64},"Product worker requires the frozen selection and token hashes.");
  // Lowering only the expected value makes the comparison case-insensitive, because Hash output is
  // already lowercase.
  Need(Convert.ToHexStringLower(SHA256.HashData(selectionBytes))==expectedSelection!.ToLowerInvariant(),"Product selection differs from the reviewed manifest.");
  Need(Convert.ToHexStringLower(SHA256.HashData(tokenBytes))==expectedToken!.ToLowerInvariant(),"Product token differs from the reviewed manifest.");
  using(var identity=WindowsIdentity.GetCurrent())
   Need(new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator),"Product worker requires the reviewed UAC elevation.");
  var composition=ProductMachineConfiguration;
  Need(File.Exists(composition)&&(!RequireAdministratorOwnedComposition||ProductInstallation.AdministratorOnly(composition)),"The machine composition is absent or not administrator-only.");
  var machine=JsonSerializer.Deserialize<ProductEngineSessionSelection>(File.ReadAllBytes(composition))??throw new IOException("Machine composition is empty.");
  // Equality is judged by re-serializing both objects, so any differing property fails, even one
  // the worker never reads.
  Need(JsonSerializer.Serialize(machine)==JsonSerializer.Serialize(selection),"The reviewed selection differs from the machine composition.");
  var discovery=machine.DiscoveryConfiguration;
  // The machine composition must name a discovery configuration, and when ownership checks are
  // enabled that file must be administrator-only too.
  Need(discovery!=null&&(!RequireAdministratorOwnedComposition||ProductInstallation.AdministratorOnly(discovery)),"The machine discovery is not administrator-only.");
  return Encoding.UTF8.GetString(tokenBytes);
 }
 /// <summary>
 /// Accepts only "&lt;evidence root&gt;/&lt;p05-32hex&gt;/execution" and returns the operation
 /// name. For example "&lt;root&gt;/p05-&lt;32 hex&gt;/execution" yields "p05-&lt;32 hex&gt;",
 /// while "&lt;root&gt;/p05-x/execution" is rejected.
 /// </summary>
 internal static string RequireProductEvidenceLocation(string evidence)
 {
  var root=Path.GetFullPath(ProductEvidenceRoot);
  var package=Path.GetDirectoryName(Path.GetFullPath(evidence));
  var operation=Path.GetFileName(package);
  Need(OperationName.IsMatch(operation)&&Path.GetFileName(Path.GetFullPath(evidence))=="execution"
    &&string.Equals(Path.GetDirectoryName(package),root,StringComparison.OrdinalIgnoreCase),"Product worker evidence is outside its reviewed operation package.");
  Need(Directory.Exists(root),"Product evidence root is unavailable.");
  ProductInstallation.RequireNoReparse(evidence,Path.GetDirectoryName(Path.GetDirectoryName(root)));
  return operation;
 }
 /// <summary>
 /// Does nothing for non-product selections. Otherwise it records the operation in the ledger
 /// exactly once.
 /// </summary>
 internal static void ConsumeProductLedger(ProductEngineSessionSelection selection,string evidence)
 {
  if(selection.OperationsDirectory==null)return;
  var operation=RequireProductEvidenceLocation(evidence);
  var ledger=Path.GetFullPath(ProductLedgerRoot);
  Need(Directory.Exists(ledger),"Product single-use ledger is unavailable.");
  ProductInstallation.RequireNoReparse(ledger,Path.GetDirectoryName(ledger));
  // CreateNew throws if this operation's ledger file already exists, which is what makes each
  // operation id usable once.
  using var stream=new FileStream(Path.Combine(ledger,operation+".json"),FileMode.CreateNew,FileAccess.Write,FileShare.None);
  JsonSerializer.Serialize(stream,new{Operation=operation,ConsumedUtc=DateTime.UtcNow,Consumed=true});
 }
}
