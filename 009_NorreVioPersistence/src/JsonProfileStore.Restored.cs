/*
 * Proves, migrates, copies, removes, inspects and exports profile data on disk, and decodes and
 * saves import candidates. Mutating paths first take the per-profile gate from ProfileOperation,
 * then hold registryGate or candidateGate only around registry or candidate checks and writes.
 * CopyAsync takes the per-profile gate, then catalogPublicationGate, then registryGate. The
 * identity sets coverIdentities and audioIdentities are read and changed only under lifetimeGate.
 * New bytes are staged in a uniquely named temporary file beside the target, flushed to disk and
 * then moved into place, so a failed copy or export leaves no partial target under the final name.
 */
using System.Security.Cryptography;
using System.Text.Json;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

/// <summary>Members of the store that its other parts call and no part held.</summary>
public sealed partial class JsonProfileStore
{
    /// <summary>
    /// An unreferenced owned asset is proven audio when its managed audio file holds exactly the registered
    /// length and hash and no cover of the owner claims its identity.
    /// </summary>
    private async Task<bool> ProvableAudio(Guid owner, OwnedAsset asset)
    {
        // A malformed asset is refused before any lock is taken or any file is touched.
        if (!asset.ValidFormat()) return false;
        // The cover set is read under lifetimeGate, the same lock CopyAsync takes when it adds to
        // audioIdentities. An asset recorded as one of the owner's covers is never proven audio,
        // even when its bytes would match.
        lock (lifetimeGate)
            if (coverIdentities.ContainsKey((owner, asset.Id))) return false;
        // The path is the owner's profile directory, its "audio" subfolder and the asset's file
        // name. This is the same layout CopyAsync uses when it publishes audio.
        var path = Path.Combine(files.ProfileDirectory(owner), "audio", asset.AudioFileName());
        try
        {
            // The path is checked before it is pinned or opened. Any IOException or
            // UnauthorizedAccessException raised by the steps below turns into false instead of
            // propagating.
            files.CheckPath(path);
            // The pins stay in scope while the file is read and hashed, and are disposed only
            // after the return expression has been evaluated.
            using var pins = new WindowsFiles.DirectoryPins(path, false);
            await using var input = WindowsFiles.OpenRead(path, false);
            // The && short-circuits, so the file is hashed only when its length matches.
            // Convert.ToHexString yields uppercase hex and the comparison is ordinal, so the
            // registered Sha256 must be stored in uppercase to match.
            return input.Length == asset.Length &&
                   Convert.ToHexString(await SHA256.HashDataAsync(input).ConfigureAwait(false)) == asset.Sha256;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access failures mean "not proven". Any other exception reaches the
            // caller.
            return false;
        }
    }

