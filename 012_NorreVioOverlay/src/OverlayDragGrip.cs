/*
 * Exposes a drag grip to UI Automation as a movable thumb, so a client can reposition the overlay
 * without a mouse. The peer returns itself for the Transform pattern. Each move request is checked
 * and then run on the grip's dispatcher with the callback given to the grip's constructor. Resize
 * and rotate always throw.
 */
using System.Windows;using System.Windows.Automation.Peers;using System.Windows.Automation.Provider;using System.Windows.Controls;
namespace NorreVio.Overlay;
public sealed partial class OverlayDragGrip:Border
{private readonly Action<double,double>move;public OverlayDragGrip(Action<double,double>move)=>this.move=move;
 protected override AutomationPeer OnCreateAutomationPeer()=>new GripPeer(this,move);
 private sealed partial class GripPeer:FrameworkElementAutomationPeer,ITransformProvider
 {private readonly OverlayDragGrip owner;private readonly Action<double,double>move;public GripPeer(OverlayDragGrip owner,Action<double,double>move):base(owner){this.owner=owner;this.move=move;}
  public override object GetPattern(PatternInterface pattern)=>pattern==PatternInterface.Transform?this:base.GetPattern(pattern);
  protected override string GetClassNameCore()=>"NorreVioOverlayGrip";protected override AutomationControlType GetAutomationControlTypeCore()=>AutomationControlType.Thumb;
  public bool CanMove=>owner.IsVisible&&owner.IsEnabled;public bool CanResize=>false;public bool CanRotate=>false;
  /// <summary>
  /// Dispatcher.Invoke waits for the callback to finish on the UI thread, so an exception thrown by
  /// the callback reaches the automation client.
  /// </summary>
  public void Move(double x,double y){if(!CanMove||!double.IsFinite(x)||!double.IsFinite(y))throw new InvalidOperationException("Overlay position edit unavailable.");owner.Dispatcher.Invoke(()=>move(x,y));}
  public void Resize(double width,double height)=>throw new InvalidOperationException("Use Appearance scale.");public void Rotate(double degrees)=>throw new InvalidOperationException("Rotation is unavailable.");}
}
public sealed record OverlayText(string Source,System.Windows.Media.FormattedText Glyphs,Rect Bounds,double FontSizeDip=0);
