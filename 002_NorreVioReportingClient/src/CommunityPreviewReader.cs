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
        if (e.Length < 0 || e.Length > maximum ||
            (a.expanded += e.Length) > MaximumExpandedBytes) throw Invalid();
        using var s = e.Open();
        var b = new byte[e.Length];
        s.ReadExactly(b);
        return s.ReadByte() == -1 ? b : throw Invalid();
    }
}
