/*
 * Parses a single logical Ogg stream page by page and returns complete packets one at a time.
 * NextPacket drains a queue that ReadPage fills after it checks each page's magic, CRC, flags,
 * serial and sequence number and joins the lacing segments into packets. A packet split across
 * pages waits in the partial buffer until a later page finishes it. A clean end returns null,
 * while leftover bytes after the end-of-stream page or an unfinished packet raise
 * InvalidDataException.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Linq;

namespace NorreVio.Audio;

/// <summary>
/// PageGranule and EndOfStream come from the page on which the packet finished, and LastOnPage
/// marks the final packet completed on that page.
/// </summary>
internal readonly record struct OggPacket(byte[] Packet, long PageGranule, bool LastOnPage, bool EndOfStream);

/// <summary>Strict complete-stream Ogg reader: verified page CRCs, one logical stream,
/// no gaps, out-of-order pages, headerless/unfinished packets, or trailing garbage.</summary>
internal sealed class OggPacketReader(Stream input)
{
    private readonly Queue<OggPacket> ready = new();
    private readonly List<byte> partial = [];
    private uint? serial;
    /// <summary>
    /// Starts at 0, so the first page must carry sequence number 0.
    /// </summary>
    private uint expectedSequence;
    private bool first = true, ended;

    internal OggPacket? NextPacket()
    {
        // Loops because a page may complete no packet at all (a run of 255-byte segments), which
        // leaves the queue empty.
        while (ready.Count == 0)
        {
            if (ended)
            {
                if (partial.Count != 0) throw new InvalidDataException("Ogg stream ends inside a packet.");
                if (input.ReadByte() != -1) throw new InvalidDataException("Data follows the Ogg end of stream.");
                return null;
            }
            if (!ReadPage())
            {
                if (partial.Count != 0) throw new InvalidDataException("Ogg stream ends inside a packet.");
                return null;
            }
        }
        return ready.Dequeue();
    }

    private bool ReadPage()
    {
        var header = new byte[27];
        var read = ReadFull(header);
        // Zero bytes before a header is a clean end, while a short header is a truncation error.
        if (read == 0) return false;
        if (read != header.Length || !header.AsSpan(0, 4).SequenceEqual("OggS"u8) || header[4] != 0)
            throw new InvalidDataException("Invalid Ogg page header.");
        var flags = header[5];
        var granule = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(6));
        var pageSerial = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(14));
        var sequence = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(18));
        var lacing = new byte[header[26]];
        if (ReadFull(lacing) != lacing.Length) throw new InvalidDataException("Truncated Ogg page.");
        // The body length is the sum of the lacing values, at most 255 × 255 bytes.
        var body = new byte[lacing.Sum(b => (int)b)];
        if (ReadFull(body) != body.Length) throw new InvalidDataException("Truncated Ogg page.");
        var pageBytes = new byte[header.Length + lacing.Length + body.Length];
        header.CopyTo(pageBytes, 0); lacing.CopyTo(pageBytes, 27); body.CopyTo(pageBytes, 27 + lacing.Length);
        var stored = BinaryPrimitives.ReadUInt32LittleEndian(pageBytes.AsSpan(22));
        // The checksum covers the whole page with its CRC field zeroed, in the same way
        // OggPageWriter produces it.
        pageBytes.AsSpan(22, 4).Clear();
        if (OggCrc.Compute(pageBytes) != stored) throw new InvalidDataException("Ogg page CRC mismatch.");
        var bos = (flags & 0x02) != 0; var eos = (flags & 0x04) != 0; var continued = (flags & 0x01) != 0;
        // Beginning-of-stream must be set on the first page and on no other, and flag bits above
        // the low three are rejected.
        if (first != bos || (flags & ~0x07) != 0) throw new InvalidDataException("Unexpected Ogg page flags.");
        if (serial is { } active && active != pageSerial) throw new InvalidDataException("Multiplexed Ogg streams are not supported.");
        if (sequence != expectedSequence) throw new InvalidDataException("Ogg page sequence gap.");
        // A continuation page must resume a buffered packet, and a page that is not a continuation
        // must not arrive while a packet is pending.
        if (continued != (partial.Count != 0)) throw new InvalidDataException("Ogg packet continuation mismatch.");
        serial = pageSerial; expectedSequence = sequence + 1; first = false; ended = eos;
        var offset = 0; var packets = new List<byte[]>();
        foreach (var segment in lacing)
        {
            partial.AddRange(body.AsSpan(offset, segment)); offset += segment;
            // A lacing value below 255 ends a packet, so a 255-byte packet is laced as 255
            // followed by 0.
            if (segment < 255) { packets.Add(partial.ToArray()); partial.Clear(); }
        }
        for (var index = 0; index < packets.Count; index++)
            ready.Enqueue(new(packets[index], granule, index == packets.Count - 1, ended));
        return true;
    }

    private int ReadFull(Span<byte> buffer)
    {
        var total = 0;
        // Stream.Read may return fewer bytes than requested, so it is repeated until the buffer
        // fills or the stream ends, and the returned count tells callers which happened.
        while (total < buffer.Length)
        {
            var read = input.Read(buffer[total..]);
            if (read == 0) break;
            total += read;
        }
        return total;
    }
}

/// <summary>
/// Computes the Ogg page CRC-32 with an MSB-first table lookup, a zero initial value and no final
/// inversion; the table is built once by passing each byte value through eight shift-and-XOR steps.
/// </summary>
internal static class OggCrc
{
    private static readonly uint[] Table = Build();
    private static uint[] Build()
    {
        var table = new uint[256];
        for (uint index = 0; index < 256; index++)
        {
            var value = index << 24;
            for (var bit = 0; bit < 8; bit++) value = (value & 0x80000000) != 0 ? (value << 1) ^ 0x04C11DB7 : value << 1;
            table[index] = value;
        }
        return table;
    }
    internal static uint Compute(ReadOnlySpan<byte> data)
    {
        uint crc = 0;
        foreach (var value in data) crc = (crc << 8) ^ Table[(int)((crc >> 24) ^ value)];
        return crc;
    }
}
