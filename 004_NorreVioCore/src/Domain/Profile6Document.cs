/*
 * Defines the version 6 profile, which pairs profile content with overlay appearance, and the
 * validation that Create and FromProfile5 run before returning a value. Create builds a one-page
 * starter profile and FromProfile5 upgrades existing content; both throw an ArgumentException
 * carrying the first validation message when the result would be invalid. Profile6Validation
 * checks content, then appearance, then whether the selected style suits the pages, and stops at
 * the first failure. Each check has an overload whose out presentation value describes the same
 * failure as the returned string, and is null when the string is null.
 */
using System.Collections.Immutable;

namespace NorreVio.Core.Domain;

public sealed record Profile6Document(ProfileDocument Content, ProfileAppearance Appearance)
{
  public const int FormatVersion = 6;

  public static Profile6Document Create(Guid profileId, Guid firstPageId, string name)
  {
    // The starter value is validated before it is returned, so a name that is not well-formed
    // Unicode, or any other content rule, fails here instead of producing an invalid document.
    var value = new Profile6Document(
      new ProfileDocument(
        profileId, 1, name,
        ImmutableArray.Create(new PageDocument(firstPageId, "Page 1", ImmutableArray<SlotDocument>.Empty)),
        ImmutableDictionary<int, Binding>.Empty,
        NextPageBinding: null,
        PlaybackPolicy.IgnoreWhilePlaying),
      AppearancePresets.Create());
    var validation = Profile6Validation.Error(value);
    return validation is null ? value : throw new ArgumentException(validation);
  }

  /// <summary>Upgrades a valid Profile5; checked increment overflow fails before mutation.</summary>
  public static Profile6Document FromProfile5(ProfileDocument source)
  {
    // Only content is validated because the appearance comes from AppearancePresets.Create rather
    // than from the source; the revision rises by one, so revision 4 becomes 5.
    var failure = Profile6Validation.ContentError(source);
    return failure is null
      ? new(source with { Revision = checked(source.Revision + 1) }, AppearancePresets.Create())
      : throw new ArgumentException(failure, nameof(source));
  }
}

public static class Profile6Validation
{
  public static string? Error(Profile6Document? profile) => Error(profile, out _);

  public static string? Error(Profile6Document? profile, out Contracts.PresentationText? presentation)
  {
    presentation = null;
    // Checks run in the order content, appearance, style eligibility. The ?? chain stops at the
    // first non-null message, so presentation is left as set by the check that failed, or null
    // when all pass.
    return profile is null
      ? ConfigurationValidation.Detail("Validation.Profile6Required", "Profile6 is required.", out presentation)
      : ContentError(profile.Content, out presentation)
        ?? AppearanceError(profile.Appearance, out presentation)
        ?? StyleEligibilityError(profile.Content, profile.Appearance.SelectedStyle, out presentation);
  }

  public static string? ContentError(ProfileDocument content) => ContentError(content, out _);

  /// <summary>
  /// Shared configuration rules run first, with empty application settings, then profile and page
  /// names, then slot and variant naming; the first message found is returned.
  /// </summary>
  public static string? ContentError(ProfileDocument content, out Contracts.PresentationText? presentation)
  { presentation = null; return content is null
    ? ConfigurationValidation.Detail("Validation.ContentRequired", "Profile content is required.", out presentation)
    : ConfigurationValidation.Error(content, ApplicationSettings.Empty, out presentation) is { } configurationError ? configurationError
    : !WellFormedText(content.Name) || content.Pages.Any(p => !WellFormedText(p.Name))
      ? ConfigurationValidation.Detail("Validation.NameUnicode", "Profile and Page names must be well-formed Unicode.", out presentation)
      : NamingError(content, out presentation); }

  private static string? NamingError(ProfileDocument content, out Contracts.PresentationText? presentation)
  {
    presentation = null;
    // For each slot the label is checked before its variants. A variant also fails when its asset
    // is not a managed reference owned by this profile's Id.
    foreach (var (_, slot) in SlotOwnership.EnumerateSlots(content))
      if (!WellFormedText(slot.Label))
        return ConfigurationValidation.Detail("Validation.SlotUnicode", "Slot labels must be well-formed Unicode.", out presentation);
      else foreach (var variant in slot.Variants)
        if (!WellFormedText(variant.Label) || !variant.Asset.IsValidManagedReference(content.Id))
          return ConfigurationValidation.Detail("Validation.VariantUnicode", "Variant labels must be well-formed Unicode and references must be Profile-owned managed paths.", out presentation);
    return null;
  }

  public static string? AppearanceError(ProfileAppearance appearance) => AppearanceError(appearance, out _);

