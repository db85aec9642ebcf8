/*
 * Rebuilds the native endpoint state that a completed Remove operation left behind. It re-reads a
 * chain of evidence files (owner publication, started and closed reservations, review, direct
 * effect, terminal A7 receipt and next preparation) and cross-checks their hashes and identities.
 * CurrentRestoration returns that state with the file pins it read, or null when no completed
 * restoration is current. Read instead loads a state from one given pin. The reference methods
 * turn either source into native references from the FX tree, and Project merges a native contract
 * with a current one. CandidateNativeLibrary binds one hash-checked adapter module per process for
 * lazy P/Invoke.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
namespace V40;

internal static class CandidateNativeBaseline
{
    /// <summary>
    /// JSON, null-dereference, argument and access failures from the evidence chain become one
    /// IOException, so callers catch a single type; any other exception type passes through
    /// unwrapped.
    /// </summary>
    internal static (CurrentState State, FilePin[] Pins) CurrentRestoration(string stateDirectory,string endpoint)
    { try { return CurrentRestorationCore(stateDirectory,endpoint); } catch (Exception e) when(e is JsonException or NullReferenceException or ArgumentException or UnauthorizedAccessException) { throw new IOException("Current native restoration evidence is unreadable or malformed; reviewed Replace unavailable",e); } }
    /// <summary>
    /// Returns (null, no pins) when there is no owners directory or no latest publication, or when
    /// that publication still names an owner or foreign history; only an unowned publication
    /// without history is followed further.
    /// </summary>
    private static (CurrentState State, FilePin[] Pins) CurrentRestorationCore(string stateDirectory,string endpoint)
    { var owners=Path.Combine(stateDirectory,"owners"); if(!Directory.Exists(owners)) return(null,Array.Empty<FilePin>()); var current=new OwnerStore(owners).Latest(endpoint); if(current is null || current.Owner is not null || current.ForeignHistory is not null) return(null,Array.Empty<FilePin>());
      // Hashes the file, reads it and hashes it again, so a file rewritten mid-read is rejected;
      // the pin keeps the first hash and the full path and is added only once both hashes agree.
      var pins=new List<FilePin>(); static T bag<T>(string path,List<FilePin> bag) { var pin=new FilePin(Path.GetFullPath(path),Evidence.FileHash(path)); var value=Evidence.Read<T>(path); Evidence.Require(Evidence.FileHash(path)==pin.Sha256,"Native restoration evidence changed while reading"); bag.Add(pin); return value; }
      // The closed record sits beside the started one with .closed.json in place of .started.json;
      // while it is absent, the result is no restoration rather than an error.
      var started=ActionReservation.Started(stateDirectory,endpoint,current.Operation); var closed=started.Replace(".started.json",".closed.json",StringComparison.Ordinal); if(!File.Exists(closed)) return(null,Array.Empty<FilePin>());
      // Re-reads the publication from its revision file (revision 42 becomes twenty digits ending
      // in 00042) and requires it to serialize identically to the store's latest entry, so the
      // pinned file is the publication just checked.
      var publication=bag<Publication>(Path.Combine(stateDirectory,"owners",Core.GuidOf(endpoint),current.Revision.ToString("D20")+".json"),pins); Evidence.Require(Evidence.Serialize(publication)==Evidence.Serialize(current) && publication.Endpoint==endpoint,"Current native restoration publication changed"); var start=bag<JsonObject>(started,pins); var close=bag<JsonObject>(closed,pins); Evidence.Require(start["Endpoint"]?.GetValue<string>()==endpoint && start["Id"]?.GetValue<string>()==publication.Operation,"Native restoration reservation identity differs");
      // The reservation names the evidence directory; its review must be a Remove of this endpoint
      // and operation whose Before state had an owner, with a plan hash matching both a fresh
      // digest and the reservation's recorded hash.
      var evidence=start["Evidence"]?.GetValue<string>() ?? throw new IOException("Native restoration execution evidence absent"); var review=bag<Review>(Path.Combine(evidence,"review.json"),pins); Evidence.Require(review.Plan.Kind==OperationKind.Remove && review.Plan.Endpoint==endpoint && review.Plan.Id==publication.Operation && review.Plan.Before.Owner is not null && Evidence.Digest(review.Plan)==review.PlanHash && start["PlanHash"]?.GetValue<string>()==review.PlanHash,"Exact completed native-restoration review required");
      // Ties the effect to the review through the plan hash and to the result through digests of
      // effect and activation; a non-null Successor or any other activation status fails the
      // chain.
      var direct=RecoveryContinuation.Direct(stateDirectory,endpoint,publication.Operation,evidence) ?? throw new IOException("Native restoration DirectEffect evidence absent"); pins.AddRange(direct.Usable); var result=bag<ExecutionResult>(Path.Combine(direct.Directory,"result.json"),pins); var effect=bag<ActionEffectReceipt>(Path.Combine(direct.Directory,"effect.json"),pins); var effectHash=Evidence.Digest(effect); Evidence.Require(effect.Kind==OperationKind.Remove && effect.Endpoint==endpoint && effect.Operation==publication.Operation && effect.PlanHash==review.PlanHash && effect.Successor is null && Evidence.Digest(result.Effect)==effectHash && effect.ActivationHash==Evidence.Digest(result.Activation) && result.Activation.Status== "COMPLETED_DIAGNOSTIC_NOT_ACQUIRED","Native restoration DirectEffect/activation differs");
      // A pin carried in the closed record replaces the default a7.json path, after its hash is
      // confirmed.
      var nativePath=Path.Combine(evidence,"a7.json"); var a7=close["A7"]; if(a7 is not null){var preserved=JsonSerializer.Deserialize<FilePin>(a7.ToJsonString(),(JsonSerializerOptions)null) ?? throw new IOException("Terminal A7 pin absent"); Evidence.Require(Evidence.FileHash(preserved.Path)==preserved.Sha256,"Terminal A7 pin changed"); nativePath=preserved.Path;}
      // The next preparation is looked up beside whichever A7 receipt was chosen, not necessarily
      // in the evidence directory.
      var terminal=bag<A7Receipt>(nativePath,pins); var next=bag<Plan>(Path.Combine(Path.GetDirectoryName(nativePath),"next-preparation.json"),pins);
      // One effect hash must agree across effect digest, receipt, publication and closed record;
      // one revision must agree across receipt, publication and closure.
      Evidence.Require(terminal.Usable && terminal.Endpoint==endpoint && terminal.Operation==publication.Operation && terminal.EffectHash==effectHash && publication.EffectHash==effectHash && terminal.PublicationRevision==publication.Revision && close["Operation"]?.GetValue<string>()==publication.Operation && close["EffectHash"]?.GetValue<string>()==effectHash && close["PublicationRevision"]?.GetValue<long>()==publication.Revision,"Native restoration publication/closure/A7 differs");
      // The next preparation must be the one the receipt hashed, for this endpoint, starting
      // unowned and with no Config present.
      Evidence.Require(terminal.NextKind==next.Kind && terminal.NextPreparationHash==Evidence.Digest(next) && next.Endpoint==endpoint && next.Before.Owner is null && !next.Before.Contract.Snapshot.Config.Exists,"Native restoration next-preparation witness differs"); CurrentState nativeBefore;
      // A following Remove must see the same FX tree that the reviewed removal recorded as
      // external, and its Before state is used as it is; a Replace instead uses its external
      // contract as the native baseline.
      if(next.Kind==OperationKind.Remove){ Evidence.Require(RegistryState.Equal(next.Before.Contract.Snapshot.Fx,review.Plan.External.Snapshot.Fx),"Completed native restoration FX differs"); nativeBefore=next.Before; }
      else { Evidence.Require(next.Kind==OperationKind.Replace && next.ExplicitDisplacement && next.External.Snapshot.Endpoint==endpoint && Evidence.Serialize(ForeignDisplacement.Recognize(next.Before,next.External))==Evidence.Serialize(next.ForeignReview),"Completed native replacement preparation differs"); nativeBefore=next.Before with {Contract=next.External}; }
      // The returned state drops resources, foreign history and prior provider, and the pins come
      // back in read order.
      ForeignProcessing.RequireOrdinaryIntegration(nativeBefore.Contract); return (nativeBefore with {Resources=Array.Empty<ResourceAuthority>(),ForeignHistory=null,PriorProvider=null},pins.ToArray());
    }

    /// <summary>
    /// Prefers an explicit native-before pin; otherwise it falls back to the restoration chain, and
    /// IO, invalid-operation or JSON failures yield no references.
    /// </summary>
    internal static string[] ObservationReferences(WindowsInputs input,string endpoint)
    {
        if(input.NativeBeforeForeign is not null) return ObservationReferences(input.NativeBeforeForeign,endpoint);
        try { var observation=CurrentRestoration(input.StateDirectory,endpoint).State; return observation is null?Array.Empty<string>():TechnicalStrategies.NativeReferences(observation.Contract.Snapshot.Fx); }
        catch(Exception e) when(e is IOException or InvalidOperationException or JsonException){return Array.Empty<string>();}
    }

    /// <summary>
    /// Only a Remove plan for this endpoint whose Before state has an owner yields references,
    /// taken from that owner's external snapshot FX; anything else, including a null plan, yields
    /// an empty array.
    /// </summary>
    internal static string[] CompletionReferences(Plan plan,string endpoint)
        =>plan is not null && plan.Kind==OperationKind.Remove && plan.Before is not null && plan.Before.Owner is not null && plan.Endpoint==endpoint?TechnicalStrategies.NativeReferences(plan.Before.Owner.Contract.External.Snapshot.Fx):Array.Empty<string>();
    /// <summary>
    /// Requires non-null Values and Children at every node; a null tree fails, and an empty
    /// Children map ends the recursion as valid.
    /// </summary>
    private static bool TreeShape(Tree tree) => tree?.Values is not null && tree.Children is not null && tree.Children.Values.All(TreeShape);
    internal static CurrentState Read(FilePin pin,string endpoint)
    {
        try
        {
            Evidence.Require(Evidence.FileHash(pin.Path)==pin.Sha256,"Native restoration baseline changed");
            var current=Evidence.Read<CurrentState>(pin.Path);
            // The shape is checked before the identity rule, so a malformed file reports missing
            // structure rather than dereferencing null; the device state must parse as an int.
            if(current?.Contract?.Snapshot is null || !TreeShape(current.Contract.Snapshot.Fx) || !TreeShape(current.Contract.Properties) || current.Contract.Device?["state"] is not JsonValue state || !state.TryGetValue<int>(out _)) throw new IOException("Native restoration baseline lacks required contract, snapshot, FX, Properties or device shape; reviewed Replace unavailable");
            // Only an unowned contract for this endpoint whose device state equals 1 is accepted.
            Evidence.Require(current.Owner is null && current.Contract.Snapshot.Endpoint==endpoint && current.Contract.Device["state"]?.GetValue<int>()==1,"Exact unowned native restoration endpoint required");
            ForeignProcessing.RequireOrdinaryIntegration(current.Contract);
            return current;
        }
        catch(Exception e)when(e is JsonException or UnauthorizedAccessException) { throw new IOException("Native restoration baseline unreadable or malformed; reviewed Replace unavailable",e); }
    }
    /// <summary>
    /// IO and invalid-operation failures from the loader or either check become (false, message);
    /// other exception types propagate, and success returns a null reason.
    /// </summary>
    internal static (bool Available,string Reason) AssessReplacement(CurrentState current,Func<ContractState> native)
    {
        try { var baseline=native(); ForeignProcessing.RequireOrdinaryIntegration(baseline); ForeignDisplacement.Recognize(current,baseline); return (true,null);}
        catch(Exception e) when(e is IOException or InvalidOperationException) { return (false,e.Message); }
    }

    /// <summary>
    /// A null pin yields no references without reading anything; otherwise Read's failures
    /// propagate.
    /// </summary>
    internal static string[] References(FilePin pin,string endpoint) => pin is null?Array.Empty<string>():TechnicalStrategies.NativeReferences(Read(pin,endpoint).Contract.Snapshot.Fx);
    internal static string[] ObservationReferences(FilePin pin,string endpoint)
    {
        // Same references as References, but IO, invalid-operation and JSON failures give an empty
        // array instead of throwing.
        try { return References(pin,endpoint); } catch(Exception e) when(e is IOException or InvalidOperationException or JsonException) { return Array.Empty<string>(); }
    }
    internal static ContractState Project(CurrentState native,CurrentState current)
    {
        // Native and current must share endpoint, device and driver shape before any fields are
        // transferred.
        Evidence.Require(native.Owner is null && native.Contract.Snapshot.Endpoint==current.Contract.Snapshot.Endpoint && RestoreStatus.SameDevice(native.Contract.Device,current.Contract.Device) && ContractResolver.DriverShape(native.Contract.Device)==ContractResolver.DriverShape(current.Contract.Device),"Native restoration cannot transfer endpoint/driver identity");
        ForeignProcessing.RequireOrdinaryIntegration(native.Contract);
        // Keeps the native FX and the rest of the native snapshot, but takes device, Technical,
        // Com, Apo, DllHash and Boot from the current contract, and resets Config to
        // Evidence.Empty.
        return native.Contract with {Device=current.Contract.Device,Technical=current.Contract.Technical,Snapshot=native.Contract.Snapshot with{
            Com=current.Contract.Snapshot.Com,Apo=current.Contract.Snapshot.Apo,DllHash=current.Contract.Snapshot.DllHash,Config=Evidence.Empty,Boot=current.Contract.Snapshot.Boot
        }}; }
}

/// <summary>Binding for the already-pinned N3 adapter. This resolver supplies
/// that exact module during lazy P/Invoke binding.</summary>
internal static class CandidateNativeLibrary
{
    /// <summary>
    /// Serializes Bind so that module, path and hash are checked and set together.
    /// </summary>
    private static readonly object gate=new();
    /// <summary>
    /// Zero until the first successful Bind; after that, the process stays bound to this module.
    /// </summary>
    private static nint module;
    private static string path,hash;
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
    private static extern uint GetModuleFileName(nint module,StringBuilder name,int capacity);

    /// <summary>
    /// Binds once per process: a repeat call with the same path (case-insensitive) and hash returns
    /// at once, and any other candidate fails.
    /// </summary>
    internal static void Bind(string candidatePath,string expectedHash)
    {
        lock(gate)
        {
            var full=Path.GetFullPath(candidatePath);
            // The hash is checked before loading and again below against the file that Windows
            // actually mapped.
            Evidence.Require(Evidence.FileHash(full)==expectedHash,"Candidate adapter changed before exact load");
            if(module!=IntPtr.Zero)
            {
                Evidence.Require(string.Equals(path,full,StringComparison.OrdinalIgnoreCase) && hash==expectedHash,"Engine native dependency already bound to another candidate");
                return;
            }
            var loaded=NativeLibrary.Load(full);
            try
            {
                var name=new StringBuilder(32768);
                // GetModuleFileName returns the characters copied; a result equal to capacity
                // signals truncation, so the length must stay strictly below it.
                var length=GetModuleFileName(loaded,name,name.Capacity);
                Evidence.Require(length>0 && length<name.Capacity && string.Equals(Path.GetFullPath(name.ToString()),full,StringComparison.OrdinalIgnoreCase) && Evidence.FileHash(name.ToString())==expectedHash,"Resolved native module differs from pinned adapter");
                // Only the N3 name maps to the loaded handle; returning zero for other names
                // leaves default probing. The runtime accepts one resolver per assembly, which the
                // module guard above keeps to a single call.
                NativeLibrary.SetDllImportResolver(typeof(NorreVioEngine).Assembly,(library,_,_)=>library=="NorreVio.Native.N3.dll"?loaded:IntPtr.Zero);
                // State is set only after every check passes; on failure the catch frees the
                // handle and rethrows, leaving the class unbound.
                path=full; hash=expectedHash; module=loaded;
            }
            catch { NativeLibrary.Free(loaded); throw; }
        }
    }
}

internal sealed record PackageSpec(FilePin Source,string Destination)
{
    /// <summary>
    /// Class is left out of serialized JSON when it is null.
    /// </summary>
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
    public string Class { get; init; }
}

internal sealed record PackageFile(bool Exists,string Sha256,string Identity,string Security);

internal sealed record PackageFacts(Tree Com,Tree Apo,PackageFile File,string[] Dependencies,bool DependencyObservationComplete);
