/*
 * Decodes Ogg Vorbis and Ogg Opus data into interleaved float PCM, and encodes interleaved float
 * PCM into Ogg Opus. Decode reads the first packet with Identify, which rewinds the stream, and
 * then passes the stream to the matching decoder. Vorbis input is first read end to end by
 * OggPacketReader so that its container checks run before NVorbis sees the data. Opus packets go
 * straight from that reader into Concentus. Both decoders limit output to MaxDecodedSamples floats
 * and reject non-finite samples, and Identify and DecodeVorbis set Position, so the input must be
 * seekable. EncodeOpus writes the two Opus header pages and then the audio pages through
 * OggPageWriter.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using Concentus;
using Concentus.Enums;
using NVorbis;

namespace NorreVio.Audio;

internal static class OggAudioCodec
{
    internal const int OpusRate = 48_000, OpusFrameSize = 960, EncodedBitrate = 96_000;
    /// <summary>
    /// The largest Opus packet duration, in frames per channel, is 120 ms at 48 kHz (0.12 × 48,000
    /// = 5,760), and it sizes the decode buffer.
    /// </summary>
    private const int MaxOpusFrameSamples = 5760;
    /// <summary>
    /// Limits decoded floats across all channels and is checked before each append, so an overlong
    /// or malformed stream throws InvalidDataException instead of growing the list without bound.
    /// </summary>
    private const long MaxDecodedSamples = 134_217_728;
    static OggAudioCodec()
    {
        // Runs before any encoder or decoder here is created, so the factory uses the managed
        // Concentus implementation.
        OpusCodecFactory.AttemptToUseNativeLibrary = false;
    }

    internal static OggCodec Identify(Stream input)
    {
        // Only the first packet is examined, and the finally block restores the position whether
        // detection succeeds, returns None or throws; only InvalidDataException is turned into
        // None.
        var checkpoint = input.Position;
        try
        {
            var reader = new OggPacketReader(input);
            var first = reader.NextPacket();
            if (first is null) return OggCodec.None;
            var packet = first.Value.Packet;
            // 19 and 30 bytes are the minimum sizes of an OpusHead and of a Vorbis identification
            // header, so the span reads here stay in range.
            if (packet.Length >= 19 && packet.AsSpan(0, 8).SequenceEqual("OpusHead"u8))
                return OggCodec.Opus;
            if (packet.Length >= 30 && packet[0] == 0x01 && packet.AsSpan(1, 6).SequenceEqual("vorbis"u8))
                return OggCodec.Vorbis;
            return OggCodec.None;
        }
        catch (InvalidDataException) { return OggCodec.None; }
        finally { input.Position = checkpoint; }
    }

    internal static OggPcm Decode(Stream input, CancellationToken cancellation) =>
        Identify(input) switch
        {
            OggCodec.Vorbis => DecodeVorbis(input, cancellation),
            OggCodec.Opus => DecodeOpus(input, cancellation),
            _ => throw new InvalidDataException("The data is not a supported Ogg Vorbis or Ogg Opus stream.")
        };

    internal static OggPcm DecodeVorbis(Stream input, CancellationToken cancellation)
    {
        // Validate the complete container before handing it to NVorbis.
        var checkpoint = input.Position;
        // A full pass through OggPacketReader throws on any container fault before decoding
        // starts, and the position is then rewound so NVorbis begins at the same header.
        var ogg = new OggPacketReader(input);
        while (ogg.NextPacket() is not null) cancellation.ThrowIfCancellationRequested();
        input.Position = checkpoint;

        // Passing false keeps the caller's stream open when the reader is disposed.
        using var reader = new VorbisReader(input, false);
        if (reader.Channels is not (1 or 2) || reader.SampleRate is <= 0 or > 768_000)
            throw new InvalidDataException("Ogg Vorbis requires mono or stereo and a valid sample rate.");
        // The initial capacity uses the declared length when it is positive (anything else counts
        // as 0) and is capped at the ceiling, so a large header value cannot force a huge
        // allocation.
        var pcm = new List<float>(checked((int)Math.Min(Math.Max(reader.TotalSamples, 0) * reader.Channels, MaxDecodedSamples)));
        var buffer = new float[4_096 * reader.Channels];
        int read;
        while ((read = reader.ReadSamples(buffer, 0, buffer.Length)) > 0)
        {
            cancellation.ThrowIfCancellationRequested();
            if (pcm.Count + (long)read > MaxDecodedSamples)
                throw new InvalidDataException("Decoded Ogg Vorbis exceeds the audio resource ceiling.");
            for (var index = 0; index < read; index++)
                if (!float.IsFinite(buffer[index])) throw new InvalidDataException("Nonfinite decoded PCM.");
            pcm.AddRange(buffer.AsSpan(0, read));
        }
        // A count that is not a multiple of the channel count means a partial frame; for example,
        // stereo with 4,097 floats fails here.
        if (pcm.Count == 0 || pcm.Count % reader.Channels != 0)
            throw new InvalidDataException("Empty or incomplete Ogg Vorbis frames.");
        long frames = pcm.Count / reader.Channels;
        if (reader.TotalSamples > 0)
        {
            if (frames < reader.TotalSamples)
                throw new InvalidDataException("Ogg Vorbis ended before its declared sample count.");
            // Fewer than 8,192 surplus frames are tolerated and trimmed: with 44,100 declared,
            // 44,544 decoded frames keep 44,100, while 52,292 decoded frames (8,192 extra) throw.
            if (frames - reader.TotalSamples >= 8_192)
                throw new InvalidDataException("Ogg Vorbis decoded far beyond its declared sample count.");
            frames = reader.TotalSamples;
        }
        // Slicing the list's backing span copies only the kept frames into the result array.
        var samples = CollectionsMarshal.AsSpan(pcm).Slice(0, checked((int)(frames * reader.Channels)));
        return new(samples.ToArray(), reader.Channels, reader.SampleRate, frames);
    }

    internal static OggPcm DecodeOpus(Stream input, CancellationToken cancellation)
    {
        // Reading starts at the current position, which Decode leaves at the stream start after
        // Identify; the first two packets must be OpusHead and OpusTags, and every later packet is
        // treated as audio.
        var reader = new OggPacketReader(input);
        if (reader.NextPacket() is not { } headPacket)
            throw new InvalidDataException("Missing OpusHead.");
        var head = headPacket.Packet;
        // The high nibble of the version byte must be zero, so versions 0 to 15 are accepted.
        if (head.Length < 19 || !head.AsSpan(0, 8).SequenceEqual("OpusHead"u8) ||
            (head[8] & 0xF0) != 0)
            throw new InvalidDataException("Unsupported OpusHead.");
        var channels = head[9];
        bool invalidHeader;
        switch (channels)
        {
            case 1: case 2: invalidHeader = false; break;
            default: invalidHeader = true; break;
        }
        // Byte 18 is the channel mapping family, and only family 0 (mono or stereo with no mapping
        // table) is handled.
        if (invalidHeader || head[18] != 0)
            throw new InvalidDataException("Ogg Opus requires mono or stereo with channel mapping family 0.");
        // Pre-skip counts 48 kHz frames to drop from the start, and the output gain is a signed
        // Q7.8 decibel value.
        var preSkip = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(10));
        var gain = BinaryPrimitives.ReadInt16LittleEndian(head.AsSpan(16));
        if (reader.NextPacket() is not { Packet: { Length: >= 8 } tags } || !tags.AsSpan(0, 8).SequenceEqual("OpusTags"u8))
            throw new InvalidDataException("Missing OpusTags.");
        var decoder = OpusCodecFactory.CreateDecoder(OpusRate, channels);
        var pcm = new List<float>();
        var frame = new float[MaxOpusFrameSamples * channels];
        var finalGranule = -1L;
        var ended = false;
        while (reader.NextPacket() is { } ogg)
        {
            cancellation.ThrowIfCancellationRequested();
            // Once a packet that closes the end-of-stream page has been decoded, any further
            // packet is an error.
            if (ended) throw new InvalidDataException("Ogg Opus data continues after its end of stream.");
            if (ogg.Packet.Length == 0) throw new InvalidDataException("Empty Opus packet.");
            var decoded = decoder.Decode(ogg.Packet, frame, MaxOpusFrameSamples);
            if (decoded <= 0) throw new InvalidDataException("An Opus packet did not decode.");
            if (pcm.Count + (long)decoded * channels > MaxDecodedSamples)
                throw new InvalidDataException("Decoded Ogg Opus exceeds the audio resource ceiling.");
            pcm.AddRange(frame.AsSpan(0, decoded * channels));
            // Only a packet that closes its page carries a usable granule, and the last one seen
            // becomes the stream's end position, which includes the pre-skip.
            if (ogg.PageGranule >= 0 && ogg.LastOnPage) finalGranule = ogg.PageGranule;
            if (ogg.EndOfStream && ogg.LastOnPage) ended = true;
        }
        if (!ended) throw new InvalidDataException("Ogg Opus ended without its end of stream.");
        long decodedFrames = pcm.Count / channels;
        // For example, a pre-skip of 312 with two 960-frame packets gives 1,920 decoded frames,
        // and a final granule of 1,312 keeps 1,000 frames starting at frame 312; a granule beyond
        // the decoded count, or one not past the pre-skip, is rejected.
        var validFrames = finalGranule - preSkip;
        if (finalGranule < 0 || validFrames <= 0 || finalGranule > decodedFrames)
            throw new InvalidDataException("Ogg Opus granule position does not match its decoded audio.");
        // 10^(gain/5120) turns Q7.8 decibels into an amplitude factor, so a gain of 1,280 (5 dB)
        // gives about 1.778, and a gain of zero skips the power call.
        var linearGain = gain == 0 ? 1.0f : MathF.Pow(10, gain / 5120.0f);
        var final = new float[checked(validFrames * channels)];
        for (long index = 0; index < final.Length; index++)
        {
            // The source index is offset by the pre-skip frames, so the dropped leading frames
            // never reach the result.
            var value = pcm[checked((int)(preSkip * channels + index))] * linearGain;
            if (!float.IsFinite(value)) throw new InvalidDataException("Nonfinite decoded PCM.");
            final[index] = value;
        }
        return new(final, channels, OpusRate, validFrames);
    }

    /// <summary>
    /// Encodes complete interleaved frames in 960-frame (20 ms) blocks and writes a whole Ogg Opus
    /// stream to output; no resampling is done, and the header records 48 kHz as the input rate.
    /// </summary>
    internal static void EncodeOpus(ReadOnlySpan<float> interleaved, int channels, Stream output, CancellationToken cancellation)
    {
        if (channels is not (1 or 2) || interleaved.Length == 0 || interleaved.Length % channels != 0)
            throw new ArgumentException("Opus encoding requires complete mono or stereo frames.");
        var frames = interleaved.Length / channels;
        var encoder = OpusCodecFactory.CreateEncoder(OpusRate, channels, OpusApplication.OPUS_APPLICATION_AUDIO);
        encoder.Bitrate = EncodedBitrate; encoder.UseVBR = true; encoder.Complexity = 10;
        var lookaheadValue = encoder.Lookahead;
        // Concentus exposes Lookahead as an int, but the Opus pre-skip header
        // field is a non-negative 16-bit little-endian value.  Reject an
        // out-of-range value before writing, rather than rely on uint16 wraparound.
        if (lookaheadValue is < 0 or > ushort.MaxValue)
            throw new InvalidOperationException("Unexpected Opus encoder lookahead.");
        var lookahead = (int)lookaheadValue;
        var serial = (uint)Environment.TickCount64 ^ 0x43564F50u;
        var writer = new OggPageWriter(output, serial);
        // Sets version 1 and the channel count, followed by the pre-skip and the 48 kHz rate; the
        // gain and mapping-family bytes stay zero, which means unity gain and family 0.
        var head = new byte[19];
        "OpusHead"u8.CopyTo(head); head[8] = 1; head[9] = (byte)channels;
        BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(10), (ushort)lookahead);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(12), (uint)OpusRate);
        writer.WritePage([head], granule: 0, beginOfStream: true, endOfStream: false);
        var vendor = "NorreVio"u8;
        // The OpusTags layout is the magic, a 32-bit vendor length, the vendor bytes, and then a
        // 32-bit user comment count left at zero; each header packet gets its own page.
        var tags = new byte[12 + vendor.Length + 4];
        "OpusTags"u8.CopyTo(tags); BinaryPrimitives.WriteUInt32LittleEndian(tags.AsSpan(8), (uint)vendor.Length);
        vendor.CopyTo(tags.AsSpan(12)); writer.WritePage([tags], granule: 0, beginOfStream: false, endOfStream: false);
        // Blocks cover the input plus the lookahead, rounded up: 1,000 frames with a lookahead of
        // 312 give (1,000 + 312 + 959) / 960 = 2 blocks, and a final granule of 1,312 lets a
        // decoder drop 312 frames and keep 1,000.
        var total = (frames + lookahead + OpusFrameSize - 1) / OpusFrameSize;
        var finalGranule = lookahead + frames;
        var input = new float[OpusFrameSize * channels];
        // 4,000 bytes is the largest packet the encoder is allowed to produce per block.
        var packet = new byte[4000];
        var pending = new List<byte[]>();
        int pendingSegments = 0;
        for (long block = 0; block < total; block++)
        {
            cancellation.ThrowIfCancellationRequested();
            // Clearing first leaves zeros once the input runs out, which pads the last partial
            // block and any block that only covers lookahead with silence.
            Array.Clear(input);
            long source = block * OpusFrameSize;
            var remaining = Math.Clamp(frames - source, 0, OpusFrameSize);
            if (remaining > 0) interleaved.Slice(checked((int)(source * channels)), checked((int)(remaining * channels))).CopyTo(input);
            var produced = encoder.Encode(input, OpusFrameSize, packet, packet.Length);
            if (produced <= 0) throw new InvalidOperationException("Opus encoding failed.");
            // Lacing segments for this packet are one per full 255 bytes plus a terminator, so 255
            // bytes need 2 and 300 bytes need 2.
            var needed = produced / 255 + 1;
            // An Ogg page has a 255-segment ceiling; split pages between Opus
            // audio packets without mixing the codec header packets above in.
            if (pendingSegments + needed > 255) { writer.WritePage(pending, source, false, false); pending.Clear(); pendingSegments = 0; }
            // The packet is copied because the packet buffer is reused for the next block.
            pending.Add(packet.AsSpan(0, produced).ToArray());
            pendingSegments += needed;
            // The last block always closes the stream: the pending packets go out with the
            // end-of-stream flag and a granule of lookahead + frames.
            if (block == total - 1) writer.WritePage(pending, finalGranule, false, true);
        }
        output.Flush();
    }
}
