/*
 * Declares a native tray-icon surface, made of an interface for notifying, creating and destroying
 * icons and showing a menu, plus the sequential structs it uses. TrayIconData goes by ref to
 * Notify, so its field order, Unicode charset and fixed string sizes define its unmanaged layout.
 */
using System.Runtime.InteropServices;

namespace NorreVio.Desktop.Studio;

internal interface ITrayNativeApi
{
    bool Notify(uint operation, ref TrayIconData data);
    nint CreateIcon();
    bool DestroyIcon(nint icon);
    bool ShowMenu(nint window, uint iconId, out uint command);
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct TrayIconData
{
    public uint Size;
    public nint Window;
    public uint Id;
    public uint Flags;
    public int Callback;
    public nint Icon;
    /// <summary>
    /// ByValTStr inlines a fixed character buffer, and the marshaller cuts longer text to SizeConst
    /// minus one characters plus the terminator.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string Tip;
    public uint State;
    public uint StateMask;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string Info;
    public uint VersionOrTimeout;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string InfoTitle;
    public uint InfoFlags;
    public Guid Guid;
    public nint BalloonIcon;
}

internal struct TrayIconIdentifier
{
    public uint Size;
    public nint Window;
    public uint Id;
    public Guid Guid;
}

internal struct TrayPoint
{
    public int X;
    public int Y;
}

internal struct TrayRect
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}
