/*
 * Checks a 7z package stream against the narrow CVO1 profile and returns its entry list without
 * extracting any file data. Inspect validates the 32-byte signature header and its CRC, reads the
 * uncompressed metadata block at the end of the stream, and walks it with the Header span cursor.
 * Streams parses the packed-stream and folder descriptions, and Files parses the per-entry
 * properties and pairs non-empty entries with folders in order. Inspect then re-reads each packed
 * stream from byte 32 onward to check optional CRCs and to walk the LZMA2 chunk framing without
 * decompressing. Any violation throws CvoArchiveException with an ImportIssue category and a
 * message key; on success the stream is rewound to position 0.
 */
namespace NorreVio.Persistence;

using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Text;
using NorreVio.Core.Contracts;

internal static class CvoMetadata
{
    /// <summary>
    /// Built once when the type is initialized and never written afterwards; CrcAppend indexes it
    /// with the low byte of the running CRC XOR the next input byte.
    /// </summary>
    private static readonly uint[] CrcTable = BuildCrcTable();

    /// <summary>
    /// The stream must be readable and seekable because the method jumps between the metadata at
    /// the end and the packed data near the start. It reads the metadata once, then each packed
    /// stream once or twice (CRC pass, then framing pass). Cancellation is checked at folder
    /// boundaries, per chunk, and on every metadata byte through Header.
    /// </summary>
    internal static ImmutableArray<CvoArchiveEntry> Inspect(
        Stream input,
        CancellationToken cancellation)
    {
        if (!input.CanRead || !input.CanSeek)
        {
            throw CvoArchiveException.Localized(
                ImportIssue.MalformedStructure,
                "Archive.SeekableInput",
                "CVO1 requires a readable seekable package stream.");
        }

        // 0x1_0000_0000 is 4 GiB; a stream of exactly that length is still accepted.
        if (input.Length > 0x1_0000_0000L)
        {
            throw CvoArchiveException.Localized(
                ImportIssue.ResourceLimitExceeded,
                "Archive.ArchiveLimit",
                "Package exceeds the 4 GiB archive resource ceiling.");
        }

        // The code reads the 32-byte signature header as: magic in bytes 0–5, version bytes 6–7,
        // start CRC in 8–11, next-header offset in 12–19, length in 20–27 and next-header CRC in
        // 28–31.
        if (input.Length < 32)
        {
            throw CvoArchiveException.Localized(
                ImportIssue.MalformedStructure,
                "Archive.SignatureTruncated",
                "Truncated 7z signature header.");
        }

        // The position is set explicitly because the stream may arrive at any position.
        input.Position = 0;
        Span<byte> signature = stackalloc byte[32];
        input.ReadExactly(signature);

        if (!signature[..6].SequenceEqual<byte>(
            [0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C]))
        {
            throw CvoArchiveException.Localized(
                ImportIssue.MalformedStructure,
                "Archive.SignatureInvalid",
                "Package is not a genuine 7z container.");
        }

        // Byte 6 must be zero and byte 7 at most 4; any other pair is reported as an unsupported
        // version rather than as corruption.
        if (signature[6] != 0 ||
            signature[7] > 4)
        {
            throw CvoArchiveException.Localized(
                ImportIssue.UnsupportedSchemaVersion,
                "Archive.VersionUnsupported",
                "Unsupported 7z format version.");
        }

        // The start CRC covers only bytes 12–31 (offset, length and next-header CRC) and is stored
        // little-endian in bytes 8–11.
        if (Crc(signature[12..]) != BinaryPrimitives.ReadUInt32LittleEndian(
            signature[8..12]))
        {
            throw CvoArchiveException.Localized(
                ImportIssue.MalformedStructure,
                "Archive.StartCrc",
                "7z start-header CRC mismatch.");
        }

        ulong nextOffset = BinaryPrimitives.ReadUInt64LittleEndian(signature[12..20]);
        ulong nextLength = BinaryPrimitives.ReadUInt64LittleEndian(signature[20..28]);
        // Bytes after the signature header; the next header must lie wholly inside them.
        ulong trailing = (ulong)(input.Length - 32);

        // The subtraction form avoids ulong overflow, because trailing - nextOffset is only
        // evaluated after nextOffset <= trailing holds. The last test requires the header to end
        // exactly at the end of the stream. Example: Length 1000 gives trailing 968; offset 900
        // with length 68 passes, while length 60 leaves 8 trailing bytes and fails.
        if (nextOffset > trailing ||
            nextLength > trailing - nextOffset ||
            nextLength == 0 ||
            nextOffset + nextLength != trailing)
        {
            throw CvoArchiveException.Localized(
                ImportIssue.MalformedStructure,
                "Archive.NextRange",
                "7z next-header range is truncated, overflowed or has trailing bytes.");
        }

        // The 8 MiB ceiling also keeps the (int) cast in the allocation below in range.
        if (nextLength > 0x00800000)
        {
            throw CvoArchiveException.Localized(
                ImportIssue.ResourceLimitExceeded,
                "Archive.HeaderLimit",
                "7z raw header exceeds the 8 MiB resource ceiling.");
        }

        cancellation.ThrowIfCancellationRequested();
        // nextOffset counts from the end of the 32-byte signature header, hence the added 32.
        input.Position = 32 + (long)nextOffset;
        var raw = new byte[(int)nextLength];
        input.ReadExactly(raw);

        // The next-header CRC covers the whole raw block and is the last field of the signature
        // header.
        if (Crc(raw) != BinaryPrimitives.ReadUInt32LittleEndian(signature[28..32]))
        {
            throw CvoArchiveException.Localized(
                ImportIssue.MalformedStructure,
                "Archive.NextCrc",
                "7z next-header CRC mismatch.");
        }

        // Header is a cursor over raw; every call consumes bytes, so the order of the calls below
        // must match the layout of the block.
        var header = new Header(raw, cancellation);
        ulong type = header.Number();
        // Going by the messages, 23 marks an encoded header and 1 a plain one; only the plain form
        // is parsed.
        if (type == 23)
        {
            throw CvoArchiveException.Localized(
                ImportIssue.UnsupportedSchemaVersion,
                "Archive.EncodedHeader",
                "CVO1 does not accept compressed/encoded 7z headers.");
        }

        if (type != 1)
        {
            throw CvoArchiveException.Localized(
                ImportIssue.MalformedStructure,
                "Archive.RawHeaderMissing",
                "Missing raw 7z header.");
        }

        // These empty defaults apply when the stream section is absent; Files then requires every
        // entry to be empty, since regular must equal unpacked.Length, which is 0.
        long[] packed = [];
        long[] unpacked = [];
        uint?[] packCrc = [];
        uint?[] unpackCrc = [];

        type = header.Number();
        // The stream section (4) is optional; when present, Streams consumes it up to its
        // terminator and the next ID must be the files section (5).
        if (type == 4)
        {
            (packed, unpacked, packCrc, unpackCrc) = Streams(ref header, (long)nextOffset);
            type = header.Number();
        }
        else if (nextOffset != 0)
        {
            throw CvoArchiveException.Localized(
                ImportIssue.MalformedStructure,
                "Archive.UnadvertisedData",
                "Unadvertised packed data precedes FilesInfo.");
        }

        if (type != 5)
        {
            throw CvoArchiveException.Localized(
                ImportIssue.UnsupportedSchemaVersion,
                "Archive.InlineFiles",
                "CVO1 requires inline FilesInfo and rejects additional/archive-property streams.");
        }

        // After Files, Expect(0) consumes the header's closing ID and Finish rejects any bytes
        // left over.
        ImmutableArray<CvoArchiveEntry> entries = Files(ref header, unpacked, unpackCrc);
        header.Expect(0);
        header.Finish();

        // Packed streams lie back to back from byte 32; Streams guarantees this by requiring pack
        // position 0 and a total size equal to nextOffset.
        long offset = 32;
        // The 64 KiB buffer is allocated only when some folder has a packed CRC; PackedCrc is
        // reached only through the && below when that folder's CRC exists, so the empty array is
        // never read into.
        byte[] packedBuffer = packCrc.Any(value => value.HasValue) ? new byte[65_536] : [];

        for (int folder = 0; folder < packed.Length; folder++)
        {
            cancellation.ThrowIfCancellationRequested();

            // Streams enforces equal folder and packed-stream counts, so one index selects both
            // the folder's packed size and its CRC.
            if (packCrc[folder] is uint folderExpected &&
                PackedCrc(input, offset, packed[folder], packedBuffer, cancellation) != folderExpected)
            {
                throw CvoArchiveException.Localized(
                    ImportIssue.ChecksumMismatch,
                    "Archive.PackedCrc",
                    "7z packed stream CRC mismatch.");
            }

            // Framing is checked for every folder, whether or not it has a CRC.
            ScanLzma2(input, offset, packed[folder], unpacked[folder], cancellation);
            offset += packed[folder];
        }

        // Rewinds the stream because both scans leave it positioned inside the packed data.
        input.Position = 0;
        return entries;
    }

