using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using NorreVio.Core.Application;
using NorreVio.Core.Domain;
using SelectionMode = System.Windows.Controls.SelectionMode;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView
{
    private ListBox[] SelectionLists => new[] { Pages, Slots, Independent, Variants };

    private void InitializeSelection()
    {
        foreach (var list in SelectionLists)
        {
            list.SelectionMode = SelectionMode.Extended;
            list.PreviewKeyDown += SelectionKey;
        }
        // Each collection's reorder routes its group moves and transfers through this view.
        foreach (var (list, reorder) in reorderers)
        {
            reorder.SubmitSelectionMove = (selection, intent) =>
            {
                var task = SubmitSelectionMove(list, selection, intent);
                LastAction = task;
                return task;
            };
            reorder.SubmitSelectionTransfer = (selection, intent) =>
            {
                var task = SubmitSelectionTransfer(selection, intent);
                LastAction = task;
                return task;
            };
        }
    }

    internal ImmutableArray<Guid> SelectedIds(ListBox list)
        => reorderers.TryGetValue(list, out var reorder) ? reorder.SelectedIds() : [];

    private static string SelectionKind(ReorderCollectionKind kind) => kind switch
    {
        ReorderCollectionKind.Pages => "Page",
        ReorderCollectionKind.Variants => "Variant",
        _ => "Slot",
    };

    // Restricts the given order to the selected identities, keeping the order's sequence.
    private static ImmutableArray<Guid> InOrder(ImmutableArray<Guid> selection, ImmutableArray<Guid> order)
        => order.Where(selection.Contains).ToImmutableArray();

    // Display names of the selected items for the delete confirmation.
    private string SelectionLabel(ReorderCollection collection, Guid id)
    {
        var profile = displayed;
        if (profile is null) return "";
        return collection.Kind switch
        {
            ReorderCollectionKind.Pages => profile.Pages.FirstOrDefault(x => x.Id == id)?.Name,
            ReorderCollectionKind.PageSlots => profile.Pages
                .FirstOrDefault(x => x.Id == collection.PageId)?.Slots.FirstOrDefault(s => s.Id == id)?.Label,
            ReorderCollectionKind.IndependentSlots => profile.IndependentSlots
                .FirstOrDefault(s => s.Slot.Id == id)?.Slot.Label,
            _ => SlotOwnership.FindSlot(profile, collection.Slot)?.Variants.FirstOrDefault(v => v.Id == id)?.Label,
        } ?? "";
    }

    private void SelectionKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Delete || Keyboard.Modifiers != ModifierKeys.None
            || sender is not ListBox list || e.OriginalSource is TextBoxBase
            || nameDraft is not null
            || model.CaptureAuthoringContext() is null || SelectedIds(list) is not { IsEmpty: false } selection)
            return;

        e.Handled = true;
        LastAction = DeleteListSelection(list, selection, null);
    }

    /// <summary>
    /// Routes a multi-selection keyboard Delete through the lifecycle's single group
    /// confirmation, so the visible Delete actions and the keyboard request one truthful flow
    /// (Core remains authoritative). Returns whether the multi-selection was routed; a single
    /// or empty selection belongs to its row's own guarded action.
    /// </summary>
    private bool DeleteMultipleSelection(ListBox list)
    {
        var selection = SelectedIds(list);
        if (selection.Length < 2) return false;
        LastAction = DeleteListSelection(list, selection, null);
        return true;
    }

    // Deletes a captured group after confirmation, revalidating it before and after the dialog.
    internal async Task DeleteListSelection(ListBox list, ImmutableArray<Guid> selection,
        ReorderIntent? dragged)
    {
        // A drop's own capture takes precedence over capturing the list's current selection.
        var collection = dragged?.Collection ?? Collection(list);
        if (collection is null || Window.GetWindow(this) is not { } owner) return;
        var group = dragged is not null
            ? new WorkspaceSelectionIntent(Guid.NewGuid(),
                new WorkspaceAuthoringContext(dragged.Workspace, dragged.WorkingRevision,
                    null, null, null),
                dragged.EffectiveRevision, dragged.Collection, InOrder(selection, dragged.OrderedMembers),
                dragged.OrderedMembers)
            : model.CaptureSelection(collection, selection);
        if (group is null || group.Selected.IsEmpty || !model.IsSelectionCurrent(group))
        {
            AnnounceReorder(WorkspaceText.T("Move.Delete.ContextChanged"));
            return;
        }
        var kind = SelectionKind(collection.Kind);
        var names = group.Selected.Select(id => SelectionLabel(collection, id)).ToArray();
        bool confirmed = names.Length == 1
            ? StudioConfirmationDialog.DeleteDraggedItem(owner, kind, names[0])
            : StudioConfirmationDialog.DeleteSelection(owner, kind, names);
        if (!confirmed)
        {
            AnnounceReorder(WorkspaceText.T("Move.Delete.KeptSelection"));
            return;
        }
        // Revalidate after the dialog: its modal pump may let a committed transaction
        // supersede the displayed content.
        if (!model.IsSelectionCurrent(group))
        {
            AnnounceReorder(WorkspaceText.T("Move.Delete.ContextChanged"));
            return;
        }
        await model.DeleteSelectionAsync(group,
            names.Length == 1 ? "Delete " + kind : "Delete selection");
    }

    private async Task<ReorderResult> SubmitSelectionMove(ListBox list, ImmutableArray<Guid> selection,
        ReorderIntent intent)
    {
        long generation = selectionGeneration;
        var group = new WorkspaceSelectionIntent(intent.RequestId,
            new WorkspaceAuthoringContext(intent.Workspace, intent.WorkingRevision, null, null, null),
            intent.EffectiveRevision, intent.Collection, InOrder(selection, intent.OrderedMembers),
            intent.OrderedMembers);
        var result = await model.ExecuteSelectionMoveAsync(group, intent.Destination);
        // Destination presentation (announce / restore selection) requires the same
        // collection, selection generation and active workspace as when the move began, so
        // an obsolete collection never steals the live owner's focus or selection.
        if (reorderDisposed || !IsLoaded || Collection(list) != intent.Collection
            || generation != selectionGeneration
            || model.CaptureAuthoringContext()?.Workspace != intent.Workspace) return result;
        // A Defer publishes nothing and must present zero movement/focus change: selection
        // is not restored.
        if (result.Disposition == ReorderDisposition.NoChange)
        {
            AnnounceReorder(WorkspaceText.T("Move.Unchanged"));
            return result;
        }
        AnnounceReorder(result.Accepted
            ? WorkspaceText.T("Move.MovedSelection", group.Selected.Length, WorkspaceText.MoveDisposition(result.Disposition))
            : WorkspaceText.MoveReason(result));
        if (result.Accepted)
            RestoreSelectionAfter(list, group.Selected, result.State.Working?.Content.Revision
                ?? intent.WorkingRevision, generation);
        return result;
    }

    // Builds the slot target for a variant transfer, or null when the owning page or the
    // slot is no longer displayed.
    private SlotTarget? VariantSlotTarget(bool independent, Guid? page, Guid slotId)
    {
        var profile = displayed;
        if (profile is null) return null;
        SlotLocation location;
        if (!independent)
        {
            if (page is not { } p || profile.Pages.FirstOrDefault(x => x.Id == p) is not { } owner
                || !owner.Slots.Any(x => x.Id == slotId)) return null;
            location = new PageLocalLocation(p);
        }
        else
        {
            if (!profile.IndependentSlots.Any(x => x.Slot.Id == slotId)) return null;
            location = new IndependentLocation();
        }
        return new SlotTarget(profile.Id, location, slotId);
    }

    private async Task<SlotTransferResult> SubmitSelectionTransfer(
        ImmutableArray<Guid> selection, SlotTransferIntent transfer)
    {
        long generation = selectionGeneration;
        Guid? retainedVariant = slotTarget?.SlotId == transfer.SlotId ? variantId : null;
        // The group is bound to the transfer's captured authoring context.
        var group = new WorkspaceSelectionIntent(Guid.NewGuid(),
            new WorkspaceAuthoringContext(transfer.Context.Workspace, transfer.Context.WorkingRevision,
                null, null, null),
            transfer.EffectiveRevision, transfer.Source, InOrder(selection, transfer.SourceMembers),
            transfer.SourceMembers);
        var outcome = await model.ExecuteSelectionTransferAsync(group, transfer);
        // The announcement follows while the context stays visible; the selection is held
        // only for an accepted transfer of the current selection generation.
        if (!reorderDisposed && model.IsAuthoringContextVisible(transfer.Context))
        {
            AnnounceReorder(outcome.Accepted
                ? WorkspaceText.T(transfer.Destination.Kind == ReorderCollectionKind.IndependentSlots
                    ? "Move.Transfer.MovedSelectionIndependent"
                    : "Move.Transfer.MovedSelectionPage", group.Selected.Length)
                : WorkspaceText.MoveReason(outcome));
            if (outcome.Accepted && outcome.State.Working is { } acceptedState
                && generation == selectionGeneration)
            {
                pendingTransferSelection = (acceptedState.Content.Revision, transfer,
                    retainedVariant, generation);
                transferPageSurface.Visibility = Visibility.Collapsed;
            }
            Refresh();
        }
        return outcome;
    }
}
