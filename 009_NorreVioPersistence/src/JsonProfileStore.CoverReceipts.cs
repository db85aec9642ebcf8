/*
 * Prepares cover-image changes for a profile and keeps each operation as a receipt file beside the
 * profile document; it also reads and deletes cover files and recovers operations.
 * PrepareCoverChangeAsync holds the per-profile gate and checks that the caller's token and
 * expected document still match the disk. It then verifies the normalized PNG, refuses while an
 * earlier receipt is below DocumentPublished, builds the next revision with a fresh asset
 * reference, and writes a Prepared receipt. The delete helpers and HoldCoverPublicationRegistry
 * pin parent directories and compare current document and registry bytes with expected copies
 * before acting. RecoverCoverOperationAsync checks the current format, then loads one receipt and
 * passes it to RecoverCoverLocked under the same gate.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

public sealed partial class JsonProfileStore : IProfileStore, IProfileAssetStore, IProfileCopyStore, IProfileDuplicateStore,
    IProfile6PortabilityStore, IProfilePortabilityStore, IPortabilityRecoveryObservationStore,
    IProfile6ApplicationStore, IRestorationProfileStore, IProfile7ApplicationStore, IProfile7PortabilityStore,
    IProfile8ApplicationStore, IProfile8PortabilityStore {

/// <summary>
/// Only OutOfMemoryException escapes the try below; every other outcome is a status: Prepared
/// carries the receipt and target document, and the rest carry neither. The receipt write near the
/// end is the only file write this method makes itself.
/// </summary>
internal async Task<CoverOperationResult> PrepareCoverChangeAsync(
    CoverRequestToken token, CompleteApplicationProfile expected,
    NormalizedProfileCover? image, CancellationToken cancellation = default) {
    var order = ProfileOperation(token.ProfileId);
    // The wait is outside the try, so cancellation here propagates to the caller and the finally
    // never releases a gate that was not taken.
    await order.WaitAsync(cancellation).ConfigureAwait(false);
    try {
        // The token must still be current, and expected must be the same profile at the token's
        // working revision and pass its own validation; any mismatch is reported as a stale
        // request, not an error.
        if (!Current(token) || expected.Content.Id != token.ProfileId ||
            expected.Content.Revision != token.WorkingRevision || expected.ValidationError() is not null)
            return CoverOperationPresentation.Attach(
                new CoverOperationResult(CoverOperationStatus.Conflict, null, null,
                    "Stale complete owner/revision/generation."),
                "Cover.Operation.StaleRequest");
        await RequireCoverMigration8(token.ProfileId, expected.FormatVersion, cancellation).ConfigureAwait(false);
        // Clearing a cover on a document that has none completes at once with the unchanged
        // document and no receipt.
        if (image is null && expected.Cover is null)
            return new CoverOperationResult(CoverOperationStatus.Completed, null, expected, null);
        // The PNG is checked structurally against the claimed pixel size. Its SHA-256 is then
        // recomputed as uppercase hex and must equal image.Sha256 exactly, so a lowercase stored
        // hash fails here.
        if (image is not null && (!ManagedCoverPng.Verify(image.Png.AsSpan(), image.PixelWidth, image.PixelHeight) ||
                Convert.ToHexString(SHA256.HashData(image.Png.AsSpan())) != image.Sha256))
            return CoverOperationPresentation.Attach(
                new CoverOperationResult(CoverOperationStatus.Failed, null, null, "Unverified normalized output."),
                "Cover.Operation.UnverifiedImage");
        var path = files.ProfilePath(token.ProfileId);
        var before = await files.ReadBytes(path, cancellation).ConfigureAwait(false);
        // The on-disk bytes must equal the canonical encoding of expected byte for byte, which
        // catches a write made after the caller read the profile even when the revision still
        // matches.
        if (!before.AsSpan().SequenceEqual(EncodeCoverDocument(expected)))
            return CoverOperationPresentation.Attach(
                new CoverOperationResult(CoverOperationStatus.Conflict, null, null, "Durable preimage changed."),
                "Cover.Operation.PreimageChanged");
        // ReadCoverReceipts throws if any child file is not this owner's receipt at its own path;
        // that exception ends in the Unresolved catch below.
        var receipts = ReadCoverReceipts(token.ProfileId).ConfigureAwait(false);
        // Any receipt still before DocumentPublished blocks a new preparation, so this method
        // never stacks a second unpublished change for the profile.
        if ((await receipts).Any(r => r.Phase < CoverOperationPhase.DocumentPublished))
            return CoverOperationPresentation.Attach(
                new CoverOperationResult(CoverOperationStatus.Unresolved, null, null,
                    "An earlier document publication remains unresolved."),
                "Cover.Operation.EarlierPublication");

        // The asset gets a fresh Guid and an empty Path, which the next line fills: the N format
        // gives 32 hex digits with no hyphens, so Path becomes images/ plus those digits plus
        // .png.
        ProfileCoverReference? cover = image is null ? null : new ProfileCoverReference(
            Guid.NewGuid(), "", 1, "image/png", image.Length, image.Sha256,
            image.PixelWidth, image.PixelHeight);
        if (cover is not null) cover = cover with { Path = $"images/{cover.AssetId:N}.png" };
        // The target is expected plus one revision; at the maximum value of the revision type,
        // checked throws OverflowException, which the general catch reports as Unresolved.
        var target = expected.WithCover(expected.Content with { Revision = checked(expected.Content.Revision + 1) },
            cover);
        var failure = target.ValidationError();
        if (failure is not null) return new CoverOperationResult(CoverOperationStatus.Failed, null, null, failure);
        // The registry gate is taken while the profile gate is held and released before the
        // receipt write.
        await registryGate.WaitAsync(cancellation).ConfigureAwait(false);
        try {
            // The registry is reloaded from disk so the collision check sees assets registered by
            // every profile.
            await RefreshCoverRegistry(cancellation).ConfigureAwait(false);
            CoverOwner(token.ProfileId);
            // A non-null message from ManagedError for the expected content becomes a Conflict
            // carrying that message.
            if (ManagedError(expected.Content) is { } rejected)
                return new CoverOperationResult(CoverOperationStatus.Conflict, null, null, rejected);
            // A new asset id already listed under any profile in the registry is rejected as a
            // collision.
            if (cover is not null && registry!.Values.Any(p => p.Assets.Any(a => a.Id == cover.AssetId)))
                return CoverOperationPresentation.Attach(
                    new CoverOperationResult(CoverOperationStatus.Conflict, null, null,
                        "Asset identity collision."),
                    "Cover.Operation.IdentityCollision");
        } finally {
            registryGate.Release();
        }
        // The receipt stores old and new cover, a pin of the exact pre-change bytes and one of the
        // encoded target bytes, phase Prepared, and the token's generation and both revisions.
        var receiptValue = new CoverOperationReceipt(
            1, token.ProfileId, Guid.NewGuid(), expected.Cover, cover, CoverDocumentPin.Of(expected, before),
            CoverDocumentPin.Of(target, EncodeCoverDocument(target)), CoverOperationPhase.Prepared,
            token.Generation, token.WorkingRevision, token.EffectiveRevision);
        // With previous null, the replace predicate is always false and the final argument is
        // true.
        await PublishCoverReceipt(null, receiptValue).ConfigureAwait(false);
        // Both covers are remembered only after the receipt has been reread successfully.
        RememberCover(token.ProfileId, expected.Cover);
        RememberCover(token.ProfileId, cover);
        return new CoverOperationResult(CoverOperationStatus.Prepared, receiptValue, target, null);
    } catch (OperationCanceledException) {
        return new CoverOperationResult(CoverOperationStatus.Cancelled, null, null, null);
    } catch (Exception exception) when (exception is not OutOfMemoryException) {
        return CoverOperationPresentation.Attach(
            new CoverOperationResult(CoverOperationStatus.Unresolved, null, null, exception.Message),
            ExceptionPresentation.For(exception));
    } finally {
        order.Release();
    }
}
    /// <summary>
    /// An existing receipt is replaced only when its bytes equal the encoding of previous.
    /// CancellationToken.None means a started publication is not abandoned. Afterwards the file is
    /// reread and must equal next's bytes exactly; otherwise an IOException naming the write
    /// outcome is thrown.
    /// </summary>
    private async Task PublishCoverReceipt(CoverOperationReceipt? previous, CoverOperationReceipt next) {
        var path = CoverReceiptPath(next.OwnerProfileId, next.OperationId);
        var bytes = CoverReceiptCodec.Encode(next);
        var write = await files.Write(path, 1, existing => previous is not null &&
            existing.AsSpan().SequenceEqual(CoverReceiptCodec.Encode(previous)), () => bytes,
            CancellationToken.None, null, previous is null).ConfigureAwait(false);
        await files.At(FileStage.CoverReceiptReopen, path).ConfigureAwait(false);
        if (!(await files.ReadBytes(path).ConfigureAwait(false)).AsSpan().SequenceEqual(bytes))
            throw ExceptionPresentation.Attach(
                new IOException("Receipt not durably reopened: " + write.Outcome),
                PresentationText.Text("Cover.Operation.ReceiptUnverified",
                    "Receipt not durably reopened: " + write.Outcome,
                    write.Outcome.ToString()));
    }

    /// <summary>
    /// Every file in the profile's cover-operations directory must decode to a receipt for this
    /// owner whose computed path matches the file name ignoring case; one stray file makes the
    /// whole read throw. A missing directory yields an empty list, and decode failures propagate.
    /// </summary>
    private async Task<List<CoverOperationReceipt>> ReadCoverReceipts(Guid owner) {
        var closure = Path.Combine(files.ProfileDirectory(owner), "cover-operations");
        files.CheckPath(closure);
        var receipts = new List<CoverOperationReceipt>();
        if (!Directory.Exists(closure)) return receipts;
        // The pin is held across the whole enumeration and released when the method returns.
        using var pins = new WindowsFiles.DirectoryPins(Path.Combine(closure, "closure"), false);
        foreach (var file in Directory.EnumerateFiles(closure)) {
            var receipt = CoverReceiptCodec.Decode(await files.ReadBytes(file).ConfigureAwait(false));
            if (receipt.OwnerProfileId != owner ||
                !string.Equals(file, CoverReceiptPath(owner, receipt.OperationId),
                    StringComparison.OrdinalIgnoreCase))
                throw ExceptionPresentation.Attach(
                    new IOException("Unknown receipt child preserves cleanup closure."),
                    PresentationText.Text("Cover.Operation.UnknownReceiptChild",
                        "Unknown receipt child preserves cleanup closure."));
            RememberCover(owner, receipt.OldCover);
            RememberCover(owner, receipt.NewCover);
            receipts.Add(receipt);
        }
        return receipts;
    }

    /// <summary>
    /// A cover file is deleted only if, at that moment, the profile document and registry still
    /// equal the given bytes and the file's length and uppercase hex SHA-256 match. A document or
    /// registry mismatch returns CompletionUnknown instead of throwing.
    /// </summary>
    private async Task<DocumentWrite> DeleteCoverResource(Guid owner, string path, byte[] document,
        byte[] registration, long length, string sha256) {
        await files.At(FileStage.BeforeDelete, path).ConfigureAwait(false);
        // The streams opened inside the try close before the finally disposes the directory pins.
        var parents = new WindowsFiles.DirectoryPins(files.ProfilePath(owner), false);
        try {
            using var currentDocument = WindowsFiles.OpenRead(files.ProfilePath(owner), false);
            using var currentRegistry = WindowsFiles.OpenRead(files.RegistryPath, false);
            if (!await DocumentFiles.EqualBytes(currentDocument, document).ConfigureAwait(false) ||
                !await DocumentFiles.EqualBytes(currentRegistry, registration).ConfigureAwait(false))
                return PortabilityResultPresentation.Document(new DocumentWrite(CommitOutcome.CompletionUnknown,
                        "Document or Registry authority changed at exact deletion boundary."),
                    "Cover.Operation.DeleteAuthorityChanged");
            return await files.DeleteVerified(path, async input => input.Length == length &&
                Convert.ToHexString(await SHA256.HashDataAsync(input).ConfigureAwait(false)) == sha256).ConfigureAwait(false);
        } finally { parents.Dispose(); }
    }
    /// <summary>
    /// Same pattern for the profile document: the registry must match registration, and the file
    /// must equal document byte for byte to be deleted.
    /// </summary>
    private async Task<DocumentWrite> DeleteCoverDocument(Guid owner, byte[] document, byte[] registration) {
        var path = files.ProfilePath(owner);
        await files.At(FileStage.BeforeDelete, path).ConfigureAwait(false);
        var parents = new WindowsFiles.DirectoryPins(path, false);
        try {
            using var currentRegistry = WindowsFiles.OpenRead(files.RegistryPath, false);
            if (!await DocumentFiles.EqualBytes(currentRegistry, registration).ConfigureAwait(false))
                return PortabilityResultPresentation.Document(new DocumentWrite(CommitOutcome.CompletionUnknown,
                        "Registry authority changed before Profile deletion."),
                    "Cover.Operation.DeleteRegistryChanged");
            return await files.DeleteVerified(path, bytes => DocumentFiles.EqualBytes(bytes, document)).ConfigureAwait(false);
        } finally { parents.Dispose(); }
    }

    /// <summary>
    /// The returned holder owns both the open registry stream and the pins, and the caller disposes
    /// it to release them. On a mismatch or any failure, both are disposed before rethrowing.
    /// </summary>
    private async Task<IDisposable> HoldCoverPublicationRegistry(byte[] expected) {
        var parents = new WindowsFiles.DirectoryPins(files.RegistryPath, false);
        FileStream? pin = null;
        try {
            pin = WindowsFiles.OpenRead(files.RegistryPath, false);
            if (!await DocumentFiles.EqualBytes(pin, expected).ConfigureAwait(false))
                throw ExceptionPresentation.Attach(
                    new IOException("Registry changed before entered reference publication."),
                    PresentationText.Text("Cover.Operation.PublicationRegistryChanged",
                        "Registry changed before entered reference publication."));
            return new CoverPublicationRegistry(pin, parents);
        } catch {
            pin?.Dispose();
            parents.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The decoded owner and operation id must match those used to build the path; otherwise the
    /// read throws.
    /// </summary>
    private async Task<CoverOperationReceipt> ReadCoverReceipt(Guid owner, Guid operation) {
        var receipt = CoverReceiptCodec.Decode(
            await files.ReadBytes(CoverReceiptPath(owner, operation)).ConfigureAwait(false));
        if (receipt.OwnerProfileId != owner || receipt.OperationId != operation)
            throw ExceptionPresentation.Attach(
                new IOException("Receipt owner/path mismatch."),
                PresentationText.Text("Cover.Operation.ReceiptPathMismatch", "Receipt owner/path mismatch."));
        RememberCover(owner, receipt.OldCover);
        RememberCover(owner, receipt.NewCover);
        return receipt;
    }

    /// <summary>
    /// expectedFormat defaults to 7, and the current document's identified format must equal it
    /// exactly.
    /// </summary>
    internal async Task<CoverOperationResult> RecoverCoverOperationAsync(Guid owner, Guid operation,
        int expectedFormat = 7) {
        var order = ProfileOperation(owner);
        // Takes no cancellation token, so it waits for the profile gate indefinitely.
        await order.WaitAsync().ConfigureAwait(false);
        try {
            var current = await files.ReadBytes(files.ProfilePath(owner)).ConfigureAwait(false);
            if ((int)ProfileCodecs.IdentifyComplete(current) != expectedFormat)
                return CoverOperationPresentation.Attach(
                    new CoverOperationResult(CoverOperationStatus.Conflict, null, null,
                        "Typed cover recovery refuses a different current Profile format."),
                    "Cover.Operation.RecoveryFormat");
            var receipt = await ReadCoverReceipt(owner, operation).ConfigureAwait(false);
            // RecoverCoverLocked runs while the profile gate is still held.
            return await RecoverCoverLocked(receipt).ConfigureAwait(false);
        } catch (Exception exception) when (exception is not OutOfMemoryException) {
            return CoverOperationPresentation.Attach(
                new CoverOperationResult(CoverOperationStatus.Unresolved, null, null, exception.Message),
                ExceptionPresentation.For(exception));
        } finally {
            order.Release();
        }
    }
}
