/*
 * Works out, from a failed worker directory, which reviewed value writes, tree writes and resource
 * creations an uncommitted Integrate actually made. It checks that claim against the original
 * sealed review and against pinned evidence files, then seals a Remove-kind plan that reverts only
 * those writes and retires only those created resources. Prepare runs reconstruction, the
 * reservation check, a current-state read, preflight and planning, then saves a RestorationGate
 * without executing it. Worker later reloads that gate and requires the hash it is given to match
 * the gate's digest, which Prepare records as ReviewHash. It then checks for an administrator
 * token, validates again and executes the review inside a recovery reservation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.Json.Nodes;

namespace V40;

/// <summary>
/// The sealed review of an operation-scoped restoration, together with the recovery
/// authority and the original reservation it was prepared against.
/// </summary>
internal record RestorationGate(Review Review, OperationRecoveryAuthority Authority, FilePin OriginalReservation,
    string Inputs, string Mode);

/// <summary>
/// Reconstructs what an uncommitted ordinary Integrate wrote, prepares a reviewed plan that
/// restores only those writes and created resources, and executes that plan.
/// </summary>
internal static class OperationRecovery
{
    /// <summary>
    /// Records the full path together with the file's current hash, so any later hash comparison
    /// fails if the file changes after this moment.
    /// </summary>
    private static FilePin Pin(string path) => new(Path.GetFullPath(path), Evidence.FileHash(path));

    /// <summary>
    /// Re-derives every claim in the authority from the original review and the pinned files.
    /// Reconstruct, RestorePlan and Worker all call it, so a stale or edited authority is rejected
    /// at each of those stages.
    /// </summary>
    internal static void ValidateAuthority(OperationRecoveryAuthority authority)
    {
        // The review file must still match its pinned hash before it is read; otherwise the Plan
        // used for every comparison below could differ from what was sealed.
        Evidence.Require(Evidence.FileHash(authority.OriginalReview.Path) == authority.OriginalReview.Sha256,
            "Original review changed");
        Review review = Evidence.Read<Review>(authority.OriginalReview.Path);
        Planner.VerifyContinuation(review);
        Evidence.Require(authority.OriginalOperation == review.Plan.Id && authority.Endpoint == review.Plan.Endpoint,
            "Recovery identity mismatch");
        foreach (FilePin pin in authority.Evidence)
        {
            Evidence.Require(Evidence.FileHash(pin.Path) == pin.Sha256, "Recovery phase evidence changed");
        }
        // Each claimed value write must be one of the reviewed value edits, matched through the
        // ValueEdit equality that Contains uses.
        foreach (ValueEdit value in authority.WrittenValues)
        {
            Evidence.Require(review.Plan.Mutation.Values.Contains(value), "Recovery claims an unreviewed value write");
        }
        // Tree edits are matched by their serialized form rather than by equality, so any field
        // difference rejects the claim.
        foreach (TreeEdit tree in authority.WrittenTrees)
        {
            Evidence.Require(review.Plan.Mutation.Trees.Any(x => Evidence.Serialize(x) == Evidence.Serialize(tree)),
                "Recovery claims an unreviewed tree write");
        }
        foreach (ResourceAuthority created in authority.Created)
        {
            // A created resource counts only if this operation created it, it carries a receipt,
            // and the review planned a Create at the same path with no prior state.
            Evidence.Require(created.Provenance == ProvenanceKind.Created
                && created.CreatorOperation == authority.OriginalOperation
                && created.CreationReceipt != null
                && review.Plan.Mutation.Resources.Any(x => x.Path == created.Path && x.Action == "Create" && x.Before == null),
                "Recovery resource attribution differs");
            // The receipt is read again and must serialize identically to the authority entry, so
            // an entry cannot claim more than its receipt records.
            Evidence.Require(Evidence.Serialize(ResourceJournal.ReadCreated(created.CreationReceipt, authority.Endpoint,
                    authority.OriginalOperation)) == Evidence.Serialize(created),
                "Creation receipt differs from Recovery authority");
        }
    }

    internal static OperationRecoveryAuthority Reconstruct(RecoveryRequest request, string output)
    {
        Evidence.Require(Evidence.FileHash(request.OriginalReview.Path) == request.OriginalReview.Sha256,
            "Original review pin changed");
        Review review = Evidence.Read<Review>(request.OriginalReview.Path);
        Planner.VerifyContinuation(review);
        Plan plan = review.Plan;
        // Restricts recovery to an Integrate whose plan had no prior owner and whose failed
        // directory holds no effect.json.
        Evidence.Require(plan.Kind == OperationKind.Integrate && plan.Before.Owner == null
            && !File.Exists(Path.Combine(request.FailedDirectory, "effect.json")),
            "This Recovery restores uncommitted ordinary Integrate only");

        string workerReview = Path.Combine(request.FailedDirectory, "review.json");
        // The failed worker's own copy of the review must have the same digest as the pinned
        // original.
        Evidence.Require(Evidence.Digest(Evidence.Read<Review>(workerReview)) == Evidence.Digest(review),
            "Failed worker review differs");

        string startedPath = Path.Combine(request.FailedDirectory, "started.json");
        // The started receipt is read as loose JSON. A missing key yields null, which fails the
        // comparison rather than throwing.
        JsonNode started = JsonNode.Parse(File.ReadAllText(startedPath))!;
        Evidence.Require(started["operation"]?.GetValue<string>() == plan.Id
            && started["endpoint"]?.GetValue<string>() == plan.Endpoint
            && started["planHash"]?.GetValue<string>() == review.PlanHash,
            "Started receipt identity/seal differs");

        string[] phaseFiles = OperationJournal.PhaseFiles(request.FailedDirectory);
        PhaseEvidence[] phases = phaseFiles.Select(OperationJournal.ReadPhase).ToArray();
        // Collects a pin for every file the reconstruction relies on. The list becomes the
        // authority's Evidence, which ValidateAuthority rechecks by hash.
        List<FilePin> evidence = new() { request.OriginalReview, Pin(workerReview), Pin(startedPath) };
        evidence.AddRange(phaseFiles.Select(Pin));

        string resultPath = Path.Combine(request.FailedDirectory, "result.json");
        // result.json is optional. When it is present, it must belong to this operation, report no
        // effect and carry a recovery status.
        if (File.Exists(resultPath))
        {
            ExecutionResult result = Evidence.Read<ExecutionResult>(resultPath);
            Evidence.Require(result.Effect == null && result.Activation.Operation == plan.Id
                && result.Activation.Endpoint == plan.Endpoint && result.Activation.Recovery != null,
                "Original result is not this unresolved operation");
            evidence.Add(Pin(resultPath));
        }

        // Requires both the ImmediateCAS and MutationRequested phases, and rejects the directory
        // if a rollback or a direct effect was already recorded.
        Evidence.Require(phases.Any(x => x.Phase == "ImmediateCAS")
            && phases.Any(x => x.Phase == "MutationRequested")
            && !phases.Any(x => x.Phase is "RollbackCompleted" or "DirectEffectKnown"),
            "No attributable mutation or conflicting completed outcome");

        string journal = Path.Combine(request.FailedDirectory, "resource-journal");
        // A missing journal directory gives an empty list, so nothing counts as written unless
        // MutationCompleted is present.
        string[] journalFiles = Directory.Exists(journal)
            ? Directory.EnumerateFiles(journal, "*.json").ToArray()
            : Array.Empty<string>();
        evidence.AddRange(journalFiles.Select(Pin));

        // Pulls the Result.Edit JSON out of each registry write result; a file lacking those keys
        // throws on the null-forgiving indexers.
        string[] writeResults = journalFiles
            .Where(x => x.EndsWith("-RegistryWriteResult.json", StringComparison.Ordinal))
            .Select(x => JsonNode.Parse(File.ReadAllText(x))!["Result"]!["Edit"]!.ToJsonString())
            .ToArray();
        bool complete = phases.Any(x => x.Phase == "MutationCompleted");

        // With MutationCompleted, every planned value counts as written. Otherwise a value counts
        // only if its serialized form deep-equals a journaled edit.
        ValueEdit[] writtenValues = plan.Mutation.Values
            .Where(v => complete || writeResults.Any(r =>
                JsonNode.DeepEquals(JsonNode.Parse(r), JsonNode.Parse(Evidence.Serialize(v)))))
            .ToArray();
        TreeEdit[] writtenTrees = plan.Mutation.Trees
            .Where(v => complete || writeResults.Any(r =>
                JsonNode.DeepEquals(JsonNode.Parse(r), JsonNode.Parse(Evidence.Serialize(v)))))
            .ToArray();
        // && binds tighter than ||, so without completion every planned value and tree must be
        // journaled. Example: 3 planned values with 2 journaled gives writtenValues of length 2,
        // which fails here.
        Evidence.Require(complete || writtenValues.Length == plan.Mutation.Values.Length
            && writtenTrees.Length == plan.Mutation.Trees.Length,
            "Partial Registry write outcome needs a narrower explicit reconciliation; no guessed restore");

        List<ResourceAuthority> created = new();
        // For each planned Create, the receipt file named "created-" plus the digest of the path
        // is used directly when the journal holds it.
        foreach (ResourceEdit edit in plan.Mutation.Resources.Where(r => r.Action == "Create"))
        {
            string? receipt = journalFiles.FirstOrDefault(f =>
                Path.GetFileName(f) == "created-" + Evidence.Digest(edit.Path) + ".json");
            if (receipt != null)
            {
                created.Add(ResourceJournal.ReadCreated(Pin(receipt), plan.Endpoint, plan.Id));
                continue;
            }

            // Without a receipt, creation is inferred only in one case: the mutation completed,
            // the plan has exactly one Create, exactly one ResourceCreated phase is recorded, and
            // the path was absent beforehand. Example: two Creates with one receipt missing fail
            // here.
            Evidence.Require(complete
                && plan.Mutation.Resources.Count(r => r.Action == "Create") == 1
                && phases.Count(x => x.Phase == "ResourceCreated") == 1
                && plan.Before.Resources.All(r => r.Path != edit.Path)
                && edit.Before == null
                && edit.Payload != null,
                "Creation completion ambiguous; intent does not prove creation");
            // The payload must still match its pin, and the file now at the target path must have
            // the same stable hash as that payload.
            Evidence.Require(Evidence.FileHash(edit.Payload.Path) == edit.Payload.Sha256
                && File.Exists(edit.Path)
                && IpcResources.StableHash(edit.Path) == IpcResources.StableHash(edit.Payload.Path),
                "Current created payload/body mismatch");

            string directory = Path.GetDirectoryName(edit.Path)!;
            // Builds the authority from the file as it exists now, with this operation as creator.
            // The receipt pin stays null until the reconstructed receipt is saved.
            ResourceAuthority authority = new(edit.Path, ProvenanceKind.Created, IpcResources.StableHash(edit.Path),
                new FileInfo(edit.Path).Length, null, Array.Empty<string>(), IpcResources.Identity(edit.Path), null, plan.Id);
            // The substitute receipt marks the parent directory to be retained and embeds the
            // evidence pins gathered up to this point.
            ResourceCreationResult reconstructed = new(plan.Id, review.PlanHash, plan.Endpoint, authority,
                new[]
                {
                    new DirectoryObservation(directory, true, IpcResources.Identity(directory),
                        "UNKNOWN_CREATION_ATTRIBUTION_RETAIN")
                },
                FileSecurity.GetAccessControlSafe(edit.Path), DateTime.UtcNow,
                "RECONSTRUCTED_FROM_COMPLETED_OPERATION_NO_COMMITTED_OWNER", evidence.ToArray());
            string reconstructedPath = Path.Combine(output, "reconstructed-" + Evidence.Digest(edit.Path) + ".json");
            Evidence.Save(reconstructedPath, reconstructed);
            // Points CreationReceipt at the saved reconstructed file, so ValidateAuthority reads
            // that file as the creation receipt.
            created.Add(authority with { CreationReceipt = Pin(reconstructedPath) });
        }

        // resource-authority.json is written only after validation passes. Reconstructed receipts
        // saved in the loop remain in output even if validation fails.
        OperationRecoveryAuthority recovery = new(plan.Id, plan.Endpoint, request.OriginalReview, evidence.ToArray(),
            writtenValues, writtenTrees, created.ToArray(), "OPERATION_SIDE_EFFECT_RESPONSIBILITY_NOT_ENDPOINT_OWNERSHIP");
        ValidateAuthority(recovery);
        Evidence.Save(Path.Combine(output, "resource-authority.json"), recovery);
        return recovery;
    }

    /// <summary>
    /// Builds the inverse mutation against the live state and seals it. Each step fails rather than
    /// overwriting anything that changed after the original operation.
    /// </summary>
    internal static Review RestorePlan(OperationRecoveryAuthority authority, CurrentState now, string build,
        FilePin[] pins, ActivationStrategy strategy)
    {
        ValidateAuthority(authority);
        Plan original = Evidence.Read<Review>(authority.OriginalReview.Path).Plan;
        // The endpoint must be unowned, its device state must equal 1, and it must be the same
        // device recorded before the original operation.
        Evidence.Require(now.Owner == null
            && now.Contract.Device["state"]?.GetValue<int>() == 1
            && RestoreStatus.SameDevice(original.Before.Contract.Device, now.Contract.Device),
            "Recovery requires current exact Active unowned identity");

        List<ValueEdit> values = new();
        foreach (ValueEdit written in authority.WrittenValues)
        {
            // Names written under the endpoint's Fx path are read from the snapshot's Fx values;
            // all other paths are read from Properties.
            IReadOnlyDictionary<string, Value> current = (written.Path == Structural.Fx(authority.Endpoint)
                ? now.Contract.Snapshot.Fx
                : now.Contract.Properties).Values;
            // The current value must still equal what the operation wrote. Example: a write of 3
            // to 5 with current value 5 restores 5 to 3; a current value of 7 stops the plan.
            Evidence.Require(current.GetValueOrDefault(written.Name) == written.After,
                "Current attributable value changed; preserve external intent");
            values.Add(new ValueEdit(written.Path, written.Name, written.After, written.Before));
        }

        List<TreeEdit> trees = new();
        foreach (TreeEdit written in authority.WrittenTrees)
        {
            // Only the endpoint's Config path is accepted, and the current config must be
            // equivalent to what was written. The inverse edit then takes the exact current config
            // as its Before.
            Evidence.Require(written.Path == Structural.Config(authority.Endpoint)
                && MutationVerification.EquivalentConfig(written.After, now.Contract.Snapshot.Config),
                "Config has external additions/change; no blanket restoration");
            trees.Add(new TreeEdit(written.Path, now.Contract.Snapshot.Config, written.Before));
        }

        foreach (ResourceAuthority created in authority.Created)
        {
            // Each created resource must appear in the current state with an identical
            // serialization before it can be retired.
            Evidence.Require(now.Resources.Any(x => Evidence.Serialize(x) == Evidence.Serialize(created)),
                "Current exact resource responsibility missing");
        }

        // Retires each created resource, with its authority as Before and null as After.
        Mutation mutation = new(values.ToArray(), trees.ToArray(),
            authority.Created.Select(r => new ResourceEdit(r.Path, "Retire", r, null)).ToArray(), false);
        ContractState after = MutationProjection.Apply(now.Contract, mutation);
        // The projected state takes OriginalSfx from the original plan's external snapshot rather
        // than from the live contract.
        after = after with { Snapshot = after.Snapshot with { OriginalSfx = original.External.Snapshot.OriginalSfx } };
        // The projected state must resolve to a contract; otherwise the unsupported reason is
        // included in the error.
        ResolutionDecision resolution = Planner.Resolve(after, null, false);
        Evidence.Require(resolution.Contract != null,
            "Current restoration contract is unresolved: " + resolution.Unsupported);

        // Seals the plan as a Remove with fresh identifiers and keeps the original candidate
        // profile. Worker requires the evidence class given here.
        return Planner.Seal(
            new Plan(Guid.NewGuid().ToString("N"), OperationKind.Remove, authority.Endpoint,
                "recovery-" + Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"), false, now, after,
                resolution.Contract, resolution, mutation, strategy, pins, Planner.Facts,
                "Restore only operation-attributable writes/resources; preserve current external drift; no committed endpoint owner",
                DateTime.UtcNow, false, null, null, null, null, null, null, null)
            {
                CandidateProfile = original.CandidateProfile
            },
            "Reviewed operation-scoped restoration of consumed " + authority.OriginalOperation
                + "; exact current CAS; no Integrate replay or owner fabrication; preserve external Properties and shared consumers; local activation; same-handle created IPC retirement; unknown directories retained; fresh actual Integrate preparation/A7.",
            "READ_ONLY_RECOVERY_PREPARATION");
    }

    /// <summary>
    /// Prepares and saves the restoration gate without mutating the endpoint.
    /// </summary>
    internal static void Prepare(string requestPath, string output)
    {
        RecoveryRequest request = Evidence.Read<RecoveryRequest>(requestPath);
        WindowsInputs inputs = Evidence.Read<WindowsInputs>(request.Inputs);
        // The output directory must exist before Reconstruct, which saves reconstructed receipts
        // and the authority into it.
        Directory.CreateDirectory(output);
        OperationRecoveryAuthority authority = Reconstruct(request, output);
        Evidence.Require(inputs.QualifiedEndpoint == authority.Endpoint, "Recovery input endpoint mismatch");
        // The recovery reservation is checked before the platform is opened or any state is read.
        ActionReservation.CheckRecovery(inputs.StateDirectory, authority.Endpoint, authority.OriginalOperation);

        OwnerStore owners = new(Path.Combine(inputs.StateDirectory, "owners"));
        Applicability applicability = new(Path.Combine(inputs.StateDirectory, "applicability"));
        using WindowsPlatform platform = new(inputs, owners, applicability, false, true, true);
        // Recovery resources are admitted before the current state is read; Worker does the same
        // before executing.
        platform.AdmitRecoveryResources(authority);
        platform.RequireSourceReady();
        CurrentState now = platform.Read(authority.Endpoint);
        // The state the plan is built against is saved as before.json.
        Evidence.Save(Path.Combine(output, "before.json"), now);

        ResearchActivation.RequireOperation(inputs, OperationKind.Remove);
        ActivationStrategy strategy = Planner.Strategy(authority.Endpoint, Environment.OSVersion.Version.ToString(), false)
            with { Qualification = ResearchActivation.Qualification(inputs) };
        // A failed preflight stops preparation, using the preflight's own message as the error.
        Evidence.Require(platform.Preflight(strategy, out string preflightError), preflightError);

        // Pins the started reservation record for the original operation. Worker requires that
        // file to still match this hash.
        FilePin reservation = Pin(ActionReservation.Started(inputs.StateDirectory, authority.Endpoint,
            authority.OriginalOperation));
        // Gathers every pin the sealed plan depends on: binaries, recovery evidence, creation
        // receipts, request and input files, native files, the reservation, recipes, and
        // activation research when present.
        FilePin[] pins = EngineOperations.BinaryPins()
            .Concat(authority.Evidence)
            .Concat(authority.Created.Select(r => r.CreationReceipt))
            .Concat(new[] { Pin(requestPath), Pin(request.Inputs), inputs.NativeDll, inputs.NativeProbe, reservation })
            .Concat(inputs.Recipes)
            .Concat(inputs.ActivationResearch is null ? Array.Empty<FilePin>() : new[] { inputs.ActivationResearch })
            .ToArray();

        Review review = RestorePlan(authority, now, Environment.OSVersion.Version.ToString(), pins, strategy);
        // The gate is saved as review.json. gate.json records its digest as ReviewHash, which is
        // the value Worker must receive.
        RestorationGate gate = new(review, authority, reservation, request.Inputs, "EXACT_RESTORATION");
        Evidence.Save(Path.Combine(output, "review.json"), gate);
        Evidence.Save(Path.Combine(output, "gate.json"), new
        {
            Status = "PREPARED_NOT_EXECUTED",
            ReviewHash = Evidence.Digest(gate),
            RestorationOperation = review.Plan.Id,
            Endpoint = authority.Endpoint,
            OriginalOperation = authority.OriginalOperation,
            Executed = false,
            OwnerFabricated = false,
            ExternalDriftPreserved = true,
            RetainedDirectories = authority.Created.Select(r => Path.GetDirectoryName(r.Path)).ToArray()
        });
    }

    /// <summary>
    /// Executes a prepared gate, fails if the execution reports no effect, and on success records
    /// the effect and closes the original operation as recovered.
    /// </summary>
    internal static void Worker(string gatePath, string hash)
    {
        RestorationGate gate = Evidence.Read<RestorationGate>(gatePath);
        // The supplied hash must equal the digest of the gate as read, which ties execution to a
        // specific prepared gate.
        Evidence.Require(Evidence.Digest(gate) == hash && gate.Mode == "EXACT_RESTORATION"
            && gate.Review.EvidenceClass == "READ_ONLY_RECOVERY_PREPARATION",
            "Recovery review/seal differs");

        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        // Execution requires the current token to hold the Administrator role.
        Evidence.Require(new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator),
            "Recovery requires actual UAC token");
        ValidateAuthority(gate.Authority);
        // The started reservation must be unchanged since Prepare pinned it.
        Evidence.Require(Evidence.FileHash(gate.OriginalReservation.Path) == gate.OriginalReservation.Sha256,
            "Original reservation changed");
        WindowsInputs inputs = Evidence.Read<WindowsInputs>(gate.Inputs);
        Review review = gate.Review;
        Planner.Verify(review, true);

        // Execution output goes into a folder beside the gate file, named after the restoration
        // operation's id.
        string output = Path.Combine(Path.GetDirectoryName(gatePath)!, "operation-" + review.Plan.Id);
        using ActionReservation reservation = ActionReservation.BeginRecovery(inputs.StateDirectory, review, output,
            gate.Authority.OriginalOperation);
        using (new PassiveObservation(Path.Combine(output, "passive-observation.json")))
        {
            Applicability applicability = new(Path.Combine(inputs.StateDirectory, "applicability"));
            OwnerStore owners = new(Path.Combine(inputs.StateDirectory, "owners"));
            using WindowsPlatform platform = new(inputs, owners, applicability, true, true, true);
            platform.AdmitRecoveryResources(gate.Authority);

            ExecutionResult result = new ActivationExecutor(applicability).Execute(review, platform, output, true, null);
            // Without an effect, the reservation is closed as unmutated only when no recovery
            // status was reported. Either way an IOException carrying the status and error is
            // thrown.
            if (result.Effect == null)
            {
                if (result.Activation.Recovery == null)
                {
                    reservation.CloseUnmutated(result);
                }
                throw new IOException(result.Activation.Status + ": " + result.Error);
            }

            // The effect is recorded first. The successor receipt then completes the reservation
            // and closes the original operation as recovered.
            new TruthBook(Path.Combine(inputs.StateDirectory, "truth"))
                .Direct(result.Effect, applicability.Current(review.Plan.Endpoint));
            A7Receipt receipt = new SuccessorCoordinator(owners).Complete(review, result, platform, output,
                row => Evidence.Save(Path.Combine(output, "render.json"), row), inputs.IpcPayload, null, null);
            reservation.Complete(receipt, null);
            reservation.CloseRecovered(gate.Authority.OriginalOperation, receipt);
            // Writes a closing summary that links the original and restoration operations and
            // reports the receipt's Usable flag.
            Evidence.Save(Path.Combine(output, "recovery-closed.json"), new
            {
                OriginalOperation = gate.Authority.OriginalOperation,
                RecoveryOperation = review.Plan.Id,
                Replayed = false,
                Status = "NotIntegrated",
                Usable = receipt.Usable,
                OwnerFabricated = false,
                ExternalDriftChanged = false
            });
        }
    }
}
