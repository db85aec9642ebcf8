/*
 * Finishes an operation whose worker stopped after recording a completed mutation, and does so
 * without replaying that mutation. ContinueEnable re-enables a disabled endpoint only when a
 * review still matches the live scope hash, intent sequence and state. It retires applicability
 * afterwards, so completion still needs fresh proof. ValidateActiveRemoval checks that an
 * uncommitted owned Remove reached an observed Active state with its retire-only resources still
 * present, and returns hashes pinning the evidence files it relied on. FinishKnownMutation takes
 * that active-removal path, or otherwise requires ContinueEnable's completed record bound to this
 * operation. It then retires resources, re-evaluates state and writes activation, effect and
 * result receipts.
 */
using System.Text.Json.Nodes;

namespace V40;

internal static class Recovery
{
  internal static void ContinueEnable(RecoveryObligation obligation, RecoveryReview review,
    IEndpointPlatform platform, Applicability applicability, string output)
  {
    // Stranded-disable recovery needs the obligation to allow disabled state, explicit
    // reauthorization, and intent evidence longer than 10 characters.
    Evidence.Require(obligation.MayBeDisabled && review.ExplicitlyAuthorizeReenable &&
      review.ExternalIntentEvidence.Length > 10, "Stranded disable requires explicit current intent review");
    Evidence.Require(review.Endpoint == obligation.Endpoint &&
      review.Operation == obligation.Operation, "Recovery identity differs");
    CurrentState current = platform.Read(review.Endpoint);
    // Compare-and-swap style check: the live scope hash, external intent sequence and platform
    // state must equal what the review recorded, and that state must be Disabled, so any drift
    // since review aborts before anything is written.
    Evidence.Require(Planner.ScopeHash(current) == review.CurrentScopeHash &&
      current.ExternalIntentSequence == review.ExternalIntentSequence &&
      platform.State(review.Endpoint) == review.CurrentState &&
      review.CurrentState == EndpointState.Disabled, "Recovery current identity/state/intent CAS failed");
    // The started record is saved before the visibility call, so an interruption still leaves
    // evidence that an enable may have been attempted.
    Evidence.Save(Path.Combine(output, "recovery-enable-started.json"), review);
    applicability.Retire(review.Endpoint, "Reviewed recovery enable", review.Operation);
    // The result is treated as an HRESULT, where negative means failure. The returned record is
    // saved before that check, so failures are recorded too.
    int hresult = platform.Visibility(review.Endpoint, true);
    Evidence.Save(Path.Combine(output, "recovery-enable-returned.json"), new { HResult = hresult, At = DateTime.UtcNow });
    if (hresult < 0)
    {
      throw new IOException("Recovery enable failed; no retry/fallback");
    }
    platform.Observe(review.Endpoint, 1, TimeSpan.FromSeconds(3));
    // Re-enabling is not completion: retire the old proof so that fresh
    // proof is required.
    Boundary boundary = applicability.Retire(review.Endpoint, "Recovery return requires fresh proof", review.Operation);
    // FinishKnownMutation later reads this file's boundary and requires its Activation field to
    // equal the operation id, so output must be the directory later passed there as
    // continuationDirectory.
    Evidence.Save(Path.Combine(output, "recovery-enable-completed.json"), new
    {
      boundary,
      CompletionAuthorized = false,
      reason = "Pending"
    });
  }