  public static string? AppearanceError(ProfileAppearance appearance, out Contracts.PresentationText? presentation)
  {
    presentation = null;
    // Checks stop at the first failure, in this order: style and orientation enums, scale,
    // position, then the four style presets.
    if (appearance is null) return Contracts.AppearanceResultPresentation.Detail("Required", "Profile appearance is required.", out presentation);
    if (!Enum.IsDefined(appearance.SelectedStyle)) return Contracts.AppearanceResultPresentation.Detail("UnknownOverlayStyle", "Unknown Overlay style.", out presentation);
    if (!Enum.IsDefined(appearance.Orientation)) return Contracts.AppearanceResultPresentation.Detail("UnknownOrientation", "Unknown list orientation.", out presentation);
    // Bounds are inclusive, so a scale of exactly 0.85 or 1.75 passes, while NaN or infinity fails
    // through InRange.
    if (!InRange(appearance.Scale, 0.85, 1.75)) return Contracts.AppearanceResultPresentation.Detail("ScaleRange", "Scale must be finite and in [0.85,1.75].", out presentation);
    // A null position fails the same check as an out-of-range coordinate.
    if (appearance.Position is not { } p || !InRange(p.X, 0, 1) || !InRange(p.Y, 0, 1)) return Contracts.AppearanceResultPresentation.Detail("PositionRange", "Normalized position must contain finite X/Y in [0,1].", out presentation);
    // Presets are checked in the fixed order Classic, Modern, Glass, Tactical, and every preset
    // must be valid, not only the selected one.
    foreach (var (name, value) in new[] { ("Classic", appearance.Classic), ("Modern", appearance.Modern), ("Glass", appearance.Glass), ("Tactical", appearance.Tactical) })
      if (AestheticsError(value, out var detail) is { } error)
      {
        // The style name prefixes the message, so a bad Modern preset version yields "Modern:
        // Unsupported preset version.". The presentation nests the inner detail, or falls back to
        // the raw message when no detail was produced.
        var display = $"{name}: {error}";
        presentation = Contracts.PresentationText.Text("Appearance.Reason.StyleDetail", display, Contracts.PresentationText.Text($"Appearance.Style.{name}", name), detail ?? Contracts.PresentationText.Raw(error));
        return display;
      }
    return null;
  }

  public static string? AestheticsError(StyleAesthetics style) => AestheticsError(style, out _);

  public static string? AestheticsError(StyleAesthetics style, out Contracts.PresentationText? presentation)
  { presentation = null; return style is null
    ? Contracts.AppearanceResultPresentation.Detail("AestheticsRequired", "Style aesthetics are required.", out presentation)
    : style.PresetVersion != 1 ? Contracts.AppearanceResultPresentation.Detail("PresetVersion", "Unsupported preset version.", out presentation)
    : style.FontFamily is not ({ Length: > 0 and <= 128 } family and { } exactFamily) || exactFamily != exactFamily.Trim() || family.Any(char.IsControl) || !WellFormedText(family)
      ? Contracts.AppearanceResultPresentation.Detail("InvalidFont", "Invalid font family.", out presentation)
      : !Enum.IsDefined(style.FontWeight) ? Contracts.AppearanceResultPresentation.Detail("UnknownWeight", "Unknown font weight.", out presentation)
      : !InRange(style.FontSizeDip, 12, 22) ? Contracts.AppearanceResultPresentation.Detail("FontSizeRange", "Font size must be finite and in [12,22] DIP.", out presentation)
      : (!InRange(style.BackgroundOpacity, 0, 1) || !InRange(style.BorderOpacity, 0, 1)) ? Contracts.AppearanceResultPresentation.Detail("OpacityRange", "Background/border opacity must be finite and in [0,1].", out presentation)
      : !InRange(style.BorderWidthDip, 0, 4) ? Contracts.AppearanceResultPresentation.Detail("BorderWidthRange", "Border width must be finite and in [0,4] DIP.", out presentation)
      : !InRange(style.CornerRadiusDip, 0, 24) ? Contracts.AppearanceResultPresentation.Detail("CornerRadiusRange", "Corner radius must be finite and in [0,24] DIP.", out presentation)
      : (!Rgb(style.TextRgb) || !Rgb(style.SecondaryTextRgb) || !Rgb(style.BackgroundRgb) || !Rgb(style.AccentRgb) || !Rgb(style.BorderRgb)) ? Contracts.AppearanceResultPresentation.Detail("ColorFormat", "Colors must be canonical uppercase #RRGGBB.", out presentation)
      : null; }

  public static string? StyleEligibilityError(ProfileDocument content, OverlayStyle style) => StyleEligibilityError(content, style, out _);

  /// <summary>
  /// Enum and page initialization are checked again here because this public method can be called
  /// on its own. Default arrays would otherwise throw when the slot count is read.
  /// </summary>
  public static string? StyleEligibilityError(ProfileDocument content, OverlayStyle style, out Contracts.PresentationText? presentation)
  { presentation = null; return !Enum.IsDefined(style) ? Contracts.AppearanceResultPresentation.Detail("UnknownOverlayStyle", "Unknown Overlay style.", out presentation)
    : content is null || content.Pages.IsDefault || content.Pages.Any(p => p is null || p.Slots.IsDefault) ? Contracts.AppearanceResultPresentation.Detail("PagesRequired", "Initialized Pages and Page-local Slots are required.", out presentation)
    : style == OverlayStyle.Tactical && content.Pages.FirstOrDefault(p => p.Slots.Length > 12) is { } page ? Contracts.AppearanceResultPresentation.Detail("TacticalLimit", $"Tactical permits at most 12 Page-local Slots on Page {page.Id:D}.", out presentation, page.Id.ToString("D")) : null; }

  /// <summary>
  /// Bounds are inclusive, and double.IsFinite makes non-finite values fail explicitly.
  /// </summary>
  private static bool InRange(double value, double minimum, double maximum) => double.IsFinite(value) && value >= minimum && value <= maximum;
  /// <summary>
  /// Accepts exactly '#' followed by six uppercase hex digits. IndexOfAnyExcept returns -1 when
  /// every remaining char is in the set.
  /// </summary>
  private static bool Rgb(string? value) => value is { Length: 7 } && value[0] == '#' && value.AsSpan(1).IndexOfAnyExcept("0123456789ABCDEF") < 0;
  internal static bool WellFormedText(string? value)
  {
    if (value is null) return false;
    for (var index = 0; index < value.Length; index++)
      if (char.IsHighSurrogate(value[index]))
      {
        if (index + 1 >= value.Length || !char.IsLowSurrogate(value[index + 1]))
          return false;
        // Skips the low surrogate just checked so it is not treated as a lone one.
        index++;
      }
      else if (char.IsLowSurrogate(value[index]))
        return false;
    return true;
  }
}
