/*
 * Supports inspection and reporting of capture endpoints. It holds records for reviews and phase
 * timings, and a filesystem watcher that turns changes under an authority root into source
 * notices. A read-only pass writes each listed endpoint's registry, device, recipe, planner and
 * IPC facts to result.json. Reason texts map to short codes, and a check on validation receipts
 * tells whether all correlated capture intervals overlap. The watcher keeps its watchers until
 * Dispose, and its behaviour depends on whether it watches a prior provider's root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Microsoft.Win32;

namespace V40;

internal record Review(Plan Plan, string PlanHash, string ReviewText, DateTime ReviewedUtc, string EvidenceClass);
/// <summary>
/// Frequency travels with the ticks so seconds can be derived later as ElapsedTicks / Frequency;
/// for example, 5,000,000 ticks at 10,000,000 per second is 0.5 s.
/// </summary>
internal record Timing(string Phase, long ElapsedTicks, DateTime Utc, string Observation, long Frequency);
internal class Timings
{
    /// <summary>
    /// One stopwatch starts when the object is built, so every mark is measured from construction
    /// and marks stay comparable within one instance.
    /// </summary>
    readonly Stopwatch watch = Stopwatch.StartNew(); internal readonly List<Timing> Values = [];
    internal void Mark(string phase, string observation = "observed") => Values.Add(new(phase, watch.ElapsedTicks, DateTime.UtcNow, observation, Stopwatch.Frequency));
}
internal sealed class EndpointAuthoritySource : IDisposable
{
    readonly string root, id; readonly SourceAccounting source; readonly Action<Notice> notify; readonly Func<bool>? relevant; readonly bool readOnlyPrior; readonly List<FileSystemWatcher> watchers = [];
    internal EndpointAuthoritySource(string root, string endpoint, SourceAccounting source, Action<Notice> notify, bool readOnlyPrior = false, Func<bool>? relevant = null)
    {
        // The endpoint's GUID form is what Changed compares against the second segment of each
        // changed path.
        this.root = Path.GetFullPath(root); id = Core.GuidOf(endpoint); this.source = source; this.notify = notify; this.relevant = relevant; this.readOnlyPrior = readOnlyPrior;
        // In prior-provider mode only the existing root is watched, recursively, and no
        // directories are created.
        if (readOnlyPrior)
        {
            var watcher = new FileSystemWatcher(this.root){ IncludeSubdirectories=true, NotifyFilter=NotifyFilters.FileName|NotifyFilters.DirectoryName|NotifyFilters.Size|NotifyFilters.LastWrite };
            watchers.Add(watcher);
            // The error handler raises a failure unless the relevance callback returns false, so a
            // missing callback still reports. A rename reports both the old and the new path.
            watcher.Created += (_,e)=>Changed(e.FullPath); watcher.Changed += (_,e)=>Changed(e.FullPath); watcher.Deleted += (_,e)=>Changed(e.FullPath); watcher.Renamed += (_,e)=>{Changed(e.OldFullPath);Changed(e.FullPath);}; watcher.Error += (_,_)=>{ if(relevant?.Invoke()!=false)source.Ingress(endpoint,NoticeKind.SourceFailure,null,"Prior-provider authority watcher interrupted"); };
            // If enabling events fails, every watcher created so far is disposed before the
            // exception continues.
            try { watcher.EnableRaisingEvents = true; } catch { Dispose(); throw; }
            return;
        }
        try
        {
            // Each kind directory is created first because a FileSystemWatcher needs an existing
            // directory. Each kind gets its own watcher.
            string[] kinds = ["owners", "intent", "actions", "formal-selected", "diagnostics"];
            foreach (var kind in kinds)
            {
                var watched = Path.Combine(this.root, kind); Directory.CreateDirectory(watched);
                var watcher = new FileSystemWatcher(watched) { IncludeSubdirectories = true, NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite };
                watchers.Add(watcher);
                watcher.Created += (_, e) => Changed(e.FullPath); watcher.Changed += (_, e) => Changed(e.FullPath); watcher.Deleted += (_, e) => Changed(e.FullPath);
                // A watcher error is reported as a SourceFailure naming the interrupted kind.
                watcher.Renamed += (_, e) => { Changed(e.OldFullPath); Changed(e.FullPath); }; watcher.Error += (_, _) => source.Ingress(endpoint, NoticeKind.SourceFailure, null, $"Authority watcher interrupted: {kind}");
                watcher.EnableRaisingEvents = true;
            }
        } catch { Dispose(); throw; }
    }
    /// <summary>
    /// Classifies a changed path relative to the root. The first segment picks the kind and the
    /// second must be this endpoint's GUID.
    /// </summary>
    void Changed(string path)
    {
        // A null relevance callback counts as relevant; only an explicit false drops the event.
        if (relevant?.Invoke()==false)return;
        var relative = Path.GetRelativePath(root, path); var parts = relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (readOnlyPrior && parts[0] is not ("owners" or "actions")) return;
        // In prior-provider mode, a change to the owners or actions directory itself (one segment)
        // means the namespace changed.
        if (readOnlyPrior && parts.Length == 1) { source.Ingress(source.Endpoint, NoticeKind.SourceFailure, null, "Prior-provider authority namespace changed"); return; }
        // The path owners/{id}/a.json passes and owners/{id} passes regardless of extension. The
        // paths owners/{other}/a.json and owners/{id}/a.tmp are dropped.
        if (parts.Length < 2 || !parts[1].Equals(id, StringComparison.OrdinalIgnoreCase) || parts.Length > 2 && !path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return;
        string? kind = parts[0] switch { "owners" => "Owner", "intent" => "Intent", "actions" => "Recovery", "formal-selected" => "Formal", "diagnostics" => "Diagnostic", _ => null };
        if (kind == null) return;
        // Formal, diagnostic and intent changes become NamespaceChanged notices passed to notify.
        // Owner and recovery changes are ingested as source failures.
        if (kind is "Formal" or "Diagnostic" or "Intent") notify(source.ObserveUnowned(source.Endpoint, NoticeKind.NamespaceChanged,null,kind));
        else source.Ingress(source.Endpoint, NoticeKind.SourceFailure,null,$"{kind} publication changed");
    }
    public void Dispose() { foreach (var watcher in watchers) watcher.Dispose(); }
}
internal static class EndpointInspection
{
    /// <summary>
    /// Reads a JSON string array of input-file paths, collects one row per endpoint, then saves the
    /// rows in one result file.
    /// </summary>
    internal static void Run(string inputList, string output)
    {
        Directory.CreateDirectory(output); var rows=new List<object>();
        foreach(var cls in Evidence.Read<string[]>(inputList))
        {
            var input=Evidence.Read<WindowsInputs>(cls); var endpoint = input.QualifiedEndpoint; Core.GuidOf(endpoint);
            var owners=new OwnerStore(Path.Combine(input.StateDirectory,"owners")); var observations=new Applicability(Path.Combine(output,"observer",Core.GuidOf(endpoint)));
            // The record copy is what gets the per-endpoint native evidence directory under
            // output/native/{guid}, leaving the read input unchanged.
            var nativeInput = input with {}; nativeInput.EvidenceDirectory = Path.Combine(output, "native", Core.GuidOf(endpoint));
            using var windows=new WindowsPlatform(nativeInput,owners,observations,false,false,true);
            // The registry is opened in its 64-bit view.
            using var root=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64);
            var device=windows.Device(endpoint,CancellationToken.None,false);
            var effect=RegistryState.Read(root,Structural.Fx(endpoint)); var config=RegistryState.Read(root,Structural.Config(endpoint)); var com=RegistryState.Read(root,Structural.Com); var apo=RegistryState.Read(root,Structural.Apo); var properties=RegistryState.Read(root,EffectPolicyIntent.PropertiesPath(endpoint));
            // The text field takes the effect value with index 5, falls back to index 1, then to
            // an empty string. The last argument estimates boot time in UTC as now minus the
            // system tick count in milliseconds.
            var snapshot=new Snapshot(endpoint,effect,com,apo,config,Evidence.FileHash(input.NativeDll.Path).ToUpperInvariant(),RegistryState.Text(effect,"{d04e05a6-594b-4fb6-a80d-01af5eed7d1d},5")??RegistryState.Text(effect,"{d04e05a6-594b-4fb6-a80d-01af5eed7d1d},1")??"",DateTime.UtcNow-TimeSpan.FromMilliseconds(Environment.TickCount64));
            var state=new ContractState(device,snapshot,properties,WindowsPlatform.Technical(device,snapshot,root,null));
            // Each recipe's file hash must equal its recorded Sha256 before the envelope is read.
            // A mismatch fails the Require with "Recipe changed".
            var recipes=input.Recipes.Select(p=>{Evidence.Require(Evidence.FileHash(p.Path)==p.Sha256,"Recipe changed");return Evidence.Read<RecipeEnvelope>(p.Path);}).ToArray();
            // A present reference.pcm is only described. A hashing failure is kept as the error
            // text, and sha256 stays null instead of stopping the run.
            var reference=Path.Combine(Structural.Data(endpoint),"reference.pcm"); object? diagnostic=null; if(File.Exists(reference)){string? hash=null;string? message=null;try{hash=IpcResources.StableHash(reference);}catch(Exception ex){message=ex.Message;}diagnostic=new {path=reference,length=new FileInfo(reference).Length,sha256=hash,error=message,semantics="OBSERVATION_ONLY"};}
            // IPC read failures are recorded in the row as ipcError rather than ending the
            // inspection.
            object? ipc=null;string? ipcError=null;try{ipc=windows.Read(endpoint);}catch(Exception ex){ipcError=ex.Message;}
            rows.Add(new{endpoint,state,decision=Planner.Resolve(state,recipes,false),owner=owners.Latest(endpoint)?.Owner,defaultRoles=windows.DefaultRoles(endpoint),diagnostic,ipc,ipcError});
        }
        // The transition, command and write totals are written as constant zeros beside the
        // read-only capability type.
        Evidence.Save(Path.Combine(output,"result.json"),new{endpoints=rows,totalUniqueSourceTransitions=0,totalObservedStateCommands=0,totalSourceNamespaceWrites=0,capabilityType="READ_ONLY_EXACT_CANDIDATE_INSPECTION"});
    }
}
internal static class EngineActionReasons
{
    /// <summary>
    /// Maps exact reason sentences, compared ordinally and case-sensitively, to codes. Several
    /// sentences share one code, such as AwaitingReconciliation.
    /// </summary>
    static readonly Dictionary<string,string> exact=new(StringComparer.Ordinal){
        ["Current observed applicability; fresh review and immediate CAS still required"]="Allowed",
        ["Absent endpoint; fresh review and immediate CAS still required"]="Allowed",
        ["Explicit Formal test; quiet confirmation is still required"]="Allowed",
        ["Independent durable participation intent"]="Allowed",
        ["Current exact bulk membership facts; ineligible members keep independent outcomes"]="Allowed",
        ["Already NorreVio-owned and current; retain unchanged in the complete review"]="AlreadyIntegrated",
        ["Current endpoint facts are awaiting reconciliation"]="AwaitingReconciliation",
        ["Consumed membership facts awaiting reconciliation"]="AwaitingReconciliation",
        ["Consumed bulk membership facts are awaiting reconciliation"]="AwaitingReconciliation",
        ["Candidate APO deployment authority is unavailable; endpoint observation remains current. Review deployment before structural/audio operations"]="DeploymentUnavailable",
        ["Recovery requires its separate reviewed continuation"]="RecoveryPending",
        ["Recovery requires its separate continuation"]="RecoveryPending",
        ["Recording endpoint is unavailable"]="EndpointUnavailable",
        ["Current default capture role needs exact default-binding preservation and review"]="DefaultRole",
        ["Operation is outside this provisioned activation scope"]="OutsideScope",
        ["Endpoint already has an owner"]="AlreadyIntegrated",
        ["Current foreign processing requires explicit Replace / Take Control approval"]="ForeignProcessing",
        ["Current foreign processing needs explicit displacement, not Re-adapt"]="ForeignProcessing",
        ["Current foreign processing requires its own reviewed operation"]="ForeignProcessing",
        ["Current processing attachment provenance is unresolved"]="ProcessingUnresolved",
        ["Existing endpoint IPC is unowned; integration would consume it and requires exact resource authority"]="ReferenceProvenance",
        ["Existing diagnostic reference requires exact retained Created or borrowed/restoration provenance"]="ReferenceProvenance",
        ["Pinned diagnostic reference payload is unavailable"]="ReferenceUnavailable",
        ["Pinned endpoint IPC payload is unavailable"]="ReferenceUnavailable",
        ["Current capture endpoint identity is not established"]="IdentityUnknown",
        ["Current technical interface/effect observation is incomplete"]="TechnicalIncomplete",
        ["Current PCM/float endpoint format is absent, malformed or outside reviewed same-channel conversion support"]="FormatUnsupported",
        ["Endpoint is not integrated"]="NotIntegrated",
        ["Current attachment is absent or foreign"]="AttachmentChanged",
        ["Previous-generation Foreign processing requires reviewed Replace; Remove requires current V40.3 ownership"]="PreviousGeneration",
        ["No current foreign attachment"]="NoForeignProcessing",
        ["Current foreign processing observed; exact native restoration authority is unavailable"]="ReplaceUnavailable",
        ["Owned endpoint is not current; resolve its contract before Integrate selected"]="OwnerNotCurrent",
        ["Current contract is already applicable"]="AlreadyCurrent",
        ["Current exact owned contract is required"]="OwnerNotCurrent",
        ["Exact single functional source resource is unavailable"]="ReferenceUnavailable",
        ["Recording endpoint is present; use Remove"]="EndpointPresent",
        ["Every reviewed integration strategy for this endpoint failed to open it for ordinary capture"]="StrategiesExhausted"};
    /// <summary>
    /// Reasons that carry a variable suffix are matched by prefix only.
    /// </summary>
    static readonly (string Prefix,string Code)[] prefixes=[("Activation binding unavailable: ","ActivationUnavailable"),("Exact restoration of the absent endpoint is unavailable: ","ForgetRestorationUnavailable")];
    /// <summary>
    /// The exact table is tried first, then the prefixes in order. For example, "Activation binding
    /// unavailable: no slot" gives ActivationUnavailable, and any unmatched text gives
    /// Unclassified.
    /// </summary>
    internal static string Code(string reason){if(exact.TryGetValue(reason,out var code))return code;foreach(var (prefix,mapped)in prefixes)if(reason.StartsWith(prefix,StringComparison.Ordinal))return mapped;return "Unclassified";}
    /// <summary>
    /// Returns a copy of the permission with its code derived from its reason text.
    /// </summary>
    internal static EnginePermission Coded(EnginePermission permission)=>permission with{Code=Code(permission.Reason)};
}
internal static class FormalOverlap
{
    /// <summary>
    /// True only when every member has a receipt and a common moment exists inside all of their
    /// correlated intervals. An empty set gives false.
    /// </summary>
    internal static bool Measured(IEnumerable<EngineValidationMember> members)
    {
        var rows=members.ToArray(); if(rows.Length==0||rows.Any(m=>m.Receipt==null))return false;
        var intervals=new List<(double Start,double End)>();
        // A receipt fails unless its file exists, its hash equals the member's hash, and it is
        // marked submitted, source-matched and detected-passed. Timing, when present, must be
        // measured and carry a correlated origin.
        foreach(var member in rows){if(!File.Exists(member.Receipt)||Evidence.FileHash(member.Receipt!)!=member.Hash)return false;var receipt=JsonNode.Parse(File.ReadAllText(member.Receipt!));if(receipt?["submitted"]?.GetValue<bool>()!=true||receipt["sourceMatches"]?.GetValue<bool>()!=true||receipt["detected"]?["Passed"]?.GetValue<bool>()!=true)return false;if(receipt["requestTiming"] is JsonObject timing&&(timing["Measured"]?.GetValue<bool>()!=true||timing["CorrelatedOriginQpcSeconds"]==null))return false;
        // Each interval needs finite bounds with end strictly after start.
        if(receipt?["correlatedStartQpcSeconds"]?.GetValue<double>() is not double start||receipt["correlatedEndQpcSeconds"]?.GetValue<double>() is not double end||!double.IsFinite(start)||!double.IsFinite(end)||end<=start)return false;intervals.Add((start,end));}
        // Overlap holds when the latest start precedes the earliest end. For example, [1,3] and
        // [2,5] give 2 < 3, which is true, while [1,2] and [2,3] give 2 < 2, which is false,
        // because touching ends don't count.
        return intervals.Max(x=>x.Start)<intervals.Min(x=>x.End);
    }
}
