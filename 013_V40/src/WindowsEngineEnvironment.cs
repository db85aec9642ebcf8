/*
 * Builds each endpoint's Windows platform, playback authority and watchers on first use and keeps
 * them under one lock. It turns platform reads into recorded observations that drive participation
 * in the native transport. Discovery supplies endpoint ids, and Context builds the inputs,
 * platform, authority and watchers for an id the first time it is asked for. When native transport
 * is enabled, Context also attaches the shared enrollment and starts a 200 ms control timer.
 * Observe stores each result in current with the source sequence it read, and Current compares
 * that sequence again later to judge freshness. Source and discovery callbacks run as tracked
 * tasks, so Dispose can wait for them before it retires watchers, enrollment, transport host and
 * every context.
 */
using System.Diagnostics;

namespace V40;

/// <summary>All Windows host authority composed behind the portable engine boundary and N4 management host.</summary>
internal sealed class WindowsEngineEnvironment : IEngineEnvironment, IDisposable, IManagedPlaybackEnvironment, IEngineDiagnosticPublication
{
    /// <summary>
    /// The options given to the constructor; every state path, profile map, exclusion list and
    /// feature switch below is read from here.
    /// </summary>
    private EngineOptions cww;
    /// <summary>
    /// Guards contexts, current, observedSequences, watchers, sourceCallbacks, disposed and
    /// enrollment calls. Context holds it for a whole composition, so a slow input read there
    /// blocks every other caller that needs the lock.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// One entry per endpoint id, added only by Context after platform, authority and watchers
    /// exist; an entry is removed only when composition fails partway.
    /// </summary>
    private readonly Dictionary<string, (WindowsInputs Inputs, WindowsPlatform Platform, PlaybackAuthority Authority)> contexts = new(StringComparer.Ordinal);
    /// <summary>
    /// Latest observation per endpoint, written by Observe, Accept and the control loop's
    /// transport-readiness updates.
    /// </summary>
    private readonly Dictionary<string, EngineObservation> current = new(StringComparer.Ordinal);
    /// <summary>
    /// Source sequence captured before Observe's presentation read; Current reports the endpoint
    /// source-current only while the platform sequence still equals this value.
    /// </summary>
    private readonly Dictionary<string, long> observedSequences = new(StringComparer.Ordinal);
    /// <summary>
    /// One watcher for this state directory plus one for each existing prior-generation directory,
    /// per composed endpoint; they are released only in Dispose.
    /// </summary>
    private readonly List<EndpointAuthoritySource> watchers = new();
    /// <summary>
    /// Created and started by the first Discover call that has a discovery configuration.
    /// </summary>
    private WindowsDiscoveryWatch? discoveryWatch;
    /// <summary>
    /// Transport attachment shared by all endpoints, made once by the first Context call with
    /// native transport enabled; while null, binding, pumping and ready-port queries are skipped or
    /// yield nothing.
    /// </summary>
    private EngineTransportHost.Lease? enrollment;
    /// <summary>
    /// Either the host supplied in the options, which Dispose leaves alone, or one created here,
    /// which Dispose also disposes.
    /// </summary>
    private readonly EngineTransportHost transportHost;
    private Timer? control;
    /// <summary>
    /// Tasks queued by QueueSource that have not yet finished; Dispose snapshots and waits on them.
    /// </summary>
    private readonly HashSet<Task> sourceCallbacks = new();
    private bool disposed;
    /// <summary>
    /// Set by BindReferencePublisher; every diagnostic run needs it through PublishReference.
    /// </summary>
    private Func<FunctionalRequest, float[], CancellationToken, DiagnosticPublication>? referencePublisher;
    /// <summary>Composes per-endpoint Windows capture/output/default/native authority.</summary>
    public WindowsEngineEnvironment(EngineOptions options)
    {
        // A missing supplied host is replaced by one rooted in the engine-transport folder under
        // the state directory.
        cww = options; transportHost = cww.TransportHost ?? new EngineTransportHost(Path.Combine(cww.StateDirectory, "engine-transport"));
    }
    /// <summary>State authority root for exact engine evidence.</summary>
    public string StateDirectory => cww.StateDirectory;
    /// <summary>Private parent/session publication intent sent to the Electron adapter.</summary>
    public event Action<Notice>? Changed;

