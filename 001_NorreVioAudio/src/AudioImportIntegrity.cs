/*
 * Checks an imported audio stream's container structure before decoding, so that truncated or
 * damaged files are rejected whole. Validate rewinds the stream and dispatches on the container
 * name. Ogg pages are walked with checksum, serial and sequence checks. MP3 data has its leading
 * and trailing tag blocks stripped and is then walked frame by frame. FLAC only has its
 * stream-information block read. Any read past the end becomes an InvalidDataException, and other
 * container names pass without checks.
 */
using System.Buffers.Binary;

namespace NorreVio.Audio;

internal static class AudioImportIntegrity
{
    private static readonly uint[] CrcTable = MakeCrcTable();

    /// <summary>
    /// Builds the lookup table for the MSB-first CRC used by Ogg page checksums. Each entry is the
    /// index shifted into the top 8 bits and then reduced through eight rounds of the polynomial.
    /// </summary>
    private static uint[] MakeCrcTable()
    {
        var table = new uint[256];
        for (uint index = 0; index < 256; index++)
        {
            var value = index << 24;
            for (var bit = 0; bit < 8; bit++)
                value = (value & 0x8000_0000) != 0 ? (value << 1) ^ 0x04c1_1db7 : value << 1;
            table[index] = value;
        }
        return table;
    }

    /// <summary>
    /// Returns the FLAC total sample count, or null for every other container. compressedEnd is set
    /// only for MP3, to the offset where frame data ends before any trailing tags.
    /// </summary>
    public static long? Validate(Stream source, string container, CancellationToken token,
        out long? compressedEnd)
    {
        compressedEnd = null;
        source.Position = 0;
        try
        {
            switch (container)
            {
                case "ogg": Ogg(source, token); break;
                case "mp3": compressedEnd = Mp3(source, token); break;
                case "flac": return Flac(source);
            }
            return null;
        }
        catch (EndOfStreamException exception)
        {
            throw new InvalidDataException("The audio file is truncated. No partial audio was imported.", exception);
        }
    }

    private static long Flac(Stream source)
    {
        Span<byte> block = stackalloc byte[42];
        source.ReadExactly(block);
        // Requires the magic, then a first metadata block whose low 7 type bits are zero and whose
        // 24-bit length is exactly 34, matching the stream-information layout.
        if (!block[..4].SequenceEqual("fLaC"u8) || (block[4] & 0x7f) != 0
            || block[5] != 0 || block[6] != 0 || block[7] != 34)
            throw new InvalidDataException("The FLAC stream information is damaged.");
        // Reading eight bytes from offset 18 and keeping the low 36 bits yields the total-sample
        // field: the low nibble of byte 21 plus bytes 22 to 25.
        return (long)(BinaryPrimitives.ReadUInt64BigEndian(block[18..]) & 0x0000_000f_ffff_ffff);
    }

