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

    /// <summary>Takes the user to the shortcut that already holds the key: the feedback closes and that cell gets focus.</summary>
    private void ShowBindingFeatureTarget(FrameworkElement target)
    {
        HideBindingFeedback();
        target.BringIntoView();
        target.Focus();
    }

    /// <summary>The shortcut cell a located issue belongs to, while that cell is shown.</summary>
    private (StudioKeyCaptureField Cell, BindingRow Row)? GetBindingPresentation(NorreVio.Core.Application.LocatedAuthoringIssue issue) =>
        inlineBindings.Values.FirstOrDefault(binding => MatchesBinding(issue, binding.Row)) is { } shown
            ? (shown.Field, shown.Row) : null;

    private void StartBindingCapture(StudioKeyCaptureField cell)
    {
        if (inlineBindings.Values.FirstOrDefault(binding => ReferenceEquals(binding.Field, cell)) is not { } binding) return;
        binding.Key.Focus();
        CommitBinding(binding.Row);
    }
}
