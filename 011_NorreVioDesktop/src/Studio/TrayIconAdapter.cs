/*
 * Keeps a Windows notification-area icon alive for the desktop app and turns its clicks and menu
 * choices into Open and Exit events. TrayIconAdapter owns a zero-sized HwndSource window whose
 * hook receives three things: the icon callbacks, the shell's TaskbarCreated broadcast and the
 * window's final destroy message. When the taskbar is recreated, the hook deletes the icon and
 * adds it again. All shell calls go through ITrayNativeApi, which TrayNativeApi implements with
 * Shell_NotifyIcon, icon artwork and a popup menu. EnsureAvailable, TryShowHideNotice and Dispose
 * must run on the dispatcher thread that built the adapter, and every loss or gain of availability
 * bumps Generation.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using NorreVio.Localization;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// DisposalIssue and AvailabilityPresentation have default bodies returning null, so other
/// implementations need not provide them.
/// </summary>
public interface ITrayIconAdapter : IDisposable
{
    bool IsAvailable { get; }
    long Generation { get; }
    event Action? OpenRequested;
    event Action? ExitRequested;
    event Action<string>? AvailabilityLost;
    bool EnsureAvailable();
    bool TryShowHideNotice();
    string? DisposalIssue => null;
    object? AvailabilityPresentation => null;
}

public sealed class TrayIconAdapter : ITrayIconAdapter
{
    internal const uint IconId = 1;
    /// <summary>
    /// The shell posts this message to the command window for icon events, and the hook matches on
    /// it.
    /// </summary>
    internal const int CallbackMessage = 0x8000 + 42;
    /// <summary>
    /// Operation codes handed to Notify, which passes them straight to Shell_NotifyIcon.
    /// </summary>
    internal const uint Add = 0, Modify = 1, Delete = 2, SetFocus = 3, SetVersion = 4;
    internal const uint OpenCommand = 1, ExitCommand = 2;
    private const uint MessageFlag = 0x00000001, IconFlag = 0x00000002, TipFlag = 0x00000004;
    private const uint InfoFlag = 0x00000010, ShowTipFlag = 0x00000080;

    private readonly ITrayNativeApi native;
    private HwndSource? source;
    private nint icon;
    /// <summary>
    /// registered tracks whether the shell may still hold the icon, separately from IsAvailable;
    /// menuOpen stops a second menu while one is being tracked.
    /// </summary>
    private bool registered, disposed, menuOpen;
    private LocalizedMessage? lastFailurePresentation;
    public bool IsAvailable { get; private set; }
    public long Generation { get; private set; }
    public string? DisposalIssue { get; private set; }
    public event Action? OpenRequested;
    public event Action? ExitRequested;
    public event Action<string>? AvailabilityLost;
    internal nint WindowHandle => source?.Handle ?? 0;
    internal uint TaskbarCreatedMessage { get; private set; }
    internal string? LastFailure { get; private set; }
    public object? AvailabilityPresentation => lastFailurePresentation;
    public TrayIconAdapter() : this(new TrayNativeApi()) { }
    /// <summary>
    /// Captured during construction, so the thread that creates the adapter is the only one later
    /// allowed through VerifyAccess.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher dispatcher =
        System.Windows.Threading.Dispatcher.CurrentDispatcher;
    internal TrayIconAdapter(ITrayNativeApi native) => this.native = native;

    public bool EnsureAvailable()
    {
        dispatcher.VerifyAccess();
        if (disposed) return false;
        if (!EnsureResources()) return false;
        TrayIconData data = Data(MessageFlag | IconFlag | TipFlag | ShowTipFlag);
        // A successful Modify shows the shell still has the icon, so a healthy icon costs one call
        // and returns at once.
        if (registered && native.Notify(Modify, ref data))
        {
            if (IsAvailable) return true;
            return CompleteRegistration();
        }
        // A failed Modify means the shell lost the icon. Delete is tried, and registered is
        // cleared only if the shell confirms it, before a fresh Add.
        if (registered) { registered = !native.Notify(Delete, ref data); Invalidate(); }
        if (!native.Notify(Add, ref data)) return Unavailable("Windows could not create the NorreVio tray icon.",
            new LocalizedMessage("Tray.Failure.CreateIcon"));
        registered = true;
        return CompleteRegistration();
    }

    /// <summary>
    /// Creates the command window and the artwork once and reuses them. Only the four listed
    /// exception types become an Unavailable result; any other exception propagates to the caller.
    /// </summary>
    private bool EnsureResources()
    {
        try
        {
            if (source is null)
            {
                // The TaskbarCreated id is obtained before the window exists, so the hook can
                // recognise the broadcast from its first message.
                TaskbarCreatedMessage = TrayNativeMethods.RegisterWindowMessage("TaskbarCreated");
                if (TaskbarCreatedMessage == 0) return Unavailable("Windows could not register tray recovery notifications.",
                    new LocalizedMessage("Tray.Failure.RecoveryNotifications"));
                HwndSourceParameters p = new("NorreVio tray commands") {
                    ParentWindow = 0, WindowStyle = unchecked((int)0x80000000), ExtendedWindowStyle = 0x80, Width = 0, Height = 0 };
                source = new HwndSource(p);
                source.AddHook(WindowMessage);
            }
            // A window that was destroyed stays in source and is not rebuilt here, so this check
            // keeps reporting the icon as unavailable.
            if (source.IsDisposed || source.Handle == 0) return Unavailable("The NorreVio tray command window is unavailable.",
                new LocalizedMessage("Tray.Failure.CommandWindow"));
            // The artwork handle is created once and kept until Dispose destroys it.
            if (icon == 0) icon = native.CreateIcon();
            return icon != 0 || Unavailable("Windows could not create the NorreVio tray artwork.",
                new LocalizedMessage("Tray.Failure.Artwork"));
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or ExternalException or InvalidDataException)
        { return Unavailable($"NorreVio tray initialization failed: {ex.Message}",
            new LocalizedMessage("Tray.Failure.Initialization", ex.Message)); }
    }

    /// <summary>
    /// Sets the callback version right after Add. If that fails, the icon is deleted again so the
    /// shell does not keep one that cannot deliver keyboard commands. On success, the failure state
    /// is cleared and Generation increments.
    /// </summary>
    private bool CompleteRegistration()
    {
        TrayIconData version = Data();
        // The constant 4 serves both as the operation code and as the version value requested.
        version.VersionOrTimeout = SetVersion;
        if (!native.Notify(SetVersion, ref version))
        {
            if (native.Notify(Delete, ref version)) registered = false;
            return Unavailable("Windows could not enable NorreVio tray keyboard commands.",
                new LocalizedMessage("Tray.Failure.Keyboard"));
        }
        IsAvailable = true;
        LastFailure = null;
        lastFailurePresentation = null;
        Generation++;
        return true;
    }

    /// <summary>
    /// A rejected notice only records LastFailure; it leaves IsAvailable and Generation unchanged.
    /// </summary>
    public bool TryShowHideNotice()
    {
        dispatcher.VerifyAccess();
        if (disposed || !IsAvailable) return false;
        TrayIconData data = Data(InfoFlag);
        data.InfoTitle = LocalizationService.Current.Text("Tray.Notice.Title");
        data.Info = LocalizationService.Current.Text("Tray.Notice.Body");
        data.InfoFlags = 0x00000001 | 0x00000010 | 0x00000080;
        bool accepted = native.Notify(Modify, ref data);
        if (!accepted) LastFailure = "Windows did not accept the NorreVio background notice.";
        return accepted;
    }

    /// <summary>
    /// Handles three cases: the taskbar being recreated, icon callbacks, and destruction of the
    /// command window. Once disposed, it ignores everything.
    /// </summary>
    private nint WindowMessage(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (disposed) return 0;
        // After the taskbar is recreated, the old registration is stale, so it is deleted,
        // availability is dropped and EnsureAvailable re-adds the icon.
        if (TaskbarCreatedMessage != 0 && message == TaskbarCreatedMessage)
        {
            handled = true;
            if (registered)
            {
                TrayIconData data = Data();
                registered = !native.Notify(Delete, ref data);
            }
            Invalidate();
            EnsureAvailable();
        }
        else if (message == CallbackMessage && IsAvailable)
        {
            // The high word carries the icon id and the low word the event. For example,
            // 0x0001007B gives id 1 and event 0x7B, which opens the menu.
            uint raw = (uint)lParam.ToInt64();
            if (raw >> 16 != IconId) return 0;
            handled = true;
            switch (raw & 0xFFFF)
            {
                case 0x0203 or 0x0400 or 0x0401 or 0x0405: OpenRequested?.Invoke(); break;
                case 0x7B: ShowMenu(); break;
            }
        }
        else if (message == 0x0082) // WM_NCDESTROY
        {
            // The window is going away, so the icon is deleted and registered is cleared whether
            // or not the shell confirms it.
            if (registered) { TrayIconData data = Data(); native.Notify(Delete, ref data); }
            registered = false;
            Unavailable("The NorreVio tray command window closed unexpectedly.",
                new LocalizedMessage("Tray.Failure.CommandWindowClosed"));
        }
        return 0;
    }

    private void ShowMenu()
    {
        // TrackPopupMenu runs a modal loop that keeps dispatching messages, so another callback
        // could re-enter here without this guard.
        if (menuOpen || !IsAvailable) return;
        menuOpen = true;
        uint selected;
        try
        {
            if (!native.ShowMenu(WindowHandle, IconId, out selected))
            {
                Unavailable("Windows could not open the NorreVio tray menu.",
                    new LocalizedMessage("Tray.Failure.Menu"));
                return;
            }
        }
        finally { menuOpen = false; }
        // Checked again because disposal or loss of the icon can happen while the modal menu loop
        // runs.
        if (disposed || !IsAvailable) return;
        if (selected == OpenCommand) OpenRequested?.Invoke();
        else if (selected == ExitCommand) ExitRequested?.Invoke();
        else { TrayIconData cancel = Data(); native.Notify(SetFocus, ref cancel); }
    }

    /// <summary>
    /// Fills the fields every call shares. The flags the caller passes decide which of those fields
    /// the shell actually reads.
    /// </summary>
    private TrayIconData Data(uint flags = 0) => new() {
        Size = (uint)Marshal.SizeOf<TrayIconData>(),
        Window = WindowHandle,
        Id = IconId,
        Flags = flags,
        Callback = CallbackMessage,
        Icon = icon,
        Tip = "NorreVio",
        Info = string.Empty,
        InfoTitle = string.Empty
    };

    private void Invalidate() { IsAvailable = false; Generation++; }
    /// <summary>
    /// Returns false so callers can return it directly, and raises AvailabilityLost with the
    /// English reason.
    /// </summary>
    private bool Unavailable(string reason, LocalizedMessage presentation)
    {
        Invalidate(); LastFailure = reason; lastFailurePresentation = presentation; AvailabilityLost?.Invoke(reason);
        return false;
    }

    /// <summary>
    /// disposed is set first so the hook ignores messages sent during teardown. The icon, then the
    /// artwork, then the window are released, and if several steps fail, the last one's text stays
    /// in DisposalIssue.
    /// </summary>
    public void Dispose()
    {
        dispatcher.VerifyAccess();
        if (disposed) return;
        disposed = true;
        Invalidate();
        if (registered) { TrayIconData data = Data(); if (!native.Notify(Delete, ref data)) DisposalIssue = "Windows did not acknowledge removal of the NorreVio tray icon."; registered = false; }
        if (icon != 0) { if (!native.DestroyIcon(icon)) DisposalIssue = "Windows did not acknowledge disposal of the NorreVio tray artwork."; icon = 0; }
        if (source is not null) { try { if (!source.IsDisposed) { source.RemoveHook(WindowMessage); source.Dispose(); } source = null; } catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or ExternalException) { DisposalIssue = "The NorreVio tray command window did not close: " + ex.Message; } }
        if (DisposalIssue is not null) LastFailure = DisposalIssue;
        // Dropping the handlers releases subscribers and stops any later callback from reaching
        // them.
        OpenRequested = null; ExitRequested = null; AvailabilityLost = null;
    }
}

internal sealed class TrayNativeApi : ITrayNativeApi
{
    public bool Notify(uint operation, ref TrayIconData data) => TrayNativeMethods.Shell_NotifyIcon(operation, ref data);
    public bool DestroyIcon(nint icon) => TrayNativeMethods.DestroyIcon(icon);
    public nint CreateIcon()
    {
        // The system small-icon width sets the target size, but never below 16 pixels.
        int metric = TrayNativeMethods.GetSystemMetrics(49 /*SM_CXSMICON*/);
        int size = Math.Max(metric, 16);
        byte[] bytes = StudioBrandArt.IconBytes(); var entries = StudioBrandArt.Entries(bytes);
        // Picks the stored entry that suits that size and passes only its bytes, sliced by offset
        // and length, to the icon loader.
        StudioBrandArt.IconEntry entry = StudioBrandArt.Pick(entries, size);
        byte[] image = bytes.AsSpan(entry.Offset, entry.Length).ToArray();
        return TrayNativeMethods.CreateIconFromResourceEx(image, unchecked((uint)image.Length), true, 0x00030000, size, size, 0);
    }

    /// <summary>
    /// Builds the two-item menu and relabels it if the language changes while it is open. It
    /// anchors the menu at the icon's rectangle, or at the cursor if that is unknown, and returns
    /// the chosen command id.
    /// </summary>
    public bool ShowMenu(nint window, uint iconId, out uint command)
    {
        command = 0; nint menu = TrayNativeMethods.CreatePopupMenu(); if (menu == 0) return false;
        // A language change may be reported on another thread, so handler sends rebuild back to
        // this dispatcher through BeginInvoke.
        var owner = System.Windows.Threading.Dispatcher.CurrentDispatcher; bool menuAlive = true;
        void rebuild()
        {
            // menuAlive stops a queued rebuild from touching the menu after it has been destroyed.
            if (!menuAlive) return;
            if (!RefreshMenu(menu)) Trace.TraceWarning("L10N:tray-menu-update-failed");
            TrayNativeMethods.DrawMenuBar(window);
        }
        void handler(object? sender, PropertyChangedEventArgs e)
        {
            if (owner.CheckAccess()) rebuild();
            else owner.BeginInvoke(rebuild);
        }
        try
        {
            if (!TrayNativeMethods.AppendMenu(menu, 0, TrayIconAdapter.OpenCommand, LocalizationService.Current.Text("Tray.Menu.Open")) ||
                !TrayNativeMethods.AppendMenu(menu, 0, TrayIconAdapter.ExitCommand, LocalizationService.Current.Text("Tray.Menu.Exit")) ||
                !TrayNativeMethods.SetMenuDefaultItem(menu, TrayIconAdapter.OpenCommand, false)) return false;
            LocalizationService.Current.PropertyChanged += handler;
            TrayIconIdentifier identifier = new() { Size = (uint)Marshal.SizeOf<TrayIconIdentifier>(), Window = window, Id = iconId };
            TrayPoint point;
            // Shell_NotifyIconGetRect returns 0 on success, and the menu is then anchored at the
            // icon's bottom-left corner.
            if (TrayNativeMethods.Shell_NotifyIconGetRect(ref identifier, out TrayRect rect) == 0)
                point = new TrayPoint { X = rect.Left, Y = rect.Bottom };
            else if (!TrayNativeMethods.GetCursorPos(out point)) return false;
            // Making the owner window foreground lets the menu close when the user clicks
            // elsewhere.
            TrayNativeMethods.SetForegroundWindow(window);
            uint alignment = (uint)(TrayNativeMethods.GetSystemMetrics(40) != 0 ? 0x0008 : 0);
            uint direction = (uint)(LocalizationService.Current.IsRightToLeft ? 0x00008000 : 0);
            command = TrayNativeMethods.TrackPopupMenu(menu, 0x0182 | alignment | direction, point.X, point.Y, 0, window, 0);
            // A zero result with no recorded error counts as a dismissal, so this returns true
            // with command 0.
            return command != 0 || Marshal.GetLastPInvokeError() == 0;
        }
        finally
        {
            // The handler is detached before the menu handle is destroyed, so no relabel can reach
            // a freed menu.
            menuAlive = false; LocalizationService.Current.PropertyChanged -= handler;
            TrayNativeMethods.PostMessage(window, 0, 0, 0);
            TrayNativeMethods.DestroyMenu(menu);
        }
    }

    /// <summary>
    /// Relabels both items by their command ids and restores Open as the default; the first failed
    /// call ends the chain and returns false.
    /// </summary>
    internal static bool RefreshMenu(nint menu) =>
        TrayNativeMethods.ModifyMenu(menu, TrayIconAdapter.OpenCommand, 0, TrayIconAdapter.OpenCommand, LocalizationService.Current.Text("Tray.Menu.Open")) &&
        TrayNativeMethods.ModifyMenu(menu, TrayIconAdapter.ExitCommand, 0, TrayIconAdapter.ExitCommand, LocalizationService.Current.Text("Tray.Menu.Exit")) &&
        TrayNativeMethods.SetMenuDefaultItem(menu, TrayIconAdapter.OpenCommand, false);

}
