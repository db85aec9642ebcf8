/*
 * Highlights where a slot being reordered can be transferred. The independent collection and each
 * generated page item are marked with an accent border and an automation status when the model
 * accepts a transfer to the end of that collection. ClearCollectionDestinations removes those
 * marks, stops any pending origin-return hover and reapplies the navigation layout. The remaining
 * helpers reset the hover timer target and the transfer page surface.
 */
namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView
{
    private void ShowCollectionDestinations(NorreVio.Core.Application.ReorderIntent source)
    {
        void Mark(System.Windows.Controls.Control control, NorreVio.Core.Application.ReorderCollection destination)
        {
            // A destination is skipped when it is the source collection or when
            // CaptureSlotTransfer returns null for it.
            if (destination == source.Collection || model.CaptureSlotTransfer(source, destination, new NorreVio.Core.Application.ReorderDestination.AtEnd()) is null)
            {
                return;
            }
            control.BorderBrush = model.WorkspacePresentation.Accent;
            control.BorderThickness = new System.Windows.Thickness(2);
            NorreVio.Localization.Wpf.Loc.BindValue(control, System.Windows.Automation.AutomationProperties.ItemStatusProperty, WorkspaceText.T("Transfer.AvailableDestination"));
            // Recorded so ClearCollectionDestinations can undo exactly these marks.
            availableCollections.Add(control);
        }

        // Clearing first removes earlier marks even when the source does not qualify below.
        ClearCollectionDestinations();
        var profile = displayed;
        // Only page-slot and independent-slot sources get destinations.
        if (profile is null || source.Collection.Kind is not (NorreVio.Core.Application.ReorderCollectionKind.PageSlots or NorreVio.Core.Application.ReorderCollectionKind.IndependentSlots))
        {
            return;
        }
        Mark(IndependentCollection, new NorreVio.Core.Application.ReorderCollection(profile.Id, NorreVio.Core.Application.ReorderCollectionKind.IndependentSlots, null));
        foreach (var page in profile.Pages)
        {
            // Pages without a generated ListBoxItem container are not marked.
            if (Pages.ItemContainerGenerator.ContainerFromItem(page) is System.Windows.Controls.ListBoxItem item)
            {
                Mark(item, new NorreVio.Core.Application.ReorderCollection(profile.Id, NorreVio.Core.Application.ReorderCollectionKind.PageSlots, page.Id));
            }
        }
    }

    private void ClearCollectionDestinations()
    {
        CancelOriginCollectionReturn();
        foreach (var control in availableCollections)
        {
            // ClearValue drops the local values so styled defaults apply again.
            control.ClearValue(System.Windows.Controls.Control.BorderBrushProperty);
            control.ClearValue(System.Windows.Controls.Control.BorderThicknessProperty);
            control.ClearValue(System.Windows.Automation.AutomationProperties.ItemStatusProperty);
        }
        availableCollections.Clear();
        ApplyNavigationLayout(true);
    }

    private void QueueOriginCollectionReturn(System.Windows.FrameworkElement? target)
    {
        originCollectionTarget = target;
        // The timer is started only when it is not already running, so repeated calls just change
        // the target.
        if (target is not null && !originCollectionHover.IsEnabled)
        {
            originCollectionHover.Start();
        }
    }

    private void CancelOriginCollectionReturn()
    {
        originCollectionHover.Stop();
        originCollectionTarget = null;
    }

    private void HideTransferCollection()
    {
        transferPageSurface.Visibility = System.Windows.Visibility.Collapsed;
        transferPageId = null;
        transferIndependent = false;
        // Detaching ItemsSource empties the hidden transfer list along with the reset state.
        transferPageSlots.ItemsSource = null;
    }
}