    /// <summary>
    /// Parses the stream section in fixed order: pack info (6), unpack info (7) with its folder
    /// list (11) and output sizes (12), then substream info (8), then the closing 0. payloadLength
    /// is nextOffset, the byte count between the signature header and the metadata. All returned
    /// arrays are indexed by folder, with null CRCs where none was recorded.
    /// </summary>
    private static (long[] Packed, long[] Unpacked, uint?[] PackCrc, uint?[] UnpackCrc) Streams(
        ref Header header,
        long payloadLength)
    {
        header.Expect(6);

        // Pack position 0 places the first packed stream directly after the 32-byte signature
        // header.
        if (header.Number() != 0)
        {
            throw CvoArchiveException.Localized(
                ImportIssue.UnsupportedSchemaVersion,
                "Archive.PackedStart",
                "CVO1 packed streams must start immediately after the signature.");
        }

        int streams = header.Count();
        var packed = new long[streams];
        header.Expect(9);

        // Each packed size is capped at 4 GiB, and checked makes an overflowing sum throw
        // OverflowException instead of wrapping.
        long total = 0;
        for (int stream = 0; stream < streams; stream++)
        {
            packed[stream] = header.Length(0x1_0000_0000);
            total = checked(total + packed[stream]);
        }

        // Exact equality leaves no gap and no overlap between the packed data and the metadata
        // block.
        if (total != payloadLength)
        {
            throw CvoArchiveException.Localized(
                ImportIssue.MalformedStructure,
                "Archive.PackedExtents",
                "7z packed stream extents do not exactly cover the payload.");
        }

        // An optional digest list (10) may precede the closing 0; without it every packed CRC
        // stays null.
        ulong section = header.Number();
        uint?[] packCrc = new uint?[streams];

        if (section == 10)
        {
            packCrc = Digests(ref header, streams);
            section = header.Number();
        }

        if (section != 0)
        {
            throw CvoArchiveException.Localized(
                ImportIssue.UnsupportedSchemaVersion,
                "Archive.PackProperty",
                "Unsupported PackInfo property.");
        }

        header.Expect(7);
        header.Expect(11);
        // The folder count must equal the packed-stream count, so folder i reads packed stream i.
        int folders = header.Count();

        if (folders != streams)
        {
            throw CvoArchiveException.Localized(
                ImportIssue.UnsupportedSchemaVersion,
                "Archive.SingleStream",
                "CVO1 requires exactly one packed stream per non-solid folder.");
        }

        // The byte after the folder count must be 0, meaning the folder records follow inline.
        if (header.Byte() != 0)
        {
            throw CvoArchiveException.Localized(
                ImportIssue.UnsupportedSchemaVersion,
                "Archive.ExternalFolder",
                "External folder data is unsupported.");
        }

        for (int folder = 0; folder < folders; folder++)
        {
            // Each folder must declare a coder count of 1, two bytes both equal to 0x21, and a
            // property size of 1; || stops at the first mismatch, and the method then throws.
            if (header.Number() != 1 ||
                header.Byte() != 0x21 ||
                header.Byte() != 0x21 ||
                header.Number() != 1)
            {
                throw CvoArchiveException.Localized(
                    ImportIssue.UnsupportedSchemaVersion,
                    "Archive.SimpleCoder",
                    "CVO1 accepts one simple LZMA2 coder per folder, without filters, encryption or alternate methods.");
            }

            byte property = header.Byte();
            if (property > 40)
            {
                throw CvoArchiveException.Localized(
                    ImportIssue.MalformedStructure,
                    "Archive.DictionaryProperty",
                    "Invalid LZMA2 dictionary property.");
            }

            // Example: property 0 gives 2 << 11 = 4,096; property 22 gives 2 << 22 = 8,388,608,
            // exactly the ceiling, and passes; property 23 gives 3 << 22 = 12,582,912 and fails;
            // property 40 maps to uint.MaxValue and always fails.
            uint dictionary = property == 40
                ? uint.MaxValue
                : (2U | (uint)(property & 1)) << ((property >> 1) + 11);

            if (dictionary > 0x00800000)
            {
                throw CvoArchiveException.Localized(
                    ImportIssue.ResourceLimitExceeded,
                    "Archive.DictionaryLimit",
                    "LZMA2 dictionary exceeds the 8 MiB resource ceiling.");
            }
        }

        header.Expect(12);
        var unpacked = new long[folders];
        long output = 0;
        for (int folder = 0; folder < folders; folder++)
        {
            // Each folder's output is capped at 0x0400_0000 (64 MiB) here, and the sum at 8 GiB
            // below.
            unpacked[folder] = header.Length(0x0400_0000);
            output = checked(output + unpacked[folder]);
        }

        if (output > 0x2_0000_0000L)
        {
            throw CvoArchiveException.Localized(
                ImportIssue.ResourceLimitExceeded,
                "Archive.OutputLimit",
                "7z output exceeds the 8 GiB aggregate resource ceiling.");
        }

        section = header.Number();
        // As with the packed CRCs, an optional digest list (10) fills these, and absent entries
        // stay null.
        uint?[] unpackCrc = new uint?[folders];

        if (section == 10)
        {
            unpackCrc = Digests(ref header, folders);
            section = header.Number();
        }

        if (section != 0)
        {
            throw CvoArchiveException.Localized(
                ImportIssue.UnsupportedSchemaVersion,
                "Archive.UnpackProperty",
                "Unsupported UnpackInfo property.");
        }

        // Substream info (8) is mandatory in this profile.
        section = header.Number();
        if (section != 8)
        {
            throw CvoArchiveException.Localized(
                ImportIssue.UnsupportedSchemaVersion,
                "Archive.ExplicitSubstreams",
                "CVO1 requires explicit single-file SubStreamsInfo for the maintained decoder.");
        }

        if (section == 8)
        {
            // Inside it, an optional count list (13) must give exactly one substream per folder,
            // so solid folders and folders without files are rejected.
            section = header.Number();
            if (section == 13)
            {
                for (int folder = 0; folder < folders; folder++)
                {
                    if (header.Number() != 1)
                    {
                        throw CvoArchiveException.Localized(
                            ImportIssue.UnsupportedSchemaVersion,
                            "Archive.SolidFolders",
                            "Solid or empty multi-file folders are unsupported by CVO1.");
                    }
                }
                section = header.Number();
            }

            // For 9 the code reads no size values and moves straight to the next ID.
            if (section == 9)
            {
                section = header.Number();
            }

            if (section == 10)
            {
                // Only folders without an unpack CRC receive one here, in folder order. Example:
                // three folders with CRCs [x, null, null] read two digests, which go to folders 1
                // and 2; if a digest is undefined the folder stays null.
                int substreams = unpackCrc.Count(v => v is null);
                uint?[] digests = Digests(ref header, substreams);
                for (int folder = 0, digest = 0; folder < folders; folder++)
                {
                    unpackCrc[folder] ??= digests[digest++];
                }

                section = header.Number();
            }

            if (section != 0)
            {
                throw CvoArchiveException.Localized(
                    ImportIssue.UnsupportedSchemaVersion,
                    "Archive.SubstreamProperty",
                    "Unsupported SubStreamsInfo property.");
            }

            // Reads the ID that must close the stream section.
            section = header.Number();
        }

        if (section != 0)
        {
            throw CvoArchiveException.Localized(
                ImportIssue.UnsupportedSchemaVersion,
                "Archive.StreamSection",
                "Unsupported stream section or additional data.");
        }

        return (packed, unpacked, packCrc, unpackCrc);
    }

