/*
 * Checks the audio import and decode path end to end, using files that AudioInput makes.
 * ExternalAudioImporter prepares a source, or compresses it to Opus, with ffmpeg tools linked into
 * a Decoders folder, and WaveAssetDecoder turns the result into PCM. The decoded output is
 * asserted to be 48 kHz mono, with frame counts and sine RMS inside tolerances, while
 * OriginalDuration keeps the source's frames and rate. The failure cases check that a truncated
 * import leaves nothing in staging and that each decode error carries an AssetFailure reason.
 */
using NorreVio.Audio;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Tests.Audio;

public sealed class AudioDecodeTests : IDisposable
{
    private readonly AudioInput input = new();
    /// <summary>
    /// Built with no root and no profile store, it decodes the absolute paths these tests hand it;
    /// the managed-reference test builds a rooted decoder of its own.
    /// </summary>
    private readonly WaveAssetDecoder decoder = new(null, null);

    public void Dispose() => input.Dispose();

    /// <summary>
    /// Each call makes the tool links only where they are missing and stages into the shared
    /// temporary root; compress turns on Ogg Opus output.
    /// </summary>
    private ExternalAudioImporter Importer(bool compress = false) =>
        new(AudioInput.Decoders(Path.Combine(input.Root, "Decoders")), input.Staging) { CompressToOpus = compress };

    [Fact]
    public async Task Wave_encoded_to_Ogg_Opus_decodes_back_with_its_length_and_level()
    {
        var wave = input.Wave("source.wav", 44_100, 2, 1.5, 0.5f);
        await using var stream = File.OpenRead(wave);
        using var opus = await Importer(compress: true).CompressWaveAsync(stream, CancellationToken.None);

        Assert.Equal(ManagedAudioFormat.OggOpus, opus.Format);
        // 1.5 s at 44.1 kHz is 66,150 source frames, and compression keeps that as the source
        // duration.
        Assert.Equal(new OriginalAudioDuration(66_150, 44_100), opus.SourceDuration);
        var pcm = await decoder.DecodeAsync(new AssetReference(opus.Path, 1), CancellationToken.None);
        Assert.Equal((48_000, 1), (pcm.SampleRate, pcm.Channels));
        // The stereo source decodes as 48 kHz mono, so 1.5 s becomes 72,000 frames, with a
        // tolerance of 64 frames either way.
        Assert.InRange(pcm.Frames, 72_000 - 64, 72_000 + 64);
        Assert.Equal(pcm.Frames, pcm.OriginalDuration.Frames);
        // A sine of amplitude 0.5 has an RMS of 0.5/√2 ≈ 0.354, accepted within ±5%. Skipping the
        // first 4,800 frames (0.1 s) and measuring the next 62,400 (1.3 s) keeps both ends of the
        // decode out of the measurement.
        Assert.InRange(AudioInput.Rms(pcm.Samples.Skip(4_800).Take(62_400)), 0.5 / Math.Sqrt(2) * 0.95, 0.5 / Math.Sqrt(2) * 1.05);
    }

    [Theory]
    [InlineData("mp3", new[] { "-c:a", "libmp3lame", "-b:a", "192k" })]
    [InlineData("opus", new[] { "-c:a", "libopus", "-b:a", "96k" })]
    [InlineData("ogg", new[] { "-c:a", "libvorbis", "-q:a", "5" })]
    public async Task Compressed_sources_import_to_complete_48_kHz_mono_pcm(string extension, string[] codec)
    {
        // Two seconds of stereo 48 kHz sine are encoded with each codec's ffmpeg arguments from
        // the inline data.
        var source = input.Encode(input.Wave("source.wav", 48_000, 2, 2.0, 0.4f), "source." + extension, codec);
        using var prepared = await Importer().PrepareImportAsync(source, CancellationToken.None);

        // A compressed source is prepared as a new WAV file rather than imported in place.
        Assert.Equal(ManagedAudioFormat.Wav, prepared.Format);
        Assert.NotEqual(source, prepared.Path);
        var pcm = await decoder.DecodeAsync(new AssetReference(prepared.Path, 1), CancellationToken.None);
        // 2 s at 48 kHz is 96,000 frames; the window of ±1,200 frames (25 ms) is wider than the
        // Opus test's.
        Assert.InRange(pcm.Frames, 96_000 - 1_200, 96_000 + 1_200);
        // The expected RMS is 0.4/√2 ≈ 0.283, within ±7%, measured over 1.6 s starting at 0.2 s.
        Assert.InRange(AudioInput.Rms(pcm.Samples.Skip(9_600).Take(76_800)), 0.4 / Math.Sqrt(2) * 0.93, 0.4 / Math.Sqrt(2) * 1.07);
    }

