/*
 * Turns the engine's published endpoint states into microphone views and runs user-reviewed
 * control operations on them: integrate, re-adapt, remove, forget, reviewed recovery, Use
 * toggling, and a sample-playback probe. Endpoint rows arrive through a subscription and an
 * initial enumeration into a revision-guarded cache, which Snapshot projects; the same lock guards
 * a set of claimed endpoints. Every control entry point first claims its exact endpoints
 * all-or-nothing and releases them in a finally block, so overlapping requests on a shared
 * endpoint come back as Deferred. ExecuteAsync sends each target either to a two-stage recovery
 * review or to a per-kind structural batch, and the caller's review callback gates the injected
 * execute delegate. TrySampleAsync admits one playback for Integrated + Use ON endpoints, waits
 * for it to finish or stop early, and classifies the engine's per-endpoint contributions.
 */
using System.Collections;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json;
using NorreVio.Core.Contracts;
using Engine = V40.NorreVioEngine;
using Endpoint = V40.EngineEndpointState;
using Prepared = V40.PreparedEngineBatch;
using Target = V40.EngineBatchTarget;
using Outcome = V40.EngineBatchOutcome;
using Preparation = V40.PreparedEngineRecovery;
using ReviewDescription = V40.EngineReviewDescription;
using RecoveryReview = V40.EngineReviewText;
using TextDescriptor = V40.EngineTextDescriptor;
using EngineStructuralKind = V40.EngineStructuralKind;
using EngineStructuralBatch = V40.EngineStructuralBatch;
using AdmissionDisposition = V40.AdmissionDisposition;
using PublicationEffect = V40.PublicationEffect;
using PlaybackAdmission = V40.EnginePlaybackAdmission;
using PlaybackContribution = V40.EnginePlaybackContribution;
using PlaybackDiagnostic = V40.EnginePlaybackDiagnostic;
using PlaybackOperation = V40.EnginePlaybackOperation;
namespace NorreVio.MicrophoneIntegration;
/// <summary>
/// Adapter between the engine and the microphone UI contract; Dispose ends the engine subscription
/// made in the constructor.
/// </summary>
public sealed class EngineMicrophoneConfiguration:IMicrophoneConfiguration,IDisposable{
    /// <summary>
    /// rows caches the newest published state per exact endpoint ID, compared ordinally. gate
    /// guards rows and activeControls. Changed is raised after each accepted publication.
    /// </summary>
    public event Action? Changed;readonly object gate=new();readonly Dictionary<string,Endpoint>rows=new(StringComparer.Ordinal);
    /// <summary>
    /// Describe sets this message as ExecutionBlockedReason. The batch callback in ExecuteAsync
    /// throws it as an IOException, but only after the review was accepted.
    /// </summary>
    private const string ReplacementIdentityGap="Replace cannot execute: the Engine public review does not identify the displaced provider. A complete Engine-owned provider identity is required before displacement consent.";
    readonly Engine engine;
    /// <summary>
    /// Runs a prepared structural batch. It is only invoked from the batch callback once review
    /// consent and displacement consent have both been given.
    /// </summary>
    readonly Func<Prepared,CancellationToken,Task<V40.EngineBatchExecution?>> execute;
    /// <summary>
    /// Subscribes before enumerating the current endpoints, so a change published between the two
    /// steps is not lost. Publish's revision check keeps the newer row whichever copy arrives
    /// first.
    /// </summary>
    public EngineMicrophoneConfiguration(
        Engine engine,
        Func<Prepared,CancellationToken,Task<V40.EngineBatchExecution?>> execute,
        Func<Preparation,CancellationToken,Task<V40.EngineActionResult>>? recover=null,
        string? recoveryEvidence=null)
    {
        this.engine=engine;
        this.execute=execute;
        // Without an injected transport, recovery reaches the final step and then throws here.
        // RecoverClaimedAsync catches that and reports the member as Failed with this message.
        this.recover=recover??((_,_)=>throw new IOException("Reviewed Recovery transport is not configured."));
        // Evidence root for recovery preparation; each PrepareRecover call gets its own fresh GUID
        // subfolder beneath it.
        this.recoveryEvidence=recoveryEvidence??Path.Combine(Path.GetTempPath(), "NorreVio-p05-recovery");
        subscription=engine.SubscribeStateChanges(Publish);
        foreach(var row in engine.GetEndpoints())Publish(row);
    }
    /// <summary>
    /// Projects the cache under the lock, ordered ordinally by endpoint ID, so callers get a
    /// stable, independent array.
    /// </summary>
    public IReadOnlyList<MicrophoneEndpoint>Snapshot(){lock(gate)return rows.Values.OrderBy(r=>r.Endpoint,StringComparer.Ordinal).Select(Project).ToArray();}
    /// <summary>
    /// A missing engine permission becomes a denial with a placeholder reason. A localisable
    /// Display text is attached only when the engine supplies a code, keyed "Engine.Action.Reason."
    /// plus that code.
    /// </summary>
    static MicrophonePermission Permission(V40.EnginePermission? value)=>new(value?.Allowed??false,value?.Reason??"Engine applicability is not yet published."){Display=value?.Code is not null?new PresentationText("Engine.Action.Reason."+value.Code,value.Reason,ImmutableArray<object?>.Empty):null};
    static MicrophoneEndpoint Project(Endpoint row)
    {
        // The integrate permission prefers IntegrateSelection over Integrate, and the disposition
        // falls back to "Unknown" when the engine publishes none.
        var integration=row.Actions?.IntegrateSelection??row.Actions?.Integrate;
        var integrationDisposition=row.Actions?.IntegrationDisposition??"Unknown";
        // An allowed Readapt overrides both values. ExecuteAsync reads the resulting "ReAdapt"
        // disposition to pick EngineStructuralKind.ReAdapt instead of Integrate.
        if(row.Actions?.Readapt.Allowed==true)
        {
            integration=row.Actions.Readapt;integrationDisposition="ReAdapt";
        }
        // The final positional argument carries the whole engine row serialized to JSON alongside
        // the projected fields.
        return new(row.Endpoint,row.Revision,row.Presentation?.FriendlyName??row.Endpoint,row.Integrated,row.Use,row.Availability,row.IntegrationStatus,row.Current,row.StructuralReady,row.TransportReady,row.Contract,row.Recovery,row.RequiresManagement,row.Visible,row.Ownership,row.Run,row.Generation,integrationDisposition,Permission(integration),Permission(row.Actions?.Remove),Permission(row.Actions?.SetUse),JsonSerializer.Serialize(row))
        {Recover=new(row.RecoveryDetails?.CanPrepareReview??false,row.RecoveryDetails?.Reason??"No reviewed Recovery available."),RecoveryRequiresReenable=row.RecoveryDetails?.RequiresReenableIntent??false,RecoveryRequiresResourceRetirement=row.RecoveryDetails?.RequiresReconstructedResourceRetirement??false,RecoveryOperation=row.RecoveryDetails?.Operation,ForeignProcessing=row.ForeignProcessing,Forget=Permission(row.Actions?.Forget)};
    }
    /// <summary>
    /// Duplicate IDs are reconciled once each, and all reconciliations run concurrently. Any
    /// failure surfaces through WhenAll, and an empty list completes at once.
    /// </summary>
    public Task RefreshAsync(IReadOnlyList<string> endpoints,CancellationToken cancellation=default)
        =>Task.WhenAll(endpoints.Distinct(StringComparer.Ordinal).Select(id=>engine.ReconcileAsync(id,cancellation)));
    public string RecoveryDetails(string endpoint)
    {
        // Reads the engine directly rather than the cache, and throws when the exact endpoint is
        // absent.
        var row=engine.GetEndpointState(endpoint)??throw new IOException("Exact endpoint is not published.");
        // When the engine publishes no recovery details, an anonymous fallback is serialized
        // instead, carrying the row's Recovery flag and a fixed reason.
        return JsonSerializer.Serialize((object?)row.RecoveryDetails??new{Required=row.Recovery,Reason="Recovery requires its exact Engine-reviewed continuation. Integrate is not repair."},new JsonSerializerOptions{WriteIndented=true});
    }
    /// <summary>
    /// Endpoints currently owned by ExecuteAsync, SetUseAsync or RecoverAsync, read and changed
    /// only under gate.
    /// </summary>
    readonly HashSet<string>activeControls=new(StringComparer.Ordinal);
    /// <summary>
    /// Diagnostics sources for samples started by this instance. Live merges them with the optional
    /// external PlaybackLedger.
    /// </summary>
    private readonly ManagedPlaybackLedger ownSamples = new();
    private readonly string? recoveryEvidence;
    /// <summary>
    /// The claim is all-or-nothing. With {A} already held, claiming [A,B] returns false and does
    /// not add B, so a rejected caller never leaves a partial claim behind.
    /// </summary>
    bool Claim(IEnumerable<string>endpoints

){lock(gate)
{if(endpoints.Any(activeControls.Contains))return false;foreach(var id in endpoints)activeControls.Add(id);return true;}}
    void Release(IEnumerable<string>endpoints){lock(gate){foreach(var id in endpoints)activeControls.Remove(id);}}
    /// <summary>
    /// Reviews and executes one action over an exact selection, returning one member result per
    /// selected ID in selection order.
    /// </summary>
    public async Task<MicrophoneBatchResult>ExecuteAsync(MicrophoneAction action,IReadOnlyList<string>exactTargets,Func<MicrophoneReview,CancellationToken,Task<MicrophoneReviewConsent>>review,CancellationToken cancellation=default)
    {
        // The targets are frozen before use. An empty list or a repeated ID (e.g. ["a","a"])
        // throws before anything is claimed.
        ArgumentNullException.ThrowIfNull(review);var frozen=exactTargets.ToImmutableArray();if(frozen.Length==0||frozen.Distinct(StringComparer.Ordinal).Count()!=frozen.Length)throw new ArgumentException("Select a nonempty set of distinct exact endpoints.",nameof(exactTargets));
        // If any target is already owned, every target is reported Deferred and no review is
        // requested.
        if(!Claim(frozen))return new(frozen.Select(id=>new MicrophoneMemberResult(id,action.ToString(),"Deferred","A control operation already owns a selected endpoint.",false)).ToArray());
        try
        {
            // results holds final per-member outcomes, ready groups admissible IDs by structural
            // kind, and recoveries holds rows that take the recovery path.
            var results=new Dictionary<string,MicrophoneMemberResult>(StringComparer.Ordinal);var ready=new Dictionary<EngineStructuralKind,List<string>>();var recoveries=new List<Endpoint>();
            // Rewrites each review request so it shows the whole selection. Members outside the
            // executing set are listed with their current result, or with a SeparateReview
            // placeholder if they have none yet.
            MicrophoneReview Scope(MicrophoneReview request,IEnumerable<string> executing)
                =>request with{SelectedEndpoints=frozen,NonExecutingMembers=frozen.Where(id=>!executing.Contains(id,StringComparer.Ordinal)).Select(id=>results.GetValueOrDefault(id)??new(id,action.ToString(),"SeparateReview","A separate compatible Engine action will review this exact member.",false)).ToArray()};
            foreach(var id in frozen)
            {
                // Endpoints no longer published are rejected immediately rather than being sent to
                // the engine.
                var row=engine.GetEndpointState(id);if(row is null){results[id]=new(id,action.ToString(),"Rejected","Selected exact endpoint is no longer published.",false);continue;}
                // For Integrate, an endpoint with a preparable recovery is routed to reviewed
                // recovery instead of integration, and no integrate permission is checked for it.
                if(action==MicrophoneAction.Integrate&&row.RecoveryDetails?.CanPrepareReview==true){recoveries.Add(row);continue;}
                var projected=Project(row);
                // Any action other than Remove or Forget is checked against the integrate
                // permission.
                var member=action switch{MicrophoneAction.Remove=>projected.Remove,MicrophoneAction.Forget=>projected.Forget,_=>projected.Integrate};
                if(!member.Allowed){results[id]=new(id,action.ToString(),"Rejected",member.Reason,false);continue;}
                // Integrate becomes ReAdapt when Project chose the Readapt permission, so one
                // Integrate request can produce two separate batches.
                var kind=action==MicrophoneAction.Remove?EngineStructuralKind.Remove:action==MicrophoneAction.Forget?EngineStructuralKind.Forget:projected.IntegrationDisposition=="ReAdapt"?EngineStructuralKind.ReAdapt:EngineStructuralKind.Integrate;
                if(!ready.TryGetValue(kind,out var ids))ready[kind]=ids=[];ids.Add(id);
            }
            // Recoveries run one at a time, before any structural batch, each with a review scoped
            // to its single endpoint.
            foreach(var row in recoveries)
            {
                var key=row.Endpoint;
                results[key]=await RecoverFromIntegrateAsync(row,(request,token)=>review(Scope(request,[row.Endpoint]),token),cancellation).ConfigureAwait(false);
            }
            // Each structural kind runs as its own engine batch with its own review.
            foreach(var group in ready)
            {
                // For each endpoint, records the review ID, operation and row state at consent
                // time. These later back the Structural receipt.
                var admitted=new Dictionary<string,(string Review,string Operation,Endpoint State)>(StringComparer.Ordinal);
                // Task.Run gets CancellationToken.None so the batch always starts. Cancellation
                // reaches the batch through its own cancellation argument, and the batch returns
                // an outcome.
                var outcome=await Task.Run(() => EngineStructuralBatch.Run(
                    [.. group.Value.Select(id=>new Target(engine,id))],
                    group.Key,
                    async(prepared,token)=>
                    {
                        // The review lists only this group's members as executing; the rest of the
                        // selection appears as non-executing.
                        var request=Scope(Describe(prepared),group.Value);
                        var approved=await review(request,token).ConfigureAwait(false);
                        // Returning null skips execute when the review is declined, or when
                        // displacement consent is required but not given.
                        if(!approved.Accepted||(request.RequiresDisplacementConsent&&!approved.DisplacementAccepted))return null;
                        // The block is checked after consent, so even an accepted Replace without
                        // complete displaced-provider identity is stopped here by an exception.
                        if(request.ExecutionBlockedReason is {} block)throw new IOException(block);
                        token.ThrowIfCancellationRequested();
                        // Only endpoints still published at this point get a receipt, so a missing
                        // row leads to a null Structural later.
                        foreach(var p in prepared.Actions)if(engine.GetEndpointState(p.Endpoint) is {} rowAtReview)admitted[p.Endpoint]=(request.Id,p.Operation,rowAtReview);
                        return await execute(prepared,token).ConfigureAwait(false);
                    },cancellation:cancellation),CancellationToken.None)
                    .ConfigureAwait(false);
                foreach(var member in outcome.Members)
                {
                    // Prefers the member's direct action and falls back to the integration's last
                    // action.
                    var source=member.Action??member.Integration?.LastAction;
                    var direct=source is {DirectEffect:true,Usable:true};
                    bool? use=null;var detail=member.Reason;
                    // After a direct, usable Integrate or Replace, Use is switched on. Failure is
                    // appended to the detail and use becomes false, but the member's outcome stays
                    // as the engine reported it.
                    if(direct&&member.Disposition is "Integrate" or "Replace")
                    {
                        try
                        {
                            engine.SetUse(member.Endpoint,true);
                            // Success is judged by the republished state, not by the SetUse call
                            // returning.
                            use=engine.GetEndpointState(member.Endpoint)?.Use==true;
                            if(use!=true)detail+=" Integration succeeded; Use ON was not published.";
                        }
                        catch(Exception error)
                        {
                            use=false;
                            detail+=" Integration succeeded; Use activation failed: "+error.Message;
                        }
                    }
                    // The changed flag is true only for direct effects of non-Remove/Forget kinds.
                    // Structural is filled only when the source endpoint matches and its operation
                    // equals the one recorded at review time.
                    results[member.Endpoint]=new(member.Endpoint,member.Disposition??group.Key.ToString(),member.Outcome,detail,direct&&group.Key is not (EngineStructuralKind.Remove or EngineStructuralKind.Forget),use)
                    {Structural=source is not null&&source.Endpoint==member.Endpoint&&admitted.TryGetValue(member.Endpoint,out var receipt)&&receipt.Operation==source.Operation?new(action,receipt.Review,source.Operation,receipt.State.Revision,receipt.State.Run,receipt.State.Generation,source.DirectEffect,source.Usable):null};
                    // Integration retirement is requested after every member, whatever its
                    // outcome.
                    await engine.RetireIntegrationPostAction(member.Endpoint).ConfigureAwait(false);
                }
            }
            // Results are returned in the order of the original selection.
            return new(frozen.Select(id=>results[id]).ToArray());
        }
        finally{Release(frozen);}
    }
    /// <summary>
    /// Maps each prepared action to a review member. A default displaced-provider array is treated
    /// as empty, and provider identity is copied only when present. Unchanged endpoints are listed
    /// separately.
    /// </summary>
    public static MicrophoneReview Describe(Prepared batch)=>new(batch.Id,batch.Actions.Select(a=>
    {
        var p=a.Presentation;var member=new MicrophoneReviewMember(p.Endpoint,p.Device,p.Operation,p.Kind,p.Change,p.Preservation,p.Resources,p.Activation,p.Restoration,p.Displacement,p.RecoveryConsequence,p.RequiresPrivilege);
        member=member with{DisplacedProviders=(p.DisplacedProviders.IsDefault?ImmutableArray<V40.EngineDisplacedProvider>.Empty:p.DisplacedProviders).Select(d=>new MicrophoneDisplacedProvider(d.Slot,d.Position,d.Clsid,d.BinarySha256){Identity=d.Identity is {} i?new(i.BinaryPath,i.ProductName,i.FileDescription,i.CompanyName,i.FileVersion):null}).ToArray()};
        return Present(member,RecoveryReview.Describe(a));
    }).ToArray(),[.. batch.Unchanged.Select(u=>u.Endpoint)]){ExecutionBlockedReason=batch.Actions.Any(a=>{
        if(a.Kind!="Replace")return false;
        return a.Presentation.DisplacedProviders.IsDefaultOrEmpty||
            a.Presentation.DisplacedProviders.Any(d=>
                string.IsNullOrWhiteSpace(d.Slot)||
                string.IsNullOrWhiteSpace(d.Clsid)||
                string.IsNullOrWhiteSpace(d.BinarySha256));
    })?ReplacementIdentityGap:null};
    /// <summary>
    /// Claims the single endpoint, then runs the synchronous SetUse on the thread pool.
    /// </summary>
    public async Task<MicrophoneUseResult>SetUseAsync(string endpoint,bool use,CancellationToken cancellation=default)
    {
        if(!Claim([endpoint]))return new(endpoint,use,false,"Another control operation owns this endpoint.");
        try{
            await Task.Run(()=>
            {
                cancellation.ThrowIfCancellationRequested();
                engine.SetUse(endpoint,use);
            },cancellation).ConfigureAwait(false);
            // Success means the engine published the requested Use value. Any exception, including
            // cancellation, becomes a failed result carrying its message.
            var state=engine.GetEndpointState(endpoint);return new(endpoint,use,state?.Use==use,state?.Use==use?$"Engine published Use {(use?"ON":"OFF")}":"Requested Use was not published.");
        }
        catch(Exception error){return new(endpoint,use,false,error.Message);}
        finally{Release([endpoint]);}
    }
    /// <summary>
    /// Standalone recovery entry point: claims the endpoint and uses the caller's authorization
    /// flags without a preparation stage.
    /// </summary>
    public async Task<MicrophoneMemberResult>RecoverAsync(string endpoint,bool authorizeReenable,bool authorizeResourceRetirement,Func<MicrophoneReview,CancellationToken,Task<MicrophoneReviewConsent>>review,CancellationToken cancellation=default)
    {
        if(!Claim([endpoint]))return new(endpoint,"Recovery","Deferred","Another control operation owns this endpoint.",false,null);
        try{return await RecoverClaimedAsync(endpoint,authorizeReenable,authorizeResourceRetirement,review,cancellation).ConfigureAwait(false);}
        finally{Release([endpoint]);}
    }
    /// <summary>
    /// Two-stage recovery for an endpoint reached through Integrate. A preparation review first
    /// collects intent and the required consents, then RecoverClaimedAsync runs with the captured
    /// row as the expected publication. The caller already holds the claim.
    /// </summary>
    async Task<MicrophoneMemberResult>RecoverFromIntegrateAsync(Endpoint captured,Func<MicrophoneReview,CancellationToken,Task<MicrophoneReviewConsent>>review,CancellationToken cancellation)
    {
        try
        {
            // Only rows whose RecoveryDetails.CanPrepareReview was true reach this method, so the
            // details are present.
            var recovery=captured.RecoveryDetails!;
            var preparation=new MicrophoneReview(System.Guid.NewGuid().ToString("N"),
            [
                new MicrophoneReviewMember(captured.Endpoint,captured.Presentation?.FriendlyName??captured.Endpoint,recovery.Operation??"","Recovery preparation","Prepare the exact Engine Recovery review; no recovery executes at this stage.","Preparation does not authorize endpoint mutation.","Preparation does not authorize resource retirement.","No activation at this stage.","The later Engine review defines the bounded continuation.","No foreign displacement is authorized.",recovery.Reason,false)
            ],[]){Stage=MicrophoneReviewStage.Preparation,EndpointRevision=captured.Revision,RecoveryOperation=recovery.Operation,RequiresReenableConsent=recovery.RequiresReenableIntent,RequiresResourceRetirementConsent=recovery.RequiresReconstructedResourceRetirement};
            PresentPreparation(preparation.Members[0],recovery);
            var intent=await review(preparation,cancellation).ConfigureAwait(false);
            // Declining, or omitting a consent the preparation requires, cancels without preparing
            // anything.
            if(!intent.Accepted||(preparation.RequiresReenableConsent&&!intent.ReenableAccepted)||(preparation.RequiresResourceRetirementConsent&&!intent.ResourceRetirementAccepted))
                return new(captured.Endpoint,"Recovery","Cancelled","Explicit Recovery preparation intent was not supplied.",false,null);
            cancellation.ThrowIfCancellationRequested();
            // The accepted re-enable and retirement intents become the authorization flags for
            // preparation.
            return await RecoverClaimedAsync(captured.Endpoint,intent.ReenableAccepted,intent.ResourceRetirementAccepted,review,cancellation,captured).ConfigureAwait(false);
        }
        catch(OperationCanceledException){return new(captured.Endpoint,"Recovery","Cancelled","Recovery cancelled; no replay.",false,null);}
        catch(Exception error){return new(captured.Endpoint,"Recovery","Failed",error.Message,false,null);}
    }
/// <summary>
/// Compares the captured recovery publication with the current one, via the shared
/// RecoveryPublication rule.
/// </summary>
private static bool SameRecoveryPublication(Endpoint expected,Endpoint current)=>RecoveryPublication.Same(expected, current);
    /// <summary>
    /// When expected is given, the publication is checked three times: before preparing, after
    /// PrepareRecover, and after consent right before recover. Any change rejects the request
    /// rather than continuing on a stale review.
    /// </summary>
    async Task<MicrophoneMemberResult>RecoverClaimedAsync(string endpoint,bool authorizeReenable,bool authorizeResourceRetirement,Func<MicrophoneReview,CancellationToken,Task<MicrophoneReviewConsent>>review,CancellationToken cancellation,Endpoint? expected=null)
    {
        try{
            var row=engine.GetEndpointState(endpoint)??throw new IOException("Exact endpoint is not published.");
            if(expected is not null&&!SameRecoveryPublication(expected,row))return new(endpoint,"Recovery","Rejected","Recovery preparation publication changed; request a fresh review.",false,null);
            // Requires the engine to still offer a reviewable recovery; otherwise its reason is
            // returned, or a default one.
            var state=row.RecoveryDetails;if(state?.CanPrepareReview!=true)return new(endpoint,"Recovery","Rejected",state?.Reason??"Engine has no applicable reviewed Recovery.",false,null);
            // Preparation runs off the calling thread, writing evidence to a unique subfolder.
            var token=await Task.Run(() => engine.PrepareRecover(
                endpoint,
                Path.Combine(recoveryEvidence!,Guid.NewGuid().ToString("N")),
                authorizeReenable,
                authorizeResourceRetirement),
                    cancellation).ConfigureAwait(false);
            if(expected is not null&&!SameRecoveryPublication(expected,engine.GetEndpointState(endpoint)))return new(endpoint,"Recovery","Rejected","Recovery preparation publication changed; request a fresh review.",false,null);
            // The review ID is the prepared attempt, and Members[0] is the one entry that
            // PresentRecovery decorates.
            var request=new MicrophoneReview(token.Attempt,[new(endpoint,row.Presentation?.FriendlyName??endpoint,token.Attempt,"Recovery",token.ReviewText,"Engine exact attributable authority only","Retain all unrelated resources","Only the Engine-reviewed continuation","No mutation replay","No new foreign displacement",state.Reason,true)],[])
            {SelectedEndpoints=[endpoint],RequiresReenableConsent=state.RequiresReenableIntent,RequiresResourceRetirementConsent=state.RequiresReconstructedResourceRetirement,EndpointRevision=row.Revision,RecoveryOperation=state.Operation};
            PresentRecovery(request.Members[0],token,state);
            var consent=await review(request,cancellation).ConfigureAwait(false);
            // Same consent rule as preparation, now applied to the prepared continuation.
            if(!consent.Accepted||(request.RequiresReenableConsent&&!consent.ReenableAccepted)||(request.RequiresResourceRetirementConsent&&!consent.ResourceRetirementAccepted))
                return new(endpoint,"Recovery","Cancelled","Explicit reviewed Recovery consent was not supplied.",false,null);
            cancellation.ThrowIfCancellationRequested();
            if(expected is not null&&!SameRecoveryPublication(expected,engine.GetEndpointState(endpoint)))return new(endpoint,"Recovery","Rejected","Recovery preparation publication changed; request a fresh review.",false,null);
            // The engine's terminal status is passed through; the detail text is fixed.
            var result=await recover(token,cancellation).ConfigureAwait(false);return new(endpoint,"Recovery",result.Status,"Engine Recovery terminal; inspect current publication and retained receipt.",false,null);
        }
        catch(OperationCanceledException){return new(endpoint,"Recovery","Cancelled","Recovery cancelled; no replay.",false,null);}
        catch(Exception error){return new(endpoint,"Recovery","Failed",error.Message,false,null);}
    }
    /// <summary>
    /// Ends the engine subscription; Changed handlers stay attached.
    /// </summary>
    public void Dispose()=>subscription.Dispose();
    void Publish(Endpoint row){
        // A row with a lower revision than the cached one is dropped without raising Changed. An
        // equal or higher revision replaces it.
        lock(gate){if(rows.TryGetValue(row.Endpoint,out var current)&&current.Revision>row.Revision)return;rows[row.Endpoint]=row;}
        // Handlers run outside the lock and one at a time, with exceptions swallowed, so one
        // failing handler does not stop the others.
        foreach(Action callback in Changed?.GetInvocationList()??[]){try{callback();}catch{}}
    }
    private readonly IDisposable subscription;
    readonly Func<Preparation,CancellationToken,Task<V40.EngineActionResult>>recover;
    /// <summary>
    /// Optional trace sink for TrySampleAsync; when null, no sample events are recorded.
    /// </summary>
    public PlaybackTraceCapture? PlaybackTrace{get;set;}
    /// <summary>
    /// Attaches localisable texts for change, preservation, activation, restoration and recovery
    /// consequence, built from the engine's review description.
    /// </summary>
    static MicrophoneReviewMember Present(MicrophoneReviewMember member,ReviewDescription display)
        =>MicrophoneReviewPresentation.Attach(member,new(
            Map(display.Change),Map(display.Preservation),Map(display.Activation),Map(display.Restoration),
            Map(display.RecoveryConsequence)));
    /// <summary>
    /// If any argument cannot be converted, the whole text falls back to its raw canonical form
    /// with no code or arguments.
    /// </summary>
    static PresentationText Map(TextDescriptor value)
    {
        var builder=ImmutableArray.CreateBuilder<object?>(value.Arguments.Length);
        foreach(var argument in value.Arguments)
        {
            if(!MapArgument(argument,out var converted))return PresentationText.Raw(value.Canonical);
            builder.Add(converted);
        }
        return new(value.Code,value.Canonical,builder.MoveToImmutable());
    }
    /// <summary>
    /// Accepts null, strings and the listed numeric types as they are, converts nested descriptors
    /// recursively, and converts sequences element by element. One unconvertible element rejects
    /// the whole sequence.
    /// </summary>
    static bool MapArgument(object? value,out object? converted)
    {
        if(value is null or string or int or long or decimal or double){converted=value;return true;}
        if(value is TextDescriptor descriptor){converted=Map(descriptor);return true;}
        if(value is V40.EngineTextSequence sequence)
        {
            var builder=ImmutableArray.CreateBuilder<object?>(sequence.Values.Length);
            foreach(var item in sequence.Values)
            {
                if(!MapArgument(item,out var mapped)){converted=null;return false;}
                builder.Add(mapped);
            }
            converted=new PresentationTextSequence(sequence.Separator,builder.MoveToImmutable());return true;
        }
        converted=null;return false;
    }
    /// <summary>
    /// Preparation texts use fixed keys with the member's own sentences as canonical text; only the
    /// recovery consequence comes from the engine.
    /// </summary>
    static void PresentPreparation(MicrophoneReviewMember member,V40.EngineRecoveryState state)
        =>MicrophoneReviewPresentation.Attach(member,new(
            PresentationText.Text("Microphones.Review.Preparation.Change",member.Change),
            PresentationText.Text("Microphones.Review.Preparation.Preservation",member.Preservation),
            PresentationText.Text("Microphones.Review.Preparation.Activation",member.Activation),
            PresentationText.Text("Microphones.Review.Preparation.Restoration",member.Restoration),
            Map(RecoveryReview.Describe(state))));
    /// <summary>
    /// Like PresentPreparation, except the change text comes from the prepared recovery token.
    /// </summary>
    static void PresentRecovery(MicrophoneReviewMember member,Preparation token,V40.EngineRecoveryState state)
        =>MicrophoneReviewPresentation.Attach(member,new(
            Map(RecoveryReview.Describe(token)),
            PresentationText.Text("Microphones.Review.Continuation.Preservation",member.Preservation),
            PresentationText.Text("Microphones.Review.Continuation.Activation",member.Activation),
            PresentationText.Text("Microphones.Review.Continuation.Restoration",member.Restoration),
            Map(RecoveryReview.Describe(state))));
    /// <summary>
    /// External ledger whose live samples are also counted when deciding whether an endpoint is
    /// already being read.
    /// </summary>
    internal ManagedPlaybackLedger? PlaybackLedger { get; set; }

