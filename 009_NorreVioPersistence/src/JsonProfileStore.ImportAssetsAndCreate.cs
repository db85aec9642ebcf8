/*
 * Holds the store's shared in-memory state and gates, along with the import-asset, load and create
 * operations built on them. ValidateImportAssetsAsync rechecks a candidate's audio against its
 * stored inventory under candidateGate. CopyCandidateBytes streams one payload to a new file while
 * enforcing its declared length and SHA-256. LoadAsync consults the registry under registryGate
 * and reads the profile file after releasing it. CreateAsync writes a new asset-free profile file,
 * then publishes a registry copy listing it as Active, holding catalogPublicationGate and
 * registryGate in that order.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

public sealed partial class JsonProfileStore : IProfileStore, IProfileAssetStore, IProfileCopyStore, IProfileDuplicateStore,
    IProfile6PortabilityStore, IProfilePortabilityStore, IPortabilityRecoveryObservationStore, IProfile6ApplicationStore,
    IRestorationProfileStore, IProfile7ApplicationStore, IProfile7PortabilityStore, IProfile8ApplicationStore,
    IProfile8PortabilityStore
{
    private readonly Dictionary<Guid, CoverRequestToken> coverRequests = [];
    private readonly Dictionary<(Guid ProfileId, Guid AssetId), ProfileCoverReference> coverIdentities = new();
    private readonly HashSet<(Guid ProfileId, Guid AssetId)> audioIdentities = new();
    private readonly HashSet<Guid> candidateCleanupQueued = [];
    private HashSet<Guid> candidateCleanupAgain = [];
    private readonly Dictionary<(Guid ProfileId, Guid CandidateId), int> candidateReads = new();
    /// <summary>
    /// ImportAsync and ValidateImportAssetsAsync hold this while they use candidate state. Each
    /// SemaphoreSlim here starts with one free slot out of one, so it admits a single holder.
    /// </summary>
    private readonly SemaphoreSlim candidateGate = new(1, 1);
    private readonly Dictionary<Guid, StoredImportCandidate> importCandidates = new();
    private readonly Dictionary<Guid, byte[]> candidateDurableBytes = new();
    private Guid[] candidateIds = Array.Empty<Guid>();
    private readonly List<ImportDiagnostic> candidateLoadDiagnostics = [];
    /// <summary>
    /// LoadAsync, CreateAsync and ClearPreparedCandidate read registry under this gate.
    /// </summary>
    private readonly SemaphoreSlim registryGate = new(1, 1);
    /// <summary>
    /// CreateAsync takes this before registryGate and releases the two in reverse order.
    /// </summary>
    private readonly SemaphoreSlim catalogPublicationGate = new(1, 1);
    /// <summary>
    /// A plain monitor lock; LoadAsync holds it while ManagedError checks a loaded document.
    /// </summary>
    private readonly object lifetimeGate = new();
    /// <summary>
    /// CreateAsync does not add to this dictionary in place; it copies it and hands the copy to
    /// WriteRegistry.
    /// </summary>
    private Dictionary<Guid, ProfileRegistration> registry = new();
    private readonly Dictionary<(Guid ProfileId, Guid AssetId), int> leases = new();
    private readonly HashSet<(Guid ProfileId, Guid AssetId)> deleting = new();
    private readonly HashSet<Task> assetWork = [];
    private readonly Dictionary<Guid, SemaphoreSlim> profileOperations = new();
    private ImmutableArray<string> diagnostics = ImmutableArray<string>.Empty;
    private readonly Dictionary<Guid, (ExportWithoutCoverConfirmation Confirmation, string Reason)> coverOmissions = new();
    /// <summary>
    /// Sets only files, so the portability and application flags keep their default values.
    /// </summary>
    internal JsonProfileStore(DocumentFiles files) => this.files = files;
    /// <summary>
    /// Returns every problem found, not just the first. When the candidate is no longer usable, it
    /// returns a single lifetime diagnostic instead.
    /// </summary>
    public async Task<ProfileCopySourceValidation> ValidateImportAssetsAsync(ImportCandidate candidate,
        CancellationToken cancellation = default)
    {
        var issues = ImmutableArray.CreateBuilder<ProfileCopyDiagnostic>();
        await candidateGate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            await InitializeCandidates(cancellation).ConfigureAwait(false);
            // The candidate must be stored, its stored document id must equal the snapshot's
            // profile id, and its phase must be Pending, Ready or Staging.
            if (!importCandidates.TryGetValue(candidate.Id, out var stored)
                || stored.Document.Id != candidate.Profile.Id
                || (stored.Phase is not (ImportCandidatePhase.Pending or ImportCandidatePhase.Ready or ImportCandidatePhase.Staging)))
                return new ProfileCopySourceValidation(ImmutableArray.Create(new ProfileCopyDiagnostic(
                    ProfileCopyIssue.CandidateLifetimeUnavailable, "Candidate lifetime is no longer pending.")));
            var inventory = stored.Assets.ToDictionary(asset => asset.Id);
            foreach (var asset in Assets(candidate.Profile).Distinct())
            {
                // Cancellation is checked per asset and propagates, because the catch filter below
                // excludes it.
                cancellation.ThrowIfCancellationRequested();
                var owned = asset.AssetId is not { } assetId || !inventory.TryGetValue(assetId, out var record)
                    ? null
                    : record;
                // Reference errors take precedence: an invalid reference is reported without
                // looking at the inventory or reading the file.
                var error = ReferenceError(asset, candidate.Profile.Id);
                if (error is not null)
                    issues.Add(new ProfileCopyDiagnostic(ProfileCopyIssue.RepresentationOrReferenceInvalid, error,
                        Asset: asset));
                else if (owned is null)
                    issues.Add(new ProfileCopyDiagnostic(ProfileCopyIssue.CandidateAssetMissing,
                        "Required candidate audio is missing.", Asset: asset));
                else
                    try
                    {
                        using var input = OpenRead(asset);
                        // Length is compared first, so a size mismatch is reported without hashing
                        // the file.
                        if (input.Length != owned.Length ||
                            Convert.ToHexString(await SHA256.HashDataAsync(input, cancellation).ConfigureAwait(false)) !=
                            owned.Sha256)
                            issues.Add(new ProfileCopyDiagnostic(ProfileCopyIssue.CandidateAssetIntegrityMismatch,
                                "Candidate audio differs from its owned inventory.", Asset: asset));
                    }
                    catch (FileNotFoundException exception)
                    {
                        // A file deleted after the inventory lookup counts as missing, and so does
                        // a missing directory in the next clause.
                        issues.Add(new ProfileCopyDiagnostic(ProfileCopyIssue.CandidateAssetMissing, exception.Message,
                            Asset: asset));
                    }
                    catch (DirectoryNotFoundException exception)
                    {
                        issues.Add(new ProfileCopyDiagnostic(ProfileCopyIssue.CandidateAssetMissing, exception.Message,
                            Asset: asset));
                    }
                    catch (Exception exception) when (exception is not OutOfMemoryException
                                                      and not OperationCanceledException)
                    {
                        // Any other read failure, such as denied access, is reported as unreadable
                        // and validation goes on with the next asset.
                        issues.Add(new ProfileCopyDiagnostic(ProfileCopyIssue.CandidateAssetUnreadable,
                            exception.Message, Asset: asset));
                    }
            }

            return new ProfileCopySourceValidation(issues.ToImmutable());
        }
        finally { candidateGate.Release(); }
    }

    /// <summary>
    /// The overload without a format copies the audio as WAV.
    /// </summary>
    public Task<CandidateAssetWrite> CopyImportAssetAsync(Guid candidateId, string sourcePath,
        CancellationToken cancellation = default) =>
        CopyImportAssetAsync(candidateId, sourcePath, ManagedAudioFormat.Wav, cancellation);

    /// <summary>
    /// Streams one payload into a new file while hashing it. It throws PackageException if the
    /// payload grows past its declared length or 64 MiB, or if it ends shorter or with a different
    /// SHA-256.
    /// </summary>
    private async Task CopyCandidateBytes(Stream source, string destination, OwnedAsset expected,
        CancellationToken cancellation)
    {
        files.CheckPath(destination);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        using var pins = new WindowsFiles.DirectoryPins(destination, true);
        await files.At(FileStage.BeforeAssetCopy, destination).ConfigureAwait(false);
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // CreateNew fails if the destination already exists, so an existing file is never
        // overwritten.
        await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write,
            FileShare.None, ExportPresentationBudget, FileOptions.Asynchronous);
        var buffer = new byte[ExportPresentationBudget];
        long length = 0;
        int count;
        // Each chunk is counted before it is hashed or written, so the chunk that crosses a limit
        // is never written. For example, with 1000 bytes expected, reads of 800 then 400 throw at
        // 1200 with 800 bytes on disk.
        while ((count = await source.ReadAsync(buffer, cancellation).ConfigureAwait(false)) > 0)
        {
            length = checked(length + count);
            if (length > expected.Length || length > 64L * 1024 * 1024)
                throw new PackageException(ImportIssue.PackageTooLarge, "Payload exceeded its declared byte count.");
            digest.AppendData(buffer, 0, count);
            await output.WriteAsync(buffer.AsMemory(0, count), cancellation).ConfigureAwait(false);
            await files.At(FileStage.AssetChunkWritten, destination).ConfigureAwait(false);
        }

        // Input that ends early passes the loop and is caught here; for example, 900 of 1000 bytes
        // gives IntegrityError.
        if (length != expected.Length || Convert.ToHexString(digest.GetHashAndReset()) != expected.Sha256)
            throw new PackageException(ImportIssue.IntegrityError, "Payload digest differs from the declared SHA-256.");
        await files.At(FileStage.BeforeFlush, destination).ConfigureAwait(false);
        // The flush to disk happens only after length and digest have matched.
        output.Flush(true);
    }

    public string RootDirectory => files.Root;
    public JsonProfileStore(string rootDirectory) : this(new DocumentFiles(rootDirectory)) { }

    /// <summary>
    /// The gate covers only the registry lookups; the profile file is read after it is released.
    /// </summary>
    public async Task<DocumentLoad<ProfileDocument>> LoadAsync(Guid profileId,
        CancellationToken cancellation = default)
    {
        // An empty id is rejected before any gate is taken.
        if (profileId == Guid.Empty)
            return new DocumentLoad<ProfileDocument>(LoadStatus.ValidationFailed, null, "Empty Profile identity.");
        bool acquired = false;
        try
        {
            await registryGate.WaitAsync(cancellation).ConfigureAwait(false);
            acquired = true;
            var failure = await InitializeRegistry(cancellation).ConfigureAwait(false);
            if (failure is not null)
                return new DocumentLoad<ProfileDocument>(LoadStatus.Locked, null, failure);
            if (!registry.TryGetValue(profileId, out var registration))
                return new DocumentLoad<ProfileDocument>(LoadStatus.AbsentOrIncomplete, null,
                    "Profile is not officially registered.");
            if (registration.State != RegistrationState.Active)
                return new DocumentLoad<ProfileDocument>(LoadStatus.CommittedCleanupPendingOrRepair, null,
                    "Profile deletion is committed; physical cleanup may remain.");
        }
        catch (OperationCanceledException)
        {
            // Only cancellation during the gate wait or registry initialization is turned into
            // Cancelled here.
            return new DocumentLoad<ProfileDocument>(LoadStatus.Cancelled, null, null);
        }
        finally { if (acquired) registryGate.Release(); }

        // Outcomes from files.Read that carry no document are returned unchanged.
        var loaded = await files.Read(files.ProfilePath(profileId), 5, Representation.Profile, cancellation)
            .ConfigureAwait(false);
        if (loaded.Document is { } document)
        {
            // A document whose id differs from the registered id is not returned, even though it
            // decoded.
            if (document.Id != profileId)
                return new DocumentLoad<ProfileDocument>(LoadStatus.ProfileIdentityMismatch, null,
                    "Profile identity does not match its registered directory.");
            // ManagedError runs under lifetimeGate.
            lock (lifetimeGate)
                if (ManagedError(document) is { } error)
                    return new DocumentLoad<ProfileDocument>(LoadStatus.ValidationFailed, null, error);
        }

        return loaded;
    }

    /// <summary>
    /// Creates a profile with no assets. The document file is written first, then the registry is
    /// republished with the id as Active and an empty owned-asset list.
    /// </summary>
    public async Task<DocumentWrite> CreateAsync(ProfileDocument snapshot, CancellationToken cancellation = default)
    {
        var invalid = ConfigurationValidation.Error(snapshot, ApplicationSettings.Empty);
        if (invalid is not null) return new DocumentWrite(CommitOutcome.Invalid, invalid);
        // Any asset reference makes the snapshot invalid; audio is copied in only after
        // registration.
        if (Assets(snapshot).Any())
            return new DocumentWrite(CommitOutcome.Invalid,
                "Official Create starts without assets; copy audio after registration.");
        bool acquired = false;
        bool catalogAcquired = false;
        try
        {
            // The gate order is catalogPublicationGate, then registryGate; finally releases them
            // in reverse.
            await catalogPublicationGate.WaitAsync(cancellation).ConfigureAwait(false);
            catalogAcquired = true;
            await registryGate.WaitAsync(cancellation).ConfigureAwait(false);
            acquired = true;
            var failure = await InitializeRegistry(cancellation).ConfigureAwait(false);
            if (failure is not null) return new DocumentWrite(CommitOutcome.Invalid, failure);
            if (registry.ContainsKey(snapshot.Id))
                return new DocumentWrite(CommitOutcome.Invalid, "Profile identity is already registered.");
            await files.CreateProfileDirectory(snapshot.Id).ConfigureAwait(false);
            var write = await files.Write(files.ProfilePath(snapshot.Id), 5, _ => false,
                    () => Representation.Encode(snapshot), cancellation)
                .ConfigureAwait(false);
            if (write.Outcome != CommitOutcome.Committed) return write;
            // The new entry is added to a copy, so registry itself is unchanged at this point.
            var updated = new Dictionary<Guid, ProfileRegistration>(registry)
            {
                [snapshot.Id] = new(snapshot.Id, RegistrationState.Active, Array.Empty<OwnedAsset>())
            };
            var published = await WriteRegistry(updated, cancellation).ConfigureAwait(false);
            // When the registry write fails, the profile file stays on disk and the detail names
            // its path, so a committed file can exist without a registration.
            return published.Outcome == CommitOutcome.Committed
                ? new DocumentWrite(CommitOutcome.Committed, JoinDetail(write.Detail, published.Detail))
                : new DocumentWrite(published.Outcome, "Complete Profile exists but official registration did not " +
                    "commit; retained without adoption: " + files.ProfilePath(snapshot.Id) + ". " + published.Detail);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException
                                          and not OperationCanceledException)
        {
            // Failures other than cancellation and out-of-memory become Invalid with the exception
            // message; cancellation propagates.
            return new DocumentWrite(CommitOutcome.Invalid, exception.Message);
        }
        finally
        {
            if (acquired) registryGate.Release();
            if (catalogAcquired) catalogPublicationGate.Release();
        }
    }
}
