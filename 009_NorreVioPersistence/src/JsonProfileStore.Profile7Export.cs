/*
 * Handles the Profile7 export side of the store, and also recovery of an interrupted profile
 * duplicate. Each recovery path reads a JSON receipt left by an earlier attempt and checks the
 * receipt's identity fields. It then compares the bytes now on disk with the hashes and copies the
 * receipt recorded, and only then clears the receipt with a delete that rechecks its bytes. An
 * export destination is captured as a normalized absolute .cvo path plus the SHA-256 of any file
 * already there. That hash later decides whether recovery reports success, rollback or an
 * uncertain outcome, and uncertain results keep their evidence on disk instead of replaying
 * anything.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using SharpCompress.Common;
using SharpCompress.Compressors;
using SharpCompress.Compressors.LZMA;
using SharpCompress.Readers;
using Microsoft.Win32.SafeHandles;

namespace NorreVio.Persistence;

public sealed partial class JsonProfileStore :
    IProfileStore, IProfileAssetStore, IProfileCopyStore, IProfileDuplicateStore,
    IProfile6PortabilityStore, IProfilePortabilityStore, IPortabilityRecoveryObservationStore,
    IProfile6ApplicationStore, IRestorationProfileStore,
    IProfile7ApplicationStore, IProfile7PortabilityStore, IProfile8ApplicationStore,
    IProfile8PortabilityStore
{
    /// <summary>
    /// Decides whether a duplicate whose copy receipt survived was already committed exactly as
    /// prepared. It returns Committed with the decoded profile only when the registration, the
    /// destination profile bytes, the owned asset inventory and each asset's length and SHA-256 all
    /// match the receipt. A missing registration gives NotCommitted, and any mismatch or exception
    /// gives Uncertain, with files and receipt left as they are.
    /// </summary>
    private async Task<ProfileDuplicateWrite> RecoverCompleteDuplicateAsync(
        Guid destinationProfileId,
        int expectedVersion,
        CancellationToken cancellation)
    {
        // Set only once registryGate is acquired, so the finally block releases the gate exactly
        // when this call took it.
        var locked = false;
        try
        {
            try
            {
                byte[] receiptBytes = await files.ReadBytes(Copy7ReceiptPath(destinationProfileId), cancellation).ConfigureAwait(false);
                // Only receipts whose version check against format 1 reports Loaded are read
                // further; anything else turns into an Uncertain result through the catch below.
                if (Representation.VersionStatus(receiptBytes, 1, null, null) != LoadStatus.Loaded)
                {
                    throw new JsonException("Unsupported copy operation receipt.");
                }

                Copy7Receipt receipt = JsonSerializer.Deserialize<Copy7Receipt>(receiptBytes, CvoPackage.Json)
                    ?? throw new JsonException("Null copy operation.");
                // The receipt must name this destination, a non-empty source and a well-formed
                // source hash before any registry state is consulted.
                if (receipt.DestinationProfileId != destinationProfileId
                    || receipt.SourceProfileId == Guid.Empty
                    || !CvoPackage.ValidHash(receipt.SourceSha256))
                {
                    throw new JsonException("Copy operation identity differs.");
                }

                await registryGate.WaitAsync(cancellation).ConfigureAwait(false);
                locked = true;
                // The registry is refreshed after the gate is taken, so the ownership checks below
                // see the stored registry rather than state cached before another operation
                // changed it.
                await RefreshCoverRegistry(cancellation).ConfigureAwait(false);

                // Without a registration the copy was never adopted; the receipt is kept and
                // nothing is registered again.
                if (!registry.TryGetValue(destinationProfileId, out var owner))
                {
                    return new ProfileDuplicateWrite(
                        CommitOutcome.NotCommitted,
                        null,
                        "Unregistered duplicate remains attributable through its exact operation receipt; no blind replay or adoption.");
                }

                if (owner.State != default || receipt.PreparedProfile == null)
                {
                    return new ProfileDuplicateWrite(
                        CommitOutcome.Uncertain,
                        null,
                        "Registration has no matching prepared copy authority.");
                }

                byte[] prepared = Convert.FromBase64String(receipt.PreparedProfile);
                // The prepared bytes in the receipt are the authority: the decoded profile must
                // carry the destination id and the receipt's cover, and the current profile file
                // must be byte-identical to them. Any edit made after the copy therefore yields
                // Uncertain rather than being taken as the copy.
                CompleteApplicationProfile full = CompleteProfilePortability.Decode(prepared, expectedVersion, false);
                bool differs = full.Content.Id != destinationProfileId || full.Cover != receipt.Cover;
                if (!differs)
                {
                    byte[] current = await files.ReadBytes(files.ProfilePath(destinationProfileId), cancellation).ConfigureAwait(false);
                    differs = !current.AsSpan().SequenceEqual(prepared);
                }

                if (differs)
                {
                    return new ProfileDuplicateWrite(
                        CommitOutcome.Uncertain,
                        null,
                        "Current destination differs from exact prepared copy; preserved.");
                }

                ProfileCoverReference? cover = receipt.Cover;
                // Expected inventory is the receipt's audio assets plus, when a cover is recorded,
                // one non-audio asset built from the cover's id, hash and length. For example, two
                // audio files and a cover give three entries, so the registration must list
                // exactly three assets and each of them must be found there.
                OwnedAsset[] expectedAssets = receipt.Audio
                    .Concat(cover is null
                        ? Array.Empty<OwnedAsset>()
                        : [new OwnedAsset(cover.AssetId, cover.Sha256, cover.Length, false, null)])
                    .ToArray();
                if (owner.Assets.Length != expectedAssets.Length
                    || expectedAssets.Any(a => !owner.Assets.Contains(a)))
                {
                    return new ProfileDuplicateWrite(
                        CommitOutcome.Uncertain,
                        null,
                        "Current ownership differs from exact prepared inventory.");
                }

                foreach (OwnedAsset asset in expectedAssets)
                {
                    // The asset whose id equals the receipt cover's id is read from the cover
                    // path; every other asset is read from the profile's audio folder under the
                    // file name OwnedAudio derives from it.
                    string path = receipt.Cover?.AssetId == asset.Id
                        ? CoverPath(destinationProfileId, receipt.Cover)
                        : Path.Combine(files.ProfileDirectory(destinationProfileId), "audio", OwnedAudio.AudioFileName(asset));
                    using (new WindowsFiles.DirectoryPins(path, false))
                    using (FileStream input = WindowsFiles.OpenRead(path, false))
                    {
                        // Length is compared first, so a file of the wrong size is rejected
                        // without hashing; the hash is then compared as the uppercase hex string
                        // Convert.ToHexString produces.
                        bool bytesDiffer = input.Length != asset.Length;
                        if (!bytesDiffer)
                        {
                            byte[] hash = await SHA256.HashDataAsync(input, cancellation).ConfigureAwait(false);
                            bytesDiffer = Convert.ToHexString(hash) != asset.Sha256;
                        }

                        if (bytesDiffer)
                        {
                            return new ProfileDuplicateWrite(
                                CommitOutcome.Uncertain,
                                null,
                                "Copy resource bytes differ; foreign or uncertain data preserved.");
                        }
                    }
                }

                // The receipt is removed only if its bytes still equal those read at the start, so
                // a receipt rewritten in the meantime stays in place.
                await files.DeleteVerified(Copy7ReceiptPath(destinationProfileId),
                    input => DocumentFiles.EqualBytes(input, receiptBytes), true).ConfigureAwait(false);
                return new ProfileDuplicateWrite(
                    CommitOutcome.Committed,
                    full.Content,
                    "Exact already committed copy recognized; no second registration.")
                {
                    Profile7 = full.Profile7,
                    Profile8 = full.Profile8,
                };
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Any failure, including decode errors and unreadable asset files, is reported as
                // Uncertain with its message; only OutOfMemoryException propagates.
                return new ProfileDuplicateWrite(CommitOutcome.Uncertain, null, ex.Message);
            }
        }
        finally
        {
            if (locked)
            {
                registryGate.Release();
            }
        }
    }

    /// <summary>
    /// Export receipts are keyed by operation id in its 32-digit form without hyphens, under
    /// export-operations in the store root.
    /// </summary>
    private string Export7ReceiptPath(Guid operation) =>
        Path.Combine(files.Root, "export-operations", operation.ToString("N") + ".json");

    /// <summary>
    /// Returns the uppercase hex SHA-256 of the file at destination, or null when it does not
    /// exist, while its parent directories are pinned. GetAttributes raises FileNotFoundException
    /// for a missing file before any stream is opened; other exceptions propagate to the caller.
    /// </summary>
    private static async Task<string?> ExportDestinationHash(string destination, CancellationToken cancellation)
    {
        using var parents = new WindowsFiles.DirectoryPins(destination, false);
        try
        {
            File.GetAttributes(destination);
            using FileStream input = WindowsFiles.OpenRead(destination, false);
            byte[] hash = await SHA256.HashDataAsync(input, cancellation).ConfigureAwait(false);
            return Convert.ToHexString(hash);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the receipt and returns its encoded bytes. When previous is null the write is
    /// requested as a new document; otherwise it may replace only a file still equal to previous.
    /// The file is read back and compared byte for byte whatever the write outcome reported, and a
    /// mismatch throws an IOException that names that outcome.
    /// </summary>
    private async Task<byte[]> WriteExport7Receipt(Export7Receipt receipt, byte[]? previous, CancellationToken cancellation)
    {
        byte[] bytes = EncodeExport7Receipt(receipt);
        DocumentWrite result = await files.Write(
            Export7ReceiptPath(receipt.OperationId),
            receipt.FormatVersion,
            b => previous != null && b.AsSpan().SequenceEqual(previous),
            () => bytes,
            cancellation,
            null,
            previous == null,
            null,
            null,
            null,
            null).ConfigureAwait(false);

        byte[] written = await files.ReadBytes(Export7ReceiptPath(receipt.OperationId), cancellation).ConfigureAwait(false);
        if (!written.AsSpan().SequenceEqual(bytes))
        {
            string outcome = result.Outcome.ToString();
            throw ExceptionPresentation.Attach(
                new IOException("Export operation receipt was not verified: " + outcome),
                PresentationText.Text(
                    "Portability.Export.ReceiptUnverified",
                    "Export operation receipt was not verified: " + outcome,
                    new object[] { outcome }));
        }

        return bytes;
    }

    /// <summary>
    /// Validates and normalizes an export target before the export runs, and records what is there
    /// now. The path must be fully qualified and end in .cvo in any letter case. The returned
    /// previous hash is null when no file exists, which the destination-based ExportAsync overload
    /// turns into overwrite being false.
    /// </summary>
    public async Task<ProfileExportDestination> CaptureProfile7ExportDestinationAsync(
        string destination, CancellationToken cancellation = default)
    {
        if (!Path.IsPathFullyQualified(destination)
            || !destination.EndsWith(".cvo", StringComparison.OrdinalIgnoreCase))
        {
            throw ExceptionPresentation.Attach(
                new ArgumentException("An absolute .cvo destination is required."),
                PresentationText.Text(
                    "Portability.Export.DestinationRequired",
                    "An absolute .cvo destination is required.",
                    Array.Empty<object>()));
        }

        // GetFullPath collapses segments such as .. so that the hash and the later receipt refer
        // to one canonical path.
        destination = Path.GetFullPath(destination);
        string? previousSha256 = await ExportDestinationHash(destination, cancellation).ConfigureAwait(false);
        return new ProfileExportDestination(destination, previousSha256);
    }

    public Task<Profile7ExportWrite> ExportAsync(
        Profile7Document source, string destination, bool overwrite,
        Func<bool> approveSource, ExportWithoutCoverConfirmation? exportWithoutCover = null,
        IProgress<ProfilePortabilityProgress>? progress = null, CancellationToken cancellation = default) =>
        Export7CoreAsync(source, destination, overwrite, approveSource, exportWithoutCover, progress, cancellation, null);

    /// <summary>
    /// Overwrite is derived from the captured state: a destination that held a file at capture time
    /// is exported with overwrite permitted, and the captured destination is passed on to the core.
    /// </summary>
    public Task<Profile7ExportWrite> ExportAsync(
        Profile7Document source, ProfileExportDestination destination,
        Func<bool> approveSource, ExportWithoutCoverConfirmation? exportWithoutCover = null,
        IProgress<ProfilePortabilityProgress>? progress = null, CancellationToken cancellation = default) =>
        Export7CoreAsync(
            source,
            destination.Path,
            destination.PreviousSha256 != null,
            approveSource,
            exportWithoutCover,
            progress,
            cancellation,
            destination);

    /// <summary>
    /// Reconciles an export that was interrupted after its receipt was written, using only the
    /// receipt and the files now on disk. It does not re-run the export. It either finishes a
    /// published package or restores the replaced destination, then removes the temporary and the
    /// receipt; otherwise it reports Uncertain and leaves the evidence in place.
    /// </summary>
    public async Task<Profile7ExportWrite> RecoverProfile7ExportAsync(
        Guid operationId, CancellationToken cancellation = default)
    {
        try
        {
            if (!Profile7PortabilityEnabled || operationId == Guid.Empty)
            {
                throw ExceptionPresentation.Attach(
                    new ArgumentException("Exact enabled export operation required."),
                    PresentationText.Text(
                        "Portability.Export.RecoveryRequired",
                        "Exact enabled export operation required.",
                        Array.Empty<object>()));
            }

            byte[] receiptBytes = await files.ReadBytes(Export7ReceiptPath(operationId), cancellation).ConfigureAwait(false);
            Export7Receipt receipt = DecodeExport7Receipt(receiptBytes);
            // The receipt must be internally consistent before any file is touched. In particular,
            // the temporary path must be exactly the destination followed by the operation id and
            // .tmp, so cleanup deletes only the temporary this operation named.
            if (receipt.OperationId != operationId
                || receipt.ProfileId == Guid.Empty
                || receipt.Revision < 0L
                || !CvoPackage.ValidHash(receipt.SourceSha256)
                || !Path.IsPathFullyQualified(receipt.Destination)
                || !receipt.Destination.EndsWith(".cvo", StringComparison.OrdinalIgnoreCase)
                || receipt.Temporary != receipt.Destination + "." + operationId.ToString("N") + ".tmp"
                || (receipt.ArchiveSha256 != null && !CvoPackage.ValidHash(receipt.ArchiveSha256)))
            {
                throw ExceptionPresentation.Attach(
                    new JsonException("Invalid export receipt identity."),
                    PresentationText.Text(
                        "Portability.Export.InvalidReceipt",
                        "Invalid export receipt identity.",
                        Array.Empty<object>()));
            }

            string? actual = await ExportDestinationHash(receipt.Destination, cancellation).ConfigureAwait(false);
            // The replaced destination is expected beside the temporary, with a .previous suffix.
            string priorPath = receipt.Temporary + ".previous";
            string? prior;
            try
            {
                prior = await ExportDestinationHash(priorPath, cancellation).ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                // An IOException while hashing the .previous file is reported as Uncertain under
                // its own presentation key, before any cleanup runs.
                return PortabilityResultPresentation.Export7(
                    new Profile7ExportWrite(
                        Profile7ExportStatus.Uncertain,
                        null,
                        null,
                        null,
                        "Prior destination evidence cannot be inspected: " + ex.Message)
                    {
                        OperationId = operationId,
                    },
                    "Portability.Export.PriorInspectionFailed",
                    new object[] { ExceptionPresentation.For(ex) });
            }

            // Worked cases: an archive hash was recorded and the destination hashes to it, giving
            // Success; the destination still matches the hash captured before export, including
            // both being null when there was no file and still is none, giving NotCommitted; the
            // destination is gone but .previous is present, giving NotCommitted; any other content
            // gives Uncertain.
            Profile7ExportStatus status =
                receipt.ArchiveSha256 != null && actual == receipt.ArchiveSha256 ? Profile7ExportStatus.Success
                : actual == receipt.PreviousSha256 || (actual == null && prior != null) ? Profile7ExportStatus.NotCommitted
                : Profile7ExportStatus.Uncertain;
            // A .previous file whose hash is not the one captured before export is not this
            // operation's backup, so the result drops to Uncertain and that file is left
            // untouched.
            if (prior != null && prior != receipt.PreviousSha256)
            {
                status = Profile7ExportStatus.Uncertain;
            }

            if (status != Profile7ExportStatus.Uncertain)
            {
                // A published package is finished (the replaced destination goes); an unpublished one is rolled back
                // (the replaced destination returns). The attempt's temporary and its receipt go either way.
                if (prior != null && status == Profile7ExportStatus.NotCommitted && actual == null)
                {
                    File.Move(priorPath, receipt.Destination);
                }
                else if (prior != null)
                {
                    File.Delete(priorPath);
                }

                if (File.Exists(receipt.Temporary))
                {
                    File.Delete(receipt.Temporary);
                }

                // If the receipt cannot be deleted with its bytes unchanged, the file moves above
                // still stand, but the result becomes Uncertain so the operation is not reported
                // as closed.
                DocumentWrite cleared = await files.DeleteVerified(Export7ReceiptPath(operationId),
                    input => DocumentFiles.EqualBytes(input, receiptBytes), true).ConfigureAwait(false);
                if (cleared.Outcome != CommitOutcome.Committed)
                {
                    status = Profile7ExportStatus.Uncertain;
                }
            }

            // Only Success reports the destination path. An Uncertain outcome that leaves a
            // .previous file in place names that path both in the message and as the presentation
            // argument.
            return PortabilityResultPresentation.Export7(
                new Profile7ExportWrite(
                    status,
                    status == Profile7ExportStatus.Success ? receipt.Destination : null,
                    null,
                    receipt.OmittedCover,
                    status == Profile7ExportStatus.Uncertain
                        ? "Physical destination reconciled; retained attempt evidence is not replay authority."
                            + (prior != null ? " Prior destination remains at " + priorPath + "." : "")
                        : "Physical destination reconciled; the interrupted export was "
                            + (status == Profile7ExportStatus.Success ? "finished." : "rolled back."))
                {
                    OperationId = operationId,
                },
                prior != null && status == Profile7ExportStatus.Uncertain ? "Portability.Export.ReconciledWithPrior" : "Portability.Export.Reconciled",
                prior != null && status == Profile7ExportStatus.Uncertain ? new object[] { priorPath } : Array.Empty<object>());
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Failures anywhere above, including File.Move or File.Delete during cleanup, become
            // Uncertain results that carry the operation id.
            return PortabilityResultPresentation.Export7(
                new Profile7ExportWrite(Profile7ExportStatus.Uncertain, null, null, null, ex.Message)
                {
                    OperationId = operationId,
                },
                ExceptionPresentation.For(ex));
        }
    }

    /// <summary>
    /// Maps the package layer's cover omission to the public contract, returning null when nothing
    /// was omitted. The five named reasons map one to one. Any other reason becomes
    /// CodecUnresponsive when the codec failure was a timeout or a worker exit, and DecoderFailure
    /// otherwise; the notice and worker operation id are carried over.
    /// </summary>
    private static CoverOmission? PublicOmission(CvoCoverOmission? omitted)
    {
        if (omitted is null)
        {
            return null;
        }

        CoverOmissionReason reason = omitted.Reason switch
        {
            CvoCoverOmissionReason.Missing => CoverOmissionReason.Missing,
            CvoCoverOmissionReason.LengthMismatch => CoverOmissionReason.LengthMismatch,
            CvoCoverOmissionReason.HashMismatch => CoverOmissionReason.HashMismatch,
            CvoCoverOmissionReason.InvalidPng => CoverOmissionReason.InvalidPng,
            CvoCoverOmissionReason.CodecUnavailable => CoverOmissionReason.CodecUnavailable,
            _ => omitted.CodecFailure is CoverFailure.TimedOut or CoverFailure.WorkerExited
                ? CoverOmissionReason.CodecUnresponsive
                : CoverOmissionReason.DecoderFailure,
        };

        return PortabilityResultPresentation.Omission(
            new CoverOmission(reason, omitted.Notice, omitted.WorkerOperationId),
            PresentationText.Text("Package.Cover.Omitted", omitted.Notice, new object[] { omitted.Presentation }));
    }

    /// <summary>
    /// Profile7 staging is the shared complete-import path, with format version 7 passed as the
    /// last argument.
    /// </summary>
    public Task<Profile7ImportStage> StageProfile7ImportAsync(
        string packagePath,
        Func<ImportCandidate, CancellationToken, Task<ImmutableArray<ImportDiagnostic>>>? validateRequired,
        IProgress<ProfilePortabilityProgress>? progress = null,
        CancellationToken cancellation = default) =>
        StageCompleteImportAsync(packagePath, validateRequired, progress, cancellation, 7);
}