    /// <summary>
    /// Non-natural causes that still count as "nobody read it" in Unread.
    /// </summary>
    static readonly HashSet<string> UncapturedCauses = new() { "CallerCancelled", "LifecycleFault" };
    internal const string NotCapturedOutcome = "NotCaptured";
    const string SentReason = "Transport dispatch only; acoustic delivery unknown";
    const string NotCapturedReason = "No capture consumer read the sample: no application is capturing this microphone. Native lane retirement remains with the Engine.";
    const string CancelledReason = "Try Sample cancelled or the Engine session closed before the sample could be received; no replay.";
    internal const string NoConsumerExclusion = "No current native consumer; no capture/warm-up";
    internal const string LanesOwnedExclusion = "All four slots owned; no exact replaceable entitlement";
    const string SessionClosingCause = "SessionClosing";
    /// <summary>How long to wait for some capture consumer to open the read path.</summary>
    internal static TimeSpan NobodyCapturingGrace { get; set; } = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Polling interval while some consumer still reads, and confirmation delay before an early
    /// stop.
    /// </summary>
    static readonly TimeSpan NobodyCapturingRecheck = TimeSpan.FromMilliseconds(100);
    static readonly TimeSpan NobodyCapturingConfirm = TimeSpan.FromMilliseconds(50);

/// <summary>
/// How AwaitEnd finished: the operation completed, it was stopped for lack of readers, or the
/// caller cancelled.
/// </summary>
internal enum SampleEnd{Completed,EarlyStop,CallerCancelled}

