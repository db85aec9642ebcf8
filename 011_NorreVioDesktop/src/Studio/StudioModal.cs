using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// Shows secondary Studio dialogs without blocking, while their owner window is disabled.
/// Several dialogs can share one owner. The owner is re-enabled only when the last of them closes,
/// and only if it was enabled before the first one opened. It is then activated again.
/// </summary>
internal static class StudioModal
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool EnableWindow(nint window, bool enable);

    private sealed class OwnerState
    {
        internal int Dialogs;
        internal bool DisabledHere;
    }

    private static readonly Dictionary<nint, OwnerState> owners = new();

    internal static void Show(Window dialog, Window owner)
    {
        dialog.Owner = owner;
        var handle = new WindowInteropHelper(owner).Handle;
        if (handle != IntPtr.Zero)
        {
            if (!owners.TryGetValue(handle, out var state))
            {
                owners[handle] = state = new OwnerState
                {
                    DisabledHere = !EnableWindow(handle, false),
                };
            }

            state.Dialogs++;
        }

        var released = false;
        var restored = false;
        void release()
        {
            if (released || handle == IntPtr.Zero)
            {
                return;
            }

            released = true;
            if (owners.TryGetValue(handle, out var state) && --state.Dialogs > 0)
            {
                return;
            }

            owners.Remove(handle);
            if (state?.DisabledHere == true)
            {
                EnableWindow(handle, true);
                restored = true;
            }
        }

        dialog.Closing += (_, e) =>
        {
            if (!e.Cancel)
            {
                release();
            }
        };
        dialog.Closed += (_, _) =>
        {
            release();
            if (restored && owner.IsVisible)
            {
                owner.Activate();
            }
        };
        try
        {
            dialog.Show();
        }
        catch
        {
            release();
            throw;
        }
    }
}
