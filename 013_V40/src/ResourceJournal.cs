/*
 * Keeps an append-only journal of numbered JSON records for one reviewed plan, so that resource
 * creation, registry writes and retirement can be checked or rebuilt after a failure. Every record
 * goes through Record, which names the file by an incrementing sequence number and the phase, and
 * wraps the result with the plan id, plan hash, endpoint and a UTC time. Create and Retire write
 * an intent record before acting and a result or an "Incomplete" record afterwards. Creation
 * results are saved as hash-pinned receipts that ReadCreated and RequireReceipts check again
 * later. ReconstructCopied rebuilds such a receipt from a failed run's CreateIntent, FileCopied
 * and DirectoryResult records.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace V40;

internal sealed class ResourceJournal(Review review, string output, Action<string>? recorded = null) {
    private Review crq = review;
    private string crr = output;
    /// <summary>
    /// Optional callback that Record calls with the phase name after each record has been saved.
    /// </summary>
    private Action<string>? crs = recorded;
    /// <summary>
    /// Shared by every Record call and advanced with Interlocked, so each record gets its own
    /// number even when writes run concurrently.
    /// </summary>
    private int sequence;
    /// <summary>
    /// Filled by DirectoryResult and cleared at the start of each Create, so a receipt or
    /// CreateIncomplete record lists only the directory results added during that creation.
    /// </summary>
    private readonly List<DirectoryObservation> directories = [];

    internal string DirectoryPath => Path.Combine(crr, "resource-journal");
    /// <summary>
    /// True when the journal holds neither a CreateIntent nor a RegistryWriteIntent record. An
    /// intent counts as soon as it is written, even if the action it announces was then refused or
    /// failed.
    /// </summary>
    internal bool NoWriteIntents =>
        !Directory.EnumerateFiles(DirectoryPath, "*-*.json").Any(p => p.EndsWith("-CreateIntent.json", StringComparison.Ordinal) || p.EndsWith("-RegistryWriteIntent.json", StringComparison.Ordinal));

    internal void Record(string phase, object result) {
        // The number is zero-padded to five digits: sequence 7 with phase "CreateIntent" gives
        // "00007-CreateIntent.json". Below 100000, ordinal name order therefore matches write
        // order.
        Evidence.Save(Path.Combine(DirectoryPath, $"{Interlocked.Increment(ref sequence):D5}-{phase}.json"), new {
            Operation = crq.Plan.Id, PlanHash = crq.PlanHash, Endpoint = crq.Plan.Endpoint, Phase = phase, RecordedAt = DateTime.UtcNow, Result = result });
        crs?.Invoke(phase);
    }
    internal ResourceAuthority Create(ResourceEdit edit, bool grantNative) {
        // Only a Create with no prior state and a payload is accepted.
        Evidence.Require(edit.Action == "Create" && edit.Before is null && edit.Payload is not null, "Creation needs exact absent-resource intent");
        directories.Clear();
        var observations = new List<DirectoryObservation>();
        // Walks up from the file's parent and stops at the first directory that exists. For
        // a\b\c\f.json where only a exists, it records c and b as absent, then a with its
        // identity.
        for (var directory = Path.GetDirectoryName(edit.Path); directory is not null; directory = Path.GetDirectoryName(directory)) {
            var exists = Directory.Exists(directory);
            observations.Add(new DirectoryObservation(directory, exists, exists ? IpcResources.Identity(directory) : null, "Before"));
            if (exists) break;
        }
        var intent = new ResourceIntent(crq.Plan.Id, crq.PlanHash, Evidence.Digest(crq), crq.Plan.Endpoint, edit.Path, "PersistentSampleIpc",
            ProvenanceKind.Created, File.Exists(edit.Path), edit.Payload,
            grantNative ? "Inherited ACL plus LocalService Modify, AuthenticatedUsers Read" : "Fixture inherited ACL", observations.ToArray(), DateTime.UtcNow);
        // The intent is journalled before the prior-existence check. A refused creation still
        // leaves a CreateIntent record, but no ownership is claimed.
        Record("CreateIntent", intent);
        Evidence.Require(!intent.PriorExists, "Created-resource path already exists; intent is not ownership");
        try {
            // The journal passes itself in, and the result is stamped with this plan's id as
            // creator.
            var created = IpcResources.Create(edit.Path, edit.Payload, grantNative, this) with { CreatorOperation = crq.Plan.Id };
            var owner = FileSecurity.GetAccessControlSafe(edit.Path);
            var creation = new ResourceCreationResult(crq.Plan.Id, crq.PlanHash, crq.Plan.Endpoint, created, directories.ToArray(), owner, DateTime.UtcNow,
                "RECORDED_CREATION", null);
            // The receipt name comes from a digest of the target path, so a second creation of the
            // same path reuses the same receipt file name.
            var receiptPath = Path.Combine(DirectoryPath, $"created-{Evidence.Digest(edit.Path)}.json");
            Evidence.Save(receiptPath, creation);
            Record("CreationAuthorityPersisted", new { Path = receiptPath, Sha256 = Evidence.FileHash(receiptPath) });
            // The returned authority carries a pin of the receipt's path and hash, which
            // ReadCreated checks later.
            return created with { CreationReceipt = new FilePin(receiptPath, Evidence.FileHash(receiptPath)) };
        } catch (Exception error) {
            // Records whether the file now exists and which directory results were collected
            // before the failure, then rethrows to the caller.
            Record("CreateIncomplete", new { Path = edit.Path, Error = error.ToString(), Exists = File.Exists(edit.Path), Created = directories.ToArray(), Retained = false });
            throw;
        }
    }
    internal void DirectoryResult(string path, bool created) {
        // A directory that was not created by this call is marked as having existed already.
        var observation = new DirectoryObservation(path, !created, IpcResources.Identity(path), created ? "Created" : "PreexistingAtCreate");
        directories.Add(observation);
        Record("DirectoryResult", observation);
    }
    internal void RegistryIntent(object edit) => Record("RegistryWriteIntent", edit);
    internal void RegistryResult(object edit, Tree observed) => Record("RegistryWriteResult", new { Edit = edit, Observed = observed });

    internal Tree RecordedTreeAfter(TreeEdit edit) {
        // Names are sorted and reversed so the newest matching RegistryWriteResult wins when the
        // same edit was recorded more than once.
        foreach (var path in Directory.EnumerateFiles(DirectoryPath, "*-RegistryWriteResult.json").Order(StringComparer.Ordinal).Reverse()) {
            var document = JsonNode.Parse(File.ReadAllText(path));
            var result = document?["Result"];
            var recordedEdit = result?["Edit"];
            if (recordedEdit is null || result?["Observed"] is null) continue;
            // The edit is serialized and parsed again so it can be compared as JSON with the
            // stored "Edit" node.
            var expected = JsonNode.Parse(Evidence.Serialize(edit));
            if (JsonNode.DeepEquals(recordedEdit, expected)) return result["Observed"].Deserialize<Tree>() ?? throw new IOException("Recorded Registry tree is missing");
        }
        throw new IOException("No durable exact post-write tree result; separate Recovery is required");
    }

    internal void Retire(ResourceAuthority resource, ReconstructedResourceRetirement? recovery = null) {
        if (recovery is not null) {
            // A reconstructed retirement must cover this plan and resource, and it is journalled
            // before RetireIntent.
            Evidence.Require(recovery.Covers(crq.Plan, resource), "Reconstructed retirement is outside this operation journal");
            recovery.RequireRetirement(resource);
            Record("ReconstructedRecoveryAuthority", recovery);
        }
        Record("RetireIntent", resource);
        try {
            // Record is handed on so the retirement steps can add their own phases to this
            // journal.
            IpcResources.Retire(resource, Record, recovery);
            Record("Retired", new { resource.Path, Absent = !File.Exists(resource.Path) });
        } catch (Exception error) {
            Record("RetirementIncomplete", new { resource.Path, Exists = File.Exists(resource.Path), Error = error.ToString(), Recovery = "Retain exact created-resource obligation; no replay/global fallback" });
            throw;
        }
    }

    internal static ResourceAuthority ReadCreated(FilePin pin, string endpoint, string operation) {
        // The receipt file's current hash must still equal the pinned hash before its content is
        // trusted.
        Evidence.Require(Evidence.FileHash(pin.Path) == pin.Sha256, "Resource creation receipt changed");
        var creation = Evidence.Read<ResourceCreationResult>(pin.Path);
        Evidence.Require(creation.Operation == operation && creation.Endpoint == endpoint && creation.Authority.Provenance == ProvenanceKind.Created &&
            creation.Authority.CreatorOperation == operation, "Creation receipt does not bind this exact operation/endpoint");
        // The pin is attached again because the stored authority does not carry its own receipt.
        return creation.Authority with { CreationReceipt = pin };
    }
    internal static void RequireReceipts(IEnumerable<ResourceAuthority> resources, string endpoint) {
        // Resources without a receipt are skipped. Each remaining one must serialize exactly like
        // the authority re-read from its receipt.
        foreach (var resource in resources.Where(resource => resource.CreationReceipt is not null)) {
            Evidence.Require(resource.CreatorOperation is not null && Evidence.Serialize(ReadCreated(resource.CreationReceipt!, endpoint, resource.CreatorOperation)) == Evidence.Serialize(resource),
                "Consumed resource creation receipt differs from exact endpoint responsibility");
        }
    }
    internal static void RequireRecoveryReceipts(IEnumerable<ResourceAuthority> resources, Plan plan, ReconstructedResourceRetirement? recovery) {
        recovery?.RequirePins();
        // With no recovery, Covers yields null, which is not true, so every resource is checked.
        // With a recovery, only the resources it does not cover are checked.
        RequireReceipts(resources.Where(resource => recovery?.Covers(plan, resource) != true), plan.Endpoint);
    }

    internal static ResourceAuthority ReconstructCopied(Review review, string failedDirectory, ResourceEdit edit, string output) {
        // Accepts only a Create edit that appears in the reviewed plan's resource list.
        Evidence.Require(edit.Action == "Create" && edit.Before is null && edit.Payload is not null && review.Plan.Mutation.Resources.Contains(edit), "Unreviewed resource reconstruction");
        var journalPath = Path.Combine(failedDirectory, "resource-journal");
        var journals = Directory.EnumerateFiles(journalPath, "*-*.json").Order(StringComparer.Ordinal).ToArray();
        // SingleOrDefault throws if a failed journal holds more than one record of either kind. A
        // missing record is rejected on the next line.
        var intentPath = journals.SingleOrDefault(p => p.EndsWith("-CreateIntent.json", StringComparison.Ordinal));
        var copyPath = journals.SingleOrDefault(p => p.EndsWith("-FileCopied.json", StringComparison.Ordinal));
        Evidence.Require(intentPath is not null && copyPath is not null, "Resource absence intent and completed file-copy identity are both required");
        var intentDocument = ReadResult(intentPath!);
        var intent = intentDocument?.Deserialize<ResourceIntent>() ?? throw new IOException("Resource intent missing");
        var copyDocument = ReadResult(copyPath!) ?? throw new IOException("File-copy result missing");
        Evidence.Require(intent.Operation == review.Plan.Id && intent.PlanHash == review.PlanHash && intent.Endpoint == review.Plan.Endpoint &&
            intent.Path == edit.Path && intent.IntendedProvenance == ProvenanceKind.Created && !intent.PriorExists && Evidence.Serialize(intent.Payload) == Evidence.Serialize(edit.Payload),
            "Resource intent differs from reviewed absence/payload");
        var copiedIdentity = (string?)copyDocument["Identity"] ?? throw new IOException("Copied identity missing");
        var copiedHash = (string?)copyDocument["StableHash"] ?? throw new IOException("Copied body missing");
        var copiedLength = (long?)copyDocument["Length"] ?? throw new IOException("Copied length missing");
        // The file on disk must still match the copy record in path, payload, identity, stable
        // hash and length. Otherwise reconstruction is refused.
        Evidence.Require((string?)copyDocument["Path"] == edit.Path && Evidence.Serialize(copyDocument["Payload"]?.Deserialize<FilePin>()) == Evidence.Serialize(edit.Payload) && File.Exists(edit.Path) &&
            IpcResources.Identity(edit.Path) == copiedIdentity && IpcResources.StableHash(edit.Path) == copiedHash && new FileInfo(edit.Path).Length == copiedLength, "Current created file no longer equals completed copy receipt");
        var directories = journals.Where(p => p.EndsWith("-DirectoryResult.json", StringComparison.Ordinal)).Select(p => ReadResult(p)?.Deserialize<DirectoryObservation>() ?? throw new IOException("Directory result missing")).ToArray();
        // Only directories whose recorded outcome is "Created" are listed as created by this
        // resource.
        var resource = new ResourceAuthority(edit.Path, ProvenanceKind.Created, copiedHash, copiedLength, null, [.. directories.Where(x => x.Outcome == "Created").Select(x => x.Path)], copiedIdentity, null, review.Plan.Id);
        // Pins the intent, the copy record and every DirectoryResult record so the rebuilt receipt
        // names the evidence it came from.
        var receiptPins = new[] { intentPath!, copyPath! }.Concat(journals.Where(p => p.EndsWith("-DirectoryResult.json", StringComparison.Ordinal))).Select(p => new FilePin(p, Evidence.FileHash(p))).ToArray();
        var creation = new ResourceCreationResult(review.Plan.Id, review.PlanHash, review.Plan.Endpoint, resource, directories, FileSecurity.GetAccessControlSafe(edit.Path), DateTime.UtcNow,
            "RECONSTRUCTED_FROM_WRITE_AHEAD_AND_FILE_COPIED_NOT_ENDPOINT_OWNERSHIP", receiptPins);
        var receiptPath = Path.Combine(output, $"reconstructed-created-{Evidence.Digest(edit.Path)}.json");
        Evidence.Save(receiptPath, creation);
        // The receipt is read back through ReadCreated, so the hash and operation/endpoint binding
        // checks also apply to the newly written file.
        return ReadCreated(new FilePin(receiptPath, Evidence.FileHash(receiptPath)), review.Plan.Endpoint, review.Plan.Id);
    }

    /// <summary>
    /// Returns the "Result" payload of a journal record, or null if the file parses to null or has
    /// no such property.
    /// </summary>
    internal static JsonNode? ReadResult(string path) => JsonNode.Parse(File.ReadAllText(path))?["Result"];
}

internal static class FileSecurity {
    /// <summary>
    /// Returns the SDDL text of the file's access, owner and group sections. This uses the Windows
    /// ACL API.
    /// </summary>
    internal static string GetAccessControlSafe(string path) => new FileInfo(path).GetAccessControl().GetSecurityDescriptorSddlForm(System.Security.AccessControl.AccessControlSections.Access | System.Security.AccessControl.AccessControlSections.Owner | System.Security.AccessControl.AccessControlSections.Group);
}
internal record ResourceFileObservation(string Path, string FileIdentity, long Length, string StableHash);
