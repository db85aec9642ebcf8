/*
 * Runs the integration workflow for one endpoint and the checks, background qualification and
 * recovery views around it. RunIntegrationWorkflowCore registers the endpoint in
 * integrationWorkflows under gate, then loops: prepare the next candidate, hand it to the caller's
 * reviewedExecution, complete it, and either qualify it inline or, in structural mode, stop with a
 * post-action. Every progress report and the final outcome are saved as JSON under a fresh per-run
 * evidence directory before the caller's callback sees them. Background post-actions live in
 * integrationPostActions, one per endpoint, and a new workflow first retires any post-action
 * already held for its endpoint. The static package-transition members pin their input files and
 * pass the result to CandidatePackageOperations, and the recovery members read the reservation
 * files under the state directory's actions folder.
 */
namespace V40;

using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

public sealed partial class NorreVioEngine : IDisposable
{
    /// <summary>
    /// Accepts only a usable, direct-effect Replace or ReAdapt result that matches its plan, the
    /// on-disk reservation, the saved review and result, and the committed owner. It then registers
    /// a post-action for the endpoint and starts a background task that waits for publication,
    /// qualifies the endpoint against that owner and saves evidence. The post-action is returned at
    /// once; its Completion task carries the qualification result or the failure.
    /// </summary>
    internal EngineOperationalPostAction CreateStructuralPostAction(PreparedEngineAction action, EngineActionResult result, Action<EngineIntegrationProgress>? progress)
    {
        var review = action.Review;
        var plan = review.Plan;
        Planner.Verify(review, true);
        Evidence.Require(plan.Kind is OperationKind.Replace or OperationKind.ReAdapt
            && result.Endpoint == plan.Endpoint && result.Operation == plan.Id
            && result.DirectEffect && result.Usable, "Exact usable Re-adapt/Replace completion required");
        // The started reservation is read as raw JSON and compared field by field; the evidence
        // paths are compared as full paths, so a relative and an absolute spelling of the same
        // directory still match.
        var reservation = Evidence.Read<JsonObject>(ActionReservation.Started(environment.StateDirectory, plan.Endpoint, plan.Id));
        Evidence.Require(reservation["Endpoint"]?.GetValue<string>() == plan.Endpoint
            && reservation["Id"]?.GetValue<string>() == plan.Id
            && reservation["PlanHash"]?.GetValue<string>() == review.PlanHash
            && Path.GetFullPath(reservation["Evidence"]!.GetValue<string>()) == Path.GetFullPath(result.EvidenceDirectory), "Post-action reservation/evidence differs");
        var exact = Evidence.Read<ExecutionResult>(Path.Combine(result.EvidenceDirectory, "result.json"));
        // The saved review is compared by its serialized content rather than by reference, so a
        // review read back from disk can match the one held in memory.
        Evidence.Require(Evidence.Serialize(Evidence.Read<Review>(Path.Combine(result.EvidenceDirectory, "review.json")))
            == Evidence.Serialize(review) && exact.Activation.Operation == plan.Id && exact.Activation.Endpoint == plan.Endpoint
            && exact.Activation.Status == result.Status && exact.Effect?.Operation == plan.Id && exact.Effect.PlanHash == review.PlanHash,
            "Post-action result is not maintained exact execution evidence");
        var store = new OwnerStore(Path.Combine(environment.StateDirectory, "owners"));
        var owner = store.RequireCommitted(environment.StateDirectory, plan.Endpoint);
        // The successor must be the latest record for the endpoint, and its effect hash must equal
        // the digest of the saved effect. Its run and generation must match the plan, and its
        // contract must be equivalent to the plan's.
        Evidence.Require(store.Latest(plan.Endpoint)?.Operation == plan.Id && owner.EffectHash == Evidence.Digest(exact.Effect)
            && owner.Run == plan.Run && owner.Generation == plan.Generation
            && RecipeKnowledge.Equivalent(owner.Contract.Contract, plan.Contract),
            "Post-action must bind the exact committed successor");
        // The evidence folder is named by operation id, so a second post-action for the same
        // operation writes over the same files.
        var evidence = Path.Combine(environment.StateDirectory, "engine-evidence", "structural-post-action", plan.Id);
        var tail = new EngineOperationalPostAction(plan.Endpoint, plan.Id, stop.Token);
        // The disposed check, the uniqueness check and the registration all happen under one lock,
        // so no disposal or second registration can slip in between them; only the task body runs
        // outside the lock.
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            Evidence.Require(!integrationPostActions.ContainsKey(plan.Endpoint),
                "Exact endpoint post-action phase already owned");
            integrationPostActions.Add(plan.Endpoint, tail);
            tail.Completion = Task.Run(async () =>
            {
                try
                {
                    // Qualification waits until the post-action is told it may start, and only
                    // then is the start time marked.
                    await tail.WaitForPublication().ConfigureAwait(false);
                    tail.Mark("OperationalActuallyStarted");
                    var operational = await QualifyIntegration(plan.Endpoint, owner, tail.Token)
                        .ConfigureAwait(false);
                    tail.Mark("OperationalEvidenceAndLearningReturned");
                    // A callback that throws is recorded and does not stop the run, so the
                    // qualification result is still saved and returned.
                    try
                    {
                        progress?.Invoke(new EngineIntegrationProgress(plan.Endpoint,
                            "PostActionQualification", operational.Outcome
                                + "; independent structural successor retained", null, null, null,
                            operational));
                    }
                    catch (Exception notificationFailure)
                    {
                        Evidence.Save(Path.Combine(evidence, "post-action-presentation-failure.json"),
                            new { Failure = notificationFailure.ToString(), Preserved = true });
                    }
                    Evidence.Save(Path.Combine(evidence, "post-action-result.json"), new
                    {
                        Endpoint = tail.Endpoint,
                        Operation = tail.Operation,
                        Run = owner.Run,
                        Generation = owner.Generation,
                        Result = operational,
                        Timing = tail.Timing,
                        DependentActionStarted = false
                    });
                    return operational;
                }
                catch (Exception post)
                {
                    // Cancellation and other failures go to differently named files; the exception
                    // is rethrown so Completion ends cancelled or faulted instead of seeming to
                    // succeed.
                    Evidence.Save(Path.Combine(evidence, post is OperationCanceledException
                        ? "post-action-cancelled.json" : "post-action-first-failure.json"), new
                        {
                            Endpoint = tail.Endpoint,
                            Operation = tail.Operation,
                            Failure = post.ToString(),
                            Preserved = true,
                            DependentActionStarted = false,
                            Retried = false
                        });
                    throw;
                }
                finally
                {
                    // Runs on success, failure and cancellation alike: the retirement mark, the
                    // timing file and the release of the token source always happen once the task
                    // ends.
                    tail.Mark("EnginePostActionRetired");
                    Evidence.Save(Path.Combine(evidence, "post-action-timing.json"), new
                    {
                        Endpoint = tail.Endpoint,
                        Operation = tail.Operation,
                        QpcFrequency = tail.QpcFrequency,
                        Timing = tail.Timing
                    });
                    tail.DisposeCancellation();
                }
            });
        }
        return tail;
    }
    /// <summary>
    /// Cancels the endpoint's current post-action, waits for it to retire, then drops it from the
    /// table. The entry is removed only if it is still the same object, so a post-action registered
    /// meanwhile is kept.
    /// </summary>
    public async Task RetireIntegrationPostAction(string endpoint)
    {
        EnginePostAction? previous;
        lock (gate)
        {
            integrationPostActions.TryGetValue(endpoint, out previous);
        }
        if (previous is null) return;
        previous.Cancel();
        // Only the end of retirement matters here; whatever the retired post-action returned or
        // threw is not reported to this caller.
        try { await previous.Retirement.ConfigureAwait(false); }
        catch (Exception) { }
        lock (gate)
        {
            if (integrationPostActions.GetValueOrDefault(endpoint) == previous)
            {
                integrationPostActions.Remove(endpoint);
            }
        }
    }
    // Run one unambiguous candidate integration workflow until the Engine
    // publishes a terminal outcome, consent is required, or failure stops it.
    // The explicit caller progress callback and returned outcome are the
    // partial-result surface; callers do not poll or subscribe implicitly.
    public async Task<EngineIntegrationOutcome> RunIntegrationWorkflow(string endpoint,
        Func<PreparedEngineAction, CancellationToken, Task<EngineActionResult?>> reviewedExecution,
        Action<EngineIntegrationProgress>? progress = null,
        CancellationToken cancellation = default)
    {
        // Non-structural mode qualifies each usable candidate inline within this same call.
        return await RunIntegrationWorkflowCore(endpoint, reviewedExecution, progress,
            cancellation, false).ConfigureAwait(false);
    }
    public Task<EngineIntegrationOutcome> RunIntegrationAction(string endpoint,
        Func<PreparedEngineAction, CancellationToken, Task<EngineActionResult?>> reviewedExecution,
        Action<EngineIntegrationProgress>? progress = null,
        CancellationToken cancellation = default)
    {
        // Structural mode stops once a candidate is structurally usable and returns a post-action
        // to finish qualification later.
        return RunIntegrationWorkflowCore(endpoint, reviewedExecution, progress,
            cancellation, true);
    }
    private async Task<EngineIntegrationOutcome> RunIntegrationWorkflowCore(string endpoint,
        Func<PreparedEngineAction, CancellationToken, Task<EngineActionResult?>> reviewedExecution,
        Action<EngineIntegrationProgress>? progress, CancellationToken cancellation,
        bool structuralAction)
    {
        // This runs before the arguments are checked and before registration, so even a call that
        // fails its checks cancels the endpoint's post-action.
        await RetireIntegrationPostAction(endpoint).ConfigureAwait(false);
        // The return value is discarded; the call is made only for its checks on the endpoint
        // text.
        Core.GuidOf(endpoint);
        ArgumentNullException.ThrowIfNull(reviewedExecution);
        // Completed in the finally block below. Asynchronous continuations keep anyone awaiting it
        // from running inside that block while the workflow is still unwinding.
        var retired = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // TryAdd fails when the endpoint already has a workflow, so at most one workflow runs
            // per endpoint at a time.
            Evidence.Require(integrationWorkflows.TryAdd(endpoint, retired),
                "This exact endpoint already has an integration workflow");
        }
        // Either the engine's stop token or the caller's token cancels every step from here on,
        // including the caller's execution delegate.
        using (var linked = CancellationTokenSource.CreateLinkedTokenSource(stop.Token, cancellation))
        {
            cancellation = linked.Token;
            // Each run gets its own evidence directory, so reports from separate runs for the same
            // endpoint never mix.
            var path = Path.Combine(environment.StateDirectory, "engine-evidence", "integration-workflow", Guid.NewGuid().ToString("N"));
            EngineActionResult? last = null;
            EngineOperationalResult? operational = null;
            var reports = new List<EngineIntegrationProgress>();
            // Each report is saved before the callback runs. A callback that throws therefore
            // leaves its report on disk, and its exception falls into the general failure handler
            // below.
            void Emit(EngineIntegrationProgress report)
            {
                reports.Add(report);
                // The count is taken after the add and padded to four digits, so the first report
                // is progress-0001.json and the third is progress-0003.json.
                Evidence.Save(Path.Combine(path, $"progress-{reports.Count:D4}.json"), report);
                progress?.Invoke(report);
            }
            // Writes outcome.json, then emits a final Stopped report, so the last numbered
            // progress file always mirrors the returned outcome.
            EngineIntegrationOutcome Stop(string outcome, string reason)
            {
                var final = new EngineIntegrationOutcome(endpoint, outcome, reason, path, last, operational);
                Evidence.Save(Path.Combine(path, "outcome.json"), final);
                Emit(new(endpoint, "Stopped", outcome + ": " + reason, null, null, last, operational));
                return final;
            }
            // A null result means the caller chose not to execute. last keeps the most recent
            // non-null result, so a later decline does not erase what was executed before.
            async Task<EngineActionResult?> ExecuteReviewedAction(PreparedEngineAction action)
            {
                var result = await reviewedExecution(action, cancellation).ConfigureAwait(false);
                last = result ?? last;
                Emit(new(endpoint, "ActionExecuted", result?.Status ?? "NotExecuted", null, null, result, null));
                return result;
            }

            // This loop deliberately consumes the Engine's newly computed
            // outcome after every step.
            try
            {
                cancellation.ThrowIfCancellationRequested();
                var search = BeginIntegrationResolution(endpoint);
                Emit(new(endpoint, "Resolution", search.Outcome, search.Source, search.Candidates, null, null));
                // Ready and Continue are the only states in which another candidate may be
                // prepared; any other outcome leaves the loop.
                while (search.Outcome is "Ready" or "Continue")
                {
                    cancellation.ThrowIfCancellationRequested();
                    var prepared = PrepareNextIntegrationCandidate(search);
                    search = prepared.Search;
                    Emit(new(endpoint, "CandidatePrepared", prepared.Outcome,
                        search.Source, search.Candidates, null, null));
                    // A null action means PrepareNextIntegrationCandidate found no candidate left;
                    // its outcome, such as CANDIDATES_EXHAUSTED, becomes the stop outcome.
                    if (prepared.Action is null)
                    {
                        return Stop(prepared.Outcome, "Engine exhausted evidence-justified candidates without protected execution");
                    }
                    var result = await ExecuteReviewedAction(prepared.Action).ConfigureAwait(false);
                    if (result is null)
                    {
                        return Stop("AwaitingOperator", "Not executed; future intent must begin with entirely fresh authority and preparation");
                    }
                    // The engine works out the next search state from the executed result; the
                    // workflow does not decide it.
                    search = CompleteIntegrationCandidate(search, result);
                    if (search.Outcome == "AwaitingOperationalEvidence")
                    {
                        if (structuralAction)
                        {
                            // The post-action becomes the background owner of qualification for
                            // this endpoint. The returned outcome says qualification is pending,
                            // not that it passed.
                            var postAction = CreateIntegrationPostAction(search, path, progress);
                            return Stop("StructurallyUsableQualificationPending",
                                "DirectEffect and usable A7 verified; independent Operational evidence/learning is pending, not PASS") with
                            { PostAction = postAction };
                        }
                        // Inline qualification replaces the search with the state that follows
                        // qualification and keeps the result for the outcome.
                        var qualification = await QualifyCandidateAsync(search, cancellation).ConfigureAwait(false);
                        search = qualification.Search;
                        operational = qualification.Result;
                        Emit(new(endpoint, "OperationalQualification", operational.Outcome, search.Source, search.Candidates, null, operational));
                        // A candidate that failed qualification stays integrated until a freshly
                        // prepared, reviewed Remove is executed; the search cannot move on before
                        // that.
                        if (search.Outcome == "OPERATIONAL_EVIDENCE_FAILED")
                        {
                            Emit(new(endpoint, "AttributableRemovalRequired",
                                "Failed committed candidate requires a new reviewed Remove before continuation", search.Source, null, null, null));
                            var removal = await ExecuteReviewedAction(PrepareRemove(endpoint)).ConfigureAwait(false);
                            if (removal is null)
                            {
                                return Stop("AwaitingAttributableRemoval",
                                    "Failed candidate remains integrated; fresh reviewed removal/authority is required, never blind replay");
                            }
                            // A removal that ran but has no direct effect or is not usable stops
                            // the endpoint instead of trying further candidates.
                            if (!removal.DirectEffect || !removal.Usable)
                            {
                                return Stop("RemovalNotUsable", "Stop this endpoint; inspect its Engine action/Recovery result before any continuation");
                            }
                            search = ContinueAfterCandidateRemoval(search, removal);
                        }
                    }
                    Emit(new(endpoint, "CandidateOutcome", search.Outcome, search.Source,
                        search.Candidates, null, null));
                }
                // Reached when the search leaves Ready and Continue with an outcome the engine
                // publishes as terminal.
                return Stop(search.Outcome, "Engine-owned candidate workflow reached its published terminal outcome");
            }
            catch (OperationCanceledException)
            {
                // Cancellation is saved as an outcome but rethrown, so the caller sees a cancelled
                // task rather than a normal result.
                Stop("Cancelled", "No automatic retry or token replay; any committed effect retains its Engine obligations");
                throw;
            }
            catch (Exception first)
            {
                // The first failure and the last known action and qualification results are saved
                // before the outcome, and the workflow returns instead of throwing.
                Evidence.Save(Path.Combine(path, "first-failure.json"), new
                {
                    Endpoint = endpoint,
                    Failure = first.ToString(),
                    Operation = last,
                    Operational = operational
                });
                return Stop("StoppedAfterFailure", "Inspect preserved first failure and current Engine Recovery; no dependent action was retried");
            }
            finally
            {
                // Unregisters the endpoint and then completes retired, so a waiter on that signal
                // finds the slot already free.
                lock (gate)
                {
                    integrationWorkflows.Remove(endpoint);
                }
                retired.TrySetResult();
            }
        }
    }
    private void TraceLatency(string phase, string? endpoint = null, long? sourceQpc = null)
    {
        TraceLatency(phase, endpoint, environment.StateDirectory, sourceQpc);
    }
    /// <summary>
    /// Does nothing unless a trace listener is enabled. Each event carries a Stopwatch timestamp,
    /// an optional source timestamp and the Stopwatch frequency, so a reader can turn the
    /// difference into time; any failure while writing is swallowed.
    /// </summary>
    internal static void TraceLatency(string phase, string? endpoint, string scope,
        long? sourceQpc = null)
    {
        if (!latencyTrace.IsEnabled()) return;
        try
        {
            latencyTrace.Write(phase, new
            {
                Phase = phase,
                Endpoint = endpoint,
                Scope = scope,
                TimestampQpc = Stopwatch.GetTimestamp(),
                SourceQpc = sourceQpc,
                QpcFrequency = Stopwatch.Frequency,
                ThreadId = Environment.CurrentManagedThreadId
            });
        }
        catch { }
    }
    /// <summary>
    /// The public form qualifies against the owner now committed in the owner store.
    /// </summary>
    public Task<EngineOperationalResult> QualifyIntegration(string endpoint,
        CancellationToken cancellation = default) =>
        QualifyIntegration(endpoint, null, cancellation);
    private async Task<EngineOperationalResult> QualifyIntegration(string endpoint,
        EndpointOwner? committedSuccessor, CancellationToken cancellation)
    {
        Core.GuidOf(endpoint);
        // A null job is reported as a deferral IOException, so qualification never overlaps an
        // active audio job on the same endpoint.
        using var job = AudioJob(endpoint)
            ?? throw new IOException("Operational qualification deferred: exact endpoint audio job active");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stop.Token, cancellation);
        var owner = committedSuccessor ?? new OwnerStore(Path.Combine(environment.StateDirectory, "owners"))
            .RequireCommitted(environment.StateDirectory, endpoint);
        var current = await OperationalCurrent(endpoint, owner, linked.Token).ConfigureAwait(false);
        // Compares the owner seen now with the captured owner, ignoring only its Use field.
        var ownerStale = !OperationalOwnerCurrent(owner, current.Current.Owner);
        // The first matching reason wins. A stale owner gives Rejected even when recovery is
        // pending; with a current owner, recovery other than None gives RecoveryRequired;
        // otherwise a device state other than 1, or a missing one, gives Unavailable.
        var blocked = ownerStale ? "Rejected" : current.Recovery != "None" ? "RecoveryRequired"
            : current.Current.Contract.Device["state"]?.GetValue<int>() != 1 ? "Unavailable" : null;
        // The admission check runs even when already blocked. If it alone refuses, the outcome is
        // NotReady and its reason is recorded.
        var admission = Participation.Structural(current, true);
        if (blocked is not null || !admission.Allowed)
        {
            var outcome = blocked ?? "NotReady";
            var scopeReason = ownerStale ? "The exact committed qualification generation or consumed ownership changed"
                : admission.Reason;
            // Every refusal gets its own uniquely named evidence file, recording that nothing was
            // authorized or learned.
            var scope = Path.Combine(environment.StateDirectory, "engine-evidence", "operational-admission-" + Guid.NewGuid().ToString("N") + ".json");
            Evidence.Save(scope, new
            {
                Endpoint = endpoint,
                Owner = owner.Run,
                Generation = owner.Generation,
                Outcome = outcome,
                Reason = scopeReason,
                current.SourceCurrent,
                current.SharedCurrent,
                current.Applicability,
                current.Continuity,
                Authorized = false,
                ProtectedStreamBegun = 0,
                Learned = false
            });
            return new(endpoint, outcome, scope, "NotLearned", null, null, null) { Reason = scopeReason };
        }
        // Single() throws unless the owner has exactly one resource, so qualification needs one
        // unambiguous resource hash.
        var request = FunctionalDiagnostics.Prepare(FunctionalPurpose.OperationalQualification, current,
            owner.Resources.Single().StableHash);
        // The diagnostic lease stays held until qualification and the following publish have both
        // finished.
        using var diagnosticLease = HoldDiagnosticRequest(request);
        var result = await environment.Qualify(request, linked.Token).ConfigureAwait(false);
        // After qualification a fresh observation is published, so state readers see the endpoint
        // as it is now.
        Publish(environment.Observe(endpoint));
        return result;
    }
    /// <summary>
    /// Gives the endpoint up to three seconds to settle before qualification. While the owner is
    /// current, recovery is None and device state is 1 but the source is not current or continuity
    /// is empty, it waits for a relevant change and then reconciles again. Any other state is
    /// returned at once. When the three seconds run out, the latest state is returned instead of an
    /// exception; cancellation by the caller still propagates.
    /// </summary>
    private async Task<ParticipationFacts> OperationalCurrent(string endpoint,
        EndpointOwner owner, CancellationToken cancellation)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(3));
        try
        {
            while (true)
            {
                // A new signal and subscription are made on each pass, and the subscription ends
                // with the pass. Subscribing before reconciling means a change that lands during
                // reconciliation still wakes the wait.
                var changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                using var subscription = SubscribeStateChanges(row =>
                {
                    if (row.Endpoint == endpoint && (row.Current || row.Availability != "Active"
                        || row.Recovery != "None")) changed.TrySetResult();
                });
                await ReconcileAsync(endpoint, deadline.Token).ConfigureAwait(false);
                var current = environment.Current(endpoint);
                if (OperationalOwnerCurrent(owner, current.Current.Owner) && current.Recovery is "None"
                    && current.Current.Contract.Device["state"]?.GetValue<int>() == 1
                    && (!current.SourceCurrent || string.IsNullOrEmpty(current.Continuity)))
                {
                    try { await changed.Task.WaitAsync(deadline.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { break; }
                    continue;
                }
                return current;
            }
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
        }
        return environment.Current(endpoint);
    }
    /// <summary>
    /// Copies the current owner's Use into the captured owner and compares serialized forms, so two
    /// owners differing only in Use count as the same.
    /// </summary>
    private static bool OperationalOwnerCurrent(
        EndpointOwner captured, EndpointOwner? current) => current is not null
            && Evidence.Serialize(captured with { Use = current.Use })
                == Evidence.Serialize(current);
    // Prepare a candidate package transition from the exact previous
    // installation witness, the pinned Windows inputs and the corrected
    // reviewed source and destination.
    public static PreparedEnginePackageTransition PrepareCandidatePackageTransition(
        EnginePackageTransitionRequest request)
    {
        // One exact hashed installation receipt is the old-witness authority.
        var previous = CandidatePackageOperations.Pin(request.PreviousWitnessPath);
        var receipt = Evidence.Read<CandidateInstallation>(previous.Path);
        // Verify the receipt record first, then derive the previous package
        // from fresh file bytes.
        CandidateConstruction.VerifyReceipt(receipt);
        var oldPackage = CandidatePackageOperations.ReadInstallation(
            receipt.PackageReceipt ?? throw new IOException("Genuine previous installation required")).Package;
        // The inputs must name the old package's destination and source hash, must point at the
        // same pinned installation receipt, and must use a state directory the request allows.
        var inputsPin = CandidatePackageOperations.Pin(request.InputsPath);
        var inputs = Evidence.Read<WindowsInputs>(inputsPin.Path);
        Evidence.Require(inputs.NativeDll.Path == oldPackage.Destination
            && inputs.NativeDll.Sha256 == oldPackage.Source.Sha256
            && inputs.CandidateInstallation == previous
            && request.StateDirectories.Contains(inputs.StateDirectory),
            "Exact old Windows composition/store scope differs");
        var scope = new CandidatePackageScope(request.StateDirectories,
            Array.Empty<string>());
        var platform = new CandidatePackageWindows(scope, inputs);
        // Pin the corrected reviewed source and reviewed native package
        // destination. Their exact bytes may differ; the destination is
        // never supplied or inferred by the state/store scope.
        var newPackage = new PackageSpec(CandidatePackageOperations.Pin(request.CorrectedSourcePath),
            Path.GetFullPath(request.Destination));
        var executionDirectory = request.ExecutionDirectory;
        // The retained-file receipt is optional; without it, no pin is passed for it.
        var janitorPin = request.RetainedFileReceipt is null ? null : CandidatePackageOperations.Pin(request.RetainedFileReceipt);
        return new(CandidatePackageOperations.PrepareTransition(oldPackage, newPackage, previous,
            platform, inputs.StateDirectory, executionDirectory, janitorPin, inputsPin, scope));
    }
    /// <summary>
    /// Rebuilds the Windows platform from a verified review alone. Only a read-only live
    /// preparation with both inputs and scope recorded is accepted, and the inputs must match the
    /// review's state directory and endpoint.
    /// </summary>
    private static CandidatePackageWindows PackagePlatform(PackageTransitionReview review)
    {
        CandidatePackageOperations.VerifyTransitionReview(review);
        Evidence.Require(review.EvidenceClass == "READ_ONLY_LIVE_PREPARATION"
            && review.WindowsInputs is not null && review.WindowsScope is not null,
            "Only exact reviewed Windows package composition may enter the protected worker");
        var inputs = Evidence.Read<WindowsInputs>(review.WindowsInputs.Path);
        Evidence.Require(inputs.StateDirectory == review.StateDirectory
            && inputs.QualifiedEndpoint == review.Before.Owner.Endpoint
            && review.WindowsScope.StateDirectories.Contains(inputs.StateDirectory),
            "Windows package scope/endpoint differs");
        return new CandidatePackageWindows(review.WindowsScope, inputs);
    }
    private static EnginePackageTransitionResult PackageResultView(PackageResult r) =>
        new(r.Status, r.Operation, r.Committed, r.Witness, r.Retained, r.Failure);
    // Execute the prepared package transition under its own immutable review.
    public static EnginePackageTransitionResult ExecuteCandidatePackageTransition(
        PreparedEnginePackageTransition reviewed)
    {
        // The platform is rebuilt from the review being executed, not carried over from
        // preparation, so it matches that review's recorded inputs.
        return PackageResultView(CandidatePackageOperations.ExecuteTransition(reviewed.Review,
            PackagePlatform(reviewed.Review)));
    }
    public static PreparedEnginePackageRecovery PrepareCandidatePackageRecovery(
        PreparedEnginePackageTransition reviewed)
    {
        var review = reviewed.Review;
        // Recovery pins the review saved in the execution directory and takes a new random token
        // on each call.
        var file = CandidatePackageOperations.Pin(Path.Combine(review.ExecutionDirectory, "review.json"));
        var token = Guid.NewGuid().ToString("N");
        return new(CandidatePackageOperations.PrepareTransitionRecovery(file,
            PackagePlatform(review), token));
    }
    public static EnginePackageTransitionResult RecoverCandidatePackageTransition(
        PreparedEnginePackageRecovery reviewed)
    {
        // The recovery review refers to the original transition review, and that review rebuilds
        // the platform so recovery runs in the original Windows scope.
        var original = Evidence.Read<PackageTransitionReview>(reviewed.Review.Original.Path);
        return PackageResultView(CandidatePackageOperations.RecoverTransition(reviewed.Review,
            PackagePlatform(original)));
    }
    /// <summary>
    /// Returns null when the directory has no review.json or the review lacks a PreviousWitness
    /// field, so non-package actions fall through to the generic recovery path.
    /// </summary>
    internal static EngineRecoveryState? PackageRecoveryDetails(string endpoint,
        string directory)
    {
        var original = Path.Combine(directory, "review.json");
        if (!File.Exists(original)) return null;
        var header = Evidence.Read<JsonObject>(original);
        if (!header.ContainsKey("PreviousWitness")) return null;
        var review = Evidence.Read<PackageTransitionReview>(original);
        CandidatePackageOperations.VerifyTransitionReview(review);
        Evidence.Require(review.Before.Owner.Endpoint == endpoint,
            "Package Recovery endpoint differs");
        // Whether installation.json exists decides the phase: with it, publication is still owed;
        // without it, the package mutation has no recorded installation.
        var committed = File.Exists(Path.Combine(directory, "installation.json"));
        if (committed)
        {
            // The installation record is read only for its checks; the value is discarded.
            CandidatePackageOperations.ReadInstallation(CandidatePackageOperations.Pin(
                Path.Combine(directory, "installation.json")));
        }
        return EngineReviewText.RecoveryState(new(endpoint, "Required", review.Operation,
            committed ? "PackagePublication" : "PackageMutation",
            committed ? "Use reviewed RecoverCandidatePackageTransition to finish package witness/effect/owner/A7 closure without mutation replay; activation UNQUALIFIED"
                : "Package mutation lacks durable installation authority; retain exact intent/receipts for package-specific Recovery; never replay or infer attribution from matching bytes"),
            committed ? "Engine.Recovery.Reason.PackagePublication" : "Engine.Recovery.Reason.PackageMutation");
    }
    private static FilePin PinRecovery(string path)
        => new(Path.GetFullPath(path), Evidence.FileHash(path));
    /// <summary>
    /// An action is open when its .started.json file has no matching .closed.json. For example,
    /// op.started.json next to op.closed.json counts as closed. No directory or no open file gives
    /// null; more than one open file is refused.
    /// </summary>
    private (string Operation, string Evidence, FilePin Pin)? PendingRecovery(string id)
    {
        Core.GuidOf(id);
        var directory = Path.Combine(environment.StateDirectory, "actions", Core.GuidOf(id));
        if (!Directory.Exists(directory)) return null;
        var open = Directory.EnumerateFiles(directory, "*.started.json")
            .Where(p => !File.Exists(p.Replace(".started.json", ".closed.json"))).ToArray();
        if (open.Length == 0) return null;
        Evidence.Require(open.Length == 1, "More than one unresolved action requires explicit evidence reconciliation");
        // The open reservation must name this endpoint, and its operation id and evidence path
        // become the recovery target.
        var record = JsonNode.Parse(File.ReadAllText(open[0]))!;
        var operation = record["Id"]!.GetValue<string>();
        var evidence = record["Evidence"]!.GetValue<string>();
        Evidence.Require(record["Endpoint"]!.GetValue<string>() == id,
            "Recovery reservation target differs");
        return (operation, evidence, PinRecovery(open[0]));
    }
    /// <summary>
    /// Checks run in order: no open reservation, then package recovery, then a direct-effect
    /// continuation, then the interrupted-journal inspection. A failure while reading or parsing
    /// gives an Unresolved state rather than an exception.
    /// </summary>
    public EngineRecoveryState GetRecoveryDetails(string id)
    {
        try
        {
            var pending = PendingRecovery(id);
            if (pending is null) return EngineReviewText.RecoveryState(new(id, "None", null, "None", "No unresolved operation"), "Engine.Recovery.Reason.None");
            // A package transition always uses its exact Package Recovery
            // rather than the generic activation probe.
            var packageState = PackageRecoveryDetails(id, pending.Value.Evidence);
            if (packageState is not null) return packageState;
            var activated = RecoveryContinuation.Direct(environment.StateDirectory, id, pending.Value.Operation, pending.Value.Evidence);
            // When a continuation after the direct effect is found, the journal is not inspected
            // and only publication remains.
            var after = activated is not null;
            var obligation = after ? null : OperationJournal.InspectInterrupted(pending.Value.Evidence);
            var required = after ? "Complete publication/A7 without mutation replay"
                : obligation?.RequiredAction ?? "Reservation or phase evidence needs exact reconstruction; no replay";
            var state = new EngineRecoveryState(id, "Required", pending.Value.Operation, after ? "AfterDirectEffect" : "BeforeDirectEffect", required);
            return after ? EngineReviewText.RecoveryState(state, "Engine.Recovery.Reason.Publication")
                : EngineReviewText.RecoveryState(state, EngineReviewText.RequiredActionText(obligation,
                    "Engine.Recovery.Reason.ReservationReconstruction",
                    "Reservation or phase evidence needs exact reconstruction; no replay"));
        }
        catch (Exception failure) when (failure is IOException or InvalidOperationException or JsonException)
        {
            return new(id, "Unresolved", null, "Unknown", failure.Message);
        }
    }
}
