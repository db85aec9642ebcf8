/*
 * Manages candidate storage on disk: where candidate files live, how the index and each candidate
 * document are read once on first use, and how they are rewritten under exact-bytes checks. It
 * also removes retired candidates in the background. Reads pin parent directories and open files
 * through WindowsFiles, and reads of owned candidate files are counted in candidateReads through
 * leases. Here importCandidates and candidateDurableBytes are updated under lifetimeGate, at
 * initial load and after a committed write. Export receipts are also decoded here, and optional
 * omission text is attached only when it proves to belong to the receipt.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using Microsoft.Win32.SafeHandles;
using SharpCompress.Archives.Rar;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompress.Compressors.BZip2;
using SharpCompress.Compressors.LZMA;
using SharpCompress.Readers;
using SharpCompress.Readers.GZip;
using SharpCompress.Readers.Tar;
using SharpCompress.Readers.Zip;
using SharpCompress.Writers;
using SharpCompress.Writers.Tar;
using SharpCompress.Writers.Zip;
using TarCompressionType = SharpCompress.Common.CompressionType;

namespace NorreVio.Persistence;

public sealed partial class JsonProfileStore : IProfileStore, IProfileAssetStore, IProfileCopyStore, IProfileDuplicateStore, IProfile6PortabilityStore, IProfilePortabilityStore, IPortabilityRecoveryObservationStore, IProfile6ApplicationStore, IRestorationProfileStore, IProfile7ApplicationStore, IProfile7PortabilityStore, IProfile8ApplicationStore, IProfile8PortabilityStore
{
    /// <summary>
    /// Representation.VersionStatus must report Loaded for the receipt bytes; any other status is
    /// thrown as JsonException with presentation text attached.
    /// </summary>
    private static Export7Receipt DecodeExport7Receipt(byte[] bytes)
    {
        switch (Representation.VersionStatus(bytes, 2, 1))
        {
            case LoadStatus.Loaded:
                break;
            default:
                throw ExceptionPresentation.Attach(new JsonException("Unsupported export receipt."),
                    PresentationText.Text("Portability.Export.UnsupportedReceipt", "Unsupported export receipt."));
        }
        using JsonDocument document = JsonDocument.Parse(bytes);
        int version = document.RootElement.GetProperty("formatVersion").GetInt32();
        // Format-1 receipts may not carry the presentation member at all, so its presence is
        // rejected outright rather than ignored.
        if (version == 1 && document.RootElement.TryGetProperty("omissionPresentation", out _))
            throw ExceptionPresentation.Attach(
                new JsonException("Historical export receipts have no presentation metadata member."),
                PresentationText.Text("Portability.Export.HistoricalReceiptClosed",
                    "Historical export receipts have no presentation metadata member."));
        Export7Receipt receipt = JsonSerializer.Deserialize<Export7Receipt>(bytes, CvoPackage.Json)
            ?? throw ExceptionPresentation.Attach(new JsonException("Null export receipt."),
                PresentationText.Text("Portability.Export.NullReceipt", "Null export receipt."));
        // The presentation is optional. Unless the receipt is format 2, records an omission detail
        // and has a non-null presentation, it is returned just as deserialized.
        if (receipt.FormatVersion != 2 || receipt.OmittedCover?.Detail is null ||
            receipt.OmissionPresentation is not { ValueKind: not JsonValueKind.Null } presentation)
            return receipt;
        // Any lookup failure below, such as KeyNotFoundException from a missing property or
        // InvalidOperationException from a value of the wrong kind, is reported, and the receipt
        // is still returned without presentation.
        try
        {
            // The presentation must fit the UTF-8 byte budget, declare its own format version 1
            // and carry the hash of the canonical receipt. Presentation copied from another
            // receipt therefore fails the hash and is only reported.
            if (System.Text.Encoding.UTF8.GetByteCount(presentation.GetRawText()) > ExportPresentationBudget ||
                presentation.GetProperty("formatVersion").GetInt32() != 1 ||
                presentation.GetProperty("receiptSha256").GetString() != CvoPackage.Hash(
                    CanonicalExport7Receipt(receipt)))
            {
                StoredDiagnosticPresentation.Report();
                return receipt;
            }
            int budget = 0;
            PresentationText? expected = StoredDiagnosticPresentation.DecodeNode(
                presentation.GetProperty("message"), 0, ref budget) as PresentationText;
            // The decoded message must be a PresentationText whose canonical text equals the
            // omission detail; only then is it attached through Omission.
            if (expected is null || expected.Canonical != receipt.OmittedCover.Detail)
            {
                StoredDiagnosticPresentation.Report();
                return receipt;
            }
            PortabilityResultPresentation.Omission(receipt.OmittedCover, expected);
        }
        catch (Exception error) when (error is InvalidOperationException or
                                      KeyNotFoundException or FormatException or ArgumentException or OverflowException)
        {
            StoredDiagnosticPresentation.Report();
        }
        return receipt;
    }

    /// <summary>
    /// Candidate files live under files.Root: the index in import-candidates.json and each
    /// candidate in the imports folder under its id in N format, 32 hex digits with no hyphens.
    /// </summary>
    private string CandidateIndexPath => Path.Combine(files.Root, "import-candidates.json");
    private string CandidateDirectory(Guid id)
    {
        if (id == Guid.Empty) throw new ArgumentException("Empty import identity.");
        return Path.Combine(files.Root, "imports", id.ToString("N"));
    }
    private string CandidatePath(Guid id) => Path.Combine(CandidateDirectory(id), "candidate.json");
    /// <summary>
    /// Two audio path forms: one names the file from a stored OwnedAsset, the other from an asset
    /// id and format. Both resolve into the candidate's audio folder.
    /// </summary>
    private string CandidateAssetPath(Guid id, OwnedAsset asset) =>
        Path.Combine(CandidateDirectory(id), "audio", OwnedAudio.AudioFileName(asset));
    private string CandidateAssetPath(Guid id, Guid asset, ManagedAudioFormat format) =>
        Path.Combine(CandidateDirectory(id), "audio", ManagedAudioPath.FileName(asset, format));
    /// <summary>
    /// Cover images are named by the cover asset id with a .png suffix inside the candidate's
    /// images folder.
    /// </summary>
    private string CandidateCoverPath(Guid id, ProfileCoverReference cover) =>
        Path.Combine(CandidateDirectory(id), "images", cover.AssetId.ToString("N") + ".png");

    /// <summary>
    /// Starts background removal of a retired candidate's files and its index membership,
    /// coalescing repeated requests. A call made while a task is already queued only adds the id to
    /// candidateCleanupAgain, and that makes the running loop start over with a fresh record.
    /// </summary>
    private void ScheduleCandidateCleanup(Guid id)
    {
        lock (lifetimeGate)
        {
            // Cleanup goes ahead only for a ProfileRetired candidate whose audio is not yet
            // retired or, for formats 3 to 5, whose cover is not yet retired. For example, format
            // 4 with AudioRetired true and CoverRetired false proceeds, while format 2 with
            // AudioRetired true returns here.
            if (!importCandidates.TryGetValue(id, out StoredImportCandidate? record) ||
                (record.AudioRetired &&
                 (record.FormatVersion is not (3 or 4 or 5) || record.CoverRetired)) ||
                record.Phase is not ImportCandidatePhase.ProfileRetired)
                return;
            if (!candidateCleanupQueued.Add(id))
            {
                candidateCleanupAgain.Add(id);
                return;
            }
        }
        // The work runs on the thread pool outside the gates; lifetimeGate is taken only briefly
        // at the top of each pass to clear the again mark and read the record.
        Task cleanup = Task.Run(async () =>
        {
            bool clean = false;
            try
            {
                while (true)
                {
                    StoredImportCandidate? record;
                    lock (lifetimeGate)
                    {
                        // Clearing the mark before reading the record means any request arriving
                        // after this point is seen by the checks below and forces another pass.
                        candidateCleanupAgain.Remove(id);
                        if (!importCandidates.TryGetValue(id, out record)) return;
                    }
                    string directory = CandidateDirectory(id);
                    bool hasInventory = record.Assets.Length != 0 || record.CoverAsset is not null;
                    OwnedAsset[] referenceAudio = record.Assets.Length == 0
                        ? [] : record.Assets;
                    ImmutableHashSet<string> ignoredChildren = ImmutableHashSet.CreateRange(StringComparer.Ordinal,
                        OwnedCandidateTemporaryNames().Append(Path.GetFileName(directory)));
                    ImmutableArray<string> ownedAudio = referenceAudio.Select(OwnedAudio.AudioFileName).ToImmutableArray();
                    ImmutableArray<string> ignoredAudio = [.. ignoredChildren];
                    // The first removal anchors on candidate.json and passes the owned audio names
                    // and the temporary names to ignore. checkCancellation reports a new request,
                    // and a false result restarts the pass only when such a request has arrived;
                    // otherwise the loop carries on.
                    if (!await files.RemoveAnchoredDurableTree(directory,
                        CandidatePath(id), ownedAudio, ignoredAudio,
                        checkCancellation: () => Volatile.Read(ref candidateCleanupAgain).Contains(id)) &&
                        Volatile.Read(ref candidateCleanupAgain).Contains(id)) continue;
                    string images = Path.Combine(directory, "images");
                    if (Directory.Exists(images))
                    {
                        await files.EnsureComplete(images).ConfigureAwait(false);
                        // A recorded cover that does not match the stored cover, or whose file is
                        // gone, ends the loop with break, so membership is left in place and clean
                        // stays false.
                        if (record.CoverAsset is not null &&
                            (!CoverMatches(record.CoverAsset, record.Cover) ||
                             !File.Exists(CandidateCoverPath(id, record.Cover)))) break;
                        ImmutableArray<string> ownedImages = record.Cover is null && record.CoverAsset is null
                            ? [] : [record.Cover!.AssetId.ToString("N") + ".png"];
                        // The images folder is removed with import-candidate-recovery.json in the
                        // candidate directory as its anchor path, and at most the one cover PNG is
                        // passed as owned.
                        if (!await files.RemoveAnchoredDurableTree(images,
                            Path.Combine(directory, "import-candidate-recovery.json"), ownedImages, ignoredChildren,
                            checkCancellation: () => Volatile.Read(ref candidateCleanupAgain).Contains(id)) &&
                            Volatile.Read(ref candidateCleanupAgain).Contains(id)) continue;
                    }
                    if (Volatile.Read(ref candidateCleanupAgain).Contains(id)) continue;
                    // Membership is removed from the index before the final directory removal,
                    // which passes no owned names.
                    await RemoveCandidateMembership(id).ConfigureAwait(false);
                    if (!await files.RemoveAnchoredDurableTree(directory,
                        CandidatePath(id), [],
                        [.. OwnedCandidateTemporaryNames()],
                        checkCancellation: () => Volatile.Read(ref candidateCleanupAgain).Contains(id)) &&
                        Volatile.Read(ref candidateCleanupAgain).Contains(id)) continue;
                    // A request that arrived during the last step restarts the pass; only a pass
                    // that reaches the end without one sets clean.
                    if (Volatile.Read(ref candidateCleanupAgain).Contains(id)) continue;
                    clean = true;
                    return;
                }
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // Failures are passed to Diagnose with the retained directory rather than thrown,
                // so the task does not fault except on out-of-memory.
                Diagnose("Import candidate " + id.ToString("D") + " cleanup retained " + CandidateDirectory(id) + ": " + error.Message);
            }
            finally
            {
                // Clears both the queued and again marks for this id on every exit, so a later
                // ScheduleCandidateCleanup call can start a new task.
                lock (lifetimeGate)
                {
                    candidateCleanupQueued.Remove(id);
                    candidateCleanupAgain.Remove(id);
                    if (!clean) candidateCleanupAgain.Remove(id);
                }
            }
        });
        // The task is added to assetWork before its removal continuation is attached, so the
        // removal can never run ahead of the add; ExecuteSynchronously runs that removal on the
        // completing thread.
        lock (lifetimeGate) assetWork.Add(cleanup);
        cleanup.ContinueWith(completed => { lock (lifetimeGate) assetWork.Remove(completed); },
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// Serves a cover read only for an exact snapshot: the same revision, phase Ready or Open, and
    /// a CompleteProfile whose encoding matches the stored one byte for byte. Any difference throws
    /// IOException.
    /// </summary>
    internal async Task<Stream> OpenImportCoverReadAsync(ImportCandidate snapshot,
        CancellationToken cancellation = default)
    {
        await candidateGate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            await InitializeCandidates(cancellation).ConfigureAwait(false);
            if (!importCandidates.TryGetValue(snapshot.Id, out StoredImportCandidate? current) ||
                current.Revision != snapshot.Revision ||
                current.Phase is not (ImportCandidatePhase.Ready or ImportCandidatePhase.Open) ||
                snapshot.CompleteProfile is not { } snapshotProfile ||
                current.CompleteProfile is not { } exactProfile ||
                !CompleteProfilePortability.Encode(snapshotProfile, true)
                    .AsSpan().SequenceEqual(CompleteProfilePortability.Encode(exactProfile, true)))
                throw new IOException("Exact pending Candidate3 snapshot required.");
            return await OpenCandidateCoverRead(current, cancellation).ConfigureAwait(false);
        }
        finally { candidateGate.Release(); }
    }

    // Cover identity is bound to the candidate target/cover pair; proven bytes remain live until the reader is disposed.
    private async Task<Stream> OpenCandidateCoverRead(StoredImportCandidate record, CancellationToken cancellation)
    {
        if (record.Cover is not { } cover || !CoverMatches(record.CoverAsset, cover))
            throw new IOException("Exact candidate cover ownership is unavailable.");
        (Guid CandidateId, Guid AudioId) key = (record.Id, cover.AssetId);
        IDisposable? lease = null;
        IDisposable? parents = null;
        FileStream? input = null;
        try
        {
            lock (lifetimeGate)
            {
                // The lease counts this read under the candidate id and cover asset id before any
                // file is touched, so the count is already held while the bytes are checked.
                candidateReads[key] = checked(candidateReads.GetValueOrDefault(key) + 1);
                lease = new CandidateReadLease(this, key);
                RememberCover(record.Document.Id, cover);
            }
            string path = CandidateCoverPath(record.Id, cover);
            files.CheckPath(path);
            parents = new WindowsFiles.DirectoryPins(path);
            input = WindowsFiles.OpenRead(path);
            if (input.Length != cover.Length ||
                Convert.ToHexString(await SHA256.HashDataAsync(input, cancellation).ConfigureAwait(false)) != cover.Sha256)
                throw new IOException("Candidate cover differs from its exact owned inventory.");
            input.Position = 0;
            // The whole cover is read into memory for the PNG check; the checked cast throws
            // OverflowException for a length above int.MaxValue.
            byte[] bytes = new byte[checked((int)cover.Length)];
            await input.ReadExactlyAsync(bytes, cancellation).ConfigureAwait(false);
            if (!ManagedCoverPng.Verify(bytes, cover.PixelWidth, cover.PixelHeight))
                throw new IOException("Candidate cover PNG envelope differs from metadata.");
            input.Position = 0;
            // On success the returned stream takes over the file, lease and pins, so they are
            // released when the caller disposes it; on any failure the catch disposes all three
            // and rethrows.
            Stream result = new LeasedReadStream(input, lease, parents);
            return result;
        }
        catch { input?.Dispose(); parents?.Dispose(); lease?.Dispose(); throw; }
    }

    /// <summary>
    /// Rereads the registry from disk and replaces the cached dictionary, keeping the file's
    /// handles in retained when it is given. A missing registry file is accepted only while the
    /// cached registry is empty, and then yields an empty registry and empty bytes. A known
    /// non-empty registry that has vanished throws IOException instead.
    /// </summary>
    private async Task<byte[]> RefreshCandidateRegistry7(CancellationToken cancellation, List<IDisposable>? retained = null)
    {
        byte[] registryBytes;
        try { registryBytes = await ReadCandidateProof(files.RegistryPath, cancellation, retained).ConfigureAwait(false); }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            if (registry!.Count != 0) throw new IOException("Previously known Registry1 authority is missing; candidates remain preserved.", error);
            lock (lifetimeGate) { registry = []; registryInitialized = true; registryError = null; }
            return Array.Empty<byte>();
        }
        ProfileRegistry next = RegistryRepresentation.Decode(registryBytes);
        lock (lifetimeGate)
        {
            registry = next.Profiles.ToDictionary(p => p.Id);
            registryInitialized = true;
            registryError = null;
        }
        return registryBytes;
    }
    /// <summary>
    /// Reads a file whole with no size limit. When retained is supplied, the directory pins and
    /// open handle are moved into it and the locals are nulled, so the finally block leaves them
    /// open for the caller to dispose.
    /// </summary>
    private async Task<byte[]> ReadCandidateProof(string path, CancellationToken cancellation,
        List<IDisposable>? retained)
    {
        files.CheckPath(path);
        WindowsFiles.DirectoryPins? parents = null;
        FileStream? input = null;
        try
        {
            parents = new WindowsFiles.DirectoryPins(path);
            input = WindowsFiles.OpenRead(path);
            using MemoryStream bytes = new();
            await input.CopyToAsync(bytes, cancellation).ConfigureAwait(false);
            if (retained is not null)
            {
                retained.Add(parents);
                retained.Add(input);
                parents = null;
                input = null;
            }
            return bytes.ToArray();
        }
        finally { input?.Dispose(); parents?.Dispose(); }
    }

    /// <summary>
    /// Candidate metadata reads are capped at 32 MiB, 33,554,432 bytes, checked against the file
    /// length before reading; a file of exactly that size is allowed.
    /// </summary>
    private async Task<byte[]> ReadCandidateBytes(string path, CancellationToken cancellation)
    {
        files.CheckPath(path);
        using WindowsFiles.DirectoryPins parents = new(path);
        using FileStream input = WindowsFiles.OpenRead(path);
        if (input.Length > 32 * 1024 * 1024)
            throw new PackageException(ImportIssue.MetadataLimit, "Candidate metadata exceeds 32 MiB.");
        using MemoryStream bytes = new();
        await input.CopyToAsync(bytes, cancellation).ConfigureAwait(false);
        return bytes.ToArray();
    }

    /// <summary>
    /// Loads the index and the candidate documents once. The flag has no locking of its own, so
    /// callers serialize through candidateGate, as DiscoverImportCandidatesAsync,
    /// OpenImportCoverReadAsync and CopyCandidateAudioAsync do.
    /// </summary>
    private async Task InitializeCandidates(CancellationToken cancellation)
    {
        if (candidatesInitialized) return;
        try
        {
            byte[] bytes;
            // A missing index file or directory means there are no candidates yet, and
            // initialization completes with nothing loaded.
            try { bytes = await ReadCandidateBytes(CandidateIndexPath, cancellation).ConfigureAwait(false); }
            catch (FileNotFoundException) { candidatesInitialized = true; return; }
            catch (DirectoryNotFoundException) { candidatesInitialized = true; return; }
            if (Representation.VersionStatus(bytes, 1) != LoadStatus.Loaded)
                throw new JsonException("Unsupported candidate catalog version.");
            ImportCandidateIndex index = JsonSerializer.Deserialize<ImportCandidateIndex>(bytes, CvoPackage.Json)
                ?? throw new JsonException("Null candidate catalog.");
            // The membership list must be present with no empty or repeated ids. For example, ids
            // A, B, A give a distinct count of 2 against a length of 3, and the whole catalog is
            // rejected.
            if (index.Candidates is null || index.Candidates.Any(id => id == Guid.Empty) ||
                index.Candidates.Distinct().Count() != index.Candidates.Length)
                throw new JsonException("Invalid candidate catalog membership.");
            List<(Guid Id, StoredImportCandidate Candidate, byte[] Bytes)> loaded = [];
            HashSet<Guid> targetIds = [];
            List<ImportDiagnostic> loadIssues = [];
            foreach (Guid id in index.Candidates)
            {
                try
                {
                    byte[] durable = await ReadCandidateBytes(CandidatePath(id), cancellation).ConfigureAwait(false);
                    StoredImportCandidate candidate = DecodeCandidate(durable);
                    if (candidate.Id != id) throw new JsonException("Candidate identity differs from catalog.");
                    // When two entries target the same profile id, the first one loaded keeps it
                    // and the later one is reported unavailable.
                    if (!targetIds.Add(candidate.Document.Id))
                        throw new JsonException("Duplicate candidate target identity.");
                    loaded.Add((id, candidate, durable));
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception error) when (error is not OutOfMemoryException)
                {
                    // A bad candidate becomes a diagnostic but keeps its place in candidateIds, so
                    // it stays in the index while being absent from importCandidates.
                    loadIssues.Add(new(ImportIssue.CandidateMetadata,
                        "Candidate " + id + " is preserved but unavailable: " + error.Message,
                        ImportSeverity.Warning));
                }
            }
            // The shared maps are filled only after every candidate has been read, so a
            // cancellation part-way through adds nothing and the next call starts again with the
            // flag still unset.
            lock (lifetimeGate)
            {
                foreach (var item in loaded)
                {
                    importCandidates.Add(item.Id, item.Candidate);
                    candidateDurableBytes.Add(item.Id, item.Bytes);
                }
            }
            candidateIds = index.Candidates;
            candidateLoadDiagnostics.AddRange(loadIssues);
            candidatesInitialized = true;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Any other failure of the index itself is kept in candidateIndexError and still marks
            // initialization done, so it is not retried; only cancellation leaves the flag unset.
            candidateIndexError = error.Message;
            candidatesInitialized = true;
        }
    }
    /// <summary>
    /// Persists one candidate as a compare-and-swap against its exact previous bytes, then updates
    /// the in-memory record and byte cache.
    /// </summary>
    private async Task<DocumentWrite> WriteCandidate(StoredImportCandidate record,
        CancellationToken cancellation = default, bool create = false)
    {
        // Formats that need a composition that is not enabled are refused with an Unknown outcome
        // before anything is serialized.
        if (record.ProfileVersion == 8 && !Profile8PortabilityEnabled) return PortabilityResultPresentation.
            Document(new(CommitOutcome.Unknown,
            "Profile8 portability composition is not enabled."), "Portability.Import.Profile8Disabled");
        if (record.FormatVersion == 3 && !Profile7PortabilityEnabled) return PortabilityResultPresentation.
            Document(new(CommitOutcome.Unknown,
            "Profile7 portability composition is not enabled."), "Portability.Import.Profile7Disabled");
        if (record.FormatVersion == 2 && !Profile6PortabilityEnabled) return PortabilityResultPresentation.
            Document(new(CommitOutcome.Unknown,
            "Profile6 portability composition is not enabled."), "Portability.Import.Profile6Disabled");
        // The JSON is shaped per format version: version 1 loses preparedProfileFormatVersion,
        // versions other than 3 to 5 lose both cover members, and version 5 gains
        // profileFormatVersion 8 and a diagnostic presentation.
        JsonObject jsonObject = JsonSerializer.SerializeToNode(record, CvoPackage.Json)!.AsObject();
        if (record.FormatVersion == 1) jsonObject.Remove("preparedProfileFormatVersion");
        if (record.FormatVersion is not (3 or 4 or 5)) { jsonObject.Remove("coverAsset"); jsonObject.Remove("coverRetired"); }
        if (record.FormatVersion == 5)
        {
            jsonObject["profileFormatVersion"] = 8;
            jsonObject["diagnosticPresentation"] = StoredDiagnosticPresentation.Encode(record);
        }
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(jsonObject, CvoPackage.Json);
        // A document over 32 MiB that has a presentation loses the presentation and is serialized
        // again; the limit is checked once more afterwards because that may not be enough.
        if (bytes.Length > 32 * 1024 * 1024 && jsonObject.Remove("diagnosticPresentation"))
        {
            StoredDiagnosticPresentation.Report();
            bytes = JsonSerializer.SerializeToUtf8Bytes(jsonObject, CvoPackage.Json);
        }
        // Decoding the new bytes first makes a document that would not load back throw here,
        // before the disk is touched.
        DecodeCandidate(bytes);
        if (bytes.Length > 32 * 1024 * 1024)
            return PortabilityResultPresentation.
                Document(new(CommitOutcome.Unknown, "Candidate metadata exceeds 32 MiB."), "Portability.Import.MetadataLimit");
        // An update without cached durable bytes is refused; only create may go ahead without
        // them.
        candidateDurableBytes.TryGetValue(record.Id, out byte[]? expected);
        if (!create && expected is null)
            return PortabilityResultPresentation.Document(
                new(CommitOutcome.Unknown, "Exact durable candidate authority is unavailable."),
                "Portability.Import.DurableAuthorityUnavailable");
        // The on-disk file is accepted as the previous version only if it decodes to this
        // candidate and equals the cached bytes exactly. Unless creating, the last callback also
        // rechecks the file by hash, so a file changed since it was cached is not treated as
        // current.
        DocumentWrite result = await files.Write(
            CandidatePath(record.Id), record.FormatVersion,
            previous => DecodeCandidate(previous).Id == record.Id && expected is not null &&
                previous.AsSpan().SequenceEqual(expected),
            () => bytes, cancellation, expected is null ? null : DecodeCandidate(expected).FormatVersion, create,
            () => create || CandidateBytesCurrent(record.Id, expected)).ConfigureAwait(false);
        // The caches move only on commit, so they match what is durably on disk for the next
        // compare.
        if (result.Outcome == CommitOutcome.Committed)
            lock (lifetimeGate)
            {
                importCandidates[record.Id] = record;
                candidateDurableBytes[record.Id] = bytes;
            }
        return result;
    }
    /// <summary>
    /// Compares the length, then the SHA-256, of the current file with the cached bytes; any IO or
    /// access error counts as not current.
    /// </summary>
    private bool CandidateBytesCurrent(Guid id, byte[] expected)
    {
        try
        {
            using FileStream stream = WindowsFiles.OpenRead(CandidatePath(id));
            return stream.Length == expected.Length &&
                SHA256.HashData(stream).AsSpan().SequenceEqual(SHA256.HashData(expected));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }
    /// <summary>
    /// Membership changes build a new array; removal passes CancellationToken.None, so that index
    /// write cannot be cancelled.
    /// </summary>
    private Task<DocumentWrite> AddCandidateMembership(Guid id, CancellationToken cancellation) =>
        WriteCandidateMembership(candidateIds.Append(id).ToArray(), cancellation);
    private Task<DocumentWrite> RemoveCandidateMembership(Guid id) =>
        WriteCandidateMembership(candidateIds.Where(candidate => candidate != id).ToArray(), CancellationToken.None);
    /// <summary>
    /// Writes the index only if the file on disk still lists exactly the in-memory ids in the same
    /// order, and replaces candidateIds only after the write commits.
    /// </summary>
    private async Task<DocumentWrite> WriteCandidateMembership(Guid[] next, CancellationToken cancellation)
    {
        DocumentWrite result = await files.Write(CandidateIndexPath, 1, bytes =>
        {
            ImportCandidateIndex? loaded = JsonSerializer.Deserialize<ImportCandidateIndex>(bytes, CvoPackage.Json);
            return loaded is not null && candidateIds.AsSpan().SequenceEqual(loaded.Candidates);
        }, () => JsonSerializer.SerializeToUtf8Bytes(new ImportCandidateIndex(1, next), CvoPackage.Json),
            cancellation).ConfigureAwait(false);
        if (result.Outcome == CommitOutcome.Committed) candidateIds = next;
        return result;
    }
}