    /// <summary>
    /// Reads the entry count, then length-prefixed properties until a 0 ID, each parsed through its
    /// own sub-Header so Finish can check it was consumed exactly. Each property ID may appear at
    /// most once. Entries flagged empty get size 0 and no CRC, and the remaining entries take
    /// folder sizes and CRCs in order.
    /// </summary>
    private static ImmutableArray<CvoArchiveEntry> Files(ref Header header, long[] unpacked, uint?[] unpackCrc)
    {
        int files = header.Count();
        var names = new string[files];
        var empty = new bool[files];
        // Stays null until property 15 appears.
        bool[]? emptyFile = null;
        var seen = new HashSet<ulong>();
        int emptyCount = 0;

        for (ulong property = header.Number(); property != 0; property = header.Number())
        {
            if (!seen.Add(property))
            {
                throw CvoArchiveException.Localized(
                    ImportIssue.MalformedStructure,
                    "Archive.RepeatedFileProperty",
                    "Repeated 7z FilesInfo property.");
            }

            // Section() removes the length prefix and the whole payload from header, so header is
            // already positioned at the next ID however much of section gets parsed.
            Header section = header.Section();

            switch (property)
            {
                case 14:
                    // One bit per entry, most significant bit first; a set bit marks an entry with
                    // no data stream.
                    empty = section.Bits(files);
                    emptyCount = empty.Count(value => value);
                    break;
                case 15:
                    // Property 15 sizes its vector by emptyCount, so it is only meaningful after
                    // 14.
                    if (!seen.Contains(14))
                    {
                        throw CvoArchiveException.Localized(
                            ImportIssue.MalformedStructure,
                            "Archive.EmptyFileOrder",
                            "EmptyFile precedes its EmptyStream definition.");
                    }

                    // One bit per empty entry, in entry order.
                    emptyFile = section.Bits(emptyCount);
                    break;
                case 16:
                    // Any set bit rejects the archive; if 14 has not yet appeared, emptyCount is 0
                    // and Bits reads nothing.
                    if (section.Bits(emptyCount).Any(value => value))
                    {
                        throw CvoArchiveException.Localized(
                            ImportIssue.UnsupportedSchemaVersion,
                            "Archive.AntiItems",
                            "7z anti-items are unsupported.");
                    }

                    break;
                case 17:
                    if (section.Byte() != 0)
                    {
                        throw CvoArchiveException.Localized(
                            ImportIssue.UnsupportedSchemaVersion,
                            "Archive.ExternalNames",
                            "External file names are unsupported.");
                    }

                    // Names are read for every entry in order; Name enforces termination, length
                    // and valid UTF-16.
                    for (int index = 0; index < files; index++)
                    {
                        names[index] = section.Name();
                    }

                    break;
                case 19:
                case 18:
                case 20:
                case 21:
                {
                    // Properties 18–21 share one layout: a defined vector, an external flag byte
                    // that must be 0, then one fixed-size little-endian value per defined entry, 4
                    // bytes for 21 and 8 bytes for the rest.
                    bool[] defined = section.Defined(files);
                    if (section.Byte() != 0)
                    {
                        throw CvoArchiveException.Localized(
                            ImportIssue.UnsupportedSchemaVersion,
                            "Archive.ExternalAttributes",
                            "External file attributes are unsupported.");
                    }
                    for (int index = 0; index < files; index++)
                    {
                        if (!defined[index]) continue;

                        if (property == 21)
                        {
                            uint attributes = BinaryPrimitives.ReadUInt32LittleEndian(section.Take(4));
                            // The type field is bits 28–31 of the value (shift 16, mask 0xF000);
                            // only 0 or 0x8000 is accepted, and low bits 0x0410 must be clear.
                            uint type = attributes >> 16 & 0xF000;
                            if ((attributes & 0x0410) != 0 ||
                                (type != 0 && type != 0x8000))
                            {
                                throw CvoArchiveException.Localized(
                                    ImportIssue.UnsafePath,
                                    "Archive.NonregularEntry",
                                    "Package contains a directory, reparse/link or nonregular file attribute.");
                            }
                        }
                        else if (BinaryPrimitives.ReadUInt64LittleEndian(section.Take(8)) > 2_650_467_743_999_999_999)
                        {
                            // Timestamps are checked only against this fixed upper bound; their
                            // values are not otherwise used.
                            throw CvoArchiveException.Localized(
                                ImportIssue.MalformedStructure,
                                "Archive.InvalidTimestamp",
                                "Invalid 7z timestamp.");
                        }
                    }

                    break;
                }
                case 25:
                    // The padding property's content must be all zero bytes.
                    section.ZeroPadding();
                    break;
                default:
                    throw CvoArchiveException.Localized(
                        ImportIssue.UnsupportedSchemaVersion,
                        "Archive.FileProperty",
                        $"Unsupported 7z file property: {property}",
                        null,
                        property.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            // Every property must consume its section exactly.
            section.Finish();
        }

        if (!seen.Contains(17))
        {
            throw CvoArchiveException.Localized(
                ImportIssue.MalformedStructure,
                "Archive.NamesMissing",
                "7z entry names are missing.");
        }

        // Every empty entry must also be flagged in 15; an absent 15, or any clear bit in it,
        // leaves an entry that is not a regular empty file.
        if (emptyCount > 0 &&
            (emptyFile is null || emptyFile.Any(value => !value)))
        {
            throw CvoArchiveException.Localized(
                ImportIssue.UnsupportedSchemaVersion,
                "Archive.EmptyDirectories",
                "CVO1 accepts regular empty files, never directory entries.");
        }

        // Each non-empty entry owns exactly one folder.
        int regular = files - emptyCount;
        if (regular != unpacked.Length)
        {
            throw CvoArchiveException.Localized(
                ImportIssue.MalformedStructure,
                "Archive.FileMembership",
                "7z file/folder membership is inconsistent.");
        }

        // Paths are compared case-insensitively, so names that differ only in letter case collide;
        // this check runs before ValidatePath.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var entries = ImmutableArray.CreateBuilder<CvoArchiveEntry>(files);
        int unpackIndex = 0;

        foreach (int index in Enumerable.Range(0, files))
        {
            if (!seenPaths.Add(names[index]))
            {
                throw CvoArchiveException.Localized(
                    ImportIssue.DuplicatePath,
                    "Archive.CollidingPath",
                    "Repeated or colliding package path: " + names[index],
                    null,
                    names[index]);
            }

            ValidatePath(names[index]);
            entries.Add(new CvoArchiveEntry(
                names[index],
                empty[index] ? 0 : unpacked[unpackIndex],
                empty[index] ? null : unpackCrc[unpackIndex]));
            if (!empty[index])
            {
                unpackIndex++;
            }
        }

        return entries.MoveToImmutable();
    }

    /// <summary>
    /// Accepts four path shapes: the two fixed metadata names, a 42-character audio path, any path
    /// ManagedAudioPath.TryParse accepts with a defined format value, and a 43-character image
    /// path; anything else throws UnsafePath.
    /// </summary>
    internal static void ValidatePath(string path)
    {
        if (path is "manifest.json" or "profile.json")
        {
            return;
        }

        // 6 + 32 + 4 = 42 characters. "N" parsing needs exactly 32 hex digits, and the final
        // comparison with the lowercase "N" formatting rejects uppercase hex; the all-zero GUID is
        // refused.
        if (path is { Length: 42 } &&
            path.StartsWith("audio/", StringComparison.Ordinal) &&
            path.EndsWith(".wav", StringComparison.Ordinal) &&
            Guid.TryParseExact(path.AsSpan(6, 32), "N", out Guid asset) &&
            asset != Guid.Empty && path == $"audio/{asset:N}.wav")
        {
            return;
        }

        if (NorreVio.Core.Domain.ManagedAudioPath.TryParse(
            path,
            out Guid audioAsset,
            out var audioFormat) &&
            Enum.IsDefined(audioFormat))
        {
            return;
        }

        // Same rule as the audio form: 7 + 32 + 4 = 43 characters, lowercase hex, non-empty GUID.
        if (path is { Length: 43 } && path.StartsWith("images/", StringComparison.Ordinal) &&
            path.EndsWith(".png", StringComparison.Ordinal) &&
            Guid.TryParseExact(path.AsSpan(7, 32), "N", out Guid image) &&
            image != Guid.Empty && path == $"images/{image:N}.png")
        {
            return;
        }

        throw CvoArchiveException.Localized(
            ImportIssue.UnsafePath,
            "Archive.CanonicalPath",
            "CVO1 permits only exact metadata and canonical audio/<AssetId>.wav or images/<AssetId>.png paths: " + path,
            null,
            path);
    }

    /// <summary>
    /// Reads a defined vector, then a 4-byte little-endian CRC for each defined index; undefined
    /// indexes stay null.
    /// </summary>
    private static uint?[] Digests(ref Header header, int count)
    {
        bool[] defined = header.Defined(count);
        var values = new uint?[count];

        for (int index = 0; index < count; index++)
        {
            if (defined[index])
            {
                values[index] = BinaryPrimitives.ReadUInt32LittleEndian(header.Take(4));
            }
        }

        return values;
    }

    /// <summary>
    /// Walks LZMA2 chunk headers without decoding: it reads each control byte and size fields,
    /// checks the order of resets and properties, adds up unpacked sizes, and seeks over packed
    /// bytes. The walk must end on a 0 control byte exactly at end, with total output equal to
    /// expected.
    /// </summary>
    private static void ScanLzma2(
        Stream input,
        long offset,
        long length,
        long expected,
        CancellationToken cancellation)
    {
        input.Position = offset;
        long end = checked(offset + length);

        // Bounded by end rather than by stream length, so a chunk header cannot run into the next
        // folder.
        int Read()
        {
            if (input.Position >= end)
            {
                throw CvoArchiveException.Localized(
                    ImportIssue.MalformedStructure,
                    "Archive.FrameTruncated",
                    "Truncated LZMA2 frame.");
            }

            int value = input.ReadByte();
            if (value < 0)
            {
                throw CvoArchiveException.Localized(
                    ImportIssue.MalformedStructure,
                    "Archive.PayloadTruncated",
                    "Truncated LZMA2 payload.");
            }

            return value;
        }

        long produced = 0;
        // clean is true until a dictionary reset appears, properties until a properties byte
        // appears, and dictionary while the next compressed chunk must reset state (at the start
        // and after every stored chunk).
        bool clean = true;
        bool dictionary = true;
        bool properties = true;

        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            int control = Read();

            if (control == 0)
            {
                if (input.Position != end || produced != expected)
                {
                    throw CvoArchiveException.Localized(
                        ImportIssue.MalformedStructure,
                        "Archive.FrameLengths",
                        "LZMA2 packed/output lengths disagree with the 7z folder.");
                }

                break;
            }

            // 16-bit big-endian size plus one: bytes 0x00 0xFF give 256.
            int unpackedChunk = (Read() << 8) + Read() + 1;
            int packedChunk;

            // Controls 1 and 2 are stored chunks whose packed size equals their unpacked size;
            // only 1 counts as a dictionary reset, so a stream that starts with 2 fails.
            if (control is 1 or 2)
            {
                if (control == 1)
                {
                    clean = false;
                }

                if (clean)
                {
                    throw CvoArchiveException.Localized(
                        ImportIssue.MalformedStructure,
                        "Archive.RawDictionaryReset",
                        "LZMA2 raw data lacks its initial dictionary reset.");
                }

                dictionary = true;
                packedChunk = unpackedChunk;
            }
            else
            {
                if (control < 0x80)
                {
                    throw CvoArchiveException.Localized(
                        ImportIssue.MalformedStructure,
                        "Archive.ControlByte",
                        "Invalid LZMA2 control byte.");
                }

                // The low five control bits supply bits 16–20 of the size: control 0xE1 with bytes
                // 0x00 0xFF gives 65,536 + 256 = 65,792.
                unpackedChunk += (control & 0x1F) << 16;
                packedChunk = (Read() << 8) + Read() + 1;

                // The thresholds nest: 0xE0 and above reset the dictionary, 0xC0 and above carry a
                // properties byte, and 0xA0 and above reset state.
                if (control >= 0xE0)
                {
                    clean = false;
                }

                if (clean)
                {
                    throw CvoArchiveException.Localized(
                        ImportIssue.MalformedStructure,
                        "Archive.CompressedDictionaryReset",
                        "LZMA2 compressed data lacks dictionary reset.");
                }

                if (control >= 0xC0)
                {
                    int properties5 = Read();
                    // The byte must be below 225, and its remainder mod 9 plus (byte / 9) mod 5
                    // must not exceed 4. Example: 70 gives remainder 7 and fails; 93 gives 3 + 0
                    // and passes.
                    if (properties5 >= 9 * 5 * 5 ||
                        (properties5 % 9) + (properties5 / 9 % 5) > 4)
                    {
                        throw CvoArchiveException.Localized(
                            ImportIssue.MalformedStructure,
                            "Archive.LiteralProperties",
                            "Invalid LZMA2 literal properties.");
                    }

                    properties = false;
                }

                if (properties)
                {
                    throw CvoArchiveException.Localized(
                        ImportIssue.MalformedStructure,
                        "Archive.MissingLiteralProperties",
                        "LZMA2 compressed data lacks literal properties.");
                }

                if (control >= 0xA0)
                {
                    dictionary = false;
                }

                if (dictionary)
                {
                    throw CvoArchiveException.Localized(
                        ImportIssue.MalformedStructure,
                        "Archive.StateReset",
                        "LZMA2 compressed data lacks required state reset.");
                }
            }

            // The running total is compared with the folder size after every chunk, so an
            // oversized stream fails before it is fully walked.
            produced = checked(produced + unpackedChunk);
            if (produced > expected)
            {
                throw CvoArchiveException.Localized(
                    ImportIssue.ResourceLimitExceeded,
                    "Archive.FramedOutputLimit",
                    "LZMA2 framed output exceeds its bounded declared size.");
            }

            // The chunk payload must fit inside this packed stream; Seek then skips it without
            // reading.
            if (packedChunk > end - input.Position)
            {
                throw CvoArchiveException.Localized(
                    ImportIssue.MalformedStructure,
                    "Archive.ChunkExtent",
                    "LZMA2 chunk extends beyond its packed stream.");
            }

            input.Seek(packedChunk, SeekOrigin.Current);
        }
    }

    /// <summary>
    /// Reads length bytes from offset in buffer-sized blocks and feeds them to CrcAppend; starting
    /// from all ones and inverting at the end gives the same value as Crc. A zero-byte read before
    /// length is used up counts as truncation.
    /// </summary>
    private static uint PackedCrc(
        Stream input,
        long offset,
        long length,
        byte[] buffer,
        CancellationToken cancellation)
    {
        input.Position = offset;
        uint crc = uint.MaxValue;

        while (length > 0)
        {
            cancellation.ThrowIfCancellationRequested();

            int count = input.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
            if (count == 0)
            {
                throw CvoArchiveException.Localized(
                    ImportIssue.MalformedStructure,
                    "Archive.CrcTruncated",
                    "Truncated packed stream during CRC verification.");
            }

            crc = CrcAppend(crc, buffer.AsSpan(0, count));
            length -= count;
        }

        return ~crc;
    }

    /// <summary>
    /// Each entry is the CRC remainder of its byte value after eight shift-and-XOR steps with the
    /// reflected polynomial.
    /// </summary>
    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];

