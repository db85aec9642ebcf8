/*
 * Styles and shows the reporting window as a modal child of the studio window. ApplyAppearance
 * sizes the window to the primary work area, merges the owner's and the reporting resources, and
 * on Loaded refits it to the work area under the owner. ShowAsync disables the owner and may
 * suspend reporting commands and prepare presentation. It then finishes any pending legacy storage
 * copy and shows the window as a dialog. It returns a message object when it stops early, or null
 * after the dialog closes.
 */
using System.Windows;
using System.Windows.Controls;
using NorreVio.Localization;
using NorreVio.Overlay;

namespace NorreVio.Desktop.Studio;

internal static class StudioReportingPanel
{
    internal static void ApplyAppearance(Window window, Window owner)
    {
        window.Owner = owner;
        // These sizes come from the primary monitor. FitWorkArea corrects them once the window has
        // loaded.
        window.Width = Math.Min(1240, SystemParameters.WorkArea.Width);
        window.Height = Math.Min(790, SystemParameters.WorkArea.Height);
        window.MinWidth = Math.Min(460, SystemParameters.WorkArea.Width);
        window.MinHeight = Math.Min(420, SystemParameters.WorkArea.Height);
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        window.ShowInTaskbar = false;
        window.UseLayoutRounding = window.SnapsToDevicePixels = true;
        // The owner's resources go in first, so Reporting.xaml, merged later, wins for any
        // duplicate key.
        window.Resources.MergedDictionaries.Add(owner.Resources);
        window.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new("/NorreVio.Desktop;component/Studio/Resources/Reporting.xaml",
                UriKind.Relative)
        });
        window.SetResourceReference(Control.BackgroundProperty, "Studio.Window");
        window.SetResourceReference(Control.ForegroundProperty, "Studio.Text");
        window.SetResourceReference(Control.FontSizeProperty, "Studio.BodySize");
        window.FontFamily = NorreVioFonts.Ui;
        StudioSecondaryWindow.Apply(window, true, false);
        window.Loaded += (_, _) => FitWorkArea(window, owner);
    }

    static void FitWorkArea(Window window, Window owner)
    {
        // If no work area is found under the owner's on-screen rectangle, the initial sizes stay.
        // The area returned is treated as device pixels.
        if (StudioWindow.WorkAreaAt(new(owner.PointToScreen(new()),
            new System.Windows.Size(owner.ActualWidth, owner.ActualHeight))) is not { } work) return;
        // Before the window has a presentation source, identity is used, so device pixels count as
        // logical units.
        var toLogical = PresentationSource.FromVisual(window)?.CompositionTarget
            ?.TransformFromDevice ?? System.Windows.Media.Matrix.Identity;
        var logicalWork = new Rect(toLogical.Transform(work.TopLeft),
            toLogical.Transform(work.BottomRight));
        window.MinWidth = Math.Min(460, logicalWork.Width);
        window.MinHeight = Math.Min(420, logicalWork.Height);
        window.MaxWidth = logicalWork.Width;
        window.MaxHeight = logicalWork.Height;
        window.Width = Math.Min(1240, logicalWork.Width);
        window.Height = Math.Min(790, logicalWork.Height);
        // Math.Max keeps Clamp's maximum at or above its minimum. For example, with an area from 0
        // to 1920 and a width of 1240, Left is held within 0 to 680.
        window.Left = Math.Clamp(window.Left, logicalWork.Left,
            Math.Max(logicalWork.Left, logicalWork.Right - window.Width));
        window.Top = Math.Clamp(window.Top, logicalWork.Top,
            Math.Max(logicalWork.Top, logicalWork.Bottom - window.Height));
    }

    internal static async Task<object?> ShowAsync(StudioShellViewModel model, Window owner,
        bool deactivateGameplay, Func<Window> create)
    {
        IssueCopy failure = default;
        // Commands stay unsuspended only when gameplay is not deactivated and the desktop is in
        // ExitIssue. Otherwise the suspension lasts until ShowAsync returns, which includes the
        // time the dialog is open.
        using var suspension = !deactivateGameplay &&
            model.DesktopState == DesktopLifetimeState.ExitIssue
            ? null : model.SuspendReportingCommands();
        // The owner stays disabled through the awaits, so it cannot be used while preparation or
        // the copy runs.
        var enabled = owner.IsEnabled; owner.IsEnabled = false;
        try
        {
            if (deactivateGameplay &&
                await model.PrepareReportingPresentationAsync() is { } failed)
            {
                failure = failed;
                return failure.Display;
            }
            // The copy's result is ignored here. If the copy fails, the product load stays gated
            // and reports pending storage.
            if (!model.IsIsolatedReview && ReportDeliveryConfiguration.LegacyCopyPending())
                await ReportDeliveryConfiguration.EnsureLegacyCopyAsync();
            // The owner may have closed during the awaits. Showing the dialog then would have no
            // visible owner.
            if (!owner.IsVisible)
                return new LocalizedMessage("Reporting.Open.OwnerClosed");
            // The owner is re-enabled before ShowDialog, and finally restores the same state on
            // every exit path.
            owner.IsEnabled = enabled; create().ShowDialog(); return null;
        }
        finally
        {
            owner.IsEnabled = enabled;
        }
    }
}
