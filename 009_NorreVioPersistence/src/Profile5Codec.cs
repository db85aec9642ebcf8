/*
 * Encodes and decodes version-5 profile documents through Representation. It refuses to encode
 * profiles carrying trims, tactical keys or a hide-overlay binding, and refuses to decode bytes
 * declaring any other version.
 */
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

public static class Profile5Codec
{
    public static byte[] Encode(ProfileDocument profile)
    {
        if (VariantTrimming.HasTrims(profile) || profile.TacticalKeys is not null || profile.HideOverlayBinding is not null)
            throw new NotSupportedException("Extended content requires the Profile8 codec.");
        return Representation.Encode(profile);
    }

    public static ProfileDocument Decode(byte[] bytes)
    {
        ProfileCodecs.Require(bytes, ProfileFormatVersion.Profile5);
        return Representation.Profile(bytes);
    }
}
