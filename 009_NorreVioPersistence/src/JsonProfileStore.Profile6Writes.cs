/*
 * Creates and saves Profile6 profiles and supplies the receipt, decoding and candidate helpers
 * used by cleanup and portability. Creation takes the catalog and registry gates, writes the main
 * file, then registers it. Saving takes the per-profile order. It checks ownership and revision,
 * replaces the main bytes only while they equal what was read, then retires assets the new content
 * no longer references. Portability reads must pass the migration-receipt rules in
 * RequirePortabilityReceipt or LoadProfile6ForPortabilityAsync. Which formats decode depends on
 * the enablement flags.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Security.Cryptography;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
namespace NorreVio.Persistence;

/// <summary>Journaled persistence adapter for the shared profile contract.</summary>
public sealed partial class JsonProfileStore : IProfileStore, IProfileAssetStore, IProfileCopyStore, IProfileDuplicateStore, IProfile6PortabilityStore, IProfilePortabilityStore, IPortabilityRecoveryObservationStore, IProfile6ApplicationStore, IRestorationProfileStore, IProfile7ApplicationStore, IProfile7PortabilityStore, IProfile8ApplicationStore, IProfile8PortabilityStore
{
    /// <summary>
    /// Registers a brand-new Profile6 profile. It refuses when Profile7 application is enabled,
    /// when Profile6 application is not, when validation fails, or when any asset is referenced.
    /// Expected failures come back as ConfirmedNotSaved results rather than exceptions.
    /// </summary>
    public async Task<DocumentWrite> CreateProfile6Async(Profile6Document snapshot, CancellationToken cancellation = default)
    {
        if (Profile7ApplicationEnabled)
            return new(CommitOutcome.ConfirmedNotSaved,
                "Profile7 Application requires complete Profile7 creation.");
        if (!Profile6ApplicationEnabled)
            return new(CommitOutcome.ConfirmedNotSaved,
                "Profile6 Application composition is not enabled.");
        var error = Profile6Validation.Error(snapshot);
        if (error is not null) return new(CommitOutcome.ConfirmedNotSaved, error);
        var content = snapshot.Content;
        if (Assets(content).Any())
            return new(CommitOutcome.ConfirmedNotSaved,
                "Official Create starts without assets; copy audio after registration.");
        var catalogHeld = false;
        var registryHeld = false;
        try
        {
            // Gate order matches MigrationPublication, catalog first and then registry.
            await catalogPublicationGate.WaitAsync(cancellation).ConfigureAwait(false);
            catalogHeld = true;
            await registryGate.WaitAsync(cancellation).ConfigureAwait(false);
            registryHeld = true;
            var initialized = await InitializeRegistry(cancellation).ConfigureAwait(false);
            if (initialized is not null)
                return new(CommitOutcome.ConfirmedNotSaved, initialized);
            // A duplicate id is refused before any directory or file is created.
            if (registry!.ContainsKey(content.Id))
                return new(CommitOutcome.ConfirmedNotSaved, "Profile identity is already registered.");
            await files.CreateProfileDirectory(content.Id).ConfigureAwait(false);
            var write = await files.Write(
                files.ProfilePath(content.Id), 6, static _ => false,
                    () => Profile6Codec.Encode(snapshot), cancellation, null, true)
                .ConfigureAwait(false);
            // A main write that did not commit is returned as is; the registry is not touched.
            if (write.Outcome != CommitOutcome.Committed) return write;
            // The new registration is Active with an empty asset list, built on a copy of the
            // current registry map.
            var next = new Dictionary<Guid, ProfileRegistration>(registry!)
            {
                [content.Id] = new(content.Id, RegistrationState.Active, [])
            };
            var published = await WriteRegistry(next, cancellation)
                .ConfigureAwait(false);
            // If registration does not commit, the profile file stays on disk and the registry
            // write's outcome is returned with an explanation.
            return published.Outcome == CommitOutcome.Committed
                ? new(CommitOutcome.Committed, JoinDetail(write.Detail, published.Detail))
                : new(published.Outcome,
                    "Complete Profile6 retained without confirmed official registration. "
                    + published.Detail);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        { return new(CommitOutcome.ConfirmedNotSaved, exception.Message); }
        finally
        {
            // Released in reverse order of acquisition, and only when actually held.
            if (registryHeld) registryGate.Release();
            if (catalogHeld) catalogPublicationGate.Release();
        }
    }

    public Task<DocumentWrite> SaveProfile6Async(
        Profile6Document snapshot, CancellationToken cancellation = default)
        => SaveProfile6CoreAsync(snapshot, null, cancellation);

    /// <summary>
    /// The expected hash must be exactly 64 hexadecimal characters in either case. For example, 63
    /// characters or a 'g' is refused before any file access.
    /// </summary>
    public Task<DocumentWrite> SaveProfile6Async(
        Profile6Document snapshot, string expectedDurableSha256,
        CancellationToken cancellation = default)
    {
        if (expectedDurableSha256 is not { Length: 64 } ||
            expectedDurableSha256.Any(static c => !Uri.IsHexDigit(c)))
            return Task.FromResult(new DocumentWrite(CommitOutcome.ConfirmedNotSaved,
                "An exact durable SHA-256 is required."));
        return SaveProfile6CoreAsync(snapshot, expectedDurableSha256, cancellation);
    }

    /// <summary>
    /// Shared save path. Asset handles and the order semaphore stay held through the guarded write;
    /// the order is released right after commit, before old assets are retired.
    /// </summary>
    private async Task<DocumentWrite> SaveProfile6CoreAsync(
        Profile6Document snapshot, string? expectedDurableSha256, CancellationToken cancellation)
    {
        if (!Profile6ApplicationEnabled)
            return new(CommitOutcome.ConfirmedNotSaved,
                "Profile6 Application composition is not enabled.");
        var error = Profile6Validation.Error(snapshot);
        if (error is not null) return new(CommitOutcome.ConfirmedNotSaved, error);
        var content = snapshot.Content;
        var order = ProfileOperation(content.Id);
        var ordered = false;
        var committed = false;
        string? targetSha256 = null;
        var held = new List<IDisposable>();
        try
        {
            await order.WaitAsync(cancellation).ConfigureAwait(false);
            ordered = true;
            var owner = await MigrationOwner(content.Id, content, null, cancellation).ConfigureAwait(false);
            // Each distinct referenced asset is retained for the whole save; the handles are
            // disposed in finally.
            foreach (var asset in Assets(content).Distinct()) held.Add(Retain(asset));
            var path = files.ProfilePath(content.Id);
            var original = await files.ReadBytes(path, cancellation).ConfigureAwait(false);
            // Convert.ToHexString yields uppercase, hence the case-insensitive comparison.
            if (expectedDurableSha256 is not null &&
                !string.Equals(Convert.ToHexString(SHA256.HashData(original)), expectedDurableSha256,
                    StringComparison.OrdinalIgnoreCase))
                return new(CommitOutcome.ConfirmedNotSaved,
                    "Profile6 durable bytes changed since reconciliation; current bytes retained.");
            var previous = Profile6Codec.Decode(original);
            // Revision rule. With stored revision 7, snapshot 6 is refused, snapshot 7 only passes
            // if its encoding is byte-identical, and snapshot 8 is written.
            if (previous.Content.Id != content.Id || previous.Content.Revision > content.Revision)
                return new(CommitOutcome.ConfirmedNotSaved,
                    "Registered Profile6 identity/revision changed; current bytes retained.");
            // The receipt state seen now becomes the reference that approval compares against at
            // publication time.
            var receipt = await RequirePortabilityReceipt(
                content.Id, original, cancellation).ConfigureAwait(false);
            var encoded = Profile6Codec.Encode(snapshot);
            // The target hash is computed only for the hash-guarded overload and is attached to
            // every result that follows.
            if (expectedDurableSha256 is not null)
                targetSha256 = Convert.ToHexString(SHA256.HashData(encoded));
            if (previous.Content.Revision == content.Revision &&
                !original.AsSpan().SequenceEqual(encoded))
                return new(CommitOutcome.ConfirmedNotSaved,
                    "Equal Profile6 revision has conflicting bytes; current bytes retained.");
            // Replaces main only while it still equals original. Approval, under
            // MigrationPublication's gates, re-checks ownership and requires the receipt to be
            // unchanged, or still absent if there was none.
            var result = await files.Write(path, 6,
                bytes => bytes.SequenceEqual(original), () => encoded, cancellation, null, false,
                    approvePublication: () =>
                    {
                        MigrationOwnerLocked(content.Id, content, owner);
                        var currentReceipt = MigrationOptional(
                            MigrationReceiptPath(content.Id), CancellationToken.None)
                            .GetAwaiter().GetResult();
                        return receipt is null
                            ? currentReceipt is null
                            : currentReceipt is not null &&
                                currentReceipt.AsSpan().SequenceEqual(receipt);
                    },
                    publication: MigrationPublication)
                .ConfigureAwait(false);
            if (result.Outcome != CommitOutcome.Committed)
                return result with { Profile6TargetSha256 = targetSha256 };
            // From here exceptions report Committed. The order is released early so the
            // retirements run outside it.
            committed = true;
            order.Release();
            ordered = false;
            // Assets referenced before but not now are retired. Any retirement detail or
            // non-committed outcome is appended while the result stays Committed.
            var currentIds = Assets(content).Select(static a => a.AssetId).ToHashSet();
            foreach (var old in Assets(previous.Content).DistinctBy(static a => a.AssetId)
                .Where(a => !currentIds.Contains(a.AssetId)))
            {
                var retire = await RetireAsync(content.Id, old).ConfigureAwait(false);
                if (retire.Outcome != CommitOutcome.Committed || retire.Detail is not null)
                    result = new(
                        CommitOutcome.Committed,
                        JoinDetail(result.Detail,
                            "Profile6 committed; asset retirement: "
                            + (retire.Detail ?? retire.Outcome.ToString())));
            }
            return result with { Profile6TargetSha256 = targetSha256 };
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return new(committed ? CommitOutcome.Committed : CommitOutcome.ConfirmedNotSaved,
                committed ? "Profile6 committed; cleanup: " + exception.Message
                          : exception.Message) { Profile6TargetSha256 = targetSha256 };
        }
        finally
        {
            // Retained handles are released only after retirement has finished.
            foreach (var alias in held) alias.Dispose();
            if (ordered) order.Release();
        }
    }

    /// <summary>
    /// Without Profile6 application the profile is read through files.Read at format 5. Otherwise
    /// the raw bytes are decoded by format, and any failure becomes Unavailable.
    /// </summary>
    private async Task<DocumentLoad<ProfileDocument>> ReadCleanupProfile(Guid id)
    {
        if (!Profile6ApplicationEnabled)
            return await files.Read(files.ProfilePath(id), 5,
                    Representation.Profile, CancellationToken.None)
                .ConfigureAwait(false);
        try
        {
            var bytes = await files.ReadBytes(files.ProfilePath(id))
                .ConfigureAwait(false);
            return new(LoadStatus.Loaded, DecodeCleanupProfile(bytes),
                null);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        { return new(LoadStatus.Unavailable, null, exception.Message); }
    }

    /// <summary>
    /// Checks formats newest first, each gated by its flag. Anything not matched falls to the
    /// Profile5 decoder, which decides whether the bytes are acceptable.
    /// </summary>
    private ProfileDocument DecodeCleanupProfile(byte[] bytes)
        => Profile8ApplicationEnabled &&
            ProfileCodecs.IdentifyComplete(bytes) == ProfileFormatVersion.Profile8
            ? Profile8Codec.Decode(bytes).Content
            : Profile7ApplicationEnabled &&
            ProfileCodecs.Identify(bytes) == ProfileFormatVersion.Profile7
            ? Profile7Codec.Decode(bytes).Content
            : Profile6ApplicationEnabled &&
                ProfileCodecs.Identify(bytes) == ProfileFormatVersion.Profile6
            ? Profile6Codec.Decode(bytes).Content : Profile5Codec.Decode(bytes);

    /// <summary>
    /// Checks migration receipts against the current profile bytes and returns the receipt bytes
    /// that must stay unchanged, or null when none may exist.
    /// </summary>
    private async Task<byte[]?> RequirePortabilityReceipt(
        Guid id, byte[] current, CancellationToken cancellation)
    {
        // The Profile8 branch needs both the flag and a Profile8 identification, using complete
        // identification when the flag is on.
        if ((Profile8PortabilityEnabled
                ? ProfileCodecs.IdentifyComplete(current)
                : ProfileCodecs.Identify(current)) == ProfileFormatVersion.Profile8 &&
            Profile8PortabilityEnabled)
        {
            var third = await MigrationOptional(
                Profile8MigrationReceiptPath(id), cancellation).ConfigureAwait(false);
            var second = await MigrationOptional(
                Profile7MigrationReceiptPath(id), cancellation).ConfigureAwait(false);
            var first = await MigrationOptional(
                MigrationReceiptPath(id), cancellation).ConfigureAwait(false);
            var profile = Profile8Codec.Decode(current);
            if (profile.Content.Id != id)
                throw ExceptionPresentation.Attach(
                    new IOException("Current Profile8 identity differs."),
                    PresentationText.Text("Package.Receipt.Identity8",
                        "Current Profile8 identity differs."));
            // Without a Receipt3, any older receipt breaks lineage; with no receipts at all, null
            // is returned.
            if (third is null)
            {
                if (second is not null || first is not null)
                    throw ExceptionPresentation.Attach(
                        new IOException("Historical receipts require exact Receipt3 lineage."),
                        PresentationText.Text("Package.Receipt.Lineage3",
                            "Historical receipts require exact Receipt3 lineage."));
                return null;
            }
            var latest = Profile8MigrationReceiptCodec.Decode(third, id);
            if (latest.Receipt.Phase != "Verified")
                throw ExceptionPresentation.Attach(
                    new IOException("Prepared3 requires official migration recovery before portability."),
                    PresentationText.Text("Package.Receipt.Prepared3",
                        "Prepared3 requires official migration recovery before portability."));
            // Older receipts, when present, are decoded and checked together with the latest
            // receipt's Source.
            Migration8History(id,
                second is null ? null : Profile7MigrationReceiptCodec.Decode(second, id),
                first is null ? null : MigrationReceiptCodec.Decode(first, id),
                latest.Source);
            // Current bytes must equal the Verified target or carry a revision strictly above
            // TargetRevision.
            if (!current.AsSpan().SequenceEqual(latest.Target) &&
                profile.Content.Revision <= latest.Receipt.TargetRevision)
                throw ExceptionPresentation.Attach(
                    new IOException("Current Profile8 conflicts with Verified3."),
                    PresentationText.Text("Package.Receipt.Verified3",
                        "Current Profile8 conflicts with Verified3."));
            var owner = MigrationOwnerLocked(id, profile.Content, null);
            // At exactly the target revision, the owner hash over the referenced audio must match
            // the one recorded as the source owner.
            if (profile.Content.Revision == latest.Receipt.TargetRevision &&
                Profile7MigrationReceiptCodec.ConsumedOwnerHash(owner, profile.Content)
                    != latest.Receipt.SourceOwnerSha256)
                throw ExceptionPresentation.Attach(
                    new IOException("Required migration audio authority differs."),
                    PresentationText.Text("Package.Receipt.AudioAuthority",
                        "Required migration audio authority differs."));
            return third;
        }
        // Non-Profile8 path: only the first-generation receipt is consulted.
        var receiptBytes = await MigrationOptional(
            MigrationReceiptPath(id), cancellation).ConfigureAwait(false);
        if (receiptBytes is null) return null;
        var evidence = MigrationReceiptCodec.Decode(receiptBytes, id);
        if (evidence.Receipt.Phase == "Prepared")
            throw ExceptionPresentation.Attach(
                new IOException("Registered membership is retained, but Prepared migration requires explicit F2 recovery before portability."),
                PresentationText.Text("Package.Receipt.Prepared",
                    "Registered membership is retained, but Prepared migration requires explicit F2 recovery before portability."));
        var decoded = Profile6Codec.Decode(current);
        // Same authority rule as migration: the owning id, plus either the exact Target bytes or a
        // revision strictly newer than TargetRevision.
        if (decoded.Content.Id != id ||
            (!current.AsSpan().SequenceEqual(evidence.Target) &&
                decoded.Content.Revision <= evidence.Receipt.TargetRevision))
            throw ExceptionPresentation.Attach(
                new IOException("Current Profile6 conflicts with Verified migration authority; preserved for review."),
                PresentationText.Text("Package.Receipt.Verified6",
                    "Current Profile6 conflicts with Verified migration authority; preserved for review."));
        return receiptBytes;
    }

    /// <summary>
    /// Requires exactly one CopyProfileProof among the held handles, since Single throws otherwise,
    /// and returns its approval.
    /// </summary>
    private static bool CopyProfileCurrent(List<IDisposable> held) => held
        .OfType<CopyProfileProof>().Single().Approve();

    /// <summary>
    /// Without appearance the content is encoded as V5; with appearance it uses the Profile6 import
    /// encoding.
    /// </summary>
    private static byte[] CandidateContentBytes(ProfileDocument content, ProfileAppearance? appearance)
        => appearance is null
            ? Profile6Portability.EncodeV5(content)
            : Profile6Codec.EncodeForImport(new Profile6Document(content, appearance));

    /// <summary>
    /// Converts a stored V5 candidate to FormatVersion 2 and increments its revision. The checked
    /// addition throws OverflowException at the maximum value.
    /// </summary>
    private static StoredImportCandidate UpgradeCandidate(StoredImportCandidate record,
        bool clearPrepared)
    {
        var upgraded = Profile6Portability.ConvertImport5(record.Document);
        var candidate = record with
        {
            FormatVersion = 2,
            Revision = checked(record.Revision + 1),
            Profile = StoredImportCandidate.EncodeProfile(upgraded.Content, upgraded.Appearance)
        };
        // With clearPrepared, Promoting falls back to Validated and all prepared or promotion
        // state is dropped. Without it, the earlier values carry over unchanged.
        candidate = candidate with { Phase = clearPrepared && record.Phase == ImportCandidatePhase.Promoting
            ? ImportCandidatePhase.Validated : record.Phase };
        candidate = candidate with { PreparedProfile = clearPrepared ? null : record.PreparedProfile };
        candidate =
            candidate with { PreparedProfileFormatVersion = clearPrepared ? null : record.PreparedProfileFormatVersion };
        candidate = candidate with { PromotionAttempt = clearPrepared ? null : record.PromotionAttempt };
        candidate = candidate with { DestinationCreated = !clearPrepared && record.DestinationCreated };
        return candidate;
    }

    /// <summary>
    /// Fixed at construction and consulted by the portability paths.
    /// </summary>
    public bool Profile6PortabilityEnabled { get; }

    public JsonProfileStore(string rootDirectory, bool enableProfile6Portability)
        : this(new DocumentFiles(rootDirectory), enableProfile6Portability) { }

    internal JsonProfileStore(DocumentFiles files, bool enableProfile6Portability)
    {
        this.files = files;
        Profile6PortabilityEnabled = enableProfile6Portability;
    }

    /// <summary>
    /// Loads Profile6 for portability under the per-profile order. A Prepared receipt, an identity
    /// mismatch or a conflict with Verified authority returns Incompatible. Success requires a
    /// final check of owner, bytes and receipt under the publication gates.
    /// </summary>
    public async Task<DocumentLoad<Profile6Document>> LoadProfile6ForPortabilityAsync(
        Guid profileId, CancellationToken cancellation = default)
    {
        if (!Profile6PortabilityEnabled)
            return new(LoadStatus.Unsupported, null,
                "Profile6 portability composition is not enabled.");
        var order = ProfileOperation(profileId);
        var acquired = false;
        try
        {
            await order.WaitAsync(cancellation).ConfigureAwait(false);
            acquired = true;
            await MigrationOwner(profileId, null, null, cancellation)
                .ConfigureAwait(false);
            var receipt = await MigrationOptional(MigrationReceiptPath(profileId), cancellation)
                .ConfigureAwait(false);
            var evidence = receipt is null ? null : MigrationReceiptCodec.Decode(receipt, profileId);
            if (evidence?.Receipt.Phase == "Prepared")
                return new(LoadStatus.Incompatible, null,
                    "Prepared migration requires explicit F2 recovery before portability.");
            var bytes = await files.ReadBytes(files.ProfilePath(profileId), cancellation)
                .ConfigureAwait(false);
            var profile = Profile6Codec.Decode(bytes);
            if (profile.Content.Id != profileId || (evidence is not null &&
                !bytes.AsSpan().SequenceEqual(evidence.Target) &&
                profile.Content.Revision <= evidence.Receipt.TargetRevision))
                return new(LoadStatus.Incompatible, null,
                    "Current Profile6 does not match its identity or verified migration authority.");
            var owner = await MigrationOwner(profileId, profile.Content, null, cancellation)
                .ConfigureAwait(false);
            // Passes the bytes just read as the expected bytes, so any change since the read fails
            // the load.
            await MigrationVerifyCurrent(profileId, bytes, profile.Content, owner, receipt)
                .ConfigureAwait(false);
            return new(LoadStatus.Loaded, profile, null);
        }
        catch (OperationCanceledException) { return new(LoadStatus.Cancelled, null, null); }
        catch (NotSupportedException exception)
        { return new(LoadStatus.Unsupported, null, exception.Message); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        { return new(LoadStatus.Unavailable, null, exception.Message); }
        finally { if (acquired) order.Release(); }
    }

    /// <summary>
    /// Decodes the catalog profile by identified format, gated by the enablement flags.
    /// Cancellation propagates; any other failure is rewrapped as an IOException with presentation
    /// text, keeping the original as inner exception.
    /// </summary>
    private async Task<ProfileDocument> ReadPortabilityCatalogProfile(
        Guid id, CancellationToken cancellation)
    {
        try
        {
            var bytes = await files.ReadBytes(files.ProfilePath(id), cancellation)
                .ConfigureAwait(false);
            return (Profile8PortabilityEnabled
                ? ProfileCodecs.IdentifyComplete(bytes)
                : ProfileCodecs.Identify(bytes)) switch
            {
                ProfileFormatVersion.Profile5 => Profile6Portability.DecodeV5(bytes),
                ProfileFormatVersion.Profile6 when Profile6PortabilityEnabled =>
                    Profile6Portability.DecodeV6(bytes).Content,
                ProfileFormatVersion.Profile7 when Profile7PortabilityEnabled =>
                    Profile7Codec.Decode(bytes).Content,
                ProfileFormatVersion.Profile8 when Profile8PortabilityEnabled =>
                    Profile8Codec.Decode(bytes).Content,
                _ => throw ExceptionPresentation.Attach(
                    new IOException("Catalog Profile version is unavailable in this composition."),
                    PresentationText.Text("Package.Representation.CatalogVersion",
                        "Catalog Profile version is unavailable in this composition."))
            };
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            throw ExceptionPresentation.Attach(
                new IOException(
                    "An official catalog name is unavailable; no new copy may be registered. "
                    + exception.Message, exception),
                PresentationText.Text("Package.Representation.CatalogUnavailable",
                    "An official catalog name is unavailable; no new copy may be registered. "
                    + exception.Message, ExceptionPresentation.For(exception)));
        }
    }

    /// <summary>
    /// Set by the Profile7 constructor chain; CreateProfile6Async refuses whenever it is true.
    /// </summary>
    public bool Profile7ApplicationEnabled { get; }

    public JsonProfileStore(string rootDirectory,
        IProfileCoverCodec coverCodec, bool enableProfile7Application)
        : this(new DocumentFiles(rootDirectory), coverCodec, enableProfile7Application) { }
}
