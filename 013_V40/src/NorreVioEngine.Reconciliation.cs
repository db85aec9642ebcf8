/*
 * Reconciles the engine's published view of audio endpoints and retires the engine on shutdown.
 * ReconcileAsync chooses a set of endpoint ids: either one caller-supplied endpoint, or every
 * discovered endpoint not yet published plus everything already marked dirty. It observes each id
 * in parallel and passes the result to Publish. Publish projects the observation into an
 * EngineEndpointState under `gate`, bumps its revision when the projection changes, persists the
 * snapshot, and raises StateChanged after leaving the lock. Dispose marks the engine disposed
 * under the same lock, then joins every task the engine owns and records any failures as evidence.
 * The playback entry points choose endpoints from the same `endpoints` map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using NAudio.Wave;

namespace V40;

public sealed partial class NorreVioEngine : IDisposable
{
    /// <summary>
    /// Stores the failure in ReconciliationFailure and writes a JSON evidence file with a fresh
    /// GUID name under the state directory's engine-evidence folder. A new file is written per
    /// call, so repeated failures never overwrite each other.
    /// </summary>
    private void RecordReconciliationFailure(string id, Exception failure)
    {
        ReconciliationFailure = failure;
        Evidence.Save(Path.Combine(environment.StateDirectory, "engine-evidence",
            $"reconcile-failure-{Guid.NewGuid():N}.json"),
            new { id, failure = failure.ToString(), publicationUnsafe = false, quarantined = false });
    }
    /// <summary>
    /// With an endpoint, only that id is observed. Without one, the shared discovery result decides
    /// which unpublished ids join the dirty set, and then the whole dirty set is observed. Each
    /// observation goes through Publish carrying the work version read before observing. Publish
    /// discards the observation if that version has moved on, and the id stays dirty for a later
    /// pass.
    /// </summary>
    public async Task ReconcileAsync(string? endpoint = null, CancellationToken cancellation = default)
    {
        // This task is registered so Dispose can join this call. It runs continuations
        // asynchronously, so completing it in the finally block does not run a waiter's
        // continuation inline on this thread.
        var retired = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The disposed check and the registration happen in one lock. Either Dispose's snapshot of
        // reconciliations includes this task, or this call throws before doing any work.
        lock (gate) { ObjectDisposedException.ThrowIf(disposed, this); reconciliations.Add(retired.Task); }
        try
        {
        // Cancels the observation work when the engine stops or when the caller cancels.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stop.Token, cancellation);
        string[] ids;
        if (endpoint is not null)
        {
            // Core.GuidOf runs before the endpoint is recorded; its return value is ignored.
            // Marking the endpoint dirty keeps it pending until a Publish with a matching work
            // version removes it.
            _ = Core.GuidOf(endpoint);
            lock (gate)
                _ = dirty.Add(endpoint);
            ids = new[] { endpoint };
        }
        else
        {
            Task<string[]> populationTask;
            lock (gate)
            {
                // All concurrent reconciliations share one discovery task, which is restarted only
                // when it is missing, faulted or canceled. The task uses stop.Token rather than
                // the linked token, so one caller's cancellation does not cancel the discovery
                // other callers are waiting on. WaitAsync only stops this caller's wait.
                if (discoveredPopulation is null || discoveredPopulation.IsFaulted || discoveredPopulation.IsCanceled)
                    discoveredPopulation = Task.Run(() => environment.Discover().ToArray(), stop.Token);
                populationTask = discoveredPopulation;
            }
            TraceLatency("Startup.DiscoveryWaitBegin");
            var population = await populationTask.WaitAsync(linked.Token).ConfigureAwait(false);
            TraceLatency("Startup.DiscoveryWaitEnd");
            lock (gate)
            {
                // Ids that already have a published entry are not added again. The scope is the
                // whole dirty set, so ids marked by earlier single-endpoint calls or left over
                // from failed observations are retried here too.
                foreach (var id in population)
                    if (!endpoints.ContainsKey(id))
                        _ = dirty.Add(id);
                ids = dirty.ToArray();
            }
        }
        TraceLatency($"Reconcile.ScopeReady.{ids.Length}", endpoint);
        // Each id is observed on the thread pool. Awaiting WhenAll rethrows a failure from one id
        // only after every id has finished.
        await Task.WhenAll(ids.Select(id => Task.Run(() =>
        {
            // The work version is read before observing. GetValueOrDefault gives 0 for an id with
            // no recorded work. For example, if 3 is read here and the version reaches 4 during
            // Observe, Publish sees 4 != 3 and drops this observation.
            long expected;
            lock (gate)
                expected = work.GetValueOrDefault(id);
            linked.Token.ThrowIfCancellationRequested();
            TraceLatency("Observe.Begin", id);
            var observation = environment.Observe(id, linked.Token);
            TraceLatency("Observe.End", id);
            linked.Token.ThrowIfCancellationRequested();
            // The observation must describe the id that was asked for, so a mismatched result is
            // never stored under the wrong key.
            Evidence.Require(
                observation.State.Contract.Snapshot.Endpoint == id,
                "Exact reconcile observation identity differs");
            Publish(observation, expected);
        }, linked.Token))).ConfigureAwait(false);
        // Only an empty owned enumeration is terminal evidence; per-endpoint
        // failures retain the snapshot boundary so a later true refresh
        // cannot stamp failed observations current.
        if (ids.Length == 0)
            lock (gate)
                if (!disposed && snapshotPending)
                    PersistSnapshot();
        }
        finally
        {
            // The task is removed and completed even when the reconciliation failed or was
            // canceled. Dispose's join therefore always succeeds for it, and the reconciliation's
            // own exception reaches only this method's caller.
            lock (gate)
                _ = reconciliations.Remove(retired.Task);
            retired.TrySetResult();
        }
    }
    /// <summary>
    /// Writes the snapshot to a uniquely named temporary file and then moves it over the snapshot
    /// path, so the snapshot file is replaced in one step. The finally block deletes the temporary
    /// file if the save or move left it behind; after a successful move the file no longer exists,
    /// and File.Delete ignores a missing file. Callers reach this through PersistSnapshot, which
    /// runs under `gate`.
    /// </summary>
    void Persist()
    {
        Directory.CreateDirectory(environment.StateDirectory);
        // Sorting ordinally by endpoint makes the saved array and its digest independent of the
        // dictionary's iteration order.
        var ordered = endpoints.Values.OrderBy(e => e.Published.Endpoint, StringComparer.Ordinal).ToArray();
        var temp = snapshot + ".new-" + Guid.NewGuid().ToString("N");
        try
        {
            Evidence.Save(temp, new EngineSnapshot(1, ordered, Evidence.Digest(ordered)));
            File.Move(temp, snapshot, true);
        }
        finally { File.Delete(temp); }
    }

    /// <summary>
    /// Clears snapshotPending only after a successful write, or when presentation persistence is
    /// turned off. An IO or access failure leaves the snapshot pending, so the next Publish tries
    /// again. Any other exception type propagates to the caller.
    /// </summary>
    void PersistSnapshot()
    {
        if (!PersistPresentation)
        {
            snapshotPending = false;
            return;
        }
        try { Persist(); snapshotPending = false; SnapshotPersistenceFailure = null; }
        catch (Exception first) when (first is IOException or UnauthorizedAccessException)
        {
            // Only the first failure since the last success writes an evidence file, so repeated
            // retries do not create one file each. If that evidence write also fails, both
            // exceptions are kept together in one AggregateException.
            if (SnapshotPersistenceFailure is null)
            {
                SnapshotPersistenceFailure = first;
                try { Evidence.Save(Path.Combine(environment.StateDirectory, "engine-evidence",
                    $"snapshot-failure-{Guid.NewGuid():N}.json"),
                    new { failure = first.ToString(), snapshot, publicationUnsafe = true, quarantined = true, destructiveUpgradeAllowed = false }); }
                catch (Exception evidence) when (evidence is IOException or UnauthorizedAccessException)
                { SnapshotPersistenceFailure = new AggregateException("Snapshot persistence and its diagnostic write failed", first, evidence); }
            }
        }
    }

    /// <summary>
    /// Everything up to the event runs under `gate`. When expectedVersion is null, the observation
    /// is always applied and the dirty set is left alone. Only reconciliation passes a version, and
    /// then a stale observation is discarded. StateChanged receives only a projection that differs
    /// from the previous one.
    /// </summary>
    internal void Publish(EngineObservation observation, long? expectedVersion = null)
    {
        EngineEndpointState? displayed = null;
        var requestedEndpoint = observation.State.Contract.Snapshot.Endpoint;
        TraceLatency("Publish.Request", requestedEndpoint);
        lock (gate)
        {
            TraceLatency("Publish.Acquired", requestedEndpoint);
            try
            {
                // After Dispose has set the flag, no observation is stored or persisted.
                if (disposed) return;
                var endpoint = observation.State.Contract.Snapshot.Endpoint;
                _ = Core.GuidOf(endpoint);
                // Startup's signed discovery task can finish after the
                // retained startup reconciliation has already completed.
                // Its unchanged device already has a durable owner decision;
                // never create or forward an unowned startup inventory.
                if (expectedVersion is { } expected &&
                    work.GetValueOrDefault(endpoint) != expected) return;
                // The id leaves the dirty set only after its observation has passed the version
                // check.
                if (expectedVersion is { })
                    _ = dirty.Remove(endpoint);
                endpoints.TryGetValue(endpoint, out var prior);
                // A Verified diagnostic from the same attempt that was already recorded as Stale
                // does not replace it. The earlier Stale diagnostic is kept. For example, prior
                // Stale with attempt 7 and new Verified with attempt 7 stays Stale.
                if (prior?.Observation.Diagnostic?.State == DiagnosticState.Stale &&
                    observation.Diagnostic?.State == DiagnosticState.Verified &&
                    prior.Observation.Diagnostic.Attempt == observation.Diagnostic.Attempt)
                    observation = observation with { Diagnostic = prior.Observation.Diagnostic };
                TraceLatency("Publish.ProjectBegin", endpoint);
                // Project copies the prior revision into the new projection, so the record
                // comparison below ignores the revision and compares only the other fields.
                var projection = Project(observation, prior?.Published);
                TraceLatency("Publish.ProjectEnd", endpoint);
                var changed = prior is null || projection != prior.Published;
                // The first publication gets revision 1. A changed projection whose prior revision
                // was 4 gets 5, and an unchanged one keeps 4.
                if (changed) projection = projection with { Revision = (prior?.Published.Revision ?? 0) + 1 };
                if (changed)
                    displayed = projection;
                // The entry is replaced even when the projection is unchanged, so the latest
                // observation is always kept.
                endpoints[endpoint] = new(observation, projection);
                TraceLatency("Publish.AcceptBegin", endpoint);
                environment.Accept(observation);
                TraceLatency("Publish.AcceptEnd", endpoint);
                TraceLatency("Publish.SnapshotCompareBegin", endpoint);
                // A change in the state's scope hash also requires persistence, even when the
                // visible projection is identical.
                var materialChanged = changed || prior is null ||
                    Planner.ScopeHash(prior.Observation.State) != Planner.ScopeHash(observation.State);
                TraceLatency("Publish.SnapshotCompareEnd", endpoint);
                // The OR keeps a pending snapshot from an earlier failed write pending, so every
                // later Publish retries it until one write succeeds.
                snapshotPending |= materialChanged;
                if (snapshotPending)
                {
                    TraceLatency("Publish.PersistBegin", endpoint);
                    PersistSnapshot();
                    TraceLatency(snapshotPending ? "Publish.PersistFailed" :
                        "Publish.PersistEnd", endpoint);
                }
            }
            finally { TraceLatency("Publish.Release", requestedEndpoint); }
        }
        // The handler is invoked after `gate` is released, so a handler that calls back into the
        // engine does not run inside the lock.
        if (displayed is not null)
        {
            StateChanged?.Invoke(displayed);
        }
    }
    /// <summary>
    /// Builds the published state from an observation with no side effects. The prior state is used
    /// only for the revision, for keeping an endpoint visible when its device state is unknown, and
    /// for reusing the presentation of an absent device.
    /// </summary>
    static EngineEndpointState Project(EngineObservation o, EngineEndpointState? prior)
    {
        var state = o.State;
        var owner = state.Owner;
        var retained = state.ForeignHistory?.Owner;
        var endpoint = state.Contract.Snapshot.Endpoint;
        // A missing "state" value becomes 0 and maps to "Unknown".
        var deviceState = state.Contract.Device["state"]?.GetValue<int>() ?? 0;
        var availability = deviceState switch
        {
            1 => "Active",
            2 => "Disabled",
            4 => "NotPresent",
            8 => "Unplugged",
            _ => "Unknown",
        };
        // True only when there is an owner and the registry text at that owner's placement slot in
        // the FX data equals the owner's class, compared without regard to case.
        var currentTopology = owner is not null &&
            string.Equals(
                RegistryState.Text(
                    state.Contract.Snapshot.Fx,
                    Structural.PlacementSlot(owner.Contract.Contract.Placement)),
                CandidateProfile.OwnerClass(owner), StringComparison.OrdinalIgnoreCase);
        // Structural publication requires a loaded and activated instance;
        // the current registry facts alone are not authorization to publish.
        var integrated = currentTopology;
        var foreignProcessing = ForeignProcessing.Observe(state.Contract);
        // Checks are made in this order: a pending recovery outranks foreign processing, which
        // outranks unresolved processing, then lack of integration, and only then the Current or
        // Changed contract check.
        var status = o.Recovery != "None" ? "RecoveryPending" :
            foreignProcessing.Present ? ForeignOwnership.AnyAttached(state.Contract) ? "ForeignConflict" : "Foreign" :
            foreignProcessing.Unresolved ? "ProcessingUnresolved" :
            !integrated ? "NotIntegrated" :
                EngineObservation.OwnerContractCurrent(state, o.Recovery) ? "Current" : "Changed";
        var structurallyReady = Participation.Structural(new(
            state, owner?.Run ?? "", owner?.Generation ?? "", o.SourceCurrent,
            o.SharedCurrent, o.Recovery, o.Applicability, o.Continuity), true).Allowed;
        // An endpoint with a recovery pending or an Active device (1) is visible. Disabled,
        // NotPresent and Unplugged are hidden. Any other state keeps the prior visibility. For
        // example, state 0 with a prior visible entry stays visible, and without a prior entry it
        // is hidden.
        var visible = o.Recovery != "None" || deviceState == 1 ||
            !(deviceState is 2 or 4 or 8) && prior?.Visible == true;
        // Run and generation fall back to the retained foreign history owner when there is no
        // current owner. Transport readiness is reported only when the endpoint is also
        // structurally ready.
        return new EngineEndpointState(
            endpoint, prior?.Revision ?? 0, integrated, owner?.Use == true, availability, visible,
            status, owner?.Run ?? retained?.Run, owner?.Generation ?? retained?.Generation,
            o.Applicability, o.Recovery, structurallyReady,
            structurallyReady && o.TransportReady,
            o.Formal.State, o.Diagnostic?.State.ToString() ?? "NotChecked",
            o.SourceCurrent,
            string.Join(",", state.Resources.Select(r => r.Provenance.ToString())),
            owner is null ? retained is null ? "None" : "HistoricalOwner" :
                currentTopology ? "Current" : "HistoricalOwner")
        {
            // When the device is absent and a prior presentation exists, that presentation is
            // reused instead of being rebuilt from the absent device.
            OwnedApoClass = state.Owner is null ? null : CandidateProfile.OwnerClass(state.Owner),
            Presentation = state.Contract.Device["mmDeviceAbsent"]?.GetValue<bool>() == true &&
                prior?.Presentation is not null
                ? prior.Presentation
                : EnginePresentation.Device(state),
            Actions = EnginePresentation.Actions(o),
            ForeignProcessing = foreignProcessing.Present,
            IntegrationStatus = PriorGeneration.Attached(state.Contract) ? "NorreVio previous-generation APO" :
                foreignProcessing.Present ? ForeignOwnership.AnyAttached(state.Contract) ? "Foreign conflict" : "Foreign" :
                foreignProcessing.Unresolved ? "Processing unresolved" : integrated ? "Integrated" : "Not integrated",
            DiagnosticDetails = o.Diagnostic is null ? null : new(
                o.Diagnostic.State.ToString(), o.Diagnostic.Reason,
                o.Diagnostic.EvidenceClass.ToString(), o.Diagnostic.Path, o.Diagnostic.Hash),
            RecoveryDetails = o.RecoveryPresentation,
            RequiresManagement = owner is not null || PriorGeneration.Attached(state.Contract) ||
                o.Recovery != "None" ||
                state.Resources.Any(r => r.Provenance == ProvenanceKind.Created)
        };
    }
    /// <summary>
    /// Returns "Unknown" when the endpoint has no published state.
    /// </summary>
    public string GetRecoveryState(string? id) => GetEndpointState(id)?.Recovery ?? "Unknown";
    /// <summary>
    /// Claims the endpoint for a single audio job. Returns null if a job already holds it or
    /// ManagedEndpointOwned reports it as owned. Disposing the returned subscription removes the
    /// claim and completes the task. Dispose joins that task, so shutdown waits until every claim
    /// has been released.
    /// </summary>
    IDisposable? AudioJob(string id)
    {
        TaskCompletionSource? job;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (audioJobs.ContainsKey(id) || ManagedEndpointOwned(id))
                return null;
            job = new(TaskCreationOptions.RunContinuationsAsynchronously);
            audioJobs.Add(id, job);
            return new Subscription(() =>
            {
                lock (gate)
                    _ = audioJobs.Remove(id);
                job.TrySetResult();
            });
        }
    }

    /// <summary>
    /// Playback is closed before taking `gate`. Only the first call captures the owned work and
    /// performs the shutdown. Every call, including later ones, blocks on the shared shutdown task
    /// and so ends with the same outcome.
    /// </summary>
    public void Dispose()
    {
        var playback = ClosePlaybackAsync().GetAwaiter().GetResult();
        EnginePreviewOperation[] retainedPreviews = [];
        EnginePostAction[] retainedPostActions = [];
        Task[] owned = [];
        Task? drainPump = null;
        bool alreadyDisposed;
        lock (gate)
        {
            // Everything the engine owns is captured in the same lock that sets disposed. Because
            // ReconcileAsync and AudioJob check that flag under this lock, no new owned task can
            // be added after this snapshot.
            alreadyDisposed = disposed;
            if (!disposed)
            {
                disposed = true;
                retainedPreviews = previews.ToArray();
                retainedPostActions = integrationPostActions.Values.ToArray();
                owned = reconciliations
                    .Concat(discoveredPopulation is null ? [] :
                        new[] { (Task)discoveredPopulation })
                    .Concat(formalGroups)
                    .Concat(audioJobs.Values.Select(v => v.Task))
                    .Concat(integrationWorkflows.Values.Select(v => v.Task)).ToArray();
                drainPump = pump;
            }
        }
        if (alreadyDisposed)
        {
            // A repeated call waits for the first shutdown to finish and rethrows its failure, if
            // there was one.
            shutdown.Task.GetAwaiter().GetResult();
            return;
        }
        var failures = new List<Exception>();
        var terminalFailures = new List<string>();
        void Join(Task task)
        {
            // Ordinary cancellation during shutdown is expected; any other
            // operation fault is retained and recorded as a terminal failure.
            try { task.GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { }
            catch (Exception failure) { terminalFailures.Add(failure.ToString()); }
        }
        // Playback that was not fully joined, or that still has native retirement pending, counts
        // as a failure and faults the shutdown.
        if (!playback.ManagedWorkJoined || playback.NativeRetirement == EnginePlaybackRetirement.Retaining)
            failures.Add(new IOException("Managed playback shutdown retains unresolved ownership"));
        try
        {
            // Cancelling stop first lets owned work that watches stop.Token end before the joins
            // below wait for it.
            try { stop.Cancel(); }
            catch (Exception failure) { failures.Add(failure); }
            catchup.Writer.TryComplete();
            // Unsubscribing means environment callbacks no longer reach the engine while it is
            // torn down.
            environment.Changed -= SourceEvent;
            environment.FormalReference -= ForwardFormalReference;
            environment.FormalSourceReference -= ForwardFormalSourceReference;
            foreach (var task in owned)
                Join(task);
            if (drainPump is not null) Join(drainPump);
            foreach (var op in retainedPostActions)
                Join(op.Retirement);
            foreach (var operation in retainedPreviews)
                Join(operation.Completion);
        }
        finally
        {
            // The timer and the environment are disposed even if a join threw.
            try { playbackTimer?.Dispose(); environment.Dispose(); }
            catch (Exception failure) { failures.Add(failure); }
            // Operation faults collected by Join are written to evidence but do not fault the
            // shutdown themselves. Only a failure to write that evidence is added to the shutdown
            // failures.
            if (terminalFailures.Count > 0)
                try
                {
                    Evidence.Save(Path.Combine(environment.StateDirectory, "engine-evidence",
                        $"retired-operation-failures-{Guid.NewGuid():N}.json"),
                        new { failures = terminalFailures, publicationUnsafe = true });
                }
                catch (Exception failure)
                {
                    failures.Add(failure);
                }
            if (failures.Count == 0) shutdown.TrySetResult();
            else
            {
                // Shutdown failures are combined into one exception. The finally block faults the
                // shutdown task even if saving this evidence throws, so waiting callers still see
                // a failure.
                var aggregate = new AggregateException(
                    "Owned Engine work failed during retirement", failures);
                try
                {
                    Evidence.Save(Path.Combine(environment.StateDirectory, "engine-evidence",
                        $"shutdown-failure-{Guid.NewGuid():N}.json"),
                        new { failure = aggregate.ToString(), publicationUnsafe = true });
                }
                finally { _ = shutdown.TrySetException(aggregate); }
            }
        }
        // Rethrows a failure from the shutdown task, if any, to the first caller.
        shutdown.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Admits a sample across all published endpoints, with no endpoint scope.
    /// </summary>
    public EnginePlaybackAdmission AdmitTrySample(Guid playbackId,
        ImmutableArray<EnginePlaybackOperation> replacePredecessors, ReadOnlyMemory<float> mono48k,
        CancellationToken operationLifetime) =>
        AdmitTrySampleCore(null, playbackId, replacePredecessors, mono48k,
            operationLifetime);

    /// <summary>
    /// Same as AdmitTrySample, but only the listed presentation endpoints are considered.
    /// </summary>
    public EnginePlaybackAdmission AdmitTrySampleForEndpoints(
        ImmutableArray<string> presentationEndpoints, Guid playbackId,
        ImmutableArray<EnginePlaybackOperation> replacePredecessors, ReadOnlyMemory<float> mono48k,
        CancellationToken operationLifetime) =>
        AdmitTrySampleCore(presentationEndpoints, playbackId, replacePredecessors,
            mono48k, operationLifetime);

    /// <summary>
    /// Under `gate`, an endpoint is actionable only if it has an owner and its transport facts are
    /// PostOrderDispatchIsReady or OrdinaryDispatch. Those facts are judged against the first
    /// post-action whose contract matches the observation, or against none. A null scope includes
    /// every endpoint.
    /// </summary>
    EnginePlaybackAdmission AdmitTrySampleCore(ImmutableArray<string>? scope, Guid playbackId,
        ImmutableArray<EnginePlaybackOperation> replacePredecessors, ReadOnlyMemory<float> mono48k,
        CancellationToken operationLifetime)
    {
        lock (gate)
        {
            var actionable = ImmutableArray.ToImmutableArray(endpoints.Values
                .Where(e => scope is null || scope.Value.Contains(e.Published.Endpoint))
                .Where(e => e.Observation.State.Owner is not null &&
                    (PostOrderDispatch.TransportFacts(integrationPostActions.Values
                        .FirstOrDefault(wf => wf.ContractMatches(e.Observation, true)),
                        e.Observation, true) is TransportPreconditionFacts.PostOrderDispatchIsReady ||
                    PostOrderDispatch.TransportFacts(integrationPostActions.Values
                        .FirstOrDefault(wf => wf.ContractMatches(e.Observation, true)),
                        e.Observation, true) is TransportPreconditionFacts.OrdinaryDispatch))
                .Select(e => e.Published.Endpoint));
            return AdmitManaged(new EnginePlaybackRequest(playbackId, actionable,
                replacePredecessors), mono48k, operationLifetime, false, true);
        }
    }
    /// <summary>
    /// Runs entirely under `gate` and returns an already completed task. The clip must have between
    /// 1 and 480,000 finite samples, which is at most 10 s at 48 kHz mono. Endpoints are taken if
    /// integrated and in scope, and must also be in use unless this is a preview. Each taken
    /// endpoint starts as Unavailable (not Active) or NotReady and is changed to Sent only when its
    /// contribution was published. When nothing is admitted, the result is returned at once.
    /// </summary>
    Task<EngineSampleResult> DispatchManagedLegacy(float[] pcm, bool preview,
        CancellationToken cancellation, string[]? scope)
    {
        lock (gate)
        {
            cancellation.ThrowIfCancellationRequested();
            stop.Token.ThrowIfCancellationRequested();
            Evidence.Require(pcm.Length > 0 && pcm.Length <= 480_000 && pcm.All(float.IsFinite),
                "One bounded finite 48kHz mono clip required");
            var outcomes = new Dictionary<string, EngineSampleMember>(StringComparer.Ordinal);
            var operation = new EnginePreviewOperation(cancellation, stop.Token,
                () => playbackClock.EvidenceTick, playbackClock.EvidenceFrequency);
            EnginePlaybackOperation? managedPreview = null;
            try
            {
                operation.Mark("ApiInvocation");
                var captured = System.Linq.Enumerable.ToArray(GetEndpoints()
                    .Where(e => e.Integrated && (preview || e.Use) &&
                        (scope is null || scope.Contains(e.Endpoint, StringComparer.Ordinal))));
                var playback = AdmitManaged(new EnginePlaybackRequest(Guid.NewGuid(),
                    ImmutableArray.ToImmutableArray(captured.Select(m => m.Endpoint)),
                    ImmutableArray<EnginePlaybackOperation>.Empty), pcm, operation.Token, true, preview);
                operation.PlaybackAdmission = playback.Disposition;
                managedPreview = playback.Operation;
                foreach (var member in captured)
                    outcomes[member.Endpoint] = new(member.Endpoint,
                        member.Availability != "Active" ? "Unavailable" : "NotReady",
                        playback.Exclusions.FirstOrDefault(e => e.Endpoint == member.Endpoint)?.Reason ??
                            playback.Disposition.ToString());
                if (managedPreview is null)
                {
                    var refused = new EngineSampleResult(
                        ImmutableArray.ToImmutableArray(outcomes.Values),
                        "TRANSPORT_DISPATCH_NOT_ACOUSTIC_PROOF")
                    { Operation = operation };
                    operation.Mark("ApiReturn");
                    operation.Finish(refused);
                    return Task.FromResult(refused);
                }
                // The operation joins previews only once playback was admitted; Dispose waits on
                // its Completion.
                previews.Add(operation);
                operation.ManagedDiagnosticSource = managedPreview;
                operation.PlaybackAuthorization = managedPreview.AuthorizePublication(ImmutableArray<EnginePlaybackOperation>.Empty);
                PulsePlayback();
                foreach (var contribution in managedPreview.GetDiagnostic().Contributions)
                    if (contribution.Effect == PublicationEffect.Published)
                    {
                        outcomes[contribution.Endpoint] = new EngineSampleMember(
                            contribution.Endpoint, "Sent",
                            "Transport dispatch only; acoustic delivery unknown");
                        // Records the first publication's QPC timestamp for this endpoint and
                        // relies on a Published contribution having a first publication with a QPC
                        // value.
                        operation.MarkAt("FirstProducerPcm",
                            managedPreview.FirstPublication!.Result.Qpc!.Value,
                            contribution.Endpoint, contribution.Instance);
                    }
                var returned = new EngineSampleResult(
                    ImmutableArray.ToImmutableArray(outcomes.Values),
                    "TRANSPORT_DISPATCH_NOT_ACOUSTIC_PROOF") { Operation = operation };
                operation.Mark("ApiReturn");
                return Task.FromResult(returned);
            }
            catch { managedPreview?.Cancel(); throw; }
            finally
            {
                // With no admitted playback, only the operation's cancellation is disposed.
                // Otherwise the playback and the collected outcomes go to JoinLegacyPlayback,
                // including when an exception was rethrown after cancelling the preview.
                if (managedPreview is null) operation.DisposeCancellation();
                else JoinLegacyPlayback(managedPreview, operation, outcomes);
            }
        }
    }
}
