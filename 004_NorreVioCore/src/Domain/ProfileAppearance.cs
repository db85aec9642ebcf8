/*
 * Defines the overlay appearance kept in a profile and its shipped presets. ProfileAppearance
 * holds the selected style, scale, orientation and position, plus one StyleAesthetics pack for
 * each of the four styles. ResetSelectedStyle replaces only the selected style's pack with its
 * Version1 preset. AppearancePresets builds these values. Create uses the Version1 packs
 * unchanged. CreateDefault starts from Create and swaps each pack for one whose font family is the
 * fallback.
 */
namespace NorreVio.Core.Domain;

public sealed record NormalizedPosition(double X, double Y);

/// <summary>
/// Every preset writes colors as "#RRGGBB" strings and sets PresetVersion to 1. Opacities are the
/// doubles after the background and border colors.
/// </summary>
public sealed record StyleAesthetics(
    int PresetVersion, string FontFamily, double FontSizeDip, AppearanceFontWeight FontWeight,
    string TextRgb, string SecondaryTextRgb, string BackgroundRgb, double BackgroundOpacity,
    string AccentRgb, string BorderRgb, double BorderOpacity, double BorderWidthDip, double CornerRadiusDip);

/// <summary>
/// Records copy through with-expressions, so ResetSelectedStyle returns a new instance and leaves
/// this one unchanged.
/// </summary>
public sealed record ProfileAppearance(
    OverlayStyle SelectedStyle, double Scale, ListOrientation Orientation, NormalizedPosition Position,
    StyleAesthetics Classic, StyleAesthetics Modern, StyleAesthetics Glass, StyleAesthetics Tactical)
{
    /// <summary>
    /// Scale, orientation, position and the other three packs are kept. The new pack carries Segoe
    /// UI from Version1, so a profile built by CreateDefault changes font family on reset.
    /// </summary>
    public ProfileAppearance ResetSelectedStyle() => SelectedStyle switch
    {
        OverlayStyle.Classic => this with { Classic = AppearancePresets.Version1(SelectedStyle) },
        OverlayStyle.Modern => this with { Modern = AppearancePresets.Version1(SelectedStyle) },
        OverlayStyle.Glass => this with { Glass = AppearancePresets.Version1(SelectedStyle) },
        OverlayStyle.Tactical => this with { Tactical = AppearancePresets.Version1(SelectedStyle) },
        _ => throw new ArgumentOutOfRangeException(nameof(SelectedStyle)),
    };
}

/// <summary>
/// Every Version1 pack has font size 14, border width 1 and accent #B6F55C. Only Tactical uses
/// SemiBold and a border opacity of 1. Corner radius runs from 2 for Classic to 12 for Modern and
/// Glass.
/// </summary>
public static class AppearancePresets
{
    /// <summary>
    /// Default stamps this family over each Version1 pack's Segoe UI.
    /// </summary>
    public const string DefaultFontFamily = "Noto Sans";

    // The Version1 pack for `style` with the startup fallback family. Reset
    // keeps the shipped family and does not use this.
    public static StyleAesthetics Default(OverlayStyle style) =>
        Version1(style) with { FontFamily = DefaultFontFamily };

    // All four styles' Version1 packs with the startup fallback family.
    public static ProfileAppearance CreateDefault() => Create() with
    {
        Classic = Default(OverlayStyle.Classic),
        Modern = Default(OverlayStyle.Modern),
        Glass = Default(OverlayStyle.Glass),
        Tactical = Default(OverlayStyle.Tactical),
    };

    // Shipped Version1 packs. Background opacity: Classic 0.76, Modern 0.94,
    // Glass 0.30, Tactical 0.82.
    public static StyleAesthetics Version1(OverlayStyle style) => style switch
    {
        OverlayStyle.Classic => new(1, "Segoe UI", 14, AppearanceFontWeight.Normal,
            "#F4F6FA", "#D3DBE5", "#16191D", 0.76, "#B6F55C", "#8793A1", 0.35, 1, 2),
        OverlayStyle.Modern => new(1, "Segoe UI", 14, AppearanceFontWeight.Normal,
            "#F4F6FA", "#D3DBE5", "#252A31", 0.94, "#B6F55C", "#677281", 0.65, 1, 12),
        OverlayStyle.Glass => new(1, "Segoe UI", 14, AppearanceFontWeight.Normal,
            "#FFFFFF", "#E2EFF8", "#385368", 0.30, "#B6F55C", "#B9D4EA", 0.60, 1, 12),
        OverlayStyle.Tactical => new(1, "Segoe UI", 14, AppearanceFontWeight.SemiBold,
            "#F7FAFC", "#D3DBE5", "#24292E", 0.82, "#B6F55C", "#6A7682", 1, 1, 3),
        _ => throw new ArgumentOutOfRangeException(nameof(style)),
    };

    /// <summary>
    /// Create selects Classic at scale 1, vertical, with position (0.5, 0.5), and each pack is its
    /// shipped Version1. CreateDefault keeps these settings and overrides only the four packs.
    /// </summary>
    public static ProfileAppearance Create() => new(
        OverlayStyle.Classic, 1, ListOrientation.Vertical, new NormalizedPosition(0.5, 0.5),
        Version1(OverlayStyle.Classic),
        Version1(OverlayStyle.Modern),
        Version1(OverlayStyle.Glass),
        Version1(OverlayStyle.Tactical));
}
