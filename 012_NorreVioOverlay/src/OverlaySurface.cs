/*
 * Renders one overlay page into a WPF drawing context and exposes the same page to accessibility
 * clients. Present stores the view and layout, passes the view to Feedback with the current
 * timestamp, sizes the element to the layout size times its scale, and forwards both to the radial
 * indicator. OnRender then reads the stored Layout and View and draws one of three things: a
 * limitation message, a rectangular list of cells, or a wheel of sector cells. Per-slot feedback
 * is queried from Feedback with Now at each render and each accessibility read, so time-based
 * states reflect the moment of the query. OverlayTextDirection wraps authored and technical
 * strings in bidi isolation marks under a right-to-left culture, and builds FormattedText with the
 * matching flow direction and alignment.
 */
namespace NorreVio.Overlay;

using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Localization.Wpf;
using Localization = NorreVio.Localization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Media;

/// <summary>Bidirectional isolation markers for overlay text in right-to-left cultures.</summary>
internal static class OverlayTextDirection
{
    /// <summary>Isolates an already authored profile/page/slot string.</summary>
    internal static string Authored(string value) =>
        Localization.LocalizationService.Current.IsRightToLeft ?
        "\u2068" + value + "\u2069" : value ?? "";

    /// <summary>Keeps a technical token, such as a hotkey, readable inside a right-to-left sentence.</summary>
    internal static string Technical(string value) =>
        Localization.LocalizationService.Current.IsRightToLeft ?
        "\u2066" + value + "\u2069" : value ?? "";

    /// <summary>
    /// Builds text in the current culture, using right-to-left flow and right alignment when that
    /// culture is right-to-left. Callers may then override alignment, as Text does for centred
    /// lines, and set the size limits.
    /// </summary>
    internal static FormattedText Prose(
        string value,
        Typeface face,
        double size,
        Brush brush,
        double dpi) =>
        new(
            value,
            Localization.LocalizationService.Current.Culture,
            Localization.LocalizationService.Current.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            face,
            size,
            brush,
            dpi)
        { TextAlignment = Localization.LocalizationService.Current.IsRightToLeft ? TextAlignment.Right : TextAlignment.Left };
}

/// <summary>Draws the overlay page and hosts the radial indicator.</summary>
public sealed class OverlaySurface : FrameworkElement
{
    /// <summary>
    /// The only visual child. It is arranged over the whole surface, so it is drawn above
    /// everything OnRender produces.
    /// </summary>
    public RadialCursorVisual RadialIndicator { get; } = new();
    public GameplayVisuals Feedback { get; } = new();

