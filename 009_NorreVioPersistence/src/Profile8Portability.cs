/*
 * Checks that Profile8 documents can be addressed in a package and converts Profile7 imports to
 * Profile8. The Profile8 check hands a Profile7-shaped view to the Profile7 check, then checks
 * trims and behavior itself. CompleteProfilePortability dispatches encoding, decoding and checks
 * by format version.
 */
namespace NorreVio.Persistence;

using System.Text.Json;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

internal static class Profile8Portability
{
    internal static void RequireAddressable(Profile8Document? profile)
    {
        if (profile is null) throw ExceptionPresentation.Attach(new JsonException("Profile8 is required."), PresentationText.Text("Package.Representation.Profile8", "Profile8 is required."));
        // Trims, tactical keys and the overlay binding are cleared so the Profile7 check sees only
        // content it knows.
        Profile7Portability.RequireAddressable(new Profile7Document(VariantTrimming.Map(profile.Content, static variant => variant with
        {
            Settings = variant.Settings with { Trim = null! },
        }) with { TacticalKeys = null!, HideOverlayBinding = null }, profile.Appearance, profile.Cover));
        // Only present trims are checked, because the property pattern does not match null. The
        // timeout must lie between 0 and MaxTimeoutMilliseconds inclusive.
        if (SlotOwnership.EnumerateSlots(profile.Content).Any(s => s.Slot.Variants.Any(v => v.Settings.Trim is { IsWellFormed: false })) ||
            profile.Behavior is null || !Enum.IsDefined(profile.Behavior.Visibility) ||
            profile.Behavior.OnDemandTimeoutMilliseconds is < 0 or > ProfileBehavior.MaxTimeoutMilliseconds)
            throw ExceptionPresentation.Attach(new JsonException("Malformed Profile8 trims or behavior."), PresentationText.Text("Package.Representation.Profile8Behavior", "Malformed Profile8 trims or behavior."));
    }

    internal static Profile8Document ConvertImport(Profile7Document profile)
    {
        Profile7Portability.RequireAddressable(profile);
        // The revision goes up by one, and checked arithmetic throws OverflowException at the
        // type's maximum. The converted document gets default behavior.
        var converted = new Profile8Document(profile.Content with { Revision = checked(profile.Content.Revision + 1) }, profile.Appearance, profile.Cover!, ProfileBehavior.Default);
        RequireAddressable(converted);
        return converted;
    }
}

/// <summary>Encodes and decodes a complete profile by the codec of its own format version.</summary>
internal static class CompleteProfilePortability
{
    /// <summary>
    /// Any format version other than 8 or 7 is encoded as Profile6.
    /// </summary>
    internal static byte[] Encode(CompleteApplicationProfile profile, bool repairable = false) => profile.FormatVersion switch
    {
        8 => repairable ? Profile8Codec.EncodeForImport(profile.Profile8!) : Profile8Codec.Encode(profile.Profile8!),
        7 => repairable ? Profile7Codec.EncodeForImport(profile.Profile7!) : Profile7Codec.Encode(profile.Profile7!),
        _ => repairable ? Profile6Codec.EncodeForImport(profile.Profile6!) : Profile6Codec.Encode(profile.Profile6!),
    };

    internal static CompleteApplicationProfile Decode(byte[] bytes, int expectedFormat, bool repairable)
    {
        // Identifying the bytes first makes a version mismatch fail with NotSupportedException
        // before any codec runs.
        if ((int)ProfileCodecs.IdentifyComplete(bytes) != expectedFormat)
            throw new NotSupportedException("The complete profile is not of the expected format version " + expectedFormat + ".");
        return expectedFormat switch
        {
            8 => repairable ? Profile8Codec.DecodeForImport(bytes) : Profile8Codec.Decode(bytes),
            7 => repairable ? Profile7Codec.DecodeForImport(bytes) : Profile7Codec.Decode(bytes),
            6 => repairable ? Profile6Codec.DecodeForImport(bytes) : Profile6Codec.Decode(bytes),
            _ => throw new NotSupportedException("Complete profiles are Profile6, Profile7 or Profile8."),
        };
    }

    internal static void RequireAddressable(CompleteApplicationProfile profile)
    {
        // Precedence is Profile8, then Profile7, then Profile6 by whichever member is non-null.
        if (profile.Profile8 is { } profile8) Profile8Portability.RequireAddressable(profile8);
        else if (profile.Profile7 is { } profile7) Profile7Portability.RequireAddressable(profile7);
        else Profile6Portability.RequireAddressable(profile.Profile6!);
    }
}
