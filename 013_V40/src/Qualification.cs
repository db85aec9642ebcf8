/*
 * Records a numbered, append-only chain of formal-test selection files for each endpoint and
 * decides whether the newest one validates the endpoint's current owner. A request is first
 * reserved as Pending. It is then closed either by a receipt whose observation file, hash,
 * embedded request and acceptance verdict all agree, or as Unavailable. Each step writes a file
 * numbered one past the last while holding a per-directory lock, so the newest file is the current
 * selection. Applicability keeps a separate per-endpoint counter of boundary records and lets a
 * publish step run while that counter is held still.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace V40;

/// <summary>Canonical current selected formal result; retained history never becomes validation.</summary>
internal record FormalSelection(long Sequence,FunctionalRequest Request,string Outcome,FormalResult? Result);
/// <summary>
/// Selection is null only when there is no owner or nothing has been selected; while a selection
/// has no result, Reason carries its Outcome text.
/// </summary>
internal record FormalStatus(ValidationState State,FormalSelection? Selection,string Reason);

internal sealed class FormalStore
{
    string _directory; public FormalStore(string directory)=>_directory=directory;
    string Dir(string id)=>Path.Combine(_directory,"formal-selected",Core.GuidOf(id));
    /// <summary>
    /// File names are 20-digit zero-padded sequences, so ordinal order equals numeric order and the
    /// last record read has the highest sequence. For example, 00…09 sorts before 00…10. Returns
    /// null when the directory does not exist.
    /// </summary>
    internal FormalSelection? Selected(string id){if(!Directory.Exists(Dir(id)))return null;return Directory.EnumerateFiles(Dir(id),"*.json").Order(StringComparer.Ordinal).Select(Evidence.Read<FormalSelection>).LastOrDefault();}
    internal void Reserve(FunctionalRequest request)
    { Evidence.Require(request.Purpose==FunctionalPurpose.FormalTestSample && Guid.TryParseExact(request.Request,"N",out _),"Exact formal request required"); var dir=Dir(request.Endpoint);Directory.CreateDirectory(dir);
        using var _l=LocalPublicationLock.Open(Path.Combine(dir,"selection.lock"));
        // Every record in the directory is scanned, not only the newest, so a request id can be
        // reserved at most once even after later selections supersede it.
        Evidence.Require(!Directory.EnumerateFiles(dir,"*.json").Select(Evidence.Read<FormalSelection>).Any(x=>x.Request.Request==request.Request),"Formal request already consumed");
        // Sequence starts at 1 in an empty directory, and a new reservation supersedes whatever
        // was selected before, including a still-pending request.
        var selected=new FormalSelection((Selected(request.Endpoint)?.Sequence??0)+1,request,"Pending",null);
        Evidence.Save(Path.Combine(dir,selected.Sequence.ToString("D20")+".json"),selected);}
    internal bool Complete(FormalResult result,EndpointOwner owner,long applicability)
    { var dir=Dir(result.Request.Endpoint);Directory.CreateDirectory(dir);using var _l=LocalPublicationLock.Open(Path.Combine(dir,"selection.lock"));
        // Returns false when the receipt's request is no longer the newest selection or is already
        // closed; record equality compares every field of the request.
        var selected=Selected(result.Request.Endpoint);if(selected?.Request!=result.Request||selected.Outcome!="Pending")return false;
        // A malformed receipt fails here by throwing rather than returning false, and the
        // observation file must still hash to the value the receipt carries.
        Evidence.Require(result.Attempt==result.Request.Request&&result.Status is "PASS"or"FAIL"&&File.Exists(result.ObservationPath)&&Evidence.FileHash(result.ObservationPath)==result.ObservationHash,"Exact submitted formal receipt required");
        // Applicability is compared here against the supplied value; Current later calls
        // Compatible without it.
        if(!Compatible(result.Request,owner,applicability))return false;
        var observation=JsonNode.Parse(File.ReadAllText(result.ObservationPath))!.AsObject();
        // A terminal receipt must be the exact request that was published, not a same-shaped neighbor.
        Evidence.Require(JsonNode.DeepEquals(observation["functional"],JsonNode.Parse(Evidence.Serialize(result.Request))!)&&
            observation["sampleSource"]?.GetValue<string>()==result.Request.SourceHash&&
            (observation["sequence"]?.GetValue<long>()??0)>0,"Formal receipt request/source/submission differs");
        // The stored status must match an independent re-evaluation of the observation, so a PASS
        // label on a failing observation is refused.
        Evidence.Require(FormalAcceptance.Passed(observation)==(result.Status=="PASS"),"Formal verdict contradicts canonical acceptance");
        // The closing record keeps the request, stores PASS or FAIL as its Outcome and takes the
        // sequence after the pending record.
        var final=new FormalSelection(selected.Sequence+1,result.Request,result.Status,result);
        Evidence.Save(Path.Combine(dir,final.Sequence.ToString("D20")+".json"),final);return true;
    }
    internal void Unavailable(FunctionalRequest request,string reason)
    { var dir=Dir(request.Endpoint);Directory.CreateDirectory(dir);using var _l=LocalPublicationLock.Open(Path.Combine(dir,"selection.lock"));
        // Does nothing unless this exact request is the newest pending selection, so a late call
        // cannot overwrite a completed result.
        var s=Selected(request.Endpoint);if(s?.Request!=request||s.Outcome!="Pending")return;
        var next=s with{Sequence=s.Sequence+1,Outcome="Unavailable: "+reason};Evidence.Save(Path.Combine(dir,next.Sequence.ToString("D20")+".json"),next);}
    /// <summary>
    /// A null owner is never compatible, while a null ContractHash on the request or a null
    /// applicability skips that comparison.
    /// </summary>
    internal static bool Compatible(FunctionalRequest r,EndpointOwner? owner,long? applicability=null)=>owner!=null&&r.Endpoint==owner.Endpoint&&r.Run==owner.Run&&r.Generation==owner.Generation&&(r.ContractHash==null||r.ContractHash==Evidence.Digest(owner.Contract))&&(applicability==null||r.Applicability==applicability);
    internal FormalStatus Current(EndpointOwner? owner,bool contractCurrent=true,bool sourceCurrent=true)
    { if(owner==null)return new FormalStatus(ValidationState.NotValidated,null,"No current integration");var s=Selected(owner.Endpoint);if(s==null)return new FormalStatus(ValidationState.NotValidated,null,"No selected qualifying formal result");
        // This runs before the compatibility test, so a result from an older run or generation
        // reports NotValidated rather than Stale.
        if(s.Request.Run!=owner.Run||s.Request.Generation!=owner.Generation)return new FormalStatus(ValidationState.NotValidated,s,"Retained prior generation result; current generation not validated");
        if(!Compatible(s.Request,owner)||!contractCurrent||!sourceCurrent)return new FormalStatus(ValidationState.Stale,s,"Selected formal result is historical or current applicability unresolved");
        // A Pending or Unavailable selection has no result and reports its Outcome as the reason.
        if(s.Result==null)return new FormalStatus(ValidationState.NotValidated,s,s.Outcome);
        // The receipt file is rehashed on every call, so editing or deleting it after completion
        // turns Pass or Fail into Stale.
        var receipt=s.Result;if(!File.Exists(receipt.ObservationPath)||Evidence.FileHash(receipt.ObservationPath)!=receipt.ObservationHash)return new FormalStatus(ValidationState.Stale,s,"Selected formal receipt missing or changed");
        var obj=JsonNode.Parse(File.ReadAllText(receipt.ObservationPath))?.AsObject();
        // The selected object itself must contain the exact requested evidence; a same-hash neighboring run is not persistence.
        if(receipt.Request!=s.Request||receipt.Attempt!=receipt.Request.Request||receipt.Status is not("PASS"or"FAIL")||obj==null||!JsonNode.DeepEquals(obj["functional"],JsonNode.Parse(Evidence.Serialize(receipt.Request)))||FormalAcceptance.Passed(obj)!=(receipt.Status=="PASS"))return new FormalStatus(ValidationState.Stale,s,"Selected receipt cannot re-establish its exact request/verdict");
        return new FormalStatus(receipt.Status=="PASS"?ValidationState.Pass:ValidationState.Fail,s,"Exact selected generation-bound formal result");
    }
}

internal static class FormalAcceptance
{
    /// <summary>
    /// Returns true only when every flag, numeric bound, capture check and required timing check
    /// holds. A missing field reads as NaN or null and fails.
    /// </summary>
    internal static bool Passed(JsonObject observation)
    { var capture=observation["capture"]as JsonObject;var det=observation["detected"]as JsonObject;if(det==null)return false;
      double Full=Value(det,"Full"),Wrong=Value(det,"Wrong"),Baseline=Value(det,"Baseline"),Rms=Value(det,"Rms"),Req=Value(det,"Required");
      var quarters=det["Quarters"]?.AsArray().Select(n=>n?.GetValue<double>()??double.NaN).ToArray();bool Number(double q)=>double.IsFinite(q)&&q>=.55;
      // For example, Full 0.70, Wrong 0.20, Baseline 0.10, all quarters 0.60, Rms 2 and Required 1
      // pass. Wrong 0.30 fails because it must be strictly below 0.30, and any quarter at 0.54
      // misses the 0.55 floor.
      bool values=new[]{Full,Wrong,Baseline,Rms,Req}.All(double.IsFinite)&&quarters!=null&&quarters.Length==4&&quarters.All(Number)&&Full>=.65&&Wrong<.30&&Baseline<.30&&Full-Wrong>=.25&&Rms>=Req&&Rms>0&&Req>=0;
      if(observation["submitted"]?.GetValue<bool>()!=true||observation["observerExit"]?.GetValue<int>()!=0||observation["operational"]?.GetValue<bool>()!=true||observation["candidateMatches"]?.GetValue<bool>()!=true||observation["sourceMatches"]?.GetValue<bool>()!=true||observation["detected"]?["Passed"]?.GetValue<bool>()!=true||!values)return false;
      if(capture==null||!FunctionalEvidence.Capture(capture,8))return false;
      // Request timing is optional, but when present it must report Measured as true.
      var timing=observation["requestTiming"] as JsonObject;if(timing!=null&&timing["Measured"]?.GetValue<bool>()!=true)return false;
      // Sample timing is evaluated only when the observation sets timingRequired to true.
      return observation["timingRequired"]?.GetValue<bool>()!=true||SampleTiming.Evaluate(capture).Normal;}
    /// <summary>
    /// A missing member becomes NaN, which the finiteness test in Passed rejects.
    /// </summary>
    static double Value(JsonObject o,string name)=>o[name]?.GetValue<double>()??double.NaN;
}

/// <summary>A consumed contract boundary is never an accepted state.</summary>
internal record Boundary(long Sequence,string Endpoint,string Reason,string? Activation,DateTime Utc);
internal sealed class Applicability
{
    /// <summary>
    /// gate serializes callers in this process. Retire and WithPublicationBoundary also hold a lock
    /// file inside the endpoint directory while holding it.
    /// </summary>
    readonly string directory;readonly object gate=new();
    internal Applicability(string directory){this.directory=directory;Directory.CreateDirectory(directory);}
    string Dir(string id)=>Path.Combine(directory,Core.GuidOf(id));
    /// <summary>
    /// The current sequence is the largest numeric file name, or 0 when the directory is missing or
    /// empty; files 1 and 3 give 3. C# lock is re-entrant, so Retire can call this while already
    /// holding gate.
    /// </summary>
    internal long Current(string id){lock(gate){var d=Dir(id);return Directory.Exists(d)?Directory.EnumerateFiles(d,"*.json").Select(p=>long.Parse(Path.GetFileNameWithoutExtension(p))).DefaultIfEmpty(0).Max():0;}}
    /// <summary>
    /// checked makes overflow at long.MaxValue throw instead of wrapping to a negative sequence.
    /// Each call appends one boundary record and advances Current by one.
    /// </summary>
    internal Boundary Retire(string id,string reason,string? activation=null){lock(gate){var d=Dir(id);Directory.CreateDirectory(d);using var l=LocalPublicationLock.Open(Path.Combine(d,"sequence.lock"));var sequence=checked(Current(id)+1);var record=new Boundary(sequence,id,reason,activation,DateTime.UtcNow);Evidence.Save(Path.Combine(d,sequence.ToString("D20")+".json"),record);return record;}}
    /// <summary>
    /// Endpoint names that differ only in case are retired once, using the first spelling seen.
    /// </summary>
    internal void Startup(IEnumerable<string> endpoints){foreach(var endpoint in endpoints.Distinct(StringComparer.OrdinalIgnoreCase))Retire(endpoint,"Startup: previous graph/source history is not current proof");}
    /// <summary>
    /// Runs publish while both locks are held, so Retire cannot advance the sequence during
    /// publishing; publish's result is returned unchanged.
    /// </summary>
    internal bool WithPublicationBoundary(string id,Func<bool> publish){lock(gate){var d=Dir(id);Directory.CreateDirectory(d);using var l=LocalPublicationLock.Open(Path.Combine(d,"sequence.lock"));return publish();}}
}
