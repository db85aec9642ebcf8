/*
 * Immutable records holding a computed overlay layout: size, scale, header and context rectangles,
 * per-slot cells, interaction rectangles and diagnostic strings. Positional members are fixed at
 * construction, while init-only properties are set by object initializers or with-expressions.
 */
using System.Collections.Immutable;
using System.Windows;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Overlay;

public sealed record OverlayLayout(
    Size Size,
    StyleAesthetics Aesthetics,
    double Scale,
    Rect Header,
    Rect Context,
    ImmutableArray<OverlayCell> Cells,
    OverlayPageGeometry Geometry,
    string Limitation,
    string FontDiagnostic)
{
    public OverlayText ProfileHeading { get; init; }
    public OverlayText PageHeading { get; init; }
    public bool ShowNavigation { get; init; }
    public Rect InteractionSelector { get; init; }
    public Rect InteractionEdit { get; init; }
    public Rect InteractionPrevious { get; init; }
    public Rect InteractionNext { get; init; }
    public Rect InteractionShortcuts { get; init; }
    public string ScaleDiagnostic { get; init; }
    public string ReadabilityDiagnostic { get; init; }
    public string ScaleInformation { get; init; }
    public double MinimumContentTextDip { get; init; }
    public double? MinimumAuxiliaryTextDip { get; init; }
    public OverlayPageGeometry EmptyPageGeometry { get; init; }
    /// <summary>
    /// Evaluated on each read: it yields Geometry when that is non-null, otherwise
    /// EmptyPageGeometry.
    /// </summary>
    public OverlayPageGeometry MeasuredTacticalGeometry => Geometry ?? EmptyPageGeometry;
}

public sealed record OverlayCell(
    OverlaySlot Slot,
    Rect Bounds,
    Rect BindingBounds,
    OverlayText Binding,
    ImmutableArray<OverlayText> Labels,
    OverlaySectorGeometry? Sector,
    string Fit)
{
    /// <summary>
    /// Outside the positional constructor, so a cell built without an initializer keeps
    /// default(Rect), all zeros, not Rect.Empty.
    /// </summary>
    public Rect StatusBounds { get; init; }
}