        for (uint index = 0; index < table.Length; index++)
        {
            uint value = index;
            for (int bit = 0; bit < 8; bit++)
            {
                value = (value >> 1) ^ ((value & 1) != 0 ? 0xEDB88320u : 0u);
            }

            table[index] = value;
        }

        return table;
    }

    /// <summary>
    /// A raw update with no initial or final inversion, so callers can chain it over several spans;
    /// Crc and PackedCrc add both inversions.
    /// </summary>
    internal static uint CrcAppend(uint crc, ReadOnlySpan<byte> bytes)
    {
        foreach (byte value in bytes)
        {
            crc = (crc >> 8) ^ CrcTable[(byte)(crc ^ value)];
        }

        return crc;
    }

    internal static uint Crc(ReadOnlySpan<byte> bytes) => ~CrcAppend(uint.MaxValue, bytes);

    /// <summary>
    /// A forward-only cursor over a span. As a ref struct it stays on the stack, and methods that
    /// take it by ref advance the caller's copy. Without ref, the caller would re-read the same
    /// bytes. Every read throws on truncation rather than returning partial data.
    /// </summary>
    private ref struct Header(
        ReadOnlySpan<byte> bytes,
        CancellationToken cancellation)
    {
        private readonly CancellationToken cancellation = cancellation;
        private ReadOnlySpan<byte> remaining = bytes;

        internal byte Byte()
        {
            // Checked on every byte, so parsing a large metadata block stays cancellable.
            cancellation.ThrowIfCancellationRequested();

            if (remaining.IsEmpty)
            {
                throw CvoArchiveException.Localized(
                    ImportIssue.MalformedStructure,
                    "Archive.MetadataTruncated",
                    "Truncated 7z metadata.");
            }

            byte value = remaining[0];
            remaining = remaining[1..];
            return value;
        }

        internal ReadOnlySpan<byte> Take(int size)
        {
            // A negative size or one beyond the remaining bytes throws instead of slicing out of
            // range.
            if (size < 0 || size > remaining.Length)
            {
                throw CvoArchiveException.Localized(
                    ImportIssue.MalformedStructure,
                    "Archive.PropertyTruncated",
                    "Truncated 7z property.");
            }

            ReadOnlySpan<byte> result = remaining[..size];
            remaining = remaining[size..];
            return result;
        }

        /// <summary>
        /// The first byte's high bits, counted from the top, give the number of following
        /// little-endian bytes, and its remaining low bits supply the top of the value. Example:
        /// 0x05 gives 5; 0x81 0x23 gives 0x23 | (0x01 &lt;&lt; 8) = 0x123; 0xFF reads eight more
        /// bytes and uses none of its own bits.
        /// </summary>
        internal ulong Number()
        {
            byte first = Byte();
            int mask = 0x80;
            ulong value = 0;

            for (int pos = 0; pos < 8; pos++)
            {
                if ((first & mask) == 0)
                {
                    return value | ((ulong)(first & (mask - 1)) << (8 * pos));
                }

                value |= (ulong)Byte() << (8 * pos);
                mask >>= 1;
            }

            return value;
        }

        internal void Expect(ulong expected)
        {
            if (Number() != expected)
            {
                throw CvoArchiveException.Localized(
                    ImportIssue.MalformedStructure,
                    "Archive.UnexpectedSection",
                    "Unexpected 7z section.");
            }
        }

        /// <summary>
        /// Counts above 65,536 throw, which also keeps the int cast and the array allocations the
        /// callers make bounded.
        /// </summary>
        internal int Count()
        {
            ulong value = Number();
            if (value > 65_536)
            {
                throw CvoArchiveException.Localized(
                    ImportIssue.ResourceLimitExceeded,
                    "Archive.CountLimit",
                    "7z count exceeds the 65,536-entry metadata ceiling.");
            }

            return (int)value;
        }

        /// <summary>
        /// maximum is inclusive; a value equal to it is returned.
        /// </summary>
        internal long Length(long maximum)
        {
            ulong value = Number();
            if (value > (ulong)maximum)
            {
                throw CvoArchiveException.Localized(
                    ImportIssue.ResourceLimitExceeded,
                    "Archive.SizeLimit",
                    "7z size exceeds the documented resource ceiling.");
            }

            return (long)value;
        }

        /// <summary>
        /// Reads a length of at most 8 MiB, removes that many bytes from this cursor, and returns a
        /// new cursor over just those bytes with the same cancellation token.
        /// </summary>
        internal Header Section()
        {
            long length = Length(0x00800000);
            return new Header(Take((int)length), cancellation);
        }

        /// <summary>
        /// Bits are taken most significant first, and unused low bits of the last byte are ignored.
        /// Example: count 10 reads two bytes and uses 8 + 2 bits.
        /// </summary>
        internal bool[] Bits(int count)
        {
            var values = new bool[count];
            int index = 0;
            while (index < count)
            {
                byte value = Byte();
                for (int mask = 0x80; mask != 0 && index < count; mask >>= 1)
                {
                    values[index++] = (value & mask) != 0;
                }
            }

            return values;
        }

        /// <summary>
        /// A leading 0 is followed by an explicit bit vector; 1 means every item is defined and
        /// reads nothing more.
        /// </summary>
        internal bool[] Defined(int count)
        {
            return Byte() switch
            {
                0 => Bits(count),
                1 => Enumerable.Repeat(true, count).ToArray(),
                _ => throw CvoArchiveException.Localized(
                    ImportIssue.MalformedStructure,
                    "Archive.DefinedVector",
                    "Invalid 7z defined vector."),
            };
        }

        /// <summary>
        /// Scans for a two-byte zero unit at even offsets from the cursor. A limit of 86 bytes is
        /// 43 UTF-16 units, the longest accepted path. The decoder is little-endian, without a byte
        /// order mark, and throws on invalid surrogates.
        /// </summary>
        internal string Name()
        {
            int length = 0;
            for (; length + 1 < remaining.Length &&
                (remaining[length] != 0 || remaining[length + 1] != 0);
                length += 2)
            {
            }

            if (length + 1 >= remaining.Length)
            {
                throw CvoArchiveException.Localized(
                    ImportIssue.MalformedStructure,
                    "Archive.NameTerminator",
                    "Unterminated 7z name.");
            }

            if (length > 86)
            {
                throw CvoArchiveException.Localized(
                    ImportIssue.UnsafePath,
                    "Archive.PathLength",
                    "Noncanonical or oversized package path.");
            }

            string value;
            try
            {
                value = new UnicodeEncoding(false, false, true)
                    .GetString(Take(length));
            }
            catch (DecoderFallbackException exception)
            {
                throw CvoArchiveException.Localized(
                    ImportIssue.UnsafePath,
                    "Archive.MalformedPath",
                    "Malformed UTF16 package path.",
                    exception);
            }

            // Consumes the two-byte terminator found by the scan.
            Take(2);
            return value;
        }

        /// <summary>
        /// Called once a section or the whole header is parsed; leftover bytes mean a size prefix
        /// or property layout did not match.
        /// </summary>
        internal void Finish()
        {
            if (!remaining.IsEmpty)
            {
                throw CvoArchiveException.Localized(
                    ImportIssue.MalformedStructure,
                    "Archive.TrailingProperty",
                    "Unexpected trailing 7z property bytes.");
            }
        }

        /// <summary>
        /// Consumes the rest of the cursor and throws at the first nonzero byte.
        /// </summary>
        internal void ZeroPadding()
        {
            while (!remaining.IsEmpty)
            {
                if (Byte() != 0)
                {
                    throw CvoArchiveException.Localized(
                        ImportIssue.MalformedStructure,
                        "Archive.DummyPadding",
                        "Nonzero 7z dummy padding.");
                }
            }
        }
    }
}
