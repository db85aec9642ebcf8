/*
 * Turns a WAV, Ogg Vorbis or Ogg Opus asset into one mono 48 kHz float array, and also hashes an
 * asset's raw file bytes. Open resolves a reference to a stream, and Decode buffers the whole
 * stream. The first four bytes choose the WAV reader or OggAudioCodec, and both produce an OggPcm.
 * Prepare then averages the channels to mono and resamples with the WDL resampler when the rate
 * differs. File and decoder errors are rethrown as AssetException with a failure kind, and empty
 * or non-finite output is rejected with the original duration attached.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Audio;

/// <summary>
/// Decodes WAV, Ogg Vorbis and Ogg Opus assets to complete 48 kHz mono float PCM
/// (<see cref="AudioEvidenceStore.DecoderIdentity"/>). Managed references are read through the
/// profile asset store; absolute paths (import staging) are read directly.
/// </summary>
public sealed class WaveAssetDecoder(string? storeRoot, IProfileAssetStore? assets) : IAssetDecoder, IAssetContentIdentity
{
    private const int PreparedRate = 48_000;

    /// <summary>
    /// The blocking decode runs on the thread pool, and a token already cancelled keeps the work
    /// from starting.
    /// </summary>
    public Task<PreparedPcm> DecodeAsync(AssetReference asset, CancellationToken cancellation)
        => Task.Run(() => Decode(asset, cancellation), cancellation);

    public string ContentSha256(AssetReference asset, CancellationToken cancellation)
    {
        using var stream = Open(asset);
        // The hash covers the raw file bytes, not the decoded PCM, as lowercase hex.
        try { return Convert.ToHexStringLower(SHA256.HashData(stream)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { throw new AssetException(AssetFailure.FileUnreadable, "The audio file cannot be read: " + exception.Message, exception); }
    }

    private Stream Open(AssetReference asset)
    {
        try
        {
            // Precedence: a fully qualified path is read directly, then the asset store is used,
            // then storeRoot joined with the relative path.
            if (Path.IsPathFullyQualified(asset.Path))
                return new FileStream(asset.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (assets is not null) return assets.OpenRead(asset);
            if (storeRoot is not null)
                return new FileStream(Path.Combine(storeRoot, asset.Path), FileMode.Open, FileAccess.Read, FileShare.Read);
            throw new FileNotFoundException("No asset store is configured for this reference.", asset.Path);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        { throw new AssetException(AssetFailure.FileMissing, "The audio file is missing: " + exception.Message, exception); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { throw new AssetException(AssetFailure.FileUnreadable, "The audio file cannot be read: " + exception.Message, exception); }
    }

    private PreparedPcm Decode(AssetReference asset, CancellationToken cancellation)
    {
        // The whole file is buffered so the header can be read from GetBuffer and the decoders can
        // start again from position 0.
        using var content = new MemoryStream();
        using (var stream = Open(asset))
        {
            try { stream.CopyTo(content); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { throw new AssetException(AssetFailure.FileUnreadable, "The audio file cannot be read: " + exception.Message, exception); }
        }
        content.Position = 0;
        cancellation.ThrowIfCancellationRequested();
        // A file shorter than four bytes yields a shorter span that matches neither signature, so
        // it becomes UnsupportedFormat.
        var header = content.GetBuffer().AsSpan(0, (int)Math.Min(4, content.Length));
        OggPcm source;
        try
        {
            if (header.SequenceEqual("RIFF"u8)) source = DecodeWave(content, cancellation);
            else if (header.SequenceEqual("OggS"u8)) source = OggAudioCodec.Decode(content, cancellation);
            else throw new AssetException(AssetFailure.UnsupportedFormat,
                "The audio is not WAV, Ogg Vorbis or Ogg Opus.");
        }
        catch (Exception exception) when (exception is InvalidDataException or FormatException
            or EndOfStreamException or ArgumentException)
        { throw new AssetException(AssetFailure.DecodeFailed, "The audio cannot be decoded: " + exception.Message, exception); }
        // The duration is taken from the source frame count and rate before resampling, so it
        // describes the original file.
        var original = new OriginalAudioDuration(source.Frames, source.SampleRate);
        var samples = Prepare(source, cancellation);
        if (samples.Length == 0 || !samples.All(float.IsFinite))
            throw new AssetException(AssetFailure.InvalidAudioData,
                "The audio holds no complete finite frames.", null, original);
        return new(PreparedRate, 1, ImmutableCollectionsMarshal.AsImmutableArray(samples), original);
    }

    private static OggPcm DecodeWave(Stream content, CancellationToken cancellation)
    {
        using var reader = new WaveFileReader(content);
        var format = reader.WaveFormat;
        // The data length must be a whole number of blocks; for example, 16-bit stereo has a
        // BlockAlign of 4, so a 10-byte data chunk is rejected.
        if (format.Channels < 1 || format.SampleRate <= 0 || format.BlockAlign <= 0 || reader.Length % format.BlockAlign != 0)
            throw new InvalidDataException("The WAV format or data length is inconsistent.");
        var frames = reader.Length / format.BlockAlign;
        var provider = reader.ToSampleProvider();
        // The checked cast throws OverflowException instead of truncating when the sample count
        // exceeds the int range.
        var samples = new float[checked((int)(frames * format.Channels))];
        int read, total = 0;
        // Reads at most 65,536 floats per call, checking cancellation between chunks, and stops
        // when the provider returns 0.
        while (total < samples.Length && (read = provider.Read(samples, total, Math.Min(65_536, samples.Length - total))) > 0)
        {
            cancellation.ThrowIfCancellationRequested();
            total += read;
        }
        if (total != samples.Length) throw new InvalidDataException("The WAV data ends before its declared length.");
        return new(samples, format.Channels, format.SampleRate, frames);
    }

    private static float[] Prepare(OggPcm source, CancellationToken cancellation)
    {
        // Downmix by averaging, so a stereo frame of 0.4 and −0.2 becomes 0.1.
        var mono = new float[source.Frames];
        for (long frame = 0; frame < mono.Length; frame++)
        {
            float sum = 0;
            for (var channel = 0; channel < source.Channels; channel++)
                sum += source.Samples[frame * source.Channels + channel];
            mono[frame] = sum / source.Channels;
        }
        if (source.SampleRate == PreparedRate) return mono;
        var resampler = new WdlResamplingSampleProvider(new Samples(mono, source.SampleRate), PreparedRate);
        // The capacity is the expected output length plus 1,024 floats of slack; for example,
        // 44,100 frames at 44.1 kHz reserve 48,000 + 1,024.
        var output = new List<float>(checked((int)(mono.LongLength * PreparedRate / source.SampleRate + 1024)));
        var buffer = new float[16_384];
        int count;
        while ((count = resampler.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancellation.ThrowIfCancellationRequested();
            output.AddRange(buffer.AsSpan(0, count));
        }
        return [.. output];
    }

    /// <summary>
    /// Presents the mono array to the resampler as a one-channel float source; Read returns 0 once
    /// the array is used up, which ends the resampling loop.
    /// </summary>
    private sealed class Samples(float[] samples, int rate) : ISampleProvider
    {
        private int position;
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(rate, 1);
        public int Read(float[] buffer, int offset, int count)
        {
            count = Math.Min(count, samples.Length - position);
            Array.Copy(samples, position, buffer, offset, count);
            position += count;
            return count;
        }
    }
}
