using System.IO.Compression;
using System.Text.Json;
using SharpCompress.Archives;

namespace NorreVio.ReportingService;

/// <summary>
/// What the service reads out of a published Profile package (the .cvo archive: manifest.json,
/// profile.json, audio/*.wav|.ogg|.opus, images/*.png): the counts shown in the listing, the cover, and the
/// preview bundle of up to six short sounds that Community hands out before a download.
/// </summary>
internal sealed record PackageContents(int Pages, int Slots, int Variants, byte[]? Cover, string? CoverSha256, byte[]? Preview, string? PreviewSha256)
{
    public const string PreviewSchema = "norrevio.community.preview/1";
    const int PreviewSounds = 6;
    const long SoundLimit = 1048576, CoverLimit = 8L * 1024 * 1024, ProfileLimit = 4194304;
    const double SecondsLimit = 6;

    /// <summary>Reads the package; an archive without a readable profile.json throws InvalidDataException.</summary>
    public static PackageContents Read(string path)
    {
        Dictionary<string, IArchiveEntry> entries;
        using var input = File.OpenRead(path);
        IArchive archive;
        try { archive = ArchiveFactory.OpenArchive(input); }
        catch (Exception e) when (e is not OutOfMemoryException) { throw new InvalidDataException("The package is not a readable archive.", e); }
        using (archive)
        {
            entries = archive.Entries.Where(e => !e.IsDirectory && e.Key is not null).ToDictionary(e => e.Key!.Replace('\\', '/'), StringComparer.Ordinal);
            var profileBytes = entries.TryGetValue("profile.json", out var profileEntry) && profileEntry.Size <= ProfileLimit
                ? ReadEntry(profileEntry) : throw new InvalidDataException("The package holds no profile.json.");
            int pages = 0, slots = 0, variants = 0;
            var reel = new List<(CommunityPreviewSound Sound, byte[] Bytes)>();
            try
            {
                using var profile = JsonDocument.Parse(profileBytes);
                var root = profile.RootElement;
                var located = new List<(Guid? Page, JsonElement Slot)>();
                foreach (var page in root.GetProperty("pages").EnumerateArray())
                {
                    pages++;
                    foreach (var slot in page.GetProperty("slots").EnumerateArray()) located.Add((page.GetProperty("id").GetGuid(), slot));
                }
                if (root.TryGetProperty("independentSlots", out var independent))
                    foreach (var item in independent.EnumerateArray()) located.Add((null, item.GetProperty("slot")));
                foreach (var (page, slot) in located)
                {
                    slots++;
                    var first = true;
                    foreach (var variant in slot.GetProperty("variants").EnumerateArray())
                    {
                        variants++;
                        // One sound per slot: its first variant whose audio is short enough to preview.
                        if (!first || reel.Count == PreviewSounds) continue;
                        var asset = variant.GetProperty("asset").GetProperty("path").GetString();
                        var extension = Path.GetExtension(asset);
                        if (asset is null || extension is not (".wav" or ".ogg" or ".opus") || !entries.TryGetValue(asset, out var audio) || audio.Size is < 1 or > SoundLimit)
                            continue;
                        var bytes = ReadEntry(audio);
                        if ((extension == ".wav" ? WaveSeconds(bytes) : OggSeconds(bytes)) is not { } seconds || seconds is not (> 0 and <= SecondsLimit)) continue;
                        first = false;
                        var id = variant.GetProperty("id").GetGuid();
                        reel.Add((new CommunityPreviewSound(id.ToString("N") + extension, ReportingStore.Hash(bytes), bytes.Length,
                            page is null ? "independent" : "page", page, slot.GetProperty("id").GetGuid(), id, seconds), bytes));
                    }
                }
            }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
            {
                throw new InvalidDataException("The package profile.json is not a Profile.", e);
            }
            var coverEntry = entries.Where(e => e.Key.StartsWith("images/", StringComparison.Ordinal) && e.Key.EndsWith(".png", StringComparison.Ordinal))
                .OrderBy(e => e.Key, StringComparer.Ordinal).Select(e => e.Value).FirstOrDefault();
            var cover = coverEntry is { Size: > 0 and <= CoverLimit } ? ReadEntry(coverEntry) : null;
            var preview = reel.Count == 0 ? null : Bundle(profileBytes, reel);
            return new PackageContents(pages, slots, variants, cover, cover is null ? null : ReportingStore.Hash(cover),
                preview, preview is null ? null : ReportingStore.Hash(preview));
        }
    }