    /// <summary>
    /// Waits first for the first publication, completion or cancellation. After the sound length
    /// plus NobodyCapturingGrace it polls the diagnostic every 100 ms. An absence seen twice, 50 ms
    /// apart, calls stop and returns EarlyStop. A 48000-sample signal gives 1 s, so the first check
    /// comes at 1.5 s.
    /// </summary>
    internal static async Task<SampleEnd> AwaitEnd(
        Task firstPublication, Task completion,
        Func<PlaybackDiagnostic> diagnostic, Action stop,
        TimeSpan sound, CancellationToken cancellation)
    {
        // Asynchronous continuations keep the cancellation callback from running this method's
        // continuation inline on the cancelling thread.
        var signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var registration = cancellation.Register(() => signal.TrySetResult());
        var lifetime = signal.Task;
        var grace = sound + NobodyCapturingGrace;
        await Task.WhenAny(firstPublication, completion, lifetime).ConfigureAwait(false);
        if (cancellation.IsCancellationRequested)
            return SampleEnd.CallerCancelled;
        if (completion.IsCompleted) return SampleEnd.Completed;
        // Delays are not cancelled themselves; cancellation is observed through lifetime and the
        // token's flag.
        var late = Task.Delay(grace, CancellationToken.None);
        while (true)
        {
          var phase = await Task.WhenAny(completion, late, lifetime).ConfigureAwait(false);
          if (cancellation.IsCancellationRequested) return SampleEnd.CallerCancelled;
          if (completion.IsCompleted) return SampleEnd.Completed;
          if (!Absent(diagnostic())) { late = Task.Delay(NobodyCapturingRecheck, CancellationToken.None); continue; }
          await Task.WhenAny(completion, Task.Delay(NobodyCapturingConfirm, CancellationToken.None), lifetime).ConfigureAwait(false);
          if (cancellation.IsCancellationRequested) return SampleEnd.CallerCancelled;
          if (completion.IsCompleted) return SampleEnd.Completed;
          if (Absent(diagnostic())) { stop(); return SampleEnd.EarlyStop; }
          late = Task.Delay(NobodyCapturingRecheck, CancellationToken.None);
        }
    }

