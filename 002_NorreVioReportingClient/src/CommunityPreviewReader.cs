/*
 * Validates a zip preview bundle and unpacks it into its manifest, profile bytes and sound bytes.
 * Read decodes manifest.json first, then checks profile.json against the manifest's hash, then
 * checks each reel sound's fields before reading it and comparing its length and hash. Entry does
 * every read and carries a running expanded-byte total through the shared tuple, so the size cap
 * holds across the whole archive. Failures of the caught IO, zip and JSON kinds are rethrown as
 * the same generic InvalidDataException.
 */
using System.IO.Compression;
using System.Text.Json;
using NorreVio.Reporting.Contracts;

namespace NorreVio.Reporting.Client;

public sealed record CommunityPreviewManifest(
    string Schema,
    string ProfileSha256,
    CommunityPreviewSound[] Reel);

public sealed record CommunityPreviewContent(
    CommunityPreviewManifest Manifest,
    byte[] ProfileJson,
    IReadOnlyDictionary<string, byte[]> Sounds);

public static class CommunityPreviewReader
{
    public const string MediaType = "application/vnd.norrevio.preview+zip";
    public const string Schema = "norrevio.community.preview/1";
    public const int MaximumBundleBytes = 3145728;
    public const int MaximumSounds = 6;
    public const long MaximumSoundBytes = 1048576;
    public const double MaximumSeconds = 6;
    private const long MaximumExpandedBytes = 8388608;
    private const int MaximumProfileBytes = 4194304;
    private const int MaximumManifestBytes = 16384;
    private static System.IO.InvalidDataException Invalid() =>
        new("The Community preview is not a valid preview bundle.");

    private static byte[] Entry(string name, long maximum,
        ref (ZipArchive zip, long expanded) a)
    {
        var e = a.zip.GetEntry(name) ?? throw Invalid();
        // The entry's declared length is checked against the per-entry cap and the cumulative 8
        // MiB cap before any buffer is allocated.
        if (e.Length < 0 || e.Length > maximum ||
            (a.expanded += e.Length) > MaximumExpandedBytes) throw Invalid();
        using var s = e.Open();
        var b = new byte[e.Length];
        s.ReadExactly(b);
        // A further byte means the entry holds more data than its declared length, so it is
        // rejected; too few bytes make ReadExactly throw.
        return s.ReadByte() == -1 ? b : throw Invalid();
    }

    /// <summary>
    /// Reads a preview bundle: manifest.json (this schema), profile.json matching the manifest's
    /// hash, and each reel sound under its own file name with its listed length and hash. Nothing
    /// else may be in the archive.
    /// </summary>
    public static CommunityPreviewContent Read(byte[] bundle)
    {
        if (bundle.Length is 0 or > MaximumBundleBytes) throw Invalid();
        try
        {
            using var zip = new ZipArchive(new MemoryStream(bundle, false), ZipArchiveMode.Read);
            (ZipArchive zip, long expanded) a = (zip, 0);
            var manifest = Wire.Decode<CommunityPreviewManifest>(Entry("manifest.json", MaximumManifestBytes, ref a));
            if (manifest.Schema != Schema || !Wire.IsHash(manifest.ProfileSha256) || manifest.Reel.Length > MaximumSounds)
                throw Invalid();
            var profile = Entry("profile.json", MaximumProfileBytes, ref a);
            if (Wire.Hash(profile) != manifest.ProfileSha256) throw Invalid();
            var sounds = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (var sound in manifest.Reel)
            {
                // A sound is rejected if its file name reuses manifest.json, profile.json or an
                // earlier sound, if a page sound lacks a non-empty PageId, if an independent sound
                // has one, or if the location is neither, or if ids, hash, length (1 byte to 1
                // MiB) or duration (above 0 up to 6 seconds) are out of range.
                if (sound.File is "manifest.json" or "profile.json" || sounds.ContainsKey(sound.File) ||
                    !(sound.Location == "page" ? sound.PageId is { } page && page != Guid.Empty : sound.Location == "independent" && sound.PageId is null) ||
                    sound.SlotId == Guid.Empty || sound.VariantId == Guid.Empty || !Wire.IsHash(sound.Sha256) ||
                    sound.Length is < 1 or > MaximumSoundBytes || !(sound.Seconds is > 0 and <= MaximumSeconds))
                    throw Invalid();
                var bytes = Entry(sound.File, sound.Length, ref a);
                if (bytes.Length != sound.Length || Wire.Hash(bytes) != sound.Sha256) throw Invalid();
                sounds.Add(sound.File, bytes);
            }
            // Each read name was found, so a count of sounds plus two means no extra files; three
            // sounds allow exactly five entries.
            if (zip.Entries.Count != sounds.Count + 2) throw Invalid();
            return new CommunityPreviewContent(manifest, profile, sounds);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or JsonException or NotSupportedException)
        {
            throw Invalid();
        }
    }
}
