/*
 * Lets a Delete button act as a drop target while a row of the matching kind is being reordered.
 * ShowDelete arms one button at a time and gives it the accent border, and SettleDelete restores
 * the border and disarms it. Delete forwards drag events for the armed button only, and the drop
 * starts the matching authoring delete, storing the task in LastAction.
 */
using System.Windows;
using System.Windows.Controls;
using NorreVio.Core.Application;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView
{
    /// <summary>
    /// Null while no Delete button is armed.
    /// </summary>
    private (Button Button, ReorderIntent Intent)? deleteDrag;

    /// <summary>While a row of this kind is dragged, its Delete button accepts the drop.</summary>
    private void ShowDelete(ReorderCollectionKind kind, Button button, ReorderIntent intent)
    {
        // When the kind differs or the button is disabled, any button armed earlier stays armed.
        if (intent.Collection.Kind != kind || !button.IsEnabled) return;
        deleteDrag = (button, intent);
        button.BorderBrush = model.WorkspacePresentation.Accent;
    }

    private void SettleDelete()
    {
        // ClearValue drops the local brush so the style's border applies again.
        if (deleteDrag is { } drag) drag.Button.ClearValue(Control.BorderBrushProperty);
        deleteDrag = null;
    }

    /// <summary>Hands a drag event over a Delete button to the drop that button accepts now.</summary>
    private void Delete(Action<DeleteDrop> forward, Button button)
    {
        // Drag events over any other button, or with nothing armed, are ignored.
        if (deleteDrag is { } drag && ReferenceEquals(drag.Button, button)) forward(new DeleteDrop(this, drag.Intent));
    }

    private sealed class DeleteDrop(ProfileWorkspaceView view, ReorderIntent intent)
    {
        internal void PreviewDragEnter(DragEventArgs e)
        {
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        internal void PreviewDragLeave(DragEventArgs e) => e.Handled = true;

        internal void PreviewDrop(DragEventArgs e)
        {
            e.Handled = true;
            var context = DeleteDropContext(intent);
            // Pages, Variants and IndependentSlots each have their own delete, and any other kind
            // deletes a slot.
            view.LastAction = intent.Collection.Kind switch
            {
                ReorderCollectionKind.Pages => view.model.ExecuteAuthoringAsync(context, session => session.DeleteWorkspacePage(context), "Delete Page"),
                ReorderCollectionKind.Variants => view.model.ExecuteAuthoringAsync(context, session => session.DeleteWorkspaceVariant(context), "Delete Variant"),
                ReorderCollectionKind.IndependentSlots => view.model.ExecuteAuthoringAsync(context, session => session.DeleteWorkspaceSlot(context), "Delete Independent Slot"),
                _ => view.model.ExecuteAuthoringAsync(context, session => session.DeleteWorkspaceSlot(context), "Delete Slot"),
            };
        }
    }
}
