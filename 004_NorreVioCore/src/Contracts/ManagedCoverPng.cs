/*
 * Checks that PNG bytes form a restricted envelope without decoding any pixels. It checks the
 * signature and size limits, then walks every chunk and verifies its CRC-32. Only IHDR, IDAT,
 * IEND, sRGB, gAMA and pHYs chunks are accepted, in a fixed order. IHDR must come first and
 * describe 8-bit RGBA at the expected size, and IEND must end the buffer exactly. Screenshot mode
 * raises the dimension, pixel-count and byte limits.
 */
using System.Buffers.Binary;

namespace NorreVio.Core.Contracts;

public static class ManagedCoverPng
{
    public static bool Verify(ReadOnlySpan<byte> bytes, int width, int height) => VerifyEnvelope(bytes, width, height, false);
    public static bool VerifyScreenshot(ReadOnlySpan<byte> bytes, int width, int height) => VerifyEnvelope(bytes, width, height, true);

    private static bool VerifyEnvelope(ReadOnlySpan<byte> bytes, int width, int height, bool screenshot)
    {
        var maxDimension = screenshot ? 8192 : 2048;
        var maximumEncodedBytes = (screenshot ? 32 : 8) * 1024 * 1024;
        // The 45-byte floor is the 8-byte signature, a 25-byte IHDR chunk and a 12-byte IEND. For
        // covers, 2048x2048 gives 4,194,304 pixels, exactly the 4*1024*1024 cap, so it passes.
        if (bytes.Length < 45 || bytes.Length > maximumEncodedBytes || width < 1 || width > maxDimension || height < 1 || height > maxDimension
            || (long)width * height > (screenshot ? 16 * 1024 * 1024 : 4 * 1024 * 1024)
            || !bytes[..8].SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) return false;
        var offset = 8;
        var ihdr = false;
        var idat = false;
        var iend = false;
        while (offset < bytes.Length)
        {
            if (bytes.Length - offset < 12) return false;
            var length = BinaryPrimitives.ReadUInt32BigEndian(bytes[offset..]);
            // Comparing as uint keeps a huge declared length from going negative when cast to int.
            // The right side cannot be negative because at least 12 bytes remain.
            if (length > (uint)(bytes.Length - offset - 12)) return false;
            var chunkLength = (int)length;
            var type = bytes.Slice(offset + 4, 4);
            var data = bytes.Slice(offset + 8, chunkLength);
            const uint crcSeed = 0xffffffff;
            const uint crcPolynomialMask = 0xedb88320;
            var crc = crcSeed;
            // Reflected CRC-32 over the type and data bytes. The mask 0u - (crc & 1) is all ones
            // when the low bit is set and zero otherwise, so the polynomial is XORed in without
            // branching.
            foreach (var b in bytes.Slice(offset + 4, chunkLength + 4)) { crc ^= b; for (var i = 0; i < 8; i++) crc = (crc >> 1) ^ (crcPolynomialMask & (0u - (crc & 1))); }
            if (~crc != BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(offset + 8 + chunkLength, 4))) return false;
            if (type.SequenceEqual("IHDR"u8))
            {
                // Bytes 8 to 12 require bit depth 8, colour type 6 (RGBA), and zero compression,
                // filter and interlace methods.
                if (ihdr || offset != 8 || chunkLength != 13 || BinaryPrimitives.ReadUInt32BigEndian(data) != width || BinaryPrimitives.ReadUInt32BigEndian(data[4..]) != height
                    || data[8] != 8 || data[9] != 6 || data[10] != 0 || data[11] != 0 || data[12] != 0) return false;
                ihdr = true;
            }
            else if (type.SequenceEqual("IDAT"u8)) { if (!ihdr || iend) return false; idat = true; }
            else if (type.SequenceEqual("IEND"u8)) { if (!idat || chunkLength != 0 || offset + 12 != bytes.Length) return false; iend = true; }
            else if (type.SequenceEqual("sRGB"u8)) { if (!ihdr || idat || chunkLength != 1 || data[0] > 3) return false; }
            else if (type.SequenceEqual("gAMA"u8)) { if (!ihdr || idat || chunkLength != 4 || BinaryPrimitives.ReadUInt32BigEndian(data) != 45455) return false; }
            else if (type.SequenceEqual("pHYs"u8)) { if (!ihdr || idat || chunkLength != 9) return false; }
            else return false;
            offset += chunkLength + 12;
        }
        // The loop ends only when offset lands exactly on the end, so this is true only if the
        // last chunk was IEND.
        return iend;
    }
}
