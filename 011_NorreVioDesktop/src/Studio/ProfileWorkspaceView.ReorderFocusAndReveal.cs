/*
 * Restores selection and keyboard focus after a reorder publishes. It targets the moved item's
 * reorder handle, else its row, else the collection. It also scrolls a newly added page, slot or
 * variant into view and completes accepted adds once the displayed revision has caught up. Focus
 * work runs in a Loaded-priority dispatch that checks again against the `reorderDisposed` flag,
 * the selection generation and the active workspace. It does this because `DisposeReordering` or a
 * newer selection may have intervened.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NorreVio.Core.Application;
using NorreVio.Core.Domain;
using Microsoft.Win32;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView
{
    private void RestoreReorderFocus()
    {
        // The request stays pending while the displayed revision is below its prior revision. A
        // null `displayed` makes the lifted comparison false, so nothing is held in that case.
        if (reorderFocus is not { } pending || displayed?.Revision < pending.PriorRevision)
            return;

        // Cleared before dispatching, so a repeated call cannot queue a second restore for the
        // same move.
        reorderFocus = null;
        // Low priority: after the publication's rebinding, so focus restores against the
        // final destination. Every fact (loaded, collection, selection generation, active
        // workspace) is checked again when the dispatch runs.
        Dispatcher.InvokeAsync(() =>
        {
            if (reorderDisposed || !IsLoaded)
                return;
            if (Collection(pending.Collection) != pending.Intent.Collection
                || selectionGeneration != pending.Generation)
                return;
            if (model.CaptureAuthoringContext()?.Workspace != pending.Intent.Workspace)
                return;

            // The moved item is matched by Id rather than by reference against the rebound items.
            var moved = pending.Collection.Items.Cast<object>()
                .FirstOrDefault(item => StudioCollectionReorder.Id(item) == pending.Intent.MovingId);
            if (moved is null)
            {
                // The moved identity is no longer listed: focus the collection itself.
                pending.Collection.Focus();
                return;
            }
            pending.Collection.SelectedItem = moved;
            pending.Collection.ScrollIntoView(moved);
            // `ContainerFromItem` returns null for an unrealized row, so layout is forced after
            // scrolling to generate the container.
            pending.Collection.UpdateLayout();

            // The `DataContext` reference check ensures the container really belongs to the moved
            // item before focusing inside it.
            if (pending.Collection.ItemContainerGenerator.ContainerFromItem(moved) is ListBoxItem { DataContext: var c } container
                && ReferenceEquals(c, moved))
            {
                // Resolve the destination by identity: the moving item's own handle when found.
                var destination = FindReorderHandle(container);
                if (destination is not null
                    && StudioCollectionReorder.Id(destination.DataContext) == pending.Intent.MovingId)
                    destination.Focus();
                else
                    container.Focus();
            }
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Depth-first search of the visual tree, root included. It returns the first
    /// `StudioReorderHandle` met, or null.
    /// </summary>
    private static StudioReorderHandle? FindReorderHandle(DependencyObject root)
    {
        if (root is StudioReorderHandle handle)
            return handle;
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(root); i < n; i++)
            if (FindReorderHandle(VisualTreeHelper.GetChild(root, i)) is { } found)
                return found;
        return null;
    }

    private void CancelReordering()
    {
        // Cancels every collection's reorder, then clears all transfer state so no focus restore
        // or transfer page outlives the cancel.
        foreach (var reorder in reorderers.Values) reorder.Cancel(null);
        CancelOriginCollectionReturn();
        reorderFocus = null;
        transferPageSurface.Visibility = Visibility.Collapsed;
        transferPageId = null;
    }

    private void DisposeReordering()
    {
        // Set first, so any pending focus dispatch and awaited move continuation bail out.
        reorderDisposed = true;
        CancelReordering();
        foreach (var reorder in reorderers.Values) reorder.Dispose();
    }

    private void RevealAdded()
    {
        // `revealId` is consumed only once a list contains the item; otherwise it stays for a
        // later call.
        if (revealId is not { } id) return;
        foreach (ListBox list in new[] { Pages, Slots, Independent, Variants })
        {
            // Lists are searched in the order Pages, Slots, Independent, Variants, and the first
            // list holding the Id is revealed.
            var item = list.Items.Cast<object>().FirstOrDefault(i => i is PageDocument p && p.Id == id
                || i is SlotDocument s && s.Id == id || i is VariantDocument v && v.Id == id);
            if (item is null) continue;

            revealId = null;
            list.ScrollIntoView(item);
            list.UpdateLayout();
            if (list.ItemContainerGenerator.ContainerFromItem(item) is ListBoxItem container)
                container.BringIntoView();
            return;
        }
    }

    /// <summary>
    /// Completes an accepted add whose context is still visible once the displayed profile
    /// has reached the added revision; otherwise holds it until that revision is displayed.
    /// </summary>
    private void ApplyAdded(WorkspaceAuthoringContext context,
        WorkspaceAuthoringResult? result, long generation,
        Action<WorkspaceAuthoringResult> completed)
    {
        if (result is null || !result.Accepted || !model.IsAuthoringContextVisible(context)
            || generation != selectionGeneration || result.State.Working is not { } working) return;
        // Example: displayed revision 7 and working revision 8 means the add is held. A null
        // `displayed` compares false and is held too.
        if (displayed?.Revision >= working.Content.Revision)
        {
            completed(result);
            RefreshAuthoringSelection();
        }
        else
        {
            // Holds a single add; a newer held add overwrites it.
            pendingSelection = (working.Content.Revision, result, completed);
        }
    }
}
