using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

/// <summary>The asset identity a canonical managed audio path names.</summary>
internal static class OwnedAssetPath
{
    internal static Guid AssetId(string path) => ManagedAudioPath.TryParse(path, out var asset, out _)
        ? asset
        : throw new FormatException("Not a canonical managed audio path: " + path);
}
