/*
 * Describes the registry of profiles, each with a registration state and the audio assets it owns,
 * serialized as JSON. Wav is the default format and is stored as a null Format, so it is left out
 * of the written JSON. OwnedAudio converts between the stored value and the effective format.
 */
using System.Text.Json.Serialization;
using NorreVio.Core.Domain;
namespace NorreVio.Persistence;
internal sealed record OwnedAsset(Guid Id, string Sha256, long Length, bool Retiring,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ManagedAudioFormat? Format = null);
internal static class OwnedAudio {
    internal static ManagedAudioFormat AudioFormat(this OwnedAsset asset) => asset.Format ?? ManagedAudioFormat.Wav;
    internal static string AudioFileName(this OwnedAsset asset) => ManagedAudioPath.FileName(asset.Id, asset.AudioFormat());
    /// <summary>
    /// For example, Stored(Wav) is null, and AudioFormat turns that null back into Wav.
    /// </summary>
    internal static ManagedAudioFormat? Stored(ManagedAudioFormat format) => format == ManagedAudioFormat.Wav ? null : format;
    /// <summary>
    /// An explicit Wav value is invalid, since Stored never writes one.
    /// </summary>
    internal static bool ValidFormat(this OwnedAsset asset) => asset.Format is null ||
        asset.Format != ManagedAudioFormat.Wav && Enum.IsDefined(asset.Format.Value);
}
internal sealed record ProfileRegistration(Guid Id, RegistrationState State, OwnedAsset[] Assets);
internal sealed record ProfileRegistry(int FormatVersion, ProfileRegistration[] Profiles);