  /// <summary>
  /// Read-only check that returns hash pins of every evidence file it trusted, letting a caller
  /// detect later changes to them.
  /// </summary>
  internal static FilePin[] ValidateActiveRemoval(Review original, string interruptedDirectory,
    CurrentState current, ReconstructedResourceRetirement recovery = null)
  {
    // This deliberately names the narrow recovery contract: it may validate a
    // later active snapshot and its resource journal, but it never constructs
    // an effect or activation receipt.
    Planner.VerifyContinuation(original);
    Plan p = original.Plan;
    // Only a Remove of an owned endpoint qualifies, and only while no effect.json exists in the
    // interrupted attempt.
    Evidence.Require(p.Kind == OperationKind.Remove && p.Before.Owner is not null &&
      !File.Exists(Path.Combine(interruptedDirectory, "effect.json")),
      "Only an uncommitted owned Remove can complete this active-state Recovery");
    string reviewPath = Path.Combine(interruptedDirectory, "review.json");
    string startedPath = Path.Combine(interruptedDirectory, "started.json");
    // The review the worker consumed must digest identically to the one supplied here.
    Evidence.Require(Evidence.Digest(Evidence.Read<Review>(reviewPath)) ==
      Evidence.Digest(original), "Consumed worker review differs");
    JsonNode started = JsonNode.Parse(File.ReadAllText(startedPath))!;
    Evidence.Require(started["operation"]?.GetValue<string>() == p.Id &&
      started["endpoint"]?.GetValue<string>() == p.Endpoint &&
      started["planHash"]?.GetValue<string>() == original.PlanHash, "Consumed Remove identity/seal differs");
    string[] phaseFiles = OperationJournal.PhaseFiles(interruptedDirectory);
    PhaseEvidence[] phases = phaseFiles.Select(OperationJournal.ReadPhase).ToArray();
    // Phase order matters: for phases [MutationCompleted, ActiveObserved] the indexes are 0 and 1
    // and pass, while a missing ActiveObserved gives -1 and fails.
    int mutation = Array.FindIndex(phases, x => x.Phase == "MutationCompleted");
    int active = Array.FindIndex(phases, x => x.Phase == "ActiveObserved");
    Evidence.Require(mutation >= 0 && active > mutation && !phases.Any(x =>
      x.Phase.StartsWith("Rollback", StringComparison.Ordinal) || x.Phase is "RetirementRequested" or
        "Retired" or "ResourcesRetired" or "DirectEffectKnown"),
      "Recovery requires completed writes and observed Active return before resource retirement; " +
      "partial/ambiguous retirement needs separate attribution");
    // Every planned resource edit must be a Retire of an existing resource, so this path can never
    // add or move resource authority.
    Evidence.Require(p.Mutation.Resources.All(r => r.Action == "Retire" &&
      r.Before is not null), "Active Remove completion cannot create or transfer resource authority");
    foreach (ResourceEdit resource in p.Mutation.Resources)
    {
      // Each resource pending retirement must still appear in current state with an identical
      // serialized form.
      Evidence.Require(current.Resources.Any(r => Evidence.Serialize(r) ==
        Evidence.Serialize(resource.Before!)), "Exact pending retirement responsibility changed or is missing");
    }
    Planner.CurrentBoot(p, current);
    recovery?.Validate(original, current);
    PostActivation.Evaluate(p, current, "RecoveryReview", 1, null, recovery,
      Path.Combine(interruptedDirectory, "resource-journal")).RequireCompatible();
    // Pins are collected in order: review, started, each phase file, then result.json if present,
    // then resource-journal JSON files.
    var pins = new List<FilePin> { new(Path.GetFullPath(reviewPath), Evidence.FileHash(reviewPath)),
      new(Path.GetFullPath(startedPath), Evidence.FileHash(startedPath)) };
    pins.AddRange(phaseFiles.Select(path => new FilePin(Path.GetFullPath(path), Evidence.FileHash(path))));
    string result = Path.Combine(interruptedDirectory, "result.json");
    if (File.Exists(result))
    {
      ExecutionResult terminal = Evidence.Read<ExecutionResult>(result);
      // An existing terminal result is accepted only if it carries no effect and a recovery
      // activation for this same operation and endpoint.
      Evidence.Require(terminal.Effect is null && terminal.Activation.Operation == p.Id &&
        terminal.Activation.Endpoint == p.Endpoint && terminal.Activation.Recovery is not null,
        "Original terminal is not this pending Recovery");
      pins.Add(new FilePin(Path.GetFullPath(result), Evidence.FileHash(result)));
    }
    string resourceDirectory = Path.Combine(interruptedDirectory, "resource-journal");
    if (Directory.Exists(resourceDirectory))
    {
      pins.AddRange(Directory.EnumerateFiles(resourceDirectory, "*.json")
        .Select(path => new FilePin(Path.GetFullPath(path), Evidence.FileHash(path))));
    }
    return pins.ToArray();
  }

