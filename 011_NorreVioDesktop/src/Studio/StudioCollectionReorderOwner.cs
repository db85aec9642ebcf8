using System.Windows.Automation;
using System.Windows.Controls;
using NorreVio.Core.Application;
using NorreVio.Localization.Wpf;

namespace NorreVio.Desktop.Studio;

/// <summary>Builds a list's reorder owned by a workspace view: its transfers stay within that view.</summary>
public static class StudioCollectionReorderOwner
{
    public static StudioCollectionReorder New(ProfileWorkspaceView owner, ListBox list,
        Func<Guid, ReorderIntent?> capture, Func<ReorderIntent, bool> isCurrent, Func<ReorderIntent, Task> submit,
        Func<ReorderIntent, bool> isOwnerCurrent, Func<ReorderIntent, Guid?, bool, SlotTransferIntent?> captureTransfer) =>
        new(list, list.Name, capture, isCurrent, submit,
            text => Loc.BindValue(list, AutomationProperties.ItemStatusProperty, text), isOwnerCurrent)
        {
            TransferScope = owner,
            CaptureTransfer = captureTransfer
        };
}