    static byte[] ReadEntry(IArchiveEntry entry)
    {
        using var stream = entry.OpenEntryStream();
        using var output = new MemoryStream();
        stream.CopyTo(output);
        if (output.Length != entry.Size) throw new InvalidDataException("A package entry is shorter than declared.");
        return output.ToArray();
    }

    /// <summary>Duration of a RIFF/WAVE file from its fmt byte rate and data size, or null.</summary>
    internal static double? WaveSeconds(byte[] wave)
    {
        if (wave.Length < 12 || wave.AsSpan(0, 4).SequenceCompareTo("RIFF"u8) != 0 || wave.AsSpan(8, 4).SequenceCompareTo("WAVE"u8) != 0) return null;
        uint byteRate = 0;
        for (var at = 12; at + 8 <= wave.Length;)
        {
            var size = BitConverter.ToUInt32(wave, at + 4);
            if (wave.AsSpan(at, 4).SequenceCompareTo("fmt "u8) == 0 && at + 20 <= wave.Length) byteRate = BitConverter.ToUInt32(wave, at + 16);
            if (wave.AsSpan(at, 4).SequenceCompareTo("data"u8) == 0)
                return byteRate == 0 ? null : Math.Min(size, (uint)(wave.Length - at - 8)) / (double)byteRate;
            if (size > wave.Length) return null;
            at += 8 + (int)size + (int)(size & 1);
        }
        return null;
    }

    /// <summary>Duration of an Ogg Opus or Vorbis stream from its last granule position: less the OpusHead pre-skip at
    /// 48 kHz, or at the rate of the Vorbis identification header; null when the pages don't run to the end.</summary>
    internal static double? OggSeconds(byte[] ogg)
    {
        long granule = -1;
        int rate = 0, preSkip = 0, at = 0;
        while (at + 27 <= ogg.Length && ogg.AsSpan(at, 4).SequenceCompareTo("OggS"u8) == 0)
        {
            var body = at + 27 + ogg[at + 26];
            if (body > ogg.Length) return null;
            var length = 0;
            for (var i = at + 27; i < body; i++) length += ogg[i];
            if (body + length > ogg.Length) return null;
            var head = ogg.AsSpan(body, length);
            if (at == 0 && head.Length >= 19 && head.StartsWith("OpusHead"u8)) (rate, preSkip) = (48000, BitConverter.ToUInt16(head[10..]));
            if (at == 0 && head.Length >= 16 && head.StartsWith("\u0001vorbis"u8)) rate = BitConverter.ToInt32(head[12..]);
            if (BitConverter.ToInt64(ogg, at + 6) >= 0) granule = BitConverter.ToInt64(ogg, at + 6);
            at = body + length;
        }
        return at != ogg.Length || rate <= 0 || granule < preSkip ? null : (granule - preSkip) / (double)rate;
    }

    static byte[] Bundle(byte[] profile, List<(CommunityPreviewSound Sound, byte[] Bytes)> reel)
    {
        using var output = new MemoryStream();
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
        {
            void Add(string name, byte[] bytes)
            {
                using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
                stream.Write(bytes);
            }
            Add("manifest.json", JsonSerializer.SerializeToUtf8Bytes(new CommunityPreviewManifest(PreviewSchema, ReportingStore.Hash(profile), [.. reel.Select(r => r.Sound)]), Json.Reply));
            Add("profile.json", profile);
            foreach (var (sound, bytes) in reel) Add(sound.File, bytes);
        }
        return output.ToArray();
    }
}
