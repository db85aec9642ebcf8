/*
 * Forget for a recording endpoint proven absent: Availability decides whether the operation may be
 * offered, and Prepare builds a plan with three parts. The plan has value edits back to the
 * external baseline, one configuration tree edit back to the owner's external baseline, and Retire
 * edits for the owner's Created resources. VerifyGrammar re-checks that plan shape. Execute
 * re-reads the absent endpoint, compares the consumed-scope hash, retires applicability, applies,
 * retires resources, verifies and publishes the owner's removal. A failure before mutation closes
 * the action unmutated; a failure after mutation records a recovery obligation. AssessCompletion
 * and Complete resume an interrupted Forget by classifying each reviewed edit as still before or
 * already after, then applying only the unfinished ones.
 */
using System.Text.Json.Nodes;
namespace V40;
/// <summary>
/// Forgets an absent recording endpoint. Absence is accepted only through an immediate CAS, exact
/// ownership and all before comparisons; then only owner-current Created resources retire and the
/// owned configuration returns to its external baseline.
/// </summary>
internal static class ForgetAbsentEndpoint
{
    /// <summary>
    /// Status reported in both the local receipt and the result of a successful Execute.
    /// </summary>
    internal const string Status = "FORGOTTEN_ABSENT_ENDPOINT";
    /// <summary>
    /// An endpoint counts as absent when the device's mmDeviceAbsent flag is true or its state
    /// field equals 4; a missing flag reads as false.
    /// </summary>
    internal static bool Absent(JsonObject device) => (device["mmDeviceAbsent"]?.GetValue<bool>() ?? false)
        || device["state"]?.GetValue<int>() == 4;
    /// <summary>
    /// KeyGone looks only at the flag, so a device absent through state 4 alone is not KeyGone and
    /// keeps its contract declarations in Prepare and External.
    /// </summary>
    private static bool KeyGone(ContractState contract) => contract.Device["mmDeviceAbsent"]?.GetValue<bool>() ?? false;
    /// <summary>
    /// Gates run in order and the first failing reason is returned; a null operations array means
    /// no activation-scope restriction. Restoration is probed only after every cheaper gate has
    /// passed.
    /// </summary>
    internal static EnginePermission Availability(EngineObservation o, string[] operations)
    {
        var now = o.State;
        var reason = now.Owner is null ? "Endpoint is not integrated"
            : !o.SourceCurrent ? "Current endpoint facts are awaiting reconciliation"
            : o.Recovery != "None" ? "Recovery requires its separate reviewed continuation"
            : !Absent(now.Contract.Device) ? "Recording endpoint is present; use Remove"
            : operations is not null && !operations.Contains(OperationKind.Forget.ToString(), StringComparer.Ordinal)
                ? "Operation is outside this provisioned activation scope"
            : RestorationReason(now);
        return reason is null
            ? new EnginePermission(true, "Absent endpoint; fresh review and immediate CAS still required")
            : new EnginePermission(false, reason);
    }
    /// <summary>
    /// Dry-runs the same baseline computation and receipt check that Prepare uses. An IOException
    /// or InvalidOperationException becomes a refusal reason; any other exception propagates to the
    /// caller.
    /// </summary>
    private static string? RestorationReason(CurrentState now)
    {
        try { External(now); ResourceJournal.RequireReceipts(now.Resources, now.Contract.Snapshot.Endpoint); return null; }
        catch (Exception e) when (e is IOException or InvalidOperationException)
        { return "Exact restoration of the absent endpoint is unavailable: " + e.Message; }
    }
    /// <summary>
    /// Computes the contract state that Forget restores to. It either validates a vanished key and
    /// swaps in the owner's external config baseline, or delegates to ContractResolver after the
    /// foreign-processing check.
    /// </summary>
    private static ContractState External(CurrentState now)
    {
        // Thrown as IOException so that RestorationReason reports a missing owner as a reason
        // instead of failing.
        var owner = now.Owner ?? throw new IOException("Current exact ownership required");
        if (KeyGone(now.Contract))
        {
            Evidence.Require(!now.Contract.Snapshot.Fx.Exists && !now.Contract.Properties.Exists,
                "Absent endpoint still has MMDevice registry state");
            // The current config must still equal what the owner applied; if it was changed
            // externally, sweeping it back would discard someone else's edit.
            Evidence.Require(RegistryState.Equal(owner.Contract.Applied.Snapshot.Config, now.Contract.Snapshot.Config),
                "Owned configuration changed externally; destructive retirement requires review");
            // Only the Config part is replaced, so Fx and Properties stay as observed; both were
            // just proven not to exist.
            return now.Contract with { Snapshot = now.Contract.Snapshot with { Config = owner.Contract.External.Snapshot.Config } };
        }
        // Without an owned attachment, any foreign processing declaration blocks destructive retirement.
        if (!CandidateProfile.OwnedAttachment(owner, now.Contract))
        {
            // No owned attachment is passed (null), so any foreign declaration found counts
            // against retirement.
            var foreign = ForeignProcessing.Observe(now.Contract, null);
            Evidence.Require(!foreign.Present && !foreign.Unresolved,
                "Foreign relinquishment is read-only; no destructive Forget");
        }
        return ContractResolver.ExternalNow(owner.Contract, now.Contract);
    }
    internal static Plan Prepare(CurrentState now, string build, FilePin[] pins)
    {
        var id = now.Contract.Snapshot.Endpoint; Core.GuidOf(id); // canonical path segment, even pre-create
        // Absence is checked again here because Availability's result may be stale by the time a
        // plan is prepared.
        Evidence.Require(Absent(now.Contract.Device), "Forget requires a proven absent endpoint; a present endpoint uses Remove");
        var owner = now.Owner;
        // The owner must exist and be recorded for this very endpoint id; a missing owner or a
        // different endpoint stops planning.
        Evidence.Require(owner != null && owner.Endpoint == id, "Current exact ownership required");
        SharedAuthority.Validate(now.Shared); // re-validated before every mutation regardless of consumers
        var external = External(now);
        var values = new List<ValueEdit>();
        // When the endpoint key is gone no contract declarations survive; otherwise the touched values
        // return to their external baseline, and the owned configuration is swept back to its baseline.
        void Add(string path, string n, Tree before, Value after)
        {
            // An edit is recorded only when the current value differs from the target, so values
            // already at baseline produce no edit. A name missing from the baseline yields the
            // default as its after value.
            var old = Evidence.RegistryValue(before, n); if (old != after) values.Add(new ValueEdit(path, n, old, after));
        }
        if (!KeyGone(now.Contract))
        {
            // Only the value names touched for the owner's placement are restored; other Fx values
            // are left alone.
            foreach (var n in Structural.TouchedFor(owner!.Contract.Contract.Placement))
                Add(Structural.Fx(id), n, now.Contract.Snapshot.Fx, external.Snapshot.Fx.Values.GetValueOrDefault(n));
            // Property edits exist only with a policy variant, and only for intent dependencies on
            // this endpoint's properties path that name a value.
            if (owner.Contract.Contract.PolicyVariant is not null)
                foreach (var dependency in ContractRoles.Dependencies(owner.Contract.External, owner.Contract.Contract)
                    .Where(d => d.Path == EffectPolicyIntent.PropertiesPath(id) && d.Use == DependencyUse.Intent && d.ValueName is not null))
                    Add(dependency.Path, dependency.ValueName!, now.Contract.Properties, external.Properties.Values.GetValueOrDefault(dependency.ValueName!));
        }
        // There is exactly one tree edit, from the current config to the owner's external
        // baseline; VerifyGrammar demands exactly this single tree.
        var trees = new List<TreeEdit> { new(Structural.Config(id), now.Contract.Snapshot.Config, owner!.Contract.External.Snapshot.Config) };
        var resources = new List<ResourceEdit>();
        // Only resources with Created provenance are retired; resources of other provenance stay
        // in place.
        foreach (var resource in owner.Resources)
            if (resource.Provenance == ProvenanceKind.Created) resources.Add(new ResourceEdit(resource.Path, "Retire", resource, null));
        // Receipts for the current resources must exist before a plan is produced, the same check
        // Availability and Execute perform.
        ResourceJournal.RequireReceipts(now.Resources, id);
        var resolution = new ResolutionDecision(owner.Contract.Contract, "FORGET_ABSENT_OWNER", true, [], [], null,
            TechnicalDiscovery.Fingerprint(external), null, null, null);
        // Retirement only; an absent endpoint is never activated.
        var strategy = Planner.Strategy(id, build, false) with { Interruption = "No endpoint activation: the endpoint is absent", Phases = ["ImmediateAbsentCAS", "Mutation", "ResourceRetirement", "AbsentStateVerified", "OwnerPublication"] };
        // The plan id is a fresh GUID in "N" form (32 hex digits, no hyphens). The owner's run,
        // generation and use are captured so that VerifyGrammar can match them, and Quiescent is
        // false, which Execute requires.
        return new Plan(Guid.NewGuid().ToString("N"), OperationKind.Forget, id,
            owner.Run, owner.Generation, owner.Use, now, external, owner.Contract.Contract, resolution, new Mutation(values.ToArray(), trees.ToArray(), resources.ToArray(), false),
            strategy, pins, Planner.Facts, "Exact owner/applied/current bytes and Created-resource attribution of an absent endpoint; no activation", DateTime.UtcNow) { CandidateProfile = CandidateProfile.Identity };
    }
    internal static EngineActionResult Execute(Review review, IEndpointPlatform platform, string state, string output)
    {
        Planner.Verify(review, true);
        var p = review.Plan;
        // Every resource edit must be a Retire and the mutation non-quiescent; any other plan kind
        // is rejected before authority or reservation is taken.
        Evidence.Require(p.Kind == OperationKind.Forget && p.Mutation.Resources.All(r => r.Action == "Retire") && !p.Mutation.Quiescent, "Not a reviewed Forget");
        platform.RequireExecutionAuthority();
        // The reservation is disposed on every exit path, including the failure returns in the
        // catch block.
        using var reservation = ActionReservation.Begin(state, review, output);
        var boundary = new Applicability(Path.Combine(state, "applicability"));
        var journal = new OperationJournal(output, p, boundary, platform.Source);
        journal.Reserve(review);
        // The starting notice sequence lets the receipt report only the source notices seen since
        // this point.
        var startNotice = platform.Source.Sequence;
        // Holds the current boundary until applicability is retired, after which it holds the
        // retirement sequence.
        var startBoundary = boundary.Current(p.Endpoint);
        // Decides the failure path: false means nothing was written and a re-prepare is safe, true
        // means a recovery review is needed.
        var mutationStarted = false;
        string? failure = null;
        // Each phase is marked on the platform source and in the journal; the journal's phases
        // feed the receipt and the recovery obligation.
        void P(string name, string detail = "") { platform.Source.Phase(name); journal.Record(name, detail); }
        LocalActivationReceipt R(string status, RecoveryObligation? recovery, CurrentState after) =>
        new(p.Id, p.Endpoint, "NONE_ABSENT_ENDPOINT", status, startBoundary, boundary.Current(p.Endpoint),
            journal.Phases.ToArray(), platform.Source.Since(startNotice), Planner.ScopeHash(after, null), false, recovery);
        try
        {
            platform.BeginOperation(review, output);
            P("ImmediateCASRequested");
            var now = platform.ReadAbsent(p.Endpoint);
            Evidence.Require(Absent(now.Contract.Device), "Endpoint returned; Forget applies only to an absent endpoint");
            Planner.CurrentBoot(p, now);
            // The scope hash of the fresh read must equal the planned before-state. Any drift
            // throws while mutationStarted is still false, so the result is NOT_EXECUTED_REPREPARE
            // with no write.
            Evidence.Require(Planner.ScopeHash(now, p.Contract) == Planner.ScopeHash(p.Before, p.Contract), "Immediate consumed-scope CAS changed; no write");
            // Unchanged proof: the endpoint stays absent, so nothing may invalidate the applied graph.
            ResourceJournal.RequireReceipts(now.Resources, p.Endpoint);
            P("ImmediateCAS");
            // Applicability retires before the first write.
            startBoundary = boundary.Retire(p.Endpoint, "Forget absent endpoint begins", p.Id).Sequence;
            P("ProofRetired");
            // The flag is set before Apply runs, so a failure thrown from inside Apply is treated
            // as mutated even if nothing was written.
            P("MutationRequested"); mutationStarted = true;
            platform.Apply(p, s => P(s)); P("MutationCompleted");
            platform.RetireResources(p, s => P(s), null);
            P("ResourcesRetired");
            var final = platform.ReadAbsent(p.Endpoint);
            // The final state is saved before Verify so that the evidence exists even when
            // verification throws.
            Evidence.Save(Path.Combine(output, "observed-Final.json"), final);
            Verify(p, final);
            P("AbsentStateVerified");
            var local = R(Status, null, final);
            Evidence.Save(Path.Combine(output, "local-activation.json"), local);
            // The effect binds the plan hash and the digest of the local receipt, linking the
            // published effect to this run.
            var effect = new ActionEffectReceipt(p.Id, p.Endpoint, p.Kind, review.PlanHash, Evidence.Digest(local), final, null,
                "STRUCTURAL_RETIREMENT_ABSENT_ENDPOINT", [], DateTime.UtcNow);
            Evidence.Save(Path.Combine(output, "effect.json"), effect);
            // Publication is conditioned on the prior owner recorded in the plan; its revision
            // closes the reservation.
            var published = new OwnerStore(Path.Combine(state, "owners")).Publish(effect, p.Before.Owner);
            new TruthBook(Path.Combine(state, "truth")).Direct(effect, boundary.Current(p.Endpoint));
            reservation.CloseForgotten(effect, published.Revision);
            Evidence.Save(Path.Combine(output, "result.json"), new ExecutionResult(local, effect, null));
            return new EngineActionResult(p.Endpoint, p.Id, Status, true, true, output);
        }
        catch (Exception e)
        {
            // The Failure phase is journaled first, so Phases is never empty when the recovery
            // obligation below reads its last entry.
            failure = e.ToString(); P("Failure", e.Message);
            if (!mutationStarted)
            {
                // The receipt scope is taken from the planned before-state because nothing was
                // written.
                var unmutated = new ExecutionResult(R("NOT_EXECUTED_REPREPARE", null, p.Before), null, failure);
                Evidence.Save(Path.Combine(output, "result.json"), unmutated);
                reservation.CloseUnmutated(unmutated);
                return new EngineActionResult(p.Endpoint, p.Id, "NOT_EXECUTED_REPREPARE", false, false, output);
            }
            // The recovery records the last journaled phase and the planned scope hash; its text
            // requires each reviewed edit to be found exactly before or after, with no replay.
            var recovery = EngineReviewText.KnownRequiredAction(new RecoveryObligation(p.Endpoint, p.Id, journal.Phases.Last().Phase, true, false,
                "Fresh exact Forget completion review required; every reviewed edit must be exactly before or after; no mutation replay",
                Planner.ScopeHash(p.Before, null), p.Before.ExternalIntentSequence, [e.Message]), "Engine.Recovery.Reason.FreshReview");
            Evidence.Save(Path.Combine(output, "recovery.json"), recovery);
            Evidence.Save(Path.Combine(output, "result.json"), new ExecutionResult(R("RECOVERY_REQUIRED", recovery, p.Before), null, failure));
            return new EngineActionResult(p.Endpoint, p.Id, "RECOVERY_REQUIRED", false, false, output);
        }
    }
    internal static void VerifyGrammar(Plan p)
    {
        // The owner is dereferenced with ! but null-checked in the next Require, which fails the
        // grammar check.
        var owner = p.Before.Owner!;
        // Run and generation must match the current owner, so a plan prepared against an older
        // owner generation is rejected.
        Evidence.Require(owner != null && owner.Endpoint == p.Endpoint && p.Run == owner.Run && p.Generation == owner.Generation
            && Absent(p.Before.Contract.Device) && !p.Mutation.Quiescent, "Forget requires the exact current owner of an absent endpoint");
        // Each Retire edit's before-state must serialize identically to one of the owner's
        // resources and be Created, so no other resource can be slipped into the plan.
        Evidence.Require(p.Mutation.Resources.All(r => r.Action == "Retire" && r.Before is { Provenance: ProvenanceKind.Created }
            && owner.Resources.Any(x => Evidence.Serialize(x) == Evidence.Serialize(r.Before!))),
            "Forget retires only the owner's Created resources");
        Evidence.Require(p.Mutation.Trees.Length == 1 && p.Mutation.Trees[0].Path == Structural.Config(p.Endpoint)
            && RegistryState.Equal(p.Mutation.Trees[0].After, owner.Contract.External.Snapshot.Config),
            "Forget restores only the owned configuration baseline");
        // The path chooses the baseline: the Fx path compares against the external Fx snapshot,
        // and any other path against external Properties.
        Evidence.Require(p.Mutation.Values.All(v => v.After == (v.Path == Structural.Fx(p.Endpoint) ? p.External.Snapshot.Fx : p.External.Properties).Values.GetValueOrDefault(v.Name)),
            "Forget value edits differ from the exact restoration baseline");
    }
    /// <summary>
    /// Pins a file by its full path and content hash.
    /// </summary>
    private static FilePin Pin(string path) => new(Path.GetFullPath(path), Evidence.FileHash(path));
    /// <summary>
    /// RemainingValues holds value names and RemainingResources holds resource paths; Complete
    /// matches edits against these to rebuild the unfinished plan.
    /// </summary>
    internal record CompletionAssessment(string Endpoint, string Operation, bool Published, string[] RemainingValues,
        bool ConfigRemaining, string[] RemainingResources, FilePin[] Pins);
    internal static CompletionAssessment AssessCompletion(Review original, string failedDirectory, CurrentState now, string state)
    {
        Planner.VerifyContinuation(original); var p = original.Plan;
        Evidence.Require(p.Kind == OperationKind.Forget, "Not a reviewed Forget");
        var reviewPath = Path.Combine(failedDirectory, "review.json");
        // The review stored in the failed run must digest-match the original, proving this
        // continuation belongs to that consumed review.
        Evidence.Require(File.Exists(reviewPath) && Evidence.Digest(Evidence.Read<Review>(reviewPath)) == Evidence.Digest(original), "Consumed Forget review differs");
        Evidence.Require(Absent(now.Contract.Device) && now.Contract.Snapshot.Endpoint == p.Endpoint, "Forget completion requires the same absent endpoint");
        var owners = new OwnerStore(Path.Combine(state, "owners"));
        var latest = owners.Latest(p.Endpoint);
        // Publication already happened when the latest owner record is empty and names this plan's
        // id as its operation.
        var published = latest != null && latest.Owner == null && latest.Operation == p.Id;
        // After publication no owner may exist; before it, the owner must still serialize exactly
        // as in the planned before-state.
        Evidence.Require(published ? now.Owner == null : Evidence.Serialize(now.Owner) == Evidence.Serialize(p.Before.Owner),
            "Current owner differs from the interrupted Forget");
        // Fx security is compared only when the Fx key exists, since a retired key has nothing to
        // compare.
        if (now.Contract.Snapshot.Fx.Exists)
            Evidence.Require(now.Contract.Snapshot.Fx.Security == p.Before.Contract.Snapshot.Fx.Security, "FX security changed after the interrupted Forget");
        if (published)
        {
            var effectPath = Path.Combine(failedDirectory, "effect.json");
            Evidence.Require(File.Exists(effectPath) && Evidence.Digest(Evidence.Read<ActionEffectReceipt>(effectPath)) == latest!.EffectHash,
                "Published Forget effect evidence differs or is absent");
        }
        var remainingValues = new List<string>();
        foreach (var edit in p.Mutation.Values)
        {
            var current = (edit.Path == Structural.Fx(p.Endpoint) ? now.Contract.Snapshot.Fx : now.Contract.Properties).Values.GetValueOrDefault(edit.Name);
            // For example, an edit from X to Y: a current value of Y is finished, X is remaining,
            // and any third value throws instead of guessing.
            Evidence.Require(current == edit.Before || current == edit.After, "A reviewed Forget value changed again; no guessed completion: " + edit.Name);
            if (current != edit.After) remainingValues.Add(edit.Name);
        }
        // Single throws unless the plan has exactly one tree edit, which VerifyGrammar enforces.
        var config = p.Mutation.Trees.Single(); var currentConfig = now.Contract.Snapshot.Config;
        var configAfter = MutationVerification.EquivalentConfig(config.After, currentConfig);
        // Config must be equivalent to the reviewed after-state or exactly equal to the
        // before-state; ConfigRemaining is the negation of the first.
        Evidence.Require(configAfter || RegistryState.Equal(currentConfig, config.Before), "Owned configuration changed again; no guessed completion");
        var remainingResources = new List<string>();
        foreach (var edit in p.Mutation.Resources)
        {
            // Retained means an exact serialized match with the reviewed before-state. Retired
            // means the file is gone and no current resource has that path, compared
            // case-insensitively.
            var retained = now.Resources.Any(r => Evidence.Serialize(r) == Evidence.Serialize(edit.Before!));
            var retired = !File.Exists(edit.Path) && !now.Resources.Any(r => r.Path.Equals(edit.Path, StringComparison.OrdinalIgnoreCase));
            Evidence.Require(retained || retired, "Created resource is neither exactly retained nor retired: " + edit.Path);
            if (retained) remainingResources.Add(edit.Path);
        }
        // Pins the review, every journal phase file, and any resource-journal JSON from the failed
        // run.
        var pins = new List<FilePin> { Pin(reviewPath) }; pins.AddRange(OperationJournal.PhaseFiles(failedDirectory).Select(Pin));
        var journal = Path.Combine(failedDirectory, "resource-journal"); if (Directory.Exists(journal)) pins.AddRange(Directory.EnumerateFiles(journal, "*.json").Select(Pin));
        return new CompletionAssessment(p.Endpoint, p.Id, published, remainingValues.ToArray(), !configAfter, remainingResources.ToArray(), pins.ToArray());
    }
    internal static EngineActionResult Complete(PreparedEngineRecovery reviewed, IEndpointPlatform platform, string state, string output)
    {
        var p0 = reviewed.Original; Planner.VerifyContinuation(p0); var p = p0.Plan;
        Evidence.Require(reviewed.Mode == "CompleteForget" && p.Kind == OperationKind.Forget, "Not a reviewed Forget completion");
        platform.RequireExecutionAuthority();
        // The reservation resumes the interrupted Forget by endpoint, operation id and attempt,
        // rather than starting a new action.
        using var reservation = ActionReservation.ResumeForget(state, p.Endpoint, p.Id, reviewed.Attempt, output);
        platform.BeginOperation(p0, output);
        // Uses ReadAbsent, not a read that creates the endpoint.
        var now = platform.ReadAbsent(p.Endpoint); // never CreateIfMissing: a returned endpoint is not a Forget completion
        // The fresh scope hash, computed without a contract filter, must equal the scope captured
        // at recovery review; any change throws before any write.
        Evidence.Require(Planner.ScopeHash(now, null) == reviewed.CurrentScope, "Forget completion consumed-scope CAS changed; no write");
        var assessment = AssessCompletion(p0, reviewed.FailedDirectory, now, state);
        Evidence.Save(Path.Combine(output, "forget-completion-assessment.json"), assessment);
        CurrentState final;
        OwnerStore owners;
        // A published Forget skips all writes and only re-verifies, then reuses the published
        // effect.
        if (!assessment.Published)
        {
            // Exactly the original plan restricted to the reviewed-but-unfinished edits; the assessment
            // already proved every remaining edit is at its exact before-state, so this write set cannot
            // reach outside the reviewed before->after hashes.
            var remaining = p with
            {
                Before = p.Before with { Contract = now.Contract, Resources = now.Resources },
                Mutation = new Mutation(p.Mutation.Values.Where(v => assessment.RemainingValues.Contains(v.Name)).ToArray(),
                    assessment.ConfigRemaining ? p.Mutation.Trees : [],
                    p.Mutation.Resources.Where(r => assessment.RemainingResources.Contains(r.Path)).ToArray(),
                    false)
            };
            // The remaining Created-key retirement must match what the reviewed plan retires for the current FX key.
            Evidence.Require(CreatedRegistryKeys.RetiresFx(remaining) == (CreatedRegistryKeys.RetiresFx(p) && now.Contract.Snapshot.Fx.Exists),
                "Created-key retirement differs from the reviewed Forget");
            // Projecting the remaining edits from the current state must yield the same Fx key,
            // values and children as projecting the full plan from its before-state.
            var remainingAfter = CreatedRegistryKeys.Expected(remaining, MutationProjection.Apply(now.Contract, remaining.Mutation));
            var originalAfter = CreatedRegistryKeys.Expected(p, MutationProjection.Apply(p.Before.Contract, p.Mutation));
            Evidence.Require(remainingAfter.Snapshot.Fx.Exists == originalAfter.Snapshot.Fx.Exists
                && Evidence.Serialize(remainingAfter.Snapshot.Fx.Values) == Evidence.Serialize(originalAfter.Snapshot.Fx.Values)
                && Evidence.Serialize(remainingAfter.Snapshot.Fx.Children) == Evidence.Serialize(originalAfter.Snapshot.Fx.Children),
                "Remaining Forget edits would not reach the reviewed before-state; no write");
            // Phase callbacks are no-ops, so completion adds no journal phases.
            platform.Apply(remaining, _ => { });
            platform.RetireResources(remaining, _ => { }, null);
        }
        final = platform.ReadAbsent(p.Endpoint);
        Evidence.Save(Path.Combine(output, "observed-Final.json"), final);
        // Verification uses the full original plan, so the final state must match the whole
        // reviewed result and not only the remaining edits.
        Verify(p, final);
        owners = new OwnerStore(Path.Combine(state, "owners"));
        var failedEffect = Path.Combine(reviewed.FailedDirectory, "effect.json");
        // The effect is read back from the failed run when it was already published; otherwise a
        // new effect carries the assessment digest.
        var effect = assessment.Published ? Evidence.Read<ActionEffectReceipt>(failedEffect)
            : new ActionEffectReceipt(p.Id, p.Endpoint, p.Kind, p0.PlanHash, Evidence.Digest(assessment), final, null,
                "STRUCTURAL_RETIREMENT_ABSENT_ENDPOINT_COMPLETED", [], DateTime.UtcNow);
        Evidence.Save(Path.Combine(output, "effect.json"), effect);
        // When already published, the latest record found by AssessCompletion supplies the
        // revision instead of publishing again.
        var published = assessment.Published ? owners.Latest(p.Endpoint) : owners.Publish(effect, p.Before.Owner);
        new TruthBook(Path.Combine(state, "truth")).Direct(effect, new Applicability(Path.Combine(state, "applicability")).Current(p.Endpoint));
        reservation.CloseForgotten(effect, published.Revision);
        return new EngineActionResult(p.Endpoint, p.Id, "RECOVERED_FORGET_COMPLETED", true, true, output);
    }
    private static void Verify(Plan p, CurrentState after)
    {
        Evidence.Require(Absent(after.Contract.Device) && after.Contract.Snapshot.Endpoint == p.Endpoint, "Absent endpoint identity changed during Forget");
        // The expected state projects the mutation onto the planned before-state and then applies
        // Created-key expectations.
        var expected = CreatedRegistryKeys.Expected(p, MutationProjection.Apply(p.Before.Contract, p.Mutation));
        // Fx existence, values and children are compared by serialization, so any extra or missing
        // entry fails.
        Evidence.Require(after.Contract.Snapshot.Fx.Exists == expected.Snapshot.Fx.Exists
            && Evidence.Serialize(after.Contract.Snapshot.Fx.Values) == Evidence.Serialize(expected.Snapshot.Fx.Values)
            && Evidence.Serialize(after.Contract.Snapshot.Fx.Children) == Evidence.Serialize(expected.Snapshot.Fx.Children),
            "FX before-state of the absent endpoint differs after Forget");
        // Only Properties-path values are checked one by one; Fx values are already covered by the
        // Fx comparison.
        foreach (var value in p.Mutation.Values.Where(v => v.Path == EffectPolicyIntent.PropertiesPath(p.Endpoint)))
            Evidence.Require(after.Contract.Properties.Values.GetValueOrDefault(value.Name) == value.After, "Restored endpoint property differs after Forget: " + value.Name);
        foreach (var tree in p.Mutation.Trees) Evidence.Require(MutationVerification.EquivalentConfig(tree.After, after.Contract.Snapshot.Config), "Owned configuration was not restored");
        // Each retired path must be absent from the observed resources, compared
        // case-insensitively.
        Evidence.Require(p.Mutation.Resources.All(r => !after.Resources.Any(a => a.Path.Equals(r.Path, StringComparison.OrdinalIgnoreCase))), "Created resource retirement incomplete");
        // The endpoint must no longer be listed among the shared consumers after Forget.
        Evidence.Require(!after.Shared.Consumers.Contains(p.Endpoint), "Absent endpoint is still a shared consumer after Forget");
    }
}
