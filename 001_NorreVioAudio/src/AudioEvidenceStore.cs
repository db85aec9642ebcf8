/*
 * Caches facts about decoded and processed audio on disk as small JSON files, one file per key. A
 * source key joins a decoder identity with the file's content hash. An effective key joins a
 * processor identity with the PCM hash, pitch, speed and trim, so a change in any of these
 * produces a new key instead of a stale hit. Reading and writing are best-effort: a missing,
 * unreadable or mismatched entry reads as null, and a failed write is ignored.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorreVio.Core.Domain;

namespace NorreVio.Audio;

public sealed class AudioEvidenceStore
{
    private const string Format = "norrevio.audio-evidence/1";
    private readonly string root;

    public AudioEvidenceStore(string cacheRoot)
    {
        if (!Path.IsPathFullyQualified(cacheRoot))
            throw new ArgumentException("Absolute audio cache root required.", nameof(cacheRoot));
        // Entries live in a versioned subfolder, while CacheRoot keeps the absolute root as it was
        // given.
        root = Path.Combine(cacheRoot, "evidence-v1");
        CacheRoot = cacheRoot;
    }

    internal string CacheRoot { get; }

    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorreVio", "AudioCache");
    /// <summary>
    /// The module version ID serves as a build identity, so entries written by a different build of
    /// this assembly miss instead of being reused.
    /// </summary>
    private static readonly string AudioCodeIdentity = typeof(AudioEvidenceStore).Assembly
        .ManifestModule.ModuleVersionId.ToString("N");
    internal static readonly string DecoderIdentity =
        $"pcm48k-mono-f32/1|audio={AudioCodeIdentity}|naudio={typeof(NAudio.Wave.WaveFileReader).Assembly.GetName().Version}|nvorbis={typeof(NVorbis.VorbisReader).Assembly.GetName().Version}|concentus={typeof(Concentus.OpusCodecFactory).Assembly.GetName().Version}";
    internal static readonly string ProcessorIdentity =
        $"effective/1|audio={AudioCodeIdentity}|signalsmith={NativeAdapterHash()}";

    /// <summary>
    /// Hashing the native adapter's bytes means a replaced DLL changes ProcessorIdentity. An absent
    /// or unreadable file yields a fixed marker instead of throwing during static initialization.
    /// </summary>
    private static string NativeAdapterHash()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "NorreVio.Signalsmith.dll");
            return File.Exists(path)
                ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant()
                : "absent";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { return "unreadable"; }
    }
    internal static string SourceKey(string contentSha256) => $"source|{DecoderIdentity}|{contentSha256}";
    /// <summary>
    /// Pitch and speed are keyed by their exact float bits in hex, so 1.0f becomes 3F800000 and
    /// values differing only in the last bit never share an entry. No trim is written as "-", and a
    /// trim as "start:end".
    /// </summary>
    internal static string EffectiveKey(string pcmSha256, ProfileProcessing processing, VariantTrim? trim)
        => $"effective|{ProcessorIdentity}|{pcmSha256}|{BitConverter.SingleToInt32Bits(processing.PitchSemitones):X8}|{BitConverter.SingleToInt32Bits(processing.Speed):X8}|{(trim is null ? "-" : $"{trim.StartFrame}:{trim.EndFrame}")}";

    internal SourceFacts? ReadSource(string contentSha256) => Read(SourceKey(contentSha256))?.Source;
    internal void WriteSource(string contentSha256, SourceFacts facts) =>
        Write(new(Format, SourceKey(contentSha256), facts, null));
    internal EffectiveFacts? ReadEffective(string key) => Read(key)?.Effective;
    internal void WriteEffective(string key, EffectiveFacts facts) => Write(new(Format, key, null, facts));

    internal sealed record SourceFacts(long OriginalFrames, int OriginalSampleRate,
        int PreparedFrames, string PcmSha256);
    internal sealed record EffectiveFacts(int? Frames, string? Error);
    private sealed record Entry(string Format, string Key, SourceFacts? Source, EffectiveFacts? Effective);

    /// <summary>
    /// Hashing the key gives a fixed-length file name that is valid on the file system whatever
    /// characters the key holds.
    /// </summary>
    private string PathOf(string key) => Path.Combine(root,
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant() + ".json");

    private Entry? Read(string key)
    {
        try
        {
            var path = PathOf(key);
            if (!File.Exists(path)) return null;
            var entry = JsonSerializer.Deserialize<Entry>(File.ReadAllBytes(path));
            // The stored key must equal the requested one, which rejects a file that holds another
            // key's entry. The format string rejects entries of another layout.
            return entry is { Format: Format } && entry.Key == key ? entry : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or NotSupportedException) { return null; }
    }

    private void Write(Entry entry)
    {
        try
        {
            Directory.CreateDirectory(root);
            var path = PathOf(entry.Key);
            // Writing to a uniquely named temporary file and then moving it over the target means
            // readers see either the old file or the whole new one. Concurrent writers never share
            // a temporary file, and the finally block removes it if the move failed.
            var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(entry));
            try { File.Move(temporary, path, true); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
