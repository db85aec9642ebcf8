/*
 * Turns display state into overlay geometry in physical pixels. The Windows reader pairs each
 * active display path's device path and friendly name with the monitor reported under the same GDI
 * device name, and adds its work area, DPI and primary flag. The placement helpers then pick the
 * monitor, map a normalized position to a pixel rectangle, map it back after a drag, and place a
 * side panel next to the overlay. The native helpers set extended styles, cloaking and z-ordered
 * bounds.
 */
using NorreVio.Core.Domain;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
namespace NorreVio.Overlay;
public static class OverlayPlacement
{
 /// <summary>
 /// Only a single exact device-path match counts. No match, or several, falls back to the primary
 /// monitor, with ties broken by ordinal device path so the pick is stable. The true flag and the
 /// message appear only when a preference was given.
 /// </summary>
 public static MonitorResolution Resolve(ImmutableArray<OverlayMonitor> monitors,PreferredMonitor? preferred)
 {if(monitors.IsEmpty)throw new InvalidOperationException("No usable display is observable.");var exact=preferred is null?[]:monitors.Where(m=>m.DevicePath==preferred.DevicePath).ToArray();
  return exact.Length==1?new(exact[0],false,null):new(monitors.OrderByDescending(m=>m.Primary).ThenBy(m=>m.DevicePath,StringComparer.Ordinal).First(),preferred is not null,preferred is null?null:"Preferred monitor unavailable or ambiguous; temporary fallback. Saved preference and Profile position retained.");}
 /// <summary>
 /// Map scales DIP by DPI/96 and spreads the normalized position over the slack left beside the
 /// overlay: 300 DIP at 144 DPI gives 450 px, and X 0.5 in a 1920 px work area gives 1470 px of
 /// slack and an offset of 735. FromDrag inverts this, turning 735/1470 back into 0.5. It clamps
 /// the result to 0..1 and keeps the previous coordinate when there is no slack to divide by.
 /// </summary>
 public static Rect Map(OverlayMonitor monitor,Size sizeDip,NormalizedPosition position){double w=dl(sizeDip.Width*monitor.Dpi/96),h=dl(sizeDip.Height*monitor.Dpi/96);var b=monitor.WorkPixels;if(w>b.Width||h>b.Height)throw new InvalidOperationException("Measured Overlay does not fit current work area.");return new(b.X+dl(position.X*Math.Max(0,b.Width-w)),b.Y+dl(position.Y*Math.Max(0,b.Height-h)),w,h);}public static NormalizedPosition FromDrag(Rect pixels,OverlayMonitor monitor,NormalizedPosition previous){var b=monitor.WorkPixels;double dx=Math.Max(0,b.Width-pixels.Width),dy=Math.Max(0,b.Height-pixels.Height);return new(dx==0?previous.X:Math.Clamp((pixels.X-b.X)/dx,0,1),dy==0?previous.Y:Math.Clamp((pixels.Y-b.Y)/dy,0,1));}
 /// <summary>
 /// Measures every candidate as a panel 652 DIP tall at the offered width.
 /// </summary>
 public static Rect? Editor(Rect overlay,OverlayMonitor monitor)=>Editor(overlay,monitor,width=>new(width,652));
 /// <summary>
 /// The four regions lie right of, left of, below and above the overlay, 16 DIP away, and each
 /// spans the whole work area in the other direction. The edges are clamped into the work area, so
 /// no region gets a negative size, which a WPF Rect rejects.
 /// </summary>
 public static Rect? Editor(Rect overlay,OverlayMonitor monitor,Func<double,Size> measure,Rect? previous=null)
 {var w=monitor.WorkPixels;double scale=monitor.Dpi/96,gap=16*scale,right=Math.Clamp(overlay.Right+gap,w.Left,w.Right),left=Math.Clamp(overlay.Left-gap,w.Left,w.Right),bottom=Math.Clamp(overlay.Bottom+gap,w.Top,w.Bottom),top=Math.Clamp(overlay.Top-gap,w.Top,w.Bottom);
 // A region is offered min(344, floor(width in DIP)) and is measured only if that is at least 280.
 // It qualifies if its height holds the measured height, or at least 320 DIP of it. Full-height
 // regions win, then larger area, then the fixed order. At scale 1.5, an 896 px wide region offers
 // 344 DIP, the default measure needs 978 px, and a 1040 px tall region holds that.
 var space=(new[]{new Rect(right,w.Top,w.Right-right,w.Height),new Rect(w.Left,w.Top,left-w.Left,w.Height),new Rect(w.Left,bottom,w.Width,w.Bottom-bottom),new Rect(w.Left,w.Top,w.Width,top-w.Top)}.Select((space,index)=>{double width=Math.Min(344,Math.Floor(space.Width/scale));return(space,index,size:width>=280?measure(width):new(0,0));}).Where(x=>x.size.Width>0&&x.space.Height>=Math.Min(x.size.Height,320)*scale).OrderByDescending(x=>x.space.Height>=x.size.Height*scale).ThenByDescending(x=>x.space.Width*x.space.Height).ThenBy(x=>x.index)).ToArray();
 // Height is cut to the region when only the 320 DIP rule admitted it.
 if(space.Length==0)return null;var chosen=space[0];double width=Math.Ceiling(chosen.size.Width*scale),height=Math.Min(Math.Ceiling(chosen.size.Height*scale),Math.Floor(chosen.space.Height));
 // The previous corner, or a corner that centers the panel on the overlay, is clamped so the panel
 // stays inside the chosen region.
 double x=Math.Clamp(previous?.X??overlay.X+(overlay.Width-width)/2,chosen.space.Left,chosen.space.Right-width),y=Math.Clamp(previous?.Y??overlay.Y+(overlay.Height-height)/2,chosen.space.Top,chosen.space.Bottom-height);
 return new(Math.Round(x),Math.Round(y),width,height);}
 /// <summary>
 /// Rounds halves away from zero, so 2.5 becomes 3; plain Math.Round would give 2.
 /// </summary>
 internal static double dl(double x)=>Math.Round(x,MidpointRounding.AwayFromZero);
}
public sealed class WindowsOverlayMonitors:IOverlayMonitors
{[DllImport("user32.dll")]private static extern int GetDisplayConfigBufferSizes(uint flags,out uint paths,out uint modes);
 [DllImport("user32.dll")]private static extern int QueryDisplayConfig(uint flags,ref uint paths,[Out]DisplayPath[] path,ref uint modes,nint mode,nint topology);
 [DllImport("user32.dll",EntryPoint="DisplayConfigGetDeviceInfo")]private static extern int GetTarget(ref TargetName target);[DllImport("user32.dll",EntryPoint="DisplayConfigGetDeviceInfo")]private static extern int GetSource(ref SourceName source);
 private delegate bool MonitorEnum(nint monitor,nint dc,nint rect,nint data);[DllImport("user32.dll")]private static extern bool EnumDisplayMonitors(nint dc,nint rect,MonitorEnum callback,nint data);
 [DllImport("user32.dll",CharSet=CharSet.Unicode)]private static extern bool GetMonitorInfo(nint monitor,ref MonitorInfo info);
 [DllImport("shcore.dll")]private static extern int GetDpiForMonitor(nint monitor,int type,out uint x,out uint y);
 public ImmutableArray<OverlayMonitor> Read()
 {List<(string device,string pnp,string friendly)>names=[];bool stable=false;
  // Counts can change between sizing and querying. Status 122 retries with fresh sizes, up to
  // three attempts, and only a completed query sets stable.
  for(int attempt=0;attempt<3;attempt++){int status=GetDisplayConfigBufferSizes(2,out uint pathCount,out uint modeCount);if(status!=0)throw new Win32Exception(status);
   // The mode buffer gets 64 bytes per mode, and at least one mode's worth. The checked multiply
   // throws on overflow, and continue still runs finally, so every buffer is freed.
   nint pointer=Marshal.AllocHGlobal(checked((int)Math.Max(1u,modeCount)*64));try{var paths=new DisplayPath[pathCount];status=QueryDisplayConfig(2,ref pathCount,paths,ref modeCount,pointer,0);if(status==122)continue;if(status!=0)throw new Win32Exception(status);
    // A path is named only when both name queries succeed and the target device path is not blank.
    // The GDI source name is the key that later joins it to a monitor.
    foreach(var source in paths.Take((int)pathCount)){var target=new TargetName{Header=new(){Type=2,Size=(uint)Marshal.SizeOf<TargetName>(),Adapter=source.Target.Adapter,Id=source.Target.Id},Friendly="",Path=""};var sourceName=new SourceName{Header=new(){Type=1,Size=(uint)Marshal.SizeOf<SourceName>(),Adapter=source.Source.Adapter,Id=source.Source.Id},Gdi=""};if(GetTarget(ref target)==0&&GetSource(ref sourceName)==0&&!string.IsNullOrWhiteSpace(target.Path))names.Add((sourceName.Gdi,target.Path,target.Friendly));}stable=true;}finally{Marshal.FreeHGlobal(pointer);}break;}
  if(!stable)throw new InvalidOperationException("Display topology changed during bounded enumeration; retry on current notification.");
  // Monitors whose info or DPI cannot be read are skipped, and returning true keeps the
  // enumeration going. If no name, or several names, share the GDI device, the device path is left
  // empty and the GDI name becomes the display name.
  var result=ImmutableArray.CreateBuilder<OverlayMonitor>();if(!EnumDisplayMonitors(0,0,(monitor,_,_,_)=>{var info=new MonitorInfo{Size=(uint)Marshal.SizeOf<MonitorInfo>(),Device=""};if(!GetMonitorInfo(monitor,ref info))return true;if(GetDpiForMonitor(monitor,0,out uint dpi,out _)!=0||dpi==0)return true;var names2=names.Where(n=>n.device==info.Device).ToArray();string path=names2.Length==1?names2[0].pnp:"";result.Add(new(path,names2.Length==1?names2[0].friendly:info.Device,info.Work.Rect,dpi,(info.Flags&1)!=0));return true;},0))throw new Win32Exception();
  return result.ToImmutable();}
 /// <summary>
 /// These structs are passed to native calls, so their fields must keep this order. Each
 /// Header.Size is filled from Marshal.SizeOf before the call.
 /// </summary>
 private struct DisplayPath{public Source Source;public Target Target;public uint Flags;}private struct Source{public Luid Adapter;public uint Id,Mode,Status;}private struct Target{public Luid Adapter;public uint Id,Mode,Output,Rotation,Scaling;public Rational Refresh;public uint Scan;public int Available;public uint Status;}
 private struct Rational{public uint Numerator,Denominator;}private struct Luid{public uint Low;public int High;}private struct Header{public uint Type,Size;public Luid Adapter;public uint Id;}
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]private struct TargetName{public Header Header;public uint Flags,Output;public ushort Manufacturer,Product;public uint Connector;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=64)]public string Friendly;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=128)]public string Path;}
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]private struct SourceName{public Header Header;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=32)]public string Gdi;}
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]private struct MonitorInfo{public uint Size;public NativeWindow.NativeRect Monitor,Work;public uint Flags;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=32)]public string Device;}
}
public static class NativeWindow
{public const long NoActivate=0x08000000,Transparent=0x20,Layered=0x80000,ToolWindow=0x80;
 public const long WS_EX_TOPMOST=0x8;public const int GWL_EXSTYLE=-20,WM_MOUSEACTIVATE=0x21,WM_SETTINGCHANGE=0x1A,WM_DISPLAYCHANGE=0x7E,WM_WTSSESSION_CHANGE=0x2B1,WM_DPICHANGED=0x2E0;public const nint MA_NOACTIVATE=3,WTS_SESSION_LOCK=0x7,WTS_SESSION_UNLOCK=0x8;public const uint NOTIFY_FOR_THIS_SESSION=0;
 public const uint EVENT_SYSTEM_FOREGROUND=0x3,EVENT_SYSTEM_MINIMIZESTART=0x16,EVENT_SYSTEM_MINIMIZEEND=0x17,EVENT_OBJECT_SHOW=0x8002,EVENT_OBJECT_HIDE=0x8003;
 public delegate void WinEvent(nint hook,uint evt,nint window,int objectId,int childId,uint thread,uint time);
 [DllImport("user32.dll")]public static extern bool IsWindow(nint window);[DllImport("user32.dll")]public static extern bool IsWindowVisible(nint window);[DllImport("user32.dll")]public static extern nint GetForegroundWindow();
 [DllImport("user32.dll")]public static extern bool SetForegroundWindow(nint window);[DllImport("user32.dll")]public static extern uint GetWindowThreadProcessId(nint window,out uint process);
 [DllImport("user32.dll")]public static extern uint GetDpiForWindow(nint window);[DllImport("user32.dll",SetLastError=true)]public static extern bool GetWindowRect(nint window,out NativeRect rect);
 public struct NativeRect{public int Left,Top,Right,Bottom;
  public readonly Rect Rect=>new(Left,Top,Right-Left,Bottom-Top);}
 [DllImport("user32.dll",EntryPoint="GetWindowLongPtrW")]public static extern nint GetStyle(nint window,int index);
 [DllImport("user32.dll",EntryPoint="SetWindowLongPtrW",SetLastError=true)]private static extern nint SetStyle(nint window,int index,nint value);
 [DllImport("user32.dll",SetLastError=true)]public static extern bool SetWindowPos(nint window,nint after,int x,int y,int width,int height,uint flags);
 /// <summary>
 /// The tool-window and layered bits are always set and bit 0x40000 is cleared. Gameplay adds
 /// no-activate and transparent, and editing removes them. A zero return can be valid, so the last
 /// error is cleared first, and it throws only if a zero result comes with a nonzero error.
 /// </summary>
 public static void Gameplay(nint window,bool gameplay){long value=(long)GetStyle(window,-20),next=value|ToolWindow|Layered;next&=~0x40000;next=gameplay?(next|NoActivate|Transparent):(next&~NoActivate&~Transparent);if(next==value)return;Marshal.SetLastPInvokeError(0);if(SetStyle(window,-20,(nint)next)==0&&Marshal.GetLastWin32Error()!=0)throw new Win32Exception();
  if(!SetWindowPos(window,0,0,0,0,0,0x37))throw new Win32Exception();}
  [DllImport("dwmapi.dll")]private static extern int DwmSetWindowAttribute(nint window,int attribute,ref int value,int size);
 /// <summary>
 /// Reports failure as false instead of throwing.
 /// </summary>
 public static bool Cloak(nint window,bool cloaked){int value=cloaked?1:0;return DwmSetWindowAttribute(window,13,ref value,4)==0;}
 [DllImport("wtsapi32.dll",SetLastError=true)]public static extern bool WTSRegisterSessionNotification(nint window,uint flags);
 [DllImport("wtsapi32.dll")]public static extern bool WTSUnRegisterSessionNotification(nint window);
 [DllImport("user32.dll")]public static extern nint SetWinEventHook(uint min,uint max,nint module,WinEvent callback,uint process,uint thread,uint flags);
 [DllImport("user32.dll")]public static extern bool UnhookWinEvent(nint hook);
 public static Rect Bounds(nint window){if(!GetWindowRect(window,out var r))throw new Win32Exception();return r.Rect;}
 /// <summary>
 /// Fractional bounds are truncated, not rounded, so callers pass already rounded values, as Map
 /// and Editor produce.
 /// </summary>
 public static void Place(nint window,Rect bounds,bool topmost=true,bool preserveOrder=false){if(!SetWindowPos(window,topmost?-1:-2,(int)bounds.X,(int)bounds.Y,(int)bounds.Width,(int)bounds.Height,0x210|(preserveOrder?0x4u:0)))throw new Win32Exception();}
 /// <summary>
 /// The modal argument is passed on as preserveOrder. The check compares the same truncated values,
 /// so fractional bounds alone never force a second placement.
 /// </summary>
 public static void Place(nint window,Rect bounds,bool confirmed,bool modal,bool topmost=true){Place(window,bounds,topmost,modal);if(confirmed&&Bounds(window)!=new Rect((int)bounds.X,(int)bounds.Y,(int)bounds.Width,(int)bounds.Height))Place(window,bounds,topmost,modal);}// a DPI change on entering another monitor rescales the window once: confirmed bounds are applied again
 public static void Raise(nint window){if(!SetWindowPos(window,-1,0,0,0,0,0x213))throw new Win32Exception();}
}