    private static void Ogg(Stream source, CancellationToken token)
    {
        // 27 header bytes, plus at most 255 segment entries of at most 255 bytes each, gives 27 +
        // 255 + 65025 = 65307, the largest possible page.
        var header = new byte[65307];
        uint? serial = null;
        uint expectedPage = 0;
        var first = true;
        var complete = false;
        while (source.Position < source.Length)
        {
            token.ThrowIfCancellationRequested();
            source.ReadExactly(header, 0, 27);
            if (!header.AsSpan(0, 4).SequenceEqual("OggS"u8) || header[4] != 0)
                throw new InvalidDataException("The Ogg page header is damaged.");
            var segments = header[26];
            source.ReadExactly(header, 27, segments);
            var payload = 0;
            for (var index = 0; index < segments; index++) payload += header[27 + index];
            source.ReadExactly(header, 27 + segments, payload);
            var total = 27 + segments + payload;
            var declared = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(22, 4));
            // The checksum field is zeroed before the whole page is hashed, because the stored
            // value was computed with that field as zero.
            header.AsSpan(22, 4).Clear();
            var checksum = 0u;
            for (var index = 0; index < total; index++)
                checksum = (checksum << 8) ^ CrcTable[(((int)(checksum >> 24)) ^ header[index]) & 0xff];
            if (declared != checksum) throw new InvalidDataException("The Ogg audio contains a damaged page checksum.");
            var value = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(14, 4));
            var sequence = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(18, 4));
            if (first)
            {
                // The first page must carry the beginning-of-stream flag and sequence 0. Later
                // pages must keep its serial, never carry that flag again, and never follow a page
                // with the end flag, which rules out chained and multiplexed streams.
                if ((header[5] & 0x02) == 0 || sequence != 0)
                    throw new InvalidDataException("The beginning of the Ogg stream is missing.");
                serial = value; first = false;
            }
            else if (complete || value != serial || (header[5] & 0x02) != 0)
                throw new InvalidDataException("Chained or multiplexed Ogg streams are not supported. Choose one complete audio stream.");
            if (sequence != expectedPage) throw new InvalidDataException("The Ogg audio has missing or reordered pages.");
            expectedPage++;
            complete = (header[5] & 0x04) != 0;
        }
        // An empty stream, or one whose last page lacks the end-of-stream flag, is treated as
        // truncated.
        if (first || !complete) throw new InvalidDataException("The end of the Ogg audio is missing. No partial audio was imported.");
    }

    private static long Mp3(Stream source, CancellationToken token)
    {
        var header = new byte[10];
        while (source.Length - source.Position >= 10)
        {
            token.ThrowIfCancellationRequested();
            var position = source.Position;
            source.ReadExactly(header);
            if (!header.AsSpan(0, 3).SequenceEqual("ID3"u8)) { source.Position = position; break; }
            // An ID3v2 size excludes the 10-byte header, and a version 4 tag with the footer flag
            // has 10 more bytes after its body. Consecutive leading tags are all skipped.
            source.Position = position + 10 + Id3Size(header) + (header[3] == 4 && (header[5] & 0x10) != 0 ? 10 : 0);
            if (source.Position > source.Length) throw new InvalidDataException("The MP3 ID3 metadata is truncated.");
        }
        var end = source.Length;
        if (end >= 128)
        {
            var saved = source.Position;
            source.Position = end - 128;
            source.ReadExactly(header.AsSpan(0, 3));
            if (header.AsSpan(0, 3).SequenceEqual("TAG"u8)) end -= 128;
            source.Position = saved;
        }
        if (end >= 32)
        {
            var saved = source.Position;
            source.Position = end - 32;
            var footer = new byte[32];
            source.ReadExactly(footer);
            if (footer.AsSpan(0, 8).SequenceEqual("APETAGEX"u8))
            {
                var size = BinaryPrimitives.ReadUInt32LittleEndian(footer.AsSpan(12, 4));
                if (size < 32 || size > end) throw new InvalidDataException("The MP3 metadata is damaged.");
                // The APE footer's size covers the items and footer but not the optional header,
                // so the header bit removes 32 more bytes. For example, size 100 with a header
                // trims 132 bytes.
                end -= size;
                if ((BinaryPrimitives.ReadUInt32LittleEndian(footer.AsSpan(20, 4)) & 0x8000_0000) != 0) end -= 32;
            }
            source.Position = saved;
        }
        var minimum = source.Position;
        // An appended version 4 tag ends in a reversed-magic footer. Each one found moves end back
        // by its body plus header and footer, and its header must match the footer from the
        // version byte on.
        while (end - minimum >= 20)
        {
            token.ThrowIfCancellationRequested();
            source.Position = end - 10; source.ReadExactly(header);
            if (!header.AsSpan(0, 3).SequenceEqual("3DI"u8)) break;
            var begin = end - 20 - Id3Size(header);
            if (header[3] != 4 || (header[5] & 0x10) == 0 || begin < minimum)
                throw new InvalidDataException("The appended MP3 metadata is damaged.");
            var footerCopy = (byte[])header.Clone();
            source.Position = begin; source.ReadExactly(header);
            if (!header.AsSpan(0, 3).SequenceEqual("ID3"u8) || !header.AsSpan(3).SequenceEqual(footerCopy.AsSpan(3)))
                throw new InvalidDataException("The appended MP3 metadata boundary is damaged.");
            end = begin;
        }
        source.Position = minimum;
        var frames = 0L;
        int[] layerIII = [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320];
        int[] layerII = [0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160];
        int[] rates = [44100, 48000, 32000];
        uint? format = null;
        uint? declaredFrames = null;
        while (source.Position < end)
        {
            token.ThrowIfCancellationRequested();
            var position = source.Position;
            if (end - position < 4) throw new InvalidDataException("The final MP3 frame is incomplete.");
            source.ReadExactly(header.AsSpan(0, 4));
            var value = BinaryPrimitives.ReadUInt32BigEndian(header);
            var version = (int)(value >> 19) & 0x03;
            var layerCode = (int)(value >> 17) & 0x03;
            var bitrate = (int)(value >> 12) & 0x0f;
            var sampleRate = (int)(value >> 10) & 0x03;
            // Accepts only frames with the 11-bit sync, a non-reserved version, layer bits 01, a
            // bitrate index other than 0 or 15, and a sample-rate index below 3.
            if ((value & 0xffe00000) != 0xffe00000 || version == 0x01 || layerCode != 0x01
                || bitrate == 0 || bitrate == 15 || sampleRate == 3)
                throw new InvalidDataException("The MP3 contains damaged or unsupported frame data.");
            var payload = (int)(value >> 6) & 0x03;
            // The format key keeps the version and sample-rate bits plus a mono flag. Bitrate may
            // therefore vary between frames, but version, rate or channel mode may not.
            var stream = value & 0x0018_0c00 | (uint)(payload == 0x03 ? 0x01 : 0);
            if (format is not null && format != stream) throw new InvalidDataException("MP3 streams that change sample rate or channel count are not supported.");
            format = stream;
            var rate = rates[sampleRate] / (version == 3 ? 1 : (version == 2 ? 2 : 4));
            // Frame length is the scaled bitrate divided by the rate, plus the padding bit. For
            // example, version 3 with bitrate index 9 (128) at 44100 gives 144000 * 128 / 44100 =
            // 417, or 418 when padded.
            var frameSize = (version == 3 ? 144000 * layerIII[bitrate] : 72000 * layerII[bitrate]) / rate
                + (int)(value >> 9 & 0x01);
            if (position + frameSize > end) throw new InvalidDataException("The final MP3 frame is truncated. No partial audio was imported.");
            if (frames == 0)
            {
                var frame = new byte[frameSize];
                header.AsSpan(0, 4).CopyTo(frame);
                source.ReadExactly(frame.AsSpan(4));
                var isMono = payload == 0x03;
                // The VBR header sits after the 4-byte frame header and the side information,
                // whose length depends on the version and on mono. Bit 0 of its flags says a frame
                // count follows.
                var vbr = 4 + (version == 3 ? isMono ? 17 : 32 : isMono ? 9 : 17);
                if (vbr + 12 <= frameSize && (frame.AsSpan(vbr, 4).SequenceEqual("Xing"u8)
                    || frame.AsSpan(vbr, 4).SequenceEqual("Info"u8))
                    && (BinaryPrimitives.ReadUInt32BigEndian(frame.AsSpan(vbr + 4, 4)) & 0x01) != 0)
                    declaredFrames = BinaryPrimitives.ReadUInt32BigEndian(frame.AsSpan(vbr + 8, 4));
            }
            source.Position = position + frameSize;
            frames++;
        }
        // A declared count excludes the frame that holds it, hence frames - 1. A file with no
        // frames is rejected as well.
        if (frames == 0 || (declaredFrames is not null && frames - 1 != declaredFrames.Value))
            throw new InvalidDataException("The MP3 is incomplete or its declared frame count is inconsistent.");
        return end;
    }

    private static long Id3Size(byte[] header)
    {
        // Each of the four size bytes is a 7-bit group, so a byte with its top bit set is damaged.
        // For example, 00 00 02 01 gives 2 * 128 + 1 = 257.
        if (header[6..10].Any(b => b > 127)) throw new InvalidDataException("The MP3 ID3 size is damaged.");
        return ((long)header[6] << 21) | ((long)header[7] << 14) | ((long)header[8] << 7) | header[9];
    }
}
