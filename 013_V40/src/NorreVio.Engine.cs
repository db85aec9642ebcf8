/*
 * Prepares and runs one reviewed operation on an audio endpoint. Prepare reads the configured
 * inputs and the live endpoint state, then checks capability, recipe pins and, for Replace, a
 * pinned native-before observation. It builds and seals a plan and writes each step's evidence as
 * JSON into the output directory, ending with gate.json marked not executed. Worker takes the
 * saved review and the hash the caller supplies, such as the reviewHash recorded in gate.json. It
 * re-digests the review, requires an administrator token, and hands the sealed plan to
 * ReviewedActions.Execute. The remaining types wrap a package review, read a provider binary's
 * identity only when its hash matches, and describe a research activation scope.
 */
#nullable enable
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace V40;
internal static class EngineOperations
{
    /// <summary>
    /// Lists only files directly in the application base directory, not subfolders. The extension
    /// match is an exact string comparison, and Order() sorts paths so the pin list and any digest
    /// over it stay stable between runs.
    /// </summary>
    internal static FilePin[] BinaryPins()=>Directory.EnumerateFiles(AppContext.BaseDirectory).Where(p=>Path.GetExtension(p) is ".exe" or ".dll" or ".json").Order().Select(p=>new FilePin(p,Evidence.FileHash(p))).ToArray();
    /// <summary>
    /// Reads the live state and writes evidence files. The platform is built with flags that differ
    /// from Worker's. Each Evidence.Require or thrown exception stops preparation, leaving only the
    /// files saved up to that point.
    /// </summary>
    internal static void Prepare(OperationKind kind,string inputPath,string endpoint,string output,string? nativeBeforePath=null)
    {
        var timings=new Timings();
        var inputs=Evidence.Read<WindowsInputs>(inputPath);
        _=Core.GuidOf(endpoint);
        // Replace is the only kind that needs nativeBeforePath; for every other kind it may stay
        // null.
        Evidence.Require(kind!=OperationKind.Replace||nativeBeforePath!=null,"Replace requires an exact pinned pre-foreign native observation");
        Directory.CreateDirectory(output);
        ActionReservation.CheckClear(inputs.StateDirectory,endpoint);
        var applicability=new Applicability(Path.Combine(inputs.StateDirectory,"applicability"));
        var owners=new OwnerStore(Path.Combine(inputs.StateDirectory,"owners"));
        using var platform=new WindowsPlatform(inputs,owners,applicability,false,true,true);
        var initial=platform.Read(endpoint);
        timings.Mark("EligibilityAndPreparationRead","observed");
        // The initial observation is saved before any capability or recipe check, so a failed
        // preparation still leaves before.json.
        Evidence.Save(Path.Combine(output,"before.json"),initial);
        ResearchActivation.RequireOperation(inputs,kind);
        // The integration argument is true for both Integrate and Replace, and the with-expression
        // then swaps in the research qualification from the inputs.
        var strategy=Planner.Strategy(endpoint,Environment.OSVersion.Version.ToString(),kind is OperationKind.Integrate or OperationKind.Replace) with{Qualification=ResearchActivation.Qualification(inputs)};
        // capability.json is written before the Require on the next line, so an unqualified
        // capability still leaves its status on disk.
        var capabilityReady=platform.Preflight(strategy,out var capabilityStatus);Evidence.Save(Path.Combine(output,"capability.json"),new{capabilityReady,capabilityStatus,exactResearchBuild=true,nextContext=0});
        Evidence.Require(capabilityReady,"Activation capability unqualified: "+capabilityStatus);
        var recipeDirectory=Path.Combine(inputs.StateDirectory,"recipes");
        // Pins listed in the inputs come first, followed by the sorted *.json files in the state
        // recipes directory. If that directory is missing, only the listed pins are used.
        var recipePins=inputs.Recipes.Concat(Directory.Exists(recipeDirectory)?Directory.EnumerateFiles(recipeDirectory,"*.json").Order().Select(p=>new FilePin(p,Evidence.FileHash(p))):Array.Empty<FilePin>()).ToArray();
        // Every recipe's current hash is compared with its pin before the file is parsed, so a
        // listed recipe edited after pinning stops preparation.
        var recipes=recipePins.Select(p=>{Evidence.Require(Evidence.FileHash(p.Path)==p.Sha256,"Recipe pin changed");return Evidence.Read<RecipeEnvelope>(p.Path);}).ToArray();
        var ipc=inputs.IpcPayload;
        // Remove may go ahead with no observed resources and no IPC payload. Any other kind needs
        // at least one of the two.
        if(kind!=OperationKind.Remove&&initial.Resources.Length==0&&ipc==null)throw new IOException("No endpoint IPC: gate requires a separately pinned sample payload input");
        CurrentState? replaced=null;ForeignLayoutReview? foreignReview=null;FilePin? nativeBeforePin=null;
        if(kind==OperationKind.Replace){
            nativeBeforePin=new(Path.GetFullPath(nativeBeforePath!),Evidence.FileHash(nativeBeforePath!));replaced=Evidence.Read<CurrentState>(nativeBeforePin.Path);
            // All four conditions must hold: the old observation has no owner, its device state
            // reads 1 (a missing value becomes -1 and fails), it names this same endpoint, and its
            // consumed shared value equals the current one.
            var nativeOwnedReconnect=replaced.Owner==null&&(int)(replaced.Contract.Device["state"]?.GetValue<int>()??-1)==1&&replaced.Contract.Snapshot.Endpoint==endpoint&&Planner.SharedConsumed(replaced.Shared)==Planner.SharedConsumed(initial.Shared);
            Evidence.Require(nativeOwnedReconnect,"Native-before-foreign observation does not bind current exact unowned endpoint/shared authority");
            Evidence.Save(Path.Combine(output,"foreign-before.json"),initial);
            // foreign-before.json stores the current observation, meaning the foreign state.
            // replaced holds the pinned native observation that recognition is compared against.
            foreignReview=ForeignDisplacement.Recognize(initial,replaced.Contract);Evidence.Save(Path.Combine(output,"foreign-recognition.json"),foreignReview);
        }
        // The pin order is: application binaries, native DLL and probe, the inputs file, then the
        // optional native-before pin, recipes, the optional activation research file, and the
        // binding refresh pins.
        var inputPins=BinaryPins().Concat(new[]{inputs.NativeDll,inputs.NativeProbe,new FilePin(Path.GetFullPath(inputPath),Evidence.FileHash(inputPath))}).Concat(nativeBeforePin==null?Array.Empty<FilePin>():new[]{nativeBeforePin}).Concat(recipePins).Concat(inputs.ActivationResearch==null?Array.Empty<FilePin>():new[]{inputs.ActivationResearch}).Concat(BindingRefresh.InputPins(inputs)).ToArray();
        Evidence.Save(Path.Combine(output,"machine-observation.json"),new{Environment.OSVersion.VersionString,Services=PassiveNative.Services(),Processes=PassiveNative.Processes(),initial.TargetDefaultRoles,servicesStopped=0,settingsChanged=0,resourcesCreated=0});
        ForeignProviderEndpointState? foreignProvider=null;
        // foreignReview is set only on the Replace path, so other kinds never query the foreign
        // private store.
        if(foreignReview!=null)foreignProvider=ForeignPrivateProviders.Describe(foreignReview,new WindowsForeignPrivateStore(false,null).Read);
        var plan=Planner.Prepare(kind,initial,Environment.OSVersion.Version.ToString(),inputPins,ipc,recipes,explicitForeign:kind==OperationKind.Replace,canonicalForeignNative:replaced?.Contract,providerEviction:foreignProvider) with{Activation=strategy};
        timings.Mark("ContractResolutionAndMutationPlan","observed");
        // Only Replace adds the stakes text, which names each displaced slot and CLSID so the
        // sealed review text records what is being displaced.
        var stakes=kind==OperationKind.Replace?" This operation PERMANENTLY displaces the current foreign attachment(s) "+string.Join(", ",foreignReview!.Attachments.Select(a=>a.Slot+" ("+a.Clsid+")"))+". The exact foreign-before values are precommit rollback authority; a later normal Remove restores pinned canonical native/current state, not the displaced foreign integration. Explicit operator authorization is required.":"";
        // With no provider description, the text states that only the attachment is touched.
        // Otherwise it names the exact membership and child entry to remove.
        if(kind==OperationKind.Replace)stakes+=foreignProvider==null?" AttachmentOnly provider: private application state cannot be safely identified and is not modified.":" FullEndpointEviction: remove only "+foreignProvider.Endpoint+" membership from "+foreignProvider.RootPath+"/"+foreignProvider.MemberName+" and delete only child "+foreignProvider.ChildName+"; all other private/global state preserved; exact private rollback before commit only.";
        // Sealing with class READ_ONLY_LIVE_PREPARATION is what later lets Worker accept this
        // review; any other class is refused there.
        var review=Planner.Seal(plan,"Review exact endpoint, full V38 contract mutation including Config and bypass, preserved raw restoration state, explicitly attributed resources and shared DLL/COM/APO; Create only absent resources, retire only owned resources, retain borrowed resources; endpoint-local disable/enable; no service fallback; fresh transport admission mandatory; dedicated Runtime diagnostic explicit only; no operation started. Execution requires current operator scope and actual UAC consent. Exact research qualification is recorded in the plan."+stakes,"READ_ONLY_LIVE_PREPARATION");timings.Mark("ReviewAndSeal","observed");Evidence.Save(Path.Combine(output,"review.json"),review);Evidence.Save(Path.Combine(output,"timings.json"),timings.Values);
        // gatePassed stays false and the status is PREPARED_NOT_EXECUTED. The reviewHash written
        // here is the value Worker expects as its hash argument.
        Evidence.Save(Path.Combine(output,"gate.json"),new{status="PREPARED_NOT_EXECUTED",endpoint,reviewHash=Evidence.Digest(review),plan=review.PlanHash,preinstallationAudioChanged=false,gatePassed=false,processHelpersStopped=0,servicesStopped=0,exactResearchBuild=true,render="Not acquired",foreignVerificationStatus=foreignReview,verificationOnly="Optional explicit Verify Processing/Test Sample only; normal playback requires fresh exact transport; no pre-cycle connection/proof",journalPolicy="Durable worker journal; uncertain disable requires exact current intent review; no replay/global fallback"});
        Console.WriteLine(Path.Combine(output,"gate.json"));
    }
    internal static void Worker(string reviewPath,string hash,string inputPath,string? qualificationSpec=null)
    {
        // The digest is compared before the token check, so a changed review fails even when run
        // elevated.
        var review=Evidence.Read<Review>(reviewPath);Evidence.Require(Evidence.Digest(review)==hash,"Outer review seal changed");using var id=WindowsIdentity.GetCurrent();Evidence.Require(new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator),"No protected operation without UAC token");
        Evidence.Require(review.EvidenceClass=="READ_ONLY_LIVE_PREPARATION","Fixture review cannot authorize a Windows mutation");var inputs=Evidence.Read<WindowsInputs>(inputPath);
        // The operation directory sits next to the review file and is named after the plan id. The
        // passive observation is disposed when Worker exits, or earlier through the fault
        // injector's callback.
        var directory=Path.Combine(Path.GetDirectoryName(reviewPath)!,"operation-"+review.Plan.Id);using var passive=new PassiveObservation(Path.Combine(directory,"passive-observation.json"));
        var owners=new OwnerStore(Path.Combine(inputs.StateDirectory,"owners"));
        var applicability=new Applicability(Path.Combine(inputs.StateDirectory,"applicability"));
        using var platform=new WindowsPlatform(inputs,owners,applicability,true,true,false);
        // No spec file means the no-op injector. A spec builds a controlled injector bound to this
        // review and given passive.Dispose.
        var faults=qualificationSpec==null?(IQualificationFaultInjector)NoFaultInjector.Instance:new ControlledFaultInjector(Evidence.Read<QualificationFaultSpec>(qualificationSpec),review,passive.Dispose);
        // Each render row is printed and also overwrites render.json, so the file holds only the
        // last row. Native restoration and the foreign provider description are computed again
        // from whatever current state Execute passes in.
        var result=ReviewedActions.Execute(review,platform,inputs.StateDirectory,directory,inputs.IpcPayload,row=>{Console.WriteLine(Evidence.Serialize(row));Evidence.Save(Path.Combine(directory,"render.json"),row);},faults,current=>WindowsEngineEnvironment.NativeRestorationFor(current,inputs),(current,native)=>ForeignPrivateProviders.Describe(ForeignDisplacement.Recognize(current,native),new WindowsForeignPrivateStore(false,null).Read));
        // The error text comes from result.json in the operation directory, which must exist when
        // the result has no direct effect.
        if(!result.DirectEffect)throw new IOException(result.Status+": "+Evidence.Read<ExecutionResult>(Path.Combine(directory,"result.json")).Error);
    }
}
/// <summary>Opaque capability produced only after fresh live preparation and
/// consumed only by the Windows elevated installation worker.</summary>
public sealed class PreparedEnginePackageInstallation
{
    internal PackageReview Review{get;}
    /// <summary>
    /// Accepts only an Install review from live preparation that has no installation recorded yet;
    /// any other review throws before the object exists.
    /// </summary>
    internal PreparedEnginePackageInstallation(PackageReview review){Evidence.Require(review.Kind=="Install"&&review.EvidenceClass=="READ_ONLY_LIVE_PREPARATION"&&review.Installation==null,"Only an exact reviewed Windows package installation may enter the protected installer");Review=review;}
    public string Operation=>Review.Operation;
    public string Destination=>Review.Package.Destination;
    public string SourceSha256=>Review.Package.Source.Sha256;
    public string ExecutionDirectory=>Review.ExecutionDirectory;
    public string ReviewText=>Review.Text;
    public string ToJson()=>Evidence.Serialize(Review);
}
/// <summary>Factual self-reported identity of an observed Windows provider
/// binary.  A value never implies that NorreVio recognized or endorsed it.</summary>
public record EngineProviderIdentity(string BinaryPath,string? ProductName,string? FileDescription,string? CompanyName,string? FileVersion);
internal static class ProviderIdentity
{
    /// <summary>
    /// Drops control characters, keeps at most the first 240 remaining characters, then trims. For
    /// example, "  Foo\tBar " becomes "FooBar", and input that is blank, or blank once cleaned,
    /// returns null.
    /// </summary>
    internal static string? Text(string? value){if(string.IsNullOrWhiteSpace(value))return null;var bounded=new string(value.Where(c=>!char.IsControl(c)).Take(240).ToArray());return string.IsNullOrWhiteSpace(bounded)?null:bounded.Trim();}
    /// <summary>
    /// Returns null when either argument is null, when the file's SHA-256 hex does not match
    /// expectedHash (compared ignoring case), or when one of the listed file or path exceptions
    /// occurs. Otherwise it returns the full path and the cleaned version-info fields.
    /// </summary>
    internal static EngineProviderIdentity? Observe(string? binary,string? expectedHash)
    {
        if(binary==null||expectedHash==null)return null;
        try{var path=Path.GetFullPath(binary);using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);if(!Convert.ToHexString(SHA256.HashData(stream)).Equals(expectedHash,StringComparison.OrdinalIgnoreCase))return null;var version=FileVersionInfo.GetVersionInfo(path);return new EngineProviderIdentity(path,Text(version.ProductName),Text(version.FileDescription),Text(version.CompanyName),Text(version.FileVersion));}
        catch(Exception exception)when(exception is IOException||exception is UnauthorizedAccessException||exception is Win32Exception||exception is ArgumentException||exception is NotSupportedException)
        {return null;}
    }
}
/// <summary>One exact observed research build and one or more distinct,
/// reboot-isolated activation primitives that NorreVio prepared within its own
/// operator/UAC authority.  A qualification remains bound to this build and must
/// never be generalized as supported Windows behavior.</summary>
internal record ResearchActivationScope(string Campaign,string Endpoint,string WindowsBuild,string Mechanism,string Status,OperationKind[] Operations,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]bool PreserveDefaultRoles=false);
