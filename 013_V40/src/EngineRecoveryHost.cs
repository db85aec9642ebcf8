/*
 * Prepares an engine recovery and later carries it out as two separate steps, and separately
 * reports whether an endpoint has an unresolved operation. Prepare opens the engine from a list of
 * input profiles, asks it to prepare a recovery, and saves a gate record holding the prepared
 * recovery, the engine options and hashes of the files involved. Worker reloads that record,
 * checks its digest and every pinned hash, rebuilds the prepared recovery and runs it. Read looks
 * for started action files that have no matching closed file and turns what it finds into a
 * recovery state.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace V40;

/// <summary>
/// A JSON-friendly copy of a prepared recovery; the two optional members are left out of the
/// written JSON when null.
/// </summary>
internal record EngineRecoveryEnvelope(
    Review Original,
    Review Restoration,
    OperationRecoveryAuthority Authority,
    FilePin[] EvidencePins,
    string FailedDirectory,
    string CurrentScope,
    string Mode,
    string Attempt,
    RecoveryReview EnableReview,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] FilePin? ReconstructedRetirement = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ResourceAuthority[]? PriorCreated = null)
{
    /// <summary>
    /// Copies the constructor fields and the three init-only members, so Token can rebuild an equal
    /// prepared recovery.
    /// </summary>
    internal static EngineRecoveryEnvelope From(PreparedEngineRecovery r) =>
        new(r.Original, r.Restoration, r.Authority, r.EvidencePins, r.FailedDirectory, r.CurrentScope, r.Mode, r.Attempt,
            r.EnableReview, r.ReconstructedRetirement, r.PriorCreated);
    internal PreparedEngineRecovery Token()
    {
        // Rejects any Mode outside these seven values before the token is rebuilt.
        Evidence.Require(Mode is "CompleteForget" or "Publication" or "Restoration" or "EnableKnownMutation" or "EnableUnwrittenCandidate" or "CompleteActiveRemoval" or "RestorePriorProviderPrecommit", "Unknown Recovery envelope mode");
        return new PreparedEngineRecovery(Original, Restoration, Authority, EvidencePins, FailedDirectory, CurrentScope, Mode, Attempt)
        {
            EnableReview = EnableReview,
            ReconstructedRetirement = ReconstructedRetirement,
            PriorCreated = PriorCreated
        };
    }
}
/// <summary>
/// Worker hashes this whole record and compares the result with the envelope_sha256 written by
/// Prepare.
/// </summary>
internal record EngineRecoveryHostGate(EngineRecoveryEnvelope Recovery, EngineOptions Options, FilePin[] Pins);
internal static class EngineRecoveryHost
{
    /// <summary>
    /// The input list is a JSON array of profile paths, and every profile must name the same
    /// StateDirectory.
    /// </summary>
    internal static void Prepare(string inputList, string endpoint, string output)
    {
        var paths = Evidence.Read<string[]>(inputList);
        var profiles = paths.Select(p => (path: p, input: Evidence.Read<WindowsInputs>(p))).ToArray();
        // An empty list also fails here, because Length must be above zero.
        Evidence.Require(profiles.Length > 0 &&
            profiles.All(p => p.input.StateDirectory == profiles[0].input.StateDirectory),
            "Recovery application composition differs");
        // Maps each QualifiedEndpoint to its profile path with ordinal comparison; two profiles
        // with the same endpoint make ToDictionary throw.
        var options = new EngineOptions(profiles[0].input.StateDirectory, profiles.ToDictionary(
            p => p.input.QualifiedEndpoint,
            p => p.path,
            StringComparer.Ordinal));
        using var engine = NorreVioEngine.Open(options);
        // Bootstrap must finish before PrepareRecover is called; Worker keeps the same order.
        engine.Bootstrap.GetAwaiter().GetResult();
        var prepared = engine.PrepareRecover(endpoint, output);
        // Pins the engine binaries, the list file and each profile file by full path and hash, so
        // Worker can refuse if any of them changed in between.
        var pins = EngineOperations.BinaryPins()
            .Concat([new FilePin(Path.GetFullPath(inputList), Evidence.FileHash(inputList))])
            .Concat(paths.Select(p => new FilePin(Path.GetFullPath(p), Evidence.FileHash(p)))).ToArray();
        var gate = new EngineRecoveryHostGate(EngineRecoveryEnvelope.From(prepared), options, pins);
        Evidence.Save(Path.Combine(output, "engine-recovery-review.json"), gate);
        // Writes a summary next to the review record; envelope_sha256 is the value Worker expects
        // as its hash argument.
        Evidence.Save(Path.Combine(output, "gate.json"), new { status = "PREPARED_NOT_EXECUTED", envelope_sha256 = Evidence.Digest(gate), token = prepared.Attempt, profile = prepared.Endpoint, mode = prepared.Mode, review_text = prepared.ReviewText, maintenance_mode = false, write_through_containment_verified = false });
    }
    internal static void Worker(string gatePath, string hash)
    {
        var gate = Evidence.Read<EngineRecoveryHostGate>(gatePath);
        // Any change to the saved gate after preparation, including the options or the pins,
        // changes the digest and stops the run here.
        Evidence.Require(Evidence.Digest(gate) == hash, "Recovery host envelope changed");
        foreach (var pin in gate.Pins) Evidence.Require(Evidence.FileHash(pin.Path) == pin.Sha256, "Recovery host composition changed");
        var prepared = gate.Recovery.Token();
        // Each attempt gets its own directory beside the gate file, for example
        // operation-<Attempt>.
        var directory = Path.Combine(Path.GetDirectoryName(gatePath)!, "operation-" + prepared.Attempt);
        // The observation is declared before the engine, so it is disposed after the engine.
        using var observation = new PassiveObservation(Path.Combine(directory, "passive-observation.json"));
        using var engine = NorreVioEngine.Open(gate.Options);
        engine.Bootstrap.GetAwaiter().GetResult();
        var result = engine.Recover(prepared, directory);
        // The result is saved before the usability check, so an unusable result still leaves its
        // record on disk.
        Evidence.Save(Path.Combine(directory, "engine-result.json"), result);
        Evidence.Require(result.Usable, "Engine Recovery did not produce a usable successor");
    }
}
internal static class EngineRecoveryPresentation
{
    internal static EngineRecoveryState Read(string directory, string endpoint, int? currentState = null) { try {
        var root = Path.Combine(directory, "actions", Core.GuidOf(endpoint));
        // A file such as x.started.json counts as open only while x.closed.json is missing.
        var starts = Directory.Exists(root) ? Directory.EnumerateFiles(root, "*.started.json").Where(p => !File.Exists(p.Replace(".started.json", ".closed.json"))).ToArray() : [];
        if (starts.Length == 0) return EngineReviewText.RecoveryState(new(endpoint, "None", null, "None", "No unresolved operation"), "Engine.Recovery.Reason.None");
        Evidence.Require(starts.Length == 1, "Multiple reservations require explicit reconciliation");
        var node = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(starts[0]))!;
        var operation = (string)node["Id"]!;
        var evidence = (string)node["Evidence"]!;
        Evidence.Require((string)node["Endpoint"]! == endpoint, "Recovery reservation identity differs");
        var packageState = NorreVioEngine.PackageRecoveryDetails(endpoint, evidence);
        // Package recovery details take precedence over the review-based checks below when the
        // engine returns them.
        if (packageState is not null) { Evidence.Require(packageState.Operation == operation, "Package Recovery reservation differs"); return packageState; }
        var original = Evidence.Read<Review>(Path.Combine(evidence, "review.json"));
        Planner.VerifyContinuation(original);
        Evidence.Require(original.Plan.Id == operation && original.Plan.Endpoint == endpoint, "Owned Recovery review identity differs");
        if (original.Plan.Kind == OperationKind.Forget)
            return EngineReviewText.RecoveryState(new(endpoint, "Required", operation, "BeforeDirectEffect", "Complete the interrupted Forget of this absent endpoint") { CanPrepareReview = true }, "Engine.Recovery.Reason.CompleteForget");
        // A non-null direct continuation means the effect already happened, so only publication is
        // left and nothing is replayed.
        if (RecoveryContinuation.Direct(directory, endpoint, operation, evidence) is not null)
            return EngineReviewText.RecoveryState(new(endpoint, "Required", operation, "AfterDirectEffect", "Complete publication/A7 without mutation replay") { CanPrepareReview = true }, "Engine.Recovery.Reason.Publication");
        var obligation = OperationJournal.InspectInterrupted(evidence);
        var phases = OperationJournal.PhaseFiles(evidence).Select(OperationJournal.ReadPhase).ToArray();
        // Counts as mutated only when a mutation completed and no rollback completed afterwards.
        var mutated = phases.Any(p => p.Phase == "MutationCompleted") && !phases.Any(p => p.Phase == "RollbackCompleted");
        var disabledBeforeWrite = QuiescentRollback.Integrate(original.Plan) && new ResourceJournal(original, evidence).NoWriteIntents;
        // Flags a Remove that retires a Created resource whose creation receipt file no longer
        // exists.
        var missingRemoveReceipt = original.Plan.Kind == OperationKind.Remove && original.Plan.Mutation.Resources.Any(r =>
            r.Action == "Retire" && r.Before is { Provenance: ProvenanceKind.Created, CreationReceipt: not null } && !File.Exists(r.Before.CreationReceipt.Path));
        var reason = obligation?.RequiredAction ?? "Exact evidence reconstruction required; no replay";
        var shownReason = EngineReviewText.RequiredActionText(obligation, "Engine.Recovery.Reason.EvidenceReconstruction", "Exact evidence reconstruction required; no replay");
        if (missingRemoveReceipt) { reason += "; original Created-resource receipt unavailable. Separate explicitly reconstructed retirement authority requires fresh exact Recovery review; normal actions remain unavailable."; shownReason = EngineReviewText.MissingRecoveryReceipt(reason, shownReason); }
        // A review can be prepared only when an interrupted obligation exists and the plan
        // supports prior-provider recovery, the mutation stands, or the resource may be disabled
        // and no write intents were journaled. When prior-provider recovery applies and a current
        // state is given, re-enable intent is required only for state 2.
        return EngineReviewText.RecoveryState(new(
            endpoint, "Required", operation, "BeforeDirectEffect", reason)
            { CanPrepareReview = obligation is not null && (PriorProviderRecovery.Supports(original.Plan) || mutated || (obligation.MayBeDisabled && disabledBeforeWrite)),
              RequiresReenableIntent = PriorProviderRecovery.Supports(original.Plan) && currentState is int s
                ? s == 2
                : obligation?.MayBeDisabled ?? false,
              RequiresReconstructedResourceRetirement = missingRemoveReceipt }, shownReason);
    } catch (Exception ex) when (ex is IOException or InvalidOperationException or JsonException or ArgumentException) {
        // Listed I/O, state, JSON and argument failures become an Unresolved state carrying the
        // exception message instead of propagating.
        return new(endpoint, "Unresolved", null, "Unknown", ex.Message);
    } }
}