    /// <summary>
    /// The indicator must be registered with AddVisualChild, and VisualChildrenCount and
    /// GetVisualChild must agree with it. Adding another child means changing all three together.
    /// </summary>
    public OverlaySurface()
    {
        AddVisualChild(RadialIndicator);
    }

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index)
    {
        if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
        return RadialIndicator;
    }

    /// <summary>
    /// The indicator gets the full available size, but the surface returns the base measure. Its
    /// own size comes from the Width and Height set in Present.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        RadialIndicator.Measure(availableSize);
        return base.MeasureOverride(availableSize);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        RadialIndicator.Arrange(new Rect(finalSize));
        return finalSize;
    }

    /// <summary>
    /// View is set by PresentCursor, RefreshText and Present. Layout is set only by RefreshText and
    /// Present.
    /// </summary>
    public OverlayView? View { get; private set; }
    public OverlayLayout? Layout { get; private set; }
    /// <summary>Complete visual gameplay semantics for accessible clients; colour and animation are never the sole carrier.</summary>
    public string GameplayDetails
    {
        // Builds one sentence per slot that has at least one state, for example a slot that is
        // both Active and Pending gives "Playing" and "Preparing" joined inside the Owner phrase
        // with its label. Slots with no states produce an empty string and are filtered out, so no
        // empty sentences appear between separators.
        get
        {
            var view = View;
            return view is null ? "" : string.Join(
                Loc.Text("Overlay.SentenceSeparator"),
                view.OrderedPageLocalSlots.Select(slot =>
                {
                    // The third argument is true when system client-area animation is turned off.
                    // It matches the flag used while rendering, so the spoken state agrees with
                    // what is drawn.
                    var visual = Feedback.For(slot.SlotId, Now, !SystemParameters.ClientAreaAnimation);
                    var states = new List<string>();
                    if (visual.Active) states.Add(Loc.Text("Overlay.State.Playing"));
                    if (visual.Pending) states.Add(Loc.Text("Overlay.State.Preparing"));
                    if (visual.Stopping) states.Add(Loc.Text("Overlay.State.Stopping"));
                    if (visual.Uncertain) states.Add(visual.RetainedLastKnownActivity ?
                        Loc.Text("Overlay.State.UncertainPositive") : Loc.Text("Overlay.State.UncertainNoPositive"));
                    if (visual.CleanupPending) states.Add(Loc.Text("Overlay.State.Cleanup"));
                    if (visual.Diagnostic is not null) states.Add(Loc.Text("Overlay.State.Attention"));
                    return states.Count == 0 ? "" :
                        Loc.Text("Overlay.State.Owner", OverlayTextDirection.Authored(slot.Label), string.Join(Loc.Text("Overlay.State.Separator"), states));
                }).Where(text => text.Length > 0));
        }
    }
    /// <summary>
    /// Monotonic milliseconds from the Stopwatch counter, not wall-clock time. For example, a
    /// timestamp of 20,000,000 at a frequency of 10,000,000 gives 2000 ms.
    /// </summary>
    public static double Now => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// Updates only View and the indicator. Layout, Feedback and the element size stay unchanged,
    /// and no redraw of the page is requested.
    /// </summary>
    internal void PresentCursor(OverlayView view, OverlayLayout layout)
    {
        View = view;
        RadialIndicator.Present(view, layout);
    }

    /// <summary>
    /// Always requests a redraw, but skips Feedback.Accept and resizing. Use it when only text or
    /// localisation has changed.
    /// </summary>
    internal void RefreshText(OverlayView view, OverlayLayout layout)
    {
        View = view;
        Layout = layout;
        RadialIndicator.Present(view, layout);
        InvalidateVisual();
    }

    public void Present(OverlayView view, OverlayLayout layout, bool seed)
    {
        // Must be computed before View is replaced, because it reads the previous view. A redraw
        // is skipped only when not seeding, the layout compares equal, and both the old and new
        // views have empty gameplay presentation.
        var invalidate = seed || Layout != layout || View is not { GameplayPresentationByOwner.IsEmpty: true } || !view.GameplayPresentationByOwner.IsEmpty;
        View = view;
        Layout = layout;
        // Feedback takes the new view before any redraw, so DrawCell and GameplayDetails query
        // up-to-date state.
        Feedback.Accept(view, Now, seed);
        // The element size is the layout size times its scale, for example 300×200 at scale 1.5
        // gives 450×300. OnRender pushes the matching ScaleTransform, so all drawing uses unscaled
        // layout coordinates.
        Width = layout.Size.Width * layout.Scale;
        Height = layout.Size.Height * layout.Scale;
        RadialIndicator.Present(view, layout);
        if (invalidate) InvalidateVisual();
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new SurfacePeer(this);
    private sealed class SurfacePeer(OverlaySurface owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override string GetClassNameCore() => "NorreVioOverlay";
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Text;
        /// <summary>
        /// The accessible name is the page sentence, then one sentence per binding, then a
        /// separator and the gameplay details. The separator is appended even when the details are
        /// empty.
        /// </summary>
        protected override string GetNameCore()
        {
            var view = owner.View;
            return view is null ? Loc.Text("Overlay.Title") :
                Loc.Text(
                    "Overlay.AccessiblePage",
                    OverlayTextDirection.Authored(view.ProfileTitle),
                    OverlayTextDirection.Authored(view.PageTitle),
                    view.PageOrdinal,
                    view.PageCount) +
                string.Join(Loc.Text("Overlay.SentenceSeparator"),
                    view.OrderedPageLocalSlots.Select(s =>
                        Loc.Text("Overlay.AccessibleBinding", OverlayTextDirection.Technical(s.BindingDisplay), OverlayTextDirection.Authored(s.Label)))) +
                Loc.Text("Overlay.SentenceSeparator") + owner.GameplayDetails;
        }
        /// <summary>
        /// Help text carries only the gameplay state, without the page and binding sentences.
        /// </summary>
        protected override string GetHelpTextCore() => owner.GameplayDetails;
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Nothing is drawn until both Layout and View are set, so PresentCursor alone never
        // produces page content.
        if (Layout is not { } l || View is not { } v) return;
        // Popped in the finally block, so the early return in the limitation branch also restores
        // the context.
        dc.PushTransform(new ScaleTransform(l.Scale, l.Scale));
        try
        {
            var style = l.Aesthetics;
            var face = OverlayLayoutEngine.Typeface(style, out _);
            var textBrush = OverlayLayoutEngine.Brush(style.TextRgb, 1);
            var secondaryBrush = OverlayLayoutEngine.Brush(style.SecondaryTextRgb, 1);
            var background = OverlayLayoutEngine.Brush(style.BackgroundRgb, style.BackgroundOpacity);
            var border = new Pen(OverlayLayoutEngine.Brush(style.BorderRgb, style.BorderOpacity), style.BorderWidthDip);
            var accent = OverlayLayoutEngine.Brush(style.AccentRgb, 1);
            var interaction = OverlayLayoutEngine.Brush("#65D9FF", 1);
            var red = OverlayLayoutEngine.Brush("#FF6267", 1);
            var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // A limitation replaces all page content with a message. The font size is divided by
            // Scale, so after the scale transform it renders at 12 DIP, for example 6 × 2 at scale
            // 2.
            if (l.Limitation is not null)
            {
                dc.DrawRoundedRectangle(OverlayLayoutEngine.Brush("#18212B", 1), border, new Rect(l.Size), 8, 8);
                var message = OverlayTextDirection.Prose(
                    Loc.Text("Overlay.LayoutUnavailable", OverlayLayoutPresentation.Limitation(l)),
                    face, 12 / l.Scale, textBrush, dpi);
                // Keeps the text bounds at least 1 when the layout is smaller than the 10/8 DIP
                // padding.
                message.MaxTextWidth = Math.Max(1, l.Size.Width - 20);
                message.MaxTextHeight = Math.Max(1, l.Size.Height - 16);
                dc.DrawText(message, new Point(10, 8));
                return;
            }
            // Wheel mode is chosen whenever the layout carries radial geometry; otherwise the list
            // mode is drawn.
            var wheel = l.Geometry is not null;
            if (!wheel)
            {
                var frame = new Rect(1, 1, l.Size.Width - 2, l.Size.Height - 2);
                dc.DrawRoundedRectangle(background, border, frame, style.CornerRadiusDip, style.CornerRadiusDip);
                if (v.InteractionState) dc.DrawRoundedRectangle(null, new Pen(interaction, 2), frame, style.CornerRadiusDip + 2, style.CornerRadiusDip + 2);
            }
            else
            {
                var g = l.Geometry;
                // The geometry centre and usable radius are divided by Scale before use inside the
                // scale transform, while cell sectors are used unchanged.
                var center = new Point(g.CenterX / l.Scale, g.CenterY / l.Scale);
                // Sectors are drawn around the origin. The translation is popped before the
                // headings, which use plain layout coordinates.
                dc.PushTransform(new TranslateTransform(center.X, center.Y));
                // The background disc is drawn 12 DIP inside the inner radius of the first cell.
                var inner = l.Cells[0].Sector.InnerRadius;
                dc.DrawEllipse(background, null, new Point(0, 0), inner - 12, inner - 12);
                if (v.InteractionState) dc.DrawEllipse(null, new Pen(interaction, 2), new Point(0, 0), g.UsableRadius / l.Scale + 4, g.UsableRadius / l.Scale + 4);
                foreach (var cell in l.Cells) DrawCell(cell, wheel);
                dc.Pop();
            }
            if (l.ProfileHeading is not null) dc.DrawText(l.ProfileHeading.Glyphs, l.ProfileHeading.Bounds.TopLeft);
            if (l.PageHeading is not null) dc.DrawText(l.PageHeading.Glyphs, l.PageHeading.Bounds.TopLeft);
            if (wheel)
            {
                // The wheel navigation hint sits 6 DIP below the page heading and is centred
                // across the context width.
                if (l.ShowNavigation) Text(Loc.Text("Overlay.Next", OverlayTextDirection.Technical(v.NavigationBindingDisplay)), l.Context.Left, l.PageHeading!.Bounds.Bottom + 6, 12, secondaryBrush, true, l.Context.Width, false);
            }
            else
            {
                dc.DrawLine(new Pen(OverlayLayoutEngine.Brush(style.BorderRgb, style.BorderOpacity), 1), new Point(l.Context.Left, l.Context.Bottom + 4), new Point(l.Context.Right, l.Context.Bottom + 4));
                foreach (var cell in l.Cells) DrawCell(cell, wheel);
                if (l.Cells.IsEmpty) Text(Loc.Text("Overlay.EmptyPage"), l.Context.Left, l.Context.Bottom + 12, 12, secondaryBrush, false, l.Context.Width, false);
                // The list navigation hint is pinned 24 DIP above the bottom edge.
                if (l.ShowNavigation) Text(Loc.Text("Overlay.NextPage", OverlayTextDirection.Technical(v.NavigationBindingDisplay)), l.Context.Left, l.Size.Height - 24, 12, secondaryBrush, false, l.Context.Width, false);
            }

            // Captures dc, face and dpi from OnRender. Output is limited to 26 DIP in height with
            // a character ellipsis, and bold uses the SemiBold weight.
            void Text(string value, double x, double y, double font, Brush brush, bool centered, double width, bool bold = false)
            {
                var typeface = bold
                    ? new Typeface(face.FontFamily, face.Style, FontWeights.SemiBold, face.Stretch)
                    : face;
                var formatted = OverlayTextDirection.Prose(value, typeface, font, brush, dpi);
                formatted.MaxTextWidth = Math.Max(1, width);
                formatted.MaxTextHeight = 26;
                formatted.Trimming = TextTrimming.CharacterEllipsis;
                if (centered) formatted.TextAlignment = TextAlignment.Center;
                dc.DrawText(formatted, new Point(x, y));
            }
            // Layers from back to front: sector background (wheel only), activity fill, pending or
            // impulse outline, status dot, stop square, uncertain outline, failure or uncertain
            // marker and badge, binding chip, and labels last so they stay on top.
            void DrawCell(OverlayCell cell, bool wheel)
            {
                var feedback = Feedback.For(cell.Slot.SlotId, Now, !SystemParameters.ClientAreaAnimation);
                // List cells have no Sector, so sector is null and only the Bounds-based branches
                // draw for them.
                var sector = cell.Sector is { } geometry ? Sector(geometry) : null;
                if (wheel) dc.DrawGeometry(background, border, sector);
                if (feedback.ActivityOpacity > 0)
                {
                    // The fill uses 12% of the activity opacity, for example 0.5 gives 0.06. The
                    // rim or side bar uses the full activity opacity.
                    var fill = OverlayLayoutEngine.Brush(style.AccentRgb, 0.12 * feedback.ActivityOpacity);
                    var brush = new Pen(OverlayLayoutEngine.Brush(style.AccentRgb, feedback.ActivityOpacity), 3);
                    if (wheel)
                    {
                        dc.DrawGeometry(fill, null, sector);
                        // Rebuilds the sector with the inner radius moved to 5 DIP inside the
                        // outer edge, giving a thin outer band.
                        dc.DrawGeometry(OverlayLayoutEngine.Brush(style.AccentRgb, feedback.ActivityOpacity), null,
                            Sector(cell.Sector! with { InnerRadius = cell.Sector.OuterRadius - 5 }));
                    }
                    else
                    {
                        dc.DrawRoundedRectangle(fill, null, cell.Bounds, 2, 2);
                        dc.DrawLine(brush, cell.Bounds.TopLeft, cell.Bounds.BottomLeft);
                    }
                }
                if (feedback.Pending || feedback.Impulse)
                {
                    // Dashed while pending, solid for an impulse.
                    var pen = new Pen(accent, 2) { DashStyle = feedback.Pending ? DashStyles.Dash : DashStyles.Solid };
                    if (wheel) dc.DrawGeometry(null, pen, sector);
                    else dc.DrawRoundedRectangle(null, pen, cell.Bounds, 3, 3);
                }
                var status = cell.StatusBounds;
                var center = new Point(status.Right - 5, status.Bottom - 4);
                if (feedback.ActivityOpacity > 0)
                {
                    dc.DrawEllipse(OverlayLayoutEngine.Brush(style.AccentRgb, feedback.ActivityOpacity), null, center, 2.5, 2.5);
                }
                else if (feedback.Pending || feedback.Impulse)
                {
                    dc.DrawEllipse(null, new Pen(accent, 1.5), center, 3, 3);
                }
                // The stop square is suppressed when failure or uncertainty is shown, since those
                // draw their own marker in the status area.
                if (feedback.Stopping && !feedback.Failure && !feedback.Uncertain)
                {
                    dc.DrawRectangle(accent, null, new Rect(status.Left + 3, status.Top + 2, 6, 6));
                }
                if (feedback.Uncertain)
                {
                    var pen = new Pen(OverlayLayoutEngine.Brush("#FFD071", 1), 2) { DashStyle = DashStyles.Dash };
                    if (wheel) dc.DrawGeometry(null, pen, sector);
                    else dc.DrawRoundedRectangle(null, pen, cell.Bounds, 3, 3);
                }
                if (feedback.Failure || feedback.Uncertain)
                {
                    var marker = feedback.Failure ? red : OverlayLayoutEngine.Brush("#FFD071", 1);
                    // In wheel mode a 5 DIP inner band is drawn. In list mode an uncertain cell
                    // already has its dashed outline, so a solid outline is added only for
                    // failure.
                    if (wheel) dc.DrawGeometry(marker, null, Sector(cell.Sector! with { OuterRadius = cell.Sector.InnerRadius + 5 }));
                    else if (!feedback.Uncertain) dc.DrawRoundedRectangle(null, new Pen(marker, 2), cell.Bounds, 3, 3);
                    var badge = OverlayLayoutEngine.Text(feedback.Failure ? "!" : "\u25c7", face, 12, marker, dpi);
                    dc.DrawText(badge, new Point(status.Left + (status.Width - badge.Width) / 2, status.Top));
                }
                // The binding chip border takes the accent colour while the slot is active or has
                // retained last-known activity. A slot without a binding identity gets a dotted
                // border.
                var bindingPen = new Pen(feedback.Active || feedback.RetainedLastKnownActivity ? accent : OverlayLayoutEngine.Brush("#879BAA", 1), 1);
                if (cell.Slot.BindingIdentity is null) bindingPen.DashStyle = DashStyles.Dot;
                dc.DrawRoundedRectangle(OverlayLayoutEngine.Brush("#18232C", 1), bindingPen, cell.BindingBounds, 3, 3);
                dc.DrawText(cell.Binding.Glyphs, cell.Binding.Bounds.TopLeft);
                foreach (var label in cell.Labels)
                {
                    // Each label is stroked with a 1.2 DIP black outline beneath its glyphs, which
                    // keeps it readable over accent fills.
                    var outline = label.Glyphs.BuildGeometry(label.Bounds.TopLeft);
                    dc.DrawGeometry(null, new Pen(Brushes.Black, 1.2), outline);
                    dc.DrawText(label.Glyphs, label.Bounds.TopLeft);
                }
            }
        }
        finally
        {
            // Pops the ScaleTransform pushed before the try block.
            dc.Pop();
        }
    }

    /// <summary>
    /// Builds an annular sector centred on CenterAngleDegrees, for example centre 90 and span 60
    /// gives 60° to 120°. It draws the outer arc clockwise, a line inward, and the inner arc
    /// counterclockwise back to a closed filled figure. The geometry is frozen so it is immutable
    /// once returned.
    /// </summary>
    public static StreamGeometry Sector(OverlaySectorGeometry sector)
    {
        // Polar to Cartesian. With WPF's downward y axis, increasing angles turn clockwise on
        // screen, which matches the clockwise outer arc.
        static Point Point(double r, double angle) => new(r * Math.Cos(angle), r * Math.Sin(angle));
        var startAngle = (sector.CenterAngleDegrees - sector.SpanDegrees / 2) * Math.PI / 180;
        var endAngle = (sector.CenterAngleDegrees + sector.SpanDegrees / 2) * Math.PI / 180;
        var geo = new StreamGeometry();
        using (var c = geo.Open())
        {
            c.BeginFigure(Point(sector.OuterRadius, startAngle), true, true);
            c.ArcTo(Point(sector.OuterRadius, endAngle), new Size(sector.OuterRadius, sector.OuterRadius), 0, false, SweepDirection.Clockwise, true, false);
            c.LineTo(Point(sector.InnerRadius, endAngle), true, false);
            c.ArcTo(Point(sector.InnerRadius, startAngle), new Size(sector.InnerRadius, sector.InnerRadius), 0, false, SweepDirection.Counterclockwise, true, false);
        }
        geo.Freeze();
        return geo;
    }
}
