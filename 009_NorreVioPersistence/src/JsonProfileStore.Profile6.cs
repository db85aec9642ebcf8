/*
 * Reads and creates Profile7 documents for the store, all gated on Profile7ApplicationEnabled.
 * Reading tries the registered migration inspection first and returns its document when it
 * succeeds. Otherwise it maps the migration status, prefers a safe Profile6 copy, and finally
 * rereads the raw file under the per-profile lock and migration publication to report its format,
 * hash and revision. Creation validates and encodes the snapshot, then holds the catalog
 * publication gate and the registry gate while it writes the file. It rereads the file, registers
 * it, and rereads it again.
 */
namespace NorreVio.Persistence;

using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using System.Security.Cryptography;
using System.Collections.Immutable;

public sealed partial class JsonProfileStore
{
    /// <summary>
    /// Runs the two-argument constructor first, then sets both flags from the single argument.
    /// </summary>
    internal JsonProfileStore(DocumentFiles files, IProfileCoverCodec coverCodec, bool enableProfile7Application) : this(files, coverCodec) {
        Profile7ApplicationEnabled = enableProfile7Application;
        // Profile6 application follows the same switch, so both are always on or off together.
        Profile6ApplicationEnabled = enableProfile7Application;
    }
    public async Task<DocumentLoad<Profile7Document>> LoadProfile7Async(
        Guid id,
        CancellationToken cancellation = default) {
        var evidence = await ReadProfile7ApplicationEvidenceAsync(id, cancellation).ConfigureAwait(false);
        // A Loaded status with a null profile does not return here; it reaches the switch default
        // below.
        if (evidence.Status == RestorationProfileStatus.Loaded && evidence.Profile is not null)
            return new DocumentLoad<Profile7Document>(LoadStatus.Loaded,
                evidence.Profile, null);
        // Cancelled, Unavailable and Loaded-without-profile land in the default arm. These report
        // Cancelled only when this token was signalled; otherwise they report Unavailable.
        var status = evidence.Status switch {
            RestorationProfileStatus.Missing => LoadStatus.Missing,
            RestorationProfileStatus.Unsupported => LoadStatus.Unsupported,
            RestorationProfileStatus.Corrupt => LoadStatus.Corrupt,
            RestorationProfileStatus.MigrationPending => LoadStatus.MigrationPending,
            _ => cancellation.IsCancellationRequested ? LoadStatus.Cancelled : LoadStatus.Unavailable
        };
        return new DocumentLoad<Profile7Document>(status, null, evidence.Detail);
    }