    /// <summary>Formal reference recovery, correctness and privacy authority.</summary>
    public event Action<EngineFormalReference>? FormalReference, FormalSourceReference;
    /// <summary>Rides the existing private diagnostic bridge; no parallel native RPC exists.</summary>
    public void BindReferencePublisher(Func<FunctionalRequest, float[], CancellationToken, DiagnosticPublication> publisher) => referencePublisher = publisher;
    /// <summary>
    /// Throws IOException when no publisher is bound, so a diagnostic run fails rather than
    /// silently skipping publication.
    /// </summary>
    private DiagnosticPublication PublishReference(FunctionalRequest request, float[] pcm, CancellationToken cancellation) => (referencePublisher ?? throw new IOException("Diagnostic publication composition absent")).Invoke(request, pcm, cancellation);
    /// <summary>Bounded production enumeration unioned with explicit seam test environment.</summary>
    public IEnumerable<string> Discover()
    {
        // With no discovery configuration only the profile keys are returned and no watch is
        // started.
        if (cww.DiscoveryConfiguration is null) return cww.EndpointProfiles.Keys;
        // The configuration is read before the lock, so a slow read never holds gate.
        var input = WindowsDiscovery.Read(cww.DiscoveryConfiguration, allowFixtureBinding: false)!;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // The watch is created once; later Discover calls reuse it.
            if (discoveryWatch is null) { discoveryWatch = new WindowsDiscoveryWatch(PopulationChanged); discoveryWatch.Start(); }
        }
        // Owned endpoints are limited to the capture scope when one is configured; a null scope
        // admits all of them.
        var owned = OwnedEndpoints(cww.StateDirectory).Where(id => input.CaptureScope is null || input.CaptureScope.Contains(id, StringComparer.Ordinal));
        // Profile keys are exempt from exclusion; only enumerated and owned ids are filtered, then
        // duplicates drop ordinally, keeping the first. Example: profile A, enumerated A and B,
        // owned B, excluded B yields just A.
        return cww.EndpointProfiles.Keys.Concat(WindowsDiscovery.Enumerate(input).Concat(owned)
            .Where(id => cww.ExcludedDiscoveryEndpoints?.Contains(id, StringComparer.Ordinal) != true)).Distinct(StringComparer.Ordinal);
    }
    /// <summary>Endpoints whose latest published owner record names a current owner.</summary>
    private static IEnumerable<string> OwnedEndpoints(string state)
    {
        // Owner records live in one subdirectory per endpoint under owners.
        var owners = Path.Combine(state, "owners");
        // A store with no owners folder yields an empty result instead of throwing.
        if (!Directory.Exists(owners)) return [];
        var endpoints = new List<string>();
        foreach (var directory in Directory.EnumerateDirectories(owners))
        {
            // The ordinally greatest JSON file name is taken as the latest record, and only that
            // file is read; an unreadable latest record omits the endpoint even when older records
            // exist.
            var last = Directory.EnumerateFiles(directory, "*.json").Order(StringComparer.Ordinal).LastOrDefault();
            if (last is null) continue;
            try
            {
                // A record counts only when it names an owner and its endpoint's GuidOf equals the
                // directory name, so a record placed in another endpoint's folder is ignored.
                var publication = Evidence.Read<Publication>(last)!;
                if (publication.Owner is not null && Core.GuidOf(publication.Endpoint) == Path.GetFileName(directory)) endpoints.Add(publication.Endpoint);
            }
            catch (Exception e) when (e is IOException or System.Text.Json.JsonException) { }
        }
        // Directories whose latest record fails with an IO or JSON error are skipped without
        // evidence.
        return endpoints;
    }
    /// <summary>
    /// Runs on a queued task. Ids that already have a context are ignored because their own source
    /// receives notices directly.
    /// </summary>
    private void PopulationChanged(string id, NoticeKind kind, int? state) => QueueSource(() =>
    {
        // The check takes the lock only briefly; composition later takes it again inside Context.
        lock (gate) if (disposed || contexts.ContainsKey(id)) return;
        try
        {
            // The configuration is re-read for each notice so that current exclusions and capture
            // scope apply. It is non-null here because the watch exists only after Discover found
            // one.
            var configuration = WindowsDiscovery.Read(cww.DiscoveryConfiguration!, allowFixtureBinding: false)!;
            if ((cww.ExcludedDiscoveryEndpoints?.Contains(id, StringComparer.Ordinal)==true) || (configuration.CaptureScope is not null && !configuration.CaptureScope.Contains(id, StringComparer.Ordinal))) return;
            // Context composes the endpoint if needed, then the notice is injected into its
            // source.
            Context(id).Platform.Source.Ingress(id, kind, state);
        }
        catch (ObjectDisposedException) { /* Disposal raced an already-admitted notification. */ }
        catch (Exception e) { lock (gate) if (!disposed) Evidence.Save(Path.Combine(StateDirectory,"engine-evidence","discovery-source-failure-"+Guid.NewGuid().ToString("N")+".json"), new{Endpoint=id,Error=e.ToString(),PlaybackRevoked=false,RecordingRevoked=false}); }
    });
    /// <summary>
    /// A registered profile path wins over the shared discovery configuration; with neither, the
    /// endpoint cannot be bound and IOException is thrown.
    /// </summary>
    private string InputPath(string id) => cww.EndpointProfiles.GetValueOrDefault(id) ?? cww.DiscoveryConfiguration ?? throw new IOException("Exact registered endpoint adapter absent");
    private WindowsInputs Inputs(string id)
    {
        // Every input set must be bound to the pinned candidate in the options; without one,
        // composition fails.
        var candidate = cww.Candidate ?? throw new IOException("Pinned candidate composition missing");
        WindowsInputs BindCandidate(WindowsInputs input)
        {
            // The native DLL's path and SHA-256 must both equal the candidate's, otherwise Require
            // fails the read.
            Evidence.Require(input.NativeDll.Path==candidate.ApoPath && input.NativeDll.Sha256==candidate.ApoSha256, "Endpoint inputs bind another native package");
            // Prior-generation directories always come from the options, shared history is
            // cleared, and the candidate installation is pinned only when it has a path.
            return input with
            {
                PriorGenerationStateDirectories = cww.PriorGenerationStateDirectories,
                SharedHistory = null,
                CandidateInstallation = candidate.InstallationPath is null ? null : new FilePin(candidate.InstallationPath, candidate.InstallationSha256)
            };
        }
        // Without a profile, the discovery configuration is bound structurally for this id and
        // state directory.
        if (!cww.EndpointProfiles.TryGetValue(id, out var profile))
            return BindCandidate(WindowsDiscovery.Bind(WindowsDiscovery.Read(InputPath(id), allowFixtureBinding: false)!, id, StateDirectory, cww.EnableCurrentEndpointStructuralBinding, allowFixtureBinding: false)!);
        var read = Evidence.Read<WindowsInputs>(profile)!;
        // A profile must name this exact endpoint and, after full-path normalisation, this state
        // directory.
        Evidence.Require(read.QualifiedEndpoint == id && Path.GetFullPath(read.StateDirectory)==Path.GetFullPath(StateDirectory), "Endpoint profile identity/state store differs");
        return BindCandidate(read);
    }

    private void Trace(string phase,string? id=null)=>NorreVioEngine.TraceLatency(phase,id,StateDirectory);
    private (WindowsInputs Inputs, WindowsPlatform Platform, PlaybackAuthority Authority) Context(string id)
    {
        Trace("Context.Request",id);
        lock (gate) {
        Trace("Context.Acquired",id);
        try {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (contexts.TryGetValue(id, out var existing)) return existing;
        Trace("Context.InputsBegin",id);
        // Each composition gets a new evidence folder under the endpoint's GuidOf name, so
        // repeated compositions never share evidence.
        var inputs = Inputs(id) with { EvidenceDirectory = Path.Combine(StateDirectory, "engine-evidence", Core.GuidOf(id), Guid.NewGuid().ToString("N")) };
        Trace("Context.PlatformBegin",id);
        var platform = new WindowsPlatform(inputs, new OwnerStore(Path.Combine(StateDirectory, "owners")), new Applicability(Path.Combine(StateDirectory,"applicability")), false, false, true);
        Trace("Context.PlatformEnd",id);
        try {
        // The authority admits the dependencies of the latest owner record's shared state, or none
        // when no owner is recorded.
        var authorized = new OwnerStore(Path.Combine(StateDirectory, "owners")).Latest(id)?.Owner?.Shared.Dependencies ?? [];
        var authority = new PlaybackAuthority(inputs, platform.Source, authorized);
        Trace("Context.AuthorityEnd",id);
        // The source is subscribed before the context is stored, but Notify on another thread
        // waits on gate, so it sees the context once this call returns.
        platform.Source.Observed += Notify;
        var result = (inputs, platform, authority); contexts.Add(id, result);
        // Prior-generation watchers are added only for directories that exist, and each asks the
        // platform whether it still consumes a prior provider.
        watchers.Add(new EndpointAuthoritySource(StateDirectory, id, platform.Source, Notify, false));
        foreach (var prior in cww.PriorGenerationStateDirectories)
            if (Directory.Exists(prior)) watchers.Add(new EndpointAuthoritySource(prior, id, platform.Source, Notify, true, () => platform.ConsumesPriorProvider));
        Trace("Context.WatchersEnd",id);
        if (cww.EnableNativeTransport)
        {
            Trace("Context.TransportBegin",id);
            // Attached at most once; later compositions reuse the same enrollment and timer.
            enrollment ??= transportHost.Attach();
            // The control loop first fires 200 ms after creation and then every 200 ms.
            control ??= new Timer(_ => Control(), null, 200, 200);
            Trace("Context.TransportEnd",id);
        }
        // A failure after the platform exists removes the context entry and disposes the platform
        // before rethrowing.
        return result;
        } catch { contexts.Remove(id); platform.Dispose(); throw; }
        } finally { Trace("Context.Release",id); }
        }
    }
    /// <summary>Redacted platform + exact owner/shared continuity + fresh classified action gate.</summary>
    public EngineObservation Observe(string id) => Observe(id, CancellationToken.None);
    /// <summary>Bounded, cancelable native presentation observation, recorded as the endpoint's current one.</summary>
    public EngineObservation Observe(string id, CancellationToken cancellation)
    {
        // Cancellation is checked only before composition; later steps pass the token on or check
        // it in the ownership predicate.
        cancellation.ThrowIfCancellationRequested();
        var c = Context(id); Trace("SourceReady.Begin",id);
        c.Platform.RequireSourceReady();
        Trace("SourceReady.End",id);
        // The sequence is captured before the read; the result is fresh only if the source is
        // still ready and the sequence is unchanged afterwards.
        long sequence = c.Platform.Source.SequenceFor(id);
        Trace("Presentation.Begin",id); CurrentState state = c.Platform.ReadForPresentation(id, cancellation);
        // Recovery stays "None" unless the reservation check throws IOException or
        // InvalidOperationException; that exception's message then becomes the recovery text.
        Trace("Presentation.End",id); bool fresh = c.Platform.SourceReady && sequence == c.Platform.Source.SequenceFor(id); var recovery = "None"; try { ActionReservation.CheckClear(StateDirectory, id); } catch (Exception e) when (e is IOException or InvalidOperationException) { recovery = e.Message; }
        // Foreign ownership is evaluated only on a fresh read with current authority and no
        // pending recovery. Its predicate re-checks cancellation, readiness, sequence and
        // authority.
        if (fresh && c.Authority.Current && recovery == "None")
        {
            var owned = ForeignOwnership.Observe(StateDirectory, state, path => new WindowsForeignPrivateStore(false, null).Read(path),
                WindowsPlatform.ForeignApoRegistered,
                () => !cancellation.IsCancellationRequested && c.Platform.SourceReady && sequence == c.Platform.Source.SequenceFor(id) && c.Authority.Current);
            // Freshness is recomputed, because the source may have advanced during the ownership
            // observation.
            state = owned.State; fresh = c.Platform.SourceReady && sequence == c.Platform.Source.SequenceFor(id);
        }
        var published = new FormalStore(StateDirectory).Current(state.Owner, EngineObservation.OwnerContractCurrent(state, recovery), fresh);
        // The latest functional diagnostic record for this endpoint, re-graded below against the
        // live state.
        var stored = new DiagnosticStore(Path.Combine(StateDirectory, "diagnostics")).Last(id, functional: true);
        if (stored is not null)
        {
            ProcessIdentity? requester = null;
            // The requester identity comes from the proof's process id; if the lookup fails, the
            // requester stays null and freshness grading treats it as such.
            if (stored.Proof is not null) try { requester = WindowsProof.Identity(stored.Proof.Process.Pid); } catch (Exception e) when (e is IOException or InvalidOperationException or ArgumentException) { /* stale context below */ }
            // Applicability is read only when the source sequence is non-negative; otherwise zero
            // is passed.
            stored = DiagnosticStore.Freshness(stored, state.Owner, c.Platform.Source.SequenceFor(id) >= 0 ? new Applicability(Path.Combine(StateDirectory,"applicability")).Current(id) : 0, requester);
        }
        // A Verified diagnostic recorded under a different source continuity becomes Stale, so a
        // restart forces a new diagnostic acquisition.
        if (stored?.State == DiagnosticState.Verified && stored.Proof?.SourceContinuity != c.Platform.Source.Continuity) stored = stored with { State = DiagnosticState.Stale, Reason="Restart/source discontinuity requires explicit diagnostic acquisition" };
        var inputCapabilities = ResearchActivation.Availability(c.Inputs, state.TargetDefaultRoles, Environment.OSVersion.Version.ToString());
        bool actionAuthority=false; string? restorationIntegrity=null;
        // Action authority and restoration integrity are assessed only when foreign processing is
        // present; otherwise they stay false and null.
        if (ForeignProcessing.Observe(state.Contract, null).Present)
        {
            // Capability/browse is presentation-only; an exact restore transaction requires exact private
            // ownership plus the commit-pinned canonical native restoration authority to bind intact.
            (actionAuthority, restorationIntegrity) = CandidateNativeBaseline.AssessReplacement(state, () =>
                NativeBaselineFor(state, c.Inputs) ?? throw new IOException("Exact canonical native restoration baseline is unavailable; external attachments alone do not establish a safe foreign replacement condition"));
        }
        // SharedCurrent requires current authority and attributed shared provenance.
        var observation = new EngineObservation(state,fresh,c.Authority.Current&&state.Shared.Provenance is not ProvenanceKind.Unattributed,recovery,new Applicability(Path.Combine(StateDirectory,"applicability")).Current(id),c.Platform.Source.Continuity,published,stored,false)
        {InputCapabilities=new EngineInputCapabilities(c.Inputs.IpcPayload is not null,actionAuthority,inputCapabilities.Operations,inputCapabilities.BindingBlocker,restorationIntegrity,c.Inputs.CandidateInstallation is { } display&&CandidateClassMigration.Read(display).Class=="{08599fd6-4a89-4b97-b9c9-75402589dc70}"),
            RecoveryPresentation=recovery=="None"?EngineReviewText.RecoveryState(new(id,"None",null,"None","No unresolved operation"),"Engine.Recovery.Reason.None"):EngineRecoveryPresentation.Read(StateDirectory,id,state.Contract.Device["state"]?.GetValue<int>())};
        // The observation and its sequence are stored before binding, because UpdateBinding and
        // the admission check read them back through Current.
        Trace("Observation.FinalLockRequest",id);lock(gate) {Trace("Observation.FinalLockAcquired",id);current[id]=observation;
        observedSequences[id]=sequence; UpdateBinding(id); enrollment?.Pump(); var admission = Participation.Structural(Current(id), perVoice:true);
        // A copy is marked transport-ready only when structural admission is allowed and a ready
        // port is bound to this endpoint; that copy replaces the stored one and is returned.
        var selected = observation with{};selected.TransportReady=admission is{Allowed:true}&&enrollment is{}transport&&transport.Ready().Any(port=>port.Connection.Binding.Endpoint==id);
        current[id]=selected; Trace("Observation.FinalLockRelease",id);return selected; } }
    /// <summary>Adopt an adapter-rendered observation as the endpoint's current one.</summary>
    public void Accept(EngineObservation observation)
    {
        // The entry is keyed by the snapshot's endpoint. observedSequences is left as it is, so
        // Current compares against the sequence recorded by the last Observe, or zero if there was
        // none.
        lock (gate) { var endpoint = observation.State.Contract.Snapshot.Endpoint; current[endpoint] = observation; if (contexts.ContainsKey(endpoint)) UpdateBinding(endpoint); }
    }
    /// <summary>Recompute the pipe channel's current per-voice participation on every state observation.</summary>
    private void UpdateBinding(string id)
    {
        // A disallowed participation binds null for the endpoint; Current throws when the endpoint
        // has no stored observation or context.
        var participation = Participation.Structural(Current(id), perVoice: true);
        enrollment?.Bind(id, participation.Allowed ? participation.Binding : null);
    }
    /// <summary>Private-transport lifecycle/non-authority diagnostics exposed by the Electron diagnostic command only.</summary>
    public EngineTransportDiagnostics TransportDiagnostics() => enrollment?.Diagnostics() ?? new([],[],[]);
    /// <summary>Fresh current-session facts for action dispatch.</summary>
    public ParticipationFacts Current(string id)
    {
        // Both an observation and a context are required; otherwise IOException reports the
        // endpoint as not reconciled.
        lock (gate) {
        if (!current.TryGetValue(id, out var observation) || !contexts.TryGetValue(id, out var source)) throw new IOException("Current endpoint not reconciled");
        // Example: Observe records sequence 7, then a notice moves the source to 8; Current
        // reports the source as not current until the next Observe records 8.
        var owner = observation.State.Owner; return new(observation.State,owner?.Run??"",owner?.Generation??"",observation.SourceCurrent&&source.Platform.SourceReady&&observedSequences.GetValueOrDefault(id)==source.Platform.Source.SequenceFor(id),observation.SharedCurrent&&source.Authority.Current,observation.Recovery,observation.Applicability,observation.Continuity); }
    }
    private void QueueSource(Action callback)
    {
        // Continuations run asynchronously, so completing this task never runs a waiter's code on
        // the callback thread.
        var retired = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The task is registered under the lock before it starts, so Dispose's snapshot includes
        // it; after disposal, callbacks are dropped.
        lock (gate) { if (disposed) return; sourceCallbacks.Add(retired.Task); }
        // A failing callback is recorded as evidence instead of faulting the task, and the task
        // always leaves the pending set and completes.
        _ = Task.Run(() => { try { callback(); } catch (Exception e) { Evidence.Save(Path.Combine(StateDirectory,"engine-evidence","source-callback-failure-"+Guid.NewGuid().ToString("N")+".json"), new{Error=e.ToString(),PlaybackRevoked=false}); } finally { lock (gate) sourceCallbacks.Remove(retired.Task); retired.TrySetResult(); } });
    }
    private void Notify(Notice notice)
    {
        // Notices for endpoints without a context, or after disposal, are dropped.
        lock (gate) if (disposed || !contexts.ContainsKey(notice.Endpoint)) return;
        // Changed runs on a queued task, so handlers never run under gate or on the source's
        // thread.
        QueueSource(() => { if (!disposed) Changed?.Invoke(notice); });
    }
    /// <summary>Relay/other consumers are not valid native-session recipients.</summary>
    public IPlaybackPort[] Consumers(string id) => [];

    /// <summary>Native playback ports currently ACK-admitted for this exact endpoint/process/session/nonce.</summary>
    public IManagedPlaybackPort[] PlaybackConsumers(string id) { lock (gate) { enrollment?.Pump(); return Participation.Structural(Current(id), perVoice: true) is not {Allowed:true} ? [] : enrollment?.Ready().Where(e=>e.Connection.Binding.Endpoint==id).Cast<IManagedPlaybackPort>().ToArray() ?? Array.Empty<IManagedPlaybackPort>(); } }
    /// <summary>Monotonic process time supplied to bounded native operations.</summary>
    public long Tick => Stopwatch.GetTimestamp();
    /// <summary>Current frame of the transport host.</summary>
    public long Frame => transportHost.Frame;

    /// <summary>Publish exact transport transitions for one exact native-session endpoint set.</summary>
    internal static void PublishTransportChanges(IDictionary<string, EngineObservation> observations, IReadOnlySet<string> connected, Action<string, bool> changed)
    {
        // Entries are iterated over a snapshot so the dictionary can be written during the loop;
        // only entries whose readiness differs are rewritten and reported. Example: stored false
        // with the id connected becomes true and changed(id, true) is raised.
        foreach (var entry in observations.ToArray())
        {
            // Readiness means the endpoint appears among the bindings of the enrollment's ready
            // ports.
            bool ready = connected.Contains(entry.Key);
            if (ready == entry.Value.TransportReady) continue;
            observations[entry.Key] = entry.Value with { TransportReady = ready };
            changed(entry.Key, ready);
        }
    }
    /// <summary>
    /// Timer callback: rebinds every observed endpoint, pumps the enrollment, and turns readiness
    /// changes into Transport notices carrying 1 for ready and 0 otherwise.
    /// </summary>
    private void Control()
    {
        lock (gate) {
        if (disposed) return;
        try
        {
            // Only endpoints that also have a context are rebound, since Accept can store
            // observations without one.
            foreach (var key in current.Keys) if (contexts.ContainsKey(key)) UpdateBinding(key);
            enrollment?.Pump();
            PublishTransportChanges(current, (enrollment?.Ready() ?? []).Select(e=>e.Connection.Binding.Endpoint).ToHashSet(StringComparer.Ordinal),
                (id,ready)=>Notify(contexts[id].Platform.Source.ObserveUnowned(id, NoticeKind.Transport, ready ? 1 : 0)));
        }
        catch (Exception e)
        {
            // After any failure the timer is stopped for good and each context's source receives a
            // SourceFailure notice.
            control?.Change(Timeout.Infinite, Timeout.Infinite);
            Evidence.Save(Path.Combine(StateDirectory,"engine-evidence","transport-control-failure-"+Guid.NewGuid().ToString("N")+".json"), new{Error=e.ToString(),PlaybackRevoked=false});
            foreach (var context in contexts.Values) context.Platform.Source.Ingress(context.Inputs.QualifiedEndpoint, NoticeKind.SourceFailure, null,"Transport control failed");
        }
        }
    }
    /// <summary>Bounded, non-re-entrant N4 host lifecycle pump from the engine host owner only (never playback).</summary>
    public void Pump()
    {
        // Pumps only when an enrollment exists, under the same lock as the control loop, so the
        // two never pump at once.
        lock (gate) { var e = enrollment; if (e is null) return; e.Pump(); }
    }

    /// <summary>Retires the native transport enrollment of this exact endpoint only.</summary>
    public void Retire(string id, string reason) { lock (gate) { var e = enrollment; if (e is null) return; e.RetireEndpoint(id); } }
    /// <summary>Fresh platform for one action, with its own evidence directory and relinquished ownership admitted.</summary>
    public IEndpointPlatform ActionPlatform(string id)
    {
        // Not cached in contexts: each call composes a new platform with its own evidence folder,
        // and the caller owns its disposal.
        return new WindowsPlatform(Inputs(id) with { EvidenceDirectory = Path.Combine(StateDirectory, "engine-evidence", Guid.NewGuid().ToString("N")) },
            new OwnerStore(Path.Combine(StateDirectory, "owners")), new Applicability(Path.Combine(StateDirectory,"applicability")), true, false, false);
    }
    /// <summary>Action platform that additionally admits the resources of an operation recovery authority.</summary>
    public IEndpointPlatform RecoveryPlatform(string id, OperationRecoveryAuthority? authority){var p=(WindowsPlatform)ActionPlatform(id);try{if(authority is not null)p.AdmitRecoveryResources(authority);return p;}catch{p.Dispose();throw;}}
    /// <summary>Current composition display/class pointer; structural presence, classes and authority are per identity.</summary>
    public FilePin? ClassMigrationInstallation(string id) => Inputs(id).CandidateInstallation;
    /// <summary>Complete native input tuple for mutation lease recheck (does not occupy this host environment rank).</summary>
    public FilePin[] Pins(string id){var input=Inputs(id);var recipes=Path.Combine(StateDirectory,"recipes");var pathPin=InputPath(id);
        // Hashes are computed at call time and cover binaries, probe, DLL, input document,
        // optional installation, profile recipes, every recipe JSON on disk, optional research and
        // pre-foreign pins, and binding-refresh inputs.
        return [.. EngineOperations.BinaryPins(), input.NativeProbe,input.NativeDll,new FilePin(pathPin,Evidence.FileHash(pathPin)),
            ..(input.CandidateInstallation is null?[]:new[]{input.CandidateInstallation}),..input.Recipes,..(!Directory.Exists(recipes)?[]:Directory.EnumerateFiles(recipes,"*.json").Select(p=>new FilePin(p,Evidence.FileHash(p)))),
            ..(input.ActivationResearch is null ? Array.Empty<FilePin>() : new[]{input.ActivationResearch}),
            ..(input.NativeBeforeForeign is null?Array.Empty<FilePin>():new[]{input.NativeBeforeForeign}),
            ..BindingRefresh.InputPins(input)];}
    /// <summary>Mutation-lease state observation: exact recipes/version may already have changed or be consumed. Inputs, binaries and the foreign documents are never identity-volatile.</summary>
    public FilePin[] ResolutionPins(string id, bool consumeRecipes)
    {
        // With consumeRecipes the full pin set is returned; otherwise both profile and on-disk
        // recipes are left out because they may change or be consumed.
        if (consumeRecipes) return Pins(id);
        var input = Inputs(id); var path = InputPath(id);
        return [.. EngineOperations.BinaryPins(), input.NativeProbe,input.NativeDll,new FilePin(path,Evidence.FileHash(path)),
            ..(input.CandidateInstallation is null?[]:new[]{input.CandidateInstallation}),
            ..(input.ActivationResearch is null ? Array.Empty<FilePin>() : new[]{input.ActivationResearch}),
            ..(input.NativeBeforeForeign is null?Array.Empty<FilePin>():new[]{input.NativeBeforeForeign}),
            ..BindingRefresh.InputPins(input)];
    }
    /// <summary>Exact payload verified temp/redeploy mutation, honestly outside ACK session-process identity.</summary>
    public FilePin? Payload(string id)=>Inputs(id).IpcPayload;
    /// <summary>Fresh capture/render/status Now block plus explicit candidate movement and rollback semantics.</summary>
    public ActivationStrategy Activation(string id,OperationKind kind){var input=Inputs(id);ResearchActivation.RequireOperation(input,kind);
        // The operation must be allowed by the research inputs before a plan is built; Integrate
        // and Replace select the planner's alternate strategy.
        return EngineReviewText.NormalActivation(Planner.Strategy(id,Environment.OSVersion.Version.ToString(),kind is OperationKind.Integrate or OperationKind.Replace) with
        {Qualification=ResearchActivation.Qualification(input),PreserveDefaultRoles=ResearchActivation.PreserveDefaults(input)});}
    /// <summary>Disk/pinned recipe evidence is the rediscovery authority; live state is never copied.</summary>
    public RecipeEnvelope[] Recipes(string id){var input=Inputs(id);var recipes=Path.Combine(StateDirectory,"recipes");
        // Every pin is re-hashed before reading, and a mismatch throws. For on-disk recipes, which
        // are hashed just before, this check only catches changes between the two reads.
        return input.Recipes.Concat(!Directory.Exists(recipes)?Array.Empty<FilePin>():Directory.EnumerateFiles(recipes,"*.json").Select(p=>new FilePin(p,Evidence.FileHash(p))))
            .Select(p=>{Evidence.Require(Evidence.FileHash(p.Path)==p.Sha256,"Recipe pin changed");return Evidence.Read<RecipeEnvelope>(p.Path)!;}).ToArray();}
    /// <summary>Exact pinned current foreign restoration baseline, or null when absent/not provable.</summary>
    public ContractState? NativeBaseline(string id) => NativeBaseline(Current(id).Current);
    /// <summary>Exact candidate authoritative restoration state; null only for unpinned legacy/manual foreign input.</summary>
    public ContractState? NativeBaseline(CurrentState current) => NativeBaselineFor(current,Inputs(current.Contract.Snapshot.Endpoint));

    /// <summary>Exact candidate restoration state plus only its own journalable private document.</summary>
    public (ContractState? Contract, FilePin[] Pins) NativeRestoration(CurrentState current) => NativeRestorationFor(current,Inputs(current.Contract.Snapshot.Endpoint));

    /// <summary>Exact native state a foreign recovery may consume; a present attachment/render flag alone never proves restoration.</summary>
    internal static ContractState? NativeBaselineFor(CurrentState current, WindowsInputs input) => NativeRestorationFor(current, input).State;


    /// <summary>Every precedence-bearing baseline consumed by one attended action binds its full input hash, producer, class, owner and device.</summary>
    internal static (ContractState? State, FilePin[] Pins) NativeRestorationFor(CurrentState current, WindowsInputs input)
    {
        // Precedence is: explicit pre-foreign pin, then prior-generation provider, then existing
        // owner or foreign history, then the current repair journal. Only the first and last
        // sources return pins.
        var endpoint = current.Contract.Snapshot.Endpoint;
        if (input.NativeBeforeForeign is not null)
            return (CandidateNativeBaseline.Project(CandidateNativeBaseline.Read(input.NativeBeforeForeign, endpoint),current), [input.NativeBeforeForeign]);
        // Generation-owned successor evidence is authoritative; otherwise the one commit-complete repair journal is first.
        // Stale settled legacy journals are deliberately not a searched fallback.
        if (current.PriorProvider is not null) return (PriorGeneration.Native(current), []);
        // Already foreign-owned lineage is not re-discovered through the stale-journal search path.
        if (current.Owner is not null || current.ForeignHistory is not null) return (ForeignOwnership.NativeBaseline(current), []);
        // The journal's pins are returned even when it yields no state.
        var journal = CandidateNativeBaseline.CurrentRestoration(input.StateDirectory, endpoint);
        return (journal.State is null ? null : CandidateNativeBaseline.Project(journal.State,current), journal.Pins);
    }
    /// <summary>Fresh private transaction enumeration and exact Windows store audit.</summary>
    public ForeignProviderEndpointState PrivateEviction(CurrentState state, ContractState native) => ForeignPrivateProviders.Describe(ForeignDisplacement.Recognize(state, native),
        path => new WindowsForeignPrivateStore(false, null).Read(path));
    /// <summary>
    /// The work runs on the thread pool; the token prevents the start only if it is already
    /// cancelled when scheduled.
    /// </summary>
    private Task<T> Diagnostic<T>(FunctionalRequest request, Func<T> acquire, CancellationToken cancel) => Task.Run(acquire, cancel);
    /// <summary>Buffered exact-target read (idle environment external driver).</summary>
    public Task<EngineValidationMember> Test(FunctionalRequest request, bool quietConfirmed, CancellationToken cancel) => Diagnostic(request, () => WindowsFormalSample.Run(Inputs(request.Endpoint), request, Path.Combine(StateDirectory, "engine-evidence", "sample-" + request.Request), quietConfirmed, cancel, PublishReference, r => { foreach (var listener in FormalReference?.GetInvocationList() ?? []) try { ((Action<EngineFormalReference>)listener)(r); } catch { /* Public history is secondary to exact evidence. */ } },
        r => { foreach (var listener in FormalSourceReference?.GetInvocationList() ?? []) try { ((Action<EngineFormalReference>)listener)(r); } catch { } }), cancel);

    /// <summary>Alone quiesces an engine-sponsored exact native playback offer/session, runs await without protected queue/interface held, then restores the same session.</summary>
    public async Task<IDisposable> SuspendTransport(string endpoint,CancellationToken cancellation)
    {
        // Suspension requires a stored observation for the endpoint; without an enrollment, the
        // lease is null and an empty lease is returned.
        EngineTransportHost.DiagnosticLease lease;
        lock (gate) { ObjectDisposedException.ThrowIf(disposed,this);Evidence.Require(current.ContainsKey(endpoint),"Exact reconciled session endpoint required");lease=enrollment?.SuspendForDiagnostic(Guid.Parse(Core.GuidOf(endpoint)))!; }
        try
        {
            var watch = Stopwatch.StartNew();
            // Polls every 20 ms, pumping under gate, until the lease reports quiesced.
            // Cancellation or more than 3 seconds of waiting throws, and any failure disposes the
            // lease.
            while (lease is not null && !lease.IsQuiesced) { cancellation.ThrowIfCancellationRequested(); lock (gate) enrollment!.Pump();Evidence.Require(watch.Elapsed < TimeSpan.FromSeconds(3),"Exact native transport retirement awaits ACK/process exit; protected dispatch not started"); await Task.Delay(20, cancellation).ConfigureAwait(false); }
            return (IDisposable?)lease ?? new EngineEmptyLease();
        } catch { lease?.Dispose(); throw; }
    }
    /// <summary>Exact target-authored private stream verification, including operational capacity branch requirements.</summary>
    public Task<DiagnosticResult> Verify(FunctionalRequest request, CancellationToken cancel) => Diagnostic(request, () => WindowsFormalSample.Verify(Inputs(request.Endpoint), request, Path.Combine(StateDirectory, "engine-evidence", "verify-" + request.Request), cancel, PublishReference), cancel);

    /// <summary>Operational qualification run for the exact requested endpoint.</summary>
    public Task<EngineOperationalResult> Qualify(FunctionalRequest request, CancellationToken cancel) => Diagnostic(request, () => WindowsFormalSample.Qualify(Inputs(request.Endpoint), request, Path.Combine(StateDirectory, "engine-evidence", "operational-" + request.Request), cancel, PublishReference), cancel);
    /// <summary>Destroy owned registrations/handles.</summary>
    public void Dispose()
    {
        // Disposal is marked and everything needed is snapshotted under the lock; the retirements
        // then run outside it, so callbacks and timer ticks waiting on gate can finish.
        Timer? timer;Task[]? callbacks;(WindowsInputs Inputs,WindowsPlatform Platform,PlaybackAuthority Authority)[] sources;
        lock (gate) { if (disposed) return; disposed = true; sources = contexts.Values.ToArray();callbacks=sourceCallbacks.ToArray(); timer = control; }
        // Explicit disable/root transition must remove pending callback authority and every native prepared/ACKed offer.
        RetireOwned([()=>discoveryWatch?.Dispose(),()=> timer?.DisposeAsync().AsTask().GetAwaiter().GetResult(),
            ()=>Task.WhenAll(callbacks).GetAwaiter().GetResult(),..watchers.Select(w=>(Action)w.Dispose),
            ()=>enrollment?.Dispose(),()=>{if(cww.TransportHost is null)transportHost.Dispose();},
            ..sources.SelectMany(c => (Action[])[c.Authority.Dispose, c.Platform.Dispose])]);
    }
    /// <summary>Even after a command/diagnostic timeout, every retained candidate/session authority is exactly retired before its root becomes reusable.</summary>
    internal static void RetireOwned(IEnumerable<Action?> retirements)
    {
        // Each retirement is attempted even after earlier ones fail, including a null entry, whose
        // failure is collected too.
        var failures = new List<Exception>();
        foreach (var retire in retirements) try { retire!(); } catch (Exception e) { failures.Add(e); }
        // All collected failures are rethrown together, so a partial cleanup is never silent.
        if (failures.Count != 0) throw new AggregateException("Engine environment cleanup incomplete", failures);
    }
}