  internal static ExecutionResult FinishKnownMutation(Review original, string interruptedDirectory,
    string continuationDirectory, IEndpointPlatform platform, Applicability applicability,
    bool activeRemoval = false, ReconstructedResourceRetirement recovery = null)
  {
    Planner.VerifyContinuation(original);
    Plan p = original.Plan;
    Evidence.Require(!File.Exists(Path.Combine(interruptedDirectory, "effect.json")), "Direct effect already exists; recover publication only");
    PhaseEvidence[] old = OperationJournal.PhaseFiles(interruptedDirectory)
      .Select(OperationJournal.ReadPhase).ToArray();
    // A recorded RollbackCompleted blocks finishing, because restoration needs its own review.
    Evidence.Require(old.Any(x => x.Phase == "MutationCompleted") &&
      !old.Any(x => x.Phase == "RollbackCompleted"), "Only recorded complete mutation can finish without a separately reviewed restoration");
    CaptureOpenCheck.RequireCompletable(old.Select(x => x.Phase));
    if (activeRemoval)
    {
      // Recover only an exactly sealed Remove whose worker review, interrupted
      // attempt, resource requests and owned Active snapshot match this
      // consumed operation.
      CurrentState current = platform.Read(p.Endpoint);
      ValidateActiveRemoval(original, interruptedDirectory, current, recovery);
      Evidence.Save(Path.Combine(continuationDirectory, "recovery-active-observed.json"), new
      {
        Operation = p.Id,
        p.Endpoint,
        Observed = current,
        Mode = "CURRENT_ACTIVE_OBSERVATION",
        ExternalLiveHealth = false,
        CurrentConsumerCount = 0
      });
      // No continued mutation, driver start/displacement or activation wrapper
      // is present on this branch. Recovery merely retires the stale proof.
      applicability.Retire(p.Endpoint, "Reviewed completion of observed active Remove; no mutation or activation replay", p.Id);
    }
    else
    {
      // Without active removal, ContinueEnable must already have written its completed record into
      // this continuation directory for this operation.
      Evidence.Require(JsonNode.Parse(File.ReadAllText(Path.Combine(continuationDirectory,
        "recovery-enable-completed.json")))!["boundary"]?["Activation"]?.GetValue<string>() ==
        p.Id, "Recovery return does not bind this consumed operation");
    }
    platform.BeginOperation(original, continuationDirectory);
    string resources = Path.Combine(interruptedDirectory, "resource-journal");
    CurrentState after = platform.Read(p.Endpoint);
    recovery?.Validate(original, after);
    // State is evaluated against the recovery reconstruction before retirement, and evaluated
    // again without it after retirement at 147.
    PostActivation.Evaluate(p, after, "Current", 1, null, recovery,
      resources).RequireCompatible();
    platform.ValidatePrivate(p, false);
    // The progress callback is a no-op here.
    platform.RetireResources(p, _ => { }, recovery);
    after = platform.Read(p.Endpoint);
    PostActivation.Evaluate(p, after, "Final", 1, null, null, resources).RequireCompatible();
    Evidence.Save(Path.Combine(continuationDirectory, "observed-Final.json"), after);
    platform.ValidatePrivate(p, false);
    // Remove produces no owner. For other kinds, displacement is permanent for Replace or when the
    // previous owner was already permanently displaced.
    var observed = p.Kind == OperationKind.Remove ? null : new EndpointOwner(p.Endpoint, p.Run,
      p.Generation, p.Use, new ContractProvenance(CandidateClassMigration.RestorationBaseline(p),
      after.Contract, p.Contract), platform.Resources(p.Endpoint), SharedAuthority.Borrow(after.Shared,
      p.Endpoint), "pending-effect-hash", p.Kind == OperationKind.Replace || p.Before.Owner?.PermanentDisplacement == true);
    long currentApplicability = applicability.Current(p.Endpoint);
    // The starting applicability comes from the ProofRetired phase, or 0 if absent. One phase is
    // appended and numbered old.Length + 1, so four earlier phases give phase 5.
    var activation = new LocalActivationReceipt(p.Id, p.Endpoint, p.Activation.Mechanism,
      "COMPLETED_DIAGNOSTIC_NOT_ACQUIRED", old.FirstOrDefault(x => x.Phase == "ProofRetired")?.Applicability ?? 0, currentApplicability,
      old.Concat([new PhaseEvidence(old.Length + 1, activeRemoval ? "ReviewedRecoveryActiveStateVerified" :
        "ReviewedRecoveryReturnVerified", DateTime.UtcNow, currentApplicability, platform.Source.Sequence, 0,
        activeRemoval ? "Fresh exact active observation and owned resource retirement; no mutation or activation replay" :
        "Separate exact recovery-enable receipt; no mutation replay")]).ToArray(),
      platform.Source.Notices.ToArray(), Planner.ScopeHash(after), true);
    // The effect binds to the activation receipt through its digest and lists shared consumers
    // other than this endpoint.
    var effect = new ActionEffectReceipt(p.Id, p.Endpoint, p.Kind, original.PlanHash, Evidence.Digest(activation),
      after, observed, "STRUCTURAL_COMMIT_PROCESSING_NOT_VERIFIED",
      after.Shared.Consumers.Where(x => x != p.Endpoint).ToArray(), DateTime.UtcNow);
    var result = new ExecutionResult(activation, effect);
    // Receipts are saved as activation, effect, then result.
    Evidence.Save(Path.Combine(continuationDirectory, "local-activation.json"), activation);
    Evidence.Save(Path.Combine(continuationDirectory, "effect.json"), effect);
    Evidence.Save(Path.Combine(continuationDirectory, "result.json"), result);
    return result;
  }
}
