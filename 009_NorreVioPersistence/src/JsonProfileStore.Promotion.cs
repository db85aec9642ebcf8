/*
 * Promotes a staged import candidate into a registered profile, and later retires the import
 * provenance left by that promotion. PromoteImportCandidateCore first checks the caller's snapshot
 * against the stored candidate. It then durably records a Promoting intent and fills a staging
 * directory with the prepared profile, an origin marker and hash-checked copies of the referenced
 * audio and cover. Only after that tree is validated exactly and materialized as the profile
 * directory does it publish a registry entry and move the candidate to ProfileCommitted.
 * Abandonment and pre-delete retirement move a candidate to ProfileRetired and schedule its
 * cleanup. Locks are taken as candidateGate, then catalogPublicationGate, then registryGate.
 */
using System.Security.Cryptography;
using System.Text.Json;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

public sealed partial class JsonProfileStore :
    IProfileStore, IProfileAssetStore, IProfileCopyStore, IProfileDuplicateStore, IProfile6PortabilityStore,
    IProfilePortabilityStore, IPortabilityRecoveryObservationStore, IProfile6ApplicationStore, IRestorationProfileStore,
    IProfile7ApplicationStore, IProfile7PortabilityStore, IProfile8ApplicationStore, IProfile8PortabilityStore
{
    /// <summary>
    /// Profile7 entry point that returns NoChange with a presentation key unless Profile7
    /// portability is enabled and the snapshot carries a Profile7 document. The plain-document
    /// approval given to the core always declines. Publication can therefore only be approved
    /// through the complete-profile callback, and that callback also declines when the complete
    /// profile lacks a Profile7 part.
    /// </summary>
    public async Task<ImportPromotionWrite> PromoteImportCandidate7Async(ImportCandidate snapshot,
        Func<ProfileCopyNames> currentNames, Func<Profile7Document, bool> approvePublication,
        CancellationToken cancellation = default)
    {
        if (!Profile7PortabilityEnabled || snapshot.Profile7 is null)
            return PortabilityResultPresentation.Promotion(new(CommitOutcome.NoChange, snapshot, null,
                "Complete Candidate3 and explicit Profile7 portability composition are required."),
                "Portability.Import.Candidate3CompositionRequired");
        return await PromoteImportCandidateCore(snapshot, currentNames, _ => false,
            full => full.Profile7 is { } document && approvePublication(document), cancellation)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the whole promotion. Returns before any write are NoChange (missing, changed or wrongly
    /// phased candidate, blocking issues) or Failed (destination directory already present). A
    /// candidate already in the Registered phase is returned as Committed with
    /// RecoveredRegistration set. approveProfile7 is called instead of approvePublication whenever
    /// the candidate holds a complete profile; the null-forgiving call there expects callers to
    /// supply it in that case.
    /// </summary>
    private async Task<ImportPromotionWrite> PromoteImportCandidateCore(ImportCandidate snapshot,
        Func<ProfileCopyNames> currentNames, Func<ProfileDocument, bool> approvePublication,
        Func<CompleteApplicationProfile, bool>? approveProfile7, CancellationToken cancellation)
    {
        await InitializeCandidates(cancellation).ConfigureAwait(false);
        await EnsureReady(cancellation).ConfigureAwait(false);
        // The lookup uses the in-memory candidate map; the snapshot is only the caller's view and
        // is checked against it, never used for content.
        var record = importCandidates.GetValueOrDefault(snapshot.Id);
        if (record is null)
            return new ImportPromotionWrite(CommitOutcome.NoChange, snapshot, null, "Import candidate is unavailable.");
        // The comparison covers content, not just the id. A snapshot whose profile bytes differ
        // from the stored record is refused.
        if (!CandidateSnapshotMatches(record, snapshot))
            return new ImportPromotionWrite(CommitOutcome.NoChange, snapshot, null, "Import candidate authority changed.");
        if (record.Phase == ImportCandidatePhase.Registered)
            return new ImportPromotionWrite(CommitOutcome.Committed, record.Public, record.Document, null)
                { RecoveredRegistration = true, Profile7 = record.Profile7, Profile8 = record.Profile8 };
        // Both sides must agree: the stored record must still be Pending, while the snapshot may
        // be Pending or PreparingPromotion.
        if (snapshot.Phase is not (ImportCandidatePhase.Pending or ImportCandidatePhase.PreparingPromotion) || record.Phase != ImportCandidatePhase.Pending)
            return new ImportPromotionWrite(CommitOutcome.NoChange, snapshot, null, "Import candidate is not in exact promotion intent.");
        if (snapshot.HasBlockingIssues)
            return new ImportPromotionWrite(CommitOutcome.NoChange, snapshot, null, "Import issues require repair.");

        // An existing directory for this profile id is left as it is and reported Failed rather
        // than overwritten.
        string destinationDirectory = files.ProfileDirectory(record.Document.Id);
        if (Directory.Exists(destinationDirectory))
            return new ImportPromotionWrite(CommitOutcome.Failed, snapshot, null,
                "Promotion target already exists and was preserved.");
        // currentNames is called only after the early checks, so uniqueness is tested against the
        // names as they are at promotion time.
        var freshNames = currentNames();
        var used = freshNames.EffectiveNames.Values.Concat(freshNames.ReservedNames).ToHashSet(StringComparer.OrdinalIgnoreCase);
        string profileName = record.Document.Name;
        // Names are compared ignoring case and include reserved names. A clash appends a counter
        // until a free name is found. Example: with "Bass" and "bass - Copia 1" taken, "Bass -
        // Copia 1" is rejected and "Bass - Copia 2" is used.
        for (long copy = 1; used.Contains(profileName); copy++) profileName = $"{record.Document.Name} - Copia {copy}";
        var document = record.Document with { Name = profileName };
        // The complete profile, when present, is rebuilt around the renamed document, so its
        // encoded form carries the new name.
        var full = record.CompleteProfile?.WithContent(document);
        // Profile formats 7 and 8 need the complete form. This throw happens before the try blocks
        // below, so it reaches the caller instead of becoming a Failed result.
        if (snapshot.ProfileFormatVersion is 7 or 8 && full is null)
            throw new InvalidDataException("Phase 18 promotion requires a complete exact profile.");
        // The encoding tries the complete profile first, then the version 6 layout when appearance
        // settings exist, and otherwise version 5. PreparedProfileFormatVersion below follows the
        // same order.
        byte[] prepared = full is not null ? CompleteProfilePortability.Encode(full)
            : record.Appearance is { } appearance ? Profile6Portability.EncodeV6(new Profile6Document(document, appearance))
            : Profile6Portability.EncodeV5(document);
        // The revision bump, Promoting phase, prepared payload and fresh PromotionAttempt exist
        // only in this local copy until WriteCandidate commits them. Checked arithmetic throws on
        // revision overflow instead of wrapping.
        record = record with
        {
            Revision = checked(record.Revision + 1), Phase = ImportCandidatePhase.Promoting,
            PreparedProfile = JsonSerializer.Deserialize<JsonElement>(prepared),
            PreparedProfileFormatVersion = full?.FormatVersion ?? (record.Appearance is null ? 5 : 6),
            PromotionAttempt = Guid.NewGuid(), DestinationCreated = false
        };
        // registered collects the owned inventory for the new registry entry, one item per asset
        // that was actually exported.
        var assets = record.Assets ?? [];
        var registered = new List<OwnedAsset>();
        try
        {
            // candidateGate is acquired before the inner try, so its finally releases only a gate
            // this call holds. Cancellation while waiting propagates through the outer catch.
            await candidateGate.WaitAsync(cancellation).ConfigureAwait(false);
            string stageDirectory = PromotionDirectory(record);
            try
            {
                // The intent is made durable before the file system is touched. The in-memory map
                // is updated only after that write commits.
                var intent = await WriteCandidate(record, cancellation, false).ConfigureAwait(false);
                if (intent.Outcome != CommitOutcome.Committed)
                    return new ImportPromotionWrite(intent.Outcome, snapshot, null, "Promotion intent was not retained: " + intent.Detail);
                lock (lifetimeGate) importCandidates[record.Id] = record;
                files.CheckPath(destinationDirectory);
                files.CheckPath(stageDirectory);
                Directory.CreateDirectory(stageDirectory);
                // The staged profile.json comes from the record just persisted. import-origin.json
                // is also derived from that record, and CleanupImportedOrigin later recomputes the
                // same bytes to recognise this file.
                await File.WriteAllBytesAsync(Path.Combine(stageDirectory, "profile.json"),
                    record.PreparedBytes, cancellation).ConfigureAwait(false);
                await File.WriteAllBytesAsync(Path.Combine(stageDirectory, "import-origin.json"),
                    PromotionOrigin(record), cancellation).ConfigureAwait(false);
                // Only candidate assets referenced by the renamed document are exported and
                // registered. Each copy is accepted only if its length matches and its uppercase
                // hex SHA-256 string equals the stored value with an ordinal, case-sensitive
                // comparison.
                foreach (var asset in assets.Where(a => Assets(document).Any(r => r.AssetId == a.Id)))
                {
                    string name = asset.AudioFileName();
                    await files.ExportVerified(CandidateAssetPath(record.Id, asset),
                        Path.Combine(stageDirectory, "audio", name), async input => input.Length == asset.Length &&
                            Convert.ToHexString(await SHA256.HashDataAsync(input, cancellation).ConfigureAwait(false)) == asset.Sha256,
                        false, cancellation).ConfigureAwait(false);
                    registered.Add(asset with { Retiring = false });
                }
                if (record.Cover is { } cover)
                {
                    // The cover reference and its owned inventory entry must agree before export;
                    // CoverAsset is then taken as non-null when it is added to the registration.
                    if (!CoverMatches(record.CoverAsset, cover))
                        throw new IOException("Staged promotion cover differs from its owned inventory.");
                    await files.ExportVerified(CandidateCoverPath(record.Id, cover),
                        Path.Combine(stageDirectory, "images", cover.AssetId.ToString("N") + ".png"),
                        async input => input.Length == cover.Length && Convert.ToHexString(await SHA256.HashDataAsync(input, cancellation).ConfigureAwait(false)) == cover.Sha256, false, cancellation).ConfigureAwait(false);
                    registered.Add(record.CoverAsset! with { Retiring = false });
                }
                // Any redirected, unknown, missing or surplus entry in the stage throws here,
                // before the stage becomes visible as the profile directory.
                RequireExactPromotionMembers(stageDirectory, document, record.Cover);
                // A true result means the destination's visibility could not be established. The
                // staged profile.json is removed and Failed is returned without any registry
                // write.
                if (await files.MaterializeUniqueProjectionAndFlushParent(stageDirectory, destinationDirectory, cancellation).ConfigureAwait(false))
                {
                    await files.DeleteVerified(Path.Combine(stageDirectory, "profile.json")).ConfigureAwait(false);
                    return new ImportPromotionWrite(CommitOutcome.Failed, snapshot, null, "Import projection visibility is ambiguous.");
                }
                // After materialization the stage must contain only profile.json. Any entry still
                // present after its deletion aborts with Failed and leaves the stage directory in
                // place.
                await files.DeleteVerified(Path.Combine(stageDirectory, "profile.json")).ConfigureAwait(false);
                if (Directory.EnumerateFileSystemEntries(stageDirectory).Any())
                    return new ImportPromotionWrite(CommitOutcome.Failed, snapshot, null, "Import promotion retained extra files.");
                Directory.Delete(stageDirectory);
                // This flag is set only in the local record, which is persisted below together
                // with the ProfileCommitted phase.
                record = record with { DestinationCreated = true };

                // The gates are taken in the same order as SaveAsync: catalogPublicationGate
                // first, then registryGate.
                await catalogPublicationGate.WaitAsync(cancellation).ConfigureAwait(false);
                try
                {
                    await registryGate.WaitAsync(cancellation).ConfigureAwait(false);
                    try
                    {
                        // The registration is rechecked under registryGate. If the id was
                        // registered meanwhile, the result is Failed and the materialized
                        // directory is left in place.
                        if (registry.ContainsKey(document.Id))
                            return new ImportPromotionWrite(CommitOutcome.Failed, snapshot, null, "Promotion target is already registered.");
                        // Publishes a copy of the current map plus the new Active entry. The
                        // approval callback runs at publication time, and WriteRegistry replaces
                        // the in-memory registry only on Committed.
                        var registration = await WriteRegistry(new Dictionary<Guid, ProfileRegistration>(registry)
                            {
                                [document.Id] = new(document.Id, RegistrationState.Active, [.. registered])
                            }, cancellation,
                            () => full is not null ? approveProfile7!(full) : approvePublication(document)).ConfigureAwait(false);
                        if (registration.Outcome != CommitOutcome.Committed)
                            return new ImportPromotionWrite(registration.Outcome, snapshot, null,
                                "Promoted profile was not registered: " + registration.Detail);
                    }
                    finally { registryGate.Release(); }
                }
                finally { catalogPublicationGate.Release(); }
                // From here the profile is registered. If the final candidate write does not
                // commit, the in-memory record keeps the Promoting phase, yet the method still
                // returns Committed.
                RememberCover(document.Id, record.Cover);
                record = record with { Revision = checked(record.Revision + 1), Phase = ImportCandidatePhase.ProfileCommitted };
                if ((await WriteCandidate(record, cancellation, false).ConfigureAwait(false)).Outcome == CommitOutcome.Committed)
                    lock (lifetimeGate) importCandidates[record.Id] = record;
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                // Only I/O, invalid-data and access failures become Failed results; the stage and
                // any materialized directory are left as they are.
                return new ImportPromotionWrite(CommitOutcome.Failed, snapshot, null, "Import promotion failed: " + exception.Message);
            }
            finally { candidateGate.Release(); }
        }
        catch (OperationCanceledException) { throw; }
        // Profile6 is filled only for a candidate without a complete profile that has appearance
        // settings. Profile7 and Profile8 come from the complete profile.
        return new ImportPromotionWrite(CommitOutcome.Committed, record.Public, document, null)
        {
            Profile6 = full is null && record.Appearance is { } settings ? new Profile6Document(document, settings) : null,
            Profile7 = full?.Profile7,
            Profile8 = full?.Profile8
        };
    }

    /// <summary>
    /// Candidate format versions 3 to 5 compare the canonical encodings of both complete profiles,
    /// and the record's complete profile is taken as present. A snapshot without a complete profile
    /// never matches such a record. Other versions compare document-plus-appearance bytes, and they
    /// refuse any snapshot that claims profile format 7 or 8.
    /// </summary>
    private static bool CandidateSnapshotMatches(StoredImportCandidate record, ImportCandidate snapshot)
    {
        if (record.FormatVersion is 3 or 4 or 5)
        {
            var full = snapshot.CompleteProfile;
            return full is not null && CompleteProfilePortability.Encode(record.CompleteProfile!, true).AsSpan()
                .SequenceEqual(CompleteProfilePortability.Encode(full, true));
        }
        return snapshot.ProfileFormatVersion is not (7 or 8) && CandidateContentBytes(record.Document, record.Appearance)
            .AsSpan().SequenceEqual(CandidateContentBytes(snapshot.Profile, snapshot.Appearance));
    }

    private static StoredImportDiagnostic[] Candidate7Warnings(StoredImportCandidate candidate) =>
        candidate.Diagnostics.Where(d => d.Severity == ImportSeverity.Warning).ToArray();

    /// <summary>
    /// Builds the expected audio file names from the target's references, plus the single cover
    /// image name, and removes each name as it is found. A name seen twice or never expected
    /// throws, and any name left in either set means a member is missing. An audio reference
    /// without a canonical managed format throws up front.
    /// </summary>
    private void RequireExactPromotionMembers(string directory, ProfileDocument target,
        ProfileCoverReference? cover = null)
    {
        var expectedAudio = Assets(target).Select(a => ManagedAudioPath.FileName(a.AssetId.Value,
            a.GetManagedFormat() ?? throw new IOException("Promotion audio reference is not canonical."))).ToHashSet(StringComparer.Ordinal);
        var expectedImage = cover is null ? [] : new HashSet<string>([cover.AssetId.ToString("N") + ".png"],
            StringComparer.Ordinal);
        foreach (string child in Directory.EnumerateFileSystemEntries(directory))
        {
            string name = Path.GetFileName(child);
            var attributes = File.GetAttributes(child);
            // A reparse point at the top level throws, whatever its name.
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw ExceptionPresentation.Attach(new IOException("Redirected promotion child preserved: " + child),
                    PresentationText.Text("Portability.Import.RedirectedChild",
                        "Redirected promotion child preserved: " + child, child));
            // An "audio" or "images" entry that is a file, not a directory, falls through to the
            // check below and is rejected.
            if ((name == "audio" || name == "images") && (attributes & FileAttributes.Directory) != 0)
            {
                var expected = name == "audio" ? expectedAudio : expectedImage;
                foreach (string item in Directory.EnumerateFileSystemEntries(child))
                    if (!expected.Remove(Path.GetFileName(item)) ||
                        (File.GetAttributes(item) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                        throw ExceptionPresentation.Attach(new IOException("Unknown promotion audio child preserved: "
                            + item),
                            PresentationText.Text("Portability.Import.UnknownAudioChild",
                                "Unknown promotion audio child preserved: " + item, item));
                continue;
            }
            // Every other top-level entry must be a plain file named exactly profile.json or
            // import-origin.json.
            if (name is not ("profile.json" or "import-origin.json") || (attributes & FileAttributes.Directory) != 0)
                throw ExceptionPresentation.Attach(new IOException("Unknown promotion child preserved: " + child),
                    PresentationText.Text("Portability.Import.UnknownChild",
                        "Unknown promotion child preserved: " + child, child));
        }
        if (expectedAudio.Count != 0 || expectedImage.Count != 0) throw
            ExceptionPresentation.Attach(new IOException("Promotion asset membership is incomplete."),
                PresentationText.Text("Portability.Import.AssetMembershipIncomplete",
                    "Promotion asset membership is incomplete."));
    }

    /// <summary>
    /// The recomputed origin bytes are passed as the expected marker, and the boolean from
    /// DeleteInertMarkedTreeVerified is returned unchanged.
    /// </summary>
    private async Task<bool> CleanupPromotionTree(StoredImportCandidate candidate, string directory)
    {
        var allowed = PromotionOrigin(candidate);
        return await files.DeleteInertMarkedTreeVerified(directory, allowed).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs before a profile is deleted. A profile without import-origin.json needs no retirement.
    /// An origin that cannot be tied to a candidate with a prepared profile is kept, and NoChange
    /// is returned. CancellationToken.None is used throughout, so this step cannot be cancelled.
    /// </summary>
    private async Task<DocumentWrite> RetireImportBeforeProfileDelete(Guid profileId)
    {
        string origin = Path.Combine(files.ProfileDirectory(profileId), "import-origin.json");
        files.CheckPath(origin);
        if (!File.Exists(origin)) return DocumentWrite.Committed;
        await InitializeCandidates(CancellationToken.None).ConfigureAwait(false);
        var candidate = importCandidates.Values.FirstOrDefault(c => c.Document.Id == profileId);
        if (candidate?.PreparedProfile is null ||
            !await HasPromotionOrigin(candidate, files.ProfileDirectory(profileId), CancellationToken.None).ConfigureAwait(false))
            return new DocumentWrite(CommitOutcome.NoChange,
                "Unknown import origin is preserved; no candidate authority may be retired.");
        // The phase changes without a revision increment, and cleanup is scheduled only once the
        // retired phase is durable.
        var result = await WriteCandidate(candidate with { Phase = ImportCandidatePhase.ProfileRetired },
            CancellationToken.None, false).ConfigureAwait(false);
        if (result.Outcome == CommitOutcome.Committed) ScheduleCandidateCleanup(candidate.Id);
        return result;
    }

    /// <summary>
    /// Deletes the origin marker only when a ProfileRetired candidate for this profile exists and
    /// the file's length and SHA-256 match the bytes PromotionOrigin recomputes from it. A missing
    /// file counts as already done.
    /// </summary>
    private async Task<DocumentWrite> CleanupImportedOrigin(Guid profileId)
    {
        string path = Path.Combine(files.ProfileDirectory(profileId), "import-origin.json");
        if (!File.Exists(path)) return DocumentWrite.Committed;
        var candidate = importCandidates.Values.FirstOrDefault(c => c.Document.Id == profileId &&
            c.PreparedProfile is not null && c.Phase == ImportCandidatePhase.ProfileRetired);
        if (candidate is null) return new(CommitOutcome.NoChange,
            "Exact retired import origin authority is unavailable.");
        var bytes = PromotionOrigin(candidate);
        return await files.DeleteVerified(path, input => Task.FromResult(input.Length == bytes.Length &&
            SHA256.HashData(input).AsSpan().SequenceEqual(SHA256.HashData(bytes))), true).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses optimistic concurrency: expectedRevision must equal the stored revision, otherwise
    /// NoChange is returned with a presentation key. Abandonment writes ProfileRetired without
    /// bumping the revision and schedules cleanup only after that write commits.
    /// </summary>
    public async Task<DocumentWrite> AbandonImportCandidateAsync(Guid candidateId, long expectedRevision,
        CancellationToken cancellation = default)
    {
        await InitializeCandidates(cancellation).ConfigureAwait(false);
        await EnsureReady(cancellation).ConfigureAwait(false);
        if (!importCandidates.TryGetValue(candidateId, out var candidate))
            return PortabilityResultPresentation.Document(new DocumentWrite(CommitOutcome.NoChange,
                "Import candidate is unknown."), "Portability.Import.CandidateUnknown");
        if (candidate.Revision != expectedRevision)
            return PortabilityResultPresentation.Document(new DocumentWrite(CommitOutcome.NoChange,
                "Import candidate revision does not match."), "Portability.Import.CandidateRevisionMismatch");
        var result = await WriteCandidate(candidate with
        {
            Phase = ImportCandidatePhase.ProfileRetired
        }, cancellation, false).ConfigureAwait(false);
        if (result.Outcome != CommitOutcome.Committed) return result;
        ScheduleCandidateCleanup(candidateId);
        return result;
    }

    internal string MigrationReceiptPath(Guid id) => Path.Combine(files.ProfileDirectory(id), "profile5-migration.json");

    public async Task<ProfileMigrationResult> LoadRegisteredProfile6ForMigrationAsync(Guid profileId,
        CancellationToken cancellation = default) =>
        await LoadRegisteredProfile6MigrationCore(profileId, cancellation, false, false, null).ConfigureAwait(false);
}
