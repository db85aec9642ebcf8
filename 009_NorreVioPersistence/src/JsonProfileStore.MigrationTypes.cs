/*
 * Re-checks, under held file handles, that a version-7 profile copy source is still what the
 * caller saw, and defines small disposables and an exception used around migration publication.
 * Approve reads the registry and the source profile file and checks that the source is registered,
 * active and still owns the listed assets. It also checks any migration guard files. It adds each
 * handle it opens to a shared pin list, and Dispose releases that list in reverse. The remaining
 * types release two semaphores, stand in as an empty lease, or carry a migration status and issue
 * on an IOException.
 */
using System.Security.Cryptography;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using SharpCompress.Archives;

namespace NorreVio.Persistence;

public sealed partial class JsonProfileStore : IProfileStore, IProfileAssetStore, IProfileCopyStore, IProfileDuplicateStore,
    IProfile6PortabilityStore, IProfilePortabilityStore, IPortabilityRecoveryObservationStore,
    IProfile6ApplicationStore, IRestorationProfileStore, IProfile7ApplicationStore, IProfile7PortabilityStore, IProfile8ApplicationStore,
    IProfile8PortabilityStore
{
    private sealed partial class CopyProfile7Proof : IDisposable
    {
        /// <summary>
        /// Returns false at the first mismatch and true only when every check passes. Handles added
        /// to pins stay open after it returns, until Dispose, so the checked files stay held for
        /// the caller.
        /// </summary>
        internal bool Approve(bool includeCover, bool retainRegistry = true)
        {
            using var registryDirectory = new WindowsFiles.DirectoryPins(store.files.RegistryPath, false);
            var registrationStream = WindowsFiles.OpenRead(store.files.RegistryPath, false);
            using var registrationProof = new MemoryStream();
            try
            {
                registrationStream.CopyTo(registrationProof);
            }
            finally
            {
                // The registry handle is kept or closed here even when CopyTo throws. With
                // retainRegistry it joins pins and lives until Dispose; otherwise it is closed at
                // once.
                if (retainRegistry) pins.Add(registrationStream);
                else registrationStream.Dispose();
            }
            var owner = RegistryRepresentation.Decode(registrationProof.ToArray()).Profiles
                .SingleOrDefault(p => p.Id == source.Content.Id);
            // Rejects when the source id is absent from the registry or not Active. It also
            // rejects when any inventory asset is missing from the owner's assets as an equal,
            // non-retiring entry.
            if (owner is null || owner.State is not RegistrationState.Active
                || inventory.Values.Any(a => !owner.Assets.Any(b => b == a && !b.Retiring))) return false;
            // The cover is checked only when requested and the source has a cover reference. The
            // owner asset is looked up by id and may be null when passed to CoverMatches.
            if (includeCover && source.Cover is ProfileCoverReference cover
                && !CoverMatches(owner.Assets.FirstOrDefault(a => a.Id == cover.AssetId), cover, false)) return false;
            // The profile's directory pin and read handle are held in pins, unlike the registry
            // directory pin, which the using above releases at method end.
            pins.Add(new WindowsFiles.DirectoryPins(store.files.ProfilePath(source.Content.Id), false));
            var profileStream = WindowsFiles.OpenRead(store.files.ProfilePath(source.Content.Id), false);
            pins.Add(profileStream);
            using var profileProof = new MemoryStream();
            profileStream.CopyTo(profileProof);
            var bytes = profileProof.ToArray();
            if (migration is not null)
                foreach (var guard in migration)
                {
                    // Each guard maps a file path to its expected bytes, or to null when the file
                    // is expected to be absent. Presence must agree and, when present, contents
                    // must match exactly.
                    var observed = store.MigrationOptional(guard.Key).GetAwaiter().GetResult();
                    if ((guard.Value is null) != (observed is null)
                        || guard.Value is not null && !observed!.AsSpan().SequenceEqual(guard.Value)) return false;
                    if (guard.Value is not null)
                    {
                        // For a present guard, a read handle is also opened and pinned and its
                        // bytes compared again, so the file stays held while the caller proceeds.
                        var guardStream = WindowsFiles.OpenRead(guard.Key, false);
                        pins.Add(guardStream);
                        if (!DocumentFiles.EqualBytes(guardStream, guard.Value).GetAwaiter().GetResult()) return false;
                    }
                }
            // The profile passes if its bytes equal the original snapshot or the source re-encoded
            // by CompleteProfilePortability.Encode with false.
            return bytes.AsSpan().SequenceEqual(original)
                || bytes.AsSpan().SequenceEqual(CompleteProfilePortability.Encode(source, false));
        }

        public void Dispose()
        {
            // Releases in reverse order of adding, so each file handle is closed before a
            // directory pin added earlier.
            foreach (var pin in pins.AsEnumerable().Reverse()) pin.Dispose();
        }
    }

    /// <summary>
    /// Each Dispose releases the registry semaphore and then the catalog semaphore once, pairing
    /// with one earlier wait on each.
    /// </summary>
    private sealed class MigrationPublicationRelease(
        SemaphoreSlim registryOrder,
        SemaphoreSlim catalogOrder) : IDisposable
    {
        public void Dispose()
        {
            registryOrder.Release();
            catalogOrder.Release();
        }
    }

    /// <summary>
    /// A lease that holds nothing, returned where a disposable is needed but no lock or pin was
    /// taken.
    /// </summary>
    private sealed class Profile8EmptyLease : IDisposable
    {
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// An IOException that also carries the migration status and issue, so catch sites can read
    /// both along with the message.
    /// </summary>
    private sealed class MigrationFailure(ProfileMigrationStatus status,
        ProfileMigrationIssue issue, string message) : IOException(message)
    {
        internal ProfileMigrationStatus Status { get; } = status;
        internal ProfileMigrationIssue Issue { get; } = issue;
    }
}
