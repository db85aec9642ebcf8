/*
 * Round-trips a two-asset format-8 profile through the CVO package writer and the archive reader,
 * then checks that single flipped bits are refused when the archive is opened. TwoAssetProfile
 * builds the profile and a map from managed audio path to WAV bytes. Wave synthesizes those bytes.
 * Package writes both into an in-memory package, and each test reads it back or corrupts it.
 * TwoAssetProfile and Wave are internal so that ProfileStoreTests reuses the same audio.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Persistence;

namespace NorreVio.Tests.Persistence;

public sealed class CvoPackageTests
{
    /// <summary>
    /// Each variant's AssetReference path and its audio map key come from one ManagedAudioPath.For
    /// call, so the writer can pair every reference with its entry. Indexing Pages[0] requires
    /// Create to yield at least one page.
    /// </summary>
    internal static (Profile8Document Profile, Dictionary<string, byte[]> Audio) TwoAssetProfile()
    {
        var id = Guid.NewGuid();
        var blank = Profile8Document.Create(id, Guid.NewGuid(), "Drums");
        var audio = new Dictionary<string, byte[]>();
        var variants = ImmutableArray.CreateBuilder<VariantDocument>();
        for (var index = 0; index < 2; index++)
        {
            var asset = Guid.NewGuid();
            var path = ManagedAudioPath.For(asset, ManagedAudioFormat.Wav);
            // Tones 1 and 2 give the two assets different bytes, so a swapped or duplicated entry
            // fails the byte comparison.
            audio[path] = Wave(index + 1);
            variants.Add(new VariantDocument(Guid.NewGuid(), "Hit " + index,
                new AssetReference(path, 1) { OwnerProfileId = id, AssetId = asset }, new VariantSettings()));
        }
        var slot = new SlotDocument(Guid.NewGuid(), "Kick", SelectionMode.Sequential, new GainSettings(), variants.ToImmutable());
        var page = blank.Content.Pages[0] with { Slots = [slot] };
        return (blank with { Content = blank.Content with { Pages = [page] } }, audio);
    }

    /// <summary>
    /// Builds a PCM WAV with a 44-byte header: mono, 16-bit, 48000 Hz, so the byte rate is 96000
    /// and the block align is 2. The 4800 data bytes are 2400 samples (50 ms), and the RIFF size
    /// field is 36 + 4800 = 4836. A peak of 8000 stays inside the short range.
    /// </summary>
    internal static byte[] Wave(int tone)
    {
        var samples = new byte[4800];
        for (var index = 0; index < samples.Length; index += 2)
            BitConverter.TryWriteBytes(samples.AsSpan(index), (short)(Math.Sin(index * tone / 20.0) * 8000));
        using var output = new MemoryStream();
        using var writer = new BinaryWriter(output);
        writer.Write("RIFF"u8); writer.Write(36 + samples.Length); writer.Write("WAVE"u8);
        writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
        writer.Write(48000); writer.Write(96000); writer.Write((short)2); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(samples.Length); writer.Write(samples);
        writer.Flush();
        return output.ToArray();
    }

    private static async Task<byte[]> Package(Profile8Document profile, Dictionary<string, byte[]> audio)
    {
        using var output = new MemoryStream();
        await CvoProfile7Package.WriteAsync(output, profile,
            [.. audio.Select(pair => new CvoArchiveSource(pair.Key, new MemoryStream(pair.Value), pair.Value.Length))]);
        return output.ToArray();
    }

    [Fact]
    public async Task A_written_package_reads_back_the_same_profile_and_audio()
    {
        var (profile, audio) = TwoAssetProfile();
        var bytes = await Package(profile, audio);

        using var archive = CvoArchive.Open(new MemoryStream(bytes));
        var inspection = await CvoProfile7Package.Inspect(archive, null, default, 8);

        // Comparing encoded bytes checks the whole document by content instead of relying on
        // record equality of its nested members.
        Assert.Equal(Profile8Codec.Encode(profile), Profile8Codec.Encode(inspection.CompleteProfile.Profile8!));
        foreach (var (path, expected) in audio)
        {
            using var entry = archive.OpenEntry(path);
            using var copy = new MemoryStream();
            await entry.CopyToAsync(copy);
            Assert.Equal(expected, copy.ToArray());
        }
    }

    [Fact]
    public async Task A_package_with_one_changed_byte_is_refused_with_its_reason()
    {
        var (profile, audio) = TwoAssetProfile();
        var bytes = await Package(profile, audio);
        // Flipping one bit in the middle of the package must surface as a checksum mismatch with
        // this presentation key.
        bytes[bytes.Length / 2] ^= 0x01;

        var refused = Assert.Throws<CvoArchiveException>(() => CvoArchive.Open(new MemoryStream(bytes)));

        Assert.Equal(ImportIssue.ChecksumMismatch, refused.Code);
        Assert.Equal("Archive.PackedCrc", ExceptionPresentation.For(refused).Key);
    }

    [Fact]
    public async Task A_package_whose_header_was_changed_is_refused()
    {
        var (profile, audio) = TwoAssetProfile();
        var bytes = await Package(profile, audio);
        // A bit flip in the third byte from the end is reported as a malformed structure under a
        // different key, not as a checksum mismatch.
        bytes[^3] ^= 0x01;

        var refused = Assert.Throws<CvoArchiveException>(() => CvoArchive.Open(new MemoryStream(bytes)));

        Assert.Equal(ImportIssue.MalformedStructure, refused.Code);
        Assert.Equal("Archive.NextCrc", ExceptionPresentation.For(refused).Key);
    }
}
