/*
 * Builds and recognizes storage paths for managed audio assets: "audio/", the asset id as 32 hex
 * digits in the N format, then an extension picked by format. For and FileName compose names.
 * TryParse reads the id, then hands off to TryFormat. TryFormat rebuilds each candidate path with
 * For and compares it exactly, so only a path For could produce is accepted.
 */
namespace NorreVio.Core.Domain;

public static class ManagedAudioPath
{
    public static readonly IReadOnlyList<ManagedAudioFormat> All =
        [ManagedAudioFormat.Wav, ManagedAudioFormat.OggVorbis, ManagedAudioFormat.OggOpus];
    public static string Extension(ManagedAudioFormat format) => format switch
    {
        ManagedAudioFormat.Wav => ".wav",
        ManagedAudioFormat.OggVorbis => ".ogg",
        ManagedAudioFormat.OggOpus => ".opus",
        _ => throw new ArgumentOutOfRangeException(nameof(format)),
    };
    public static string For(Guid assetId, ManagedAudioFormat format)
    {
        if (assetId == Guid.Empty) throw new ArgumentException("Managed AssetId required.", nameof(assetId));
        // The length is 6 + 32 + the extension length: 42 for ".wav" or ".ogg" and 43 for ".opus".
        // TryParse's minimum of 42 rests on this.
        return $"audio/{assetId:N}{Extension(format)}";
    }
    /// <summary>
    /// Unlike For, this has no "audio/" prefix and does not reject Guid.Empty.
    /// </summary>
    public static string FileName(Guid assetId, ManagedAudioFormat format) => assetId.ToString("N") + Extension(format);
    public static bool TryFormat(string path, Guid assetId, out ManagedAudioFormat format)
    {
        foreach (var value in All)
            if (assetId != Guid.Empty && path == For(assetId, value)) { format = value; return true; }
        format = ManagedAudioFormat.Wav; return false;
    }
    public static bool TryParse(string path, out Guid assetId, out ManagedAudioFormat format)
    {
        assetId = Guid.Empty; format = ManagedAudioFormat.Wav;
        // 42 is the shortest valid path, so the 32-character slice at index 6 is always in range.
        if (path is null || !path.StartsWith("audio/", StringComparison.Ordinal) || path.Length < 42) return false;
        if (!Guid.TryParseExact(path.AsSpan(6, 32), "N", out var parsed) || parsed == Guid.Empty
            || !TryFormat(path, parsed, out var parsedFormat)) return false;
        assetId = parsed; format = parsedFormat; return true;
    }
    public static bool TryFromExtension(string extension, out ManagedAudioFormat format)
    {
        // The match is exact and case-sensitive, including the leading dot, so "wav" or ".WAV"
        // return false.
        foreach (var value in All)
            if (extension == Extension(value)) { format = value; return true; }
        format = ManagedAudioFormat.Wav; return false;
    }
}