    /// <summary>
    /// Inspects, and with <paramref name="migrate"/> performs, the official Profile7-to-Profile8 migration of a
    /// registered profile: Receipt3 captures the exact source7 before the target replaces it and is acknowledged as
    /// Verified once the reopened target is proven. With <paramref name="preserveRecoveryMarker"/> the caller already
    /// holds the profile's operation order.
    /// </summary>
    private async Task<Profile8MigrationResult> RegisteredProfile8MigrationCore(Guid id, bool migrate, CancellationToken cancellation,
        string? expectedSourceSha256 = null, bool preserveRecoveryMarker = false)
    {
        // An empty identity is refused before any gate is awaited or any path is computed.
        if (id == Guid.Empty) return new(Profile8MigrationStatus.Ambiguous, null, ProfileMigrationIssue.None, "Registered Profile identity required.");
        // The per-profile gate is awaited only when preserveRecoveryMarker is false.
        // Export7CoreAsync awaits this same gate itself and then passes true, so the call does not
        // wait on a gate its caller already holds.
        var order = ProfileOperation(id);
        // ordered tells the finally block whether to release. targetEntered means main may already
        // have been replaced: it blocks the safe7 inspection in Fail and turns storage errors into
        // BlockedUnresolved. receiptObserved means Receipt3 bytes existed on disk, which turns
        // decode errors into BlockedCorrupt instead of InvalidSource.
        var ordered = false; var targetEntered = false; var receiptObserved = false;
        // These locals are captured by the Fail and Approve local functions. receipt holds the
        // Receipt3 bytes, receipt2 the Profile7 migration receipt and receipt1 the older migration
        // receipt. source and source7 hold the exact Profile7 bytes and their decoded document.
        byte[]? source = null, receipt = null, receipt2 = null, receipt1 = null; Profile7Document? source7 = null; ProfileRegistration? owner = null; string? warning = null;
        // Maps the operation id of each cover receipt to its encoded bytes. It is filled once at
        // the pinning step, and every later write approval compares against this snapshot.
        Dictionary<Guid, byte[]> coverPins = [];
        var path = files.ProfilePath(id); var receiptPath = Profile8MigrationReceiptPath(id);
        // Fail builds a failure result that carries no document and no hash. It attaches a
        // SafeProfile7Inspection only after proving again that the receipt on disk is either
        // absent or exactly the Prepared receipt for this source7.
        async Task<Profile8MigrationResult> Fail(Profile8MigrationStatus status, ProfileMigrationIssue issue, string detail)
        {
            SafeProfile7Inspection? safe = null;
            // The inspection is attempted only when the target write was not entered and source7
            // was identified, either from main or from a Prepared receipt, with the owner
            // resolved.
            if (!targetEntered && source is not null && source7 is not null && owner is not null)
            {
                try
                {
                    // The receipt is read again from disk, without the cancellation token, at the
                    // moment of failure.
                    var current = await MigrationOptional(receiptPath).ConfigureAwait(false);
                    if (current is not null)
                    {
                        var evidence = Profile8MigrationReceiptCodec.Decode(current, id);
                        // The receipt is accepted only if it is byte-identical to the one this
                        // call holds, is in the Prepared phase, and records exactly these source
                        // bytes. Otherwise the thrown IOException is caught below and only extends
                        // the detail text.
                        if (receipt is null || !current.AsSpan().SequenceEqual(receipt) || evidence.Receipt.Phase != "Prepared" || !evidence.Source.AsSpan().SequenceEqual(source))
                            throw new IOException("Receipt3 does not identify the exact safe original7.");
                    }
                    else if (receiptObserved && receipt is not null) throw new IOException("Consumed Receipt3 disappeared.");
                    // The approval runs inside the publication scope returned by
                    // Migration8Publication, which is disposed before the result is built.
                    using (await Migration8Publication(id, current!, receipt2, receipt1, source).ConfigureAwait(false))
                    {
                        // The boolean result is discarded here; only an exception from the
                        // approval prevents the inspection from being attached.
                        Migration8Approve(id, source, source7.Content, owner, current, receipt2, receipt1);
                        // The last flag records whether a Prepared receipt was present when the
                        // inspection was proven.
                        safe = new SafeProfile7Inspection(source7, Hash7(source), current is not null);
                    }
                }
                catch (Exception inspectionFailure) when (inspectionFailure is not OutOfMemoryException)
                {
                    // A failed inspection only appends to the detail. The status and issue passed
                    // to Fail are kept unchanged.
                    detail = JoinDetail(detail, "Safe7 unavailable: " + inspectionFailure.Message)!;
                }
            }
            return new(status, null, issue, detail, warning, safe, null);
        }
        // Approve is the approval callback handed to every files.Write below. It throws if the set
        // of cover receipts has changed since pinning, comparing both the count and the exact
        // encoded bytes of each entry. For example, two receipts were pinned and a third has
        // appeared: the counts are 3 and 2, and the write is refused.
        bool Approve(byte[] main, ProfileDocument content, byte[]? expectedReceipt)
        {
            // Approve returns a bool rather than a task, so the cover-receipt read is awaited
            // synchronously here.
            var receipts = ReadCoverReceipts(id).GetAwaiter().GetResult();
            if (receipts.Count != coverPins.Count || receipts.Any(r => !coverPins.TryGetValue(r.OperationId, out var pinned) || !CoverReceiptCodec.Encode(r).AsSpan().SequenceEqual(pinned)))
                throw new IOException("Consumed cover operation authority changed during migration.");
            return Migration8Approve(id, main, content, owner!, expectedReceipt, receipt2, receipt1);
        }
        try
        {
            // Without the preserve flag this call acquires the profile's operation order itself
            // and records that it must release it.
            if (!preserveRecoveryMarker) { await order.WaitAsync(cancellation).ConfigureAwait(false); ordered = true; }
            // The registered owner is resolved before any path is checked. A MigrationFailure
            // thrown here is mapped to a status by the catch at the end of the method.
            owner = await MigrationOwner(id, null, null, cancellation).ConfigureAwait(false);
            files.CheckPath(path); files.CheckPath(receiptPath);
            // The main document's directory stays pinned for the whole inspection and for every
            // write below, including the early returns.
            using (new WindowsFiles.DirectoryPins(path, false))
            {
                // receiptObserved is set as soon as Receipt3 bytes are found, even before they are
                // decoded.
                receipt = await MigrationOptional(receiptPath, cancellation).ConfigureAwait(false); receiptObserved = receipt is not null;
                Profile8MigrationEvidence? evidence = null;
                if (receipt is not null)
                    try { evidence = Profile8MigrationReceiptCodec.Decode(receipt, id); }
                    catch (Exception exception) when (exception is JsonException or NotSupportedException or FormatException)
                    { return new(Profile8MigrationStatus.BlockedCorrupt, null, ProfileMigrationIssue.InvalidReceipt, exception.Message); }
                // Both historical receipts are optional. When present they are decoded below, and
                // a decode failure also yields BlockedCorrupt, with a "Historical receipt" prefix.
                receipt2 = await MigrationOptional(Profile7MigrationReceiptPath(id), cancellation).ConfigureAwait(false);
                receipt1 = await MigrationOptional(MigrationReceiptPath(id), cancellation).ConfigureAwait(false);
                Profile7MigrationEvidence? old2; MigrationEvidence? old1;
                try
                {
                    old2 = receipt2 is null ? null : Profile7MigrationReceiptCodec.Decode(receipt2, id);
                    old1 = receipt1 is null ? null : MigrationReceiptCodec.Decode(receipt1, id);
                }
                catch (Exception exception) when (exception is JsonException or NotSupportedException or FormatException)
                { return new(Profile8MigrationStatus.BlockedCorrupt, null, ProfileMigrationIssue.InvalidReceipt, "Historical receipt is invalid: " + exception.Message); }
                // A missing main is never rebuilt from receipts or retained source bytes. The
                // result is BlockedUnresolved.
                var main = await MigrationOptional(path, cancellation).ConfigureAwait(false);
                if (main is null) return new(Profile8MigrationStatus.BlockedUnresolved, null, ProfileMigrationIssue.MissingRequiredAsset, "Registered main is missing; retained sources are not restore authority.");
                // This is an optional optimistic check against the hash the caller captured,
                // compared without regard to letter case. For example, the caller saw hash A,
                // someone saved since and main now hashes to B: the result is Conflicted and
                // nothing has been written.
                if (expectedSourceSha256 is not null && !string.Equals(MigrationReceiptCodec.Hash(main), expectedSourceSha256, StringComparison.OrdinalIgnoreCase))
                    return new(Profile8MigrationStatus.Conflicted, null, ProfileMigrationIssue.None, "Registered source changed since the captured edit intention; no migration mutation was entered.");
                // A Profile5 or Profile6 main with no Receipt3 has to pass the Profile7 migration
                // first. A plain inspection stops at BlockedMigratableCorpus.
                if (evidence is null && ProfileCodecs.IdentifyComplete(main) is ProfileFormatVersion.Profile5 or ProfileFormatVersion.Profile6)
                {
                    if (!migrate) return new(Profile8MigrationStatus.BlockedMigratableCorpus, null, ProfileMigrationIssue.None, "Historical Profile5/6 requires the explicit Profile7 migration first.");
                    // The Profile7 migration is run with migrate true, the same expected hash, and
                    // true as its last argument, while this call holds the order.
                    var first = await RegisteredProfile7MigrationCore(id, true, cancellation, expectedSourceSha256, true).ConfigureAwait(false);
                    if (!first.Success) return new(Profile8MigrationStatus.MigrationFailed, null, first.Issue, "Historical migration to Profile7 is unresolved. " + first.Detail, first.CleanupWarning);
                    // The Profile7 migration's cleanup warning is kept and carried into whatever
                    // result this call returns.
                    warning = first.CleanupWarning;
                    // The Profile7 migration rewrites main and the receipts, so all of them are
                    // read again. These reads take no cancellation token, and the decodes here sit
                    // outside the earlier try, so a decode error reaches the outer handlers.
                    receipt2 = await MigrationOptional(Profile7MigrationReceiptPath(id)).ConfigureAwait(false);
                    receipt1 = await MigrationOptional(MigrationReceiptPath(id)).ConfigureAwait(false);
                    old2 = receipt2 is null ? null : Profile7MigrationReceiptCodec.Decode(receipt2, id);
                    old1 = receipt1 is null ? null : MigrationReceiptCodec.Decode(receipt1, id);
                    main = await files.ReadBytes(path).ConfigureAwait(false);
                }
                Profile8Document? current = null;
                if (evidence is not null)
                {
                    // Migration8History checks the historical receipts against the source7 bytes
                    // recorded in Receipt3.
                    Migration8History(id, old2, old1, evidence.Source);
                    // If main already equals the recorded target, the publication has happened and
                    // the receipt's own document becomes the current one.
                    if (main.AsSpan().SequenceEqual(evidence.Target)) current = evidence.Document;
                    else if (evidence.Receipt.Phase == "Prepared")
                    {
                        // A Prepared receipt is resumed only while main still holds the exact
                        // captured source7. Any other bytes are left untouched and reported as
                        // BlockedCorrupt.
                        if (!main.AsSpan().SequenceEqual(evidence.Source))
                            return new(Profile8MigrationStatus.BlockedCorrupt, null, ProfileMigrationIssue.None, "Prepared3 matches neither exact source7 nor target8; current bytes preserved.");
                        source = evidence.Source; source7 = Profile7Codec.Decode(source);
                    }
                    else
                    {
                        // With a Verified receipt, a main that differs from the target must be
                        // this profile's Profile8 document at a strictly newer revision. For
                        // example, with a target revision of 4, a main at revision 5 is accepted,
                        // while a main at revision 4 or below is refused.
                        current = Profile8Codec.Decode(main);
                        if (current.Content.Id != id || current.Content.Revision <= evidence.Receipt.TargetRevision)
                            return new(Profile8MigrationStatus.BlockedCorrupt, null, ProfileMigrationIssue.None, "Verified3 requires exact target8 or a legitimate strictly newer owned Profile8.");
                    }
                    // The owner hash is checked only while main is the exact target or still the
                    // source. A strictly newer edited Profile8 skips the check, because its
                    // ownership may have moved on legitimately.
                    if ((current is null || current.Content.Revision == evidence.Receipt.TargetRevision) &&
                        Profile7MigrationReceiptCodec.ConsumedOwnerHash(owner, evidence.Document.Content) != evidence.Receipt.SourceOwnerSha256)
                        return new(Profile8MigrationStatus.Conflicted, null, ProfileMigrationIssue.DuplicateForbidden, "Receipt3 registered ownership changed; authority cannot transfer to a new inventory.");
                }
                else if (ProfileCodecs.IdentifyComplete(main) == ProfileFormatVersion.Profile8)
                {
                    // A Profile8 main without Receipt3 must have no historical receipts either,
                    // because those receipts cannot be tied to this document without Receipt3.
                    if (receipt2 is not null || receipt1 is not null)
                        return new(Profile8MigrationStatus.BlockedInvalidLineage, null, ProfileMigrationIssue.InvalidReceipt, "Historical receipts require exact Receipt3 lineage.");
                    current = Profile8Codec.Decode(main);
                }
                else { source7 = Profile7Codec.Decode(main); source = main; Migration8History(id, old2, old1, source); }
                // The ownership check uses the current Profile8 content when there is one, and
                // otherwise the source7 content.
                var content = current?.Content ?? source7!.Content;
                await Migration7CheckOwner(id, content, owner, cancellation).ConfigureAwait(false);
                // The cover receipts are pinned here, after every ownership check. Each later
                // approval compares against this snapshot.
                coverPins = (await ReadCoverReceipts(id).ConfigureAwait(false)).ToDictionary(r => r.OperationId, CoverReceiptCodec.Encode);
                await files.At(FileStage.MigrationRegistryVerified, path).ConfigureAwait(false);
                // The profile is already current when it is a Profile8 with no Receipt3 or with a
                // Verified one. It is verified, nothing is written, and the result is Current with
                // the hash of main.
                if (current is not null && (evidence is null || evidence.Receipt.Phase == "Verified"))
                {
                    await files.At(FileStage.MigrationBeforeResult, path).ConfigureAwait(false);
                    await Migration8VerifyCurrent(id, main, current.Content, owner, receipt!, receipt2, receipt1).ConfigureAwait(false);
                    return new(Profile8MigrationStatus.Current, current, ProfileMigrationIssue.None, null, warning, null, MigrationReceiptCodec.Hash(main));
                }
                // Inspection stops here. Fail may still attach a proven safe7 inspection to the
                // result.
                if (!migrate) return await Fail(Profile8MigrationStatus.BlockedMigratableCorpus, ProfileMigrationIssue.None, "Explicit migration/reconciliation is required; inspection does not publish a successor.").ConfigureAwait(false);
                // With no Receipt3 yet, a Prepared receipt is created from the exact source. Its
                // write predicate accepts no existing file, unlike the target write below, whose
                // predicate accepts only the exact source7 bytes.
                if (evidence is null)
                {
                    await files.At(FileStage.MigrationSourceCaptured, path).ConfigureAwait(false);
                    // Cancellation is checked after the receipt is built and before it is encoded
                    // and written.
                    evidence = Profile8MigrationReceiptCodec.Create(source!, id, owner); cancellation.ThrowIfCancellationRequested();
                    receipt = Profile8MigrationReceiptCodec.Encode(evidence.Receipt);
                    var capture = await files.Write(receiptPath, Profile8MigrationReceiptCodec.Version, _ => false, () => receipt!, cancellation, null, true,
                        () => Approve(source!, content, null), () => Migration8Publication(id, null!, receipt2, receipt1, source!)).ConfigureAwait(false);
                    warning = JoinDetail(warning, capture.Detail);
                    // If the capture is not confirmed, main is never touched, and Fail may report
                    // a safe7 inspection.
                    if (capture.Outcome != CommitOutcome.Committed)
                        return await Fail(Profile8MigrationStatus.MigrationFailed, MigrationIssue(capture.Detail), "Prepared3 capture was not confirmed; target replacement was not entered. " + capture.Detail).ConfigureAwait(false);
                }
                await files.At(FileStage.MigrationReceiptReopen, receiptPath).ConfigureAwait(false);
                // The receipt file is reopened and must hold exactly the expected bytes before
                // main is replaced. This keeps source7 captured on disk before the target can
                // overwrite it.
                await Migration7RequireBytes(receiptPath, receipt).ConfigureAwait(false);
                receiptObserved = true;
                // The target write happens only when main is still source7. A resumed receipt
                // whose target is already published skips to verification.
                if (current is null)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // targetEntered is set before the write starts, so any failure from here on is
                    // treated as possibly having replaced main.
                    targetEntered = true;
                    // Main is written as version 8, and only over bytes that equal the exact
                    // source7. Approval first checks that the pinned cover receipts are unchanged
                    // and then runs Migration8Approve.
                    var write = await files.Write(path, 8, bytes => bytes.AsSpan().SequenceEqual(evidence.Source), () => evidence.Target, cancellation, 7, false,
                        () => Approve(evidence.Source, content, receipt), () => Migration8Publication(id, receipt!, receipt2, receipt1, null!)).ConfigureAwait(false);
                    warning = JoinDetail(warning, write.Detail);
                    byte[]? rearmed;
                    // Main is reopened regardless of the write's outcome. If it cannot be read,
                    // the state is unknown, so the result is BlockedUnresolved with no safe7
                    // inspection.
                    try { await files.At(FileStage.MigrationTargetReopen, path).ConfigureAwait(false); rearmed = await MigrationOptional(path).ConfigureAwait(false); }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or OperationCanceledException)
                    { return new(Profile8MigrationStatus.BlockedUnresolved, null, MigrationIssue(exception), "Target reopen unavailable: " + exception.Message); }
                    if (rearmed is null) return new(Profile8MigrationStatus.BlockedUnresolved, null, ProfileMigrationIssue.None, "Main missing after publication attempt; retain every receipt.");
                    // Main still holds the source, so the write did not take effect. targetEntered
                    // is cleared so that Fail can prove and report safe7, with the Prepared
                    // receipt kept.
                    if (rearmed.AsSpan().SequenceEqual(evidence.Source))
                    {
                        targetEntered = false;
                        return await Fail(Profile8MigrationStatus.MigrationFailed, MigrationIssue(write.Detail), "Exact original7 remains current; Prepared3 retained. " + write.Detail).ConfigureAwait(false);
                    }
                    // Bytes that are neither source nor target are left as they are, and no
                    // restore is attempted.
                    if (!rearmed.AsSpan().SequenceEqual(evidence.Target))
                        return new(Profile8MigrationStatus.BlockedCorrupt, null, ProfileMigrationIssue.None, "Main is neither exact source7 nor target8 after publication; no restore is authorized. " + write.Detail);
                    current = Profile8Codec.Decode(rearmed);
                }
                // The published target is verified against the Prepared receipt before the
                // acknowledgement is written.
                await Migration8VerifyCurrent(id, evidence.Target, current.Content, owner, receipt!, receipt2, receipt1).ConfigureAwait(false);
                // The Verified receipt is the same receipt record with only its phase changed.
                var verified = Profile8MigrationReceiptCodec.Encode(evidence.Receipt with { Phase = "Verified" });
                // The acknowledgement overwrites only the exact Prepared bytes and is not
                // cancellable. Once the target is published, cancellation cannot leave the receipt
                // half-acknowledged.
                var acknowledgment = await files.Write(receiptPath, Profile8MigrationReceiptCodec.Version, bytes => bytes.AsSpan().SequenceEqual(receipt), () => verified,
                    CancellationToken.None, null, false, () => Approve(evidence.Target, current.Content, receipt),
                    () => Migration8Publication(id, null!, receipt2, receipt1, evidence.Target)).ConfigureAwait(false);
                warning = JoinDetail(warning, acknowledgment.Detail);
                // The acknowledgement's outcome is not trusted by itself. Reopening the receipt
                // and decoding it is what proves the Verified phase, and any failure here is
                // reported as MigrationFailed for reconciliation.
                try
                {
                    await files.At(FileStage.MigrationVerifiedReopen, receiptPath).ConfigureAwait(false);
                    await Migration7RequireBytes(receiptPath, verified).ConfigureAwait(false);
                    Profile8MigrationReceiptCodec.Decode(verified, id);
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    return new(Profile8MigrationStatus.MigrationFailed, null, MigrationIssue(exception),
                        "Verified3 acknowledgement is not proven; reconcile this same transaction. " + acknowledgment.Detail + " " + exception.Message);
                }
                await files.At(FileStage.MigrationBeforeResult, path).ConfigureAwait(false);
                // Final verification, this time against the Verified receipt bytes.
                await Migration8VerifyCurrent(id, evidence.Target, current.Content, owner, verified, receipt2, receipt1).ConfigureAwait(false);
                // The returned hash is the hash of the target bytes this migration published.
                return new(Profile8MigrationStatus.Migrated, current, ProfileMigrationIssue.None, null, warning, null, MigrationReceiptCodec.Hash(evidence.Target));
            }
        }
        catch (MigrationFailure exception)
        {
            // A MigrationFailure status is mapped onto this enum by its name. For example, a
            // status named Conflicted maps to Conflicted, and a name with no match falls back to
            // MigrationFailed.
            return new(Enum.TryParse<Profile8MigrationStatus>(exception.Status.ToString(), out var status) ? status : Profile8MigrationStatus.MigrationFailed,
                null, exception.Issue, exception.Message);
        }
        catch (NotSupportedException exception) { return new(Profile8MigrationStatus.BlockedNewerVersion, null, ProfileMigrationIssue.None, exception.Message); }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException or FormatException)
        { return new(targetEntered || receiptObserved ? Profile8MigrationStatus.BlockedCorrupt : Profile8MigrationStatus.InvalidSource, null, ProfileMigrationIssue.None, exception.Message); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            // Storage and cancellation errors go through Fail: StorageError before the target
            // write was entered, BlockedUnresolved after it.
            return await Fail(targetEntered ? Profile8MigrationStatus.BlockedUnresolved : Profile8MigrationStatus.StorageError, MigrationIssue(exception), exception.Message).ConfigureAwait(false);
        }
        finally { if (ordered) order.Release(); }
    }

    /// <summary>Requires that a Profile8 write still targets the registered document of an active owner of this content.</summary>
    private void AssertProfile8Target(string path, ProfileDocument content)
    {
        // Both paths are normalized with GetFullPath and then compared ordinally, so they must
        // match character for character, including letter case.
        files.CheckPath(path);
        if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(files.ProfilePath(content.Id)), StringComparison.Ordinal))
            throw new IOException("A Profile8 write must target its own registered document.");
        // The owner check runs with the content's own id and content; this variant is the one
        // named for a held lock.
        MigrationOwnerLocked(content.Id, content, null);
    }

    /// <summary>
    /// Copies an audio file into a registered profile as a new managed asset of the given format: the bytes are
    /// staged in a flushed temporary file, published under the asset's canonical name and then added to the
    /// profile's owned inventory in the registry.
    /// </summary>
    public async Task<ManagedAssetCopy> CopyAsync(Guid profileId, string sourceAbsolutePath, ManagedAudioFormat format,
        CancellationToken cancellation = default)
    {
        // Arguments are validated before any gate is awaited.
        if (!Path.IsPathFullyQualified(sourceAbsolutePath) || !Enum.IsDefined(format))
            return new ManagedAssetCopy(CommitOutcome.NotCommitted, null, "An absolute source path and a managed audio format are required.");
        var order = ProfileOperation(profileId);
        var ordered = false;
        string? target = null;
        var published = false;
        try
        {
            // The profile's order is held for the whole copy. registryGate is held only around the
            // active-registration check, so copying large audio does not block registry access.
            await order.WaitAsync(cancellation).ConfigureAwait(false);
            ordered = true;
            await registryGate.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                // A registry initialization failure comes back as a message and is returned as
                // NotCommitted.
                var failure = await InitializeRegistry(cancellation).ConfigureAwait(false);
                if (failure is not null) return new ManagedAssetCopy(CommitOutcome.NotCommitted, null, failure);
                if (!registry.TryGetValue(profileId, out var owner) || owner.State != RegistrationState.Active)
                    return new ManagedAssetCopy(CommitOutcome.NotCommitted, null, "Audio can be copied only into an active registered Profile.");
            }
            finally { registryGate.Release(); }
            // Each copy gets a fresh asset id, and the target name is derived from that id and the
            // format.
            var assetId = Guid.NewGuid();
            target = Path.Combine(files.ProfileDirectory(profileId), "audio", ManagedAudioPath.FileName(assetId, format));
            files.CheckPath(target);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // The temporary name is the target plus a 32-hex-digit Guid and ".tmp", so concurrent
            // copies never share a staging file.
            var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            long length = 0;
            string sha256;
            try
            {
                await files.At(FileStage.BeforeAssetCopy, target).ConfigureAwait(false);
                // ExportPresentationBudget sets both the stream buffer size and the read chunk
                // size.
                await using (var input = new FileStream(sourceAbsolutePath, FileMode.Open, FileAccess.Read, FileShare.Read, ExportPresentationBudget, FileOptions.Asynchronous))
                await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, ExportPresentationBudget, FileOptions.Asynchronous))
                using (var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    var buffer = new byte[ExportPresentationBudget];
                    int count;
                    while ((count = await input.ReadAsync(buffer, cancellation).ConfigureAwait(false)) > 0)
                    {
                        // The length is checked after each chunk is added, so a source of exactly
                        // 64 MiB (67,108,864 bytes) passes and one byte more throws. The partial
                        // temporary is then removed by the finally block.
                        length = checked(length + count);
                        if (length > 64L * 1024 * 1024) throw new IOException("Managed audio exceeds the 64 MiB asset ceiling.");
                        // The hash is fed exactly the chunk that is written next, so the
                        // registered hash describes the bytes on disk.
                        digest.AppendData(buffer, 0, count);
                        await output.WriteAsync(buffer.AsMemory(0, count), cancellation).ConfigureAwait(false);
                        await files.At(FileStage.AssetChunkWritten, target).ConfigureAwait(false);
                    }
                    sha256 = Convert.ToHexString(digest.GetHashAndReset());
                    await files.At(FileStage.BeforeFlush, target).ConfigureAwait(false);
                    // Flush(true) forces the staged bytes to disk before they can be published
                    // under the target name.
                    output.Flush(true);
                }
                await files.At(FileStage.BeforeAssetPublish, target).ConfigureAwait(false);
                // The move does not overwrite, so an existing file at the target name makes it
                // throw. The pins are held across the move.
                using (new WindowsFiles.DirectoryPins(target, false)) File.Move(temporary, target, false);
                // Set only after the move succeeds. The catch blocks below use it to decide
                // whether to delete the target and how to treat cancellation.
                published = true;
            }
            finally
            {
                // Removes the temporary file if the move never happened, whatever the cause.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
            // Length and hash come from the bytes actually copied, not from the source file's
            // metadata.
            var asset = new OwnedAsset(assetId, sha256, length, false, OwnedAudio.Stored(format));
            // Lock order is catalogPublicationGate, then registryGate.
            await catalogPublicationGate.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                await registryGate.WaitAsync(cancellation).ConfigureAwait(false);
                try
                {
                    // The registration is checked again because registryGate was released while
                    // the bytes were copied.
                    if (!registry.TryGetValue(profileId, out var owner) || owner.State != RegistrationState.Active)
                        throw new IOException("The Profile's registration changed before the audio was registered.");
                    // A new dictionary with the asset appended to this owner's inventory is handed
                    // to WriteRegistry.
                    var next = new Dictionary<Guid, ProfileRegistration>(registry) { [profileId] = owner with { Assets = [.. owner.Assets, asset] } };
                    var write = await WriteRegistry(next, cancellation).ConfigureAwait(false);
                    if (write.Outcome != CommitOutcome.Committed)
                        return new ManagedAssetCopy(write.Outcome, null, "Copied audio is not registered: " + write.Detail);
                }
                finally { registryGate.Release(); }
            }
            finally { catalogPublicationGate.Release(); }
            // The asset is added to audioIdentities under lifetimeGate only after the registry
            // write has committed.
            lock (lifetimeGate) audioIdentities.Add((profileId, assetId));
            return new ManagedAssetCopy(CommitOutcome.Committed,
                new AssetReference(ManagedAudioPath.For(assetId, format), 1) { OwnerProfileId = profileId, AssetId = assetId });
        }
        catch (OperationCanceledException) when (!published)
        {
            return new ManagedAssetCopy(CommitOutcome.NotCommitted, null, "Audio copy cancelled.");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Deletion of the target is best effort. Its own I/O and access errors are swallowed,
            // and the original message is returned.
            if (published && target is not null)
                try { File.Delete(target); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            return new ManagedAssetCopy(CommitOutcome.NotCommitted, null, exception.Message);
        }
        finally { if (ordered) order.Release(); }
    }

    /// <summary>
    /// Physically removes a profile whose deletion intent (Retiring) is committed: its owned audio, then its
    /// document and directories, then its registration. Anything that cannot be proven safe is retained and reported.
    /// </summary>
    private async Task<DocumentWrite> CleanupProfile(Guid profileId)
    {
        // A profile with no registration counts as already removed and returns Committed.
        if (!registry.TryGetValue(profileId, out var profile)) return DocumentWrite.Committed;
        foreach (var asset in profile.Assets)
        {
            // Assets are removed in inventory order. Any outcome other than Committed, or a
            // Committed outcome that carries a detail, stops cleanup there and returns that
            // result.
            var removed = await CleanupAsset((profileId, asset.Id), false).ConfigureAwait(false);
            if (removed.Outcome != CommitOutcome.Committed || removed.Detail is not null) return removed;
        }
        // Legacy owner cleanup has to complete before the document is deleted.
        await RequireLegacyOwnerCleanup(profileId).ConfigureAwait(false);
        var path = files.ProfilePath(profileId);
        await files.At(FileStage.BeforeDelete, path).ConfigureAwait(false);
        var document = await files.DeleteVerified(path, null, true).ConfigureAwait(false);
        // The deletion intent stays committed. The document is kept and the cleanup is reported as
        // pending.
        if (document.Outcome != CommitOutcome.Committed) return CleanupPending("Deletion committed; Profile document retained: " + document.Detail);
        try
        {
            // The audio subfolder is removed before the profile directory that contains it.
            foreach (var directory in new[] { Path.Combine(files.ProfileDirectory(profileId), "audio"), files.ProfileDirectory(profileId) })
            {
                files.CheckPath(directory);
                WindowsFiles.RemoveEmptyDirectory(directory);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A directory that cannot be removed leaves the registration in place and reports the
            // cleanup as pending.
            return CleanupPending("Deletion committed; unknown Profile directory children are retained: " + exception.Message);
        }
        // The registration is removed last, without cancellation, and only after the files and
        // directories are gone.
        var next = new Dictionary<Guid, ProfileRegistration>(registry);
        next.Remove(profileId);
        var write = await WriteRegistry(next, CancellationToken.None).ConfigureAwait(false);
        return write.Outcome == CommitOutcome.Committed ? DocumentWrite.Committed : write;
    }

    /// <summary>
    /// Observes a complete profile's cover as stored: absent, owned and intact (Valid), missing, damaged, refused by the
    /// codec, or unavailable.
    /// </summary>
    private async Task<CoverObservation> ObserveCompleteCoverAsync(CompleteApplicationProfile document, IProfileCoverCodec? codec,
        CancellationToken cancellation = default)
    {
        // A profile without a cover is Absent and no I/O is done.
        if (document.Cover is not { } cover) return new CoverObservation(CoverHealth.Absent);
        var owner = document.Content.Id;
        try
        {
            // registryGate is held while the cover registry is refreshed and ownership is matched,
            // and released before the file is read.
            await registryGate.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                await RefreshCoverRegistry(cancellation).ConfigureAwait(false);
                // When the cover's asset id is not in the owner's inventory, FirstOrDefault passes
                // null to CoverMatches.
                if (!CoverMatches(CoverOwner(owner).Assets.FirstOrDefault(a => a.Id == cover.AssetId), cover))
                    return new CoverObservation(CoverHealth.Unavailable, "Cover ownership is unavailable.", "The cover is not owned by this Profile's registration.");
            }
            finally { registryGate.Release(); }
            byte[] png;
            // The whole verified stream is read into a buffer of its length. A short read throws
            // EndOfStreamException, which is an IOException and so maps to Unavailable.
            using (var stream = await VerifyCoverFile(owner, cover).ConfigureAwait(false))
            {
                png = new byte[stream.Length];
                await stream.ReadExactlyAsync(png, cancellation).ConfigureAwait(false);
            }
            // The codec is optional. With null, as ValidateCompleteCopySourceAsync passes, the
            // image is not decoded, and only ownership and file readability are checked.
            if (codec is not null && (await codec.NormalizeAsync(png, cancellation).ConfigureAwait(false)).Failure is not CoverFailure.None)
                return new CoverObservation(CoverHealth.Unsupported, "The cover codec refused the stored image.", "The cover codec refused the stored image.");
            return new CoverObservation(CoverHealth.Valid);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        { return new CoverObservation(CoverHealth.Missing, exception.Message, "The cover file is missing."); }
        catch (InvalidDataException exception)
        { return new CoverObservation(CoverHealth.Corrupt, exception.Message, "The cover file is damaged."); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { return new CoverObservation(CoverHealth.Unavailable, exception.Message, "The cover file is unavailable."); }
    }

    /// <summary>
    /// Proves that a complete (Profile7/8) copy source is intact: its registered owned audio matches the registered
    /// length and SHA-256, and a configured cover is owned and valid.
    /// </summary>
    private async Task<ProfileCopySourceValidation> ValidateCompleteCopySourceAsync(CompleteApplicationProfile source,
        CancellationToken cancellation = default)
    {
        // Streams opened by the capture are collected here and disposed in reverse order in the
        // finally block.
        var held = new List<IDisposable>();
        try
        {
            // The capture returns the owned assets by id and an optional blocking diagnostic. When
            // a diagnostic is present, only it is returned.
            var capture = await CaptureCopySourceAsync(source, held, cancellation).ConfigureAwait(false);
            if (capture.Item2 is not null) return new([capture.Item2]);
            var issues = System.Collections.Immutable.ImmutableArray.CreateBuilder<ProfileCopyDiagnostic>();
            // DistinctBy makes each owned asset get hashed once, even when the profile references
            // it several times.
            foreach (var asset in Assets(source.Content).DistinctBy(a => a.AssetId))
            {
                try
                {
                    using var input = OpenRead(asset);
                    // An asset id missing from the capture, or a null asset id, throws here and is
                    // recorded as AssetInaccessible by the general handler.
                    var owned = capture.Item1![asset.AssetId!.Value];
                    var hash = Convert.ToHexString(await SHA256.HashDataAsync(input, cancellation).ConfigureAwait(false));
                    // Length does not depend on the stream position, so reading it after hashing
                    // is fine.
                    if (input.Length != owned.Length || hash != owned.Sha256)
                        issues.Add(ProfileCopyPresentation.Diagnostic("ProfileCopy.AssetIntegrity", ProfileCopyIssue.AssetIntegrity,
                            "Owned audio differs from its registered SHA256 or byte length.", asset));
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
                { issues.Add(ProfileCopyPresentation.Attach(new ProfileCopyDiagnostic(ProfileCopyIssue.AssetMissing, exception.Message, asset), ExceptionPresentation.For(exception))); }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                { issues.Add(ProfileCopyPresentation.Attach(new ProfileCopyDiagnostic(ProfileCopyIssue.AssetInaccessible, exception.Message, asset), ExceptionPresentation.For(exception))); }
            }
            var cover = await ObserveCompleteCoverAsync(source, null, cancellation).ConfigureAwait(false);
            // Only Absent and Valid let the copy proceed. Missing, Corrupt, Unsupported and
            // Unavailable each add a diagnostic.
            if (cover.Health is not (CoverHealth.Absent or CoverHealth.Valid))
                issues.Add(ProfileCopyPresentation.Diagnostic("ProfileCopy.CoverBlocks", ProfileCopyIssue.CoverBlocksCopy,
                    "Configured cover prevents complete duplication: " + (cover.Detail ?? cover.Health.ToString())));
            // An empty diagnostic list means the source is proven intact.
            return new ProfileCopySourceValidation(issues.ToImmutable());
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including a rethrow from inside the asset loop, becomes a diagnostic
            // instead of an exception.
            return new([ProfileCopyPresentation.Diagnostic("ProfileCopy.SourceValidationCancelled", ProfileCopyIssue.Cancelled, "Complete-copy source validation cancelled.")]);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return new([ProfileCopyPresentation.Attach(new ProfileCopyDiagnostic(ProfileCopyIssue.RecoveryBlocked, exception.Message), ExceptionPresentation.For(exception))]);
        }
        finally
        {
            foreach (var item in held.AsEnumerable().Reverse()) item.Dispose();
        }
    }

    /// <summary>
    /// Exports a complete (Profile7/8) registered profile to a .cvo package. The exact durable source is captured with
    /// its owned audio and cover; an unusable cover needs the caller's explicit confirmation to export without it. An
    /// operation receipt records the destination's previous bytes and the archive's hash, so an interrupted export can
    /// be reconciled; the package is written beside the destination, flushed, and then takes its place.
    /// </summary>
    private async Task<Profile7ExportWrite> Export7CoreAsync(CompleteApplicationProfile source, string destination, bool overwrite,
        Func<bool> approveSource, ExportWithoutCoverConfirmation? exportWithoutCover, IProgress<ProfilePortabilityProgress>? progress,
        CancellationToken cancellation, ProfileExportDestination? expectedDestination = null)
    {
        // The gate is the portability flag for the source's own version, a version of at least 7,
        // and an absolute path ending in ".cvo" in any letter case. For example, a Profile8 source
        // is refused when Profile8 portability is off, even if Profile7 portability is on.
        if ((source.FormatVersion == 8 ? !Profile8PortabilityEnabled : !Profile7PortabilityEnabled) || source.FormatVersion < 7 ||
            !Path.IsPathFullyQualified(destination) || !destination.EndsWith(".cvo", StringComparison.OrdinalIgnoreCase))
            return PortabilityResultPresentation.Export7(new Profile7ExportWrite(Profile7ExportStatus.NotCommitted, null, null, null,
                "Enabled complete-profile portability and an absolute .cvo destination are required."), "Portability.Export.DestinationRequired");
        // The path is normalized so that it compares equal to the normalized expected destination
        // and to the destination stored in a cover confirmation.
        destination = Path.GetFullPath(destination);
        var id = source.Content.Id;
        var order = ProfileOperation(id);
        var held = new List<IDisposable>();
        var ordered = false;
        // One operation id names the temporary file, the receipt and any cover-omission
        // confirmation.
        Guid operation = Guid.NewGuid();
        string? temporary = null;
        var replaced = false;
        try
        {
            // The destination is hashed before the order is taken. A null hash means there is no
            // existing file.
            var previousSha256 = await ExportDestinationHash(destination, cancellation).ConfigureAwait(false);
            // With an expected destination, both the path and the previous hash must match what
            // was chosen. Without one, an existing file needs overwrite. For example, the chosen
            // destination hashed to H1 and now hashes to H2: the export is refused.
            if (expectedDestination is not null
                    ? !string.Equals(Path.GetFullPath(expectedDestination.Path), destination, StringComparison.Ordinal) || previousSha256 != expectedDestination.PreviousSha256
                    : previousSha256 is not null && !overwrite)
                return PortabilityResultPresentation.Export7(new Profile7ExportWrite(Profile7ExportStatus.NotCommitted, null, null, null,
                    "The destination differs from the one chosen; it was retained."), "Portability.Export.DestinationChanged");
            await order.WaitAsync(cancellation).ConfigureAwait(false);
            ordered = true;
            if (source.FormatVersion == 8)
            {
                // A Profile8 source must inspect as Current. migrate is false and the preserve
                // flag is true because this call already holds the order.
                var migration = await RegisteredProfile8MigrationCore(id, false, cancellation, null, true).ConfigureAwait(false);
                if (migration.Status != Profile8MigrationStatus.Current)
                    return PortabilityResultPresentation.Export7(new Profile7ExportWrite(Profile7ExportStatus.NotCommitted, null, null, null,
                        "Official migration must be verified before export: " + migration.Status + ". " + migration.Detail), "Portability.Export.MigrationRequired");
            }
            var durable = await files.ReadBytes(files.ProfilePath(id), cancellation).ConfigureAwait(false);
            var sourceSha256 = CvoPackage.Hash(durable);
            // The durable bytes must equal the encoded source. Because of the ||, approveSource
            // runs only when the bytes match.
            if (!durable.AsSpan().SequenceEqual(CompleteProfilePortability.Encode(source)) || !approveSource())
                return PortabilityResultPresentation.Export7(new Profile7ExportWrite(Profile7ExportStatus.NotCommitted, null, null, null,
                    "The exported Profile differs from its durable registered document."), "Portability.Export.SourceChanged");
            var sources = new List<CvoArchiveSource>();
            // Asset streams stay open in held until the finally block, because the package writer
            // reads them later.
            foreach (var asset in Assets(source.Content).DistinctBy(a => a.AssetId))
            {
                var input = OpenRead(asset);
                held.Add(input);
                sources.Add(new CvoArchiveSource(asset.Path, input, input.Length));
            }
            var profile = source;
            var (cover, omission) = await OpenCoverForPortabilityAsync(source, cancellation).ConfigureAwait(false);
            if (cover is not null)
            {
                held.Add(cover);
                sources.Add(new CvoArchiveSource(source.Cover!.Path, cover, cover.Length));
            }
            else if (omission is not null)
            {
                // The confirmation must match the profile id, revision, source hash, destination
                // and overwrite flag. Its operation id is not compared, so a confirmation from an
                // earlier attempt is accepted if everything else still matches. On a mismatch, a
                // new confirmation is returned for the caller to send back.
                if (exportWithoutCover is null || exportWithoutCover.ProfileId != id || exportWithoutCover.Revision != source.Content.Revision ||
                    exportWithoutCover.SourceSha256 != sourceSha256 || exportWithoutCover.Destination != destination || exportWithoutCover.Overwrite != overwrite)
                    return PortabilityResultPresentation.Export7(new Profile7ExportWrite(Profile7ExportStatus.CoverOmissionRequired, null,
                        new ExportWithoutCoverConfirmation(operation, id, source.Content.Revision, sourceSha256, destination, overwrite, omission), omission,
                        omission.Detail), PortabilityResultPresentation.For(omission));
                // The cover is dropped only from the exported copy of the profile.
                profile = source.WithCover(source.Content, null!);
            }
            temporary = destination + "." + operation.ToString("N") + ".tmp";
            // The archive hash and length start as null and are filled in once the package has
            // been written.
            var receipt = new Export7Receipt(2, operation, id, source.Content.Revision, sourceSha256, destination, temporary, previousSha256,
                null, null, omission!);
            // The first receipt write returns the bytes it wrote, and the second write is given
            // them as the receipt's prior bytes.
            var receiptBytes = await WriteExport7Receipt(receipt, null, cancellation).ConfigureAwait(false);
            progress?.Report(new ProfilePortabilityProgress("Writing", 0, sources.Sum(s => s.Length)));
            // The file is opened for ReadWrite so that it can be hashed in full after flushing.
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, ExportPresentationBudget, FileOptions.Asynchronous))
            {
                await CvoProfile7Package.WriteAsync(output, profile, sources, cancellation).ConfigureAwait(false);
                output.Flush(true);
                output.Position = 0;
                receipt = receipt with { ArchiveSha256 = Convert.ToHexString(await SHA256.HashDataAsync(output, cancellation).ConfigureAwait(false)), ArchiveLength = output.Length };
            }
            // The receipt records the archive hash and length before the destination is touched.
            await WriteExport7Receipt(receipt, receiptBytes, cancellation).ConfigureAwait(false);
            var prior = temporary + ".previous";
            if (previousSha256 is not null)
            {
                // The destination is checked once more right before it is moved aside, so a change
                // made during the export is kept.
                if (await ExportDestinationHash(destination, cancellation).ConfigureAwait(false) != previousSha256)
                    return PortabilityResultPresentation.Export7(new Profile7ExportWrite(Profile7ExportStatus.NotCommitted, null, null, omission,
                        "The destination changed during export; it was retained.") { OperationId = operation }, "Portability.Export.DestinationChanged");
                // The previous destination is kept under the ".previous" name until the new
                // package is confirmed.
                File.Move(destination, prior);
            }
            File.Move(temporary, destination, false);
            replaced = true;
            // The published file must hash to the value in the receipt. On a mismatch the result
            // is Uncertain, and both the previous file and the receipt are kept.
            if (await ExportDestinationHash(destination, CancellationToken.None).ConfigureAwait(false) != receipt.ArchiveSha256)
                return PortabilityResultPresentation.Export7(new Profile7ExportWrite(Profile7ExportStatus.Uncertain, null, null, omission,
                    "The published package could not be confirmed.") { OperationId = operation }, "Portability.Export.Unconfirmed");
            // The previous file is deleted only after the new package is confirmed.
            if (File.Exists(prior)) File.Delete(prior);
            var finalBytes = await files.ReadBytes(Export7ReceiptPath(operation), CancellationToken.None).ConfigureAwait(false);
            // The receipt is deleted only while its bytes still equal those just read.
            await files.DeleteVerified(Export7ReceiptPath(operation), input => DocumentFiles.EqualBytes(input, finalBytes), true).ConfigureAwait(false);
            progress?.Report(new ProfilePortabilityProgress("Written", sources.Sum(s => s.Length), sources.Sum(s => s.Length)));
            return new Profile7ExportWrite(Profile7ExportStatus.Success, destination, null, omission) { OperationId = operation };
        }
        catch (OperationCanceledException) when (!replaced)
        {
            return new Profile7ExportWrite(Profile7ExportStatus.Cancelled, null, null, null, "Export cancelled; the destination was retained.") { OperationId = operation };
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return PortabilityResultPresentation.Export7(new Profile7ExportWrite(replaced ? Profile7ExportStatus.Uncertain : Profile7ExportStatus.NotCommitted,
                null, null, null, exception.Message) { OperationId = operation }, ExceptionPresentation.For(exception));
        }
        finally
        {
            foreach (var item in held.AsEnumerable().Reverse()) item.Dispose();
            // The temporary file is deleted only if it never replaced the destination.
            if (!replaced && temporary is not null && File.Exists(temporary)) File.Delete(temporary);
            if (ordered) order.Release();
        }
    }

    /// <summary>
    /// Reads one stored import candidate: a supported candidate format whose members belong to that format, with an
    /// identity, a positive revision, its diagnostics and inventory, and a profile its format's codec accepts.
    /// </summary>
    private static StoredImportCandidate DecodeCandidate(byte[] bytes)
    {
        // The bytes must load under one of two version families: 5, 4 or 3, or else 2 or 1.
        if (Representation.VersionStatus(bytes, 5, 4, 3) != LoadStatus.Loaded && Representation.VersionStatus(bytes, 2, 1) != LoadStatus.Loaded)
            throw new JsonException("Unsupported import candidate format version.");
        using (var document = JsonDocument.Parse(bytes))
        {
            var root = document.RootElement;
            var version = root.GetProperty("formatVersion").GetInt32();
            // Version 1 must not have preparedProfileFormatVersion. The cover members are allowed
            // only in versions 3 to 5. profileFormatVersion must be present exactly when the
            // version is 5. For example, version 4 with profileFormatVersion is refused, and so is
            // version 5 without it.
            if ((version == 1 && root.TryGetProperty("preparedProfileFormatVersion", out _)) ||
                (version is not (3 or 4 or 5) && (root.TryGetProperty("coverAsset", out _) || root.TryGetProperty("coverRetired", out _))) ||
                (version == 5) != root.TryGetProperty("profileFormatVersion", out _))
                throw new JsonException("Import candidate members do not belong to its format version.");
        }
        var record = JsonSerializer.Deserialize<StoredImportCandidate>(bytes, CvoPackage.Json) ?? throw new JsonException("Null import candidate.");
        // For example, a record with revision 0, a null asset, an asset with an empty id, or a
        // version 5 record whose profile version is not 8 is refused.
        if (record.Id == Guid.Empty || record.Revision < 1 || record.Diagnostics is null || record.Assets is null ||
            record.Diagnostics.Any(d => d is null) || record.Assets.Any(a => a is null || a.Id == Guid.Empty || !CvoPackage.ValidHash(a.Sha256)) ||
            !Enum.IsDefined(record.Phase) || (record.FormatVersion == 5 && record.ProfileFormatVersion != 8))
            throw new JsonException("Invalid import candidate identity, revision, diagnostics or inventory.");
        // Document is read and discarded, so any exception its getter raises ends the decode here.
        _ = record.Document;
        // The stored diagnostics are decoded too, so that a broken presentation fails the read
        // instead of a later display.
        StoredDiagnosticPresentation.Decode(record);
        return record;
    }

    /// <summary>
    /// Copies an audio file into an import candidate's staging as a new owned asset of the given format and records it
    /// in the candidate's inventory, so a repair can reference it before the candidate is promoted.
    /// </summary>
    public async Task<CandidateAssetWrite> CopyImportAssetAsync(Guid candidateId, string sourcePath, ManagedAudioFormat format,
        CancellationToken cancellation = default)
    {
        if (!Path.IsPathFullyQualified(sourcePath) || !Enum.IsDefined(format))
            return new CandidateAssetWrite(CommitOutcome.NotCommitted, null, "An absolute source path and a managed audio format are required.");
        string? target = null;
        var written = false;
        try
        {
            // candidateGate is held for the whole copy and the candidate write, unlike CopyAsync,
            // which releases its registry gate during the copy.
            await candidateGate.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                await InitializeCandidates(cancellation).ConfigureAwait(false);
                if (candidateIndexError is not null) return new CandidateAssetWrite(CommitOutcome.NotCommitted, null, candidateIndexError);
                // The record must equal what CandidateOwner returns for its document id.
                if (!importCandidates.TryGetValue(candidateId, out var record) || CandidateOwner(record.Document.Id) != record)
                    return new CandidateAssetWrite(CommitOutcome.NotCommitted, null, "The import candidate cannot take new audio in its current phase.");
                var assetId = Guid.NewGuid();
                target = CandidateAssetPath(candidateId, assetId, format);
                files.CheckPath(target);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                long length;
                string sha256;
                await using (var input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, ExportPresentationBudget, FileOptions.Asynchronous))
                {
                    // The length is taken from the source stream before reading, and is checked
                    // against the 64 MiB ceiling before any hashing.
                    length = input.Length;
                    if (length > 64L * 1024 * 1024) throw new IOException("Managed audio exceeds the 64 MiB asset ceiling.");
                    sha256 = Convert.ToHexString(await SHA256.HashDataAsync(input, cancellation).ConfigureAwait(false));
                    // The stream is rewound after hashing, so the same stream supplies the bytes
                    // that are copied.
                    input.Position = 0;
                    var asset = new OwnedAsset(assetId, sha256, length, false, OwnedAudio.Stored(format));
                    // written is set before the copy, so a partial or unrecorded target is deleted
                    // by the finally block.
                    written = true;
                    await CopyCandidateBytes(input, target, asset, cancellation).ConfigureAwait(false);
                    var next = record with { Assets = [.. record.Assets, asset] };
                    var write = await WriteCandidate(next, cancellation).ConfigureAwait(false);
                    if (write.Outcome != CommitOutcome.Committed)
                        return new CandidateAssetWrite(write.Outcome, null, "Copied audio is not recorded in the candidate: " + write.Detail);
                }
                // written is cleared only after the candidate write commits. The early return
                // above leaves it set, so that copied file is deleted.
                written = false;
                return new CandidateAssetWrite(CommitOutcome.Committed,
                    new AssetReference(ManagedAudioPath.For(assetId, format), 1) { OwnerProfileId = record.Document.Id, AssetId = assetId });
            }
            finally { candidateGate.Release(); }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Cancellation counts as NotCommitted, and any other failure counts as Failed.
            return new CandidateAssetWrite(exception is OperationCanceledException ? CommitOutcome.NotCommitted : CommitOutcome.Failed, null, exception.Message);
        }
        finally
        {
            if (written && target is not null && File.Exists(target))
                try { File.Delete(target); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Exports a Profile5/6 document to a CVO1 package (manifest1 with the profile and every referenced WAV): the
    /// durable registered source is captured with its owned audio, the package is written beside the destination,
    /// flushed and then takes the destination's place.
    /// </summary>
    private async Task<ProfileExportWrite> ExportCoreAsync(ProfileDocument source, ProfileAppearance? appearance, string destination,
        bool overwrite, Func<bool>? approveSource, IProgress<ProfilePortabilityProgress>? progress, CancellationToken cancellation)
    {
        if (!Path.IsPathFullyQualified(destination) || !destination.EndsWith(".cvo", StringComparison.OrdinalIgnoreCase))
            return new ProfileExportWrite(CommitOutcome.NotCommitted, null, "Choose an absolute .cvo destination.");
        destination = Path.GetFullPath(destination);
        // Only existence is checked here, with no hash or receipt as in Export7CoreAsync.
        if (File.Exists(destination) && !overwrite)
            return new ProfileExportWrite(CommitOutcome.NotCommitted, null, "The destination exists; it was retained.");
        var order = ProfileOperation(source.Id);
        var held = new List<IDisposable>();
        var ordered = false;
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await order.WaitAsync(cancellation).ConfigureAwait(false);
            ordered = true;
            // Without an appearance the profile is encoded as V5, and with one as Profile6. The
            // durable bytes must equal this encoding.
            var profileBytes = appearance is null ? Profile6Portability.EncodeV5(source) : Profile6Codec.Encode(new Profile6Document(source, appearance));
            var durable = await files.ReadBytes(files.ProfilePath(source.Id), cancellation).ConfigureAwait(false);
            // approveSource may be null. ?.Invoke() then yields null, which is not false, so the
            // export continues.
            if (!durable.AsSpan().SequenceEqual(profileBytes) || approveSource?.Invoke() == false)
                return new ProfileExportWrite(CommitOutcome.NotCommitted, null, "The exported Profile differs from its durable registered document.");
            var entries = new List<CvoArchiveSource>();
            var payloads = new List<CvoPayload> { new("profile.json", profileBytes.Length, CvoPackage.Hash(profileBytes), true) };
            foreach (var asset in Assets(source).DistinctBy(a => a.AssetId))
            {
                var input = OpenRead(asset);
                held.Add(input);
                // Each asset is hashed for the manifest and then rewound, so the archive reads it
                // from the start.
                payloads.Add(new CvoPayload(asset.Path, input.Length, Convert.ToHexString(await SHA256.HashDataAsync(input, cancellation).ConfigureAwait(false)), true));
                input.Position = 0;
                entries.Add(new CvoArchiveSource(asset.Path, input, input.Length));
            }
            var manifest = JsonSerializer.SerializeToUtf8Bytes(new CvoManifest("NorreVio.Profile", 1, appearance is null ? 5 : 6, Guid.NewGuid(), "7z", "LZMA2", [.. payloads]), CvoPackage.Json);
            entries.Insert(0, new CvoArchiveSource("profile.json", new MemoryStream(profileBytes, false), profileBytes.Length));
            // Both inserts go at index 0, so the archive order is manifest.json, profile.json,
            // then the assets.
            entries.Insert(0, new CvoArchiveSource("manifest.json", new MemoryStream(manifest, false), manifest.Length));
            progress?.Report(new ProfilePortabilityProgress("Writing", 0, entries.Sum(e => e.Length)));
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, ExportPresentationBudget, FileOptions.Asynchronous))
            {
                await CvoArchive.WriteAsync(output, entries, cancellation).ConfigureAwait(false);
                output.Flush(true);
            }
            // The move overwrites only when overwrite was requested. The destination is not kept
            // aside under another name.
            File.Move(temporary, destination, overwrite);
            progress?.Report(new ProfilePortabilityProgress("Written", entries.Sum(e => e.Length), entries.Sum(e => e.Length)));
            return new ProfileExportWrite(CommitOutcome.Committed, destination);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return PortabilityResultPresentation.Export(new ProfileExportWrite(exception is OperationCanceledException ? CommitOutcome.NotCommitted : CommitOutcome.Failed,
                null, exception.Message), ExceptionPresentation.For(exception));
        }
        finally
        {
            foreach (var item in held.AsEnumerable().Reverse()) item.Dispose();
            // After a successful move the temporary file no longer exists, so this deletion only
            // matters on failure.
            if (File.Exists(temporary)) File.Delete(temporary);
            if (ordered) order.Release();
        }
    }

    /// <summary>
    /// Saves an edited import candidate over the stored one when the stored revision is still the one the edit started
    /// from; the candidate keeps its identity and target, and its profile is stored by the codec of its format.
    /// </summary>
    private async Task<ImportCandidateWrite> SaveImportCandidateCore(ImportCandidate snapshot, long expectedRevision, bool profile8,
        CancellationToken cancellation)
    {
        await candidateGate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            await InitializeCandidates(cancellation).ConfigureAwait(false);
            if (candidateIndexError is not null) return CandidateFailure(ImportIssue.DurabilityUnknown, candidateIndexError, null);
            // The stored revision must equal the expected one, and the snapshot must be exactly
            // one higher. For example, stored 3, expected 3 and snapshot 4 proceed, while a
            // snapshot of 5 is refused.
            if (!importCandidates.TryGetValue(snapshot.Id, out var record) || record.Revision != expectedRevision || snapshot.Revision != checked(expectedRevision + 1))
                return CandidateFailure(ImportIssue.CandidateChanged, "The import candidate changed; review the current candidate.",
                    PresentationText.Text("Portability.Import.CandidateChanged", "The import candidate changed; review the current candidate."));
            // The profile id and profile format must stay the stored ones. The profile8 flag also
            // requires the stored profile version to be 8.
            if (snapshot.Profile.Id != record.Document.Id || snapshot.ProfileFormatVersion != record.ProfileVersion || profile8 && record.ProfileVersion != 8)
                return CandidateFailure(ImportIssue.Refused, "An import candidate keeps its target identity and format.",
                    PresentationText.Text("Portability.Import.CandidateIdentity", "An import candidate keeps its target identity and format."));
            // Profile version 8 uses the Profile8 encoding, candidate format 3 uses Profile7, and
            // anything else stores the profile together with its appearance.
            var profile = record.ProfileVersion == 8 ? StoredImportCandidate.EncodeProfile(snapshot.Profile8!)
                : record.FormatVersion == 3 ? StoredImportCandidate.EncodeProfile(snapshot.Profile7!)
                : StoredImportCandidate.EncodeProfile(snapshot.Profile, snapshot.Appearance);
            // The stored revision goes up by one, which makes it equal to the snapshot's revision.
            var next = record with
            {
                Revision = checked(record.Revision + 1),
                Phase = snapshot.Phase,
                Profile = profile,
                Diagnostics = [.. snapshot.Diagnostics.Select(StoredImportDiagnostic.From)],
            };
            var write = await WriteCandidate(next, cancellation).ConfigureAwait(false);
            if (write.Outcome != CommitOutcome.Committed)
                return PortabilityResultPresentation.Import(new ImportCandidateWrite(write.Outcome, record.Public, default, write.Detail), PortabilityResultPresentation.For(write));
            var saved = next.Public;
            return new ImportCandidateWrite(CommitOutcome.Committed, saved, saved.Diagnostics);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or IOException or UnauthorizedAccessException)
        {
            return CandidateFailure(ImportIssue.Refused, exception.Message, ExceptionPresentation.For(exception));
        }
        finally { candidateGate.Release(); }
    }

    /// <summary>Reads the registry once; a registry that is preserved and unreadable refuses the operation.</summary>
    private async Task EnsureReady(CancellationToken cancellation)
    {
        await registryGate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // The registry's failure message is rethrown as an IOException, so callers handle it
            // like any other storage error.
            if (await InitializeRegistry(cancellation).ConfigureAwait(false) is { } failure) throw new IOException(failure);
        }
        finally { registryGate.Release(); }
    }

    /// <summary>
    /// Fixed names of temporary children the store leaves in a candidate directory. The store keeps none: every
    /// temporary it writes there carries a unique name and is removed by the write that made it.
    /// </summary>
    private static IEnumerable<string> OwnedCandidateTemporaryNames() => [];
}