    public async Task<Profile7ApplicationEvidence> ReadProfile7ApplicationEvidenceAsync(
        Guid id,
        CancellationToken cancellation = default) {
        // When disabled, nothing is read and no lock is taken.
        if (!Profile7ApplicationEnabled) return new Profile7ApplicationEvidence(
            RestorationProfileStatus.Unavailable, null, null, null, null, null,
            "Profile7 Application composition is not enabled.");
        // An empty id is reported as Missing without any I/O.
        if (id == Guid.Empty) return new Profile7ApplicationEvidence(
            RestorationProfileStatus.Missing, null, null, null, null, null, null);
        var result = await InspectRegisteredProfile7MigrationAsync(id, cancellation).ConfigureAwait(false);
        // On success the version is reported as 7 and the durable hash is used, with the cleanup
        // warning in the detail slot.
        if (result.Success && result.Document is not null)
            return new Profile7ApplicationEvidence(RestorationProfileStatus.Loaded, result.Document,
                result.DurableSha256, 7, result.Document.Content.Revision, null, result.CleanupWarning)
                { Summary = Summarize(result.Document.Content, 7) };

        // TargetRejected counts as Corrupt. MigrationRequired and RecoveryPending both become
        // MigrationPending, and any other migration status becomes Unavailable.
        var status = result.Status switch {
            Profile7MigrationStatus.Cancelled => RestorationProfileStatus.Cancelled,
            Profile7MigrationStatus.Unsupported => RestorationProfileStatus.Unsupported,
            Profile7MigrationStatus.Corrupt or Profile7MigrationStatus.TargetRejected => RestorationProfileStatus.Corrupt,
            Profile7MigrationStatus.MigrationRequired or Profile7MigrationStatus.RecoveryPending =>
                RestorationProfileStatus.MigrationPending,
            _ => RestorationProfileStatus.Unavailable
        };
        // A safe Profile6 copy is reported with version 6, its source hash and revision, and the
        // copy itself attached, under the status mapped above.
        if (result.Safe6 is not null)
            return new Profile7ApplicationEvidence(status, null, result.Safe6.SourceSha256,
                6, result.Safe6.Content.Revision, result.Safe6, result.Detail)
                { Summary = Summarize(result.Safe6.Content, 6) };
        if (status == RestorationProfileStatus.Missing) return new(status, null, null, null, null, null, result.Detail);
        // The entered flag makes the finally block release the semaphore only after WaitAsync has
        // actually acquired it, so a cancelled wait does not release a slot it never took.
        var ownership = ProfileOperation(id);
        var entered = false;
        try {
            await ownership.WaitAsync(cancellation).ConfigureAwait(false); entered = true;
            // The owner is resolved before the publication handle is taken; the handle is disposed
            // when the try block exits.
            var owner = await MigrationOwner(id, null, null, cancellation).ConfigureAwait(false);
            using var _ = await MigrationPublication().ConfigureAwait(false);
            MigrationOwnerLocked(id, null, owner);
            var bytes = await files.ReadBytes(files.ProfilePath(id), cancellation).ConfigureAwait(false);
            var version = ProfileCodecs.Identify(bytes);
            // Any format not identified as Profile6 or Profile7 is decoded with the Profile5
            // codec. A decode exception falls to the general catch, which keeps the mapped status.
            ProfileDocument decoded = version == ProfileFormatVersion.Profile6 ? Profile6Codec.Decode(bytes).Content
                : version == ProfileFormatVersion.Profile7 ? Profile7Codec.Decode(bytes).Content
                : Profile5Codec.Decode(bytes);
            // A file whose decoded id differs from the requested id is treated as Corrupt.
            if (decoded.Id != id) return new Profile7ApplicationEvidence(RestorationProfileStatus.Corrupt,
                null, null, null, null, null, "Registered Profile identity mismatch.");
            // The hash covers the raw bytes as read, and the version is reported as the enum's
            // integer value.
            return new Profile7ApplicationEvidence(version == ProfileFormatVersion.Profile5
                && status == RestorationProfileStatus.Unsupported ? RestorationProfileStatus.Unsupported : status,
                null, Hash7(bytes), (int)version, decoded.Revision, null, result.Detail)
                { Summary = Summarize(decoded, (int)version) };
        } catch (FileNotFoundException) {
            // The registered document's file is absent at this point, so this is reported as
            // Corrupt rather than Missing.
            return new Profile7ApplicationEvidence(RestorationProfileStatus.Corrupt, null, null, null, null, null,
                "The registered Profile document is missing.");
        } catch (DirectoryNotFoundException) {
            return new Profile7ApplicationEvidence(RestorationProfileStatus.Corrupt, null, null, null, null, null,
                "The registered Profile directory is missing.");
        } catch (OperationCanceledException ex) {
            // Cancellation from the wait, the owner lookup or the read reports Cancelled and
            // appends its message to the inspection detail.
            return new Profile7ApplicationEvidence(RestorationProfileStatus.Cancelled, null, null, null, null, null,
                JoinDetail(result.Detail, ex.Message));
        } catch (Exception ex) when (ex is not OutOfMemoryException) {
            // Other failures keep the mapped migration status and add the exception message.
            // OutOfMemoryException is not caught.
            return new Profile7ApplicationEvidence(status, null, null, null, null, null,
                JoinDetail(result.Detail, ex.Message));
        } finally { if (entered) ownership.Release(); }
    }

