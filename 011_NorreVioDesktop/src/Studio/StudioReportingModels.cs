/*
 * Turns a user-chosen file into a bug-report attachment: a manifest record plus a way to re-read
 * its bytes. PrepareAsync checks the extension, size and filename. It then normalizes screenshots
 * through the supplied delegate into in-memory PNG bytes with a thumbnail, walks the RIFF chunks
 * of WAV files, and checks only the leading signature of CVO packages. Each result is hashed with
 * SHA-256. An instance either owns a stream from PrepareAsync or reads through the delegate given
 * to FromProtected. VerifyAsync re-hashes either kind against the manifest before review, and
 * ReadChunkAsync and FullPreviewAsync then serve bounded ranges and image previews.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Media;
using NorreVio.Cover.Windows;
using NorreVio.Core.Contracts;
using NorreVio.Localization.Wpf;
using NorreVio.Reporting.Client;
using NorreVio.Reporting.Contracts;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// Width and Height are filled only for screenshots; audio and CVO entries from PrepareAsync carry
/// nulls. Their Sha256 is the uppercase hex produced by Convert.ToHexString.
/// </summary>
internal sealed record BugReportAttachment(string Id, string Name, string Kind, string MediaType, long Length, string Sha256, int? Width, int? Height);

internal sealed class StudioReportAttachment : IDisposable
{
    internal const int MaxCount = 8;
    internal const int ImageInputBytes = 16 * 1024 * 1024;
    /// <summary>
    /// The total limit equals the per-file limit, so a single file may use the whole report budget.
    /// </summary>
    internal const long MaxFileBytes = 200_000_000, MaxTotalBytes = MaxFileBytes;
    private readonly Stream? source;
    /// <summary>
    /// Set only by FromProtected; when present it takes priority over source in VerifyAsync and
    /// ReadChunkAsync.
    /// </summary>
    private readonly Func<long, int, CancellationToken, Task<byte[]>>? protectedRead;
    internal BugReportAttachment Manifest { get; }
    internal ImageSource? Thumbnail { get; private set; }

    private StudioReportAttachment(Stream source, BugReportAttachment manifest, ImageSource? thumbnail = null)
    {
        this.source = source;
        Manifest = manifest;
        Thumbnail = thumbnail;
    }

    private StudioReportAttachment(BugReportAttachment manifest, Func<long, int, CancellationToken, Task<byte[]>> read)
    {
        Manifest = manifest;
        protectedRead = read;
    }

    internal static StudioReportAttachment FromProtected(BugReportAttachment manifest, Func<long, int, CancellationToken, Task<byte[]>> read) => new(manifest, read);

    internal static async Task<StudioReportAttachment?> PrepareAsync(
        string path,
        Func<string, CancellationToken, Task<CoverCodecResult>> normalize,
        CancellationToken cancellation)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // The extension is lowercased first, so ".PNG" passes as ".png".
        if (extension is not (".png" or ".jpg" or ".jpeg" or ".wav" or ".cvo"))
        {
            throw ReportingPresentation.Attach<InvalidDataException>(new("Choose a PNG/JPEG screenshot, WAV audio file, or complete CVO package."), "Reporting.Attachment.Error.Type");
        }

        // The stream stays open after PrepareAsync returns for audio and CVO files, and is read
        // again later by position. FileShare.Read keeps other writers out while it is held.
        var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 65536, FileOptions.RandomAccess | FileOptions.Asynchronous);
        // Tracks whichever stream currently needs disposing on failure; it switches from the file
        // to the memory stream once a screenshot has been normalized.
        Stream? retained = file;
        try
        {
            // Zero-length files are rejected here, which keeps the header read below from being
            // empty.
            if (file.Length is <= 0 or > MaxFileBytes)
            {
                throw ReportingPresentation.Attach<InvalidDataException>(new("Each attachment must be nonempty and fit within the complete 200,000,000-byte report limit."), "Reporting.Attachment.Error.Size");
            }
            // Screenshots are checked here too, even though their extension is replaced with
            // ".png" below.
            var name = SafeName(Path.GetFileName(path));
            if (extension is ".png" or ".jpg" or ".jpeg")
            {
                if (file.Length > ImageInputBytes)
                {
                    throw ReportingPresentation.Attach<InvalidDataException>(new("Screenshot source files must be no larger than 16 MiB."), "Reporting.Attachment.Error.ScreenshotSize");
                }
                var normalized = await normalize(path, cancellation).ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                // Both a reported failure and a missing image with no failure reported lead to the
                // same error.
                var image = normalized is not { Failure: CoverFailure.None, Image: not null }
                    ? throw ReportingPresentation.Attach<InvalidDataException>(new("Screenshot could not be safely normalized: " + normalized.Failure.ToString() + ". Existing attachments are unchanged."), "Reporting.Attachment.Error.Normalize", normalized.Failure)
                    : normalized.Image!;
                var data = image.Png.ToArray();
                var memory = new MemoryStream(data, writable: false);
                // The source file is released at this point; the attachment keeps only the
                // normalized PNG bytes.
                file.Dispose();
                retained = memory;
                return new(memory, new(Guid.NewGuid().ToString("N"), Path.GetFileNameWithoutExtension(name) + ".png", "screenshot", "image/png", data.LongLength, image.Sha256, image.PixelWidth, image.PixelHeight), StudioCoverLoader.PreviewScreenshot(image));
            }
            // The checked cast cannot overflow because the length is already capped at
            // 200,000,000. Files shorter than 12 bytes yield a short array, which the WAV check
            // rejects and the CVO check accepts if at least 6 bytes are present.
            var first = new byte[Math.Min(12, checked((int)file.Length))];
            await file.ReadExactlyAsync(first, cancellation).ConfigureAwait(false);
            if (extension == ".wav")
            {
                await ValidateWaveAsync(file, first, cancellation).ConfigureAwait(false);
            }
            else if (first.Length < 6 || !first.AsSpan(0, 6).SequenceEqual(new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C }))
            {
                // Confirm the 7z signature before recording it as a CVO; package contents
                // are not inspected or opened.
                throw ReportingPresentation.Attach<InvalidDataException>(new("The selected CVO does not have NorreVio's 7z package signature. It has not been imported or opened as a Profile."), "Reporting.Attachment.Error.CvoSignature");
            }
            // Rewinding before hashing covers the whole file; rewinding afterwards leaves the
            // stream at the start for ReadChunkAsync and VerifyAsync.
            file.Position = 0;
            var sha = Convert.ToHexString(await SHA256.HashDataAsync(file, cancellation).ConfigureAwait(false));
            file.Position = 0;
            return new(file, new(Guid.NewGuid().ToString("N"), name, extension == ".wav" ? "audio" : "cvo", extension == ".wav" ? "audio/wav" : "application/octet-stream", file.Length, sha, null, null), null);
        }
        catch
        {
            retained?.Dispose();
            throw;
        }
    }

    private static string SafeName(string name)
    {
        // Attachment filenames appear in review/status text. Strip control,
        // path-separator and bidirectional formatting characters.
        name = new(name.Where(c => !char.IsControl(c) && c is not '/' and not ':' and not '\\' and not '\u202A' and not '\u202B' and not '\u202C' and not '\u202D' and not '\u202E' and not '\u2066' and not '\u2067' and not '\u2068' and not '\u2069').ToArray());
        // The length is checked after stripping. A name made entirely of control characters
        // becomes empty and is rejected.
        if (name.Length is 0 or > 160)
        {
            throw ReportingPresentation.Attach<InvalidDataException>(new("Use an attachment filename with 1–160 visible characters."), "Reporting.Attachment.Error.Name");
        }
        return name;
    }

    private static async Task ValidateWaveAsync(FileStream file, byte[] first, CancellationToken token)
    {
        // The RIFF size field must equal the file length minus 8; for example, a 1,000,044-byte
        // file must declare 1,000,036.
        if (first.Length != 12 || !first.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !first.AsSpan(8, 4).SequenceEqual("WAVE"u8) || BinaryPrimitives.ReadUInt32LittleEndian(first.AsSpan(4)) != (uint)(file.Length - 8))
        {
            throw ReportingPresentation.Attach<InvalidDataException>(new("The selected WAV has an invalid RIFF/WAVE envelope."), "Reporting.Attachment.Error.WaveEnvelope");
        }
        bool format = false, data = false;
        int chunks = 0, alignment = 0;
        long dataBytes = 0;
        var chunkHeader = new byte[8];
        while (file.Position < file.Length)
        {
            // The 4096-chunk cap bounds the loop. Fewer than 8 trailing bytes cannot hold a chunk
            // header, so they fail rather than being ignored.
            if (++chunks > 4096 || file.Length - file.Position < 8)
            {
                throw ReportingPresentation.Attach<InvalidDataException>(new("WAV chunk limits are invalid."), "Reporting.Attachment.Error.WaveChunks");
            }
            await file.ReadExactlyAsync(chunkHeader, token).ConfigureAwait(false);
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(chunkHeader.AsSpan(4));
            // Odd-sized chunks are followed by one pad byte. A 5-byte chunk whose body starts at
            // position 100 therefore ends at 106, not 105.
            var end = checked(file.Position + size + (size & 1));
            if (end > file.Length)
            {
                throw ReportingPresentation.Attach<InvalidDataException>(new("WAV chunk exceeds its source file."), "Reporting.Attachment.Error.WaveRange");
            }
            if (chunkHeader.AsSpan(0, 4).SequenceEqual("fmt "u8))
            {
                // The fmt chunk may be larger than 16 bytes; only the first 16 are read, and
                // moving to end skips the rest.
                if (format || size is < 16 or > 65536)
                {
                    throw ReportingPresentation.Attach<InvalidDataException>(new("WAV format is invalid."), "Reporting.Attachment.Error.WaveFormat");
                }
                var fmt = new byte[16];
                await file.ReadExactlyAsync(fmt, token).ConfigureAwait(false);
                var tag = BinaryPrimitives.ReadUInt16LittleEndian(fmt); var channels = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(2)); var bits = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(14)); var rate = BinaryPrimitives.ReadUInt32LittleEndian(fmt.AsSpan(4)); alignment = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(12));
                // Tag 1 is integer PCM and tag 3 is IEEE float. For 2 channels of 16-bit audio at
                // 44,100 Hz, the block alignment must be 4 and the byte rate 176,400.
                if (tag is not (1 or 3) || channels is < 1 or > 8 || rate is < 8000 or > 384000 || (tag == 1 && bits is not (8 or 16 or 24 or 32)) || (tag == 3 && bits != 32) || alignment != channels * (bits / 8) || BinaryPrimitives.ReadUInt32LittleEndian(fmt.AsSpan(8)) != rate * alignment)
                {
                    throw ReportingPresentation.Attach<InvalidDataException>(new("Supported attachments are bounded PCM or IEEE-float WAV files."), "Reporting.Attachment.Error.WaveSupported");
                }
                format = true;
            }
            else if (chunkHeader.AsSpan(0, 4).SequenceEqual("data"u8))
            {
                if (data || size == 0)
                {
                    throw ReportingPresentation.Attach<InvalidDataException>(new("WAV audio data is invalid."), "Reporting.Attachment.Error.WaveData");
                }
                data = true;
                dataBytes = size;
            }
            file.Position = end;
        }
        // Because format is checked first, the modulo never runs with alignment still 0. A
        // 2-channel 16-bit stream needs data sizes divisible by 4.
        if (!format || !data || dataBytes % alignment != 0)
        {
            throw ReportingPresentation.Attach<InvalidDataException>(new("WAV format/audio data is incomplete."), "Reporting.Attachment.Error.WaveIncomplete");
        }
    }

    internal async Task VerifyAsync(CancellationToken cancellation)
    {
        if (protectedRead is not null)
        {
            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // The length is hashed in 512 KiB steps. A 1,200,000-byte attachment is read as
            // 524,288, 524,288 and 151,424 bytes.
            for (long offset = 0; offset < Manifest.Length; offset += 512 * 1024)
            {
                var chunk = await protectedRead(offset, (int)Math.Min(512 * 1024, Manifest.Length - offset), cancellation).ConfigureAwait(false);
                hasher.AppendData(chunk);
                // Each chunk is wiped once it has been hashed, so the protected plaintext does not
                // stay in these buffers.
                CryptographicOperations.ZeroMemory(chunk);
            }
            // The comparison is an exact string match, so the manifest hash must use the same
            // uppercase hex form.
            if (Convert.ToHexString(hasher.GetHashAndReset()) != Manifest.Sha256)
            {
                throw ReportingPresentation.Attach<InvalidDataException>(new("The protected attachment is corrupt. Resume is unavailable."), "Reporting.Attachment.Error.ProtectedCorrupt");
            }
            return;
        }
        if (source is null)
        {
            throw ReportingPresentation.Attach<InvalidDataException>(new("Attachment source is unavailable."), "Reporting.Attachment.Error.SourceUnavailable");
        }
        // A length mismatch fails fast without hashing the whole source.
        if (source.Length != Manifest.Length)
        {
            throw ReportingPresentation.Attach<InvalidDataException>(new("A selected attachment changed. Remove and select it again before reviewing."), "Reporting.Attachment.Error.Changed");
        }
        source.Position = 0;
        // The digest is over the retained prepared bytes.
        var sha = Convert.ToHexString(await SHA256.HashDataAsync(source, cancellation).ConfigureAwait(false));
        source.Position = 0;
        if (sha != Manifest.Sha256)
        {
            throw ReportingPresentation.Attach<InvalidDataException>(new("A selected attachment changed. Remove and select it again before reviewing."), "Reporting.Attachment.Error.Changed");
        }
    }

    internal async Task<byte[]> ReadChunkAsync(long offset, int count, CancellationToken cancellation)
    {
        // Ranges are capped at 512 KiB and must lie inside the manifest length, matching the step
        // size used by VerifyAsync and FullPreviewAsync.
        if (offset < 0 || count is <= 0 or > 512 * 1024 || offset + count > Manifest.Length)
        {
            throw ReportingPresentation.Attach<InvalidDataException>(new("Attachment range is invalid."), "Reporting.Attachment.Error.ReadRange");
        }
        if (protectedRead is not null)
        {
            // Bytes from the protected reader are handed straight to the caller, which owns and
            // wipes them.
            return await protectedRead(offset, count, cancellation).ConfigureAwait(false);
        }
        // Position is set before every read, so calls in any order return the requested range.
        source!.Position = offset;
        var bytes = new byte[count];
        await source.ReadExactlyAsync(bytes, cancellation).ConfigureAwait(false);
        return bytes;
    }

    internal async Task PrepareRecoveredThumbnailAsync(CancellationToken cancellation)
    {
        if (Manifest.Kind == "screenshot")
        {
            // Keep recovered previews bounded rather than decoding a full-size bitmap.
            Thumbnail = await FullPreviewAsync(cancellation, 256);
        }
    }

    internal async Task<ImageSource> FullPreviewAsync(CancellationToken cancellation, int decodeWidth = 0)
    {
        // The 32 MiB cap keeps the checked int conversion below within range.
        if (Manifest.Kind != "screenshot" || Manifest.Length > 32 * 1024 * 1024)
        {
            throw new InvalidOperationException("Only normalized screenshots have an image preview.");
        }
        byte[] bytes;
        if (source is MemoryStream memorySource)
        {
            // ToArray returns a copy, so wiping bytes later leaves the retained stream intact.
            bytes = memorySource.ToArray();
        }
        else
        {
            bytes = new byte[checked((int)Manifest.Length)];
            for (int offset = 0; offset < bytes.Length; offset += 512 * 1024)
            {
                var chunk = await ReadChunkAsync(offset, Math.Min(512 * 1024, bytes.Length - offset), cancellation).ConfigureAwait(false);
                chunk.CopyTo(bytes, offset);
                CryptographicOperations.ZeroMemory(chunk);
            }
        }
        try
        {
            return await Task.Run<ImageSource>(() =>
            {
                cancellation.ThrowIfCancellationRequested();
                using var memory = new MemoryStream(bytes, writable: false);
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes everything during EndInit, so the memory stream can be disposed
                // and the buffer wiped afterwards.
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                // A width of 0 decodes at full size; PrepareRecoveredThumbnailAsync passes 256 to
                // scale the decode.
                bitmap.DecodePixelWidth = decodeWidth;
                bitmap.StreamSource = memory;
                bitmap.EndInit();
                // Freezing lets the bitmap created on the thread-pool thread be used from the UI
                // thread.
                bitmap.Freeze();
                cancellation.ThrowIfCancellationRequested();
                return bitmap;
            }, cancellation);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Protected instances hold no stream, so disposal does nothing for them.
    /// </summary>
    public void Dispose() => source?.Dispose();
}

/// <summary>
/// Accepted and Uncertain default to false, and Receipt stays null unless a delivery supplies one.
/// </summary>
internal sealed record ReportDeliveryResult(string Status, string Message, bool Accepted = false, bool Uncertain = false, NorreVio.Reporting.Client.AcceptanceReceipt? Receipt = null);
