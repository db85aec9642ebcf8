/*
 * Builds Community preview bundles in memory and checks that CommunityPreviewReader.Read returns
 * the manifest, the profile bytes and each sound keyed by entry name, and that it refuses
 * malformed bundles. Sound and Manifest fill in hashes and lengths from the bytes given, so a case
 * becomes faulty by changing one field or entry. Every refusal is an InvalidDataException with one
 * shared message, so the theory's fault string only names the case.
 */
using System.IO.Compression;
using NorreVio.Reporting.Client;

namespace NorreVio.Tests.Reporting;

public class CommunityPreviewReaderTests
{
    /// <summary>
    /// The static ids and bytes make every Sound() call produce an equal record, which the reel
    /// comparison relies on.
    /// </summary>
    static readonly byte[] Profile = """{"formatVersion":8,"name":"Horns"}"""u8.ToArray();
    static readonly byte[] Horn = [82, 73, 70, 70, 1, 2, 3, 4, 5, 6];
    static readonly Guid Page = Guid.NewGuid(), Slot = Guid.NewGuid(), Variant = Guid.NewGuid();

    static CommunityPreviewSound Sound(string file = "sounds/horn.wav", byte[]? bytes = null, string location = "page",
        Guid? page = null, double seconds = 1.5)
    {
        bytes ??= Horn;
        // A page sound falls back to Page when no page is given, while other locations keep page
        // as passed, null by default. So Sound(page: Guid.Empty) is a page sound with an empty
        // page, and Sound(location: "independent", page: Page) is an independent sound that names
        // a page.
        return new(file, Wire.Hash(bytes), bytes.Length, location, location == "page" ? page ?? Page : page, Slot, Variant, seconds);
    }

    static CommunityPreviewManifest Manifest(params CommunityPreviewSound[] reel) =>
        new(CommunityPreviewReader.Schema, Wire.Hash(Profile), reel);

    static byte[] Bundle(CommunityPreviewManifest manifest, byte[]? profile = null, params (string Name, byte[] Bytes)[] files)
    {
        using var output = new MemoryStream();
        // The inner block disposes the ZipArchive, which writes the central directory, before
        // ToArray runs; leaveOpen keeps the stream readable.
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            void Add(string name, byte[] bytes)
            {
                using var entry = zip.CreateEntry(name).Open();
                entry.Write(bytes);
            }
            Add("manifest.json", Wire.Encode(manifest));
            Add("profile.json", profile ?? Profile);
            foreach (var (name, bytes) in files) Add(name, bytes);
        }
        return output.ToArray();
    }

    [Fact]
    public void A_preview_bundle_yields_its_manifest_profile_and_sounds()
    {
        var independent = Sound("sounds/bell.wav", [1, 2, 3], "independent");
        var content = CommunityPreviewReader.Read(Bundle(Manifest(Sound(), independent), null,
            ("sounds/horn.wav", Horn), ("sounds/bell.wav", [1, 2, 3])));

        Assert.Equal(Profile, content.ProfileJson);
        Assert.Equal([Sound(), independent], content.Manifest.Reel);
        Assert.Equal(Horn, content.Sounds["sounds/horn.wav"]);
        Assert.Equal([1, 2, 3], content.Sounds["sounds/bell.wav"]);
    }

    /// <summary>
    /// Most cases change one thing in an otherwise readable bundle: seven sounds, a 6.5-second
    /// clip, an entry missing from the reel, a sound one byte longer than its listed length, or a
    /// listed sound with no entry.
    /// </summary>
    public static TheoryData<string, byte[]> BadBundles() => new()
    {
        { "not an archive", "PK not really"u8.ToArray() },
        { "other schema", Bundle(Manifest(Sound()) with { Schema = "norrevio.community.preview/2" }, null, ("sounds/horn.wav", Horn)) },
        { "profile differs from its hash", Bundle(Manifest(Sound()), "{}"u8.ToArray(), ("sounds/horn.wav", Horn)) },
        { "sound differs from its hash", Bundle(Manifest(Sound()), null, ("sounds/horn.wav", [9, 9, 9, 9, 9, 9, 9, 9, 9, 9])) },
        { "sound longer than listed", Bundle(Manifest(Sound()), null, ("sounds/horn.wav", [.. Horn, 0])) },
        { "sound missing", Bundle(Manifest(Sound())) },
        { "unlisted entry", Bundle(Manifest(Sound()), null, ("sounds/horn.wav", Horn), ("run.exe", [1])) },
        { "clip over six seconds", Bundle(Manifest(Sound(seconds: 6.5)), null, ("sounds/horn.wav", Horn)) },
        { "page sound without its page", Bundle(Manifest(Sound(page: Guid.Empty)), null, ("sounds/horn.wav", Horn)) },
        { "independent sound naming a page", Bundle(Manifest(Sound(location: "independent", page: Page)), null, ("sounds/horn.wav", Horn)) },
        { "seven sounds", Bundle(Manifest(Enumerable.Range(0, 7).Select(i => Sound($"s{i}.wav")).ToArray()), null,
            Enumerable.Range(0, 7).Select(i => ($"s{i}.wav", Horn)).ToArray()) },
        { "repeated manifest field", BundleWithManifest("""{"schema":"norrevio.community.preview/1","schema":"x","profileSha256":"00","reel":[]}"""u8.ToArray()) },
    };

    /// <summary>
    /// Writes the manifest bytes verbatim, which allows a repeated schema key that an encoded
    /// manifest record cannot produce. It adds no sound entries.
    /// </summary>
    static byte[] BundleWithManifest(byte[] manifest)
    {
        using var output = new MemoryStream();
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            using (var entry = zip.CreateEntry("manifest.json").Open()) entry.Write(manifest);
            using (var entry = zip.CreateEntry("profile.json").Open()) entry.Write(Profile);
        }
        return output.ToArray();
    }

    [Theory]
    [MemberData(nameof(BadBundles))]
    public void A_bad_bundle_is_refused(string fault, byte[] bundle)
    {
        var error = Assert.Throws<InvalidDataException>(() => CommunityPreviewReader.Read(bundle));
        Assert.Equal("The Community preview is not a valid preview bundle.", error.Message);
        _ = fault;
    }
}