    [Fact]
    public async Task A_wave_imports_as_itself_and_an_ogg_opus_passes_through_when_compressing()
    {
        var wave = input.Wave("source.wav", 22_050, 1, 1.0, 0.3f, floating: true);
        using (var prepared = await Importer().PrepareImportAsync(wave, CancellationToken.None))
        {
            // A WAV source is used at its own path, not copied.
            Assert.Equal(wave, prepared.Path);
            var pcm = await decoder.DecodeAsync(new AssetReference(prepared.Path, 1), CancellationToken.None);
            // The original duration keeps the source's 22,050 frames at 22,050 Hz, while the
            // decoded PCM is resampled to about 48,000 frames.
            Assert.Equal(new OriginalAudioDuration(22_050, 22_050), pcm.OriginalDuration);
            Assert.InRange(pcm.Frames, 48_000 - 64, 48_000 + 64);
        }
        var opus = input.Encode(wave, "source.opus", "-c:a", "libopus");
        using var passed = await Importer(compress: true).PrepareImportAsync(opus, CancellationToken.None);
        // With compression on, an Ogg Opus source keeps its own path and format.
        Assert.Equal((opus, ManagedAudioFormat.OggOpus), (passed.Path, passed.Format));
    }

    [Fact]
    public async Task A_truncated_mp3_is_refused_whole()
    {
        var mp3 = input.Encode(input.Wave("source.wav", 44_100, 1, 1.0), "source.mp3", "-c:a", "libmp3lame");
        var bytes = File.ReadAllBytes(mp3);
        // Dropping the last 100 bytes cuts the MP3 short.
        File.WriteAllBytes(mp3, bytes[..^100]);

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => Importer().PrepareImportAsync(mp3, CancellationToken.None));
        Assert.Contains("No partial audio was imported", error.Message);
        // The staging folder must be absent or hold no file in any subfolder.
        Assert.False(Directory.Exists(input.Staging) && Directory.EnumerateFiles(input.Staging, "*", SearchOption.AllDirectories).Any());
    }

    [Fact]
    public async Task Decoder_failures_carry_their_asset_failure()
    {
        var missing = await Assert.ThrowsAsync<AssetException>(() =>
            decoder.DecodeAsync(new AssetReference(Path.Combine(input.Root, "absent.wav"), 1), CancellationToken.None));
        Assert.Equal(AssetFailure.FileMissing, missing.Reason);

        var text = Path.Combine(input.Root, "notes.wav");
        File.WriteAllText(text, "not audio at all");
        var unsupported = await Assert.ThrowsAsync<AssetException>(() =>
            decoder.DecodeAsync(new AssetReference(text, 1), CancellationToken.None));
        Assert.Equal(AssetFailure.UnsupportedFormat, unsupported.Reason);

        var opus = input.Encode(input.Wave("source.wav", 48_000, 1, 1.0), "damaged.opus", "-c:a", "libopus");
        var bytes = File.ReadAllBytes(opus);
        // XOR-ing one byte in the middle of the file damages the Opus stream, and the test expects
        // DecodeFailed here, unlike the UnsupportedFormat expected for plain text above.
        bytes[bytes.Length / 2] ^= 0x5A;
        File.WriteAllBytes(opus, bytes);
        var damaged = await Assert.ThrowsAsync<AssetException>(() =>
            decoder.DecodeAsync(new AssetReference(opus, 1), CancellationToken.None));
        Assert.Equal(AssetFailure.DecodeFailed, damaged.Reason);
    }

    [Fact]
    public async Task Managed_references_are_read_through_the_asset_store_and_identified_by_content()
    {
        var store = Path.Combine(input.Root, "store");
        var assetId = Guid.NewGuid();
        // The reference holds the managed relative path from ManagedAudioPath, which is resolved
        // against the decoder's store root.
        var reference = new AssetReference(ManagedAudioPath.For(assetId, ManagedAudioFormat.Wav), 1) { AssetId = assetId };
        Directory.CreateDirectory(Path.Combine(store, "audio"));
        File.Copy(input.Wave("source.wav", 48_000, 1, 0.5), Path.Combine(store, reference.Path));
        var rooted = new WaveAssetDecoder(store, null);

        var pcm = await rooted.DecodeAsync(reference, CancellationToken.None);
        // 0.5 s at 48 kHz decodes to exactly 24,000 frames, since the rate already matches.
        Assert.Equal(24_000, pcm.Frames);
        var sha = rooted.ContentSha256(reference, CancellationToken.None);
        // The content hash must be the lowercase hex SHA-256 of the stored file's bytes.
        Assert.Equal(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(Path.Combine(store, reference.Path)))), sha);
    }
}
