/*
 * Migrates one registered profile's main file to Profile6 so that a crash at any step can be
 * recovered. A migration receipt is written in the "Prepared" phase before the main file is
 * replaced. The receipt is rewritten as "Verified" once the target bytes are confirmed, and it is
 * deleted unless the caller asks to keep it. Every stage checks ownership against both the
 * registry file and the in-memory registry. Publication callbacks re-check owner, receipt and main
 * preimage while MigrationPublication holds the catalog and registry gates. Failures come back as
 * ProfileMigrationResult values, and a separate read-only inspection reports format, content and
 * receipt presence.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using SharpCompress.Archives;
using SharpCompress.Common;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

public sealed partial class JsonProfileStore : IProfileStore, IProfileAssetStore, IProfileCopyStore, IProfileDuplicateStore, IProfile6PortabilityStore, IProfilePortabilityStore, IPortabilityRecoveryObservationStore, IProfile6ApplicationStore, IRestorationProfileStore, IProfile7ApplicationStore, IProfile7PortabilityStore, IProfile8ApplicationStore, IProfile8PortabilityStore
{
    /// <summary>
    /// Runs the migration under the per-profile order semaphore. When orderHeld is true the caller
    /// already holds it, so this method neither waits on it nor releases it. expectedInitialSha256,
    /// when given, is compared case-insensitively with the hash of the main bytes before any
    /// receipt is written.
    /// </summary>
    private async Task<ProfileMigrationResult> LoadRegisteredProfile6MigrationCore(Guid profileId, CancellationToken cancellation, bool orderHeld, bool retainVerifiedReceipt, string? expectedInitialSha256 = null)
    {
        if (profileId == Guid.Empty) return new(ProfileMigrationStatus.ExactIdentityMissing, null, ProfileMigrationIssue.None, "A registered Profile identity is required.");
        // ordered makes finally release only a wait this call took. targetEntered and
        // receiptPresent decide how the catch blocks at the end map exceptions to statuses.
        SemaphoreSlim order = ProfileOperation(profileId); bool ordered = false, targetEntered = false, receiptPresent = false; string? persistenceWarning = null;
        try
        {
            if (!orderHeld) { await order.WaitAsync(cancellation).ConfigureAwait(false); ordered = true; }
            await Migration7RequireBytes(Profile8MigrationReceiptPath(profileId)).ConfigureAwait(false);
            // First ownership check, with no content. It only confirms that an active registration
            // exists in both the registry file and memory; otherwise it throws
            // ExactIdentityMissing.
            _ = await MigrationOwner(profileId, null, null, cancellation).ConfigureAwait(false);
            string path = files.ProfilePath(profileId), receiptPath = MigrationReceiptPath(profileId);
            files.CheckPath(path); files.CheckPath(receiptPath); using WindowsFiles.DirectoryPins profilePin = new(path, false);
            byte[]? recordBytes = await MigrationOptional(receiptPath, cancellation).ConfigureAwait(false);
            receiptPresent = recordBytes is not null;
            MigrationEvidence? evidence = null;
            // A receipt that exists but cannot be decoded stops the run as PreservationOnlyDamaged
            // before the main file is read, so nothing is written.
            if (recordBytes is not null) try { evidence = MigrationReceiptCodec.Decode(recordBytes, profileId); } catch (Exception exception) when (exception is JsonException or NotSupportedException) { return new(ProfileMigrationStatus.PreservationOnlyDamaged, null, ProfileMigrationIssue.Receipt, exception.Message); }
            byte[]? main = await MigrationOptional(path, cancellation).ConfigureAwait(false);
            // With a receipt present the main file's absence is WriteUncertain, because a
            // replacement may have been interrupted; without one it is plain Failed.
            if (main is null) return new(receiptPresent ? ProfileMigrationStatus.WriteUncertain : ProfileMigrationStatus.Failed, null, ProfileMigrationIssue.InputMissing, "Registered main file is missing; preserved receipt is not automatic restore authority.");
            if (expectedInitialSha256 is not null && !string.Equals(MigrationReceiptCodec.Hash(main), expectedInitialSha256, StringComparison.OrdinalIgnoreCase)) return new(ProfileMigrationStatus.PreservationOnlyDamaged, null, ProfileMigrationIssue.None, "Historical source changed since the captured edit intention; no Receipt1 mutation was entered.");
            Profile6Document? current = null;
            // Receipt cases. Main equal to Target means the replacement already happened. Prepared
            // with main equal to Source leaves current null so the replacement is attempted again.
            // Prepared matching neither stops the run.
            if (evidence is not null)
            {
                if (main.AsSpan().SequenceEqual(evidence.Target)) current = evidence.Document;
                else if (evidence.Receipt.Phase == "Prepared") { if (!main.AsSpan().SequenceEqual(evidence.Source)) return new(ProfileMigrationStatus.PreservationOnlyDamaged, null, ProfileMigrationIssue.None, "Prepared receipt matches neither current B nor intended N; preserve both and reconcile deliberately."); }
                else
                {
                    // Verified receipt with main no longer equal to Target: main must decode as
                    // Profile6, owned by this id, with a revision strictly above TargetRevision.
                    // For example, TargetRevision 4 accepts revision 5 and rejects 4.
                    try { current = Profile6Codec.Decode(main); } catch (Exception exception) when (exception is JsonException or NotSupportedException or ArgumentException) { return new(ProfileMigrationStatus.PreservationOnlyDamaged, null, ProfileMigrationIssue.None, "Verified residue has an unsupported or malformed current Profile: " + exception.Message); }
                    if (current.Content.Id != profileId || current.Content.Revision <= evidence.Receipt.TargetRevision) return new(ProfileMigrationStatus.PreservationOnlyDamaged, null, ProfileMigrationIssue.None, "Verified residue requires exact N or a legitimate strictly newer owned Profile6.");
                }
            }
            else if (ProfileCodecs.Identify(main) == ProfileFormatVersion.Profile6) current = Profile6Codec.Decode(main);
            else evidence = MigrationReceiptCodec.Create(main, profileId);
            // Exactly one of current and evidence is guaranteed non-null here, so content comes
            // from whichever is set.
            ProfileDocument content = current?.Content ?? evidence.Document.Content;
            if (content.Id != profileId) throw new MigrationFailure(ProfileMigrationStatus.InvalidProfile, ProfileMigrationIssue.Ownership, "Profile identity differs from registration.");
            // Second ownership check, with content. It also validates the content and every
            // referenced asset. The returned owner becomes the expected registration for all later
            // checks, so a registry change between steps raises OwnershipConflict.
            ProfileRegistration owner = await MigrationOwner(profileId, content, null, cancellation).ConfigureAwait(false);
            // AlreadyCurrent applies only with no receipt or a Verified one. A Prepared receipt
            // whose main already equals Target falls through, so the acknowledgement is still
            // written.
            if (current is not null && (evidence is null || evidence.Receipt.Phase == "Verified"))
            {
                await MigrationVerifyCurrent(profileId, main, content, owner, recordBytes).ConfigureAwait(false);
                // Cleanup runs only when a receipt existed and the caller did not ask to keep it;
                // its detail travels with the result.
                string? cleanup = recordBytes is null || retainVerifiedReceipt ? null : await MigrationCleanup(profileId, recordBytes).ConfigureAwait(false);
                return new(ProfileMigrationStatus.AlreadyCurrent, current, ProfileMigrationIssue.None, null, cleanup);
            }
            // The Prepared receipt is captured before main is touched. The source and target
            // evidence is then on disk before any replacement.
            if (recordBytes is null)
            {
                cancellation.ThrowIfCancellationRequested(); recordBytes = MigrationReceiptCodec.Encode(evidence.Receipt);
                DocumentWrite captured = await files.Write(receiptPath, 1, _ => false, () => recordBytes, cancellation, allowMissing: true).ConfigureAwait(false);
                // An uncertain receipt write is Retryable and anything else uncommitted is Failed;
                // in both cases main is untouched.
                if (captured.Outcome != CommitOutcome.Committed) return new(captured.Outcome == CommitOutcome.Uncertain ? ProfileMigrationStatus.Retryable : ProfileMigrationStatus.Failed, null, MigrationIssue(captured.Detail), "Prepared capture not confirmed; main replacement was not entered. " + captured.Detail);
                persistenceWarning = JoinDetail(persistenceWarning, captured.Detail); receiptPresent = true;
            }
            // Reopens the receipt and requires the exact bytes just written or read, so a receipt
            // changed by anything else stops the run.
            await files.At(FileStage.MigrationReceiptReopen, receiptPath).ConfigureAwait(false); await MigrationRequireReceipt(profileId, recordBytes).ConfigureAwait(false);
            if (current is null)
            {
                // targetEntered is set before the write. From here an I/O exception maps to
                // WriteUncertain and a parse exception to PreservationOnlyDamaged.
                cancellation.ThrowIfCancellationRequested(); targetEntered = true;
                // Replaces main only while its bytes still equal Source. Approval re-reads owner,
                // receipt and main under the publication gates just before publishing.
                DocumentWrite write = await files.Write(path, 6, bytes => bytes.SequenceEqual(evidence.Source), () => evidence.Target, cancellation, 5, allowMissing: false, approvePublication: () => MigrationApprove(profileId, content, owner, recordBytes, evidence.Source), publication: MigrationPublication).ConfigureAwait(false);
                persistenceWarning = JoinDetail(persistenceWarning, write.Detail);
                byte[]? on;
                // The outcome is decided by the bytes found on reopening, not only by the write
                // result. A reopen failure leaves the state unknown and returns WriteUncertain.
                try { await files.At(FileStage.MigrationTargetReopen, path).ConfigureAwait(false); on = await MigrationOptional(path).ConfigureAwait(false); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or OperationCanceledException) { return new(ProfileMigrationStatus.WriteUncertain, null, MigrationIssue(exception), "Cannot establish destination after target attempt: " + exception.Message); }
                if (on is null) return new(ProfileMigrationStatus.WriteUncertain, null, ProfileMigrationIssue.None, "Main is missing after target attempt; source receipt retained.");
                // Main still holds Source: owner and receipt are re-checked, and the result is
                // Failed if the write was rejected, otherwise Retryable. The Prepared receipt
                // stays for the next attempt.
                if (on.AsSpan().SequenceEqual(evidence.Source)) { _ = await MigrationOwner(profileId, content, owner).ConfigureAwait(false); await MigrationRequireReceipt(profileId, recordBytes).ConfigureAwait(false); return new(write.Outcome == CommitOutcome.Rejected ? ProfileMigrationStatus.Failed : ProfileMigrationStatus.Retryable, null, MigrationIssue(write.Detail), "Main is confirmed original B; Prepared retained for retry. " + write.Detail); }
                if (!on.AsSpan().SequenceEqual(evidence.Target)) return new(ProfileMigrationStatus.PreservationOnlyDamaged, null, ProfileMigrationIssue.None, "Main differs from both B and N after target attempt; preserve current bytes and receipt. " + write.Detail);
                current = Profile6Codec.Decode(on);
            }
            else targetEntered = true;
            // Confirms the target bytes, owner and the Prepared receipt before the receipt is
            // advanced.
            await MigrationVerifyCurrent(profileId, evidence.Target, current.Content, owner, recordBytes).ConfigureAwait(false);
            // The Verified receipt differs from the Prepared one only in Phase.
            byte[] verifiedBytes = MigrationReceiptCodec.Encode(evidence.Receipt with { Phase = "Verified" });
            // Replaces the Prepared receipt only while it is unchanged. CancellationToken.None
            // means the caller's token cannot stop the acknowledgement once main already holds the
            // target.
            DocumentWrite acknowledgement = await files.Write(receiptPath, 1, bytes => bytes.SequenceEqual(recordBytes), () => verifiedBytes, CancellationToken.None, allowMissing: false, approvePublication: () => MigrationApprove(profileId, current.Content, owner, recordBytes, evidence.Target), publication: MigrationPublication).ConfigureAwait(false);
            persistenceWarning = JoinDetail(persistenceWarning, acknowledgement.Detail);
            // If the Verified receipt cannot be confirmed the result is Retryable. A rerun finds
            // main equal to Target and repeats the acknowledgement.
            try { await files.At(FileStage.MigrationVerifiedReopen, receiptPath).ConfigureAwait(false); await MigrationRequireReceipt(profileId, verifiedBytes).ConfigureAwait(false); }
            catch (Exception exception) when (exception is not OutOfMemoryException) { return new(ProfileMigrationStatus.Retryable, null, MigrationIssue(exception), "Verified acknowledgement cannot be established; retry existing receipt. " + acknowledgement.Detail + " " + exception.Message); }
            // Last check before reporting Applied, now expecting the Verified receipt bytes.
            await files.At(FileStage.MigrationBeforeResult, path).ConfigureAwait(false); await MigrationVerifyCurrent(profileId, evidence.Target, current.Content, owner, verifiedBytes).ConfigureAwait(false);
            string? cleanupDetail = retainVerifiedReceipt ? null : await MigrationCleanup(profileId, verifiedBytes).ConfigureAwait(false);
            return new(ProfileMigrationStatus.Applied, current, ProfileMigrationIssue.None, null, JoinDetail(persistenceWarning, cleanupDetail));
        }
        catch (MigrationFailure failure) { return new(failure.Status, null, failure.Issue, failure.Message); }
        catch (NotSupportedException exception) { return new(ProfileMigrationStatus.UnsupportedVersion, null, ProfileMigrationIssue.None, exception.Message); }
        catch (OverflowException exception) { return new(ProfileMigrationStatus.Failed, null, ProfileMigrationIssue.Containment, exception.Message); }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException) { return new(targetEntered ? ProfileMigrationStatus.PreservationOnlyDamaged : ProfileMigrationStatus.InvalidProfile, null, ProfileMigrationIssue.None, exception.Message); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or OperationCanceledException) { return new(targetEntered ? ProfileMigrationStatus.WriteUncertain : receiptPresent ? ProfileMigrationStatus.Retryable : ProfileMigrationStatus.Failed, null, MigrationIssue(exception), exception.Message); }
        finally { if (ordered) order.Release(); }
    }

    /// <summary>
    /// Read-only report for one registered profile. The main file is decoded as Profile5 or
    /// Profile6, and any other decoded type fails the cast and is returned as a message. An
    /// ownership failure against the content becomes the detail text rather than an error.
    /// </summary>
    public async Task<ProfileMigrationInspection> InspectRegisteredProfileForMigrationAsync(Guid profileId, CancellationToken cancellation = default)
    {
        bool receipt = false;
        if (profileId == Guid.Empty) return new(null, null, null, false, "Not registered.");
        SemaphoreSlim order = ProfileOperation(profileId); bool ordered = false;
        try
        {
            await order.WaitAsync(cancellation).ConfigureAwait(false); ordered = true;
            _ = await MigrationOwner(profileId, null, null, cancellation).ConfigureAwait(false);
            receipt = await MigrationOptional(MigrationReceiptPath(profileId), cancellation).ConfigureAwait(false) is not null;
            byte[] bytes = await files.ReadBytes(files.ProfilePath(profileId), cancellation).ConfigureAwait(false);
            DecodedProfile decoded = ProfileCodecs.Decode(bytes);
            ProfileDocument content = decoded is DecodedProfile5 profile5 ? profile5.Document : ((DecodedProfile6)decoded).Document.Content;
            ProfileAppearance? appearance = (decoded as DecodedProfile6)?.Document.Appearance;
            string? detail = null;
            try { _ = await MigrationOwner(profileId, content, null, cancellation).ConfigureAwait(false); }
            catch (MigrationFailure failure) { detail = failure.Message; }
            // An ownership problem takes priority as detail. Otherwise a present receipt yields
            // the reconciliation note, and a clean profile has no detail.
            return new((int)decoded.FormatVersion, content, appearance, receipt, detail ?? (receipt ? "Read-only inspection; migration receipt must be reconciled before successor load." : null));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { return new(null, null, null, receipt, exception.Message); }
        finally { if (ordered) order.Release(); }
    }

    /// <summary>
    /// Returns null when the file is absent: attributes reported as null, or a not-found exception
    /// for the file or its directory. Other read errors propagate.
    /// </summary>
    private async Task<byte[]?> MigrationOptional(string path, CancellationToken cancellation = default)
    {
        files.CheckPath(path);
        if (WindowsFiles.TryAttributes(path, out FileAttributes? attributes) && attributes is null) return null;
        try { return await files.ReadBytes(path, cancellation).ConfigureAwait(false); } catch (FileNotFoundException) { return null; } catch (DirectoryNotFoundException) { return null; }
    }

    /// <summary>
    /// Requires the receipt to be byte-identical to expected and also decodable for this id, or
    /// throws. Callers use it to detect any change since their own read or write.
    /// </summary>
    private async Task MigrationRequireReceipt(Guid id, byte[] expected)
    {
        byte[] bytes = await files.ReadBytes(MigrationReceiptPath(id)).ConfigureAwait(false);
        if (!bytes.AsSpan().SequenceEqual(expected)) throw new MigrationFailure(ProfileMigrationStatus.PreservationOnlyDamaged, ProfileMigrationIssue.Receipt, "Current receipt changed; preserved without overwrite or cleanup.");
        MigrationReceiptCodec.Decode(bytes, id);
    }

    /// <summary>
    /// Serialises registry access with registryGate. A registry that fails to initialise is
    /// reported as OwnershipConflict before any ownership check runs.
    /// </summary>
    private async Task<ProfileRegistration> MigrationOwner(Guid id, ProfileDocument? content = null, ProfileRegistration? expected = null, CancellationToken cancellation = default)
    {
        await registryGate.WaitAsync(cancellation).ConfigureAwait(false);
        try { string? error = await InitializeRegistry(cancellation).ConfigureAwait(false); if (error is not null) throw new MigrationFailure(ProfileMigrationStatus.OwnershipConflict, ProfileMigrationIssue.Ownership, error); return MigrationOwnerLocked(id, content, expected); }
        finally { registryGate.Release(); }
    }
    /// <summary>
    /// The caller must already hold registryGate. The id must be Active in both the registry file
    /// and memory. A missing or inactive entry is ExactIdentityMissing when no expected
    /// registration is given, otherwise OwnershipConflict.
    /// </summary>
    private ProfileRegistration MigrationOwnerLocked(Guid id, ProfileDocument? content, ProfileRegistration? expected)
    {
        byte[]? bytes = MigrationOptional(files.RegistryPath).GetAwaiter().GetResult(); ProfileRegistration? file = bytes is null ? null : RegistryRepresentation.Decode(bytes).Profiles.SingleOrDefault(p => p.Id == id);
        if (file is null || file.State != RegistrationState.Active || !registry.TryGetValue(id, out ProfileRegistration? memory) || memory.State != RegistrationState.Active) throw new MigrationFailure(expected is null ? ProfileMigrationStatus.ExactIdentityMissing : ProfileMigrationStatus.OwnershipConflict, ProfileMigrationIssue.Ownership, "Profile is no longer an active official registration.");
        if (content is not null)
        {
            if (content.Id != id || Profile6Validation.ContentError(content) is not null) throw new MigrationFailure(ProfileMigrationStatus.InvalidProfile, ProfileMigrationIssue.Ownership, "Invalid Profile content or registered identity.");
            // Every distinct referenced asset must exist in the file registry, not be retiring,
            // and equal the in-memory entry and, when given, the expected owner's entry.
            foreach (AssetReference reference in Assets(content).Distinct())
            {
                OwnedAsset? desired = file.Assets.SingleOrDefault(a => a.Id == reference.AssetId);
                if (desired is null || desired.Retiring || desired != memory.Assets.SingleOrDefault(a => a.Id == reference.AssetId) || (expected is not null && desired != expected.Assets.SingleOrDefault(a => a.Id == reference.AssetId))) throw new MigrationFailure(ProfileMigrationStatus.OwnershipConflict, ProfileMigrationIssue.Ownership, "Referenced asset inventory is absent, retiring or changed; WAV health is not inspected.");
            }
        }
        return file;
    }
    /// <summary>
    /// Publication approval, run synchronously inside the write while MigrationPublication's gates
    /// are held. It returns true or throws; main is compared only when a preimage is supplied.
    /// </summary>
    private bool MigrationApprove(Guid id, ProfileDocument content, ProfileRegistration owner, byte[] receipt, byte[]? main = null)
    {
        _ = MigrationOwnerLocked(id, content, owner); MigrationRequireReceipt(id, receipt).GetAwaiter().GetResult();
        if (main is not null && !files.ReadBytes(files.ProfilePath(id)).GetAwaiter().GetResult().AsSpan().SequenceEqual(main)) throw new MigrationFailure(ProfileMigrationStatus.PreservationOnlyDamaged, ProfileMigrationIssue.None, "Main is not the exact required preimage at publication.");
        return true;
    }
    /// <summary>
    /// Takes catalogPublicationGate then registryGate, the same order CreateProfile6Async uses. If
    /// the second wait throws, the first is released; otherwise both are handed to the returned
    /// disposable.
    /// </summary>
    private async Task<IDisposable> MigrationPublication()
    {
        await catalogPublicationGate.WaitAsync().ConfigureAwait(false);
        try { await registryGate.WaitAsync().ConfigureAwait(false); } catch { catalogPublicationGate.Release(); throw; }
        return new MigrationPublicationRelease(registryGate, catalogPublicationGate);
    }
    /// <summary>
    /// Rechecks owner, main bytes, identity and receipt while holding both publication gates. With
    /// receipt null, a receipt appearing meanwhile counts as damage.
    /// </summary>
    private async Task MigrationVerifyCurrent(Guid id, byte[] expected, ProfileDocument content, ProfileRegistration owner, byte[]? receipt)
    {
        using IDisposable? publication = await MigrationPublication().ConfigureAwait(false); _ = MigrationOwnerLocked(id, content, owner);
        byte[] bytes = await files.ReadBytes(files.ProfilePath(id)).ConfigureAwait(false);
        if (!bytes.AsSpan().SequenceEqual(expected)) throw new MigrationFailure(ProfileMigrationStatus.PreservationOnlyDamaged, ProfileMigrationIssue.None, "Reopened main differs from expected current bytes.");
        // Thrown as JsonException so the caller's catch maps it by targetEntered, to
        // InvalidProfile or PreservationOnlyDamaged.
        if (Profile6Codec.Decode(bytes).Content.Id != id) throw new JsonException("Reopened Profile identity mismatch.");
        if (receipt is null && await MigrationOptional(MigrationReceiptPath(id)).ConfigureAwait(false) is not null) throw new MigrationFailure(ProfileMigrationStatus.PreservationOnlyDamaged, ProfileMigrationIssue.Receipt, "A receipt appeared during direct Profile6 loading.");
        if (receipt is not null) await MigrationRequireReceipt(id, receipt).ConfigureAwait(false);
    }
    /// <summary>
    /// Deletes the first-generation receipt only if its content equals verified: the length is
    /// checked first, then the bytes. The Profile8 receipt check runs both before and inside the
    /// deletion predicate. An uncommitted deletion still returns a usable detail marking cleanup as
    /// pending.
    /// </summary>
    private async Task<string?> MigrationCleanup(Guid id, byte[] verified)
    {
        await Migration7RequireBytes(Profile8MigrationReceiptPath(id)).ConfigureAwait(false);
        DocumentWrite output = await files.DeleteVerified(MigrationReceiptPath(id), async input => { await Migration7RequireBytes(Profile8MigrationReceiptPath(id)).ConfigureAwait(false); if (input.Length != verified.Length) return false; using MemoryStream bytes = new(); await input.CopyToAsync(bytes).ConfigureAwait(false); return bytes.ToArray().AsSpan().SequenceEqual(verified); }, true).ConfigureAwait(false);
        return output.Outcome == CommitOutcome.Committed ? output.Detail : "Verified migration is usable; receipt cleanup pending: " + output.Detail;
    }
}
