/*
 * Retires single owned assets and whole profiles, deleting their files only after a byte-exact
 * check, and records portability observations; it also holds the Profile6 Application constructor
 * and the checks on that setting. Retirement first writes a Retiring flag to the registry, then
 * calls CleanupAsset, or CleanupProfile for a profile that is retiring as a whole. Once the flag
 * is written, a later failure still reports Committed with a detail. These methods take the
 * per-profile order semaphore, then candidateGate where used, then registryGate. lifetimeGate
 * guards the lease, deleting, identity and background-work sets.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

public sealed partial class JsonProfileStore : IProfileStore, IProfileAssetStore,
    IProfileCopyStore, IProfileDuplicateStore, IProfile6PortabilityStore,
    IProfilePortabilityStore, IPortabilityRecoveryObservationStore,
    IProfile6ApplicationStore, IRestorationProfileStore, IProfile7ApplicationStore,
    IProfile7PortabilityStore, IProfile8ApplicationStore, IProfile8PortabilityStore
{
    /// <summary>
    /// The identity check runs before any lock is taken. The key is then added to audioIdentities,
    /// which CleanupAsset accepts as proof that the asset is audio.
    /// </summary>
    public async Task<DocumentWrite> RetireAsync(Guid profileId, AssetReference asset) {
        string referenceError = ReferenceError(asset, profileId);
        if (referenceError != null) return new DocumentWrite(CommitOutcome.Failed, referenceError);
        try { RequireAudioIdentity((profileId, asset.AssetId!.Value)); }
        catch (Exception e) when (e is not OutOfMemoryException) { return new DocumentWrite(CommitOutcome.Failed, e.Message); }
        lock (lifetimeGate) audioIdentities.Add((profileId, asset.AssetId!.Value));
        // intentCommitted marks the point after which the Retiring flag is durable.
        // registryAcquired lets the finally release registryGate only if it was taken.
        bool intentCommitted = false, registryAcquired = false;
        SemaphoreSlim order = ProfileOperation(profileId);
        await order.WaitAsync().ConfigureAwait(false);
        try {
            await registryGate.WaitAsync().ConfigureAwait(false); registryAcquired = true;
            string error = await InitializeRegistry(CancellationToken.None).ConfigureAwait(false);
            if (error != null) return new DocumentWrite(CommitOutcome.Failed, error);
            if (!registry.TryGetValue(profileId, out var profile)) return new DocumentWrite(CommitOutcome.Failed, "Asset owner is not registered.");
            // A profile already retiring as a whole must pass the legacy-owner check. That check
            // throws for a Profile7 or Profile8 document, and the catch then reports Failed.
            if (profile.State == RegistrationState.Retiring)
                await RequireLegacyOwnerCleanup(profileId).ConfigureAwait(false);
            OwnedAsset owned = profile.Assets.FirstOrDefault(a => a.Id == asset.AssetId);
            // An asset missing from the inventory counts as already retired and reports Committed.
            if (owned == null) return new DocumentWrite(CommitOutcome.Committed,
                "Asset is absent from the owned inventory; no deletion performed.");
            // The Retiring flag is written only once; a retry on an asset that is already flagged
            // goes straight to cleanup.
            if (!owned.Retiring) {
                var next = new Dictionary<Guid, ProfileRegistration>(registry);
                next[profileId] = profile with { Assets = profile.Assets.Select(
                    a => a.Id == owned.Id ? a with { Retiring = true } : a).ToArray() };
                var write = await WriteRegistry(next, CancellationToken.None).ConfigureAwait(false);
                if (write.Outcome != CommitOutcome.Committed) return write;
            }
            intentCommitted = true;
            // A retiring profile is cleaned as a whole; otherwise only this asset is cleaned, with
            // protectDurable set so a file still referenced by the latest durable profile is kept.
            return registry[profileId].State == RegistrationState.Retiring
                ? await CleanupProfile(profileId).ConfigureAwait(false)
                : await CleanupAsset((profileId, owned.Id), true).ConfigureAwait(false);
        } catch (Exception e) when (e is not OutOfMemoryException) {
            Diagnose("Asset retirement retained: " + e.Message);
            // After the intent is written, a cleanup exception still reports Committed, because
            // the retirement stands and cleanup can run again.
            return new DocumentWrite(intentCommitted ? CommitOutcome.Committed : CommitOutcome.Failed,
                intentCommitted ? "Retirement intent retained; cleanup failed: " + e.Message : e.Message);
        } finally { if (registryAcquired) registryGate.Release(); order.Release(); }
    }

    /// <summary>
    /// Queues cleanup of one asset on the thread pool under the same order semaphore and
    /// registryGate. The registry is read again because the state may have changed since the call.
    /// Only a retiring profile, or an asset still flagged Retiring, is cleaned.
    /// </summary>
    private void ScheduleCleanup((Guid ProfileId, Guid AssetId) key) {
        Task work = Task.Run(async () => {
            SemaphoreSlim order = ProfileOperation(key.ProfileId);
            await order.WaitAsync().ConfigureAwait(false);
            bool registryAcquired = false;
            try {
                await registryGate.WaitAsync().ConfigureAwait(false); registryAcquired = true;
                // The registry is not initialized here; a recorded registry error is only logged.
                if (registryError != null) { Diagnose(registryError); return; }
                if (!registry.TryGetValue(key.ProfileId, out var profile)) return;
                if (profile.State == RegistrationState.Retiring)
                    await CleanupProfile(key.ProfileId).ConfigureAwait(false);
                else if (profile.Assets.Any(a => a.Id == key.AssetId && a.Retiring))
                    await CleanupAsset(key, true).ConfigureAwait(false);
            } catch (Exception e) when (e is not OutOfMemoryException) {
                Diagnose("Deferred cleanup retained: " + e.Message);
            } finally { if (registryAcquired) registryGate.Release(); order.Release(); }
        });
        // The task is added before the removal continuation is attached, so the removal always
        // comes after the add, even if the work has already finished.
        lock (lifetimeGate) assetWork.Add(work);
        _ = work.ContinueWith(done => {
            lock (lifetimeGate) assetWork.Remove(done);
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// Repeats until a snapshot is empty, because new work can be scheduled while the previous
    /// snapshot is being awaited.
    /// </summary>
    public async Task JoinAssetWorkAsync() {
        for (;;) {
            Task[] snapshot;
            lock (lifetimeGate) snapshot = assetWork.ToArray();
            if (snapshot.Length == 0) return;
            await Task.WhenAll(snapshot).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Retires a whole registered profile. It refuses the empty id, unregistered ids and Profile7
    /// documents, and retires any pending import first. It then marks the profile and every asset
    /// Retiring in one registry write and runs CleanupProfile. The three gates are released in
    /// reverse order of acquisition.
    /// </summary>
    public async Task<DocumentWrite> DeleteAsync(Guid profileId) {
        if (profileId == Guid.Empty) return new DocumentWrite(CommitOutcome.Failed, "Empty Profile identity.");
        bool intentCommitted = false;
        SemaphoreSlim order = ProfileOperation(profileId);
        await order.WaitAsync().ConfigureAwait(false);
        await candidateGate.WaitAsync().ConfigureAwait(false);
        await registryGate.WaitAsync().ConfigureAwait(false);
        try {
            string error = await InitializeRegistry(CancellationToken.None).ConfigureAwait(false);
            if (error != null) return new DocumentWrite(CommitOutcome.Failed, error);
            if (!registry.TryGetValue(profileId, out var profile))
                return new DocumentWrite(CommitOutcome.Failed, "Unregistered Profile paths are never deleted.");
            // A missing file or directory does not block deletion. Other read failures reach the
            // outer catch as Failed, since the intent is not yet written.
            try {
                byte[] current = await files.ReadBytes(
                    files.ProfilePath(profileId), CancellationToken.None).ConfigureAwait(false);
                if (ProfileCodecs.Identify(current) == ProfileFormatVersion.Profile7)
                    return new DocumentWrite(CommitOutcome.Failed, "Profile7 deletion requires complete typed cover/receipt closure; legacy deletion cannot adopt it.");
            } catch (FileNotFoundException) {
            } catch (DirectoryNotFoundException) {
            }
            var importCleanup = await RetireImportBeforeProfileDelete(profileId).ConfigureAwait(false);
            if (importCleanup.Outcome != CommitOutcome.Committed)
                return importCleanup;
            if (profile.State != RegistrationState.Retiring) {
                var next = new Dictionary<Guid, ProfileRegistration>(registry);
                next[profileId] = profile with { State = RegistrationState.Retiring,
                    Assets = profile.Assets.Select(a => a with { Retiring = true }).ToArray() };
                var write = await WriteRegistry(next, CancellationToken.None).ConfigureAwait(false);
                if (write.Outcome != CommitOutcome.Committed) return write;
            }
            intentCommitted = true;
            return await CleanupProfile(profileId).ConfigureAwait(false);
        } catch (Exception e) when (e is not OutOfMemoryException) {
            Diagnose("Profile deletion retained: " + e.Message);
            return new DocumentWrite(intentCommitted ? CommitOutcome.Committed : CommitOutcome.Failed,
                intentCommitted ? "Deletion committed; physical cleanup failed: " + e.Message : e.Message);
        } finally { registryGate.Release(); candidateGate.Release(); order.Release(); }
    }

    /// <summary>
    /// Deletes one retired asset file and drops it from the inventory, refusing whenever proof is
    /// lacking. Refusals go through CleanupPending and still report Committed, because the
    /// retirement stays recorded. With protectDurable set, the latest durable profile must load,
    /// belong to this owner, and no longer reference the asset.
    /// </summary>
    private async Task<DocumentWrite> CleanupAsset((Guid ProfileId, Guid AssetId) key, bool protectDurable) {
        // Keys recorded as cover identities are left to the receipt-driven cover path.
        lock (lifetimeGate) if (coverIdentities.ContainsKey(key))
            return CleanupPending("Cover retirement requires its exact operation receipt; WAV cleanup refused.");
        // If the owner is unregistered, or the asset has already left the inventory, there is
        // nothing to do.
        if (!registry.TryGetValue(key.ProfileId, out var profile) ||
            profile.Assets.FirstOrDefault(a => a.Id == key.AssetId) is not { } owned)
            return DocumentWrite.Committed;
        lock (lifetimeGate) if (leases.GetValueOrDefault(key) != 0)
            return new DocumentWrite(CommitOutcome.Committed, "Retirement committed; captured/file/membership leases defer cleanup.");
        if (protectDurable) {
            var latest = await ReadCleanupProfile(key.ProfileId).ConfigureAwait(false);
            if (latest.Status != LoadStatus.Loaded || latest.Document.Id != key.ProfileId)
                return CleanupPending("Retirement committed; durable Profile cannot establish safe removal: " + latest.Status);
            if (Assets(latest.Document).Any(a => a.AssetId == key.AssetId))
                return new DocumentWrite(CommitOutcome.Committed,
                    "Retirement committed; latest durable Profile still references this asset.");
        }
        // The file is treated as audio only if its key is in audioIdentities or the latest profile
        // references it; otherwise no file is deleted.
        bool typed;
        lock (lifetimeGate) typed = audioIdentities.Contains(key);
        if (!typed) {
            var latest = (await ReadCleanupProfile(key.ProfileId).ConfigureAwait(false)).Document;
            typed = latest != null && Assets(latest).Any(a => a.AssetId == key.AssetId);
        }
        if (!typed) return CleanupPending("Unknown inventory type retained; no WAV/PNG guess is cleanup authority.");
        // Leases are checked again after the awaits above. The deleting mark is set in the same
        // lock, so no lease can be taken in between.
        lock (lifetimeGate) {
            if (leases.GetValueOrDefault(key) != 0)
                return new DocumentWrite(CommitOutcome.Committed, "Retirement committed; leases defer cleanup.");
            deleting.Add(key);
        }
        try {
            string file = Path.Combine(files.ProfileDirectory(key.ProfileId), "audio", OwnedAudio.AudioFileName(owned));
            await files.At(FileStage.BeforeOwnedAssetDelete, file).ConfigureAwait(false);
            // The delete callback accepts the file only when its length matches and then its
            // SHA-256 hex matches the inventory; on a length mismatch the hash is skipped. Without
            // protectDurable, the legacy-owner check runs inside the callback and throws for a
            // Profile7 or Profile8 document.
            DocumentWrite removed = await files.DeleteVerified(file, async input => {
                if (!protectDurable) await RequireLegacyOwnerCleanup(key.ProfileId).ConfigureAwait(false);
                bool match = input.Length == owned.Length;
                if (match)
                    match = Convert.ToHexString(await SHA256.HashDataAsync(input).ConfigureAwait(false)) == owned.Sha256;
                return match;
            }, true).ConfigureAwait(false);
            if (removed.Outcome != CommitOutcome.Committed) return CleanupPending("Retirement committed; owned file retained: " + removed.Detail);
            // The inventory is rebuilt from the current registry entry, not from the one captured
            // on entry, and keeps every other asset.
            var next = new Dictionary<Guid, ProfileRegistration>(registry);
            next[key.ProfileId] = registry[key.ProfileId] with { Assets = registry[key.ProfileId].Assets
                .Where(a => a.Id != key.AssetId).ToArray() };
            var registryWrite = await WriteRegistry(next, CancellationToken.None).ConfigureAwait(false);
            return registryWrite.Outcome == CommitOutcome.Committed ? DocumentWrite.Committed
                : CleanupPending("Owned file removed; cleanup inventory update did not commit: " + registryWrite.Detail);
        } finally { lock (lifetimeGate) deleting.Remove(key); }
    }

    /// <summary>
    /// Logs the detail and still reports Committed, because a refused cleanup leaves the retirement
    /// committed.
    /// </summary>
    private DocumentWrite CleanupPending(string detail) {
        Diagnose(detail);
        return new DocumentWrite(CommitOutcome.Committed, detail);
    }

    /// <summary>
    /// Checks the Profile8 migration receipt, then throws IOException if the stored profile is a
    /// complete Profile7 or Profile8 document. A null read passes.
    /// </summary>
    private async Task RequireLegacyOwnerCleanup(Guid id) {
        await Migration7RequireBytes(Profile8MigrationReceiptPath(id), null).ConfigureAwait(false);
        byte[] current = await MigrationOptional(files.ProfilePath(id), CancellationToken.None).ConfigureAwait(false);
        if (current != null && ProfileCodecs.IdentifyComplete(current) is
            ProfileFormatVersion.Profile7 or ProfileFormatVersion.Profile8)
            throw new IOException("Complete Profile deletion requires its typed cover/migration closure; generic owner cleanup refused.");
    }

    /// <summary>
    /// Records an observation about an Export or Duplicate recovery without changing the original
    /// receipt. The receipt's current bytes must still hash to entry.ReceiptSha256. The observation
    /// file is named by the hash of its own bytes, so an identical observation lands on the same
    /// file and is written only if that file is absent. Success is reported only after the file is
    /// read back and matches byte for byte.
    /// </summary>
    public async Task<DocumentWrite> RecordPortabilityObservationAsync(
        PortabilityRecoveryEntry entry, PortabilityRecoveryResult result,
        CancellationToken cancellation = default)
    {
        try {
            // Any other kind throws ArgumentException, which the general catch reports as
            // Indeterminate.
            string receipt = entry.Kind switch {
                PortabilityRecoveryKind.Profile7Export => Export7ReceiptPath(entry.OperationId),
                PortabilityRecoveryKind.ProfileDuplicate => Copy7ReceiptPath(entry.OperationId),
                _ => throw new ArgumentException("Automatic portability evidence is limited to Export and Duplicate.")
            };
            byte[] current = await files.ReadBytes(receipt, cancellation).ConfigureAwait(false);
            if (CvoPackage.Hash(current) != entry.ReceiptSha256)
                return new DocumentWrite(CommitOutcome.Failed, "The original receipt changed during investigation; no observation was recorded.");
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new PortabilityObservation(
                1, entry.Kind, entry.OperationId, entry.ProfileId, entry.ReceiptSha256,
                result.Outcome, result.Detail), CvoPackage.Json);
            string path = Path.Combine(files.Root, "portability-observations",
                CvoPackage.Hash(bytes) + ".json");
            files.CheckPath(path);
            if (!File.Exists(path))
                await files.Write(path, 1, old => old.AsSpan().SequenceEqual(bytes), () => bytes,
                    cancellation).ConfigureAwait(false);
            return (await files.ReadBytes(path, cancellation).ConfigureAwait(false)).AsSpan().SequenceEqual(bytes)
                ? new DocumentWrite(CommitOutcome.Committed, "Exact observation retained; original operation receipt unchanged.")
                : new DocumentWrite(CommitOutcome.Indeterminate, "Observation could not be verified; original receipt retained.");
        } catch (OperationCanceledException) {
            // Cancellation is reported as Failed; any other exception, including a missing
            // receipt, is reported as Indeterminate.
            return new DocumentWrite(CommitOutcome.Failed, "Observation recording cancelled; original receipt retained.");
        } catch (Exception e) when (e is not OutOfMemoryException) {
            return new DocumentWrite(CommitOutcome.Indeterminate, e.Message);
        }
    }

    public bool Profile6ApplicationEnabled { get; }

    /// <summary>
    /// Builds DocumentFiles on the root directory and passes it to the internal constructor.
    /// </summary>
    public JsonProfileStore(string rootDirectory,
        bool enableProfile6Portability, bool enableProfile6Application)
        : this(new DocumentFiles(rootDirectory), enableProfile6Portability,
            enableProfile6Application) { }
    /// <summary>
    /// Runs the two-argument constructor first, then rejects Application without Portability, so
    /// the check comes after that construction.
    /// </summary>
    internal JsonProfileStore(DocumentFiles files,
        bool enableProfile6Portability, bool enableProfile6Application)
        : this(files, enableProfile6Portability) {
        if (enableProfile6Application && !enableProfile6Portability)
            throw new ArgumentException("Profile6 Application requires full Profile6 portability.");
        Profile6ApplicationEnabled = enableProfile6Application;
    }

    /// <summary>
    /// When Application is disabled, this returns UnsupportedVersion without reading anything;
    /// otherwise it delegates to the portability loader.
    /// </summary>
    public Task<DocumentLoad<Profile6Document>> LoadProfile6Async(Guid id,
        CancellationToken cancellation = default) =>
        !Profile6ApplicationEnabled ? Task.FromResult(new DocumentLoad<Profile6Document>(
            LoadStatus.UnsupportedVersion, null, "Profile6 Application composition is not enabled.")) :
        LoadProfile6ForPortabilityAsync(id, cancellation);

    /// <summary>
    /// Only when Application is enabled and the evidence is Profile6Current, probes that the
    /// profile file can still be read. A missing file or directory turns the status into Missing,
    /// while other I/O or access errors leave the evidence unchanged. The bytes read are discarded.
    /// </summary>
    public async Task<RestorationProfileEvidence> ReadApplicationProfileEvidenceAsync(
        Guid id, CancellationToken cancellation = default)
    {
        RestorationProfileEvidence evidence =
            await ReadRestorationProfileAsync(id, cancellation).ConfigureAwait(false);
        if (!Profile6ApplicationEnabled || evidence.Status !=
            RestorationProfileStatus.Profile6Current)
            return evidence;
        try { await files.ReadBytes(files.ProfilePath(id), cancellation).ConfigureAwait(false); }
        catch (FileNotFoundException) {
            return evidence with { Status = RestorationProfileStatus.Missing,
                Detail = "The registered Profile document is missing." };
        }
        catch (DirectoryNotFoundException) {
            return evidence with { Status = RestorationProfileStatus.Missing,
                Detail = "The registered Profile directory is missing." };
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return evidence;
    }
}
