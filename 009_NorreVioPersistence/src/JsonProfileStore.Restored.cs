using System.Security.Cryptography;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

/// <summary>Members of the store that its other parts call and no part held.</summary>
public sealed partial class JsonProfileStore
{
    /// <summary>
    /// An unreferenced owned asset is proven audio when its managed audio file holds exactly the registered
    /// length and hash and no cover of the owner claims its identity.
    /// </summary>
    private async Task<bool> ProvableAudio(Guid owner, OwnedAsset asset)
    {
        if (!asset.ValidFormat()) return false;
        lock (lifetimeGate)
            if (coverIdentities.ContainsKey((owner, asset.Id))) return false;
        var path = Path.Combine(files.ProfileDirectory(owner), "audio", asset.AudioFileName());
        try
        {
            files.CheckPath(path);
            using var pins = new WindowsFiles.DirectoryPins(path, false);
            await using var input = WindowsFiles.OpenRead(path, false);
            return input.Length == asset.Length &&
                   Convert.ToHexString(await SHA256.HashDataAsync(input).ConfigureAwait(false)) == asset.Sha256;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
