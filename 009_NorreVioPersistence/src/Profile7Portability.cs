/*
 * Checks that a Profile7 document is addressable: the Profile6 part must pass the Profile6 checks,
 * and an optional cover must have well-formed metadata. It also converts imported content to
 * Profile7 and runs the same checks on the result.
 */
namespace NorreVio.Persistence;

using System.Text.Json;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

internal static class Profile7Portability
{
    internal static void RequireAddressable(Profile7Document? profile)
    {
        if (profile is null) throw ExceptionPresentation.Attach(new JsonException("Profile7 is required."), PresentationText.Text("Package.Representation.Profile7", "Profile7 is required."));
        Profile6Portability.RequireAddressable(new(profile.Content, profile.Appearance));
        var cover = profile.Cover;
        if (cover is null) return;
        // A cover needs a non-empty id, the path images/{id:N}.png, a positive revision,
        // image/png, 1 to 8388608 bytes and 64 uppercase hex digits. Each side must be 1 to 2048
        // pixels, with the product computed as long. Its asset must not also be used by any slot
        // variant.
        if (cover.AssetId == Guid.Empty || cover.Path != $"images/{cover.AssetId:N}.png" || cover.Revision <= 0 || cover.MediaType != "image/png" || cover.Length is <= 0 or > 8388608 || cover.Sha256 is not { Length: 64 } || cover.Sha256.AsSpan().IndexOfAnyExcept("0123456789ABCDEF".AsSpan()) >= 0 || cover.PixelWidth is <= 0 or > 2048 || cover.PixelHeight is <= 0 or > 2048 || cover.PixelWidth * (long)cover.PixelHeight > 4194304 || SlotOwnership.EnumerateSlots(profile.Content).Any(s => s.Slot.Variants.Any(v => v.Asset.AssetId == cover.AssetId))) throw ExceptionPresentation.Attach(new JsonException("Malformed or aliased Profile7 cover metadata."), PresentationText.Text("Package.Representation.Cover7", "Malformed or aliased Profile7 cover metadata."));
    }
    internal static Profile7Document ConvertImport(ProfileDocument content, ProfileAppearance? appearance)
    {
        // With no appearance, the content goes through the Profile5 conversion. Otherwise it is
        // paired with the given appearance.
        var migrated = appearance is null ? Profile6Portability.ConvertImport5(content) : new Profile6Document(content, appearance);
        Profile6Portability.RequireAddressable(migrated);
        // The revision rises by one under checked arithmetic, so overflow throws instead of
        // wrapping. The converted document never has a cover.
        var converted = new Profile7Document(migrated.Content with { Revision = checked(migrated.Content.Revision + 1) }, migrated.Appearance, null);
        RequireAddressable(converted);
        return converted;
    }
}
