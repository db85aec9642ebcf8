/*
 * Keeps one desktop instance per user and session with a named mutex, and lets a later launch wake
 * the running instance through a named auto-reset event. TryAcquire takes the mutex without
 * waiting, but backs off when another desktop process in the session already shows a recognised
 * window. A losing launch calls RequestExistingRestore to signal the event. BindRestore turns each
 * signal into a call of open on the UI dispatcher.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Threading;

namespace NorreVio.Desktop.Studio;

internal sealed class DesktopInstance : IDisposable
{
    private readonly Mutex mutex;
    /// <summary>
    /// Auto-reset, so each Set releases a single wait and then clears itself.
    /// </summary>
    private readonly EventWaitHandle restore;
    private RegisteredWaitHandle? restoreWait;
    private bool disposed;
    private delegate bool EnumWindowsCallback(IntPtr window, IntPtr parameter);

    [DllImport("user32.dll", EntryPoint = "EnumWindows")]
    private static extern bool EnumWindows(EnumWindowsCallback callback, IntPtr parameter);

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(
        IntPtr window, out uint processId);

    [DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
    private static extern bool AllowSetForegroundWindow(uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(
        IntPtr window, StringBuilder value, int count);

    /// <summary>
    /// The event name is the mutex name plus ".Restore", the same name RequestExistingRestore
    /// opens.
    /// </summary>
    private DesktopInstance(Mutex mutex, string name)
    {
        this.mutex = mutex;
        restore = new EventWaitHandle(
            false, EventResetMode.AutoReset, name + ".Restore");
    }

    private static string InstanceName()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // The user SID keeps names distinct per user, and the Local prefix scopes the mutex and
        // event to the current session.
        return @"Local\NorreVio.Desktop." + identity.User!.Value;
    }

    internal static DesktopInstance? TryAcquire()
        => TryAcquire(InstanceName(), PreviousDesktopVisibleOrHidden);

    internal static bool RequestExistingRestore()
    {
        using var current = Process.GetCurrentProcess();
        // Each other desktop process in this session is allowed to set the foreground window
        // before the event is signalled.
        foreach (var candidate in Process.GetProcessesByName("NorreVio.Desktop"))
        using (candidate)
        {
            try
            {
                if (candidate.Id != current.Id
                    && candidate.SessionId == current.SessionId)
                    AllowSetForegroundWindow((uint)candidate.Id);
            }
            catch (InvalidOperationException)
            {
                // The candidate exited between enumeration and inspection.
            }
        }
        return RequestExistingRestore(InstanceName());
    }

    internal static bool RequestExistingRestore(string name)
    {
        try
        {
            // A missing event or denied access means there is no reachable instance, so the caller
            // gets false.
            using var handle = EventWaitHandle.OpenExisting(name + ".Restore");
            return handle.Set();
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    internal void BindRestore(Dispatcher dispatcher, Action open)
    {
        if (restoreWait is not null)
            throw new InvalidOperationException("Instance restore is already bound.");

        // The wait stays registered for repeated signals because executeOnlyOnce is false. The
        // callback runs on a pool thread, so open is marshalled to the dispatcher.
        restoreWait = ThreadPool.RegisterWaitForSingleObject(
            restore,
            (_, _) =>
            {
                if (!dispatcher.HasShutdownStarted)
                    dispatcher.BeginInvoke((Action)(() =>
                    {
                        // Disposal can happen after the callback queued this work, so the flag is
                        // checked again on the UI thread.
                        if (!disposed)
                            open();
                    }));
            },
            null,
            Timeout.Infinite,
            executeOnlyOnce: false);
    }

    internal static DesktopInstance? TryAcquire(string name, Func<bool> previousDesktop)
    {
        var mutex = new Mutex(false, name);
        bool acquired;
        try
        {
            // A zero timeout tests ownership without blocking, so a second launch gets false at
            // once.
            acquired = mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // The process that owned the mutex exited without releasing it.
            acquired = true;
        }
        if (!acquired)
        {
            mutex.Dispose();
            return null;
        }

        var instance = new DesktopInstance(mutex, name);
        try
        {
            if (previousDesktop())
            {
                // Disposing releases the mutex just taken, so this launch returns null as if it
                // had lost the mutex.
                instance.Dispose();
                return null;
            }
            return instance;
        }
        catch
        {
            instance.Dispose();
            throw;
        }
    }

    private static bool PreviousDesktopVisibleOrHidden()
    {
        using var current = Process.GetCurrentProcess();
        var peers = new HashSet<int>();
        foreach (var candidate in Process.GetProcessesByName("NorreVio.Desktop"))
        using (candidate)
        {
            try
            {
                if (candidate.Id != current.Id
                    && candidate.SessionId == current.SessionId)
                    peers.Add(candidate.Id);
            }
            catch (InvalidOperationException)
            {
                // The candidate exited between enumeration and inspection.
            }
        }

        var found = false;
        EnumWindows((window, _) =>
        {
            GetWindowThreadProcessId(window, out var ownerId);
            // Windows owned by other processes are skipped, and returning true continues the
            // enumeration.
            if (!peers.Contains((int)ownerId)) return true;
            var title = new StringBuilder(128);
            // Titles longer than 127 characters are cut short, so they cannot match either
            // accepted title.
            GetWindowText(window, title, title.Capacity);
            if (title.ToString() is not "NorreVio" and not "NorreVio Studio")
                return true;
            found = true;
            // Returning false stops EnumWindows at the first matching window.
            return false;
        }, IntPtr.Zero);
        return found;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        restoreWait?.Unregister(null);
        restore.Dispose();
        // ReleaseMutex throws on a thread that does not own the mutex, so Dispose must run on the
        // thread that called TryAcquire.
        mutex.ReleaseMutex();
        mutex.Dispose();
    }
}
