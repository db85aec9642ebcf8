/*
 * Draws a cursor dot and a target highlight over the tactical radial layout without taking input.
 * Present stores an accepted view and a measured layout, and OnRender draws only when both are
 * set. OnRender prefers a fresher view from ReadCurrent, places the dot through Position, animates
 * the highlight of the targeted slot's sector, and publishes a RadialRenderObservation through
 * LastRendered and Rendered. Clear resets all of this state.
 */
using NorreVio.Core.Domain;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
namespace NorreVio.Overlay;
public sealed class RadialCursorVisual:FrameworkElement
{
    /// <summary>
    /// Defaults to 1, and AffectsRender makes each animated step redraw; it scales the alpha of the
    /// highlight fills and outline.
    /// </summary>
    public static readonly DependencyProperty TargetEmphasisProperty=DependencyProperty.Register(nameof(TargetEmphasis),typeof(double),typeof(RadialCursorVisual),new FrameworkPropertyMetadata(1d,FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// emphasized remembers which slot the current emphasis animation belongs to, so the animation
    /// restarts only when the target changes.
    /// </summary>
    private Core.Contracts.OverlayView?accepted;private OverlayLayout?layout;private Guid?emphasized;
    /// <summary>
    /// When this is null, OnRender draws the accepted view as stored.
    /// </summary>
    internal Func<Core.Contracts.OverlayView>? ReadCurrent{get;set;}
    public RadialCursorVisual(){IsHitTestVisible=false;Focusable=false;}
    public double TargetEmphasis
    {
        get=>(double)GetValue(TargetEmphasisProperty);
        set=>SetValue(TargetEmphasisProperty,value);
    }
    public Guid?HighlightedSlotId{get;private set;}
    internal void Present(Core.Contracts.OverlayView view,OverlayLayout measured){accepted=view;layout=measured;InvalidateVisual();}
    internal void Clear(){accepted=null;LastRendered=null;HighlightedSlotId=null;emphasized=null;InvalidateVisual();}
    public event Action<RadialRenderObservation>? Rendered;
    public RadialRenderObservation?LastRendered{get;private set;}
    /// <summary>
    /// Returns null unless every check passes, including when windowGeneration is null; otherwise
    /// the radial offset is added to the geometry center, e.g. center (200,150) with X=-30, Y=12
    /// gives (170,162).
    /// </summary>
    public static Point?Position(Core.Contracts.OverlayView view,OverlayLayout layout,long? windowGeneration)
    {
        var r=view.Radial;
        var g=layout.MeasuredTacticalGeometry;
        // The view must match the caller's window generation, use the tactical style and be idle,
        // eligible, available and confirmed visible. The session must be Opening or Selecting, and
        // the radial must match the view's profile, page and generations. The geometry must match
        // those too, plus geometry generation, DPI and radius, with no layout limitation and
        // finite coordinates.
        bool invalid=windowGeneration==null||windowGeneration!=view.WindowGeneration||view.EffectiveAppearance?.SelectedStyle!=OverlayStyle.Tactical||view.InteractionState||view.InteractionTransition||view.EditorGeneration!=null||view.OverlayEligibility!=Core.Contracts.OverlayEligibility.Eligible||view.HostAvailability!=Core.Contracts.OverlayHostAvailability.Available||!view.VisibilityRequested||!view.ActualVisibilityKnown||!view.VisibleConfirmed||!view.PageLocalInputEligible||r.SessionId==null||r.Phase is not(Core.Contracts.RadialSessionPhase.Opening or Core.Contracts.RadialSessionPhase.Selecting)||g is null||layout.Limitation!=null||r.ProfileId!=view.ActiveProfileId||r.EffectiveRevision!=view.EffectiveProfileRevision||r.PageId!=view.ActivePageId||r.ContextGeneration!=view.ContextGeneration||r.PageGeneration!=view.PageGeneration||g.ProfileId!=r.ProfileId||g.PageId!=r.PageId||g.ContextGeneration!=r.ContextGeneration||g.PageGeneration!=r.PageGeneration||g.GeometryGeneration!=r.GeometryGeneration||g.DisplayDpi!=r.DisplayDpi||g.UsableRadius!=r.UsableRadius||!double.IsFinite(r.X)||!double.IsFinite(r.Y);
        return invalid?null:new(g!.CenterX+r.X,g.CenterY+r.Y);
    }
    private void HighlightTarget(DrawingContext dc,Guid? target,OverlayLayout measured,Color color)
    {
        // Only a cell with a sector can be highlighted; with no match, HighlightedSlotId becomes
        // null.
        var cell=target is {} id?measured.Cells.FirstOrDefault(c=>c.Slot.SlotId==id&&c.Sector!=null):null;HighlightedSlotId=cell?.Slot.SlotId;
        if(cell?.Slot.SlotId!=emphasized)
        {
            emphasized=cell?.Slot.SlotId;
            // Over 140 ms the emphasis rises from .25 to 1, but only if the system enables
            // client-area animation; otherwise the animation is removed so the set value of 1
            // shows.
            if(emphasized!=null&&SystemParameters.ClientAreaAnimation)BeginAnimation(TargetEmphasisProperty,new DoubleAnimation(.25,1,TimeSpan.FromMilliseconds(140)){EasingFunction=new QuadraticEase()});
            else{BeginAnimation(TargetEmphasisProperty,null);TargetEmphasis=1;}
        }
        // Emphasis bookkeeping runs even when nothing is drawn.
        if(cell?.Sector is not {} sector||measured.MeasuredTacticalGeometry is not {} geometry)return;
        // The alpha values truncate, e.g. an emphasis of .25 gives 46*.25=11.5, drawn as 11.
        double emphasis=Math.Clamp(TargetEmphasis,0,1);
        // Sector coordinates are scaled by layout Scale and then offset to the center; the two
        // Pops below undo both.
        dc.PushTransform(new TranslateTransform(geometry.CenterX,geometry.CenterY));dc.PushTransform(new ScaleTransform(measured.Scale,measured.Scale));
        dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(byte.CreateTruncating(46*emphasis),color.R,color.G,color.B)),null,OverlaySurface.Sector(sector));
        // A band 4 units thick along the outer edge, e.g. inner 40 and outer 90 gives 86–90; a
        // thinner sector is filled whole.
        dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(byte.CreateTruncating(230*emphasis),color.R,color.G,color.B)),null,OverlaySurface.Sector(sector with{InnerRadius=Math.Max(sector.InnerRadius,sector.OuterRadius-4)}));
        dc.DrawGeometry(null,new Pen(new SolidColorBrush(Color.FromArgb(byte.CreateTruncating(200*emphasis),color.R,color.G,color.B)),1.5),OverlaySurface.Sector(sector));
        dc.Pop();dc.Pop();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        if(this.accepted is not {} accepted||this.layout is not {} layout)return;
        var view=ReadCurrent?.Invoke()??accepted;
        // A view from ReadCurrent with a different window generation than the accepted one yields
        // no position.
        var point=Position(view,layout,accepted.WindowGeneration);
        if(point is {} p)
        {
            var green=(Color)ColorConverter.ConvertFromString("#91F5A9");
            var halo=new RadialGradientBrush(Color.FromArgb(150,green.R,green.G,green.B),Colors.Transparent);halo.Freeze();
            double s=layout.Scale;
            var g=layout.MeasuredTacticalGeometry!;
            HighlightTarget(dc,view.Radial.TargetSlotId,layout,green);
            // The clip keeps the halo inside the usable radius near the rim.
            dc.PushClip(new EllipseGeometry(new Point(g.CenterX,g.CenterY),g.UsableRadius,g.UsableRadius));
            // The layered dots scale with the layout, e.g. a Scale of 1.5 gives a halo radius of
            // 9.
            dc.DrawEllipse(halo,null,p,6*s,6*s);
            dc.DrawEllipse(OverlayLayoutEngine.Brush("#07120D"),null,p,3.1*s,3.1*s);
            dc.DrawEllipse(OverlayLayoutEngine.Brush("#91F5A9"),null,p,2.4*s,2.4*s);
            dc.DrawEllipse(Brushes.White,null,p,1.1*s,1.1*s);
            dc.Pop();
        }
        else{HighlightedSlotId=null;emphasized=null;}
        // The observation is recorded even when the point is null, so observers also see rejected
        // frames.
        LastRendered=new(view.PublicationSequence,view.WindowGeneration,view.Radial,layout.MeasuredTacticalGeometry?.GeometryGeneration,point,OverlaySurface.Now);
        Rendered?.Invoke(LastRendered);
    }
}
