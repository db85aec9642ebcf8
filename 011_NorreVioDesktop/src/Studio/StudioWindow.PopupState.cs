/*
 * Logs diagnostic events about combo box drop-downs and their native popup windows through a
 * caller-supplied record callback. The constructor subscribes to managed events on each ComboBox
 * and hooks the editor window's native messages. The popup window is hooked when a drop-down opens
 * or when Observe finds one open, and each HwndSource is hooked only once. Every subscription
 * pushes a matching undo action into detach, and Dispose runs them all. Most entries carry a State
 * snapshot that combines WPF focus and capture with native window queries.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using NorreVio.Overlay;

namespace NorreVio.Desktop.Studio;
internal sealed class PopupDiagnostics:IDisposable {
 /// <summary>
 /// These sequential layouts mirror the Win32 POINT and WINDOWPOS structures, so they can be passed
 /// to WindowFromPoint or read from lParam.
 /// </summary>
 [StructLayout(LayoutKind.Sequential)] private struct Point {public int X,Y;}
 [StructLayout(LayoutKind.Sequential)] private struct WindowPosition {
  public IntPtr Window,After;
  public int X,Y,Width,Height;
  public uint Flags;
 }
 private static class WindowMessages {
  /// <summary>
  /// Win32 message numbers for the named messages; only these are logged by the hook.
  /// </summary>
  public const int Activate=6,SetFocus=7,KillFocus=8,ActivateApplication=28,CancelMode=31,WindowPositionChanging=70,WindowPositionChanged=71,NonClientDestroy=130,LeftButtonDown=513,RightButtonDown=516,MouseWheel=522,CaptureChanged=533;
 }
 [DllImport("user32.dll")] private static extern IntPtr GetCapture();
 [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr window,uint command);
 [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(Point point);
 private readonly Window editor;private readonly ComboBox[] controls;private readonly Action<string,object?> record;
 private readonly List<Action> detach=[];private readonly HashSet<HwndSource> sources=[];
 public PopupDiagnostics(Window editor,ComboBox[] controls,Action<string,object?> record){
  this.editor=editor;this.controls=controls;this.record=record;
  // If the editor has no handle yet, Hook returns without attaching, so editor messages are not
  // traced.
  Hook(new WindowInteropHelper(editor).Handle,"Editor");
  foreach(var box in controls){
   // Declared inside the loop, so each handler tags entries with its own box's automation id and
   // state.
   void Ev(string kind,object? detail=null)=>record(kind,new{Control=AutomationProperties.GetAutomationId(box),Detail=detail,State=State(box)});
   EventHandler opened=(_,_)=>{HookPopup(box);Ev("DropDownOpened");};
   EventHandler closed=(_,_)=>Ev("DropDownClosed");
   SelectionChangedEventHandler selection=(_,e)=>Ev("SelectionChanged",new{Added=e.AddedItems.Count,Removed=e.RemovedItems.Count});
   KeyboardFocusChangedEventHandler focus=(_,e)=>Ev(e.RoutedEvent.Name,new{Old=Identity(e.OldFocus),New=Identity(e.NewFocus),Target=Identity(e.OriginalSource)});
   MouseEventHandler capture=(_,e)=>Ev(e.RoutedEvent.Name,Identity(e.OriginalSource));
   RoutedEventHandler lostFocus=(_,e)=>Ev(e.RoutedEvent.Name,Identity(e.OriginalSource));
   EventHandler itemsChanged=(_,_)=>Ev("ItemsSourceChanged");
   box.DropDownOpened+=opened;
   box.DropDownClosed+=closed;
   box.SelectionChanged+=selection;
   // Passing true for handledEventsToo means events already handled by the ComboBox template still
   // reach the log.
   box.AddHandler(Keyboard.PreviewLostKeyboardFocusEvent,focus,true);
   box.AddHandler(Keyboard.GotKeyboardFocusEvent,focus,true);
   box.AddHandler(Mouse.LostMouseCaptureEvent,capture,true);
   box.AddHandler(Mouse.GotMouseCaptureEvent,capture,true);
   box.AddHandler(UIElement.LostFocusEvent,lostFocus,true);
   // ItemsSource has no CLR change event, so a property descriptor watches it. The matching
   // RemoveValueChanged in detach releases that watch.
   var items=System.ComponentModel.DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty,typeof(ComboBox));
   items.AddValueChanged(box,itemsChanged);
   detach.Add(()=>{box.DropDownOpened-=opened;box.DropDownClosed-=closed;box.SelectionChanged-=selection;box.RemoveHandler(Keyboard.PreviewLostKeyboardFocusEvent,focus);box.RemoveHandler(Keyboard.GotKeyboardFocusEvent,focus);box.RemoveHandler(Mouse.LostMouseCaptureEvent,capture);box.RemoveHandler(Mouse.GotMouseCaptureEvent,capture);box.RemoveHandler(UIElement.LostFocusEvent,lostFocus);items.RemoveValueChanged(box,itemsChanged);});
  }
  SizeChangedEventHandler resized=(_,e)=>record("EditorSize",new{Before=e.PreviousSize.ToString(),After=e.NewSize.ToString()});
  editor.SizeChanged+=resized;
  detach.Add(()=>editor.SizeChanged-=resized);
 }
 /// <summary>
 /// Returns "TypeName:AutomationId" for dependency objects, the bare type name for other values,
 /// and null for null.
 /// </summary>
 private static string? Identity(object? value)=>value is DependencyObject dependency?dependency.GetType().Name+":"+AutomationProperties.GetAutomationId(dependency):value?.GetType().Name;
 private static Popup? Popup(ComboBox box)=>box.Template?.FindName("PART_Popup",box) as Popup;
 /// <summary>
 /// Zero when the template is not applied, the popup has no child, or the child is not yet in an
 /// HwndSource.
 /// </summary>
 private static IntPtr PopupHandle(ComboBox box)=>Popup(box)?.Child is{} child&&PresentationSource.FromVisual(child) is HwndSource source?source.Handle:nint.Zero;
 private void HookPopup(ComboBox box)=>Hook(PopupHandle(box),"Popup:"+AutomationProperties.GetAutomationId(box));
 private void Hook(IntPtr hwnd,string role) {
  // sources.Add rejects a source that is already hooked, so opening the same drop-down again adds
  // no second hook.
  if(hwnd==nint.Zero||HwndSource.FromHwnd(hwnd) is not HwndSource source||!sources.Add(source))return;
  record("HwndAttached",new{Role=role,Hwnd=hwnd.ToInt64()});
  // The hook only observes: it returns zero and never sets handled, so every message continues
  // through normal processing.
  HwndSourceHook hook=(IntPtr window,int message,IntPtr w,IntPtr l,ref bool handled)=>{
   if(message is WindowMessages.Activate or WindowMessages.SetFocus or WindowMessages.KillFocus or WindowMessages.ActivateApplication or WindowMessages.CancelMode or WindowMessages.WindowPositionChanging or WindowMessages.WindowPositionChanged or WindowMessages.NonClientDestroy or WindowMessages.LeftButtonDown or WindowMessages.RightButtonDown or WindowMessages.MouseWheel or WindowMessages.CaptureChanged) {
    object? position=null;
    // lParam points to a WINDOWPOS only for the two position messages; for every other message the
    // logged lParam is null.
    if(message is WindowMessages.WindowPositionChanging or WindowMessages.WindowPositionChanged&&l!=nint.Zero) {
     var value=Marshal.PtrToStructure<WindowPosition>(l);
     position=new{After=value.After.ToInt64(),value.X,value.Y,value.Width,value.Height,value.Flags};
    }
    record("NativePopupWindow",new{Role=role,Message=message,Window=window.ToInt64(),w=w.ToInt64(),lParam=position,Capture=GetCapture().ToInt64(),Foreground=NativeWindow.GetForegroundWindow().ToInt64()});
   }
   return nint.Zero;
  };
  source.AddHook(hook);
  detach.Add(()=>{if(!source.IsDisposed)source.RemoveHook(hook);});
 }
 /// <summary>
 /// Hooks each open popup again in case its window did not exist yet when DropDownOpened fired.
 /// </summary>
 internal void Observe(string reason){
  foreach(var box in controls){
   if(!box.IsDropDownOpen)continue;
   HookPopup(box);
   record("PopupSnapshot",new{Reason=reason,Box=AutomationProperties.GetAutomationId(box),State=State(box)});
  }
 }
 private object State(ComboBox box){
  var popup=PopupHandle(box);
  var exists=popup!=nint.Zero&&NativeWindow.IsWindow(popup);
  var bounds=!exists?Rect.Empty:NativeWindow.Bounds(popup);
  // The probe point is the horizontal centre and at most 15 pixels below the top. For bounds
  // 200×100 at (10,20) it is (110,35). It shows which window actually receives clicks there.
  var probe=!exists?nint.Zero:WindowFromPoint(new(){X=(int)(bounds.Left+bounds.Width/2),Y=(int)(bounds.Top+Math.Min(15,bounds.Height/2))});
  return new{DropDown=box.IsDropDownOpen,PopupOpen=Popup(box)?.IsOpen,ComboFocus=box.IsKeyboardFocusWithin,Count=box.Items.Count,Selected=box.SelectedIndex,Mouse=Identity(Mouse.Captured),Capture=GetCapture().ToInt64(),Keyboard=Identity(Keyboard.FocusedElement),Popup=popup.ToInt64(),Exists=exists,Visible=exists&&NativeWindow.IsWindowVisible(popup),Bounds=bounds.ToString(),Owner=exists?GetWindow(popup,4).ToInt64():0,WindowFromPoint=probe.ToInt64(),Editor=new WindowInteropHelper(editor).Handle.ToInt64(),Foreground=NativeWindow.GetForegroundWindow().ToInt64()};
 }
 /// <summary>
 /// Hooks are removed only from sources that are still alive. Because detach is cleared, a second
 /// Dispose does nothing.
 /// </summary>
 public void Dispose(){foreach(var action in detach)action();detach.Clear();sources.Clear();}
}
