/*
 * Turns an overlay view (a Page's slots, titles and interaction state) into a measured
 * OverlayLayout made of WPF FormattedText and rectangles. The layout is either a list of cells or,
 * for the Tactical style, a wheel of sectors around a central caption box. Measure is the entry
 * point: it picks style and typeface, lays out at scale 1 through List or Tactical, retries once
 * in an area enlarged by 1/0.85 when the layout reports a limitation, then shrinks the result to
 * fit and attaches readability and scale diagnostics. List and Tactical both finish through
 * WithHeadings, which places the captions or interaction controls. TacticalSizing measures every
 * sizing page's wheel so the current page gets minimum radii, keeping its last result in one
 * static cache. Relabel later swaps changed binding texts into an existing layout without laying
 * it out again.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Overlay;

public static class OverlayLayoutEngine
{
    /// <summary>
    /// Single-entry cache of the last TacticalSizing result, shared by all callers; each new key
    /// overwrites it. A hit needs the boxed key tuple to compare equal part by part, and the
    /// ImmutableArray of sizing pages compares by the identity of its underlying array, not by
    /// content.
    /// </summary>
    private static (object Key, double InnerRadius, double ReferenceRadius)? tacticalSizing;

    /// <summary>
    /// Classic, Modern and Glass map to their own aesthetics; every other value, Tactical included,
    /// falls through to the Tactical aesthetics.
    /// </summary>
    public static StyleAesthetics Style(ProfileAppearance appearance) => appearance.SelectedStyle switch { OverlayStyle.Classic => appearance.Classic, OverlayStyle.Modern => appearance.Modern, OverlayStyle.Glass => appearance.Glass, _ => appearance.Tactical };
    /// <summary>
    /// The colour string is parsed by ColorConverter, and the brush is frozen after its opacity is
    /// set. A frozen brush is read-only and can be shared by every text built from it.
    /// </summary>
    public static Brush Brush(string rgb, double opacity = 1d) { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(rgb)); b.Opacity = opacity; b.Freeze(); return b; }
    /// <summary>
    /// Noto Sans is matched first, then a system family whose Source equals the requested name
    /// ignoring case. When neither matches, the diagnostic is set and NorreVioFonts.Ui is used,
    /// while the Profile keeps its font name. Any weight other than SemiBold or Bold becomes
    /// Normal.
    /// </summary>
    public static Typeface Typeface(StyleAesthetics style, out string? diagnostic) { var requested = NorreVioFonts.IsNotoSans(style.FontFamily) ? NorreVioFonts.NotoSans : Fonts.SystemFontFamilies.FirstOrDefault(f => string.Equals(f.Source, style.FontFamily, StringComparison.OrdinalIgnoreCase)); diagnostic = requested is null ? $"Font '{style.FontFamily}' unavailable; using Noto Sans without changing the Profile." : null; var weight = style.FontWeight switch { AppearanceFontWeight.SemiBold => FontWeights.SemiBold, AppearanceFontWeight.Bold => FontWeights.Bold, _ => FontWeights.Normal }; return new Typeface(requested ?? NorreVioFonts.Ui, FontStyles.Normal, weight, FontStretches.Normal); }
    /// <summary>
    /// The dpi argument is passed as FormattedText's pixels-per-DIP value. Text is measured in the
    /// current localization culture, left to right, with trimming off. Callers add width, line and
    /// trimming limits afterwards.
    /// </summary>
    public static FormattedText Text(string value, Typeface face, double size, Brush brush, double dpi) => new(value, Localization.LocalizationService.Current.Culture, FlowDirection.LeftToRight, face, size, brush, dpi) { Trimming = TextTrimming.None };
    /// <summary>
    /// Builds the profile and page captions, each limited to the given width and two lines with a
    /// character ellipsis. Both List and Tactical use them to reserve caption height before
    /// WithHeadings positions them.
    /// </summary>
    private static (FormattedText ProfileHeading, FormattedText PageHeading) Headings(OverlayView view, double width, StyleAesthetics style, Typeface face, double scale, double dpi)
    {
        FormattedText Heading(string value, double size, bool bold)
        {
            // The font is floored at 12/scale so the text still shows at 12 DIP or more once the
            // layout is scaled. For example, scale 0.8 gives a floor of 15. The bold caption uses
            // SemiBold in the primary text colour; the other caption uses the secondary colour.
            var text = Text(value, bold ? new Typeface(face.FontFamily, face.Style, FontWeights.SemiBold, face.Stretch) : face, Math.Max(12d / scale, size), Brush(bold ? style.TextRgb : style.SecondaryTextRgb), dpi);
            // The width is kept at 1 or more so a zero or negative caption width never reaches
            // MaxTextWidth.
            text.MaxTextWidth = Math.Max(1, width); text.MaxLineCount = 2; text.Trimming = TextTrimming.CharacterEllipsis;
            return text;
        }
        // The page caption reads "Title · ordinal / count" at two DIP below the style font. A null
        // profile title measures as an empty string.
        return (Heading(view.ProfileTitle ?? "", style.FontSizeDip, true), Heading($"{view.PageTitle} · {view.PageOrdinal} / {view.PageCount}", style.FontSizeDip - 2, false));
    }


    /// <summary>
    /// Captions are centred when the layout has wheel geometry. In interaction state the profile
    /// caption is dropped and the page caption becomes one line at the style font minus 2, clamped
    /// to 12–14. Its block is 57 plus the text height, plus 22 for Tactical navigation. On a wheel
    /// the block's width is the inner circle's chord at half that height, minus 10 and at least 60.
    /// For example, inner 102 and height 96 give 2·√(102²−48²)−10 = 170, and the block is centred
    /// on the wheel centre.
    /// </summary>
    private static OverlayLayout WithHeadings(OverlayLayout layout, OverlayView view, Typeface face, double dpi) { var (profile, page) = Headings(view, layout.Context.Width, layout.Aesthetics, face, layout.Scale, dpi); bool tactical = layout.Geometry is not null; if (tactical) { profile.TextAlignment = page.TextAlignment = TextAlignment.Center; } if (view.InteractionState) { bool navigation = view.PageCount > 1 && view.NavigationBindingIdentity is not null; page = Text($"{view.PageTitle} · {view.PageOrdinal} / {view.PageCount}", face, Math.Clamp(layout.Aesthetics.FontSizeDip - 2, 12, 14), Brush(layout.Aesthetics.SecondaryTextRgb), dpi); page.MaxLineCount = 1; page.Trimming = TextTrimming.CharacterEllipsis; double height = 57 + page.Height + (tactical && navigation ? 22 : 0); var width = layout.Context.Width; var top = layout.Context.Top; var left = layout.Context.Left; if (layout.Geometry is { } geometry) { var inner = geometry.Sectors.Min(s => s.InnerRadius); width = Math.Min(width, Math.Max(60, 2 * Math.Sqrt(Math.Max(0, inner * inner - height * height / 4)) - 10)); left = geometry.CenterX - width / 2; top = geometry.CenterY - height / 2; page.TextAlignment = TextAlignment.Center; }
 // Previous and Next arrows are 22 wide at the block's left and right edges, and the caption is
 // inset 24 on each side for them. On a wheel, the chord is taken at whichever arrow-row edge lies
 // farther from the centre, less 6. If half the caption plus 26 fits in that chord, the arrows hug
 // the centred caption instead and the inset is dropped. The selector, edit box and caption rows
 // sit at offsets 0, 29 and 57 from the block top.
 double rowHeight = Math.Max(20, page.Height + 2); double previous = left, next = left + width - 22, inset = 0; if (view.InteractionPageNavigation is not null) { inset = 24; if (layout.Geometry is { } chordGeometry) { var inner = chordGeometry.Sectors.Min(s => s.InnerRadius); var verticalDistance = Math.Max(Math.Abs(top + 56 - chordGeometry.CenterY), Math.Abs(top + 56 + rowHeight - chordGeometry.CenterY)); var availableChord = Math.Sqrt(Math.Max(0, inner * inner - verticalDistance * verticalDistance)) - 6; page.MaxTextWidth = Math.Max(1, width); var required = Math.Min(width, page.WidthIncludingTrailingWhitespace); if (required / 2 + 26 <= availableChord) { previous = chordGeometry.CenterX - required / 2 - 26; next = chordGeometry.CenterX + required / 2 + 4; inset = 0; } }
 } page.MaxTextWidth = Math.Max(1, width - 2 * inset); return layout with { ProfileHeading = null, PageHeading = new(view.PageTitle ?? "", page, new(left + inset, top + 57, Math.Max(1, width - 2 * inset), page.Height), Math.Clamp(layout.Aesthetics.FontSizeDip - 2, 12, 14)), InteractionSelector = new(left, top, width, 26), InteractionEdit = new(left, top + 29, width, 24), InteractionPrevious = view.InteractionPageNavigation is null ? Rect.Empty : new(previous, top + 56, 22, rowHeight), InteractionNext = view.InteractionPageNavigation is null ? Rect.Empty : new(next, top + 56, 22, rowHeight), ShowNavigation = navigation }; }


        // A list caption starts 10 below the context top and a wheel caption starts at the top.
        // The page caption follows after at least 24 (22 on a wheel), or after the profile
        // caption's height plus 6 when that is larger.
        double captionTop = layout.Context.Top + (tactical ? 0 : 10), pageTop = captionTop + Math.Max(tactical ? 22 : 24, profile.Height + 6);
        // Each caption's bounds use its measured width, and the recorded font size repeats the
        // 12/scale floor used when it was measured. Navigation shows only for more than one Page
        // with a navigation binding.
        return layout with { ProfileHeading = new(view.ProfileTitle ?? "", profile, new(layout.Context.Left, captionTop, profile.Width, profile.Height), Math.Max(12 / layout.Scale, layout.Aesthetics.FontSizeDip)), PageHeading = new(view.PageTitle ?? "", page, new(layout.Context.Left, pageTop, page.Width, page.Height), Math.Max(12 / layout.Scale, layout.Aesthetics.FontSizeDip - 2)), ShowNavigation = view.PageCount > 1 && view.NavigationBindingIdentity is not null };
    }

    public static OverlayLayout Measure(OverlayView view, Size availableDip, double pixelsPerDip, long geometryGeneration)
    {
        // A view without an effective Appearance cannot be measured, so this throws
        // ArgumentException.
        var appearance = view.EffectiveAppearance ?? throw new ArgumentException("Effective Appearance required.");
        var style = Style(appearance);
        var face = Typeface(style, out var diagnostic);
        var initial = LayoutFor(availableDip);
        // A limited first attempt is retried in an area 1/0.85 (about 1.18) times larger. For
        // example, 800×600 becomes about 941×706. A layout built there may exceed the real area;
        // it is then shown shrunk by the fitted scale below rather than refused.
        if (initial.Limitation != null) initial = LayoutFor(new Size(availableDip.Width / 0.85, availableDip.Height / 0.85));
        // If the enlarged area also fails, a small limitation panel at scale 1 is returned,
        // carrying the presentation text of the failed layout.
        if (initial.Limitation is { } limited) return Limited(availableDip, 1, style, limited, diagnostic, OverlayLayoutPresentation.For(initial));
        // The displayed scale never exceeds the saved Scale and shrinks to fit both dimensions.
        // For example, saved 1.2 with a 1000-DIP-wide layout in 900 DIP gives 0.9.
        var fitted = Math.Min(appearance.Scale, Math.Min(availableDip.Width / initial.Size.Width, availableDip.Height / initial.Size.Height));
        // Wheel geometry was measured at scale 1, so its centre, radius and every sector's radii
        // are multiplied by the fitted scale.
        var displayedGeometry = initial.Geometry is { } geometry ? geometry with { CenterX = geometry.CenterX * fitted, CenterY = geometry.CenterY * fitted, UsableRadius = geometry.UsableRadius * fitted, Sectors = geometry.Sectors.Select(s => s with { InnerRadius = s.InnerRadius * fitted, OuterRadius = s.OuterRadius * fitted }).ToImmutableArray() } : null;
        // An empty Tactical page has no sectors but still gets geometry: centred in the fitted
        // layout, with radius half the smaller side less 6, scaled. Both presentation ids must
        // have values here; reading .Value on an empty nullable throws.
        var emptyGeometry = appearance.SelectedStyle == OverlayStyle.Tactical && view.OrderedPageLocalSlots.IsEmpty
            ? new OverlayPageGeometry(view.PresentationProfileId!.Value, view.PresentationPageId!.Value,
                view.ContextGeneration, view.PageGeneration, geometryGeneration,
                initial.Size.Width * fitted / 2, initial.Size.Height * fitted / 2,
                (Math.Min(initial.Size.Width, initial.Size.Height) / 2 - 6) * fitted,
                ImmutableArray<OverlaySectorGeometry>.Empty)
            : null;
        // Pixels per DIP becomes a whole DPI value; for example, 1.25 becomes 120. The checked
        // cast throws OverflowException when the rounded value does not fit a uint.
        var displayScaleMilli = checked((uint)Math.Round(pixelsPerDip * 96));
        // Gathers every binding and label font and both caption fonts, skips non-positive sizes,
        // and scales the rest to displayed size. The result is 0 when nothing remains.
        var smallest = initial.Cells.SelectMany(c => c.Labels.Prepend(c.Binding)).Concat(new[] { initial.ProfileHeading, initial.PageHeading }.OfType<OverlayText>()).ToArray().Where(t => t.FontSizeDip > 0).Select(t => t.FontSizeDip * fitted).DefaultIfEmpty(0).Min();
        // Auxiliary text is reported at 12 DIP scaled, unless there is no navigation, the page has
        // cells and interaction is off.
        var navigationOrTarget = !initial.ShowNavigation && !initial.Cells.IsEmpty && !view.InteractionState ? null : (double?)12 * fitted;
        // The small tolerance keeps floating-point noise from reporting a fitted scale below the
        // saved one when they are equal.
        var smallerThanSaved = fitted + .00001 < appearance.Scale;
        // Only the Tactical per-slot Fit writes a fit description starting with "terminal
        // ellipsis", so this counts wheel labels that were shortened.
        var visuallyClipped = initial.Cells.Count(c => c.Fit.StartsWith("terminal ellipsis", StringComparison.Ordinal));
        foreach (var heading in new[] { initial.ProfileHeading, initial.PageHeading }.OfType<OverlayText>())
        {
            // Each caption is measured again without the two-line limit or ellipsis but at the
            // same width. The bold face is rebuilt only for the profile caption.
            var formatted = Text(heading.Glyphs.Text, ReferenceEquals(heading, initial.ProfileHeading) ? new Typeface(face.FontFamily, face.Style, FontWeights.SemiBold, face.Stretch) : face, heading.FontSizeDip, Brush(style.TextRgb), pixelsPerDip);
            formatted.MaxTextWidth = heading.Glyphs.MaxTextWidth;
            // If the unconstrained text is taller than the stored, limited one by more than 0.1
            // DIP, the caption was cut and counts as clipped.
            if (formatted.Height > heading.Glyphs.Height + .1) visuallyClipped++;
        }
        var protectedDiagnostics = new List<string>();
        // These fixed auxiliary texts are checked the same way: at 12 DIP across the context
        // width, any text taller than 26.1 DIP counts as clipped.
        if (initial.ShowNavigation) protectedDiagnostics.Add(view.NavigationBindingDisplay + (initial.Geometry is null ? " · Next Page" : " · Next"));
        if (initial.Cells.IsEmpty) protectedDiagnostics.Add("No commands on this Page");
        foreach (var protectedText in protectedDiagnostics)
        {
            var formatted = Text(protectedText, face, 12, Brush(style.SecondaryTextRgb), pixelsPerDip);
            formatted.MaxTextWidth = Math.Max(1, initial.Context.Width);
            if (formatted.Height > 26.1) visuallyClipped++;
        }
        var readability = new List<string>();
        if (visuallyClipped > 0) readability.Add($"{visuallyClipped} text items are truncated after the available layout fitting rules.");
        // Numbers use the invariant culture so the decimal separator does not follow the user's
        // locale.
        if (smallerThanSaved && smallest > 0 && smallest < 12) readability.Add(FormattableString.Invariant($"The work area forces command/header text down to {smallest:0.0} DIP, below the 12 DIP design reference. Saved Scale is unchanged."));
        var scaleInformation = FormattableString.Invariant($"Displayed Scale {fitted:P0}; saved Scale {appearance.Scale:P0}. Smallest command/header font: {smallest:0.0} DIP.") + (navigationOrTarget is { } g ? FormattableString.Invariant($" Auxiliary text: {g:0.0} DIP.") : "") + " Voluntary Scale is a presentation choice; measured font size alone does not establish clipping or unreadability.";
        // The layout measured at scale 1 is kept, and only scale-dependent data is replaced. The
        // DPI value is stamped into both geometries. The scale diagnostic appears only when the
        // display is below the saved Scale. The note about no valid Scale applies only outside
        // Tactical below 0.85.
        return initial with
        {
            Scale = fitted,
            Geometry = displayedGeometry is null ? null : displayedGeometry with { DisplayDpi = displayScaleMilli },
            MinimumContentTextDip = smallest,
            MinimumAuxiliaryTextDip = navigationOrTarget,
            ScaleInformation = scaleInformation,
            ReadabilityDiagnostic = readability.Count == 0 ? null : string.Join(" ", readability),
            EmptyPageGeometry = emptyGeometry is null ? null : emptyGeometry with { DisplayDpi = displayScaleMilli },
            ScaleDiagnostic = smallerThanSaved ? $"Display fitted to {fitted:P0}; saved Scale {appearance.Scale:P0} and position are unchanged." +
                (smallest > 0 && smallest < 12 ? " Measured command/header text is below 12 DIP." : "") +
                (appearance.SelectedStyle != OverlayStyle.Tactical && fitted < .85 ? " No valid Scale fits this work area; corner resizing cannot reduce it further." : "") : null
        };

        // Non-Tactical styles and Tactical pages without slots use the list; Tactical wheels get
        // the cross-page minimum radii. Both lay out at scale 1 with a font of at least 12.
        OverlayLayout LayoutFor(Size area)
        {
            if (appearance.SelectedStyle != OverlayStyle.Tactical || view.OrderedPageLocalSlots.Length == 0)
                return List(view, area, 1, style, face, Math.Max(12, style.FontSizeDip), pixelsPerDip, diagnostic);
            var (minimumInner, minimumRadius) = TacticalSizing(view, area, style, face, pixelsPerDip, diagnostic, geometryGeneration);
            return Tactical(view, area, 1, style, face, Math.Max(12, style.FontSizeDip), pixelsPerDip, diagnostic, geometryGeneration, minimumInner, minimumRadius);
        }
    }

    /// <summary>
    /// The limitation panel is at most 340×110 and has no cells, geometry, selector or context
    /// area. The reason is stored as the layout's limitation.
    /// </summary>
    private static OverlayLayout Limited(Size available, double scale, StyleAesthetics style, string reason, string? diagnostic, PresentationText? presentation = null) => OverlayLayoutPresentation.Attach(new OverlayLayout(new Size(Math.Min(available.Width, 340), Math.Min(available.Height, 110)), style, scale, Rect.Empty, Rect.Empty, ImmutableArray<OverlayCell>.Empty, null, reason, diagnostic), presentation);

    private static OverlayLayout List(OverlayView view, Size available, double scale, StyleAesthetics style, Typeface face, double font, double dpi, string? diagnostic)
{
        // Classic and Tactical share the tighter "physical" metrics. Tactical reaches this method
        // only for an empty page and is never laid out horizontally.
        bool physical = view.EffectiveAppearance.SelectedStyle is OverlayStyle.Classic or OverlayStyle.Tactical;
        bool horizontal = view.EffectiveAppearance.Orientation == ListOrientation.Horizontal &&
            view.EffectiveAppearance.SelectedStyle != OverlayStyle.Tactical;
        double minimumWidth = physical ? 236 : 276, margin = physical ? 10 : 12, gap = physical ? 2 : 4;
        double selectorHeight = view.InteractionState ? 36 : 0;
        // The chrome is the height above the cells: selector plus caption area.
        double chrome = (physical ? 48 : 56) + selectorHeight, captionGap = physical ? 24 : 28;
        var captions = Headings(view, minimumWidth - 2 * margin, style, face, scale, dpi);
        // The chrome grows to hold the captions exactly where WithHeadings puts them: 10 down, at
        // least 24 for the profile caption, then the page caption.
        chrome = Math.Max(chrome, selectorHeight + 10 + Math.Max(24, captions.ProfileHeading.Height + 6) + captions.PageHeading.Height);
        // In interaction state WithHeadings puts the page caption 57 below the context top, so 61
        // leaves 4 DIP under it.
        if (view.InteractionState) chrome = Math.Max(chrome, selectorHeight + 61 + captions.PageHeading.Height);
        Brush foreground = Brush(style.TextRgb);
        var cells = new List<OverlayCell>();
        // The widest binding plus 12, or 28 with no slots. In vertical mode every cell uses it so
        // the binding boxes line up in one column.
        double horizontalItemWidth = view.OrderedPageLocalSlots.Select(s => Text(s.BindingDisplay, face, Math.Max(12 / scale, font - 2), foreground, dpi).WidthIncludingTrailingWhitespace + 12).DefaultIfEmpty(28).Max();
        foreach (var slot in view.OrderedPageLocalSlots)
        {
            var binding = Text(slot.BindingDisplay, face, Math.Max(12 / scale, font - 2), foreground, dpi);
            double contentWidth = Math.Max(28, horizontal ? binding.WidthIncludingTrailingWhitespace + 12 : horizontalItemWidth);
            double bindingHeight = Math.Max(22, binding.Height + 4);
            // A vertical cell spans the full inner width (216 or 252); a horizontal cell is at
            // least 132 or 148. Either leaves at least 80 beside the binding box for label and
            // status.
            double cellWidth = Math.Max(horizontal ? (physical ? 132 : 148) : minimumWidth - 2 * margin, contentWidth + 80);
            var label = Text(slot.Label, face, font, foreground, dpi);
            // Label wrap width: under the binding the label gets the cell width less 32; beside
            // it, what remains after the binding box less 40. Either is at least 48.
            label.MaxTextWidth = Math.Max(48, horizontal ? cellWidth - 32 : cellWidth - contentWidth - 40);
            double cellHeight = horizontal
                ? Math.Max(physical ? 64 : 72, bindingHeight + label.Height + 16)
                : Math.Max(physical ? 28 : 36, Math.Max(bindingHeight, label.Height) + 6);
            // Cells are built at the origin with empty text bounds; the loop below gives them real
            // positions.
            cells.Add(new(slot, new(0, 0, cellWidth, cellHeight), new(0, 0, contentWidth, bindingHeight),
                new(slot.BindingDisplay, binding, Rect.Empty, Math.Max(12 / scale, font - 2)),
                System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(new[] { new OverlayText(slot.Label, label, Rect.Empty, font) }), null, "full/wrapped"));
        }
        // Cells start 8 below the chrome; the layout is at least the style's minimum width wide.
        double left = margin, top = chrome + 8, width = minimumWidth, height = chrome;
        var placed = ImmutableArray.CreateBuilder<OverlayCell>();
        foreach (var c in cells)
        {
            var outer = new Rect(left, top, c.Bounds.Width, c.Bounds.Height);
            // The binding box is 7 in from the cell's left edge. It sits 6 from the top in
            // horizontal mode and is centred vertically in vertical mode.
            var bindingBounds = new Rect(left + 7, horizontal ? top + 6 : top + (outer.Height - c.BindingBounds.Height) / 2, c.BindingBounds.Width, c.BindingBounds.Height);
            var labelSource = c.Labels[0];
            var labelBounds = new Rect(horizontal ? bindingBounds.Left : bindingBounds.Right + 10, horizontal ? bindingBounds.Bottom + 4 : top + (outer.Height - labelSource.Glyphs.Height) / 2, labelSource.Glyphs.Width, labelSource.Glyphs.Height);
            // The status strip is 14 wide, 3 in from the cell's right, top and bottom edges. The
            // binding glyphs sit 6 into the binding box, vertically centred.
            placed.Add(c with { Bounds = outer, BindingBounds = bindingBounds, StatusBounds = new(outer.Right - 17, outer.Top + 3, 14, outer.Height - 6), Binding = c.Binding with { Bounds = new(bindingBounds.X + 6, bindingBounds.Y + (bindingBounds.Height - c.Binding.Glyphs.Height) / 2, c.Binding.Glyphs.Width, c.Binding.Glyphs.Height) }, Labels = System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(new[] { labelSource with { Bounds = labelBounds } }) });
            // The height keeps a caption gap below the lowest cell; the shortcut strip is later
            // placed 4 DIP under that cell.
            width = Math.Max(width, outer.Right + margin); height = Math.Max(height, outer.Bottom + captionGap);
            if (horizontal) left = outer.Right + gap; else top = outer.Bottom + gap;
        }
        // An empty page still reserves 48 DIP of body below the chrome.
        if (cells.Count == 0) height = chrome + 48 + captionGap;
        var shortcutHeight = ShortcutStrip(view);
        var shortcutArea = shortcutHeight > 0 ? new Rect(margin, height - captionGap + 4, width - 2 * margin, shortcutHeight) : Rect.Empty;
        height += shortcutHeight;
        // Only the Tactical fallback refuses an oversize list. Other styles return it oversize and
        // Measure scales it down.
        if (view.EffectiveAppearance.SelectedStyle == OverlayStyle.Tactical && (width > available.Width || height > available.Height)) return Limited(available, scale, style, "All Page commands cannot fit without clipping; choose a larger work area or another explicit Appearance.", diagnostic, PresentationText.Text("Overlay.LayoutReason.EmptyTactical", "All Page commands cannot fit without clipping; choose a larger work area or another explicit Appearance."));
        // The selector rect covers the top selector height, and the context rect spans from there
        // to the chrome bottom. Both take the full width minus margins.
        return WithHeadings(new OverlayLayout(new(width, height), style, scale, new(margin, 0, width - 2 * margin, selectorHeight), new(margin, selectorHeight, width - 2 * margin, chrome - selectorHeight), placed.ToImmutable(), null, null, diagnostic), view, face, dpi) with
        {
            InteractionShortcuts = shortcutArea
        };
    }


    /// <summary>
    /// Shortcuts show only in interaction state outside a transition, at 15 per configured shortcut
    /// plus 6. Two shortcuts give 36; none gives 0.
    /// </summary>
    internal static double ShortcutStrip(OverlayView view) { if (!view.InteractionState || view.InteractionTransition) return 0; int rows = (view.InteractionShortcut is null ? 0 : 1) + (view.ActivationShortcut is null ? 0 : 1); return rows == 0 ? 0 : rows * 15 + 6; }


    /// <summary>
    /// Lays out each sizing page's wheel on its own and keeps the largest inner radius and outer
    /// radius. The current page is then drawn at least that large.
    /// </summary>
    private static (double InnerRadius, double ReferenceRadius) TacticalSizing(OverlayView view, Size area, StyleAesthetics style, Typeface face, double dpi, string? diagnostic, long generation)
    {
        // With fewer than two sizing pages there are no minima, and the cache is neither read nor
        // written.
        if (view.SizingPages.Length < 2) return (0, 0);
        // Projection coherence depends on the complete ordered set of Pages and
        // the Appearance that governs actual rendering.
        var key = (Global: view.SizingPages, Appearance: view.EffectiveAppearance, area,
                   dpi, view.InteractionState, view.PageCount, navigation: view.NavigationBindingIdentity,
                   profile: view.ProfileTitle);
        if (tacticalSizing is { } cached && cached.Key.Equals(key)) return (cached.InnerRadius, cached.ReferenceRadius);
        double inner = 0, reference = 0;
        var sizingPages = view.SizingPages;
        foreach (var page in sizingPages)
        {
            // Empty pages and pages of more than twelve slots are skipped, since Tactical would
            // only return a limitation for them.
            if (page.Slots.IsEmpty || page.Slots.Length > 12) continue;
            // Only the slots and title change in the nested view. No minimum radii are passed, so
            // each page gets its own natural size.
            var layout = Tactical(view with { OrderedPageLocalSlots = page.Slots, PageTitle = page.Title, SizingPages = ImmutableArray<OverlaySizingPage>.Empty }, area, 1, style, face, Math.Max(12, style.FontSizeDip), dpi, diagnostic, generation);
            // Limited or sectorless results add nothing. Every sector of one wheel shares the same
            // inner radius, so the first stands for all. UsableRadius here is the outer radius at
            // scale 1.
            if (layout.Limitation is null && layout.Geometry is { Sectors.IsEmpty: false } geometry)
            { inner = Math.Max(inner, geometry.Sectors[0].InnerRadius); reference = Math.Max(reference, geometry.UsableRadius); }
        }
        tacticalSizing = (key, inner, reference);
        return (inner, reference);
    }
    private static OverlayLayout Tactical(OverlayView view, Size available, double scale, StyleAesthetics style, Typeface face, double font, double dpi, string? diagnostic, long generation, double minimumInner = 0, double minimumRadius = 0)
{
        var slots = view.OrderedPageLocalSlots; int count = slots.Length;
        if (count > 12) return Limited(available, scale, style, "Tactical requires at most twelve Page-local Slots.", diagnostic, PresentationText.Text("Overlay.LayoutReason.TacticalCount", "Tactical requires at most twelve Page-local Slots."));
        double panel = view.InteractionState ? 42 : 0;
        double shortcutHeight = ShortcutStrip(view);
        // Base inner radius: 64 for one or two slots, 78 for three to five, 102 for six or more.
        double inner = count < 3 ? 64 : count <= 5 ? 78 : 102;
        var captions = Headings(view, inner * 1.35, style, face, scale, dpi);
        // Height of the central caption box: profile caption, 6, page caption, plus 22 when
        // navigation shows.
        double center = captions.ProfileHeading.Height + 6 + captions.PageHeading.Height + (view.PageCount > 1 && view.NavigationBindingIdentity is not null ? 22 : 0);
        // The inner circle grows until the corners of the 1.35·inner-wide caption box lie 14
        // inside it. For example, inner 78 with height 60 gives √(52.65²+30²)+14 ≈ 74.6, so 78
        // stays; it never drops below the cross-page minimum.
        inner = Math.Max(Math.Max(inner, Math.Sqrt(Math.Pow(inner * .675, 2) + Math.Pow(center / 2, 2)) + 14), minimumInner);
        // Starting outer radius by slot count: 176 up to 206 for five slots and 244 beyond, raised
        // to the cross-page minimum.
        double reference = Math.Max(count switch { 1 => 176, 2 => 186, 3 => 194, 4 => 200, 5 => 206, _ => 244 }, minimumRadius);
        // Half of the smaller of the width and the height left after panel and shortcuts, each
        // less 12, capped at 760.
        double maxRadius = Math.Min(760, Math.Min(available.Width - 12, available.Height - panel - shortcutHeight - 12) / 2);
        // The ring needs at least 64 DIP between inner and outer radius.
        if (maxRadius < inner + 64) return Limited(available, scale, style, "The complete Tactical wheel cannot fit at readable size in this work area.", diagnostic, PresentationText.Text("Overlay.LayoutReason.TacticalWheel", "The complete Tactical wheel cannot fit at readable size in this work area."));
        reference = Math.Min(reference, maxRadius);
        var best = ImmutableArray<OverlayCell>.Empty;
        double radius = reference;
        // Radii are tried from the reference outward in steps of 20, with the last step clamped to
        // the maximum; for example 194, 214, 234, 250. At each radius the font is tried whole,
        // then 1 and 2 smaller. The first complete fit without ellipsis wins, and the clamp plus
        // the break stop the loop at the maximum.
        for (double candidate = reference; candidate <= maxRadius + .001; candidate = Math.Min(maxRadius, candidate + 20))
        {
            foreach (var size in new[] { font, Math.Max(12 / scale, font - 1), Math.Max(12 / scale, font - 2) }.Distinct())
            {
                var fit = Fit(candidate, size, false); if (fit.Length == count) { best = fit; radius = candidate; break; }
            }
            if (!best.IsEmpty || candidate >= maxRadius) break;
        }
        // As a last resort, the largest radius and smallest font are tried with labels allowed to
        // end in an ellipsis.
        if (best.IsEmpty) { radius = maxRadius; best = Fit(radius, Math.Max(12 / scale, font - 2), true); }
        if (best.Length != count) return Limited(available, scale, style, "Complete Tactical bindings and readable interior labels cannot fit this work area.", diagnostic, PresentationText.Text("Overlay.LayoutReason.TacticalLabels", "Complete Tactical bindings and readable interior labels cannot fit this work area."));
        // The wheel gets 6 DIP of margin outside the outer radius, and its centre sits below the
        // interaction panel.
        double usableRadius = radius + 6;
        double centerY = usableRadius + panel;
        var sizing = new OverlayPageGeometry(view.PresentationProfileId!.Value, view.PresentationPageId!.Value,
            view.ContextGeneration, view.PageGeneration, generation,
            usableRadius * scale, centerY * scale, radius * scale,
            ImmutableArray.ToImmutableArray(best.Select(c => c.Sector with {
                InnerRadius = c.Sector.InnerRadius * scale,
                OuterRadius = radius * scale
            })));
        // Layout size is the margin diameter wide and that plus panel and shortcuts high. Cell
        // rectangles from Fit are relative to the wheel centre. The selector is centred, at most
        // 290 wide, with the context rect as the caption box around the centre.
        return WithHeadings(new OverlayLayout(new(usableRadius * 2, usableRadius * 2 + panel + shortcutHeight), style, scale,
            new(Math.Max(6, usableRadius - 145), 0, Math.Min(290, usableRadius * 2 - 12), panel),
            new(usableRadius - inner * .675, centerY - center / 2, inner * 1.35, center), best, sizing, null, diagnostic), view, face, dpi) with
        {
            InteractionShortcuts = shortcutHeight > 0 ? new(Math.Max(6, usableRadius - 145), usableRadius * 2 + panel + 3, Math.Min(290, usableRadius * 2 - 12), shortcutHeight - 3) : Rect.Empty
        };

        // Angles are degrees with y pointing down, so −90 is the top. One slot gets a 110° sector
        // at the top; two get 130° sectors left and right. More slots spread clockwise from the
        // top with a 3° gap, so four give centres −90, 0, 90, 180 and spans of 87. Any slot that
        // fails makes the result empty.
        ImmutableArray<OverlayCell> Fit(double r, double size, bool ellipsis)
        { var builder = ImmutableArray.CreateBuilder<OverlayCell>(); for (int i = 0; i < count; i++) { double center = count == 1 ? -90d : count == 2 ? i == 0 ? 180 : 0 : -90 + 360d * i / count, span = count == 1 ? 110 : count == 2 ? 130 : 360d / count - 3; var sector = new OverlaySectorGeometry(slots[i].SlotId, center, span, inner, r); var cell = OverlayLayoutEngine.Fit(slots[i], sector, face, size, dpi, style, ellipsis); if (cell is null) return ImmutableArray<OverlayCell>.Empty; builder.Add(cell); } return builder.ToImmutable(); }
    }

    private static OverlayCell? Fit(OverlaySlot slot, OverlaySectorGeometry sector, Typeface face, double font, double dpi, StyleAesthetics style, bool allowEllipsis)
{
        Brush color = Brush(style.TextRgb);
        // Binding text is floored at 12 DIP, and its box is at least 28 wide and 22 high.
        var binding = Text(slot.BindingDisplay, face, Math.Max(12, font - 2), color, dpi);
        double bindingWidth = Math.Max(28, binding.WidthIncludingTrailingWhitespace + 12);
        double kh = Math.Max(22, binding.Height + 4);
        var positions = new List<Point>();
        var a = sector.CenterAngleDegrees * Math.PI / 180;
        // Candidate centres lie on the sector's middle ray. Each radius steps by 6 from the ring's
        // middle outward to 20 short of the edge, then inward, so positions near the middle come
        // first. Every radius adds seven sideways offsets.
        for (double r = (sector.OuterRadius + sector.InnerRadius) / 2; r < sector.OuterRadius - 20; r += 6) Add(r);
        for (double r = (sector.OuterRadius + sector.InnerRadius) / 2 - 6; r > sector.InnerRadius + 20; r -= 6) Add(r);
        var groupWidth = bindingWidth + 18;
        // Binding positions that fit the sector on their own, 18 wider than the box. They are used
        // when a binding cannot sit directly above its label.
        var reserved = positions.Select(p => new Rect(p.X - groupWidth / 2, p.Y - kh / 2, groupWidth, kh)).Where(r => FitsSector(r)).ToArray();
        // Wrap widths: the label's one-line width first, then 240 down to 48 in steps of 8.
        var widths = new[] { Text(slot.Label, face, font, color, dpi).WidthIncludingTrailingWhitespace + 1 }.Concat(Enumerable.Range(0, 25).Select(i => 240d - i * 8)).Distinct().ToArray();
        var wordWidth = slot.Label.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(word => Text(word, face, font, color, dpi).WidthIncludingTrailingWhitespace + 1).DefaultIfEmpty().Max();
        // Without ellipsis, widths narrower than the widest word are dropped so no word is split
        // across lines. A blank label gives a word width of 0.
        if (!allowEllipsis) widths = widths.Where(width => width >= wordWidth).ToArray();
        var attempts = new List<string> { slot.Label };
        if (allowEllipsis)
        {
            int[] elements = StringInfo.ParseCombiningCharacters(slot.Label);
            // Ellipsis attempts cut at text-element starts, so combining sequences stay whole,
            // longest first. For example, "Reload" gives "Reloa…" down to "R…".
            for (int cut = elements.Length - 1; cut > 0; cut--) attempts.Add(slot.Label[..elements[cut]].TrimEnd() + "…");
        }
        // Order is label attempt, then width, then position; the first arrangement that fits is
        // returned at once.
        foreach (var attempt in attempts) foreach (double width in widths)
        {
                var label = Text(attempt, face, font, color, dpi); label.MaxTextWidth = Math.Max(24, width);
                foreach (var position in positions)
                {
                    // The label is centred on the candidate point and shifted 13 DIP down, leaving
                    // room for the binding above it.
                    var box = new Rect(position.X - label.Width / 2, position.Y - label.Height / 2 + 13, label.Width, label.Height);
                    if (!FitsSector(box)) continue;
                    var group = new Rect(position.X - groupWidth / 2, box.Top - kh - 6, groupWidth, kh);
                    // A binding directly above the label is preferred. Otherwise it takes the
                    // first reserved spot clear of the label plus 6 DIP.
                    var groupTarget = FitsSector(group) ? group : reserved.Where(b => !Inflate(box, 6).IntersectsWith(b)).Cast<Rect?>().FirstOrDefault();
                    if (groupTarget is not { } t) continue;
                    // The stored binding box drops the 18 extra DIP used while fitting. That space
                    // on its right holds the status strip: 4 gap plus 14 wide.
                    var boundedGroup = new Rect(t.X, t.Y, bindingWidth, kh);
                    return new(slot, Rect.Empty, boundedGroup, new(slot.BindingDisplay, binding, new(boundedGroup.X + 6, boundedGroup.Y + (kh - binding.Height) / 2, binding.Width, binding.Height), Math.Max(12, font - 2)), System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(new[] { new OverlayText(slot.Label, label, box, font) }), sector, attempt == slot.Label ? "full/wrapped/interior" : "terminal ellipsis after full placement, font and radius search") { StatusBounds = new(boundedGroup.Right + 4, boundedGroup.Top, 14, kh) };
                }
            }
        // Each box gets 2 DIP of clearance per side before the sector test.
        return null; bool FitsSector(Rect b) => sector.ContainsBox(b.X - 2, b.Y - 2, b.Width + 4, b.Height + 4, 10);
        void Add(double r)
        {
            void Place(double sideOffset)
            {
                // The point lies r along the sector's centre angle and sideOffset at right angles
                // to it.
                double x = r * Math.Cos(a) - sideOffset * Math.Sin(a), y = r * Math.Sin(a) + sideOffset * Math.Cos(a);
                positions.Add(new(x, y));
            }
            foreach (double sideOffset in new[] { 0, -12, 12, -24, 24, -36, 36 }) Place(sideOffset);
        }
    }

    /// <summary>
    /// Rect is a struct, so the parameter copy is inflated and returned and the caller's rect is
    /// unchanged.
    /// </summary>
    private static Rect Inflate(Rect box, double amount) { box.Inflate(amount, amount); return box; }
/// <summary>
/// Replaces the slot of every cell found in the new view, and rebuilds only binding texts that
/// changed, fitting them into the old binding boxes. Positions, labels and geometry are kept.
/// </summary>
internal static OverlayLayout Relabel(OverlayLayout layout, OverlayView view)
    {
        var face = Typeface(layout.Aesthetics, out _);
        var foreground = Brush(layout.Aesthetics.TextRgb);
        // Pixels per DIP comes from the first stored text found: profile caption, then page
        // caption, then first binding. Otherwise it comes from the measured wheel DPI over 96, or
        // 1.
        double dpi = layout.MeasuredTacticalGeometry?.DisplayDpi / 96.0 ?? 96 / 96.0;
        if (layout.ProfileHeading is { } firstHeading) dpi = firstHeading.Glyphs.PixelsPerDip;
        else if (layout.PageHeading is { } firstPageHeading) dpi = firstPageHeading.Glyphs.PixelsPerDip;
        else if (!layout.Cells.IsEmpty) dpi = layout.Cells[0].Binding.Glyphs.PixelsPerDip;
        // A new text keeps the old size and every width, height, line, alignment and trimming
        // limit, so it measures like the text it replaces.
        OverlayText Stored(OverlayText old, string text, Brush color, bool bold = false) { var t = Text(text, bold ? new Typeface(face.FontFamily, face.Style, FontWeights.SemiBold, face.Stretch) : face, old.FontSizeDip, color, dpi); t.MaxTextWidth = old.Glyphs.MaxTextWidth; t.MaxTextHeight = old.Glyphs.MaxTextHeight; t.MaxLineCount = old.Glyphs.MaxLineCount; t.TextAlignment = old.Glyphs.TextAlignment; t.Trimming = old.Glyphs.Trimming; return old with { Glyphs = t }; }
        // Duplicate slot ids keep the first slot.
        var slots = view.OrderedPageLocalSlots.GroupBy(s => s.SlotId).ToDictionary(g => g.Key, g => g.First());
        var cells = ImmutableArray.ToImmutableArray(layout.Cells.Select(cell =>
        {
            if (!slots.TryGetValue(cell.Slot.SlotId, out var newSlot)) return cell;
            var binding = cell.Binding;
            if (binding.Source != newSlot.BindingDisplay)
            {
                binding = Stored(binding, newSlot.BindingDisplay, foreground);
                // A changed binding is forced into the old box on one ellipsised line, leaving 6
                // DIP padding per side and 2 above and below.
                binding.Glyphs.MaxTextWidth = Math.Max(1, cell.BindingBounds.Width - 12);
                binding.Glyphs.MaxTextHeight = Math.Max(1, cell.BindingBounds.Height - 4);
                binding.Glyphs.MaxLineCount = 1; binding.Glyphs.Trimming = TextTrimming.CharacterEllipsis;
                // The stored source is updated only after measuring, because the copy above still
                // holds the old source.
                var rebuilt = binding with { Source = newSlot.BindingDisplay };
                binding = rebuilt with { Bounds = new Rect(cell.BindingBounds.Left + 6, cell.BindingBounds.Top + (cell.BindingBounds.Height - binding.Glyphs.Height) / 2, binding.Glyphs.Width, binding.Glyphs.Height) };
            }
            return cell with { Slot = newSlot, Binding = binding };
        }));
        // The new layout gets the presentation text taken from the old one.
        return OverlayLayoutPresentation.Attach(layout with { Cells = cells }, OverlayLayoutPresentation.For(layout));
    }
}