    /// <summary>
    /// Unread: zero frames observed, not a natural end, and either no cause or one of the
    /// uncaptured causes.
    /// </summary>
    internal static bool Unread(PlaybackContribution c) => c.ObservedReadFrames == 0
        && !c.Natural && (c.Cause is null || UncapturedCauses.Contains(c.Cause));

    /// <summary>Whether the endpoint read nothing and was resolved by an uncaptured resolution.</summary>
    internal static bool Absent(PlaybackDiagnostic diagnostic)
        => diagnostic.Contributions.Length > 0
        && diagnostic.Contributions.Any(c => !c.Retired)
        && diagnostic.Contributions.All(c => c.Retired || Unread(c));

    /// <summary>
    /// Per-endpoint classification of one sample's contributions; it is called with a non-empty
    /// group.
    /// </summary>
    internal static MicrophoneMemberResult Classify(
        string endpoint, PlaybackContribution[] contributions, bool cancelled)
    {
        // A non-natural SessionClosing cause counts as cancellation even when the caller did not
        // cancel.
        cancelled |= contributions.Any(c => !c.Natural && c.Cause == SessionClosingCause);
        // Benign set: natural ends, unread ones, or session closes with zero reads. Any natural
        // member gives Sent. Otherwise: cancelled gives Cancelled, nothing published gives Failed,
        // and something published gives NotCaptured.
        if (contributions.All(c => c.Natural || Unread(c)
            || (c.ObservedReadFrames == 0 && c.Cause == SessionClosingCause)))
        {
            if (!contributions.Any(c => c.Natural))
            {
                if (!cancelled)
                {
                    if (!contributions.Any(c => c.Effect == PublicationEffect.Published))
                        return new(endpoint, "Try Sample", "Failed",
                            "Sample never published: " + string.Join("; ",
                                contributions.Select(c => c.Cause ?? c.State)), false);
                    return new(endpoint, "Try Sample", NotCapturedOutcome,
                        NotCapturedReason, false);
                }
                return new(endpoint, "Try Sample", "Cancelled", CancelledReason, false);
            }
            return new(endpoint, "Try Sample", "Sent", SentReason, false);
        }
        // A contribution outside the benign set makes the endpoint Failed, or Cancelled, listing
        // each non-natural cause or state.
        var causes = contributions.Where(c => !c.Natural).Select(c => c.Cause ?? c.State).ToArray();
        return new(endpoint, "Try Sample", cancelled ? "Cancelled" : "Failed", string.Join("; ", causes), false);
    }

