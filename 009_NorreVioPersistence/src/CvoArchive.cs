/*
 * Writing checks that member paths are unique, compresses each member with LZMA2 into a 7z stream,
 * and re-inspects the written bytes before they count as done. Reading starts with Open, which
 * validates the whole container through CvoMetadata and then hands the same stream to a reader.
 * The reader opens the SharpCompress archive on the first OpenEntry call and reuses it afterwards.
 * It decodes each requested member fully into memory and checks it against the declared length and
 * CRC. The caller keeps ownership of the source stream, which stays open throughout.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;
using SharpCompress.Compressors.LZMA;
using SharpCompress.Readers;
using SharpCompress.Writers.SevenZip;

namespace NorreVio.Persistence;

/// <summary>
/// The .cvo container: a 7z archive with an unencoded header and one LZMA2 folder per member, as
/// <see cref="CvoMetadata"/> validates it. Reading validates the whole container before any member is opened.
/// </summary>
internal static class CvoArchive
{
    /// <summary>
    /// The LZMA2 dictionary is 8 MiB, since 1 &lt;&lt; 23 = 8,388,608 bytes.
    /// </summary>
    private const int DictionarySize = 1 << 23;

    internal static CvoArchiveReader Open(Stream source, CancellationToken cancellation = default)
    {
        var entries = CvoMetadata.Inspect(source, cancellation);
        // Inspect has read through the stream, so it is rewound for the archive reader to start at
        // the beginning.
        source.Position = 0;
        return new CvoArchiveReader(source, entries);
    }

    internal static async Task WriteAsync(Stream output, IReadOnlyList<CvoArchiveSource> entries, CancellationToken cancellation = default)
    {
        // Names are compared ignoring case, so "Cover.png" and "cover.PNG" count as a collision
        // and are refused.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            CvoMetadata.ValidatePath(entry.Path);
            if (!names.Add(entry.Path))
                throw CvoArchiveException.Localized(ImportIssue.DuplicatePath, "Archive.CollidingPath",
                    "Repeated or colliding package path: " + entry.Path, null, entry.Path);
        }
        // Writing goes straight into the output only when it is empty at position 0 and can be
        // reread, because validation rereads the staged bytes from the start. Otherwise a memory
        // buffer receives them, and the output is untouched unless validation passes.
        var direct = output.CanRead && output.CanSeek && output.CanWrite && output.Position == 0 && output.Length == 0;
        using var buffer = direct ? null : new MemoryStream();
        var staged = buffer ?? output;
        var options = new SevenZipWriterOptions(CompressionType.LZMA2)
        {
            CompressHeader = false,
            LeaveStreamOpen = true,
            LzmaProperties = new LzmaEncoderProperties(true, DictionarySize),
        };
        using (var writer = new SevenZipWriter(staged, options))
            foreach (var entry in entries)
            {
                cancellation.ThrowIfCancellationRequested();
                // Each source is rewound so a stream that was read earlier is still written whole.
                entry.Content.Position = 0;
                // Every member gets the same fixed UTC timestamp instead of the current time.
                writer.Write(entry.Path, entry.Content, new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            }
        staged.Position = 0;
        var written = CvoMetadata.Inspect(staged, cancellation);
        // Duplicates were refused above, so an equal count plus a match on path and length for
        // every request means the archive holds exactly the requested members.
        if (written.Length != entries.Count || entries.Any(e => !written.Any(w => w.Path == e.Path && w.Length == e.Length)))
            throw CvoArchiveException.Localized(ImportIssue.MalformedStructure, "Archive.WrittenMembership",
                "The written package does not hold exactly the requested members.");
        if (buffer is not null)
        {
            buffer.Position = 0;
            await buffer.CopyToAsync(output, cancellation).ConfigureAwait(false);
        }
        else output.Position = output.Length;
        await output.FlushAsync(cancellation).ConfigureAwait(false);
    }
}

/// <summary>Members of a validated .cvo container; each opened member is checked against its length and CRC-32.</summary>
internal sealed class CvoArchiveReader : IDisposable
{
    private readonly Stream source;
    private IArchive? archive;

    internal CvoArchiveReader(Stream source, ImmutableArray<CvoArchiveEntry> entries)
    {
        this.source = source;
        Entries = entries;
    }

    internal ImmutableArray<CvoArchiveEntry> Entries { get; }

    internal Stream OpenEntry(string path, CancellationToken cancellation = default)
    {
        ObjectDisposedException.ThrowIf(source is null, this);
        var declared = Entries.SingleOrDefault(e => e.Path == path)
            ?? throw CvoArchiveException.Localized(ImportIssue.MalformedStructure, "Archive.EntryMissing",
                "Required package entry is missing: " + path, null, path);
        cancellation.ThrowIfCancellationRequested();
        // The archive is opened lazily with LeaveStreamOpen, so the source survives Dispose.
        archive ??= SevenZipArchive.OpenArchive(source, new ReaderOptions { LeaveStreamOpen = true });
        var member = archive.Entries.SingleOrDefault(e => !e.IsDirectory && e.Key == path)
            ?? throw CvoArchiveException.Localized(ImportIssue.MalformedStructure, "Archive.EntryMissing",
                "Required package entry is missing: " + path, null, path);
        // The checked cast throws OverflowException for a declared length above int.MaxValue, so
        // such members cannot be opened.
        var buffer = new MemoryStream(checked((int)declared.Length));
        try
        {
            using (var input = member.OpenEntryStream())
                input.CopyTo(buffer);
        }
        catch (Exception exception) when (exception is not (OperationCanceledException or OutOfMemoryException or CvoArchiveException))
        {
            throw CvoArchiveException.Localized(ImportIssue.MalformedStructure, "Archive.MemberDecode",
                "Package member could not be decoded: " + path, exception, path);
        }
        if (buffer.Length != declared.Length)
            throw CvoArchiveException.Localized(ImportIssue.MalformedStructure, "Archive.MemberLength",
                "Package member length differs from its header: " + path, null, path);
        // The CRC is checked only when the header declares one, over the buffer's used span
        // without copying it.
        if (declared.Crc is uint crc && CvoMetadata.Crc(buffer.GetBuffer().AsSpan(0, (int)buffer.Length)) != crc)
            throw CvoArchiveException.Localized(ImportIssue.ChecksumMismatch, "Archive.MemberCrc",
                "Package member CRC mismatch: " + path, null, path);
        // The member is returned rewound so the caller reads it from its first byte.
        buffer.Position = 0;
        return buffer;
    }

    public void Dispose()
    {
        archive?.Dispose();
        archive = null;
    }
}
