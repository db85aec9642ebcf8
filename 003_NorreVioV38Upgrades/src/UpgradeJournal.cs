/*
 * Keeps one upgrade operation as write-once JSON files in a directory and checks each lifecycle
 * step against what is already there. Prepare writes plan.json and BeforeMutation writes
 * mutation-started.json. RecordReconstruction adds reconstruction-N.json files with rising epochs.
 * Exactly one closure.json then ends the operation: ClosePrewrite (NoMutation), Commit (Committed,
 * followed by revision.json) or Restored. Recovery reads which files exist and their contents to
 * name the next safe action.
 */
using System.Collections.Immutable;
using System.Text.Json;
using NorreVio.V38.Foundation;

namespace NorreVio.V38.Upgrades;

public sealed class UpgradeJournal(string directory) {
    public string DirectoryPath { get; } = Path.GetFullPath(directory);
    public sealed record WriteStart(string PlanHash); // mutation begins only after the pre-write plan exists
    public sealed record RestorationProof(string OperationId, string PlanHash, Surface Restored, Artifact CanonicalResult);

    private Artifact Append<T>(string name, T value) {
        // Names must be bare filenames ending in .json; once closure.json exists only
        // revision.json may still be added.
        Integrity.Require(Path.GetFileName(name) == name && name.EndsWith(".json", StringComparison.Ordinal),
            "Literal journal filename required"); Integrity.Require(!Has("closure.json") || name == "revision.json", "Closed operation is immutable");
        ObservationReadCycle.InvalidateForWrite(); // a journal write ends reuse of the current read cycle
        Directory.CreateDirectory(DirectoryPath); var location = Path.Combine(DirectoryPath, name);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        // CreateNew fails if the file already exists, so each journal entry is written at most
        // once; Flush(true) asks for the bytes to reach disk before the artifact is returned.
        using var file = new FileStream(location, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        file.Write(bytes); file.Flush(true); return Artifact.At(location); }
    private Artifact At(string name) => Artifact.At(Path.Combine(DirectoryPath, name));
    private bool Has(string name) => File.Exists(Path.Combine(DirectoryPath, name));

    /// <summary>
    /// The epoch comes from each file's contents, not its name; with epochs 1 and 3 recorded this
    /// gives 3, and 0 when the directory or files are absent.
    /// </summary>
    private long LatestEpoch() => !Directory.Exists(DirectoryPath) ? 0 : Directory.GetFiles(DirectoryPath, "reconstruction-*.json")
        .Select(path => Artifact.At(path).Read<Reconstruction>().Epoch).DefaultIfEmpty(0).Max();

    public Artifact RecordReconstruction(Reconstruction reconstruction) {
        // The epoch must be strictly above the latest: with latest 2, epoch 2 is rejected and
        // epoch 3 is written as reconstruction-3.json.
        var plan = At("plan.json").Read<Plan>(); Integrity.Require(Has("mutation-started.json") && reconstruction.OperationId == plan.OperationId &&
            reconstruction.PlanHash == UpgradeAuthority.Hash(plan) && reconstruction.Epoch > LatestEpoch(), "Reconstruction identity/epoch is stale");
        return Append($"reconstruction-{reconstruction.Epoch}.json", reconstruction); }

    public Artifact Prepare(Origin origin, Resolution predecessor, Plan plan, Observation fresh) {
        UpgradeAuthority.ValidatePlan(origin, predecessor, plan, fresh); return Append("plan.json", plan);
    }

    public void BeforeMutation(Origin origin, Resolution predecessor, Observation fresh) {
        // The stored plan is revalidated against a fresh observation just before mutation is
        // marked as started.
        var plan = At("plan.json").Read<Plan>(); UpgradeAuthority.ValidatePlan(origin, predecessor, plan, fresh);
        Integrity.Require(!Has("closure.json"), "Operation already closed"); Append("mutation-started.json", new WriteStart(UpgradeAuthority.Hash(plan)));
    }

    public Artifact ClosePrewrite(Observation current) {
        var plan = At("plan.json").Read<Plan>();
        // Allowed only while nothing was marked as started and the surface still equals the plan's
        // before state; the closure carries epoch 0 and no proofs.
        Integrity.Require(!Has("mutation-started.json") && !current.ForeignOrRecovery && current.Surface == plan.Before,
            "Not a clean prewrite closure");
        return Append("closure.json", new Closure(1, UpgradeAuthority.Hash(plan), "NoMutation",
            0, ImmutableArray<Artifact>.Empty, true));
    }

    public Artifact Commit(long epoch, IEnumerable<Artifact> proofs, Observation current, bool containmentClosed) {
        var planArtifact = At("plan.json"); var plan = planArtifact.Read<Plan>();
        // Dependents are compared after ordering, so listing order does not matter, only
        // membership.
        Integrity.Require(Has("mutation-started.json") && !Has("closure.json") && containmentClosed &&
            !current.ForeignOrRecovery && current.Surface == plan.After && UpgradeAuthority.Ordered(current.Dependents).SequenceEqual(UpgradeAuthority.Ordered(plan.Dependents)), "Commit barrier/CAS incomplete");
        var start = At("mutation-started.json").Read<WriteStart>(); Integrity.Require(start.PlanHash == UpgradeAuthority.Hash(plan), "Mutation belongs to another sealed plan");
        var final = At($"reconstruction-{epoch}.json").Read<Reconstruction>();
        // The named epoch must be the newest recorded one, and that reconstruction must belong to
        // this plan and report success.
        Integrity.Require(epoch == LatestEpoch() && final.OperationId == plan.OperationId && final.PlanHash == UpgradeAuthority.Hash(plan) &&
            final.Succeeded && final.Epoch == epoch, "Required final reconstruction authority absent"); var p = ImmutableArray.ToImmutableArray(proofs);
        // closure.json is written before revision.json; if the revision write does not happen,
        // RecoverCommittedPublication can add it later, which is why Append exempts revision.json.
        UpgradeAuthority.ValidateProofs(plan, epoch, p); var closureArtifact = Append("closure.json", new Closure(1, UpgradeAuthority.Hash(plan), "Committed", epoch, p, true, At($"reconstruction-{epoch}.json")));
        return PublishRevision(planArtifact, plan, closureArtifact); }

    private Artifact PublishRevision(Artifact planRef, Plan plan, Artifact closure) =>
        Append("revision.json", new Revision(1, plan.OriginHash, plan.PredecessorHash, planRef, closure));

    public Artifact RecoverCommittedPublication() {
        var planArtifact = At("plan.json"); var plan = planArtifact.Read<Plan>();
        var closureArtifact = At("closure.json"); var closure = closureArtifact.Read<Closure>();
        Integrity.Require(closure.Disposition == "Committed" && closure.ContainmentClosed &&
            closure.PlanHash == UpgradeAuthority.Hash(plan), "No authoritative committed closure");
        UpgradeAuthority.ValidateClosure(plan, closure);
        // An existing revision must equal the expected record exactly, or the guard fails.
        if (!Has("revision.json")) { return PublishRevision(planArtifact, plan, closureArtifact); }
        var ref0 = At("revision.json");
        Integrity.Require(ref0.Read<Revision>() == new Revision(1, plan.OriginHash, plan.PredecessorHash,
            planArtifact, closureArtifact), "Corrupt committed publication"); return ref0;
    }

    public Artifact Restored(Observation current, Artifact restorationProof) {
        var plan = At("plan.json").Read<Plan>(); var proof = restorationProof.Read<RestorationProof>();
        // The restoration proof's canonical result must be JSON whose "passed" property is the
        // boolean true.
        using var result = JsonDocument.Parse(proof.CanonicalResult.Bytes());
        Integrity.Require(Has("mutation-started.json") && !Has("closure.json") && !current.ForeignOrRecovery &&
            current.Surface == plan.Before && proof.OperationId == plan.OperationId && proof.PlanHash == UpgradeAuthority.Hash(plan) &&
            proof.Restored == plan.Before && UpgradeAuthority.Ordered(current.Dependents).SequenceEqual(UpgradeAuthority.Ordered(plan.Dependents)) && result.RootElement.GetProperty("passed").GetBoolean(), "Exact rollback not proven");
        return Append("closure.json", new Closure(1, UpgradeAuthority.Hash(plan), "Restored", 0, ImmutableArray.Create(restorationProof), true));
    }

    /// <summary>
    /// Returns "NoOperation", "CommittedPublishIfNeeded", "CleanTerminal", "ClosePrewrite" or
    /// "SharedRecoveryRequired".
    /// </summary>
    public string Recovery(Observation current) {
        if (!Has("plan.json")) { return "NoOperation"; }
        var plan = At("plan.json").Read<Plan>();
        if (Has("closure.json")) {
            var c = At("closure.json").Read<Closure>();
            Integrity.Require(c.Schema == 1 && c.PlanHash == UpgradeAuthority.Hash(plan) && c.ContainmentClosed, "Corrupt closure");
            if (c.Disposition == "Committed") {
                Integrity.Require(Has("mutation-started.json") &&
                    At("mutation-started.json").Read<WriteStart>().PlanHash == UpgradeAuthority.Hash(plan) && c.Epoch == LatestEpoch(), "Committed journal has missing mutation authority or stale proof epoch");
                UpgradeAuthority.ValidateClosure(plan, c);
                // A committed journal only asks for publication when the observed surface already
                // matches the plan's after state.
                return current.Surface == plan.After && !current.ForeignOrRecovery ? "CommittedPublishIfNeeded" : "SharedRecoveryRequired"; }
            if (c.Disposition == "NoMutation") { Integrity.Require(!Has("mutation-started.json") && c.Proofs.IsEmpty && c.Epoch == 0, "False prewrite closure"); }
            if (c.Disposition == "Restored") {
                Integrity.Require(Has("mutation-started.json") && c.Proofs.Length == 1 && c.Epoch == 0, "Missing restoration");
                var p = c.Proofs[0].Read<RestorationProof>(); using var result = JsonDocument.Parse(p.CanonicalResult.Bytes());
                Integrity.Require(p.PlanHash == UpgradeAuthority.Hash(plan) && p.OperationId == plan.OperationId && p.Restored == plan.Before &&
                    result.RootElement.GetProperty("passed").GetBoolean(), "Corrupt restoration proof"); }
            // Any disposition other than the three checked above skips those checks and yields
            // "SharedRecoveryRequired".
            return c.Disposition is "Restored" or "NoMutation" && current.Surface == plan.Before && !current.ForeignOrRecovery
                ? "CleanTerminal" : "SharedRecoveryRequired"; }
        // Without a closure, any started mutation needs shared recovery; otherwise a clean
        // before-state can still be closed as prewrite.
        return Has("mutation-started.json") ? "SharedRecoveryRequired" : current.Surface == plan.Before && !current.ForeignOrRecovery ? "ClosePrewrite" : "SharedRecoveryRequired"; }
}
