/*
 * Declares monitor records for overlay placement: a monitor's device path, name, work area in
 * pixels, DPI and primary flag, and a resolved monitor with a fallback flag and diagnostic text.
 */
using NorreVio.Core.Contracts;
using System.Collections.Immutable;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shell;
using System.Runtime.Versioning;
using NorreVio.Localization; using NorreVio.Localization.Wpf;
namespace NorreVio.Overlay;
[SupportedOSPlatform("windows6.1")]
public sealed record OverlayMonitor(string DevicePath,string Name,Rect WorkPixels,double Dpi,bool Primary);
[SupportedOSPlatform("windows6.1")]
public sealed record MonitorResolution(OverlayMonitor Monitor,bool Fallback,string Diagnostic);
