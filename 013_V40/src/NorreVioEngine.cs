/*
 * Coordinates recording endpoints over an injected environment: it observes and publishes endpoint
 * state, prepares and runs sealed reviewed actions, toggles Use, runs sample tests and processing
 * checks, and starts integration post-actions. The constructor hydrates presentation from a
 * snapshot file. It marks each restored endpoint as not source-current and dirty, and only then
 * subscribes to environment events. Prepare methods observe and publish first, require current
 * authority, then build a plan and seal it with review text. ExecuteReviewedAction verifies that
 * seal, retires existing contributions and reports through PublishActionTerminal. Mutable
 * dictionaries are guarded by gate, and a diagnostic lease may only be taken after an AudioJob
 * lease for the same endpoint.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace V40;

public sealed partial class NorreVioEngine : IDisposable
{
    /// <summary>
    /// One diagnostic request per endpoint, added only by HoldDiagnosticRequest. OwnDiagnostic
    /// compares entries by reference, so an equal but separately built request is not accepted as
    /// the owner.
    /// </summary>
    readonly Dictionary<string, FunctionalRequest> diagnosticRequests = new(StringComparer.Ordinal);
    /// <summary>
    /// At most one integration post-action per endpoint. CreateIntegrationPostAction refuses a
    /// second entry under gate instead of replacing the first.
    /// </summary>
    readonly Dictionary<string, EnginePostAction> integrationPostActions = new(StringComparer.Ordinal);
    readonly Dictionary<string, TaskCompletionSource> integrationWorkflows = new(StringComparer.Ordinal);
    readonly ConcurrentDictionary<string,EngineResolutionResult> resolutions = new(StringComparer.Ordinal);
    EngineResolutionPolicy resolutionPolicy = EngineResolutionPolicy.RecipeAssisted;
    /// <summary>
    /// gate serializes access to dirty, work, diagnosticRequests, integrationPostActions,
    /// formalGroups, playbackOperations and the disposed flag in the methods below.
    /// </summary>
    readonly IEngineEnvironment environment; readonly object gate=new();
    readonly Dictionary<string,EngineSavedEndpoint> endpoints=new(StringComparer.Ordinal);
    readonly Dictionary<string,string> sources=new(StringComparer.Ordinal);
    readonly Dictionary<(string,string),long> sourceSequences=new();
    /// <summary>
    /// work counts reconciliation requests per endpoint and dirty names endpoints whose published
    /// state needs a fresh observation. Every hydrated endpoint and every endpoint whose
    /// post-action observation failed is added here.
    /// </summary>
    readonly Dictionary<string,long> work=new(StringComparer.Ordinal);readonly HashSet<string>dirty=new(StringComparer.Ordinal);
    readonly Dictionary<string,TaskCompletionSource> audioJobs=new(StringComparer.Ordinal);
    readonly HashSet<EnginePreviewOperation> previews=[];
    readonly HashSet<Task> reconciliations=[];
    readonly HashSet<Task> formalGroups=[];
    readonly DiagnosticBook transportDiagnostics=new();
    /// <summary>
    /// stop is linked into each test and verification token and into each post-action, so
    /// cancelling it cancels all of them together.
    /// </summary>
    readonly CancellationTokenSource stop=new();readonly TaskCompletionSource shutdown=
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly string snapshot;bool snapshotPending;internal bool PersistPresentation;bool disposed,automatic;
    /// <summary>
    /// catchup is declared single-reader, which lets the channel rely on one consumer at a time.
    /// QueueCatchup feeds it with endpoint ids.
    /// </summary>
    readonly HashSet<string>queued=new(StringComparer.Ordinal);readonly Channel<string>catchup;Task?pump;Task<string[]>?discoveredPopulation;
    IManagedPlaybackClock?playbackClock;
    IManagedPlaybackEnvironment? playbackEnvironment;
    System.IDisposable? playbackTimer;
    /// <summary>
    /// Default playback limits; OpenCandidate passes the same four durations explicitly.
    /// </summary>
    EnginePlaybackLimits playbackLimits=new(TimeSpan.FromSeconds(3),TimeSpan.FromSeconds(15),TimeSpan.FromSeconds(3),TimeSpan.FromSeconds(1));
    readonly Dictionary<Guid,PlaybackState>playbackOperations=[];
    readonly Dictionary<NativeConnection,PlaybackConnection>playbackConnections=[];
    EnginePlaybackConnectionDiagnostic? firstPlaybackConnectionFailure;
    readonly TaskCompletionSource<EnginePlaybackShutdown>playbackShutdown=
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    bool playbackClosing;long playbackClosingTick,lastPlaybackTick;
    internal NorreVioEngine(IEngineEnvironment environment)
    {
        this.environment=environment;
        // The snapshot always lives at a fixed file name inside the environment's state directory.
        snapshot=Path.Combine(environment.StateDirectory,"engine-snapshot.json");
        // SingleReader=true is only valid while a single consumer drains this channel.
        catchup=Channel.CreateUnbounded<string>(new UnboundedChannelOptions{SingleReader=true});
        // status stays NoSnapshot and usable stays false when no snapshot file exists.
        var timer=Stopwatch.StartNew();string status="NoSnapshot";bool usable=false;
        if(File.Exists(snapshot))
            try
            {
                var saved=Evidence.Read<EngineSnapshot>(snapshot);
                // Schema must be 1, the stored hash must match the digest of the endpoints, and
                // endpoint ids must be unique. For example, three saved entries with only two
                // distinct ids give 2 != 3, and the whole snapshot is rejected.
                Evidence.Require(saved.Schema==1&&saved.Hash==Evidence.Digest(saved.Endpoints)&&
                    saved.Endpoints.Select(e=>e.Published.Endpoint).Distinct(StringComparer.Ordinal).Count()==saved.Endpoints.Length,
                    "Engine presentation snapshot invalid");
                // Hydrated presentation is history until a fresh observation replaces it.
                foreach(var e in saved.Endpoints)
                {
                    // Called only for its check of the id; the result is discarded.
                    Core.GuidOf(e.Published.Endpoint);
                    // Restored entries are marked SourceCurrent=false, so Prepare's exact-current
                    // requirement fails for them until a fresh observation replaces the entry.
                    endpoints[e.Published.Endpoint]=new(e.Observation with{SourceCurrent=false},e.Published);
                    // Each hydrated endpoint is flagged dirty so that later reconciliation
                    // re-observes it.
                    dirty.Add(e.Published.Endpoint);
                }
                usable=true;status="Hydrated";
            }
            catch(Exception e)when(e is IOException or JsonException or InvalidOperationException or ArgumentException)
            {endpoints.Clear();dirty.Clear();status="SnapshotRejected";}
        // Runs whether or not the snapshot was accepted.
        HydrateResolutionPresentation();
        // Startup records the hydration time in milliseconds, the number of endpoints kept,
        // whether the snapshot was usable and the status text.
        Startup=new(timer.Elapsed.TotalMilliseconds,endpoints.Count,usable,status);
        // Handlers are attached only after hydration, so no event can reach this instance while
        // its dictionaries are still being filled.
        environment.Changed+=SourceEvent;
        environment.FormalReference+=ForwardFormalReference;
        environment.FormalSourceReference+=ForwardFormalSourceReference;
    }
    static NorreVioEngine OpenCandidate(EngineOptions options)
    {
        // A null Candidate throws immediately, before any verification or native binding.
        EngineCandidatePackage package=options.Candidate??throw new IOException(
            "Explicit pinned V40.3 candidate package required; default/legacy Windows composition is unavailable");
        // The package is verified first, with native transport as the installation requirement,
        // and that result is then checked against the Windows installation.
        CandidateConstruction.VerifyWindowsInstallation(CandidateConstruction.Verify(
            package,options.EnableNativeTransport));
        // The native adapter is bound only when native transport is enabled, pinned to both its
        // path and its SHA-256.
        if(options.EnableNativeTransport)CandidateNativeLibrary.Bind(package.AdapterPath,package.AdapterSha256);
        // Endpoint profiles are copied into an immutable ordinal dictionary, so later changes to
        // the caller's options cannot reach the platform.
        var platform=new WindowsEngineEnvironment(options with{EndpointProfiles=
            options.EndpointProfiles.ToImmutableDictionary(StringComparer.Ordinal)});
        // Uses the wider constructor: the same Windows platform object fills two parameters,
        // alongside a Windows playback clock and the default playback limits.
        var engine=new NorreVioEngine(platform,platform,new WindowsPlaybackClock(),
            new(TimeSpan.FromSeconds(3),TimeSpan.FromSeconds(15),TimeSpan.FromSeconds(3),
                TimeSpan.FromSeconds(1)));
        engine.PersistPresentation=options.PersistPresentationSnapshot;
        // Bootstrap is assigned only when reconciliation is requested; otherwise it keeps its
        // default.
        if (options.StartReconciliation) engine.Bootstrap = engine.StartReconciliationAsync();
        return engine;
    }

    /// <summary>
    /// requireInstallation fills the same parameter that OpenCandidate fills with
    /// EnableNativeTransport.
    /// </summary>
    public static void VerifyCandidatePackage(EngineCandidatePackage package, bool requireInstallation = true)
        =>CandidateConstruction.Verify(package,requireInstallation);

    public PreparedEngineAction PrepareIntegrate(string id) => Prepare(OperationKind.Integrate, id);
    public PreparedEngineAction PrepareRemove(string id) => Prepare(OperationKind.Remove, id);
    public PreparedEngineAction PrepareForget(string id)
    {
        Core.GuidOf(id);
        // The observation is published before the permission check, so a refused Forget still
        // refreshes what is presented for the endpoint.
        var before=environment.Observe(id);Publish(before);
        // Permission depends on the observed state and on the input capability operations, which
        // may be null.
        var permission=ForgetAbsentEndpoint.Availability(before,before.InputCapabilities?.Operations);
        Evidence.Require(permission.Allowed,permission.Reason);
        // Forget asks for resolution pins with the flag false; Prepare passes true unless recipe
        // reads are bypassed.
        var plan = ForgetAbsentEndpoint.Prepare(before.State,
            Environment.OSVersion.Version.ToString(),environment.ResolutionPins(id,false));
        // The final false marks this as a prepared action with no candidate search.
        return EngineReviewText.Prepared(new(Planner.Seal(plan,
            "Forget the NorreVio integration of this absent recording endpoint: restore its exact registered"+
            " before-state where its key remains, delete the owned configuration and retire Created resources."+
            " No activation. A device that returns later is no longer managed.",
            environment.ReviewEvidenceClass)),plan.Activation,false);
    }
    public PreparedEngineAction PrepareReadapt(string id) => Prepare(OperationKind.ReAdapt, id);
    public PreparedEngineAction PrepareCandidateClassMigration(string id)
    {
        // This overload works only when the environment provides an exact migration installation;
        // otherwise it throws IOException.
        FilePin witness=environment.ClassMigrationInstallation(id)??
            throw new IOException("No exact migration installation in this composition");
        return PrepareCandidateClassMigration(id,witness.Path,witness.Sha256);
    }
    /// <summary>
    /// The witness path is made absolute against the current directory before it is pinned with its
    /// hash.
    /// </summary>
    public PreparedEngineAction PrepareCandidateClassMigration(
        string id,string installationWitnessPath,string installationWitnessSha256)
        =>Prepare(OperationKind.ReAdapt,id,installationWitnessPath:
            new(Path.GetFullPath(installationWitnessPath),installationWitnessSha256));
    public PreparedEngineAction PrepareReplace(string id) => Prepare(OperationKind.Replace, id);
    PreparedEngineAction Prepare(OperationKind kind, string id,
        ResolutionDecision? candidateResolution = null, string? candidateSearch = null,
        FilePin? installationWitnessPath = null)
    {
        // Authority must be source-current, shared-current and free of recovery. Endpoints that
        // were only hydrated from the snapshot therefore fail here until they are observed again.
        Core.GuidOf(id); var before = environment.Observe(id); Publish(before);
        Evidence.Require(before.SourceCurrent && before.SharedCurrent && before.Recovery == "None", "Exact consumed current authority required");
        // Only Replace asks for native restoration. Other kinds get a null target and no extra
        // pins.
        var restoration = kind == OperationKind.Replace ? environment.NativeRestoration(before.State):
            (null,Array.Empty<FilePin>());
        // Private eviction is computed only for Replace when a restoration target exists.
        var eviction = kind == OperationKind.Replace && restoration.Item1 != null ?
            environment.PrivateEviction(before.State, restoration.Item1) : null;
        // Under the research bypass, recipes are passed empty and pins are requested with the flag
        // false.
        bool bypass=ResolutionPolicy==EngineResolutionPolicy.BypassRecipeReadsForResearch;
        // Resolution and restoration pins are merged, and Distinct drops duplicate pins before
        // planning.
        var plan = Planner.Prepare(kind, before.State, Environment.OSVersion.Version.ToString(),
            environment.ResolutionPins(id,!bypass).Concat(restoration.Item2).Distinct().ToArray(),
            environment.Payload(id),bypass ? [] : environment.Recipes(id),kind==OperationKind.Replace,
            restoration.Item1,eviction,candidateResolution,bypass,installationWitnessPath);
        var activation = environment.Activation(id, kind);
        // Activation inherits the mutation's quiescence. Every resource whose action is Create is
        // retargeted to the environment's reference path, and other resources are left unchanged.
        plan=plan with{Activation=activation with{Quiescent=plan.Mutation.Quiescent},
            Mutation=plan.Mutation with{Resources=[.. plan.Mutation.Resources.Select(r=>r.Action=="Create"?
                r with{Path=environment.ReferencePath(id)}:r)]}};
        if (candidateSearch!=null)
        {
            // A candidate search is allowed only for Integrate, and only as a 32-hex-digit GUID in
            // "N" format, with no braces or hyphens.
            Evidence.Require(kind==OperationKind.Integrate&&Guid.TryParseExact(candidateSearch,"N",
                out _),"Invalid candidate preparation scope");
            // Candidate preparation forces both mutation and activation to be quiescent and
            // replaces the interruption text.
            plan=plan with{CandidateSearch=candidateSearch,Mutation=plan.Mutation with{Quiescent=true},
                Activation=plan.Activation with{Quiescent=true,Interruption=
                "Reviewed candidate integration quiesces only this endpoint. Bound default capture roles may "+
                "temporarily fall back automatically; every default binding must return exactly before "+
                "direct commit. No default-selection writes or service fallback."}};
        }
        // The action platform is disposed in the finally block whether preflight succeeds or
        // throws.
        var platform=environment.ActionPlatform(id); string? reason;
        try
        {
            // A false preflight turns its reason into the failure message.
            Evidence.Require(platform.Preflight(plan.Activation,out reason),reason!);
            platform.ValidateClassMigration(plan);
            // The class-migration sentence is prepended only when the plan carries a
            // ClassMigration; the common review text follows either way.
            return EngineReviewText.Prepared(new PreparedEngineAction(Planner.Seal(plan,
                (plan.ClassMigration==null?"":"Owned class-A to class-B migration: preserve Run/Use/native "+
                    "restoration/resources, publish new Generation, retain both packages and authority. "+
                    "Activation UNQUALIFIED. ")+"Review exact endpoint-local mutation, resource provenance, direct effect and "+
                "usable successor. No service fallback or Runtime prerequisite. Replace permanently displaces "+
                "reviewed foreign state; ordinary Remove never resurrects it.",environment.ReviewEvidenceClass)),activation,
                candidateSearch!=null);
        }
        finally { if (platform is IDisposable owned) owned.Dispose(); }
    }
    public EngineActionResult ExecuteReviewedAction(PreparedEngineAction action, string evidenceDirectory)
    {
        // The sealed review is verified before any of its plan fields are trusted.
        Planner.Verify(action.Review,true); var identity = action.Review.Plan;
        // On the Windows environment only an ENGINE_REVIEW evidence class is accepted; other
        // environments accept any class.
        Evidence.Require(environment is not WindowsEngineEnvironment||
            action.Review.EvidenceClass=="ENGINE_REVIEW",
            "Controlled fixture review cannot authorize a Windows endpoint operation");
        // Plans that carry a PriorRemoval are refused here outright.
        Evidence.Require(identity.PriorRemoval==null,"Previous-generation Foreign processing requires reviewed Replace; Remove requires current V40.3 ownership");
        // Forget takes no AudioJob lease, unlike the structural path below.
        if (identity.Kind == OperationKind.Forget)
        {
            using var platform=environment.ActionPlatform(identity.Endpoint);
            // Execution authority is checked before any contribution is retired, so a refusal
            // leaves the endpoint untouched.
            platform.RequireExecutionAuthority();
            RetireEnvironment(identity.Endpoint,"Reviewed Forget of an absent endpoint");
            return PublishActionTerminal(ForgetAbsentEndpoint.Execute(action.Review,platform,
                environment.StateDirectory,evidenceDirectory));
        }
        // With a managed playback clock, a null AudioJob means the endpoint is busy, and the
        // action throws before any mutation. Without a clock, owned is null and no lease is taken.
        using var owned = playbackClock==null?null:AudioJob(identity.Endpoint)??
            throw new IOException("Reviewed structural action deferred: exact endpoint playback ownership active");
        using var platformOwner = environment.ActionPlatform(identity.Endpoint);
        platformOwner.RequireExecutionAuthority();
        // Contributions are retired before mutation so nothing keeps using the state that is about
        // to change.
        RetireEnvironment(identity.Endpoint,"Reviewed structural action; retire existing contributions before mutation");
        // Progress reports are discarded by the no-op callback.
        var result=ReviewedActions.Execute(action.Review,platformOwner,environment.StateDirectory,
            evidenceDirectory,environment.Payload(identity.Endpoint),_=>{},
            null,environment.NativeRestoration,environment.PrivateEviction);
        return PublishActionTerminal(result);
    }
    EngineActionResult PublishActionTerminal(EngineActionResult result)
    {
        // Capability, cached or Runtime remediation text can never overwrite
        // the physical exact-Foreign result returned by ReviewedActions.
        string endpoint=result.Endpoint,evidence=result.EvidenceDirectory;

        try
        {
            // On success, a fresh observation replaces the cached presentation.
            Publish(environment.Observe(endpoint));
        }
        catch(Exception ex) when(ex is IOException or InvalidOperationException)
        {
            // The failure is saved next to the action's evidence together with the terminal
            // result.
            Evidence.Save(Path.Combine(evidence,"post-action-observation-failure.json"),
                new{Result=result,Exception=ex.ToString(),Deadlock=false});
            // The operation has already reached its adapter-commit or exact
            // recovery boundary. A later observation may fail transiently, but
            // stale UI and stale truth must never overwrite that terminal
            // result. Preserve the evidence, fail closed and reconcile the
            // exact endpoint again without discarding the operation.
            RecordReconciliationFailure(endpoint,ex);
            // Falls back to the cached observation. If none is cached, nothing is published for
            // this endpoint.
            var degraded=Observation(endpoint);
            if(degraded!=null)
            {
                var recovery=EngineRecoveryPresentation.Read(environment.StateDirectory,endpoint);
                // The cached entry is republished as not current and not transport-ready, with
                // recovery text read from the state directory. Its formal state becomes Stale when
                // a selection exists, otherwise NotValidated.
                Publish(degraded with{SourceCurrent=false,TransportReady=false,
                    Recovery=recovery.Status=="None"?"None":recovery.Reason,
                    RecoveryPresentation=recovery,Formal=degraded.Formal with
                    {State=degraded.Formal.Selection==null?
                        ValidationState.NotValidated:ValidationState.Stale}});
            }
            // The endpoint is marked dirty and its work count is incremented under gate, for
            // example from 2 to 3, before catch-up is queued.
            lock(gate){dirty.Add(endpoint);work[endpoint]=work.GetValueOrDefault(endpoint)+1;}
            QueueCatchup(endpoint);
        }

        // The terminal result is returned unchanged whatever the observation outcome was.
        return result;
    }
    public void SetUse(string id, bool use)
    {
        // Only a cached observation is used; a fresh one is not taken.
        var current = Observation(id)??throw new IOException("Endpoint state not hydrated");
        var owner = current.State.Owner??throw new IOException("Current owner required");
        // Current source authority, no recovery, and an owner contract active-equal to the state
        // contract are all required.
        Evidence.Require(current.SourceCurrent&&current.Recovery=="None"&&
            ContractSemantics.SameActive(owner.Contract,current.State.Contract),
            "Current exact Use authority required");
        // The intent store persists the new Use and returns the resulting owner record.
        var updated = new IntentStore(environment.StateDirectory).Set(owner, use);
        // When the stored Use did not change, the new owner is published without retiring
        // contributions, and TransportReady is kept.
        if(updated.Use==owner.Use)
        {
            Publish(current with{State=current.State with{Owner=updated}});
            return;
        }
        // A changed Use retires the current contributions and publishes TransportReady=false until
        // transport is ready again.
        RetireEnvironment(id,"Use contribution changed");
        Publish(current with{State=current.State with{Owner=updated},TransportReady=false});
    }
    public Task<EngineSampleResult> Play(float[] pcm,CancellationToken cancellation=default)=>
        DispatchPcm(pcm,false,cancellation);
    public Task<EngineSampleResult> TrySample(float[] pcm,CancellationToken cancellation=default)=>
        DispatchPcm(pcm,true,cancellation);
    public Task<EngineSampleResult> TrySampleForEndpoints(
        string[] endpoints,float[] pcm,CancellationToken cancellation=default)=>
        DispatchPcm(pcm,true,cancellation,ExactPresentationScope(endpoints));
    public Task<EngineSampleResult> PlayForEndpoints(
        string[] endpoints,float[] pcm,CancellationToken cancellation=default)=>
        DispatchPcm(pcm,false,cancellation,ExactPresentationScope(endpoints));
    static string[] ExactPresentationScope(string[] endpoints)
    {
        // The 256 limit applies to the raw input, before duplicates are removed.
        Evidence.Require(endpoints.Length<=256,"Bounded exact endpoint presentation scope required");
        // Duplicates are removed and ids sorted ordinally; for example ["b","a","b"] becomes
        // ["a","b"].
        string[] result=endpoints.Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal).ToArray();
        foreach(string endpoint in result)Core.GuidOf(endpoint);
        return result;
    }
    Task<EngineSampleResult> DispatchPcm(float[] pcm,bool preview,CancellationToken cancellation,
        string[]? scope=null)
    {
        // Without a managed playback clock, every Play and TrySample variant throws
        // NotSupportedException.
        if(playbackClock==null)throw new NotSupportedException(
            "Candidate playback requires the explicit managed composition");
        return DispatchManagedLegacy(pcm,preview,cancellation,scope);
    }
    public async Task<EngineValidationMember> TestSample(string id,bool quietConfirmed=false,
        CancellationToken cancellation=default)
    {
        // Unlike VerifyProcessing, a busy endpoint yields a deferred NotValidated member instead
        // of an exception.
        using var job=AudioJob(id);
        if(job==null)return new(id,ValidationState.NotValidated,"Deferred: endpoint audio job active",null,null);
        using var linked=CancellationTokenSource.CreateLinkedTokenSource(stop.Token,cancellation);
        cancellation=linked.Token;
        var current=environment.Current(id);
        var owner=current.Current.Owner;
        if(owner==null)return new(id,ValidationState.NotValidated,"Deferred",null,null);
        // The device must report state 1. A missing state reads as null, which is not 1, and the
        // member is reported as Unavailable.
        bool available=current.Current.Contract.Device["state"]?.GetValue<int>()==1;
        if(!available)return new(id,ValidationState.NotValidated,"Unavailable",null,null);
        // Single() throws unless the owner has exactly one resource.
        var request=FunctionalDiagnostics.Prepare(FunctionalPurpose.FormalTestSample,current,
            owner.Resources.Single().StableHash);
        // The diagnostic lease is taken after the job lease and released before it, since using
        // declarations dispose in reverse order.
        using var diagnostic=HoldDiagnosticRequest(request);
        var measured=await environment.Test(request,quietConfirmed,cancellation).ConfigureAwait(false);
        var after=environment.Current(id);
        // The measurement is downgraded to Stale when authority, applicability or owner
        // compatibility changed while the test ran.
        if(!after.SourceCurrent||after.Recovery!="None"||
            after.Applicability!=request.Applicability||
            !FormalStore.Compatible(request,after.Current.Owner))
            measured=measured with{State=ValidationState.Stale,Outcome="Stale"};
        // A fresh observation is published, but the returned measurement is not stored in it.
        Publish(environment.Observe(id));
        return measured;
    }

    public Task<EngineValidationResult> TestSampleAll(bool quietConfirmed=false,
        CancellationToken cancellation=default)=>
        TestSampleMembers(null,quietConfirmed,cancellation);
    public Task<EngineValidationResult> TestSampleAllForEndpoints(string[] endpoints,
        bool quietConfirmed=false,CancellationToken cancellation=default)=>
        TestSampleMembers(ExactPresentationScope(endpoints),quietConfirmed,cancellation);
    async Task<EngineValidationResult> TestSampleMembers(string[]? scope,bool quietConfirmed,
        CancellationToken cancellation)
    {
        // Test All names an exact current-authority set. Later repeated
        // reconcile cycles may mutate or rotate the public cache, but must not
        // reshape this group or make a member disappear ambiguously.
        var retired=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // A pending task is registered in formalGroups for the lifetime of the group. The call
        // throws if the engine is already disposed.
        lock(gate){ObjectDisposedException.ThrowIf(disposed,this);formalGroups.Add(retired.Task);}
        using var linked=CancellationTokenSource.CreateLinkedTokenSource(stop.Token,cancellation);
        cancellation=linked.Token;
        try{
            // Members are fixed by ToArray before any test starts, so later cache changes cannot
            // reshape the group. Only endpoints with cached input capabilities that fall inside
            // the scope are included, and all members are tested concurrently. WhenAll rethrows if
            // any member throws.
            var members=await Task.WhenAll(GetEndpoints()
                .Where(endpoint=>Observation(endpoint.Endpoint)?.InputCapabilities!=null&&
                    (scope==null||scope.Contains(endpoint.Endpoint,StringComparer.Ordinal))).ToArray()
                .Select(endpoint=>TestSample(endpoint.Endpoint,quietConfirmed,cancellation))).ConfigureAwait(false);
            return new(members.ToImmutableArray(),FormalOverlap.Measured(members),
                "EXACT_PER_ENDPOINT_FORMAL_RESULTS");}
        finally{lock(gate)formalGroups.Remove(retired.Task);retired.TrySetResult();}
    }
    public async Task<string> VerifyProcessing(string id,CancellationToken cancellation=default)
    {
        using var job=AudioJob(id);
        // A busy endpoint throws here rather than returning a deferred result.
        if(job==null)throw new IOException("Explicit diagnostic deferred: endpoint audio job active");
        using var linked=CancellationTokenSource.CreateLinkedTokenSource(stop.Token,cancellation);
        cancellation=linked.Token;
        var current=environment.Current(id);
        var owner=current.Current.Owner??throw new IOException("Current integrated endpoint required");
        var request=FunctionalDiagnostics.Prepare(FunctionalPurpose.VerifyProcessing,current,
            owner.Resources.Single().StableHash);
        using var diagnosticLease=HoldDiagnosticRequest(request);
        var measured=await environment.Verify(request,cancellation).ConfigureAwait(false);
        // Only the cached observation is used. When none is cached, the measurement is returned
        // without being published.
        var observed=Observation(id);
        if(observed!=null)
        {
            // Freshness is judged against the cached owner, the applicability and the measured
            // process.
            measured=DiagnosticStore.Freshness(measured,observed.State.Owner,
                observed.Applicability,measured.Proof?.Process);
            if(!observed.SourceCurrent||observed.Recovery!="None")
                measured=measured with{State=DiagnosticState.Stale,
                    Reason="Diagnostic completion crossed current authority"};
            Publish(observed with{Diagnostic=measured});
        }
        // Only the name of the diagnostic state is returned.
        return measured.State.ToString();

    }

    IDisposable HoldDiagnosticRequest(FunctionalRequest request)
    {
        lock(gate)
        {
            // The AudioJob for the endpoint must already exist, and no other request may hold the
            // slot.
            Evidence.Require(audioJobs.ContainsKey(request.Endpoint) &&
                !diagnosticRequests.ContainsKey(request.Endpoint),
                "Exact diagnostic AudioJob must already own this endpoint");
            diagnosticRequests.Add(request.Endpoint,request);
            // Disposing the lease removes the slot by endpoint key under gate.
            return new Subscription(()=>{lock(gate)diagnosticRequests.Remove(request.Endpoint);});
        }
    }
    /// <summary>
    /// Expects the caller to hold gate, since it reads both dictionaries without locking.
    /// </summary>
    bool OwnDiagnostic(FunctionalRequest request,string endpoint)=>
        request!=null&&request.Endpoint==endpoint&&
        diagnosticRequests.TryGetValue(endpoint,out var owned)&&ReferenceEquals(owned,request)&&
        audioJobs.ContainsKey(endpoint);
    internal DiagnosticPublication PublishDiagnosticReference(FunctionalRequest request,
        float[] pcm,CancellationToken cancellation)
    {
        DiagnosticPublication publication;
        // Ownership check and admission happen under one lock, so the lease cannot be released
        // between them.
        lock(gate)
        {
            Evidence.Require(OwnDiagnostic(request,request.Endpoint),
                "Diagnostic reference must belong to the current exact functional lease");
            // The operation id is parsed from the request id in "N" format, and the single
            // endpoint is admitted with no existing operations.
            var admitted=AdmitManaged(new(Guid.ParseExact(request.Request,"N"),
                ImmutableArray.Create(request.Endpoint),ImmutableArray<EnginePlaybackOperation>.Empty),
                pcm,cancellation,false,true,request);
            Evidence.Require(admitted.Operation!=null,
                "Exact diagnostic reference admission: "+admitted.Disposition+" "+string.Join("; ",
                    admitted.Exclusions.Select(exclusion=>exclusion.Reason)));
            var operation=admitted.Operation;
            // The subset lists the connection identities of the members the admitted operation
            // actually holds.
            var subset=playbackOperations[operation.OperationId].Members.Select(member=>
                member.Connection.Identity).ToArray();
            publication=new(operation,subset);
        }
        try
        {
            // Authorization runs outside gate.
            var authorization=publication.Operation.AuthorizePublication(
                ImmutableArray<EnginePlaybackOperation>.Empty);
            Evidence.Require(authorization==AuthorizationResult.Accepted,
                "Diagnostic publication authorization: "+authorization);
            return publication;
        }
        catch(Exception failure)
        {
            Exception cause=failure;
            // A failing cleanup is combined with the original failure, so neither exception is
            // lost.
            try{publication.Dispose();}
            catch(Exception cleanup){cause=new AggregateException(failure,cleanup);}
            throw new DiagnosticPublicationFailure(publication,cause);
        }
    }
    EngineIntegrationPostAction CreateIntegrationPostAction(
        EngineResolutionSearch search,string workflowPath,
        Action<EngineIntegrationProgress>? progress)
    {
        // Claim the unforgeable phase and coalesce optional presentation before
        // ANY operational observation, operation, verification or learning. A
        // second worker must therefore fail without causing a second operational
        // start while the first permitted completion still runs.
        var postAction=new EngineIntegrationPostAction(
            search.Endpoint,search.State.Pending.Plan.Id,stop.Token);
        // Checking for an existing entry, registering and starting the work all happen under one
        // lock, so two callers for the same endpoint cannot both start.
        lock(gate)
        {
            ObjectDisposedException.ThrowIf(disposed,this);
            Evidence.Require(!integrationPostActions.ContainsKey(search.Endpoint),
                "Exact endpoint post-action phase already owned");
            integrationPostActions.Add(search.Endpoint,postAction);
            postAction.Completion=Task.Run(async()=>
            {
                try
                {
                    // Qualification waits for publication before it is marked as started.
                    await postAction.WaitForPublication().ConfigureAwait(false);
                    postAction.Mark("OperationalActuallyStarted");
                    var qualified=await QualifyCandidateAsync(search,
                        postAction.Token).ConfigureAwait(false);
                    postAction.Mark("OperationalEvidenceAndLearningReturned");
                    // A failing progress callback is recorded as evidence, and the qualified
                    // result is still saved and returned.
                    try{progress?.Invoke(new(search.Endpoint,"PostActionQualification",
                        qualified.Result.Outcome+"; "+qualified.Search.Outcome,search.Source,null,
                        null,qualified.Result));}
                    catch(Exception presentationFailure)
                    {
                        Evidence.Save(Path.Combine(workflowPath,"post-action-presentation-failure.json"),
                            new{Exception=presentationFailure.ToString(),NonDeterministic=true});
                    }
                    Evidence.Save(Path.Combine(workflowPath,"post-action-result.json"),
                        new{qualified.Search.Outcome,qualified.Result,SearchJson=qualified.Search.ToJson(),
                            Timing=postAction.Timing,NonDeterministic=false});
                    return qualified;
                }
                catch(Exception failure)
                {
                    // The evidence file name distinguishes a cancellation from any other first
                    // failure.
                    Evidence.Save(Path.Combine(workflowPath,
                        failure is OperationCanceledException?
                            "post-action-cancelled.json":"post-action-first-failure.json"),
                        new{Endpoint=search.Endpoint,Operation=postAction.Operation,
                            Exception=failure.ToString(),FirstFailure=true,Suppressed=false,
                            Undiscoverable=false});
                    // Rethrowing makes Completion fault with the original exception.
                    throw;
                }
                finally
                {
                    // Timing is always finalized and saved, and the cancellation source disposed,
                    // whether the work succeeded, failed or was cancelled.
                    postAction.Mark("EnginePostActionRetired");
                    Evidence.Save(Path.Combine(workflowPath,"post-action-timing.json"),
                        new{postAction.Endpoint,postAction.Operation,postAction.QpcFrequency,
                            postAction.Timing});
                    postAction.DisposeCancellation();
                }
            });
        }
        return postAction;
    }
}
