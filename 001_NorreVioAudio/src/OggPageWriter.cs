/*
 * Serializes packets into Ogg pages for one logical stream, numbering the pages from zero and
 * stamping each with its CRC. Each packet passed to WritePage is laced whole into that page and
 * the continuation flag is never set, so callers must keep each page within 255 lacing values.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Linq;

namespace NorreVio.Audio;

internal sealed class OggPageWriter(Stream output, uint serial)
{
    private uint sequence;

    internal void WritePage(IReadOnlyList<byte[]> packets, long granule, bool beginOfStream, bool endOfStream)
    {
        var lacing = new List<byte>();
        foreach (var packet in packets)
        {
            var remaining = packet.Length;
            while (remaining >= 255) { lacing.Add(255); remaining -= 255; }
            lacing.Add((byte)remaining);
        }
        // For example, a 600-byte packet takes 255, 255 and 90, which is three segments.
        if (lacing.Count > 255) throw new InvalidOperationException("Ogg page exceeds 255 segments.");
        var bodyLength = packets.Sum(p => p.Length);
        var page = new byte[27 + lacing.Count + bodyLength];
        "OggS"u8.CopyTo(page); page[4] = 0; page[5] = (byte)((beginOfStream ? 2 : 0) | (endOfStream ? 4 : 0));
        BinaryPrimitives.WriteInt64LittleEndian(page.AsSpan(6), granule);
        BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(14), serial);
        BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(18), sequence++);
        page[26] = (byte)lacing.Count; lacing.CopyTo(page, 27);
        var destination = 27 + lacing.Count;
        foreach (var packet in packets) { packet.CopyTo(page, destination); destination += packet.Length; }
        // The CRC field is still zero from allocation when the checksum is computed, which matches
        // the check in OggPacketReader.
        BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(22), OggCrc.Compute(page));
        output.Write(page);
    }
}
