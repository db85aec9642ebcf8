/*
 * Converts a whole mono or stereo PCM16 or float32 WAV stream to Opus. Samples are read into
 * memory as floats, resampled to 48000 Hz when the source rate differs, and each one is checked to
 * be finite. The source frame count is then confirmed to have been fully read before the buffer
 * goes to OggAudioCodec.EncodeOpus. Source and prepared durations are returned in frames.
 */
using NorreVio.Core.Contracts;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace NorreVio.Audio;

static class OpusAssetEncoder
{
    internal sealed record Result(OriginalAudioDuration Source, OriginalAudioDuration Prepared);

    internal static Result EncodeWave(Stream wave, Stream output, CancellationToken cancellation)
    {
        using var reader = new WaveFileReader(wave);
        var format = reader.WaveFormat;
        // The format must be PCM16 or float32 with a matching BlockAlign (stereo 16-bit gives 4).
        // The data must be non-empty and hold only whole frames.
        if (format.Channels is < 1 or > 2 || format.SampleRate <= 0 || (format.Encoding != WaveFormatEncoding.Pcm ||
            format.BitsPerSample != 16) && (format.Encoding != WaveFormatEncoding.IeeeFloat ||
            format.BitsPerSample != 32) ||
            format.BlockAlign != format.Channels * (format.BitsPerSample / 8) || reader.Length == 0 ||
            reader.Length % format.BlockAlign != 0)
            throw new InvalidDataException("Opus conversion supports complete PCM16/float32 WAV, mono/stereo.");
        // Frames, not bytes: 176400 bytes of stereo PCM16 is 44100 frames.
        var sourceDuration = reader.Length / format.BlockAlign;
        var sampleProvider = reader.ToSampleProvider();
        long counted = 0;
        // Counting wraps the reader before the resampler, so counted tallies source samples rather
        // than 48 kHz output.
        sampleProvider = new Counting(sampleProvider, n => counted += n);
        if (format.SampleRate != 48000) sampleProvider = new WdlResamplingSampleProvider(sampleProvider, 48000);
        // Twice the source sample count is only an initial capacity, capped at 67108864 floats.
        // The list still grows past it.
        var floats = new List<float>(checked((int)Math.Min(sourceDuration * format.Channels * 2,
            67108864L)));
        var buffer = new float[4096 * format.Channels];
        int read;
        while ((read = sampleProvider.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancellation.ThrowIfCancellationRequested();
            for (var index = 0; index < read; index++)
                if (!float.IsFinite(buffer[index]))
                    throw new InvalidDataException("Nonfinite source PCM.");
            floats.AddRange(buffer.AsSpan(0, read));
        }

        // Frames times channels must equal the samples the reader actually delivered.
        if (counted != sourceDuration * format.Channels)
            throw new InvalidDataException("Truncated or incomplete source frames.");
        if (floats.Count == 0 || floats.Count % format.Channels != 0)
            throw new InvalidDataException("No complete source frames.");
        OggAudioCodec.EncodeOpus(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(floats),
            format.Channels, output, cancellation);
        // Prepared length comes from the resampled output, so one second at 44100 Hz yields about
        // 48000 frames.
        return new(new(sourceDuration, format.SampleRate), new(floats.Count / format.Channels, 48000));
    }

    sealed class Counting(ISampleProvider source, Action<int> observe) : ISampleProvider
    {
        public WaveFormat WaveFormat => source.WaveFormat;
        public int Read(float[] buffer, int offset, int count)
        {
            var result = source.Read(buffer, offset, count);
            observe(result);
            return result;
        }
    }
}
