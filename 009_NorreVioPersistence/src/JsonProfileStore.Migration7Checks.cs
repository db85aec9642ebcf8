/*
 * Guards Profile7 migration against changed evidence, and also loads Profile7 and Profile8
 * documents, finds leftover portability operations and reports Profile8 application evidence. The
 * Migration7 helpers compare stored receipts, registry ownership and profile bytes with what a
 * migration consumed, and throw MigrationFailure on any difference. Migration7VerifyCurrent holds
 * the handles from Migration7Publication while Migration7Approve runs those comparisons. The loads
 * take the per-profile operation semaphore before registryGate. DiscoverPortabilityRecoveryAsync
 * scans receipt directories into a catalog, and ReadProfile8ApplicationEvidenceAsync falls back
 * from a migration inspection to reading the registered file itself.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

public sealed partial class JsonProfileStore : IProfileStore, IProfileAssetStore, IProfileCopyStore, IProfileDuplicateStore,
    IProfile6PortabilityStore, IProfilePortabilityStore, IPortabilityRecoveryObservationStore,
    IProfile6ApplicationStore, IRestorationProfileStore, IProfile7ApplicationStore, IProfile7PortabilityStore,
    IProfile8ApplicationStore, IProfile8PortabilityStore
{
    /// <summary>
    /// Maps to the Profile7 status set; every status not listed becomes Cancelled.
    /// </summary>
    private static Profile7MigrationStatus MapMigrationStatus(ProfileMigrationStatus status) => status switch
    {
        ProfileMigrationStatus.UnsupportedVersion => Profile7MigrationStatus.BlockedNewerVersion,
        ProfileMigrationStatus.BlockedConflict => Profile7MigrationStatus.BlockedConflict,
        ProfileMigrationStatus.OwnershipConflict => Profile7MigrationStatus.Conflicted,
        ProfileMigrationStatus.Retryable => Profile7MigrationStatus.Unavailable,
        _ => Profile7MigrationStatus.Cancelled
    };
    /// <summary>
    /// Decides whether a new migration may build on an earlier receipt. With no evidence anything
    /// passes, and a receipt not in phase Verified blocks. Otherwise source6 must equal the old
    /// target exactly, or decode as the same profile with a strictly higher revision. For example,
    /// with TargetRevision 4, a different source6 at revision 4 blocks and one at revision 5
    /// passes.
    /// </summary>
    private static void Migration7History(Guid id, MigrationEvidence? old, byte[] source6)
    {
        if (old is null) return;
        if (old.Receipt.Phase != "Verified")
            throw new MigrationFailure(ProfileMigrationStatus.BlockedConflict, ProfileMigrationIssue.CurrentConflict,
                "Unresolved Prepared1 cannot be bypassed by Receipt2.");
        if (System.MemoryExtensions.SequenceEqual<byte>(source6, old.Target)) return;
        // Decoding happens only when the bytes differ, so an exact match is accepted without being
        // decoded.
        Profile6Document source = Profile6Codec.Decode(source6);
        if (source.Content.Id != id || source.Content.Revision <= old.Receipt.TargetRevision)
            throw new MigrationFailure(ProfileMigrationStatus.BlockedConflict, ProfileMigrationIssue.CurrentConflict,
                "Receipt1 lineage requires exact historical target6 or a legitimate strictly newer source6.");
    }
    /// <summary>
    /// Reads the current owner and requires it to match the expected registration.
    /// </summary>
    private async Task Migration7CheckOwner(Guid id, ProfileDocument content, ProfileRegistration expected, CancellationToken cancellation = default)
    {
        Migration7SameOwner(await MigrationOwner(id, content, expected, cancellation).ConfigureAwait(false), expected);
    }
    private static void Migration7SameOwner(ProfileRegistration actual, ProfileRegistration expected)
    {
        // Owners are compared by OwnerHash. Any difference throws with status Cancelled and issue
        // OwnerChanged.
        if (Profile7MigrationReceiptCodec.OwnerHash(actual) != Profile7MigrationReceiptCodec.OwnerHash(expected))
            throw new MigrationFailure(ProfileMigrationStatus.Cancelled, ProfileMigrationIssue.OwnerChanged,
                "The consumed registered Profile ownership changed; migration does not transfer authority.");
    }

    /// <summary>
    /// When expected is null, reading the path must give no bytes; otherwise it must give exactly
    /// expected. Any other case throws BlockedConflict.
    /// </summary>
    private async Task Migration7RequireBytes(string path, byte[]? expected = null)
    {
        byte[]? actual = await MigrationOptional(path).ConfigureAwait(false);
        // The conditional binds last. The null branch tests for presence, and the other branch
        // tests for absence or a byte mismatch.
        if (expected is null ? actual is not null : actual is null ||
            !System.MemoryExtensions.SequenceEqual<byte>(actual, expected))
            throw new MigrationFailure(ProfileMigrationStatus.BlockedConflict, ProfileMigrationIssue.CurrentConflict,
                "Consumed migration evidence changed; preserve it without overwrite or cleanup.");
    }

    /// <summary>
    /// Runs the checks synchronously by blocking on async reads, in this order: Profile8 receipt,
    /// registry owner, historical receipt, Profile7 receipt, then the main profile bytes. It
    /// returns true or throws, never false. successor defaults to null, which requires the Profile8
    /// receipt to be absent.
    /// </summary>
    private bool Migration7Approve(Guid id, byte[] main, ProfileDocument content, ProfileRegistration owner,
        byte[] receipt, byte[] historical, byte[]? successor = null)
    {
        Migration7RequireBytes(Profile8MigrationReceiptPath(id), successor).GetAwaiter().GetResult();
        Migration7SameOwner(MigrationOwnerLocked(id, content, owner), owner);
        Migration7RequireBytes(MigrationReceiptPath(id), historical).GetAwaiter().GetResult();
        Migration7RequireBytes(Profile7MigrationReceiptPath(id), receipt).GetAwaiter().GetResult();
        // main must be the exact current bytes of the profile file.
        if (!System.MemoryExtensions.SequenceEqual<byte>(files.ReadBytes(files.ProfilePath(id)).GetAwaiter().GetResult(), main))
            throw new MigrationFailure(ProfileMigrationStatus.BlockedConflict, ProfileMigrationIssue.None,
                "Main is no longer the exact admitted source/current target.");
        return true;
    }

    /// <summary>
    /// Holds the publication handles for the whole check. Afterwards it decodes the current file
    /// with the Profile7 or Profile6 codec chosen by target7 and requires its id to equal the
    /// registered id.
    /// </summary>
    private async Task Migration7VerifyCurrent(Guid id, byte[] main, ProfileDocument content, ProfileRegistration owner,
        byte[] receipt, byte[] historical, bool target7)
    {
        using var held = await Migration7Publication(id, historical, receipt, main).ConfigureAwait(false);
        Migration7Approve(id, main, content, owner, receipt, historical);
        // The file is read again after approval, and a decode failure propagates as the codec
        // throws it.
        var current = await files.ReadBytes(files.ProfilePath(id)).ConfigureAwait(false);
        Guid? currentId = target7 ? Profile7Codec.Decode(current).Content.Id : Profile6Codec.Decode(current).Content.Id;
        if (currentId != id)
            throw new JsonException("Current Profile identity differs from registered target.");
    }

    /// <summary>
    /// Returns one disposable that owns the MigrationPublication result, a registry directory pin,
    /// and read handles on the registry and on each evidence file passed as non-null. Disposing it
    /// falls to the caller. If any open fails, everything already added is disposed before the
    /// exception is rethrown.
    /// </summary>
    private async Task<IDisposable> Migration7Publication(Guid id, byte[]? historical, byte[]? receipt, byte[]? main)
    {
        var pins = new Migration7Pins();
        try
        {
            pins.Add(await MigrationPublication().ConfigureAwait(false));
            pins.Add(new WindowsFiles.DirectoryPins(files.RegistryPath, false));
            pins.Add(WindowsFiles.OpenRead(files.RegistryPath, false));
            if (historical is not null)
                pins.Add(WindowsFiles.OpenRead(MigrationReceiptPath(id), false));
            if (receipt is not null)
                pins.Add(WindowsFiles.OpenRead(Profile7MigrationReceiptPath(id), false));
            if (main is not null)
                pins.Add(WindowsFiles.OpenRead(files.ProfilePath(id), false));
            return pins;
        }
        catch
        {
            pins.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Get-only, so only constructors set it.
    /// </summary>
    public bool Profile7PortabilityEnabled { get; }
    public JsonProfileStore(string rootDirectory, IProfileCoverCodec coverCodec) :
        this(new DocumentFiles(rootDirectory), coverCodec)
    {
    }
    /// <summary>
    /// This constructor turns on both Profile6 and Profile7 portability, unlike the files-only
    /// constructor.
    /// </summary>
    internal JsonProfileStore(DocumentFiles files, IProfileCoverCodec coverCodec)
    {
        this.files = files;
        portabilityCoverCodec = coverCodec;
        Profile6PortabilityEnabled = true;
        Profile7PortabilityEnabled = true;
    }
    /// <summary>
    /// Returns a Profile7 document only when its id and managed audio check out. Failures of the
    /// listed kinds come back as statuses; other exception types propagate.
    /// </summary>
    public async Task<DocumentLoad<Profile7Document>> LoadProfile7ForPortabilityAsync(
        Guid profileId, CancellationToken cancellation = default)
    {
        if (!Profile7PortabilityEnabled)
            return new DocumentLoad<Profile7Document>(LoadStatus.UnavailableStorage, null, "Profile7 portability is not enabled.");
        // The per-profile semaphore is taken first, then registryGate; finally releases them in
        // reverse order.
        SemaphoreSlim order = ProfileOperation(profileId);
        bool entered = false, locked = false;
        try
        {
            await order.WaitAsync(cancellation).ConfigureAwait(false);
            entered = true;
            await registryGate.WaitAsync(cancellation).ConfigureAwait(false);
            locked = true;
            // The cover registry is refreshed first. CoverOwner's result is discarded, so only an
            // exception from it changes the outcome, through the catch clauses below.
            await RefreshCoverRegistry(cancellation).ConfigureAwait(false);
            CoverOwner(profileId);
            // The bytes are decoded as Profile7. A decode failure becomes a status only if its
            // type is one the catches list.
            Profile7Document document = Profile7Codec.Decode(
                await files.ReadBytes(files.ProfilePath(profileId), cancellation).ConfigureAwait(false));
            return document.Content.Id != profileId || ManagedError(document.Content) is not null
                ? new DocumentLoad<Profile7Document>(LoadStatus.UnavailableConflict, null,
                    "Profile identity or required owned audio differs.")
                : new DocumentLoad<Profile7Document>(LoadStatus.Loaded, document, null);
        }
        catch (OperationCanceledException)
        {
            return new DocumentLoad<Profile7Document>(LoadStatus.Cancelled, null, null);
        }
        catch (NotSupportedException exception)
        {
            // NotSupportedException maps to UnavailableStorage.
            return new DocumentLoad<Profile7Document>(LoadStatus.UnavailableStorage, null, exception.Message);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            // IO, access, JSON and argument errors become Failed.
            return new DocumentLoad<Profile7Document>(LoadStatus.Failed, null, exception.Message);
        }
        finally
        {
            if (locked) registryGate.Release();
            if (entered) order.Release();
        }
    }
    public Task<ProfileCopySourceValidation> ValidateCopySourceAsync(Profile7Document source,
        CancellationToken cancellation = default) => ValidateCompleteCopySourceAsync(source, cancellation);
    /// <summary>
    /// Builds the catalog from three sources: export-operations and copy-operations under the root,
    /// then cover-operations under each registered profile. Only the registry snapshot is taken
    /// under registryGate; the directory scans run outside it.
    /// </summary>
    public async Task<PortabilityRecoveryCatalog> DiscoverPortabilityRecoveryAsync(CancellationToken cancellation = default)
    {
        var entries = ImmutableArray.CreateBuilder<PortabilityRecoveryEntry>();
        var notes = ImmutableArray.CreateBuilder<string>();
        await Add(Path.Combine(files.Root, "export-operations"), PortabilityRecoveryKind.Profile7Export, null).ConfigureAwait(false);
        await Add(Path.Combine(files.Root, "copy-operations"), PortabilityRecoveryKind.ProfileDuplicate, null).ConfigureAwait(false);
        await registryGate.WaitAsync(cancellation).ConfigureAwait(false);
        Guid[] profileIds;
        try
        {
            // If the registry cannot be refreshed, cover receipts are skipped and a note records
            // why. Export and copy entries already found stay in the catalog.
            await RefreshCoverRegistry(cancellation).ConfigureAwait(false);
            profileIds = [.. registry.Keys];
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException) 
        { notes.Add("Registered cover receipt inventory unavailable: " + exception.Message); profileIds = []; }
        finally { registryGate.Release(); }
        foreach (Guid id in profileIds)
            await Add(Path.Combine(files.ProfileDirectory(id), "cover-operations"), PortabilityRecoveryKind.ProfileCover1, id).ConfigureAwait(false);
        return new PortabilityRecoveryCatalog(entries.ToImmutable(), notes.ToImmutable());

        // Scans the top-level .json files of one directory. A missing directory adds nothing, and
        // a failure to list it becomes one note. A receipt that fails to read or validate becomes
        // a note and stays on disk, while cancellation always propagates.
        async Task Add(string directory, PortabilityRecoveryKind kind, Guid? owner)
        {
            try
            {
                files.CheckPath(directory);
                if (!Directory.Exists(directory)) return;
                using (new WindowsFiles.DirectoryPins(Path.Combine(directory, "observation"), false))
                    foreach (var file in Directory.EnumerateFiles(directory, "*.json", SearchOption.TopDirectoryOnly))
                    {
                        cancellation.ThrowIfCancellationRequested();
                        try
                        {
                            // File names must be an N-format Guid other than Guid.Empty, and that
                            // id is the operation id each receipt is checked against.
                            if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "N", out var operation) || operation == Guid.Empty)
                                throw new JsonException("Noncanonical operation receipt name.");
                            var bytes = await files.ReadBytes(file, cancellation).ConfigureAwait(false);
                            Guid profileId;
                            string summary;
                            if (kind == PortabilityRecoveryKind.ProfileCover1)
                            {
                                var cover = CoverReceiptCodec.Decode(bytes);
                                // A cover receipt must name the scanned operation and the profile
                                // whose directory is being scanned. Completed cover receipts are
                                // not listed.
                                if (cover.OperationId != operation || cover.OwnerProfileId != owner) throw new JsonException("Cover receipt identity mismatch.");
                                if (cover.Phase == CoverOperationPhase.Completed) continue;
                                profileId = cover.OwnerProfileId;
                                summary = "Cover · " + cover.Phase;
                            }
                            else if (kind == PortabilityRecoveryKind.Profile7Export)
                            {
                                var export = DecodeExport7Receipt(bytes);
                                // An export receipt needs a nonempty profile id and a source hash
                                // that CvoPackage.ValidHash accepts.
                                if (export.OperationId != operation || export.ProfileId == Guid.Empty || !CvoPackage.ValidHash(export.SourceSha256))
                                    throw new JsonException("Export receipt identity mismatch.");
                                profileId = export.ProfileId;
                                summary = "Export · retained destination observation";
                            }
                            else
                            {
                                // A duplicate receipt must have representation version 1, and its
                                // file name is the destination profile id. The entry reports the
                                // source profile instead.
                                if (Representation.VersionStatus(bytes, 1) != LoadStatus.Loaded) throw new JsonException("Unsupported operation receipt.");
                                var copy = JsonSerializer.Deserialize<Copy7Receipt>(bytes, CvoPackage.Json) ?? throw new JsonException("Null duplicate receipt.");
                                if (copy.DestinationProfileId != operation || copy.SourceProfileId == Guid.Empty || !CvoPackage.ValidHash(copy.SourceSha256))
                                    throw new JsonException("Duplicate receipt identity mismatch.");
                                profileId = copy.SourceProfileId;
                                summary = "Duplicate · " + (copy.PreparedProfile == null ? "asset staging" : "prepared registration");
                            }
                            // Each entry carries CvoPackage.Hash of the exact receipt bytes that
                            // were read.
                            entries.Add(new PortabilityRecoveryEntry(kind, operation, profileId, CvoPackage.Hash(bytes), summary));
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception receiptFailure) when (receiptFailure is not OutOfMemoryException)
                        { notes.Add(kind + " receipt retained: " + receiptFailure.Message); }
                    }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception inventoryFailure) when (inventoryFailure is not OutOfMemoryException)
            { notes.Add(kind + " inventory unavailable: " + inventoryFailure.Message); }
        }
    }
    /// <summary>
    /// Both reconcile paths share RecoverPortabilityOperationAsync and differ only in the flag. The
    /// Profile8 path returns Blocked without recovering anything when Profile8 application is off.
    /// </summary>
    public Task<PortabilityRecoveryResult> ReconcilePortabilityAsync(PortabilityRecoveryEntry entry,
        CancellationToken cancellation = default) =>
        RecoverPortabilityOperationAsync(entry, false, cancellation);
    public Task<PortabilityRecoveryResult> ReconcileProfile8PortabilityAsync(
        PortabilityRecoveryEntry entry, CancellationToken cancellation = default) =>
        Profile8ApplicationEnabled ? RecoverPortabilityOperationAsync(entry, true, cancellation)
            : Task.FromResult(new PortabilityRecoveryResult(CommitOutcome.Blocked,
                "Profile8 Application composition is not enabled.", null, null, null, null));
    /// <summary>
    /// Get-only; the four-argument constructors set it.
    /// </summary>
    public bool Profile8ApplicationEnabled { get; }
    public JsonProfileStore(string rootDirectory, IProfileCoverCodec coverCodec, bool enableProfile7Application, bool enableProfile8Application)
        : this(new DocumentFiles(rootDirectory), coverCodec, enableProfile7Application, enableProfile8Application) { }
    /// <summary>
    /// Chains to the three-argument constructor, then turns on Profile8 portability regardless of
    /// the arguments. Profile6 application is enabled when either application flag is set.
    /// </summary>
    internal JsonProfileStore(DocumentFiles files, IProfileCoverCodec coverCodec, bool enableProfile7Application, bool enableProfile8Application)
        : this(files, coverCodec, enableProfile7Application)
    {
        Profile8ApplicationEnabled = enableProfile8Application;
        Profile8PortabilityEnabled = true;
        Profile6ApplicationEnabled = enableProfile7Application || enableProfile8Application;
    }
    /// <summary>
    /// Turns Profile8 evidence into a load result. A status with no direct match becomes Cancelled
    /// when the token is cancelled, and Failed otherwise.
    /// </summary>
    public async Task<DocumentLoad<Profile8Document>> LoadProfile8Async(
        Guid id, CancellationToken cancellation = default)
    {
        Profile8ApplicationEvidence evidence = await
            ReadProfile8ApplicationEvidenceAsync(id, cancellation).ConfigureAwait(false);
        return evidence.Status == RestorationProfileStatus.Loaded && evidence.Profile is not null
            ? new DocumentLoad<Profile8Document>(LoadStatus.Loaded, evidence.Profile, null)
            : new DocumentLoad<Profile8Document>(
                evidence.Status switch { RestorationProfileStatus.Missing => LoadStatus.Missing, RestorationProfileStatus.Invalid => LoadStatus.Corrupt, RestorationProfileStatus.Conflict => LoadStatus.UnavailableConflict, RestorationProfileStatus.Blocked => LoadStatus.UnavailableStorage, _ => cancellation.IsCancellationRequested ? LoadStatus.Cancelled : LoadStatus.Failed }, null, evidence.Detail);
    }
    /// <summary>
    /// Reports what the registered profile currently is. That is a loaded Profile8 document when
    /// the migration inspection succeeds, or the inspection's safe Profile7 form when it offers
    /// one. Otherwise it is a summary read from the file itself while the profile's operation
    /// semaphore is held.
    /// </summary>
    public async Task<Profile8ApplicationEvidence> ReadProfile8ApplicationEvidenceAsync(
        Guid id, CancellationToken cancellation = default)
    {
        if (!Profile8ApplicationEnabled)
            return new Profile8ApplicationEvidence(
                RestorationProfileStatus.Unavailable, null, null, null, null, null,
                "Profile8 Application composition is not enabled.");
        if (id == Guid.Empty)
            return new Profile8ApplicationEvidence(
                RestorationProfileStatus.Missing, null, null, null, null, null, null);
        // The inspection runs before this method takes any lock.
        Profile8MigrationResult result = await InspectRegisteredProfile8MigrationAsync(
            id, cancellation).ConfigureAwait(false);
        if (result.Success && result.Document is not null)
            return new Profile8ApplicationEvidence(
                RestorationProfileStatus.Loaded, result.Document, result.DurableSha256,
                8, result.Document.Content.Revision, null, result.CleanupWarning)
            { Summary = Summarize(result.Document.Content, 8) };
        // Maps the inspection status; for example, BlockedMigratableCorpus becomes NeedsMigration,
        // BlockedCorrupt becomes Invalid, and unlisted statuses become Unavailable.
        RestorationProfileStatus status = result.Status switch
        {
            Profile8MigrationStatus.BlockedUnresolved => RestorationProfileStatus.Missing,
            Profile8MigrationStatus.BlockedInvalidLineage or Profile8MigrationStatus.Conflicted
                => RestorationProfileStatus.Conflict,
            Profile8MigrationStatus.BlockedNewerVersion => RestorationProfileStatus.Blocked,
            Profile8MigrationStatus.BlockedMigratableCorpus => RestorationProfileStatus.NeedsMigration,
            Profile8MigrationStatus.BlockedConflict or Profile8MigrationStatus.BlockedCorrupt
                => RestorationProfileStatus.Invalid,
            _ => RestorationProfileStatus.Unavailable
        };
        // A safe Profile7 form is reported with format version 7 and its own source hash, but no
        // Profile8 document.
        if (result.Safe7 is { } safe)
            return new Profile8ApplicationEvidence(status, null, safe.SourceSha256, 7,
                safe.Document.Content.Revision, safe, result.Detail)
            { Summary = Summarize(safe.Document.Content, 7) };
        // Missing is returned without reading the file.
        if (status == RestorationProfileStatus.Missing)
            return new Profile8ApplicationEvidence(status, null, null, null, null, null, result.Detail);
        SemaphoreSlim order = ProfileOperation(id);
        bool entered = false;
        try
        {
            await order.WaitAsync(cancellation).ConfigureAwait(false);
            entered = true;
            // The owner is read first, and MigrationOwnerLocked is then called with it while the
            // publication handle is held. Its result is discarded, so only an exception from it
            // changes the outcome.
            ProfileRegistration owner = await MigrationOwner(id, null, null, cancellation)
                .ConfigureAwait(false);
            using IDisposable publication = await MigrationPublication().ConfigureAwait(false);
            MigrationOwnerLocked(id, null, owner);
            byte[] bytes = await files.ReadBytes(files.ProfilePath(id), cancellation)
                .ConfigureAwait(false);
            // IdentifyComplete picks the codec, and anything that is not Profile6, 7 or 8 is
            // decoded as Profile5.
            ProfileFormatVersion version = ProfileCodecs.IdentifyComplete(bytes);
            ProfileDocument document = version switch
            {
                ProfileFormatVersion.Profile8 => Profile8Codec.Decode(bytes).Content,
                ProfileFormatVersion.Profile7 => Profile7Codec.Decode(bytes).Content,
                ProfileFormatVersion.Profile6 => Profile6Codec.Decode(bytes).Content,
                _ => Profile5Codec.Decode(bytes)
            };
            if (document.Id != id)
                return new Profile8ApplicationEvidence(
                    RestorationProfileStatus.Invalid, null, null, null, null, null,
                    "Registered Profile identity mismatch.");
            // The evidence keeps the mapped status and adds the file hash, the identified version,
            // the revision and a summary.
            return new Profile8ApplicationEvidence(
                version == ProfileFormatVersion.Profile5 &&
                status == RestorationProfileStatus.Blocked
                    ? RestorationProfileStatus.Blocked : status,
                null, Hash8(bytes), (int)version, document.Revision, null,
                result.Detail) { Summary = Summarize(document, (int)version) };
        }
        catch (FileNotFoundException)
        {
            // A registration whose document file or directory is missing yields Invalid evidence.
            return new Profile8ApplicationEvidence(
                RestorationProfileStatus.Invalid, null, null, null, null, null,
                "The registered Profile document is missing.");
        }
        catch (DirectoryNotFoundException)
        {
            return new Profile8ApplicationEvidence(
                RestorationProfileStatus.Invalid, null, null, null, null, null,
                "The registered Profile directory is missing.");
        }
        catch (OperationCanceledException exception)
        {
            // Cancellation is returned as Unavailable evidence rather than thrown, with its
            // message joined to the inspection detail.
            return new Profile8ApplicationEvidence(
                RestorationProfileStatus.Unavailable, null, null, null, null, null,
                JoinDetail(result.Detail, exception.Message));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Other failures keep the mapped status and append the exception message to the
            // inspection detail.
            return new Profile8ApplicationEvidence(
                status, null, null, null, null, null,
                JoinDetail(result.Detail, exception.Message));
        }
        finally
        {
            if (entered) order.Release();
        }
    }
}
