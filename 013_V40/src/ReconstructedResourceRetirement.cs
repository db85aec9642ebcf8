/*
 * Builds, saves and rechecks a narrow authority to retire created resources of an interrupted
 * Remove operation whose original creation receipts are gone. Prepare reads the failed attempt's
 * directory, the live reservation, the owner publications and the resource write journal, and
 * requires each to agree with the reviewed plan. It pins every consumed file by hash and then
 * saves the record. Validate and RequireRetirement both begin with RequirePins, so the record
 * stays usable only while every pinned file is unchanged and no newer owner publication exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using System.IO.Pipes;
using System.IO.MemoryMappedFiles;
using System.Text.Json;

namespace V40
{
    /// <summary>
    /// Observed is index-aligned with Resources: RequirePins requires equal lengths, and Validate
    /// compares Observed[i] with Resources[i].
    /// </summary>
    record ReconstructedResourceRetirement(string Classification, string StateDirectory, string Endpoint, string Operation, string PlanHash, string Attempt, string FailedDirectory, FilePin OriginalReview, FilePin CurrentPublication, FilePin[] EvidencePins, ResourceAuthority[] Resources, ResourceFileObservation[] Observed, DateTime Utc)
    {
        /// <summary>
        /// Classification must equal this value for RequirePins and Covers to accept the record.
        /// </summary>
        internal const string EvidenceClass = "RECONSTRUCTED_MISSING_ORIGINAL_RECEIPT_EXACT_RECOVERY_RETIREMENT_ONLY";
        /// <summary>
        /// Stores the full path with the file's current hash; RequirePins later rehashes the path
        /// and compares the two.
        /// </summary>
        static FilePin Pin(string path) => new(Path.GetFullPath(path), Evidence.FileHash(path));
        /// <summary>
        /// Equality here means identical serialized text, not reference or record equality.
        /// </summary>
        static bool Same(object a, object b) => Evidence.Serialize(a) == Evidence.Serialize(b);
        /// <summary>
        /// Picks the last *.json under owners/&lt;guid&gt; in ordinal name order, e.g. "b.json"
        /// over "a.json"; Last throws if the folder has no such file.
        /// </summary>
        static string LatestPath(string state, string id) => Directory.EnumerateFiles(Path.Combine(state, "owners", Core.GuidOf(id)), "*.json").OrderBy(static x => x, StringComparer.Ordinal).Last();
        /// <summary>
        /// Accepts a publication only if its operation's .closed.json marker names the same
        /// operation, effect hash and revision, and its owner matches its endpoint and effect hash.
        /// Pins the marker so later edits to it are detected.
        /// </summary>
        static FilePin Committed(string state, string path)
        {
            var publication = Evidence.Read<Publication>(path);
            string closed = Path.Combine(state, "actions", Core.GuidOf(publication.Endpoint), publication.Operation + ".closed.json");
            var usable = JsonNode.Parse(File.ReadAllText(closed));
            Evidence.Require(publication.Owner is not null && publication.Owner.Endpoint == publication.Endpoint && publication.Owner.EffectHash == publication.EffectHash && usable!["Operation"]?.GetValue<string>() == publication.Operation && usable["EffectHash"]?.GetValue<string>() == publication.EffectHash && usable["PublicationRevision"]?.GetValue<long>() == publication.Revision, "Retained owner is not an exact committed usable publication");
            return Pin(closed);
        }
        /// <summary>
        /// The failed directory must hold review.json, started.json, result.json, the phase files
        /// and resource-journal. The record is written to the output directory.
        /// </summary>
        internal static ReconstructedResourceRetirement Prepare(string state, Review original, string failed, string attempt, CurrentState now, string output)
        {
            var plan = original.Plan;
            Planner.VerifyContinuation(original);
            ActionReservation.CheckRecovery(state, plan.Endpoint, plan.Id);
            // Only Remove plans qualify, and every planned resource action must be Retire with a
            // known before-state.
            Evidence.Require(plan.Kind == OperationKind.Remove && plan.Before.Owner is not null && plan.Mutation.Resources.All(r => r.Action == "Retire" && r.Before is not null), "Reconstruction is restricted to exact pending Remove retirement");
            var reviewFile = Path.Combine(failed, "review.json");
            var startFile = Path.Combine(failed, "started.json");
            var live = ActionReservation.Started(state, plan.Endpoint, plan.Id);
            // The saved review must serialize exactly like the review passed in.
            Evidence.Require(Same(Evidence.Read<Review>(reviewFile), original), "Interrupted review differs");
            var started = JsonNode.Parse(File.ReadAllText(startFile))!;
            var reservation = JsonNode.Parse(File.ReadAllText(live))!;
            // started.json and the live reservation must name the same operation, endpoint and
            // plan hash, and the reservation's Evidence path must resolve to the failed directory.
            Evidence.Require(started["operation"]?.GetValue<string>() == plan.Id && started["endpoint"]?.GetValue<string>() == plan.Endpoint && started["planHash"]?.GetValue<string>() == original.PlanHash && reservation["Id"]?.GetValue<string>() == plan.Id && reservation["Endpoint"]?.GetValue<string>() == plan.Endpoint && reservation["PlanHash"]?.GetValue<string>() == original.PlanHash && Path.GetFullPath(reservation["Evidence"]!.GetValue<string>()) == Path.GetFullPath(failed), "Interrupted reservation/journal identity differs");
            var phaseFiles = OperationJournal.PhaseFiles(failed);
            var phases = phaseFiles.Select(OperationJournal.ReadPhase).ToArray();
            // The journal must show the mutation ran (ImmediateCAS and MutationCompleted) and
            // never reached a rollback, a retirement phase or a known direct effect, and
            // effect.json must not exist.
            Evidence.Require(phases.Any(x => x.Phase == "ImmediateCAS") && phases.Any(x => x.Phase == "MutationCompleted") && !phases.Any(x => x.Phase.StartsWith("Rollback", StringComparison.Ordinal) || x.Phase is "RetirementRequested" or "Retired" or "ResourcesRetired" or "DirectEffectKnown") && !File.Exists(Path.Combine(failed, "effect.json")), "Ambiguous/incomplete/already-retiring operation cannot reconstruct resource authority");
            var resultFile = Path.Combine(failed, "result.json");
            var failure = Evidence.Read<ExecutionResult>(resultFile);
            // The recorded failure must have no effect and be a Recovery activation of this same
            // operation and endpoint.
            Evidence.Require(failure.Effect is null && failure.Activation.Operation == plan.Id && failure.Activation.Endpoint == plan.Endpoint && failure.Activation.Recovery is not null, "Original failure is not this unresolved Recovery");
            var owner = LatestPath(state, plan.Endpoint);
            var publication = Evidence.Read<Publication>(owner);
            // The store's latest owner must still serialize like the plan's before-owner, and the
            // latest publication must carry no foreign history.
            Evidence.Require(Same(new OwnerStore(Path.Combine(state, "owners")).Latest(plan.Endpoint)?.Owner, plan.Before.Owner) && publication.ForeignHistory is null, "Current retained owner/run/generation changed or foreign responsibility supersedes it");
            // Resources that were not created, or whose creation receipt file still exists, are
            // left out of scope rather than rejected.
            var resources = plan.Mutation.Resources.Select(x => x.Before!).Where(x => x.Provenance == ProvenanceKind.Created && x.CreationReceipt is not null && !File.Exists(x.CreationReceipt.Path)).ToArray();
            // Requires at least one resource and unique paths ignoring case, so "C:\A.dat" and
            // "c:\a.dat" together fail.
            Evidence.Require(resources.Length != 0 && resources.Select(static x => x.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() == resources.Length, "No unambiguous missing-original resource responsibility");
            var pins = new List<FilePin> { Pin(reviewFile), Pin(startFile), Pin(live), Pin(resultFile), Pin(owner), Committed(state, owner) };
            pins.AddRange(phaseFiles.Select(Pin));
            var resourceJournalDirectory = Path.Combine(failed, "resource-journal");
            Evidence.Require(Directory.Exists(resourceJournalDirectory), "Interrupted write-result journal missing");
            pins.AddRange(Directory.EnumerateFiles(resourceJournalDirectory, "*.json").Select(Pin));
            // Only intent and result receipts are read here; the loop below rejects any other name
            // that matches the pattern.
            var receipts = Directory.EnumerateFiles(resourceJournalDirectory, "*-RegistryWrite*.json").Select(static path => (Path: path, Body: JsonNode.Parse(File.ReadAllText(path))!)).ToArray();
            foreach (var receipt in receipts)
            {
                Evidence.Require(receipt.Body["Id"]?.GetValue<string>() == plan.Id && receipt.Body["PlanHash"]?.GetValue<string>() == original.PlanHash && receipt.Body["Endpoint"]?.GetValue<string>() == plan.Endpoint, "Write-journal identity/plan differs");
                bool intent = receipt.Path.EndsWith("-RegistryWriteIntent.json", StringComparison.Ordinal);
                // An intent stores the edit directly under Result, while a result nests it under
                // Result.Edit.
                var edit = intent ? receipt.Body["Result"] : receipt.Body["Result"]?["Edit"];
                // Every receipt's edit must deep-equal one reviewed value or tree edit, so stray
                // or altered write evidence blocks reconstruction.
                Evidence.Require((intent || receipt.Path.EndsWith("-RegistryWriteResult.json", StringComparison.Ordinal)) && plan.Mutation.Values.Cast<object>().Concat(plan.Mutation.Trees).Any(x => JsonNode.DeepEquals(JsonNode.Parse(Evidence.Serialize(x)), edit)), "Journal contains contradictory/unreviewed write evidence");
            }
            foreach (var edit in plan.Mutation.Values.Cast<object>().Concat(plan.Mutation.Trees))
            {
                var json = JsonNode.Parse(Evidence.Serialize(edit))!;
                // Each reviewed edit needs exactly one intent and one result; a duplicated result
                // file makes the count 2 and fails.
                Evidence.Require(receipts.Count(x => x.Path.EndsWith("-RegistryWriteIntent.json", StringComparison.Ordinal) && JsonNode.DeepEquals(x.Body["Result"], json)) == 1 && receipts.Count(x => x.Path.EndsWith("-RegistryWriteResult.json", StringComparison.Ordinal) && JsonNode.DeepEquals(x.Body["Result"]?["Edit"], json)) == 1, "Interrupted mutation lacks exact independent write intent/result");
                var observedNode = receipts.Single(x => x.Path.EndsWith("-RegistryWriteResult.json", StringComparison.Ordinal) && JsonNode.DeepEquals(x.Body["Result"]?["Edit"], json)).Body["Result"];
                // A result without an Observed after-state throws instead of being treated as
                // empty.
                Tree observed = (observedNode?["Observed"] is { } observedJson ? JsonSerializer.Deserialize<Tree>(observedJson) : null) ?? throw new IOException("Durable write result lacks observed after-state");
                // A value edit passes when the observed value under its name equals After; a tree
                // edit passes when EquivalentConfig accepts the reviewed tree against the observed
                // one.
                Evidence.Require(observed.Values is not null && observed.Children is not null && (edit is ValueEdit value ? observed.Values.GetValueOrDefault(value.Name) == value.After : MutationVerification.EquivalentConfig(((TreeEdit)edit).After, observed)), "Durable write result contradicts reviewed attributable after-state");
            }
            foreach (var resource in resources)
            {
                // Each resource must be fully attributed: creator operation, file identity,
                // 64-character hashes, length exactly 1920064, no created directories, and
                // presence in both the before-owner's and the plan's before-resources.
                Evidence.Require(resource.CreatorOperation is not null && resource.FileIdentity is not null && resource.StableHash.Length == 64 && resource.Length == 1920064 && resource.CreationReceipt.Sha256.Length == 64 && (resource.CreatedDirectories ?? []).Length == 0 && plan.Before.Owner.Resources.Any(x => Same(x, resource)) && plan.Before.Resources.Any(x => Same(x, resource)), "Incomplete resource/creator/directory attribution; no reconstructed deletion");
                // Scans every publication of the endpoint, and exactly one must belong to the
                // creator operation.
                var owners = Directory.EnumerateFiles(Path.Combine(state, "owners", Core.GuidOf(plan.Endpoint)), "*.json").Where(path => Evidence.Read<Publication>(path).Operation == resource.CreatorOperation).ToArray();
                Evidence.Require(owners.Length == 1, "Original creator committed publication is absent/ambiguous");
                var creator = Evidence.Read<Publication>(owners[0]);
                Evidence.Require(creator.Endpoint == plan.Endpoint && creator.Owner?.Resources.Any(x => Same(x, resource)) == true, "Creator publication does not bind this exact resource");
                pins.Add(Pin(owners[0]));
                pins.Add(Committed(state, owners[0]));
            }
            // Pins are deduplicated by path ignoring case, keeping the first. Observed is captured
            // now, in the same order as resources.
            var result = new ReconstructedResourceRetirement(EvidenceClass, Path.GetFullPath(state), plan.Endpoint, plan.Id, original.PlanHash, attempt, Path.GetFullPath(failed), Pin(reviewFile), Pin(owner), [.. pins.DistinctBy(x => x.Path, StringComparer.OrdinalIgnoreCase)], resources, [.. resources.Select(x => IpcResources.ObserveExact(x.Path))], DateTime.UtcNow);
            // Validates before saving, so a record that fails its own checks is never written.
            result.Validate(original, now);
            Evidence.Save(Path.Combine(output, "reconstructed-retirement-authority.json"), result);
            return result;
        }
        /// <summary>
        /// Recomputes the plan digest instead of trusting the plan's id, then checks that the
        /// resource serializes like one held in Resources.
        /// </summary>
        internal bool Covers(Plan p, ResourceAuthority r) => Classification == EvidenceClass && p.Id == Operation && p.Endpoint == Endpoint && p.Kind == OperationKind.Remove && Evidence.Digest(p) == PlanHash && Resources.Any(x => Same(x, r));
        internal void RequirePins()
        {
            // Attempt must be a 32-digit hex GUID in "N" format.
            Evidence.Require(Classification == EvidenceClass && Guid.TryParseExact(Attempt, "N", out _) && Resources.Length != 0 && Resources.Length == Observed.Length, "Reconstructed Recovery evidence identity differs");
            // Rehashes every evidence pin plus the review and publication pins; any change to a
            // consumed file voids the record.
            foreach (var pin in EvidencePins.Append(OriginalReview).Append(CurrentPublication)) Evidence.Require(Evidence.FileHash(pin.Path) == pin.Sha256, "Reconstructed Recovery consumed evidence changed");
            // If a newer owner publication sorts after the pinned one, the record no longer
            // applies.
            Evidence.Require(Path.GetFullPath(LatestPath(StateDirectory, Endpoint)) == CurrentPublication.Path, "A newer owner/resource generation supersedes reconstruction");
            ActionReservation.CheckRecovery(StateDirectory, Endpoint, Operation);
            var review = Evidence.Read<Review>(OriginalReview.Path);
            Planner.VerifyContinuation(review);
            Evidence.Require(review.PlanHash == PlanHash && review.Plan.Id == Operation && review.Plan.Endpoint == Endpoint && review.Plan.Kind == OperationKind.Remove, "Reconstruction cannot authorize another operation");
            // If an original creation receipt reappears, the resource leaves the reconstructed
            // scope and this check fails.
            foreach (var resource in Resources) Evidence.Require(Covers(review.Plan, resource) && resource.CreationReceipt is not null && !File.Exists(resource.CreationReceipt.Path) && resource.Provenance == ProvenanceKind.Created && (resource.CreatedDirectories ?? []).Length == 0, "Original receipt available/changed or resource is outside exact reconstructed scope");
        }
        internal void Validate(Review original, CurrentState now)
        {
            RequirePins();
            var plan = original.Plan;
            // Compares the live owner with the plan's before-owner, not with the owner stored at
            // prepare time.
            Evidence.Require(original.PlanHash == PlanHash && Same(now.Owner, plan.Before.Owner) && now.ForeignHistory is null, "Current owner/run/generation/foreign responsibility differs");
            for (int i = 0; i < Resources.Length; i++)
            {
                var resource = Resources[i];
                // Each resource must still be present now, and a fresh observation must serialize
                // exactly like the stored one and match its path, identity, length and hash.
                Evidence.Require(now.Resources.Any(x => Same(x, resource)) && Same(Observed[i], IpcResources.ObserveExact(resource.Path)) && Observed[i].Path == resource.Path && Observed[i].FileIdentity == resource.FileIdentity && Observed[i].Length == resource.Length && Observed[i].StableHash == resource.StableHash, "Fresh resource identity/length/body differs from independent retained authority");
            }
            ResourceJournal.RequireRecoveryReceipts(now.Resources, plan, this);
            // A missing device state defaults to 0, which the next check rejects; only 1 or 2
            // pass.
            int registryState = now.Contract.Device["state"]?.GetValue<int>() ?? 0;
            Evidence.Require(registryState is 1 or 2, "Recovery requires exact present Active/Disabled identity");
            // Passes this record as the authority so the post-activation check is judged under
            // reconstructed recovery.
            PostActivation.Evaluate(plan, now, "ReconstructedRecovery", registryState, null, this, null).RequireCompatible();
        }
        /// <summary>
        /// Gates retiring one resource: the pins must hold, the resource must be covered, and a
        /// consumed publication obligation for this attempt must allow retirement.
        /// </summary>
        internal void RequireRetirement(ResourceAuthority resource)
        {
            RequirePins();
            var review = Evidence.Read<Review>(OriginalReview.Path);
            Evidence.Require(Covers(review.Plan, resource), "Resource is outside reconstructed Recovery");
            // Reads actions/<guid>/<Operation>-publication-<Attempt>.consumed.json; if the file is
            // absent, ReadAllText throws.
            var obligation = JsonNode.Parse(File.ReadAllText(Path.Combine(StateDirectory, "actions", Core.GuidOf(Endpoint), Operation + "-publication-" + Attempt + ".consumed.json")))!;
            // Retirement is allowed only when the obligation names this endpoint, operation and
            // attempt, sets resourceRetirementAllowed to true, and has mode EnableKnownMutation or
            // CompleteActiveRemoval.
            bool allowed = obligation["endpoint"]?.GetValue<string>() == Endpoint && obligation["operation"]?.GetValue<string>() == Operation && obligation["attempt"]?.GetValue<string>() == Attempt && obligation["resourceRetirementAllowed"]?.GetValue<bool>() == true && obligation["mode"]?.GetValue<string>() is "EnableKnownMutation" or "CompleteActiveRemoval";
            Evidence.Require(allowed, "No exact consumed reviewed Recovery retirement authority");
        }
    }
}