    /// <summary>
    /// True when some unretired contribution for the endpoint has actually been read.
    /// </summary>
    internal static bool AnyBeingRead(IEnumerable<PlaybackDiagnostic> live, string endpoint)
        => live.Any(d => d.Contributions.Any(c =>
            c.Endpoint == endpoint && !c.Retired && !Unread(c)));

    /// <summary>
    /// Evaluates every live diagnostics reader at call time into a snapshot array.
    /// </summary>
    PlaybackDiagnostic[] Live()=>ownSamples.Live().Concat(PlaybackLedger?.Live()??[]).Select(read=>read()).ToArray();

    /// <summary>
    /// Returns null for an admitted endpoint with no exclusion. Otherwise the result is NotReady if
    /// availability is "Active" and Unavailable for anything else, including null. The reason is
    /// the first exclusion or the disposition name.
    /// </summary>
    internal static MicrophoneMemberResult? Excluded(string endpoint, PlaybackAdmission result, string? availability, Func<string, bool> beingRead)
    {
        var reasons = result.Exclusions.Where(e => e.Endpoint == endpoint)
            .Select(e => e.Reason).ToArray();
        if (reasons.Length == 0 && result.Operation is not null) return null;
        var outcome = availability == "Active" ? "NotReady" : "Unavailable";
        var reason = reasons.FirstOrDefault() ?? result.Disposition.ToString();
        // For example, reasons {LanesOwned, NoConsumer} on an Active endpoint that nothing is
        // reading become NotCaptured. If only NoConsumer is present, the result stays NotReady
        // with SampleHasNoConsumer set.
        if (outcome == "NotReady" && reasons.Length != 0 && reasons.All(r => r is LanesOwnedExclusion or NoConsumerExclusion) && reasons.Contains(LanesOwnedExclusion) && !beingRead(endpoint))
            return new(endpoint, "Try Sample", NotCapturedOutcome, NotCapturedReason + " " + reason, false);
        return new(endpoint, "Try Sample", outcome, reason, false)
        {
            SampleHasNoConsumer = outcome == "NotReady" && reasons.Length != 0 && reasons.All(r => r == NoConsumerExclusion)
        };
    }

