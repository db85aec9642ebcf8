/*
 * Keeps the profile registry, saves profile documents and hands out counted leases on managed
 * audio. The registry is read once into an in-memory map, which WriteRegistry replaces only after
 * a committed write; an uncertain write sets an error that the cached initialization keeps
 * returning. SaveAsync takes a per-profile semaphore, catalogPublicationGate and registryGate in
 * that order. It holds asset leases while writing, then retires audio the new document no longer
 * references. Retain and Release count leases per (profile, asset) key under lifetimeGate. Each
 * release may schedule import-candidate cleanup, and the last lease on a retiring asset schedules
 * its cleanup.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

public sealed partial class JsonProfileStore : IProfileStore, IProfileAssetStore, IProfileCopyStore, IProfileDuplicateStore, IProfile6PortabilityStore, IProfilePortabilityStore, IPortabilityRecoveryObservationStore, IProfile6ApplicationStore, IRestorationProfileStore, IProfile7ApplicationStore, IProfile7PortabilityStore, IProfile8ApplicationStore, IProfile8PortabilityStore {
    /// <summary>
    /// Exceptions other than OutOfMemoryException become results. The save is Ineffective unless
    /// the snapshot validates, its profile is actively registered and every audio reference is in
    /// the owner's inventory. A lease on each distinct referenced asset keeps its lease count above
    /// zero until the method returns.
    /// </summary>
    public async Task<DocumentWrite> SaveAsync(ProfileDocument snapshot, CancellationToken cancellation = default) {
        var error = ConfigurationValidation.Error(snapshot, ApplicationSettings.Empty);
        if (error != null) return new DocumentWrite(CommitOutcome.Ineffective, error);
        var retained = new List<IDisposable>();
        var order = ProfileOperation(snapshot.Id); var ordered = false; var committed = false; var catalogAcquired = false;
        try {
            await order.WaitAsync(cancellation).ConfigureAwait(false); ordered = true;
            await catalogPublicationGate.WaitAsync(cancellation).ConfigureAwait(false); catalogAcquired = true;
            await registryGate.WaitAsync(cancellation).ConfigureAwait(false);
            try {
                // InitializeRegistry expects registryGate to be held, which it is here.
                var initializationError = await InitializeRegistry(cancellation).ConfigureAwait(false);
                if (initializationError != null) return new DocumentWrite(CommitOutcome.Ineffective, initializationError);
                lock (lifetimeGate) {
                    if (!registry.TryGetValue(snapshot.Id, out var owner) || owner.State != RegistrationState.Active) return new DocumentWrite(CommitOutcome.Ineffective, "Save requires an active officially registered Profile.");
                    var registryError = ManagedError(snapshot); if (registryError != null) return new DocumentWrite(CommitOutcome.Ineffective, registryError);
                    foreach (var asset in Assets(snapshot).Distinct()) retained.Add(Retain(asset));
                }
            } finally { registryGate.Release(); }

            var destination = files.ProfilePath(snapshot.Id);
            // The durable copy must load intact and belong to this id, and its revision must not
            // be newer than the snapshot's.
            var previous = await files.Read(destination, 5, Representation.Profile, cancellation).ConfigureAwait(false);
            if (previous.Status != LoadStatus.Loaded || previous.Document.Id != snapshot.Id) return new DocumentWrite(CommitOutcome.Ineffective, $"Registered Profile configuration must be intact before Save: {previous.Status}");
            if (previous.Document.Revision > snapshot.Revision) return new DocumentWrite(CommitOutcome.Ineffective, "Stale Profile revision cannot overwrite newer durable content.");
            var encoded = Representation.Encode(snapshot);
            // The guard checks the bytes on disk at write time. It accepts a strictly older
            // revision, or the same revision only when the bytes are identical. Example: disk
            // revision 4 with snapshot 5 writes; disk revision 5 with different content is
            // refused.
            var result = await files.Write(destination, 5, bytes => {
                var current = Representation.Profile(bytes);
                return current.Id == snapshot.Id && ConfigurationValidation.Error(current, ApplicationSettings.Empty) == null && (current.Revision < snapshot.Revision || (current.Revision == snapshot.Revision && bytes.AsSpan().SequenceEqual(encoded)));
            }, () => encoded, cancellation).ConfigureAwait(false);
            if (result.Outcome != CommitOutcome.Committed) return result;
            committed = true;
            // Both gates are released as soon as the profile is committed, so retiring removed
            // audio does not hold them. The flags stop the finally block from releasing them
            // twice.
            catalogPublicationGate.Release(); catalogAcquired = false;
            order.Release(); ordered = false;
            // Each asset referenced before but not after the save is retired once. A retirement
            // problem only adds detail; the outcome stays Committed.
            var currentIds = Assets(snapshot).Select(a => a.AssetId).ToHashSet();
            foreach (var obsolete in Assets(previous.Document).DistinctBy(a => a.AssetId).Where(a => !currentIds.Contains(a.AssetId))) {
                var cleanup = await RetireAsync(snapshot.Id, obsolete).ConfigureAwait(false);
                if (cleanup.Detail != null || cleanup.Outcome != CommitOutcome.Committed) result = new DocumentWrite(CommitOutcome.Committed, JoinDetail(result.Detail, $"Profile committed; asset retirement: {cleanup.Detail ?? cleanup.Outcome.ToString()}"));
            }
            return result;
        } catch (Exception e) when (e is not OutOfMemoryException) {
            // An exception after the commit still reports Committed, with the message as detail.
            // Before the commit, any exception, including cancellation, becomes Ineffective.
            return new DocumentWrite(committed ? CommitOutcome.Committed : CommitOutcome.Ineffective, committed ? "Profile committed; cleanup detail: " + e.Message : e.Message);
        } finally {
            foreach (var lease in retained) lease.Dispose();
            if (catalogAcquired) catalogPublicationGate.Release();
            if (ordered) order.Release();
        }
    }

    /// <summary>
    /// Lists every registry entry in id order, as a relative path made of the 32-digit id plus
    /// profile.json. Active entries are NotLoaded and the rest Locked with a cleanup note. Errors
    /// yield an empty catalog carrying the message.
    /// </summary>
    public async Task<ProfileCatalog> DiscoverAsync(CancellationToken cancellation = default) {
        try {
            await registryGate.WaitAsync(cancellation).ConfigureAwait(false);
            try {
                var registryError = await InitializeRegistry(cancellation).ConfigureAwait(false);
                if (registryError != null) return new ProfileCatalog([], registryError);
                return new ProfileCatalog(registry.Values.OrderBy(p => p.Id).Select(p => new CatalogEntry(p.Id.ToString("N") + "/profile.json", p.Id, p.State == RegistrationState.Active ? LoadStatus.NotLoaded : LoadStatus.Locked, p.State == RegistrationState.Active ? null : "Committed deletion retains cleanup inventory; no startup cleanup executed.")).ToImmutableArray(), null);
            } finally { registryGate.Release(); }
        } catch (Exception e) when (e is not OutOfMemoryException) { return new ProfileCatalog([], e.Message); }
    }

    /// <summary>
    /// Callers hold registryGate. The first completed read is cached: registryInitialized is set
    /// even when loading fails, so a non-Missing failure keeps returning the same error. A missing
    /// file leaves the map unchanged with no error, and the startup inventory is captured only when
    /// there is no error.
    /// </summary>
    private async Task<string?> InitializeRegistry(CancellationToken cancellation) {
        if (registryInitialized) return registryError;
        var registryRead = await files.Read(files.RegistryPath, 1, RegistryRepresentation.Decode, cancellation).ConfigureAwait(false);
        // Cancellation is thrown before anything is cached, so a later call reads the file again.
        if (registryRead.Status == LoadStatus.Cancelled) throw new OperationCanceledException(cancellation);
        lock (lifetimeGate) {
            registryInitialized = true;
            if (registryRead.Status == LoadStatus.Loaded) registry = registryRead.Document.Profiles.ToDictionary(p => p.Id);
            else if (registryRead.Status != LoadStatus.Missing) registryError = $"Profile registry is preserved and unavailable: {registryRead.Status}. {registryRead.Detail}";
            foreach (var profile in registry.Values.Where(p => p.State == RegistrationState.Retiring || p.Assets.Any(a => a.Retiring))) Diagnose($"Profile {profile.Id} retains cleanup inventory; no startup cleanup executed.");
            if (registryError == null) CaptureStartupInventory();
            return registryError;
        }
    }

    /// <summary>
    /// Writes the encoded map. The pre-write check decodes the current bytes and, when
    /// expectedBytes is given, requires an exact match. With expectedBytes, publication also
    /// reopens the file under directory pins and compares length and SHA-256. An empty
    /// expectedBytes means the file must be absent, so an existing file, or a missing file when
    /// bytes were expected, declines.
    /// </summary>
    private async Task<DocumentWrite> WriteRegistry(Dictionary<Guid, ProfileRegistration> next, CancellationToken cancellation = default, Func<bool>? approvePublication = null, byte[]? expectedBytes = null) {
        var result = await files.Write(files.RegistryPath, 1, bytes => {
            RegistryRepresentation.Decode(bytes);
            return expectedBytes == null || bytes.AsSpan().SequenceEqual(expectedBytes);
        }, () => RegistryRepresentation.Encode(next.Values), cancellation,
            approvePublication: expectedBytes == null ? approvePublication : () => {
                if (expectedBytes != null) {
                    try {
                        files.CheckPath(files.RegistryPath);
                        using var _ = new WindowsFiles.DirectoryPins(files.RegistryPath);
                        using var current = WindowsFiles.OpenRead(files.RegistryPath);
                        if (expectedBytes.Length == 0 || current.Length != expectedBytes.Length || !SHA256.HashData(current).SequenceEqual(SHA256.HashData(expectedBytes))) return false;
                    } catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { if (expectedBytes.Length != 0) return false; }
                }
                return approvePublication?.Invoke() ?? true;
            }).ConfigureAwait(false);
        // On Committed the caller's dictionary becomes the registry itself. On Uncertain,
        // registryError is set, and the cached initialization returns it to later callers.
        lock (lifetimeGate) if (result.Outcome == CommitOutcome.Committed) registry = next; else if (result.Outcome == CommitOutcome.Uncertain) registryError = "Registry publication uncertain; further ownership operations require review. " + result.Detail;
        return result;
    }

    /// <summary>
    /// Yields one reference per slot variant, so the same asset can appear more than once.
    /// </summary>
    private static IEnumerable<AssetReference> Assets(ProfileDocument profile) => SlotOwnership.EnumerateSlots(profile).SelectMany(s => s.Slot.Variants).Select(v => v.Asset);
    private static string AssetPath(Guid id, ManagedAudioFormat format = ManagedAudioFormat.Wav) => ManagedAudioPath.For(id, format);
    /// <summary>
    /// Example: a matching owner, a non-empty AssetId, Revision 1 and the canonical path for that
    /// id give null; Revision 0 gives the error text.
    /// </summary>
    private static string? ReferenceError(AssetReference asset, Guid owner) => asset.OwnerProfileId == owner && owner != Guid.Empty && asset.AssetId is { } id && id != Guid.Empty && asset.Revision > 0 && ManagedAudioPath.TryFormat(asset.Path, id, out _) ? null : "Managed audio requires matching registered owner, nonempty AssetId, positive revision and exact canonical audio path.";
    /// <summary>
    /// Reads registry without its own lock; SaveAsync calls it inside lifetimeGate. Each referenced
    /// (profile, asset) pair is added to audioIdentities only after every reference passes.
    /// </summary>
    private string? ManagedError(ProfileDocument profile) {
        if (!registry.TryGetValue(profile.Id, out var owner)) return "Profile has no official registry entry.";
        foreach (var asset in Assets(profile)) {
            var error = ReferenceError(asset, profile.Id); if (error != null) return error;
            var inventory = owner.Assets.FirstOrDefault(a => a.Id == asset.AssetId);
            if (inventory is null) return "Profile references audio absent from its explicit owned inventory.";
            if (OwnedAudio.AudioFormat(inventory) != asset.GetManagedFormat()) return "Profile audio format differs from its explicit owned inventory.";
        }
        lock (lifetimeGate) foreach (var asset in Assets(profile)) audioIdentities.Add((profile.Id, asset.AssetId!.Value)); return null;
    }
    /// <summary>
    /// Example: (null, "b") gives "b", and ("a", "b") gives "a b".
    /// </summary>
    private static string? JoinDetail(string? first, string? next) => first == null ? next : next == null ? first : first + " " + next;
    private void Diagnose(string detail) { lock (lifetimeGate) if (!diagnostics.Contains(detail)) diagnostics = diagnostics.Add(detail); }
    public ImmutableArray<string> CleanupDiagnostics { get { lock (lifetimeGate) return diagnostics; } }
    /// <summary>
    /// A semaphore is created on first use for each profile id and kept in profileOperations, so
    /// later callers for that id share it.
    /// </summary>
    private SemaphoreSlim ProfileOperation(Guid id) { lock (lifetimeGate) { if (!profileOperations.TryGetValue(id, out var gate)) profileOperations[id] = gate = new SemaphoreSlim(1, 1); return gate; } }

    public Task<ManagedAssetCopy> CopyAsync(Guid profileId, string sourceAbsolutePath, CancellationToken cancellation = default) => CopyAsync(profileId, sourceAbsolutePath, ManagedAudioFormat.Wav, cancellation);
    /// <summary>
    /// An asset counts as owned when the registry loaded without error and lists the asset under
    /// its profile, and that profile is not Retiring unless leases already exist. A key being
    /// deleted always throws. A non-owned asset can still be leased only if its profile is
    /// unregistered and a candidate holds the asset.
    /// </summary>
    public IDisposable Retain(AssetReference asset) {
        RequireAudioIdentity(KeyOf(asset));
        lock (lifetimeGate) {
            var key = KeyOf(asset);
            var owned = registryInitialized && registryError == null && registry.TryGetValue(key.Profile, out var owner) && owner.Assets.Any(a => a.Id == key.Id) && (owner.State != RegistrationState.Retiring || leases.GetValueOrDefault(key) != 0);
            if (deleting.Contains(key) || (!owned && (registry.ContainsKey(key.Profile) || !HasCandidateAsset(key)))) throw new IOException("Managed asset does not have available registered ownership.");
            // Checked arithmetic throws if the lease counter would overflow.
            leases[key] = checked(leases.GetValueOrDefault(key) + 1);
            return new AssetLease(this, key);
        }
    }
    private static (Guid Profile, Guid Id) KeyOf(AssetReference asset) => asset.OwnerProfileId is { } owner && ReferenceError(asset, owner) == null ? (owner, asset.AssetId!.Value) : throw new IOException("Audio reference is not an exact managed ownership reference.");
    private void Release((Guid Profile, Guid Id) key) {
        bool cleanup = false; Guid? candidateCleanup = null;
        // The lease count drops by one. At zero the key is removed, and cleanup is due if the
        // profile is Retiring or that asset is marked retiring.
        lock (lifetimeGate) { var next = leases[key] - 1; if (next > 0) leases[key] = next; else { leases.Remove(key); cleanup = registry.TryGetValue(key.Profile, out var owner) && (owner.State == RegistrationState.Retiring || owner.Assets.Any(a => a.Id == key.Id && a.Retiring)); }
            // The candidate check runs on every release, not only the last one. Both kinds of
            // scheduling happen after lifetimeGate is left.
            candidateCleanup = importCandidates.Values.FirstOrDefault(c => c.Document.Id == key.Profile && !c.AudioRetired && c.Phase is ImportCandidatePhase.ProfileCommitted or ImportCandidatePhase.ProfileRetired)?.Id; }
        if (cleanup) ScheduleCleanup(key);
        if (candidateCleanup is { } id) ScheduleCandidateCleanup(id);
    }
    /// <summary>
    /// The lease and both pins pass to LeasedReadStream. If anything fails before it is built, they
    /// are disposed and the exception is rethrown.
    /// </summary>
    public Stream OpenRead(AssetReference asset) {
        var retained = Retain(asset);
        IDisposable? directory = null;
        IDisposable? ancestry = null;
        try {
            var identity = KeyOf(asset);
            var path = ResolveOwnedAssetPath(identity, out ancestry);
            files.CheckPath(path);
            directory = new WindowsFiles.DirectoryPins(path);
            return new LeasedReadStream(WindowsFiles.OpenRead(path), retained, directory, ancestry);
        } catch { directory?.Dispose(); ancestry?.Dispose(); retained.Dispose(); throw; }
    }

}
