/*
 * Defines the version 7 profile, which adds an optional cover image reference to the version 6
 * content and appearance, and its validation. Create and FromProfile6 go through version 6 rules
 * and leave the cover unset. Profile7Validation first applies all version 6 checks. When a cover
 * is present, it then checks the cover's path, metadata, hash and size, and that its asset id is
 * not reused by any audio variant.
 */
using System.Collections.Immutable;

namespace NorreVio.Core.Domain;

public sealed record ProfileCoverReference(Guid AssetId, string Path, long Revision, string MediaType, long Length, string Sha256, int PixelWidth, int PixelHeight);

public sealed record Profile7Document(ProfileDocument Content, ProfileAppearance Appearance, ProfileCoverReference? Cover)
{
  public const int FormatVersion = 7;

  public static Profile7Document Create(Guid profileId, Guid firstPageId, string name)
  {
    var source = Profile6Document.Create(profileId, firstPageId, name);
    return new(source.Content, source.Appearance, null);
  }

  public static Profile7Document FromProfile6(Profile6Document source)
  {
    var failure = Profile6Validation.Error(source);
    // The whole version 6 document must be valid; the revision rises by one and the cover starts
    // as null.
    return failure is null ? new(source.Content with { Revision = checked(source.Content.Revision + 1) }, source.Appearance, null) : throw new ArgumentException(failure, nameof(source));
  }
}

public static class Profile7Validation
{
  /// <summary>
  /// 8L &lt;&lt; 20 is 8,388,608 bytes and 4L &lt;&lt; 20 is 4,194,304 pixels.
  /// </summary>
  public const long MaxCoverLength = 8L << 20;
  public const int MaxCoverDimension = 2048;
  public const long MaxCoverPixels = 4L << 20;

  public static string? Error(Profile7Document? profile) => Error(profile, out _);
  public static string? Error(Profile7Document? profile, out Contracts.PresentationText? presentation)
  {
    presentation = null;
    if (profile is null) return ConfigurationValidation.Detail("Validation.Profile7Required", "Profile7 is required.", out presentation);
    // Version 6 rules run on a temporary Profile6Document built from the same content and
    // appearance, so their messages and presentation pass through unchanged.
    if (Profile6Validation.Error(new(profile.Content, profile.Appearance), out presentation) is { } general) return general;
    return profile.Cover is not { } cover ? null
      : cover.AssetId == Guid.Empty || cover.Path != $"images/{cover.AssetId:N}.png" ? ConfigurationValidation.Detail("Validation.CoverPath", "Cover requires a nonempty identity and its exact canonical managed PNG path.", out presentation)
      : cover.Revision <= 0 || cover.MediaType != "image/png" || cover.Length is <= 0 or > MaxCoverLength ? ConfigurationValidation.Detail("Validation.CoverLength", "Cover requires a positive revision, image/png and encoded length in [1,8388608].", out presentation)
      : cover.Sha256 is not { Length: 64 } hash || hash.AsSpan().IndexOfAnyExcept("0123456789ABCDEF") >= 0 ? ConfigurationValidation.Detail("Validation.CoverHash", "Cover SHA-256 must contain exactly 64 uppercase hexadecimal digits.", out presentation)
      : cover.PixelWidth <= 0 || cover.PixelHeight <= 0 || cover.PixelWidth > MaxCoverDimension || cover.PixelHeight > MaxCoverDimension || (long)cover.PixelWidth * cover.PixelHeight > MaxCoverPixels ? ConfigurationValidation.Detail("Validation.CoverDimensions", "Cover dimensions must be positive, at most 2048 per axis and 4194304 pixels.", out presentation)
      : SlotOwnership.EnumerateSlots(profile.Content).Any(slot => slot.Item2.Variants.Any(variant => variant.Asset.AssetId == cover.AssetId))
        ? ConfigurationValidation.Detail("Validation.CoverAlias", "Cover identity must not alias a Profile audio asset.", out presentation)
        : null;
  }
}
