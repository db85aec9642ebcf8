/*
 * Applies one cover change for a profile, using a durable receipt that records the previous
 * document, the target document and the new cover. The whole call runs under a per-owner lock. The
 * supplied target is checked against the receipt. If the target is already on disk, the call goes
 * straight to recovery; if the disk holds neither the previous nor the target document, it reports
 * a conflict. When the receipt names a new cover, the PNG is verified, written and admitted into
 * the shared registry under a second gate, and the receipt advances to AssetAdmitted. If
 * publishing is requested, the target document is then written, reread and finished through
 * recovery.
 */
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NorreVio.Persistence;

public sealed partial class JsonProfileStore
{
    /// <summary>
    /// Every outcome, including failures and cancellation, comes back as a CoverOperationResult
    /// rather than a thrown exception, except OutOfMemoryException.
    /// </summary>
    public async Task<CoverOperationResult> ApplyCoverAsync(CoverOperationReceipt expectedReceipt, CompleteApplicationProfile target, NormalizedProfileCover? image, bool publishDocument, CancellationToken cancellation = default)
    {
        var ownerId = expectedReceipt.OwnerProfileId;
        // The per-owner lock is released in the final finally, so every early return below also
        // releases it.
        var operation = ProfileOperation(ownerId);
        await operation.WaitAsync(cancellation).ConfigureAwait(false);
        // Stays null until the receipt is read, so a failure before that reports a null receipt.
        CoverOperationReceipt? receipt = null;
        try
        {
            // The migration check runs before the receipt is read.
            await RequireCoverMigration8(ownerId, target.FormatVersion, cancellation).ConfigureAwait(false);
            receipt = await ReadCoverReceipt(ownerId, expectedReceipt.OperationId).ConfigureAwait(false);
            var targetBytes = EncodeCoverDocument(target);
            // The target is rejected without touching disk unless three things hold: its encoded
            // bytes match the receipt, its content id is the owner, and its cover equals the
            // receipt's new cover.
            if (!receipt.TargetDocument.Matches(targetBytes) || target.Content.Id != ownerId || target.Cover != receipt.NewCover)
                return CoverOperationPresentation.Attach(new CoverOperationResult(CoverOperationStatus.Conflict, receipt, null, "Target does not match durable receipt."), "Cover.Operation.TargetMismatch");
            var current = await files.ReadBytes(files.ProfilePath(ownerId), default).ConfigureAwait(false);
            // If the target is already on disk, an earlier run published it, so only recovery
            // remains.
            if (receipt.TargetDocument.Matches(current))
                return await RecoverCoverLocked(receipt).ConfigureAwait(false);
            if (!receipt.PreviousDocument.Matches(current))
                return CoverOperationPresentation.Attach(new CoverOperationResult(CoverOperationStatus.Conflict, receipt, null, "Unknown current document preserved."), "Cover.Operation.UnknownDocument");
            // The token is rebuilt from the receipt's generation and revisions, so Current only
            // passes while that request is still the latest for the owner.
            var token = new CoverRequestToken(ownerId, receipt.RequestGeneration, receipt.ExpectedWorkingRevision, receipt.ExpectedEffectiveRevision);
            if (!Current(token)) return CoverOperationPresentation.Attach(new CoverOperationResult(CoverOperationStatus.Conflict, receipt, null, "Request generation is no longer current. Explicit recovery must re-admit publication."), "Cover.Operation.GenerationChanged");
            var cover = receipt.NewCover;
            if (cover is not null)
            {
                // The hash is recomputed as uppercase hex and compared with ==, so cover.Sha256
                // must use the same form to pass. The PNG must also verify at the receipt's
                // dimensions.
                if (image is null || image.Length != cover.Length || image.Sha256 != cover.Sha256 || image.PixelWidth != cover.PixelWidth || image.PixelHeight != cover.PixelHeight || Convert.ToHexString(SHA256.HashData(image.Png.AsSpan())) != cover.Sha256 || !ManagedCoverPng.Verify(image.Png.AsSpan(), cover.PixelWidth, cover.PixelHeight))
                    return CoverOperationPresentation.Attach(new CoverOperationResult(CoverOperationStatus.Failed, receipt, null, "New bytes do not match the receipt."), "Cover.Operation.NewBytesMismatch");
                var path = CoverPath(ownerId, cover); files.CheckPath(path);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // An existing file at the path is not rewritten. The verification below decides
                // whether it is acceptable.
                using (var pins = new WindowsFiles.DirectoryPins(path, true))
                    if (!File.Exists(path))
                    {
                        cancellation.ThrowIfCancellationRequested();
                        using var stream = WindowsFiles.CreateOwnedFile(path);
                        // The bytes are written in two halves with a stage hook between them. For
                        // example, 1001 bytes gives mid 500, so 500 bytes are written and then
                        // 501. Flush(true) forces the data to disk before the file is registered.
                        var mid = image.Png.Length / 2; stream.Write(image.Png.AsSpan().Slice(0, mid)); await files.At(FileStage.AssetChunkWritten, path).ConfigureAwait(false); stream.Write(image.Png.AsSpan().Slice(mid)); stream.Flush(true);
                    }
                await files.At(FileStage.CoverAssetWritten, path).ConfigureAwait(false);
                // Disposed at once, so this only checks the stored file.
                using (await VerifyCoverFile(ownerId, cover).ConfigureAwait(false)) { }
                // The registry gate is always taken while already holding the owner lock, never
                // the other way round.
                await registryGate.WaitAsync(cancellation).ConfigureAwait(false);
                try
                {
                    var registryBytes = await RefreshCoverRegistry(cancellation).ConfigureAwait(false);
                    var owner = CoverOwner(ownerId);
                    // Generation and document are checked again after the registry refresh,
                    // because either may have changed while waiting for the gate.
                    var changed = !Current(token) || !receipt.PreviousDocument.Matches(await files.ReadBytes(files.ProfilePath(ownerId), default).ConfigureAwait(false));
                    if (changed) return CoverOperationPresentation.Attach(new CoverOperationResult(CoverOperationStatus.Conflict, receipt, null, "Owner/document request changed before admission."), "Cover.Operation.AdmissionChanged");
                    var existing = owner.Assets.FirstOrDefault(x => x.Id == cover.AssetId);
                    // An existing entry with this asset id must match the cover with the false
                    // flag; otherwise it is a conflict.
                    if (existing is not null && !CoverMatches(existing, cover, false)) return CoverOperationPresentation.Attach(new CoverOperationResult(CoverOperationStatus.Conflict, receipt, null, "New inventory identity is foreign or Retiring."), "Cover.Operation.ForeignInventory");
                    if (registry.Values.Any(x => x.Id != ownerId && x.Assets.Any(a => a.Id == cover.AssetId))) return CoverOperationPresentation.Attach(new CoverOperationResult(CoverOperationStatus.Conflict, receipt, null, "Asset belongs to another owner."), "Cover.Operation.OtherOwner");
                    if (existing is null)
                    {
                        // A copy of the registry gets the owner's asset list with the new asset
                        // appended, and that copy is written back.
                        var updated = new Dictionary<Guid, ProfileRegistration>(registry);
                        updated[ownerId] = owner with { Assets = [.. owner.Assets, new OwnedAsset(cover.AssetId, cover.Sha256, cover.Length, false, null)] };
                        await WriteCoverRegistry(registryBytes, updated).ConfigureAwait(false);
                    }
                    // The owner is read again after the possible write to confirm the admitted
                    // entry really holds the cover.
                    if (!CoverMatches(CoverOwner(ownerId).Assets.FirstOrDefault(x => x.Id == cover.AssetId), cover, false))
                        throw ExceptionPresentation.Attach(new IOException("Admission reopen mismatch."), PresentationText.Text("Cover.Operation.AdmissionReopen", "Admission reopen mismatch."));
                    RememberCover(ownerId, cover);
                }
                finally { registryGate.Release(); }
                await files.At(FileStage.CoverAssetRegistered, path).ConfigureAwait(false);
                // The phase only advances from its default value, so a replayed receipt that is
                // already admitted is not republished.
                if (receipt.Phase == default)
                {
                    var admitted = receipt with { Phase = CoverOperationPhase.AssetAdmitted };
                    await PublishCoverReceipt(receipt, admitted).ConfigureAwait(false);
                    receipt = admitted;
                }
            }
            // Without publication, the result is Admitted and carries the target for a later call.
            if (!publishDocument) return new CoverOperationResult(CoverOperationStatus.Admitted, receipt, target, null);
            cancellation.ThrowIfCancellationRequested(); if (!Current(token)) return CoverOperationPresentation.Attach(new CoverOperationResult(CoverOperationStatus.Conflict, receipt, null, "Superseded before document publication."), "Cover.Operation.SupersededPublication");
            // pg keeps the verified cover file handle open until the method returns; it is null
            // when the receipt has no new cover.
            var g = receipt.NewCover; using var pg = g == null ? null : await VerifyCoverFile(ownerId, g).ConfigureAwait(false);
            await registryGate.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                var regBytes = await RefreshCoverRegistry(cancellation).ConfigureAwait(false);
                var owner = CoverOwner(ownerId);
                var managedWarning = ManagedError(target.Content);
                if (managedWarning != null) return new CoverOperationResult(CoverOperationStatus.Conflict, receipt, null, managedWarning);
                var owned = receipt.NewCover;
                if (owned is not null && !CoverMatches(owner.Assets.FirstOrDefault(x => x.Id == owned.AssetId), owned, false)) return CoverOperationPresentation.Attach(new CoverOperationResult(CoverOperationStatus.Conflict, receipt, null, "Admitted cover ownership changed before reference publication."), "Cover.Operation.PublicationOwnership");
                // The write goes ahead only while the disk holds the previous or the target
                // document and Current(token) still holds. It writes the bytes that were checked
                // against the receipt.
                var write = await files.Write(files.ProfilePath(ownerId), target.FormatVersion,
                    bytes => receipt.TargetDocument.Matches(bytes) || receipt.PreviousDocument.Matches(bytes),
                    () => targetBytes, cancellation, null, false,
                    () => Current(token)).ConfigureAwait(false);
                await files.At(FileStage.CoverDocumentReopen, files.ProfilePath(ownerId)).ConfigureAwait(false);
                var after = await files.ReadBytes(files.ProfilePath(ownerId), default).ConfigureAwait(false);
                // A reread still showing the previous document is a Conflict; any other unexpected
                // content is Unresolved.
                if (!receipt.TargetDocument.Matches(after)) return CoverOperationPresentation.Attach(new CoverOperationResult(receipt.PreviousDocument.Matches(after) ? CoverOperationStatus.Conflict : CoverOperationStatus.Unresolved, receipt, null, $"Document write not verified: {write.Outcome}. {write.Detail}"), "Cover.Operation.DocumentWriteUnverified", write.Outcome.ToString(), PortabilityResultPresentation.For(write));
            }
            finally { registryGate.Release(); }
            // Recovery runs after the registry gate is released but while the owner lock is still
            // held.
            return await RecoverCoverLocked(receipt).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return CoverOperationPresentation.Attach(new CoverOperationResult(CoverOperationStatus.Cancelled, receipt, null, "Receipt and all possible durable assets retained."), "Cover.Operation.CancelledRetained"); }
        catch (Exception failure) when (failure is not OutOfMemoryException) { return CoverOperationPresentation.Attach(new CoverOperationResult(CoverOperationStatus.Unresolved, receipt, null, failure.Message), ExceptionPresentation.For(failure)); }
        finally { operation.Release(); }
    }
}
