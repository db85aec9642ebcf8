/*
 * Profile8 lifecycle and portability entry points of the profile store. Most of them check a
 * Profile8 enablement flag and then hand the work to shared Profile7 or "complete" core routines,
 * passing a format number of 8 or a Profile8-only approval predicate. Their results are lifted
 * into Profile8 result types that carry presentation text. Deletion and cover results are mapped
 * from cover-operation statuses onto commit outcomes. The migration helpers check receipt lineage,
 * pin the receipt and profile files while verifying, and keep the Profile8 receipt unless
 * inspection succeeds. Loading for portability takes the per-profile operation semaphore before
 * the registry gate and releases them in reverse order.
 */
namespace NorreVio.Persistence;

using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using System.Collections.Immutable;
using System.Text.Json;

public sealed partial class JsonProfileStore : IProfileStore, IProfileAssetStore, IProfileCopyStore, IProfileDuplicateStore, IProfile6PortabilityStore, IProfilePortabilityStore, IPortabilityRecoveryObservationStore, IProfile6ApplicationStore, IRestorationProfileStore, IProfile7ApplicationStore, IProfile7PortabilityStore, IProfile8ApplicationStore, IProfile8PortabilityStore
        {
        /// <summary>
        /// Deletes through the cover-owned delete path and turns its status into a DocumentWrite.
        /// The cover operation's own presentation text is attached so the caller sees the same
        /// reason the cover layer reported.
        /// </summary>
        public async Task<DocumentWrite> DeleteProfile8Async(
            Profile8Document expected)
        {
            if (!Profile8ApplicationEnabled)
            {
                return Disabled8();
            }

            CoverOperationResult cover = await DeleteCoverProfileAsync(expected)
                .ConfigureAwait(false);
            // Completed becomes Committed, and Unresolved or CleanupPending become RecoveryNeeded.
            // Every other status falls through the discard arm to DefinitelyNotWritten.
            CommitOutcome outcome = cover.Status switch
            {
                CoverOperationStatus.Completed => CommitOutcome.Committed,
                CoverOperationStatus.Unresolved or
                    CoverOperationStatus.CleanupPending
                    => CommitOutcome.RecoveryNeeded,
                _ => CommitOutcome.DefinitelyNotWritten
            };
            return PortabilityResultPresentation.Document(
                new DocumentWrite(outcome, cover.Detail),
                CoverOperationPresentation.For(cover));
        }

        /// <summary>
        /// Result returned by the cover-change entry points when Application composition is off:
        /// NotStarted with no operation id, target or hash, so the caller can tell nothing was
        /// attempted.
        /// </summary>
        private static Profile8CoverChangeResult DisabledCover8() =>
            CoverResultPresentation.Change8(
                new Profile8CoverChangeResult(
                    ProfileCoverChangeStatus.NotStarted,
                    null,
                    null,
                    null,
                    "Profile8 Application composition is not enabled."),
                PresentationText.Text(
                    "Cover.Operation.Application8Unavailable",
                    "Profile8 Application composition is not enabled."));

        /// <summary>
        /// Projects a cover operation into the Profile8 change result. A missing receipt leaves the
        /// operation id and target hash null, and a missing target leaves the Profile8 document
        /// null, rather than throwing.
        /// </summary>
        private static Profile8CoverChangeResult CoverResult8(
            CoverOperationResult result) =>
            CoverResultPresentation.Change8(
                new Profile8CoverChangeResult(
                    result.Status.ChangeStatus(),
                    result.Receipt?.OperationId,
                    result.Target?.Profile8,
                    result.Receipt?.TargetDocument.Sha256,
                    result.Detail),
                CoverOperationPresentation.For(result));


/// <summary>
/// Runs the shared complete-import staging with format 8, then rewraps it. The write and
/// omitted-cover values are copied out, and the full Profile7 stage is kept inside the Profile8
/// stage for later promotion.
/// </summary>
public async Task<Profile8ImportStage> StageProfile8ImportAsync(
            string packagePath,
            Func<ImportCandidate, CancellationToken, Task<ImmutableArray<ImportDiagnostic>>> validateRequired,
            IProgress<ProfilePortabilityProgress>? progress = null,
            CancellationToken cancellation = default)
        {
            Profile7ImportStage stage = await StageCompleteImportAsync(
                packagePath,
                validateRequired,
                progress,
                cancellation,
                8).ConfigureAwait(false);
            return new Profile8ImportStage(
                stage.Write,
                stage.OmittedCover,
                stage);
        }
        /// <summary>
        /// Promotion needs both the portability flag and a Profile8 payload on the snapshot;
        /// otherwise it returns RecoveryNeeded with the snapshot unchanged. The approval wrapper
        /// rejects any candidate whose Profile8 is null before the caller's callback is asked.
        /// </summary>
        public Task<ImportPromotionWrite> PromoteImportCandidate8Async(
            ImportCandidate snapshot,
            Func<ProfileCopyNames> currentNames,
            Func<Profile8Document, bool> approvePublication,
            CancellationToken cancellation = default) =>
            Profile8PortabilityEnabled && snapshot.Profile8 is not null
                ? PromoteImportCandidateCore(
                    snapshot,
                    currentNames,
                    _ => false,
                    full => full.Profile8 is Profile8Document profile &&
                        approvePublication(profile),
                    cancellation)
                : Task.FromResult(
                    PortabilityResultPresentation.Promotion(
                    new ImportPromotionWrite(
                        CommitOutcome.RecoveryNeeded,
                        snapshot,
                        null,
                        "Explicit Candidate4/Profile8 authority is required."),
                    "Portability.Import.Candidate4AuthorityRequired"));

        /// <summary>
        /// Rewrites a stored candidate as format 5 holding a Profile8 profile. When clearPrepared
        /// is false, phase and every prepared or promotion field carry over from the record
        /// unchanged.
        /// </summary>
        private static StoredImportCandidate UpgradeCandidate8(StoredImportCandidate record, bool clearPrepared)
        {
            // Takes the nearest existing form: the stored Profile8, else a conversion of the
            // stored Profile7, else a conversion of the base document and appearance made into
            // Profile7 first.
            Profile8Document source = record.Profile8 ??
                Profile8Portability.ConvertImport(record.Profile7 ?? Profile7Portability.ConvertImport(record.Document, record.Appearance));
            StoredImportCandidate updated = record with
            {
                FormatVersion = 5,
                ProfileFormatVersion = 8,
                Revision = checked(record.Revision + 1),
                Profile = StoredImportCandidate.EncodeProfile(source)
            };
            // Clearing rolls a Promoting candidate back to Staged; any other phase is kept as is.
            updated = updated with { Phase = clearPrepared && record.Phase == ImportCandidatePhase.Promoting
                ? ImportCandidatePhase.Staged
                : record.Phase };
            updated = updated with { PreparedProfile = clearPrepared ? null : record.PreparedProfile };
            updated = updated with { PreparedProfileFormatVersion = clearPrepared ? null : record.PreparedVersion };
            updated = updated with { PromotionAttempt = clearPrepared ? null : record.PromotionAttempt };
            // DestinationCreated can only stay true when prepared state is kept; clearing always
            // resets it to false.
            updated = updated with { DestinationCreated = !clearPrepared && record.DestinationCreated };
            return updated;
        }

        /// <summary>
        /// The Profile8 migration receipt is a fixed file name inside the profile's own directory,
        /// so every caller for the same id resolves the same path.
        /// </summary>
        internal string Profile8MigrationReceiptPath(Guid id) =>
            Path.Combine(files.ProfileDirectory(id), "profile7-migration.json");

        public Task<Profile8MigrationResult> LoadRegisteredProfile8ForMigrationAsync(Guid id, CancellationToken cancellation = default) =>
            RegisteredProfile8MigrationCore(
                id,
                migrate: true,
                cancellation);

        /// <summary>
        /// Rejects null, a length other than 64, or any non-hex character before touching disk,
        /// returning Ambiguous with a Corrupt issue. Uri.IsHexDigit accepts both letter cases.
        /// </summary>
        public Task<Profile8MigrationResult> LoadRegisteredProfile8ForMigrationAsync(Guid id, string expectedSourceSha256, CancellationToken cancellation = default) =>
            expectedSourceSha256 is null ||
            expectedSourceSha256.Length != 64 ||
            !expectedSourceSha256.All(Uri.IsHexDigit)
                ? Task.FromResult(new Profile8MigrationResult(Profile8MigrationStatus.Ambiguous, null, ProfileMigrationIssue.Corrupt, "An exact source SHA-256 is required.", null))
                : RegisteredProfile8MigrationCore(id, migrate: true, cancellation, expectedSourceSha256);

        /// <summary>
        /// Same core as the load overloads, but with migrate false, so it only reports migration
        /// state.
        /// </summary>
        public Task<Profile8MigrationResult> InspectRegisteredProfile8MigrationAsync(Guid id, CancellationToken cancellation = default) =>
            RegisteredProfile8MigrationCore(id, migrate: false, cancellation);

        /// <summary>
        /// Reads the top-level properties of a JSON object in order and returns true only when the
        /// first "phase" property is exactly the string "Verified". For example,
        /// {"id":1,"phase":"Verified"} passes, while {"phase":"Prepared"} or {"phase":5} fail.
        /// </summary>
        private static bool ReceiptPhaseVerified(byte[] receipt)
        {
            try
            {
                // Disallowing comments makes comment bytes throw, which the catch turns into
                // false.
                JsonReaderOptions options = new() { CommentHandling = JsonCommentHandling.Disallow };
                Utf8JsonReader reader = new(receipt, options);
                if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
                {
                    return false;
                }
                while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
                {
                    bool phase = reader.ValueTextEquals("phase"u8);
                    if (!reader.Read())
                    {
                        return false;
                    }
                    if (phase)
                    {
                        return reader.TokenType == JsonTokenType.String && reader.ValueTextEquals("Verified"u8);
                    }
                    // Values of other properties, including nested objects, are skipped whole, so
                    // a "phase" nested deeper is never matched.
                    if (!reader.TrySkip())
                    {
                        return false;
                    }
                }
                // Reaching the end of the object without a "phase" property counts as not
                // verified.
                return false;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// Throws JsonException when the receipt chain is inconsistent and returns normally when it
        /// is acceptable. With no Receipt2, a Receipt1 on its own is rejected.
        /// </summary>
        private static void Migration8History(Guid id, Profile7MigrationEvidence? old2, MigrationEvidence? old1, byte[] source7)
        {
            if (old2 is null)
            {
                if (old1 is not null)
                {
                    throw new JsonException("Receipt1 requires retained Receipt2 exact6 lineage before Receipt3.");
                }
                return;
            }
            if (old2.Receipt.Phase != "Verified")
            {
                throw new JsonException("Prepared2 cannot be bypassed by Receipt3.");
            }
            // Receipt1 is checked against the source that Receipt2 recorded, so lineage is
            // validated one link at a time.
            Migration7History(id, old1, old2.Source);
            // Exact equality with Receipt2's target is accepted without decoding.
            if (source7.AsSpan().SequenceEqual(old2.Target))
            {
                return;
            }
            Profile7Document decoded = Profile7Codec.Decode(source7);
            // A differing source must be the same profile with a strictly higher revision. If
            // Receipt2's target revision is 4, source revision 5 passes and 4 throws.
            if (decoded.Content.Id != id || decoded.Content.Revision <= old2.Receipt.TargetRevision)
            {
                throw new JsonException("Receipt2 requires exact target7 or a legitimate strictly newer source7.");
            }
        }
        /// <summary>
        /// Runs the Profile7 approval with the receipts reordered, then requires the Profile8
        /// receipt bytes on disk. It blocks synchronously on that check and returns true unless one
        /// of the calls throws.
        /// </summary>
        private bool Migration8Approve(Guid id, byte[] main, ProfileDocument content, ProfileRegistration owner, byte[]? receipt, byte[]? receipt2, byte[]? receipt1)
        {
            Migration7Approve(id, main, content, owner, receipt2, receipt1, receipt);
            Migration7RequireBytes(Profile8MigrationReceiptPath(id), receipt).GetAwaiter().GetResult();
            return true;
        }
        /// <summary>
        /// Holds the publication pins for the whole check, so the approval and the read of the
        /// current profile see the same files. The pins are disposed in finally even when decoding
        /// or the identity check throws.
        /// </summary>
        private async Task Migration8VerifyCurrent(Guid id, byte[] main, ProfileDocument content, ProfileRegistration owner, byte[] receipt, byte[]? receipt2, byte[]? receipt1)
        {
            IDisposable held = await Migration8Publication(id, receipt, receipt2, receipt1, main).ConfigureAwait(false);
            try
            {
                _ = Migration8Approve(id, main, content, owner, receipt, receipt2, receipt1);
                Profile8Document current = Profile8Codec.Decode(await files.ReadBytes(files.ProfilePath(id), default).ConfigureAwait(false));
                if (current.Content.Id != id)
                {
                    throw new JsonException("Current Profile8 identity differs from registration.");
                }
            }
            finally { held?.Dispose(); }
        }
        /// <summary>
        /// Collects disposable pins: the Profile7 publication pins first, then a read handle on the
        /// Profile8 receipt when one is supplied. If any step throws, the pins gathered so far are
        /// disposed before rethrowing; on success the caller owns them.
        /// </summary>
        private async Task<IDisposable> Migration8Publication(Guid id, byte[] receipt, byte[]? receipt2, byte[]? receipt1, byte[] main)
        {
            Migration7Pins pins = new();
            try
            {
                pins.Add(await Migration7Publication(id, receipt1, receipt2, main).ConfigureAwait(false));
                if (receipt is not null)
                {
                    pins.Add(WindowsFiles.OpenRead(Profile8MigrationReceiptPath(id), persistentOwnerTransition: false));
                }
                return pins;
            }
            catch
            {
                pins.Dispose();
                throw;
            }
        }
        /// <summary>
        /// Refuses cleanup with RecoveryNeeded unless migration inspection succeeds. Nothing is
        /// deleted here: it reports Committed only when MigrationOptional yields null for the
        /// receipt path, and RecoveryNeeded whenever receipt bytes are present.
        /// </summary>
        public async Task<DocumentWrite> CleanupProfile8MigrationReceiptAsync(Guid id, CancellationToken cancellation = default)
        {
            Profile8MigrationResult inspection = await InspectRegisteredProfile8MigrationAsync(id, cancellation).ConfigureAwait(false);
            if (!inspection.Success)
            {
                return new DocumentWrite(CommitOutcome.RecoveryNeeded, "Migration authority retained: " + inspection.Detail);
            }
            return await MigrationOptional(Profile8MigrationReceiptPath(id), cancellation).ConfigureAwait(false) is null
                ? DocumentWrite.Committed
                : new DocumentWrite(CommitOutcome.RecoveryNeeded, "Receipt3 original7 and transitive lineage are retained; no backup deletion authority was granted.");
        }

        /// <summary>
        /// Get-only, so it is fixed for the store's lifetime. It gates the portability load,
        /// promotion, export recovery and duplicate recovery paths.
        /// </summary>
        public bool Profile8PortabilityEnabled { get; }

        public async Task<DocumentLoad<Profile8Document>> LoadProfile8ForPortabilityAsync(Guid profileId, CancellationToken cancellation = default)
        {
            if (!Profile8PortabilityEnabled)
            {
                return new DocumentLoad<Profile8Document>(LoadStatus.Unsupported, null, "Profile8 portability is not enabled.");
            }
            // The entered and locked flags record which gates were actually acquired, so
            // cancellation while waiting does not release a semaphore this call never took.
            SemaphoreSlim order = ProfileOperation(profileId);
            bool entered = false;
            bool locked = false;
            try
            {
                await order.WaitAsync(cancellation).ConfigureAwait(false);
                entered = true;
                await registryGate.WaitAsync(cancellation).ConfigureAwait(false);
                locked = true;
                // The registry is refreshed and CoverOwner is called only for their checks; their
                // results are discarded, and any exception they throw is mapped by the catch
                // clauses.
                _ = await RefreshCoverRegistry(cancellation).ConfigureAwait(false);
                _ = CoverOwner(profileId);
                Profile8Document profile = Profile8Codec.Decode(
                    await files.ReadBytes(files.ProfilePath(profileId), cancellation).ConfigureAwait(false));
                // Decoding alone is not enough: a file whose id differs from the requested one, or
                // whose owned audio fails ManagedError, is reported as CorruptData.
                if (profile.Content.Id != profileId || ManagedError(profile.Content) is not null)
                {
                    return new DocumentLoad<Profile8Document>(
                        LoadStatus.CorruptData, null,
                        "Profile identity or required owned audio differs.");
                }
                return new DocumentLoad<Profile8Document>(
                    LoadStatus.Loaded, profile, null);
            }
            catch (OperationCanceledException)
            {
                return new DocumentLoad<Profile8Document>(LoadStatus.Cancelled, null);
            }
            catch (NotSupportedException exception)
            {
                return new DocumentLoad<Profile8Document>(
                    LoadStatus.Unsupported, null, exception.Message);
            }
            catch (Exception exception) when (exception is IOException or
                UnauthorizedAccessException or JsonException or ArgumentException)
            {
                return new DocumentLoad<Profile8Document>(
                    LoadStatus.PersistenceFailed, null, exception.Message);
            }
            finally
            {
                if (locked) { registryGate.Release(); }
                if (entered) { order.Release(); }
            }
        }

        public Task<ProfileCopySourceValidation> ValidateCopySourceAsync(
            Profile8Document source,
            CancellationToken cancellation = default) =>
            ValidateCompleteCopySourceAsync(source, cancellation);

        /// <summary>
        /// Maps the Profile7 status to the Profile8 enum by name. A name with no Profile8
        /// counterpart falls back to Exported. OperationId is copied separately because it is set
        /// outside the constructor.
        /// </summary>
        private static Profile8ExportWrite Export8Result(Profile7ExportWrite result)
        {
            Profile8ExportWrite lifted = new(
                Enum.TryParse<Profile8ExportStatus>(result.Status.ToString(), out var status) ? status : Profile8ExportStatus.Exported,
                result.Path,
                result.OmissionAvailable,
                result.OmittedCover,
                result.Detail)
            {
                OperationId = result.OperationId
            };
            return PortabilityResultPresentation.Export8(
                lifted, PortabilityResultPresentation.For(result));
        }

        /// <summary>
        /// Path-based export: the caller chooses whether to overwrite, and no captured destination
        /// state is checked.
        /// </summary>
        public async Task<Profile8ExportWrite> ExportAsync(
            Profile8Document source,
            string destination,
            bool overwrite,
            Func<bool> approveSource,
            ExportWithoutCoverConfirmation? exportWithoutCover = null,
            IProgress<ProfilePortabilityProgress>? progress = null,
            CancellationToken cancellation = default) =>
            Export8Result(await Export7CoreAsync(
                source,
                destination,
                overwrite,
                approveSource,
                exportWithoutCover,
                progress,
                cancellation,
                expectedDestination: null).ConfigureAwait(false));

        /// <summary>
        /// Overwrite is requested exactly when a previous destination hash was captured. The
        /// captured destination is also passed on as the expectation the core checks against.
        /// </summary>
        public async Task<Profile8ExportWrite> ExportAsync(
            Profile8Document source,
            ProfileExportDestination destination,
            Func<bool> approveSource,
            ExportWithoutCoverConfirmation? exportWithoutCover = null,
            IProgress<ProfilePortabilityProgress>? progress = null,
            CancellationToken cancellation = default) =>
            Export8Result(await Export7CoreAsync(
                source,
                destination.Path,
                destination.PreviousSha256 is not null,
                approveSource,
                exportWithoutCover,
                progress,
                cancellation,
                expectedDestination: destination).ConfigureAwait(false));

        /// <summary>
        /// When portability is disabled, it returns Unsupported with its own presentation key
        /// instead of calling the Profile7 recovery.
        /// </summary>
        public async Task<Profile8ExportWrite> RecoverProfile8ExportAsync(Guid operationId, CancellationToken cancellation = default)
        {
            if (!Profile8PortabilityEnabled)
            {
                return PortabilityResultPresentation.Export8(
                    new Profile8ExportWrite(Profile8ExportStatus.Unsupported, null, null, null, "Profile8 portability is not enabled."),
                    "Portability.Export.Profile8Disabled");
            }
            return Export8Result(await RecoverProfile7ExportAsync(operationId, cancellation).ConfigureAwait(false));
        }
        public Task<ProfileExportDestination> CaptureProfile8ExportDestinationAsync(string destination, CancellationToken cancellation = default) => CaptureProfile7ExportDestinationAsync(destination, cancellation);

        /// <summary>
        /// Duplicates from the Profile8 content and appearance. As in promotion, publication is
        /// approved only for a copy that carries a Profile8 document the callback accepts.
        /// </summary>
        public Task<ProfileDuplicateWrite> DuplicateAsync(
            Profile8Document source,
            Func<ProfileCopyNames> currentNames,
            Func<Profile8Document, bool> approvePublication,
            IProgress<ProfileCopyProgress>? progress = null,
            CancellationToken cancellation = default) =>
            DuplicateCoreAsync(source.Content, source.Appearance, currentNames,
                _ => false, progress, cancellation,
                source,
                full => full.Profile8 is Profile8Document profile && approvePublication(profile));

        public Task<ProfileDuplicateWrite> RecoverProfile8DuplicateAsync(
            Guid destinationProfileId,
            CancellationToken cancellation = default)
        {
            // When disabled, this reports RecoveryNeeded rather than Unsupported, so a pending
            // duplicate is not presented as finished.
            if (!Profile8PortabilityEnabled)
            {
                return Task.FromResult(new ProfileDuplicateWrite(
                    CommitOutcome.RecoveryNeeded,
                    null,
                    "Profile8 portability is not enabled."));
            }
            return RecoverCompleteDuplicateAsync(
                destinationProfileId,
                8,
                cancellation);
        }

        /// <summary>
        /// The plain-document overload has no appearance, so null is passed where the Profile6
        /// overload supplies one.
        /// </summary>
        public Task<ProfileCopySourceValidation> ValidateCopySourceAsync(ProfileDocument source, CancellationToken cancellation = default) =>
            ValidateCopySourceCoreAsync(source, null, cancellation);

        public Task<ProfileCopySourceValidation> ValidateCopySourceAsync(Profile6Document source, CancellationToken cancellation = default) =>
            ValidateCopySourceCoreAsync(source.Content, source.Appearance, cancellation);
}
