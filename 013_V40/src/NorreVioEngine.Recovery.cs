/*
 * Prepares and runs recovery of an interrupted endpoint operation. PrepareRecover reads the
 * pending operation and its original Review, picks exactly one mode from the recorded evidence and
 * current state, and returns a PreparedEngineRecovery. That object holds file pins (path plus
 * SHA-256), the current scope hash and a fresh attempt id. Recover checks those pins and the scope
 * hash again before acting, so any change between the two calls stops the recovery. It then runs
 * the branch for the mode, holding an action reservation and, when a playback clock exists, an
 * audio-job claim on the endpoint. Every branch ends through PublishActionTerminal.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Audio = global::NAudio.Wave;

namespace V40;

public sealed partial class NorreVioEngine : IDisposable
{
    /// <summary>
    /// Modes are chosen in this order: Forget completion, a recorded direct continuation
    /// (Publication), prior-provider restore, then the possibly-disabled cases (unwritten
    /// candidate, failed capture-open, known mutation), then active removal, and finally full
    /// restoration. The pending tuple holds the operation id, its evidence directory and a pin. An
    /// endpoint with no pending recovery gets an IOException.
    /// </summary>
    public PreparedEngineRecovery PrepareRecover(string id, string evidenceDirectory,
        bool authorizeReenable = false,
        bool authorizeReconstructedResourceRetirement = false)
    {
        var pending = PendingRecovery(id) ?? throw new IOException("No current operation Recovery");
        Directory.CreateDirectory(evidenceDirectory);
        // Package recoveries are refused here and must go through the package transition route.
        Evidence.Require(PackageRecoveryDetails(id, pending.Item2) == null,
            "Package Recovery uses the exact PreparedEnginePackageTransition and RecoverCandidatePackageTransition public route; no endpoint activation replay");
        string originalFile = Path.Combine(pending.Item2, "review.json");
        // The original Review must pass continuation verification and match both the pending
        // operation id and this endpoint before any mode is chosen.
        Review original = Evidence.Read<Review>(originalFile); Planner.VerifyContinuation(original);
        Evidence.Require(original.Plan.Id == pending.Item1 && original.Plan.Endpoint == id, "Original reviewed identity differs");
        // Every branch adds to these pins, and Recover rehashes each one, so changed evidence
        // makes Recover fail.
        var pins = new List<FilePin> { pending.Item3, PinRecovery(originalFile) };
        // A fresh attempt id is created for each prepare. Recover passes it to the reservation
        // resume calls and compares it with any reconstructed retirement fact.
        string attempt = Guid.NewGuid().ToString("N");
        // A Forget needs no bound Review. It assesses the absent endpoint, saves that assessment,
        // and pins the assessment's own evidence.
        if (original.Plan.Kind == OperationKind.Forget)
        {
            using IEndpointPlatform forgetPlatform = environment.RecoveryPlatform(id);
            CurrentState absent = forgetPlatform.ReadAbsent(id);
            var assessment = ForgetAbsentEndpoint.AssessCompletion(original, pending.Item2, absent, environment.StateDirectory);
            Evidence.Save(Path.Combine(evidenceDirectory, "forget-completion-assessment.json"), assessment);
            return new(original, null, null, [.. pins.Concat(assessment.Pins)], pending.Item2,
                Planner.ScopeHash(absent), "CompleteForget", attempt);
        }
        using IEndpointPlatform platform = environment.RecoveryPlatform(id);
        // The Review is bound to the platform before the current state is read.
        platform.BindRecoveryReview(original);
        CurrentState current = platform.Read(id);
        // A recorded direct continuation means the mutation already produced its effect. Only
        // result.json and effect.json are cross-checked by operation id, plan hash and effect
        // digest, and the mode resumes publication only.
        var direct = RecoveryContinuation.Direct(environment.StateDirectory, id, pending.Item1, pending.Item2);
        if (direct != null)
        {
            var (directory, directPins) = direct.Value;
            string resultPath = Path.Combine(directory, "result.json");
            var result = Evidence.Read<ExecutionResult>(resultPath);
            Evidence.Require(result.Effect?.Operation == pending.Item1 && result.Effect.PlanHash == original.PlanHash && Evidence.Digest(result.Effect) == Evidence.Digest(Evidence.Read<ActionEffectReceipt>(Path.Combine(directory, "effect.json"))), "Direct effect/result evidence differs");
            pins.AddRange(directPins); pins.Add(PinRecovery(resultPath)); pins.Add(PinRecovery(Path.Combine(directory, "effect.json")));
            return new(original, null, null, pins.ToArray(), directory, Planner.ScopeHash(current), "Publication");
        }
        // The interruption record is read once and shared by the prior-provider and
        // possibly-disabled branches.
        var interruption = OperationJournal.InspectInterrupted(pending.Item2);
        // A prior-provider restore requires an interruption record and an exact restoration
        // candidate. The current state is read again after the assessment so the pinned scope hash
        // matches what Recover will see. A possibly disabled endpoint also needs the reenable flag
        // and gets an EnableReview.
        if (PriorProviderRecovery.Supports(original.Plan))
        {
            Evidence.Require(interruption != null, "Exact prior-provider interruption required");
            var assessment = PriorProviderRecovery.Prepare(original, pending.Item2, platform, evidenceDirectory, null,
                PriorProviderRecovery.ContinuationPins(environment.StateDirectory, original));
            Evidence.Require(assessment.ExactRestorationCandidate, string.Join("; ", assessment.Reasons));
            current = platform.Read(id);
            if (assessment.MayBeDisabled) Evidence.Require(authorizeReenable, "Current previous-generation operation left the endpoint disabled; fresh explicit reenable intent required");
            Evidence.Require(platform.Preflight(original.Plan.Activation, out string? priorStrategyFailure), priorStrategyFailure!);
            return new(original, null, null, [.. pins, .. assessment.Evidence], pending.Item2, Planner.ScopeHash(current), "RestorePriorProviderPrecommit", attempt)
            {
                PriorCreated = assessment.CreatedResources,
                EnableReview = assessment.MayBeDisabled ? new(id,
                    original.Plan.Id, Planner.ScopeHash(current), 2,
                    current.ExternalIntentSequence, true, "Explicit current intent to restore and reenable this incomplete previous-generation endpoint operation; no mutation replay") : null
            };
        }
        // Every sub-mode of this block requires authorizeReenable. It chooses between an unwritten
        // candidate, a failed capture-open and a completed mutation, based on the journal.
        if (interruption is { MayBeDisabled: true })
        {
            Evidence.Require(authorizeReenable, "Stranded enable requires explicit current intent review; never automatic");
        // An Integrate plan with no recorded write intents is restored by enabling only. The
        // disabled state is validated first, and the enable consent is saved next to the evidence.
        if (QuiescentRollback.Integrate(original.Plan) &&
            new ResourceJournal(original, pending.Item2).NoWriteIntents)
        {
            pins.AddRange(UnwrittenCandidateRecovery.Validate(original, pending.Item2, platform.ReadDisabled(original.Plan)));
            var candidateActivation = original.Plan.Activation;
            Evidence.Require(platform.Preflight(candidateActivation, out string? failure), failure!);
            var result = new PreparedEngineRecovery(original, null, null, pins.ToArray(),
                pending.Item2, Planner.ScopeHash(current), "EnableUnwrittenCandidate")
            { EnableReview = new(id, original.Plan.Id, Planner.ScopeHash(current), 2,
                current.ExternalIntentSequence, true, "Explicit reviewed compensation of owned disable; all reviewed writes remain Before, no write intents/resources/effect; never finish or replay Integrate") };
            Evidence.Save(Path.Combine(evidenceDirectory, "enable-review.json"), result.EnableReview);
            return result;
        }
            var phaseFiles = OperationJournal.PhaseFiles(pending.Item2);
            var phases = phaseFiles.Select(OperationJournal.ReadPhase).ToArray();
            // A capture-open failure is restorable only for a quiescent, supported plan. Recovery
            // authority is reconstructed only when the plan creates resources, and the endpoint
            // must read as device state 2 (Disabled).
            if (phases.Any(p => p.Phase == "CaptureOpenFailed"))
            {
                Evidence.Require(original.Plan.Mutation.Quiescent && QuiescentRollback.Supported(original.Plan),
                    "Only a reviewed quiescent operation can be restored after a failed capture-open check");
                pins.AddRange(phaseFiles.Select(PinRecovery));
                string failedResult = Path.Combine(pending.Item2, "result.json");
                if (File.Exists(failedResult)) pins.Add(PinRecovery(failedResult));
                OperationRecoveryAuthority? authorityForOpenFailure = original.Plan.Mutation.Resources.Any(r => r.Action == "Create") ? OperationRecovery.Reconstruct(new(PinRecovery(originalFile), pending.Item2, "Engine adapter"), evidenceDirectory) : null;
                using var endpointForOpenFailure = environment.RecoveryPlatform(id, authorityForOpenFailure);
                endpointForOpenFailure.BindRecoveryReview(original);
                current = endpointForOpenFailure.Read(id);
                Evidence.Require(current.Contract.Device["state"]?.GetValue<int>() == 2, "Exact stranded Disabled endpoint required");
                Evidence.Require(endpointForOpenFailure.Preflight(original.Plan.Activation, out string? openFailureFailure), openFailureFailure!);
                var result = new PreparedEngineRecovery(original, null, authorityForOpenFailure, [.. pins, .. authorityForOpenFailure?.Evidence ?? []], pending.Item2, Planner.ScopeHash(current), "RestoreFailedOpen", attempt)
                { EnableReview = new(id, original.Plan.Id, Planner.ScopeHash(current), 2,
                    current.ExternalIntentSequence, true, "Explicit reviewed restoration after a failed capture-open check: restore the recorded writes, enable, verify the before-state; never finish or replay the integration") };
                Evidence.Save(Path.Combine(evidenceDirectory, "enable-review.json"), result.EnableReview);
                return result;
            }
            // Apart from that case, the journal must show the mutation completed and never rolled
            // back. Finishing a half-done mutation by enabling is refused.
            Evidence.Require(phases.Any(p => p.Phase == "MutationCompleted") &&
                !phases.Any(p => p.Phase == "RollbackCompleted"),
                "Incomplete mutation cannot be blindly finished by enable");
            CaptureOpenCheck.RequireCompletable(phases.Select(p => p.Phase));
            pins.AddRange(phaseFiles.Select(PinRecovery));
            string result2 = Path.Combine(pending.Item2, "result.json");
            if (File.Exists(result2)) pins.Add(PinRecovery(result2));
            if (original.Plan.ProviderEviction != null) pins.Add(ForeignPrivateExecution.ReadRecorded(original, pending.Item2).File);
            // A successor authority is reconstructed only when the plan creates resources. Its
            // evidence is added to the pins.
            var successor = original.Plan.Mutation.Resources.Any(r => r.Action == "Create")
                ? OperationRecovery.Reconstruct(new(PinRecovery(originalFile), pending.Item2, "Engine adapter"), evidenceDirectory) : null;
            using var stranded = environment.RecoveryPlatform(id, successor);
            stranded.BindRecoveryReview(original);
            current = stranded.Read(id);
            // May replace `pending` through the ref parameter. When it returns a fact, the
            // retirement authority file in the evidence directory is pinned for Recover to check
            // again.
            var continuityFact = RequireKnownMutationReconstruction(current, ref pending);
            ResourceJournal.RequireRecoveryReceipts(current.Resources, original.Plan, continuityFact);
            Evidence.Require(current.Contract.Device["state"]?.GetValue<int>() == 2, "Exact stranded Disabled endpoint required");
            var activationForAuthority = environment.Activation(id, original.Plan.Kind);
            Evidence.Require(stranded.Preflight(activationForAuthority, out string? authorityFailure), authorityFailure!);
            var result3 = new PreparedEngineRecovery(original, null, successor, [.. pins, .. successor?.Evidence ?? []], pending.Item2, Planner.ScopeHash(current), "EnableKnownMutation", attempt)
            { ReconstructedRetirement = continuityFact switch
                {
                    null => null,
                    _ => PinRecovery(Path.Combine(evidenceDirectory, "reconstructed-retirement-authority.json"))
                } };
            result3.EnableReview = new(id, original.Plan.Id, Planner.ScopeHash(current), 2,
                current.ExternalIntentSequence, true, "Explicit reviewed current intent for exact stranded endpoint; complete only recorded mutation without replay");
            Evidence.Save(Path.Combine(evidenceDirectory, "enable-review.json"), result3.EnableReview);
            return result3;
        }
        // A Remove that is not in a disabled state is completed as an active removal, after the
        // journal is validated against the current state.
        if (original.Plan.Kind == OperationKind.Remove)
        {
            var continuityFact = RequireKnownMutationReconstruction(current, ref pending);
            pins.AddRange(Recovery.ValidateActiveRemoval(original, pending.Item2, current, continuityFact));
            return new(original, null, null, pins.ToArray(), pending.Item2,
                Planner.ScopeHash(current), "CompleteActiveRemoval", attempt) { ReconstructedRetirement =
                    continuityFact == null ? null : PinRecovery(Path.Combine(evidenceDirectory, "reconstructed-retirement-authority.json")) };
        }
        // Every other case becomes a new restoration plan. Authority is reconstructed, activation
        // uses the Remove kind, and the plan records the OS version and pins. The plan is saved as
        // review.json in the evidence directory and carried as the Restoration.
        var authority = OperationRecovery.Reconstruct(new(PinRecovery(originalFile), pending.Item2, "Engine adapter"), evidenceDirectory);
        using var restorationPlatform = environment.RecoveryPlatform(id, authority);
        restorationPlatform.BindRecoveryReview(original);
        current = restorationPlatform.Read(id); var activation = environment.Activation(id, OperationKind.Remove); Evidence.Require(restorationPlatform.Preflight(activation, out string? strategyFailure), strategyFailure!);
        var review = OperationRecovery.RestorePlan(authority, current, Environment.OSVersion.Version.ToString(), [.. environment.Pins(id), .. authority.Evidence, pending.Item3], activation)
            with { EvidenceClass = environment.ReviewEvidenceClass };
        Evidence.Save(Path.Combine(evidenceDirectory, "review.json"), review);
        return new(original, review, authority, [.. pins, .. authority.Evidence], pending.Item2, Planner.ScopeHash(current), "Restoration");
        // Collects this call's inputs into an AcceptedRecoveryBoundary for
        // PrepareReconstructedRetirement, then copies the boundary's possibly updated pending
        // tuple back to the caller.
        ReconstructedResourceRetirement? RequireKnownMutationReconstruction(CurrentState state, ref (string Operation, string Evidence, FilePin Pin) pending)
        {
            var boundary = new AcceptedRecoveryBoundary { authorizeReconstructedResourceRetirement = authorizeReconstructedResourceRetirement,
                original = original, pending = pending, attempt = attempt, pins = pins, evidenceDirectory = evidenceDirectory };
            var retirement = PrepareReconstructedRetirement(state, ref boundary);
            pending = boundary.pending;
            return retirement;
        }
    }
    /// <summary>
    /// Branches only on reviewed.Mode. Before any mode runs, the pins are rehashed, the original
    /// continuation is verified again, execution authority is required, and, except for Forget, the
    /// environment is retired and the scope CAS is checked. A mode with no matching branch ends in
    /// an IOException unless a Restoration Review is present.
    /// </summary>
    public EngineActionResult Recover(PreparedEngineRecovery reviewed, string evidenceDirectory)
    {
        // The shared prepared object cannot distinguish a fresh Prepare from a
        // reconnect. Consume only evidence pins; never integrated state as proof.
        foreach (var pin in reviewed.EvidencePins) Evidence.Require(Evidence.FileHash(pin.Path) == pin.Sha256, "Consumed Recovery evidence changed");
        if (reviewed.Mode == "CompleteForget")
        {
            Planner.VerifyContinuation(reviewed.Original);
            using IEndpointPlatform forgetPlatform = environment.RecoveryPlatform(reviewed.Endpoint);
            RetireEnvironment(reviewed.Endpoint, "Reviewed Forget completion of an absent endpoint");
            return PublishActionTerminal(ForgetAbsentEndpoint.Complete(reviewed, forgetPlatform, environment.StateDirectory, evidenceDirectory));
        }
        Planner.VerifyContinuation(reviewed.Original);
        using var endpoint = environment.RecoveryPlatform(reviewed.Endpoint, reviewed.Authority); endpoint.BindRecoveryReview(reviewed.Original); endpoint.RequireExecutionAuthority();
        // When a playback clock exists, the endpoint must not already have an audio job, or the
        // recovery is deferred with an IOException. The claim is released when the method returns.
        using var playback = playbackClock is null ? null : AudioJob(reviewed.Endpoint) ?? throw new IOException("Reviewed Recovery deferred: exact endpoint playback ownership active");
        // The environment is retired before any mode acts, so no contribution reaches the endpoint
        // during recovery.
        RetireEnvironment(reviewed.Endpoint, "Reviewed Recovery; no contribution survives its protected boundary");
        if (reviewed.Mode == "RestorePriorProviderPrecommit")
        {
            // The prior-provider assessment is repeated with the resources and pins recorded at
            // prepare time, and it must still find an exact restoration candidate.
            var exact = PriorProviderRecovery.Prepare(reviewed.Original, reviewed.FailedDirectory, endpoint,
                Path.Combine(evidenceDirectory, "preflight-assessment"),
                reviewed.PriorCreated ?? throw new IOException("Reviewed prior-operation resources absent"),
                reviewed.EvidencePins);
            Evidence.Require(exact.ExactRestorationCandidate, string.Join("; ", exact.Reasons));
        }
        CurrentState current = endpoint.Read(reviewed.Endpoint);
        // Any state change since PrepareRecover, including one made by the steps above, changes
        // the scope hash and aborts the recovery.
        Evidence.Require(Planner.ScopeHash(current) == reviewed.CurrentScope, "Recovery exact current CAS changed");
        ReconstructedResourceRetirement? continuationFact = null; var continuityPin = reviewed.ReconstructedRetirement;
        if (continuityPin is not null)
        {
            // A reconstructed retirement fact is accepted only if its file is unchanged, the mode
            // uses it, the attempt matches, and it was made for this exact state directory. It is
            // then validated against the current state.
            Evidence.Require(Evidence.FileHash(continuityPin.Path) == continuityPin.Sha256, "Reviewed reconstructed authority changed");
            continuationFact = Evidence.Read<ReconstructedResourceRetirement>(continuityPin.Path);
            Evidence.Require(reviewed.Mode is "EnableKnownMutation" or "CompleteActiveRemoval"
                && continuationFact.Attempt == reviewed.Attempt
                && continuationFact.StateDirectory == Path.GetFullPath(environment.StateDirectory),
                "Reconstruction is outside this exact Recovery continuation");
            continuationFact.Validate(reviewed.Original, current);
        }
        var applicability = new Applicability(Path.Combine(environment.StateDirectory, "applicability"));
        var owners = new OwnerStore(Path.Combine(environment.StateDirectory, "owners"));
        if (reviewed.Mode == "RestorePriorProviderPrecommit")
        {
            // Consent to reenable is required only when the endpoint is currently Disabled (2). It
            // must name this endpoint, operation and prepared scope hash.
            if (current.Contract.Device["state"]?.GetValue<int>() == 2)
            {
                var enable = reviewed.EnableReview;
                Evidence.Require(enable is { ExplicitlyAuthorizeReenable: true }
                    && enable.Endpoint == reviewed.Endpoint
                    && enable.Operation == reviewed.Original.Plan.Id
                    && enable.CurrentScopeHash == reviewed.CurrentScope,
                    "Exact reviewed reenable consent absent");
            }
            Evidence.Require(endpoint.Preflight(reviewed.Original.Plan.Activation, out string? priorStrategyFailure), priorStrategyFailure!);
            using var attempt = ActionReservation.ResumePriorRestoration(environment.StateDirectory,
                reviewed.Original, reviewed.Attempt, evidenceDirectory);
            var result = PriorProviderRecovery.Restore(reviewed.Original, reviewed.FailedDirectory, endpoint,
                applicability, evidenceDirectory, reviewed.PriorCreated, reviewed.EvidencePins);
            attempt.CloseRolledBack(result);
            return PublishActionTerminal(new(reviewed.Endpoint, reviewed.Original.Plan.Id, "RESTORED_PRIOR_PROVIDER_NO_REPLAY",
                false, true, evidenceDirectory));
        }
        // The unwritten candidate is validated again, then the enable is continued. The restored
        // state must pass ValidateRestored and hash the same as the plan's Before state, or the
        // recovery stays open. The result is recorded as rolled back and uncommitted.
        if (reviewed.Mode == "EnableUnwrittenCandidate")
        {
            UnwrittenCandidateRecovery.Validate(reviewed.Original, reviewed.FailedDirectory, endpoint.ReadDisabled(reviewed.Original.Plan));
            Evidence.Require(endpoint.Preflight(reviewed.Original.Plan.Activation, out string? failure), failure!);
            using var attempt = ActionReservation.ResumePublication(environment.StateDirectory, reviewed.Endpoint, reviewed.Original.Plan.Id, reviewed.Attempt);
            var original = OperationJournal.InspectInterrupted(reviewed.FailedDirectory)
                ?? throw new IOException("Original Recovery obligation absent");
            // The reviewed no-write observation localizes async uncertainty to
            // this owned ownership/contract domain while preserving its outcome.
            Recovery.ContinueEnable(original, reviewed.EnableReview, endpoint, applicability, evidenceDirectory);
            CurrentState restored = endpoint.Read(reviewed.Endpoint);
            QuiescentRollback.ValidateRestored(reviewed.Original.Plan, restored, enhancementFallback: false);
            Evidence.Require(Planner.ScopeHash(restored) == Planner.ScopeHash(reviewed.Original.Plan.Before),
                "Full current before authority was not restored; Recovery remains open");
            var result = new ExecutionResult(new LocalActivationReceipt(reviewed.Original.Plan.Id,
                    reviewed.Endpoint, reviewed.Original.Plan.Activation.Mechanism, "ROLLED_BACK_UNCOMMITTED", 0,
                    applicability.Current(reviewed.Endpoint), [new(1, "ForeignBeforeRestored", DateTime.UtcNow,
                        applicability.Current(reviewed.Endpoint), endpoint.Source.Sequence, 0,
                        "Reviewed unwritten candidate disable compensated; exact before state verified; no integration mutation")],
                    [.. endpoint.Source.Notices], Planner.ScopeHash(restored), true), null);
            Evidence.Save(Path.Combine(evidenceDirectory, "result.json"), result);
            attempt.CloseRolledBack(result);
            return PublishActionTerminal(new(reviewed.Endpoint, reviewed.Original.Plan.Id,
                "RESTORED_UNWRITTEN_CANDIDATE_DISABLE", false, true, evidenceDirectory));
        }
        // The removal is validated against a fresh read, the known mutation is finished with
        // activeRemoval set, its effect is recorded in the truth book, and the successor is
        // completed under the reservation.
        if (reviewed.Mode == "CompleteActiveRemoval")
        {
            Recovery.ValidateActiveRemoval(reviewed.Original, reviewed.FailedDirectory, endpoint.Read(reviewed.Endpoint), continuationFact);
            using var attempt = ActionReservation.ResumePublication(environment.StateDirectory,
                reviewed.Endpoint, reviewed.Original.Plan.Id, reviewed.Attempt,
                evidenceDirectory, reviewed.Mode);
            var fact = Recovery.FinishKnownMutation(reviewed.Original, reviewed.FailedDirectory,
                evidenceDirectory, endpoint, applicability, activeRemoval: true, continuationFact);
            new TruthBook(Path.Combine(environment.StateDirectory, "truth"))
                .Direct(fact.Effect!, applicability.Current(reviewed.Endpoint));
            var terminal = new SuccessorCoordinator(owners).Complete(reviewed.Original, fact, endpoint,
                evidenceDirectory, _ => { }, environment.Payload(reviewed.Endpoint),
                environment.NativeRestoration, environment.PrivateEviction);
            attempt.Complete(terminal, evidenceDirectory);
            return PublishActionTerminal(new(reviewed.Endpoint, reviewed.Original.Plan.Id,
                "RECOVERED_ACTIVE_REMOVE_NO_REPLAY", true, terminal.Usable, evidenceDirectory));
        }
        // Unlike the prior-provider mode, this mode always requires a Disabled endpoint and
        // matching reenable consent.
        if (reviewed.Mode == "RestoreFailedOpen")
        {
            Evidence.Require(current.Contract.Device["state"]?.GetValue<int>() == 2, "Exact stranded Disabled endpoint required");
            var enable = reviewed.EnableReview;
            Evidence.Require(enable is { ExplicitlyAuthorizeReenable: true }
                && enable.Endpoint == reviewed.Endpoint
                && enable.Operation == reviewed.Original.Plan.Id
                && enable.CurrentScopeHash == reviewed.CurrentScope,
                "Exact reviewed reenable consent absent");
            Evidence.Require(endpoint.Preflight(reviewed.Original.Plan.Activation, out string? strategyFailure), strategyFailure!);
            using var attempt = ActionReservation.ResumePublication(environment.StateDirectory, reviewed.Endpoint, reviewed.Original.Plan.Id, reviewed.Attempt);
            var result = CaptureOpenRestoration.Restore(reviewed.Original, reviewed.FailedDirectory,
                endpoint, applicability, evidenceDirectory);
            attempt.CloseRolledBack(result);
            return PublishActionTerminal(new(reviewed.Endpoint, reviewed.Original.Plan.Id, "RESTORED_AFTER_FAILED_CAPTURE_OPEN", false, true, evidenceDirectory));
        }
        // The recovery receipts are checked again against the endpoint's current resources before
        // the enable is continued and the recorded mutation is finished with activeRemoval false.
        if (reviewed.Mode == "EnableKnownMutation")
        {
            ResourceJournal.RequireRecoveryReceipts(endpoint.Resources(reviewed.Endpoint), reviewed.Original.Plan, continuationFact);
        Evidence.Require(endpoint.Preflight(reviewed.Original.Plan.Activation, out string? enableFailure), enableFailure!);
            using var attempt = ActionReservation.ResumePublication(environment.StateDirectory,
                reviewed.Endpoint, reviewed.Original.Plan.Id, reviewed.Attempt,
                evidenceDirectory, reviewed.Mode);
            // One exact operation produces one exact outcome. Reviewed enable
            // only localizes invisible async completion, owner/applicability
            // writes and possible completion-ordered receipt IDs; it grants no
            // different execution path, producer result or completion meaning.
            var original = OperationJournal.InspectInterrupted(reviewed.FailedDirectory)
                ?? throw new IOException("Original interrupted evidence absent");
            Recovery.ContinueEnable(original, reviewed.EnableReview, endpoint, applicability, evidenceDirectory);
            var fact = Recovery.FinishKnownMutation(reviewed.Original, reviewed.FailedDirectory,
                evidenceDirectory, endpoint, applicability, activeRemoval: false, continuationFact);
            new TruthBook(Path.Combine(environment.StateDirectory, "truth"))
                .Direct(fact.Effect!, applicability.Current(reviewed.Endpoint));
            var terminal = new SuccessorCoordinator(owners).Complete(reviewed.Original, fact, endpoint,
                evidenceDirectory, _ => { }, environment.Payload(reviewed.Endpoint),
                environment.NativeRestoration, environment.PrivateEviction);
            attempt.Complete(terminal, evidenceDirectory);
            return PublishActionTerminal(new(reviewed.Endpoint, reviewed.Original.Plan.Id,
                "RECOVERED_ENABLE_NO_REPLAY", true, terminal.Usable, evidenceDirectory));
        }
        if (reviewed.Mode == "Publication")
        {
            // Resume only the exact optional successor result under a fresh
            // replacement owner. This grants no mutation capability: no new
            // review/executor is constructed and the original callback is not
            // invoked.
            using var attempt = ActionReservation.ResumePublication(environment.StateDirectory,
                reviewed.Endpoint, reviewed.Original.Plan.Id, reviewed.Attempt);
            var original = Evidence.Read<ExecutionResult>(Path.Combine(reviewed.FailedDirectory, "result.json"));
            var terminal = new SuccessorCoordinator(owners).Complete(reviewed.Original, original, endpoint,
                evidenceDirectory, _ => { }, environment.Payload(reviewed.Endpoint),
                environment.NativeRestoration, environment.PrivateEviction);
            attempt.Complete(terminal, evidenceDirectory);
            return PublishActionTerminal(new(reviewed.Endpoint, reviewed.Original.Plan.Id,
                "RECOVERED_PUBLICATION_NO_MUTATION", true, terminal.Usable, evidenceDirectory));
        }
        // Full restoration needs the Review built at prepare time. That Review is verified with
        // file pins and its authority validated before a recovery reservation begins. An execution
        // with no effect throws and leaves the recovery open. The terminal result reports the
        // restoration plan's id.
        Review review = reviewed.Restoration ?? throw new IOException("Unsupported Recovery mode");
        Planner.Verify(review, filePins: true); OperationRecovery.ValidateAuthority(reviewed.Authority);
        var restorationAttempt = ActionReservation.BeginRecovery(environment.StateDirectory, review, evidenceDirectory, reviewed.Original.Plan.Id);
        try
        {
            var result = new ActivationExecutor(applicability).Execute(review, endpoint, evidenceDirectory, verifyPins: true);
            if (result.Effect == null)
                throw new IOException("Restoration remains Recovery: " + result.Activation.Status);
            new TruthBook(Path.Combine(environment.StateDirectory, "truth"))
                .Direct(result.Effect, applicability.Current(reviewed.Endpoint));
            var terminal = new SuccessorCoordinator(owners).Complete(review, result, endpoint, evidenceDirectory, _ => { }, environment.Payload(reviewed.Endpoint), environment.NativeRestoration, environment.PrivateEviction);
            restorationAttempt.Complete(terminal, evidenceDirectory);
            restorationAttempt.CloseRecovered(reviewed.Original.Plan.Id, terminal);
            return PublishActionTerminal(new(reviewed.Endpoint, review.Plan.Id, "RESTORED_NO_REPLAY", true, terminal.Usable, evidenceDirectory));
        }
        finally { restorationAttempt?.Dispose(); }
    }

    /// <summary>
    /// Returns the cached resolution for the endpoint, or null when none is cached.
    /// </summary>
    public EngineResolutionResult? GetResolutionState(string endpoint)
    {
        TraceLatency("ResolutionRead.Request", endpoint);
        resolutions.TryGetValue(endpoint, out var state);
        TraceLatency("ResolutionRead.CacheReady", endpoint);
        return state;
    }
}
