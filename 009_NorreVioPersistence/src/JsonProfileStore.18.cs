using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

public sealed partial class JsonProfileStore :
    IProfileStore, IProfileAssetStore, IProfileCopyStore, IProfileDuplicateStore, IProfile6PortabilityStore,
    IProfilePortabilityStore, IPortabilityRecoveryObservationStore, IProfile6ApplicationStore, IRestorationProfileStore,
    IProfile7ApplicationStore, IProfile7PortabilityStore, IProfile8ApplicationStore, IProfile8PortabilityStore
{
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

    private async Task<ImportPromotionWrite> PromoteImportCandidateCore(ImportCandidate snapshot,
        Func<ProfileCopyNames> currentNames, Func<ProfileDocument, bool> approvePublication,
        Func<CompleteApplicationProfile, bool> approveProfile7, CancellationToken cancellation)
    {
        await InitializeCandidates(cancellation).ConfigureAwait(false);
        await EnsureReady(cancellation).ConfigureAwait(false);
        var record = importCandidates.Values.FirstOrDefault(c =>
            string.Equals(c.Phase5Origin?.PromotionNonce, snapshot.PromotionNonce, StringComparison.Ordinal) ||
            string.Equals(c.Phase5Origin?.AttemptNonce, snapshot.PromotionNonce, StringComparison.Ordinal));
        if (record is null)
            return new ImportPromotionWrite(CommitOutcome.NoChange, snapshot, null, "Import candidate is unavailable.");
        if (!CandidateSnapshotMatches(record, snapshot))
            return new ImportPromotionWrite(CommitOutcome.NoChange, snapshot, null, "Import candidate authority changed.");
        if (snapshot.Lifecycle != ImportCandidateLifecycle.CommittingPromotion || record.Phase != ImportCandidatePhase.PromotionIntent)
            return new ImportPromotionWrite(CommitOutcome.NoChange, snapshot, null, "Import candidate is not in exact Phase 6 promotion intent.");
        if (snapshot.WarningCount > 0 && !snapshot.WarningsApproved)
            return new ImportPromotionWrite(CommitOutcome.NoChange, snapshot, null, "Import warnings require approval.");

        var freshNames = currentNames();
        var origin = record.Phase5Origin!;
        string destinationDirectory = files.ProfileDirectory(record.Document.Id);
        if (Directory.Exists(destinationDirectory))
            return new ImportPromotionWrite(CommitOutcome.Failed, snapshot, null,
                "Promotion target already exists and was preserved.");
        var document = snapshot.CompleteProfile is { } full
            ? await CompleteProfilePortability.MaterializeAsync(record.Document, record.Assets ?? [],
                record.Appearance!, full, new ProfileStorage(files), cancellation).ConfigureAwait(false)
            : record.Document with { Name = freshNames.Profile, Appearance = origin.Destination };
        if (snapshot.ProfileFormatVersion is 7 or 8 && snapshot.CompleteProfile is not { } candidateFull)
            throw new InvalidDataException("Phase 18 promotion requires a complete exact profile.");
        if (snapshot.ProfileFormatVersion is 7 or 8 && snapshot.CompleteProfile is not null &&
            !approveProfile7(snapshot.CompleteProfile))
            throw PresentationException.CreateWithText(CommitOutcome.NoChange,
                PresentationText.Text("Portability.Import.Profile7RestorationConsentRequired",
                    "Import PROFILE7 on the original release before choosing to restore links."),
                "Import PROFILE7 on the original release before choosing to restore links.");
        var schema6 = OptionalFormats.ReadSchema6Profile(record.Document.Extensions);
        schema6 = schema6 is null ? null : schema6 with { ReEntryPoint = schema6.Transition is { } transition
            ? new(transition.AttemptNonce, transition.Destination, "Promoted", DateTimeOffset.UtcNow, null)
            : schema6.ReEntryPoint };
        document = document with { Extensions = document.Extensions
            .Replace(OptionalFormats.Profile5Extension, Profile5Migration.Encode(schema6))
            .Replace(OptionalFormats.Profile6Extension, record.Document.Extensions.Get(OptionalFormats.Profile6Extension)) };
        var assets = record.Assets ?? [];
        string root = files.DataRoot();
        try
        {
            await profileDocumentLock.WaitAsync(cancellation).ConfigureAwait(false);
            string stageDirectory = Path.Combine(root, ".candidates", ".promotion-" + snapshot.PromotionNonce);
            try
            {
                files.CheckPath(destinationDirectory);
                Directory.CreateDirectory(stageDirectory);
                await File.WriteAllBytesAsync(Path.Combine(stageDirectory, "profile.json"),
                    JsonSerializer.SerializeToUtf8Bytes(document.WithCoverProjection(), ProfileJsonContext.Default.ProfileDocument), cancellation).ConfigureAwait(false);
                await File.WriteAllBytesAsync(Path.Combine(stageDirectory, "import-origin.json"),
                    PromotionOrigin(record), cancellation).ConfigureAwait(false);
                foreach (var asset in record.Assets ?? [])
                {
                    string name = ManagedAudioPath.FileName(asset.AssetId.Value, asset.GetManagedFormat() ??
                        throw new IOException("Staged promotion audio format is invalid."));
                    await files.ExportVerified(Path.Combine(files.AudioDirectory(snapshot.PromotionNonce), name),
                        Path.Combine(stageDirectory, "audio", name), static _ => Task.FromResult(true), false, cancellation).ConfigureAwait(false);
                }
                if (record.Document.Cover is { } cover)
                {
                    ValidateCoverPayload(cover, record.CoverPayload);
                    await files.ExportVerified(ProfileCoverStore.PathFor(root, snapshot.PromotionNonce, cover.AssetId),
                        Path.Combine(stageDirectory, "images",
                            cover.AssetId.ToString("N") + "." + ProfileCoverStore.Extension),
                        async input => { var bytes = new byte[input.Length]; await input.ReadExactlyAsync(bytes, cancellation).ConfigureAwait(false); return bytes.SequenceEqual(record.CoverPayload!); }, false, cancellation).ConfigureAwait(false);
                }
                if (schema6 is not null)
                {
                    string relativeDestination = Path.Combine(files.ProfileDirectory(record.Document.Id),
                        Profile6Availability.BackupNonceDirectory, schema6.PublicationNonce);
                    try
                    {
                        await rootDocumentLock.WaitAsync(cancellation).ConfigureAwait(false);
                        try
                        {
                            if (Directory.Exists(Path.Combine(root, relativeDestination))) throw
                                PresentationException.CreateWithText(CommitOutcome.NoChange, PresentationText.Text("Profile6Availability.PublicationNonceExists", "This retained publication nonce already exists."), "This retained publication nonce already exists.");
                            await ExportProfile6BackupTree(stageDirectory,
                                Path.Combine(stageDirectory, Profile6Availability.BackupNonceDirectory,
                                    schema6.PublicationNonce), cancellation).ConfigureAwait(false);
                        }
                        finally { rootDocumentLock.Release(); }
                    }
                    catch (IOException) { throw new PresentationException(CommitOutcome.NoChange,
                        "Retained PROFILE6 members could not be promoted exactly.",
                        PresentationText.Text("Profile6.Import.RetainedMemberPromotionFailed",
                            "Retained PROFILE6 members could not be promoted exactly.")); }
                    catch (ArgumentException) { throw new PresentationException(CommitOutcome.NoChange,
                        "Retained PROFILE6 members become readable again after that exact backup disappears.",
                        PresentationText.Text("Profile6.Import.RetainedBackupRequired",
                            "Retained PROFILE6 members become readable again after that exact backup disappears.")); }
                    catch (UnauthorizedAccessException) { throw new PresentationException(CommitOutcome.NoChange,
                        "Retained PROFILE6 members become readable again after that exact backup disappears.",
                        PresentationText.Text("Profile6.Import.RetainedBackupRequired",
                            "Retained PROFILE6 members become readable again after that exact backup disappears.")); }
                    catch (NotSupportedException) { throw new PresentationException(CommitOutcome.NoChange,
                        "Retained PROFILE6 members become readable again after that exact backup disappears.",
                        PresentationText.Text("Profile6.Import.RetainedBackupRequired",
                            "Retained PROFILE6 members become readable again after that exact backup disappears.")); }
                }
                RequireExactPromotionMembers(stageDirectory, document, document.Cover);
                if (await files.MaterializeUniqueProjectionAndFlushParent(stageDirectory, destinationDirectory, cancellation).ConfigureAwait(false))
                {
                    await files.DeleteVerified(Path.Combine(stageDirectory, "profile.json")).ConfigureAwait(false);
                    return new ImportPromotionWrite(CommitOutcome.Failed, snapshot, null, "Import projection visibility is ambiguous.");
                }
                await files.DeleteVerified(Path.Combine(stageDirectory, "profile.json")).ConfigureAwait(false);
                if (Directory.EnumerateFileSystemEntries(stageDirectory).Any())
                    return new ImportPromotionWrite(CommitOutcome.Failed, snapshot, null, "Import promotion retained extra files.");
                Directory.Delete(stageDirectory);
            }
            catch (IOException exception)
            {
                return new ImportPromotionWrite(CommitOutcome.Failed, snapshot, null, "Import promotion failed: " + exception.Message);
            }
            finally { profileDocumentLock.Release(); }
        }
        catch (OperationCanceledException) { throw; }
        var profile = document.WithCoverProjection();
        if (profile.Appearance != origin.Destination)
            return new ImportPromotionWrite(CommitOutcome.Failed, snapshot, null, "Appearance changed during promotion.");
        if (schema6 is not null)
        {
            string currentPath = Path.Combine(files.ProfileDirectory(document.Id), "profile.json");
            var current = await DecodeExactProjection(document.Id, currentPath, await files.ReadBoundedBytes(currentPath,
                ProfileCodec.MaximumDocumentCharacters), cancellation).ConfigureAwait(false);
            var expectedDescriptor = schema6 with { ReEntryPoint = schema6.Transition is { } expectedTransition
                ? new(expectedTransition.AttemptNonce, expectedTransition.Destination, "Promoted", DateTimeOffset.UtcNow, null)
                : schema6.ReEntryPoint };
            if (current is null || Profile5Migration.Decode(current.Document.Extensions) != expectedDescriptor)
                return new ImportPromotionWrite(CommitOutcome.Failed, snapshot, null, "PROFILE6 promotion authority changed.");
            return new ImportPromotionWrite(CommitOutcome.Committed, snapshot with
            {
                Lifecycle = ImportCandidateLifecycle.PromotedNotHandedOff,
                Attempt = null,
                PromotedProfile = new(document.Id, document.Revision, document.ProfileContentHash)
            }, profile, null);
        }
        return new ImportPromotionWrite(CommitOutcome.Committed, snapshot with
            {
                Lifecycle = ImportCandidateLifecycle.PromotedNotHandedOff,
                Attempt = null,
                PromotedProfile = new(document.Id, document.Revision, document.ProfileContentHash)
            },
            profile, null);
    }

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
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw ExceptionPresentation.Attach(new IOException("Redirected promotion child preserved: " + child),
                    PresentationText.Text("Portability.Import.RedirectedChild",
                        "Redirected promotion child preserved: " + child, child));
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

    private async Task<bool> CleanupPromotionTree(StoredImportCandidate candidate, string directory)
    {
        var allowed = Encoding.UTF8.GetBytes($@"{{""candidateId"":""{candidate.Id:D}"",""attemptNonce"":""{candidate.Phase5Origin!.AttemptNonce:D}""}}");
        return await files.DeleteInertMarkedTreeVerified(directory, allowed).ConfigureAwait(false);
    }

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
        var result = await WriteCandidate(candidate with { Phase = ImportCandidatePhase.ProfileRetired },
            CancellationToken.None, false).ConfigureAwait(false);
        if (result.Outcome == CommitOutcome.Committed) ScheduleCandidateCleanup(candidate.Id);
        return result;
    }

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

    public async Task<DocumentWrite> AbandonImportCandidateAsync(Guid candidateId, long expectedRevision,
        CancellationToken cancellation = default)
    {
        await InitializeCandidates(cancellation).ConfigureAwait(false);
        await EnsureReady(cancellation).ConfigureAwait(false);
        if (!importCandidates.TryGetValue(candidateId, out var candidate))
            return new DocumentWrite(CommitOutcome.NoChange, PresentationText.Text("Portability.Import.CandidateUnknown",
                "Import candidate is unknown."));
        if (candidate.Revision != expectedRevision)
            return new DocumentWrite(CommitOutcome.NoChange, PresentationText.Text("Portability.Import.CandidateRevisionMismatch",
                "Import candidate revision does not match."));
        var result = await WriteCandidate(candidate with
        {
            Phase = ImportCandidatePhase.ProfileRetired,
            Lifecycle = ImportCandidateLifecycle.RetiredAfterPromotion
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