    /// <summary>
    /// Plays one generated signal to every Integrated + Use ON endpoint in a fresh engine snapshot
    /// and reports one result per candidate.
    /// </summary>
    public async Task<MicrophoneSampleResult> TrySampleAsync(CancellationToken cancellation = default)
    {
        var attempt = Guid.NewGuid();
        var trace = PlaybackTrace;
        trace?.Record(attempt, "sample.request",
            ("frames", 7680), ("technicalPtt", false));
        var endpointsSnapshot = engine.GetEndpoints();
        var selected = endpointsSnapshot
            .Where(e => e.Integrated && e.Use)
            .Select(e => e.Endpoint)
            .ToArray();
        if (trace is not null && trace.IsCollecting)
        {
            foreach (var endpoint in selected)
                trace.Record(attempt, "sample.intent", ("endpoint", endpoint));
        }
        trace?.Record(attempt, "sample.candidates", ("count", selected.Length));
        // With no candidates, nothing is admitted and the result has no members.
        if (selected.Length == 0) return SamplePresentation.Attach(new MicrophoneSampleResult(
            [],"No Integrated + Use ON microphones. Configure Microphone Integration."),
            PresentationText.Text("Microphones.Sample.Engine.NoEnabledMicrophones",
                "No Integrated + Use ON microphones. Configure Microphone Integration."));
        var signal = TrySampleSignal.Generate();
        // Availability comes from the same snapshot as the candidates, for Excluded's
        // NotReady/Unavailable choice.
        var availabilities = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var endpoint in endpointsSnapshot)
            availabilities[endpoint.Endpoint] = endpoint.Availability;
        // The linked source is disposed on admission failure, on cancelled admission, when no
        // operation is returned, or by the completion continuation.
        var lifetimeSource = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        PlaybackAdmission admission;
        try
        {
          // Admission errors other than OutOfMemoryException are traced and rethrown after the
          // source is disposed.
          admission = engine.AdmitPlayback(new(attempt, [.. selected],
              ImmutableArray<PlaybackOperation>.Empty), signal, lifetimeSource.Token);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
          lifetimeSource.Dispose();
          trace?.Record(attempt, "sample.dispatch-error",
            ("type", error.GetType().Name), ("detail", error.Message));
          throw;
        }
        Exclusions(trace, attempt, admission);
        var results = new Dictionary<string, MicrophoneMemberResult>(StringComparer.Ordinal);
        // A cancelled admission marks every candidate Cancelled without examining exclusions.
        if (admission.Disposition is AdmissionDisposition.Cancelled)
        {
            lifetimeSource.Dispose();
            trace?.Record(attempt, "sample.admission",
              ("disposition", admission.Disposition), ("authorization", null));
            foreach (var endpoint in selected) results[endpoint] = new(endpoint, "Try Sample", "Cancelled", CancelledReason, false);
            return Result(selected, results);
        }
        // Taken after admission but before this operation is added to ownSamples, so it reflects
        // only other samples.
        var liveBeforeAdmission = Live();
        foreach (var endpoint in selected)
        {
            var excluded = Excluded(endpoint, admission,
                availabilities.GetValueOrDefault(endpoint), e => AnyBeingRead(liveBeforeAdmission, e));
            if (excluded is not null) results[endpoint] = excluded;
        }
        // Endpoints refused because all lanes are owned while another sample is reading them. A
        // NotCaptured classification for these is reported as NotReady instead.
        var busy = selected.Where(e => admission.Exclusions.Any(x => x.Endpoint == e && x.Reason == LanesOwnedExclusion)
            && AnyBeingRead(liveBeforeAdmission, e)).ToHashSet(StringComparer.Ordinal);
        var handle = admission.Operation;
        // Without an operation, only exclusion results exist; Result marks the remaining
        // candidates NotAdmitted.
        if (handle is null)
        {
            lifetimeSource.Dispose();
            trace?.Record(attempt, "sample.admission",
              ("disposition", admission.Disposition), ("authorization", null));
            return Result(selected, results);
        }
        // Registering makes this sample visible to later Live calls.
        ownSamples.Add(handle.Completion, handle.GetDiagnostic);
        // The continuation disposes the linked source whatever the completion's outcome; the trace
        // is written only on success.
        handle.Completion.ContinueWith(completed =>
        {
            lifetimeSource.Dispose();
            if (trace is not null && trace.IsCollecting && completed.IsCompletedSuccessfully)
            {
                var done = completed.Result;
                trace.Record(attempt, "sample.engine-completed",
                    ("nativeOperation", done.OperationId), ("effect", done.Effect),
                    ("functional", done.Functional), ("reason", done.Reason),
                    ("transmission", done.Transmission), ("retirement", done.Cleanup.NativeRetirement),
                    ("unresolved", done.Cleanup.UnresolvedCount), ("cause", done.Cleanup.FirstCause));
                EnginePlaybackTrace.Snapshot(trace, attempt, "sample.engine-final", handle.GetDiagnostic);
            }
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        // Authorizes publication with no extra operations; the returned value is only traced.
        var authorization = handle.AuthorizePublication(ImmutableArray<PlaybackOperation>.Empty);
        trace?.Record(attempt, "sample.admission",
          ("disposition", admission.Disposition), ("authorization", authorization));
        if (trace is not null && trace.IsCollecting)
        {
            EnginePlaybackTrace.Snapshot(trace, attempt, "sample.dispatched", handle.GetDiagnostic);
            EnginePlaybackTrace.Endpoints(trace, attempt, engine);
        }
        // The sound length assumes 48000 frames per second of signal.
        var end = await AwaitEnd(
          handle.FirstPublication, handle.Completion, handle.GetDiagnostic,
          handle.Cancel, TimeSpan.FromSeconds(signal.Length / 48000d),
          cancellation).ConfigureAwait(false);
        if (handle.FirstPublication.IsCompletedSuccessfully)
        {
            var first = handle.FirstPublication.Result;
            trace?.Record(attempt, "sample.timing",
              ("phase", "FirstPublication"), ("effect", first.Effect),
              ("sourceQpc", first.Qpc), ("sourceFrequency", first.QpcFrequency));
        }
        if (end == SampleEnd.EarlyStop) trace?.Record(attempt, "sample.early-end",
          ("nativeOperation", handle.OperationId), ("rule", "no open consumer read the sample"));
        var diagnostic = handle.GetDiagnostic();
        var cancelled = end == SampleEnd.CallerCancelled;
        // Final diagnostics are grouped per endpoint, and these results override any exclusion
        // result for the same endpoint.
        foreach (var group in diagnostic.Contributions.GroupBy(c => c.Endpoint, StringComparer.Ordinal))
        {
            var classified = Classify(group.Key, [.. group], cancelled);
            results[group.Key] = classified.Outcome == NotCapturedOutcome && busy.Contains(group.Key)
                ? new(group.Key, "Try Sample", "NotReady", LanesOwnedExclusion, false)
                : classified;
        }
        if (trace is not null && trace.IsCollecting)
        {
            EnginePlaybackTrace.Snapshot(trace, attempt, "sample.classified", diagnostic);
            foreach (var result in results.Values)
                trace.Record(attempt, "sample.completed",
                    ("endpoint", result.Endpoint), ("outcome", result.Outcome),
                    ("reason", result.Reason));
        }
        return Result(selected, results);
    }
    /// <summary>Records why each endpoint was not admitted.</summary>
    static void Exclusions(PlaybackTraceCapture? trace, Guid attempt, PlaybackAdmission admission)
    {
        // Writes nothing unless a trace exists and is collecting.
        if (trace is null || !trace.IsCollecting) return;
        foreach (var exclusion in admission.Exclusions)
            trace.Record(attempt, "sample.excluded",
                ("endpoint", exclusion.Endpoint), ("consumer", exclusion.Consumer),
                ("reason", exclusion.Reason));
    }

    /// <summary>
    /// Orders results by candidate and adds NotAdmitted for any candidate that received no result.
    /// </summary>
    static MicrophoneSampleResult Result(string[] candidates, Dictionary<string, MicrophoneMemberResult> members)
    {
        var ordered = candidates.Where(members.ContainsKey).Select(e => members[e]).ToList();
        foreach (var missing in candidates.Where(e => !members.ContainsKey(e)))
            ordered.Add(new(missing, "Try Sample", "NotAdmitted", "Engine did not retain this candidate in current admission; its Integration or Use changed before dispatch.", false));
        return SamplePresentation.Attach(new MicrophoneSampleResult(ordered,
            "Direct reference sample: Engine outcomes retained; native delivery and hearing are separate evidence."),
            PresentationText.Text("Microphones.Sample.Engine.Completed",
                "Direct reference sample: Engine outcomes retained; native delivery and hearing are separate evidence."));
    }
}