    public async Task<DocumentWrite> CreateProfile7Async(
        Profile7Document snapshot,
        CancellationToken cancellation = default) {
        if (!Profile7ApplicationEnabled) return Disabled7();
        // A snapshot that fails validation is rejected before anything is encoded or locked.
        string? invariant = Profile7Validation.Error(snapshot);
        if (invariant is not null) return new DocumentWrite(CommitOutcome.DefinitelyNotCommitted, invariant);
        // Create only accepts revision 1, a null cover and no assets; for example, a snapshot at
        // revision 2 is refused here.
        if (snapshot.Content.Revision != 1 || snapshot.Cover is not null
            || Assets(snapshot.Content).Any()) return PortabilityResultPresentation.Document(new DocumentWrite(CommitOutcome.DefinitelyNotCommitted,
                "Official Profile7 Create requires revision1, no audio assets and null cover."),
                "Persistence.ProfileWrite.CreateShape", "7");
        // These flags record which gates were acquired, so the finally block releases only those.
        bool catalogHeld = false, registryHeld = false;
        string? hash = null;
        var outcome = CommitOutcome.DefinitelyNotCommitted;
        try {
            // Encoding happens before any gate is taken, and the hash is computed over the exact
            // bytes that will be written.
            byte[] encoded = Profile7Codec.Encode(snapshot);
            hash = Hash7(encoded);
            await catalogPublicationGate.WaitAsync(cancellation).ConfigureAwait(false);
            catalogHeld = true;
            await registryGate.WaitAsync(cancellation).ConfigureAwait(false);
            registryHeld = true;
            // A non-null detail means the registry could not be initialised, and nothing has been
            // written yet.
            string? registryDetail = await InitializeRegistry(cancellation).ConfigureAwait(false);
            if (registryDetail is not null) return new DocumentWrite(CommitOutcome.DefinitelyNotCommitted,
                    registryDetail);
            // The current registry bytes are kept and passed to WriteRegistry as the prior
            // content; an absent file becomes an empty array there.
            byte[]? registryBytes = await MigrationOptional(files.RegistryPath, cancellation).ConfigureAwait(false);
            if (registryBytes is not null)
                await RefreshCoverRegistry(cancellation).ConfigureAwait(false);
            // An id that is already registered is refused before a directory or file is created.
            if (registry.ContainsKey(snapshot.Content.Id)) return PortabilityResultPresentation.Document(
                new DocumentWrite(CommitOutcome.DefinitelyNotCommitted, "Profile identity is already registered."),
                "Persistence.ProfileWrite.Registered");
            await files.CreateProfileDirectory(snapshot.Content.Id).ConfigureAwait(false);
            var write = await files.Write(files.ProfilePath(snapshot.Content.Id), 7,
                _ => false, () => encoded, cancellation).ConfigureAwait(false);
            // A write that did not commit is returned with the target hash attached.
            if (write.Outcome != CommitOutcome.Committed) return PortabilityResultPresentation.Document(
                write with { Profile7TargetSha256 = hash }, PortabilityResultPresentation.For(write));
            // From here the file exists, so a later exception is reported as Uncertain instead of
            // DefinitelyNotCommitted.
            outcome = CommitOutcome.Committed;
            // Rereads the file and compares it byte for byte with the encoded snapshot before
            // registering.
            if (!(await files.ReadBytes(files.ProfilePath(snapshot.Content.Id)).ConfigureAwait(false)).AsSpan().SequenceEqual(encoded))
                return PortabilityResultPresentation.Document(new DocumentWrite(
                    CommitOutcome.Uncertain, "Created Profile7 could not be independently reopened.")
                    { Profile7TargetSha256 = hash }, "Persistence.ProfileWrite.ReopenCreated", "7");
            // Builds a new map from the current registry plus an Active entry with an empty list;
            // the new map is what WriteRegistry persists.
            var next = new Dictionary<Guid, ProfileRegistration>(registry) {
                [snapshot.Content.Id] = new ProfileRegistration(snapshot.Content.Id,
                    RegistrationState.Active, [])
            };
            var registered = await WriteRegistry(next, cancellation, null, registryBytes ?? []).ConfigureAwait(false);
            outcome = registered.Outcome;
            // If the registry write did not commit, the Profile7 file stays on disk and the result
            // carries that registry outcome.
            if (outcome != CommitOutcome.Committed) return PortabilityResultPresentation.Document(
                new DocumentWrite(outcome, "Complete Profile7 retained without confirmed official registration. "
                    + registered.Detail) { Profile7TargetSha256 = hash }, "Persistence.ProfileWrite.RegistrationUnconfirmed", "7",
                    PortabilityResultPresentation.For(registered));
            MigrationOwnerLocked(snapshot.Content.Id, snapshot.Content, null);
            // A second reread catches changes to the file made while the registry was being
            // written.
            if (!(await files.ReadBytes(files.ProfilePath(snapshot.Content.Id)).ConfigureAwait(false)).AsSpan().SequenceEqual(encoded))
                return PortabilityResultPresentation.Document(new DocumentWrite(CommitOutcome.Uncertain,
                    "Created Profile7 changed before registered acknowledgement.")
                    { Profile7TargetSha256 = hash }, "Persistence.ProfileWrite.CreatedChanged", "7");
            return PortabilityResultPresentation.Document(new DocumentWrite(CommitOutcome.Committed,
                JoinDetail(write.Detail, registered.Detail)) { Profile7TargetSha256 = hash },
                ProfileCopyPresentation.JoinDetail(PortabilityResultPresentation.For(write),
                    PortabilityResultPresentation.For(registered)));
        } catch (Exception ex) when (!(ex is OutOfMemoryException)) {
            // Maps a Committed outcome to Uncertain; an earlier outcome is kept as is.
            return PortabilityResultPresentation.Document(new DocumentWrite(
                outcome == CommitOutcome.Committed ? CommitOutcome.Uncertain : outcome, ex.Message)
                { Profile7TargetSha256 = hash }, ExceptionPresentation.For(ex));
        } finally {
            // Releases the gates in the reverse order of acquisition.
            if (registryHeld) registryGate.Release();
            if (catalogHeld) catalogPublicationGate.Release();
        }
    }
}
