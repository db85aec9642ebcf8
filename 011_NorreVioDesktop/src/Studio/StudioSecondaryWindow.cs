using System.Windows;
using System.Windows.Controls;

namespace NorreVio.Desktop.Studio;

/// <summary>The common frame of the Studio's secondary windows and dialogs.</summary>
internal static class StudioSecondaryWindow
{
    internal static void Apply(Window window, bool maximizable = true, bool askBeforeClose = false)
    {
        window.Owner ??= Application.Current?.Windows.OfType<StudioWindow>().FirstOrDefault(w => w.IsVisible);
        window.WindowStartupLocation = window.Owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        window.ShowInTaskbar = window.Owner is null;
        window.ResizeMode = maximizable ? ResizeMode.CanResize : ResizeMode.NoResize;
        window.SetResourceReference(Control.BackgroundProperty, "Studio.Window");
        window.SetResourceReference(Control.ForegroundProperty, "Studio.Text");
        window.SetResourceReference(Control.FontFamilyProperty, "Studio.Font");
        if (!askBeforeClose) window.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != System.Windows.Input.Key.Escape || e.Handled) return;
            e.Handled = true;
            window.Close();
        };
    }
}
