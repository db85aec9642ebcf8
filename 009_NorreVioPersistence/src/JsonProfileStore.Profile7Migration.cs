/*
 * Runs and cleans up the Profile6-to-Profile7 migration of a registered profile, with a Profile7
 * migration receipt, called Receipt2 in the messages, as the transaction record. Both entry points
 * hold the per-profile operation semaphore, check the Profile8 migration receipt and resolve the
 * registered owner before reading anything else. The migration first writes a Prepared receipt
 * holding the exact source and target bytes. It then replaces the main document only while it
 * still equals that source, reopens it to prove which bytes are current, and rewrites the receipt
 * as Verified. Cleanup deletes a Verified receipt once the current document and its ownership
 * still match it and no historical Receipt1 needs it as lineage.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Archives.Zip;

namespace NorreVio.Persistence;

public sealed partial class JsonProfileStore : IProfileStore, IProfileAssetStore, IProfileCopyStore, IProfileDuplicateStore, IProfile6PortabilityStore, IProfilePortabilityStore, IPortabilityRecoveryObservationStore, IProfile6ApplicationStore, IRestorationProfileStore, IProfile7ApplicationStore, IProfile7PortabilityStore, IProfile8ApplicationStore, IProfile8PortabilityStore
{
    /// <summary>
    /// Inspects the migration (migrate false) or performs it (migrate true), and maps every outcome
    /// to a status rather than throwing. When given, expectedSourceSha256 pins the main document to
    /// bytes an earlier caller captured. alreadyOrdered lets a caller that already holds the
    /// profile's semaphore skip waiting for it again.
    /// </summary>
    private async Task<Profile7MigrationResult> RegisteredProfile7MigrationCore(Guid profileId, bool migrate, CancellationToken cancellation, string? expectedSourceSha256 = null, bool alreadyOrdered = false)
    {
        if (profileId == Guid.Empty) return new(Profile7MigrationStatus.AmbiguousRejected, null, ProfileMigrationIssue.None, null);
        var order = ProfileOperation(profileId);
        // These flags record how far the run got. The catch blocks use them to choose between
        // RecoveryPending, MigrationRequired, RecoveryRequired, Corrupt and TargetRejected, and
        // Fail uses targetEntered to decide whether the Profile6 source may still be offered as a
        // safe inspection.
        var ordered = false; var targetEntered = false; var receiptObserved = false; var historicalObserved = false; var mainEstablished = false;
        byte[]? source = null, receipt = null, historical = null; Profile6Document? source6 = null; ProfileRegistration? owner = null; string? warning = null;
        var path = files.ProfilePath(profileId); var receiptPath = Profile7MigrationReceiptPath(profileId);
        // Builds a failure result, attaching a SafeProfile6Inspection only when the target was
        // never entered and the source, its Profile6 decoding and the owner are all known. The
        // receipt is reread and must be unchanged: it may be absent now only if it was absent
        // before, otherwise it must be byte-identical, and if present it must still be Prepared
        // for this exact source. The current profile is then re-verified. A MigrationFailure
        // during this check replaces status and issue, while other exceptions only extend the
        // detail.
        async Task<Profile7MigrationResult> Fail(Profile7MigrationStatus status, ProfileMigrationIssue issue, string detail)
        {
            SafeProfile6Inspection? safe = null;
            if (!targetEntered && source is not null && source6 is not null && owner is not null)
            {
                try
                {
                    var current = await MigrationOptional(receiptPath).ConfigureAwait(false);
                    if (current is null ? receiptObserved : receipt is null || !current.AsSpan().SequenceEqual(receipt)) throw new IOException("Receipt2 currentness changed.");
                    if (current is not null)
                    {
                        var evidence = Profile7MigrationReceiptCodec.Decode(current, profileId);
                        if (evidence.Receipt.Phase != "Prepared" || !evidence.Source.AsSpan().SequenceEqual(source)) throw new IOException("Receipt2 does not identify safe original6.");
                    }
                    await Migration7VerifyCurrent(profileId, source, source6.Content, owner, current!, historical!, false).ConfigureAwait(false);
                    safe = new SafeProfile6Inspection(source6.Content, source6.Appearance, MigrationReceiptCodec.Hash(source), current is not null);
                }
                catch (MigrationFailure inspectionFailure)
                {
                    status = MapMigrationStatus(inspectionFailure.Status);
                    issue = inspectionFailure.Issue;
                    detail = JoinDetail(detail, "No safe current Profile6 inspection: " + inspectionFailure.Message);
                }
                catch (Exception inspectionFailure) when (inspectionFailure is not OutOfMemoryException)
                {
                    detail = JoinDetail(detail, "No safe current Profile6 inspection: " + inspectionFailure.Message);
                }
            }
            return new(status, null, issue, detail, warning, safe, null);
        }
        try
        {
            // The semaphore is released in finally only if this call acquired it.
            if (!alreadyOrdered) { await order.WaitAsync(cancellation).ConfigureAwait(false); ordered = true; }
            // The Profile8 receipt is checked with null expected bytes before ownership is
            // resolved, and the cleanup method repeats the same check.
            await Migration7RequireBytes(Profile8MigrationReceiptPath(profileId), null).ConfigureAwait(false);
            var identity = await MigrationOwner(profileId, null, null, cancellation).ConfigureAwait(false);
            owner = identity;
            files.CheckPath(path); files.CheckPath(receiptPath);
            // Directory pins are held over the whole read, decide and write sequence that follows.
            using (new WindowsFiles.DirectoryPins(path, false))
            {
                receipt = await MigrationOptional(receiptPath, cancellation).ConfigureAwait(false); receiptObserved = receipt is not null;
                Profile7MigrationEvidence? evidence = null;
                // An undecodable Receipt2 or historical receipt is reported as Corrupt with
                // InvalidReceipt before the main document is read.
                if (receipt is not null) try { evidence = Profile7MigrationReceiptCodec.Decode(receipt, profileId); } catch (Exception exception) when (exception is JsonException or NotSupportedException) { return new(Profile7MigrationStatus.Corrupt, null, ProfileMigrationIssue.InvalidReceipt, exception.Message); }
                historical = await MigrationOptional(MigrationReceiptPath(profileId), cancellation).ConfigureAwait(false);
                MigrationEvidence? old; try { old = historical is null ? null : MigrationReceiptCodec.Decode(historical, profileId); }
                catch (Exception exception) when (exception is JsonException or NotSupportedException) { return new(Profile7MigrationStatus.Corrupt, null, ProfileMigrationIssue.InvalidReceipt, "Historical receipt is invalid: " + exception.Message); }
                historicalObserved = old is not null;
                var main = await MigrationOptional(path, cancellation).ConfigureAwait(false);
                // A missing main is not rebuilt from receipts: if any receipt was seen the result
                // is RecoveryPending, otherwise RecoveryRequired.
                if (main is null) return new(receiptObserved || historicalObserved ? Profile7MigrationStatus.RecoveryPending : Profile7MigrationStatus.RecoveryRequired, null, ProfileMigrationIssue.MissingRequiredAsset, "Registered main is missing; retained sources are not restore authority.");
                mainEstablished = true;
                // The comparison ignores letter case, so an uppercase or a lowercase hex capture
                // matches alike.
                if (expectedSourceSha256 is not null && !string.Equals(MigrationReceiptCodec.Hash(main), expectedSourceSha256, StringComparison.OrdinalIgnoreCase))
                    return new(Profile7MigrationStatus.Corrupt, null, ProfileMigrationIssue.None, "Registered source changed since the captured edit intention; no migration mutation was entered.");
                // With no Receipt2 yet, a Profile5 main or a historical receipt still in its
                // Prepared phase means the 5-to-6 step must finish first. In migrate mode that
                // step runs here and its cleanup warning is kept. The historical receipt and main
                // are then reread, and the main must equal the re-encoded Profile6 result before
                // the Profile7 step continues.
                if (evidence is null && (old?.Receipt.Phase == "Prepared" || ProfileCodecs.Identify(main) == ProfileFormatVersion.Profile5))
                {
                    if (!migrate) return new(Profile7MigrationStatus.MigrationRequired, null, ProfileMigrationIssue.None, "Historical5-to6 requires explicit official reconciliation before successor inspection.");
                    if (expectedSourceSha256 is not null) await files.At(FileStage.MigrationSourceCaptured, path).ConfigureAwait(false);
                    var first = await LoadRegisteredProfile6MigrationCore(profileId, cancellation, true, true, expectedSourceSha256).ConfigureAwait(false);
                    if (!first.Success) return new(MapMigrationStatus(first.Status), null, first.Issue, "Historical5-to6 transaction is unresolved. " + first.Detail, first.CleanupWarning);
                    warning = first.CleanupWarning;
                    historical = await MigrationOptional(MigrationReceiptPath(profileId)).ConfigureAwait(false);
                    old = historical is null ? null : MigrationReceiptCodec.Decode(historical, profileId);
                    main = await files.ReadBytes(path).ConfigureAwait(false);
                    if (!main.AsSpan().SequenceEqual(Profile6Codec.Encode(first.Document!))) return new(Profile7MigrationStatus.Corrupt, null, ProfileMigrationIssue.None, "Historical migration result is no longer current.");
                    await Migration7CheckOwner(profileId, first.Document!.Content, owner!).ConfigureAwait(false);
                }
                Profile7Document? current = null;
                if (evidence is not null)
                {
                    Migration7History(profileId, old, evidence.Source);
                    // With a Receipt2, the main is classified against it. If it equals the target,
                    // the receipt's document is current. If the receipt is Prepared and the main
                    // equals the source, the target was not yet published. If the receipt is
                    // Verified, only a Profile7 with this id and a revision strictly above the
                    // target revision is accepted; for example, target revision 4 accepts 5 but
                    // not 4.
                    if (main.AsSpan().SequenceEqual(evidence.Target)) current = evidence.Document;
                    else if (evidence.Receipt.Phase == "Prepared")
                    { if (!main.AsSpan().SequenceEqual(evidence.Source)) return new(Profile7MigrationStatus.Corrupt, null, ProfileMigrationIssue.None, "Prepared2 matches neither exact source B6 nor target N7; preserve current bytes."); source = evidence.Source; source6 = Profile6Codec.Decode(source); }
                    else
                    {
                        try { current = Profile7Codec.Decode(main); }
                        catch (Exception exception) when (exception is JsonException or NotSupportedException or ArgumentException) { return new(Profile7MigrationStatus.Corrupt, null, ProfileMigrationIssue.None, "Verified2 has an unrelated current document: " + exception.Message); }
                        if (current.Content.Id != profileId || current.Content.Revision <= evidence.Receipt.TargetRevision)
                            return new(Profile7MigrationStatus.Corrupt, null, ProfileMigrationIssue.None, "Verified2 requires exact N7 or a legitimate strictly newer owned Profile7.");
                    }
                    // At the target revision, or before the target is current, the owner hash over
                    // the receipt document must still equal the one recorded when the receipt was
                    // created; a strictly newer revision skips this check.
                    if ((current is null || current.Content.Revision == evidence.Receipt.TargetRevision) && Profile7MigrationReceiptCodec.ConsumedOwnerHash(owner!, evidence.Document.Content) != evidence.Receipt.SourceOwnerSha256)
                        return new(Profile7MigrationStatus.OwnershipChanged, null, ProfileMigrationIssue.DuplicateForbidden, "Receipt2 registered ownership changed; authority cannot transfer to a new inventory.");
                }
                else { if (ProfileCodecs.Identify(main) == ProfileFormatVersion.Profile7) { current = Profile7Codec.Decode(main); if (historical is not null) return new(Profile7MigrationStatus.Corrupt, null, ProfileMigrationIssue.InvalidReceipt, "Profile7 with historical Receipt1 requires retained Receipt2 lineage; no guessed6 source."); } else { source6 = Profile6Codec.Decode(main); source = main; Migration7History(profileId, old, source); } }
                var content = current?.Content ?? source6!.Content;
                await Migration7CheckOwner(profileId, content, owner!, cancellation).ConfigureAwait(false);
                await files.At(FileStage.MigrationRegistryVerified, path).ConfigureAwait(false);
                // A Profile7 that needs no further receipt work is re-verified and returned as
                // Current with its hash. A Prepared receipt whose target is already published
                // falls through so the transaction can be finished.
                if (current is not null && (evidence is null || evidence.Receipt.Phase == "Verified"))
                {
                    await files.At(FileStage.MigrationBeforeResult, path).ConfigureAwait(false);
                    await Migration7VerifyCurrent(profileId, main, current.Content, owner!, receipt!, historical, true).ConfigureAwait(false);
                    return new(Profile7MigrationStatus.Current, current, ProfileMigrationIssue.None, null, warning, null, MigrationReceiptCodec.Hash(main));
                }
                // Inspection stops here without writing; Fail may still attach a safe view of the
                // Profile6 source.
                if (!migrate) return await Fail(Profile7MigrationStatus.MigrationRequired, ProfileMigrationIssue.None, "Explicit migration/reconciliation is required; inspection does not publish a successor.").ConfigureAwait(false);
                if (evidence is null)
                {
                    await files.At(FileStage.MigrationSourceCaptured, path).ConfigureAwait(false);
                    // The Prepared receipt is created as a new file, since the predicate accepts
                    // no existing bytes, and it must commit before the main is touched. An
                    // Uncertain write maps to MigrationRequired, and any other outcome that is not
                    // committed maps to RecoveryRequired.
                    evidence = Profile7MigrationReceiptCodec.Create(source!, profileId, owner!); cancellation.ThrowIfCancellationRequested();
                    receipt = Profile7MigrationReceiptCodec.Encode(evidence.Receipt);
                    var capture = await files.Write(receiptPath, 2, _ => false, () => receipt!, cancellation, null, true, () => Migration7Approve(profileId, source!, content, owner!, null!, historical!), () => Migration7Publication(profileId, null, null, source!)).ConfigureAwait(false);
                    warning = JoinDetail(warning, capture.Detail);
                    if (capture.Outcome != CommitOutcome.Committed) return await Fail(capture.Outcome == CommitOutcome.Uncertain ? Profile7MigrationStatus.MigrationRequired : Profile7MigrationStatus.RecoveryRequired, MigrationIssue(capture.Detail), "Prepared2 capture was not confirmed; target replacement was not entered. " + capture.Detail).ConfigureAwait(false);
                }
                await files.At(FileStage.MigrationReceiptReopen, receiptPath).ConfigureAwait(false);
                // The receipt is reopened, compared with the bytes meant to be there and decoded
                // again, so the target write proceeds only once the Prepared receipt on disk reads
                // back exactly.
                await Migration7RequireBytes(receiptPath, receipt!).ConfigureAwait(false);
                Profile7MigrationReceiptCodec.Decode(receipt!, profileId);
                if (current is null)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // The main is replaced only while it still equals the exact source bytes. The
                    // write outcome is not relied on alone: the file is reopened below and
                    // classified by its content.
                    var write = await files.Write(path, 7, bytes => bytes.AsSpan().SequenceEqual(evidence.Source), () => evidence.Target, cancellation, 6, false, () => Migration7Approve(profileId, evidence.Source, content, owner!, receipt!, historical!), () => Migration7Publication(profileId, null, null, source!)).ConfigureAwait(false);
                    warning = JoinDetail(warning, write.Detail);
                    byte[]? rearmed;
                    try { await files.At(FileStage.MigrationTargetReopen, path).ConfigureAwait(false); rearmed = await MigrationOptional(path).ConfigureAwait(false); }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or OperationCanceledException) { return new(Profile7MigrationStatus.RecoveryPending, null, MigrationIssue(exception), "Target reopen unavailable: " + exception.Message, null); }
                    if (rearmed is null) return new(Profile7MigrationStatus.RecoveryPending, null, ProfileMigrationIssue.None, "Main missing after publication attempt; retain both receipts.");
                    // Reopen results: source bytes mean nothing was published, reported as
                    // RecoveryRequired if the write said Corrupted and MigrationRequired
                    // otherwise, with the receipt kept. Target bytes mean the target was
                    // published. Anything else is Corrupt, and no restore is attempted.
                    if (rearmed.AsSpan().SequenceEqual(evidence.Source)) { await Migration7VerifyCurrent(profileId, rearmed, source6!.Content, owner!, receipt!, historical, false).ConfigureAwait(false); return await Fail(write.Outcome == CommitOutcome.Corrupted ? Profile7MigrationStatus.RecoveryRequired : Profile7MigrationStatus.MigrationRequired, MigrationIssue(write.Detail), "Exact original B6 remains current; Prepared2 retained. " + write.Detail).ConfigureAwait(false); }
                    if (!rearmed.AsSpan().SequenceEqual(evidence.Target)) return new(Profile7MigrationStatus.Corrupt, null, ProfileMigrationIssue.None, "Main is neither exact B6 nor N7 after publication; no restore is authorized. " + write.Detail);
                    // From here, targetEntered makes later IO or cancellation failures report
                    // RecoveryPending instead of offering the Profile6 source.
                    targetEntered = true; current = Profile7Codec.Decode(rearmed);
                }
                else { targetEntered = true; }
                await Migration7VerifyCurrent(profileId, evidence.Target, current.Content, owner!, receipt!, historical, true).ConfigureAwait(false);
                var verified = Profile7MigrationReceiptCodec.Encode(evidence.Receipt with { Phase = "Verified" });
                // The Verified acknowledgement uses CancellationToken.None because the target is
                // already published and the receipt must catch up with it; it replaces only a
                // receipt still equal to the Prepared bytes.
                var acknowledgment = await files.Write(receiptPath, 2, bytes => bytes.AsSpan().SequenceEqual(receipt!), () => verified, CancellationToken.None, null, false, () => Migration7Approve(profileId, evidence.Target, current.Content, owner!, receipt!, historical!), () => Migration7Publication(profileId, historical, null, evidence.Target)).ConfigureAwait(false);
                warning = JoinDetail(warning, acknowledgment.Detail);
                // If the Verified receipt cannot be reopened and matched, the result is
                // MigrationRequired, so this same transaction is reconciled again on a later call.
                try { await files.At(FileStage.MigrationVerifiedReopen, receiptPath).ConfigureAwait(false); await Migration7RequireBytes(receiptPath, verified).ConfigureAwait(false); Profile7MigrationReceiptCodec.Decode(verified, profileId); }
                catch (Exception exception) when (exception is not OutOfMemoryException) { return new(Profile7MigrationStatus.MigrationRequired, null, MigrationIssue(exception), "Verified2 acknowledgement is not proven; reconcile this same transaction. " + acknowledgment.Detail + " " + exception.Message); }
                await files.At(FileStage.MigrationBeforeResult, path).ConfigureAwait(false);
                await Migration7VerifyCurrent(profileId, evidence.Target, current.Content, owner!, verified, historical, true).ConfigureAwait(false);
                // The returned hash is of the target bytes, which the reopen checks proved to be
                // the current main.
                return new(Profile7MigrationStatus.Migrated, current, ProfileMigrationIssue.None, null, warning, null, MigrationReceiptCodec.Hash(evidence.Target));
            }
        }
        catch (MigrationFailure exception) { return new(MapMigrationStatus(exception.Status), null, exception.Issue, exception.Message); }
        catch (NotSupportedException exception) { return new(Profile7MigrationStatus.Unsupported, null, ProfileMigrationIssue.None, exception.Message); }
        catch (OverflowException exception) { return await Fail(Profile7MigrationStatus.RecoveryRequired, ProfileMigrationIssue.UnsupportedSchema, exception.Message).ConfigureAwait(false); }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException)
        { return new(targetEntered || receiptObserved ? Profile7MigrationStatus.Corrupt : Profile7MigrationStatus.TargetRejected, null, ProfileMigrationIssue.None, exception.Message); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            // For IO, access or cancellation failures, the result is RecoveryPending after the
            // target was entered, or when a receipt was seen but the main was never read.
            // Otherwise it is MigrationRequired when a Receipt2 is held and RecoveryRequired when
            // none is. For example, cancellation during the target write after a new Prepared
            // receipt was written gives MigrationRequired.
            var status = targetEntered || ((receiptObserved || historicalObserved) && !mainEstablished)
                ? Profile7MigrationStatus.RecoveryPending
                : receipt is null ? Profile7MigrationStatus.RecoveryRequired : Profile7MigrationStatus.MigrationRequired;
            return await Fail(status, MigrationIssue(exception), exception.Message).ConfigureAwait(false);
        }
        finally { if (ordered) order.Release(); }
    }

    /// <summary>
    /// Deletes a Verified Receipt2 once it is no longer needed, and returns Committed when there is
    /// none. A receipt is kept and reported as Corrupted with a reason if it is still Prepared,
    /// still backs a historical Receipt1, no longer matches the current Profile7 and its owner, or
    /// if any exception occurs.
    /// </summary>
    public async Task<DocumentWrite> CleanupProfile7MigrationReceiptAsync(Guid profileId, CancellationToken cancellation = default)
    {
        if (profileId == Guid.Empty) return new(CommitOutcome.Corrupted, "Registered Profile identity required.");
        var order = ProfileOperation(profileId); var ordered = false;
        try
        {
            await order.WaitAsync(cancellation).ConfigureAwait(false); ordered = true;
            await Migration7RequireBytes(Profile8MigrationReceiptPath(profileId), null).ConfigureAwait(false);
            var owner = await MigrationOwner(profileId, null, null, cancellation).ConfigureAwait(false);
            var receiptPath = Profile7MigrationReceiptPath(profileId);
            var receipt = await MigrationOptional(receiptPath, cancellation).ConfigureAwait(false);
            if (receipt is null) return DocumentWrite.Committed;
            var evidence = Profile7MigrationReceiptCodec.Decode(receipt, profileId);
            if (evidence.Receipt.Phase != "Verified") return new(CommitOutcome.Corrupted, "Prepared2 remains required recovery authority.");
            if (await MigrationOptional(MigrationReceiptPath(profileId), cancellation).ConfigureAwait(false) is not null)
                return new(CommitOutcome.Corrupted, "Verified2 retained as exact source6 lineage for historical Receipt1; migration remains usable.");
            var path = files.ProfilePath(profileId);
            var main = await files.ReadBytes(path, cancellation).ConfigureAwait(false);
            var current = Profile7Codec.Decode(main);
            // The main must carry this profile id and be either the exact target or a strictly
            // newer revision; an edited main at the same or a lower revision keeps the receipt.
            if (current.Content.Id != profileId || (!main.AsSpan().SequenceEqual(evidence.Target) && current.Content.Revision <= evidence.Receipt.TargetRevision))
                return new(CommitOutcome.Corrupted, "Current7 is not exact N or a legitimate newer revision; receipt retained.");
            // Ownership is compared only at the target revision, matching the migration's own
            // receipt check.
            if (current.Content.Revision == evidence.Receipt.TargetRevision && Profile7MigrationReceiptCodec.ConsumedOwnerHash(owner, current.Content) != evidence.Receipt.SourceOwnerSha256)
                return new(CommitOutcome.Corrupted, "Original owner changed; receipt retained.");
            // Publication pins are held until the delete returns, and Migration7Approve runs
            // against the current bytes before cancellation is checked for the last time.
            using var pins = await Migration7Publication(profileId, null, null, main).ConfigureAwait(false);
            Migration7Approve(profileId, main, current.Content, owner, receipt, null, null);
            cancellation.ThrowIfCancellationRequested();
            // At delete time the predicate rechecks the owner, then checks the historical and
            // Profile8 receipt paths with null expected bytes, and finally requires the receipt
            // bytes to be unchanged.
            return await files.DeleteVerified(receiptPath, async input =>
            {
                Migration7SameOwner(MigrationOwnerLocked(profileId, current.Content, owner), owner);
                await Migration7RequireBytes(MigrationReceiptPath(profileId), null).ConfigureAwait(false);
                await Migration7RequireBytes(Profile8MigrationReceiptPath(profileId), null).ConfigureAwait(false);
                return await DocumentFiles.EqualBytes(input, receipt!).ConfigureAwait(false);
            }, true).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        { return new(CommitOutcome.Corrupted, "Migration receipt retained: " + exception.Message); }
        finally { if (ordered) order.Release(); }
    }
}
