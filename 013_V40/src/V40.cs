/*
 * Runs one reviewed activation plan against a single endpoint and writes JSON evidence of every
 * step to the output directory. Execute checks the review, runs preflight, compares the consumed
 * scope, retires the applicability proof, and applies the plan's mutation. It disables the
 * endpoint, re-enables it and verifies invariants after each visibility change, then optionally
 * checks that capture can be opened before retiring and committing resources. Every step goes
 * through the local Phase function, and the catch path reads those recorded phase names to choose
 * between rollback, containment enable and a recovery obligation. MutationProjection computes the
 * contract state a mutation would produce and rejects writes outside the endpoint's paths;
 * MutationVerification compares configuration trees and checks invariants.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace V40;

/// <summary>
/// Holds only the applicability tracker. Its Retire calls mark the owned window, and each returned
/// Sequence becomes a bound on the receipt.
/// </summary>
sealed class ActivationExecutor
{
    readonly Applicability applicability;
    internal ActivationExecutor(Applicability a) => applicability = a;

    /// <summary>
    /// verifyPins is passed straight to Planner.Verify. The qualification injector is hit once,
    /// after a mutation and before activation.
    /// </summary>
    internal ExecutionResult Execute(Review review, IEndpointPlatform platform, string output, bool verifyPins = true,
        IQualificationFaultInjector? qualification = null)
    {
        // Replacing null with the no-op instance lets MutateAndCapture call Hit without a null
        // check.
        qualification ??= NoFaultInjector.Instance;
        Planner.Verify(review, verifyPins);
        var p = review.Plan;
        var timing = new Timings();
        timing.Mark("ParentDispatchOrWorkerEntry", "observed");
        // The journal is created and reserved before the try block so that the failure path can
        // still record phases and query them.
        var journal = new OperationJournal(output, p, applicability, platform.Source);
        journal.Reserve(review);
        // Each step name goes to the platform source, the journal and the timings, in that order.
        // The catch block later searches journal.Phases for names such as "DisabledObserved",
        // "EnableRequested" and "RollbackCompleted", so renaming a phase string changes rollback
        // and containment decisions.
        void Phase(string name, string detail = "", int? hr = null)
        {
            platform.Source.Phase(name);
            journal.Record(name, detail, hr);
            timing.Mark(name, detail);
        }
        // Since(startNotice) later returns only the notices raised during this run. Removal and
        // source-failure checks use these notices.
        var startNotice = platform.Source.Sequence;
        var sequenceStart = applicability.Current(p.Endpoint);
        var observedSequenceEnd = sequenceStart;
        // These flags record how far the run got. After a failure, mutation, disabled, active and
        // restored decide which of rollback, containment and recovery are attempted.
        bool mutation = false, active = false, disabled = false, committed = false, restored = false, rollbackEnableRequested = false, rollbackEnableIssued = false;
        string? failure = null;
        // last starts as the plan's Before state, so the receipt's scope hash has a value even
        // when no read took place.
        CurrentState last = p.Before;
        EndpointOwner? owner = null;
        RecoveryObligation? recovery = null;
        ActionEffectReceipt? effect = null;
        try
        {
            platform.BeginOperation(review, output);
            Phase("PreflightRequested");
            // When preflight is unsupported, the method returns before any write. Only result.json
            // is saved, with status UNSUPPORTED_UNQUALIFIED.
            if (!platform.Preflight(p.Activation, out string mode))
            {
                Phase("Unsupported", mode);
                var unsupported = new ExecutionResult(new LocalActivationReceipt(p.Id, p.Endpoint, p.Activation.Mechanism,
                    "UNSUPPORTED_UNQUALIFIED", sequenceStart, observedSequenceEnd, [.. journal.Phases],
                    platform.Source.Since(startNotice), Planner.ScopeHash(p.Before), true, null,
                    timing.Values.ToArray()), null, mode);
                Evidence.Save(Path.Combine(output, "result.json"), unsupported);
                return unsupported;
            }
            Phase("PreflightCompleted", mode);
            Phase("ImmediateCASRequested");
            var before = platform.Read(p.Endpoint);
            last = before;
            // Compare only the endpoint's consumed read scope. Unrelated global
            // graph revisions are evidence, not contention, and must not make the
            // praised phase-specific retirements race immediate CAS.
            Planner.CurrentBoot(p, before);
            // Both hashes are taken over the contract-scoped read. Any difference aborts before
            // the proof is retired or anything is mutated.
            Evidence.Require(Planner.ScopeHash(before, p.Contract) == Planner.ScopeHash(p.Before, p.Contract),
                "Immediate consumed-scope CAS changed; no write");
            platform.ValidatePrivate(p, true);
            platform.ValidateClassMigration(p);
            Phase("ImmediateCAS");
            ResourceJournal.RequireReceipts(before.Resources, p.Endpoint);
            // sequenceStart is replaced by the sequence returned from retirement, so the receipt
            // starts at the beginning of the owned window.
            sequenceStart = applicability.Retire(p.Endpoint, "Owned activation begins", p.Id).Sequence;
            Phase("ProofRetired");
            // Non-quiescent mutations are applied while the endpoint is still active. Quiescent
            // ones wait until the disable has been observed. Exactly one of the two
            // MutateAndCapture calls runs.
            if (!p.Mutation.Quiescent) { MutateAndCapture(); }
            Phase("DisableRequested");
            // disabled is set before the visibility call, so a failure during or after the call
            // still leads into the containment path.
            disabled = true;
            // A negative HRESULT means failure. The code is logged by DisableReturned before the
            // throw, so the journal keeps it.
            var r = platform.Visibility(p.Endpoint, false); Phase("DisableReturned", hr: r); if (r < 0) { throw new IOException("Disable HRESULT " + r); }
            // Waits up to three seconds for state 2. The containment path requires this same value
            // before it will enable again.
            platform.Observe(p.Endpoint, 2, TimeSpan.FromSeconds(3)); Phase("DisabledObserved");
            if (p.Mutation.Quiescent) { MutateAndCapture(); }
            Observe(platform.ReadDisabled(p), "Disabled", 2); Phase("DisabledScopeVerified");
            Phase("EnableRequested"); r = platform.Visibility(p.Endpoint, true); Phase("EnableReturned", hr: r); if (r < 0) { throw new IOException("Enable HRESULT " + r); }
            // active becomes true only after state 1 is observed, not when the enable call
            // returns.
            platform.Observe(p.Endpoint, 1, TimeSpan.FromSeconds(3)); active = true;
            observedSequenceEnd = applicability.Retire(p.Endpoint, "Owned endpoint returned; require fresh graph proof", p.Id).Sequence;
            Phase("ActiveObserved");
            last = platform.Read(p.Endpoint); Observe(last, "Active");
            Phase("AfterStateVerified");
            // When the open fails, the failure is recorded against the endpoint only if it is
            // still active, the HRESULT is not a timeout, and no Removed or SourceFailure notice
            // for this endpoint arrived during the run. An I/O or access error while recording is
            // logged, not thrown.
            if (CaptureOpenCheck.Applies(p))
            {
                Phase("CaptureOpenRequested");
                var open = platform.OpenCapture(p.Endpoint);
                Phase(CaptureOpenCheck.Phase(open), open.Detail, open.HResult);
                if (open.Outcome == CaptureOpenOutcome.Failed)
                {
                    bool stillActive;
                    // A failed state read counts as not active, so the open failure is not
                    // attributed.
                    try { stillActive = platform.State(p.Endpoint) == 1; }
                    catch (Exception error) when (error is IOException or COMException or InvalidOperationException) { stillActive = false; }
                    if (!stillActive || CaptureOpenCheck.Timeout(open.HResult) || platform.Source.Since(startNotice).Any(n => n.Endpoint == p.Endpoint &&
                            (n.Kind is NoticeKind.Removed or NoticeKind.SourceFailure)))
                    {
                        Phase("OpenFailureNotAttributable",
                            stillActive ? "Timeout or endpoint/source change during the check" : "Endpoint no longer Active");
                    }
                    else
                    {
                        try { platform.RecordOpenFailure(OpenFailures.From(p, open)); Phase("OpenFailureRecorded", p.Contract.Placement); }
                        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                        { Phase("OpenFailureNotRecorded", error.Message); }
                    }
                }
                // Runs for every outcome, after any attribution bookkeeping has been logged.
                CaptureOpenCheck.Require(open);
            }
            // Repeats the notice check over the whole run, after the capture check, before
            // resources are retired.
            Evidence.Require(!platform.Source.Since(startNotice).Any(n => n.Endpoint == p.Endpoint &&
                n.Kind is NoticeKind.Removed or NoticeKind.SourceFailure), "Endpoint disappeared/source coverage failed during activation");
            platform.RetireResources(p, s => Phase(s), null);
            Phase("ResourcesRetired");
            last = platform.Read(p.Endpoint); Observe(last, "Final");
            Phase("FinalConsumedScopeVerified");
            // An owner record is built only for Add/Replace-style kinds, not Remove. Permanent
            // displacement holds for Replace, or when the prior owner was already marked
            // permanent.
            if (p.Kind != OperationKind.Remove)
                owner = new EndpointOwner(p.Endpoint, p.Run, p.Generation, p.Use,
                    new ContractProvenance(CandidateClassMigration.RestorationBaseline(p), last.Contract, p.Contract),
                    platform.Resources(p.Endpoint), SharedAuthority.Borrow(last.Shared, p.Endpoint), "pending-effect-hash", p.Kind == OperationKind.Replace || p.Before.Owner?.PermanentDisplacement == true);
            Phase("DirectEffectKnown");
            // committed is set only after CommitResources returns. Any earlier failure reaches the
            // catch block with committed false.
            platform.CommitResources(p);
            committed = true;
        }
        catch (SimulatedCrash)
        {
            throw;
        }
        catch (Exception error)
        {
            failure = error.ToString();
            Phase("Failure", error.Message);
            // Rollback is attempted only for a quiescent mutation that started. If the endpoint
            // was already re-enabled, this path disables it first and notes that it must re-enable
            // it afterwards.
            if (mutation && p.Mutation.Quiescent)
            {
                try
                {
                    if (active)
                    {
                        rollbackEnableRequested = true;
                        applicability.Retire(p.Endpoint, "Precommit failure requires local foreign rollback", p.Id);
                        Phase("RollbackDisableRequested");
                        var rollbackDisable = platform.Visibility(p.Endpoint, false);
                        Phase("RollbackDisableReturned", hr: rollbackDisable);
                        if (rollbackDisable < 0)
                            throw new IOException("Rollback disable HRESULT " + rollbackDisable);
                        // active is cleared before the wait, so a timeout here leaves the endpoint
                        // treated as disabled by the containment path.
                        active = false;
                        platform.Observe(p.Endpoint, 2, TimeSpan.FromSeconds(3));
                        Phase("RollbackDisabledObserved");
                    }
                    Phase("RollbackRequested");
                    platform.Rollback(p, s => Phase(s));
                    Phase("RollbackCompleted");
                    // The endpoint is re-enabled only if this rollback path disabled it.
                    // rollbackEnableIssued stops the containment block from issuing a second
                    // enable.
                    if (rollbackEnableRequested)
                    {
                        Phase("RollbackEnableRequested");
                        rollbackEnableIssued = true;
                        var rollbackEnable = platform.Visibility(p.Endpoint, true);
                        Phase("RollbackEnableReturned", hr: rollbackEnable);
                        if (rollbackEnable < 0) throw new IOException("Rollback enable HRESULT " + rollbackEnable);
                        platform.Observe(p.Endpoint, 1, TimeSpan.FromSeconds(3));
                        active = true;
                        observedSequenceEnd = applicability.Retire(p.Endpoint, "Foreign rollback graph returned; prior transport retired", p.Id).Sequence;
                        Phase("RollbackActiveObserved");
                    }
                    // Restoration is validated only with the endpoint active. The
                    // CaptureOpenFailed flag tells the validator whether a failed open phase was
                    // logged.
                    if (active)
                    {
                        QuiescentRollback.ValidateRestored(p, platform.Read(p.Endpoint),
                            Path.Combine(output, "resource-journal"),
                            journal.Phases.Any(x => x.Phase == "CaptureOpenFailed"));
                        platform.ValidatePrivate(p, true);
                        restored = true;
                        Phase("ForeignBeforeRestored");
                    }
                }
                catch (Exception restoreError)
                {
                    Phase("RollbackFailed", restoreError.Message);
                }
            }
            // Containment requires three things: the external intent sequence is unchanged, the
            // state is exactly 2, and, if a disable was observed, the scope was verified or a
            // rollback completed. Example: Observe throws after DisabledObserved but before
            // DisabledScopeVerified, and no rollback ran, so the third check fails and
            // ContainmentUnavailable is recorded. If the disable wait instead timed out,
            // DisabledObserved is absent and the check passes vacuously.
            if (disabled && !active)
            {
                try
                {
                    Evidence.Require(platform.Read(p.Endpoint).ExternalIntentSequence == p.Before.ExternalIntentSequence,
                        "Concurrent external intent prevents automatic containment");
                    Evidence.Require(platform.State(p.Endpoint) == 2, "Endpoint not exactly Disabled; no speculative enable");
                    Evidence.Require(!journal.Phases.Any(x => x.Phase == "DisabledObserved") ||
                            journal.Phases.Any(x => x.Phase is "DisabledScopeVerified" or "RollbackCompleted"),
                        "Concurrent/unestablished disabled scope requires reviewed recovery");
                    // No enable is issued if the main path or the rollback already requested one.
                    if (!journal.Phases.Any(x => x.Phase == "EnableRequested") && !rollbackEnableIssued)
                    {
                        Phase("ContainmentEnableRequested");
                        var e = platform.Visibility(p.Endpoint, true);
                        Phase("ContainmentEnableReturned", hr: e);
                        if (e < 0) throw new IOException("Containment enable failed");
                        platform.Observe(p.Endpoint, 1, TimeSpan.FromSeconds(3));
                        active = true; observedSequenceEnd = applicability.Retire(p.Endpoint, "Containment return; proof retired", p.Id).Sequence; Phase("ActiveObserved");
                    }
                }
                catch (Exception visibilityError)
                {
                    Phase("ContainmentUnavailable", visibilityError.Message);
                }
            }
            // Covers a rollback that completed while the endpoint was disabled and that the
            // containment enable then made active.
            if (!restored && active && journal.Phases.Any(x => x.Phase == "RollbackCompleted"))
            {
                try
                {
                    QuiescentRollback.ValidateRestored(p, platform.Read(p.Endpoint),
                        Path.Combine(output, "resource-journal"),
                        journal.Phases.Any(x => x.Phase == "CaptureOpenFailed"));
                    platform.ValidatePrivate(p, true);
                    restored = true;
                    Phase("ForeignBeforeRestored");
                }
                catch (Exception postReturnError)
                {
                    Phase("RollbackPostReturnFailed", postReturnError.Message);
                }
            }
            // A recovery obligation is written whenever a mutation or disable happened without a
            // confirmed restore. It carries the last phase, whether the endpoint was left
            // disabled, the Before scope hash, the external intent sequence and the error message.
            if ((mutation || disabled) && !restored)
            {
                recovery = EngineReviewText.KnownRequiredAction(new RecoveryObligation(p.Endpoint, p.Id, journal.Phases.Last().Phase, mutation,
                    disabled && !active, "Fresh exact recovery review required; no mutation replay or global fallback",
                    Planner.ScopeHash(p.Before), p.Before.ExternalIntentSequence, new[] { error.Message }), "Engine.Recovery.Reason.FreshReview");
                Evidence.Save(Path.Combine(output, "recovery.json"), recovery);
            }
        }
        // Status precedence is committed, then recovery, then restored. NOT_EXECUTED_REPREPARE
        // remains for failures before any mutation or disable. The scope hash is taken from the
        // last state read.
        var local = new LocalActivationReceipt(p.Id, p.Endpoint, p.Activation.Mechanism,
            committed ? "COMPLETED_DIAGNOSTIC_NOT_ACQUIRED" : recovery is not null ? "RECOVERY_REQUIRED" :
            restored ? "ROLLED_BACK_UNCOMMITTED" : "NOT_EXECUTED_REPREPARE", sequenceStart, observedSequenceEnd,
            [.. journal.Phases], platform.Source.Since(startNotice), Planner.ScopeHash(last), true, recovery, timing.Values.ToArray());
        Evidence.Save(Path.Combine(output, "local-activation.json"), local);
        if (committed)
        {
            // The effect receipt describes the structural result of this transport.
            var appSeen = last.Shared.Consumers.Where(x => x != p.Endpoint).ToArray();
            // The effect receipt binds the plan hash and a digest of the saved local receipt.
            effect = new ActionEffectReceipt(p.Id, p.Endpoint, p.Kind, review.PlanHash, Evidence.Digest(local), last, owner,
                "STRUCTURAL_COMMIT_PROCESSING_NOT_VERIFIED", appSeen, DateTime.UtcNow);
            Evidence.Save(Path.Combine(output, "effect.json"), effect);
            timing.Mark("DirectReceiptPublished", "observed");
        }
        Evidence.Save(Path.Combine(output, "timing.json"), timing.Values);
        var result = new ExecutionResult(local, effect, failure);
        Evidence.Save(Path.Combine(output, "result.json"), result);
        return result;
        // Saves the snapshot and the invariant evaluation before RequireCompatible, so both files
        // exist even when it throws. Private and class-migration validation run only after the
        // invariants pass.
        void Observe(CurrentState current, string phase, int state = 1)
        {
            Evidence.Save(Path.Combine(output, "observed-" + phase + ".json"), current);
            var invariants = PostActivation.Evaluate(p, current, phase, state, platform.Source.Since(startNotice), resourceJournalPath: Path.Combine(output, "resource-journal"));
            Evidence.Save(Path.Combine(output, "invariants-" + phase + ".json"), invariants);
            invariants.RequireCompatible();
            platform.ValidatePrivate(p, false);
            platform.ValidateClassMigration(p);
        }

        // mutation is set before Apply, so a partial apply that throws still counts as a mutation
        // for rollback and recovery.
        void MutateAndCapture()
        {
            Phase("MutationRequested"); mutation = true;
            platform.Apply(p, s => Phase(s));
            Phase("MutationCompleted");
            qualification.Hit("AfterMutationBeforeActivation", review, output);
        }
    }
}
/// <summary>
/// Separated from other exceptions so that Execute rethrows it untouched.
/// </summary>
sealed class SimulatedCrash : Exception { public SimulatedCrash(string message) : base(message) { } }
/// <summary>
/// EquivalentConfig compares existence, values and children by their serialized form. Security is
/// compared only when the first tree's security is non-null.
/// </summary>
static class MutationVerification
{
    internal static void After(Plan p, CurrentState after, int expectedState = 1) =>
        PostActivation.Evaluate(p, after, "Current", expectedState).RequireCompatible();
    internal static bool EquivalentConfig(Tree a, Tree b) => a.Exists == b.Exists &&
        Evidence.Serialize(a.Values) == Evidence.Serialize(b.Values) &&
        Evidence.Serialize(a.Children) == Evidence.Serialize(b.Children) &&
        (a.Security is null || a.Security == b.Security);
}
/// <summary>
/// Returns a new contract state and leaves its input unchanged. Value edits go to Fx or Properties
/// and tree edits go to Config or the prior provider's Config, each chosen by exact path. Example:
/// a value at the endpoint's properties path updates Properties, and any other path throws.
/// </summary>
static class MutationProjection
{
    internal static ContractState Apply(ContractState s, Mutation m)
    {
        var fx = s.Snapshot.Fx; var props = s.Properties; var config = s.Snapshot.Config;
        PriorProviderSurface? prior = s.Snapshot.PriorProvider;
        foreach (var e in m.Values)
        {
            if (e.Path == Structural.Fx(s.Snapshot.Endpoint))
                fx = Evidence.Set(fx, e.Name, e.After);
            else if (e.Path == EffectPolicyIntent.PropertiesPath(s.Snapshot.Endpoint))
                props = Evidence.Set(props, e.Name, e.After);
            else throw new IOException("Out-of-scope value mutation");
        }
        foreach (var e in m.Trees)
            if (e.Path == Structural.Config(s.Snapshot.Endpoint)) config = e.After;
            else
            {
                // A non-Config tree edit is accepted only when a prior provider exists and the
                // path is its generation Config.
                Evidence.Require(prior is not null && e.Path == PriorGeneration.Config(s.Snapshot.Endpoint),
                    "Out-of-scope tree mutation");
                prior = prior with { Config = e.After };
            }
        return s with { Snapshot = s.Snapshot with { Fx = fx, Config = config, PriorProvider = prior }, Properties = props };
    }
}
