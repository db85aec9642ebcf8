using System.Windows;
using System.Windows.Controls;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView
{
    /// <summary>Whether a press on a row's name belongs to the rename already open on that row.</summary>
    private bool OwnedRename(ListBoxItem row, DependencyObject? source) =>
        nameDraft is { } draft && source is not null
        && ReferenceEquals(ItemsControl.ContainerFromElement(draft.List, draft.Label), row);
}
