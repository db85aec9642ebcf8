using NorreVio.Core.Contracts;

namespace NorreVio.Audio;

/// <summary>An asset that cannot be opened or decoded, with the failure its health reports.</summary>
public sealed class AssetException(AssetFailure reason, string message, Exception? inner = null,
    OriginalAudioDuration? originalDuration = null) : Exception(message, inner)
{
    public AssetFailure Reason { get; } = reason;
    public OriginalAudioDuration? OriginalDuration { get; } = originalDuration;
}
