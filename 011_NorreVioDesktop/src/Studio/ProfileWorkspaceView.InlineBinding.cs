using System.Windows;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView
{
    /// <summary>What a shortcut cell shows when it is not capturing: the committed key.</summary>
    private static object CommittedBindingValue(BindingRow row) => new BindingKeyText(row.PhysicalBinding);

    /// <summary>The key button of a cell: selects its row and captures the next key combination for it.</summary>
    private void CommitBinding(BindingRow row)
    {
        BindingFeedback.IsOpen = false;
        SelectBindingRow(row);
        if (BindingContext(row) is { } context)
            LastAction = model.BeginBindingCaptureAsync(context, row.Kind, row.Position);
    }

    private void CancelKeyCapture(BindingRow row)
    {
        model.CancelBindingCapture();
        RefreshStatus();
    }

    private void OnInlineBindingLoaded(object sender, RoutedEventArgs e)
    {
        if (inlineBindings.Values.FirstOrDefault(cell => ReferenceEquals(cell.Surface, sender)) is { } loaded)
            RefreshInlineBinding(loaded);
    }

    private void OnInlineBindingUnloaded(object sender, RoutedEventArgs e)
    {
        if (inlineBindings.Values.FirstOrDefault(cell => ReferenceEquals(cell.Surface, sender)) is { } unloaded
            && ReferenceEquals(BindingFeedback.PlacementTarget, unloaded.Key))
            BindingFeedback.IsOpen = false;
    }
}
