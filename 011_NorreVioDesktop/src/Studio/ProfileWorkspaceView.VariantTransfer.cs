using System.Collections.Immutable;
using NorreVio.Core.Application;
using NorreVio.Core.Domain;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView
{
    /// <summary>Moves the dragged Variants to the Slot they were dropped on.</summary>
    private async Task<ReorderResult> SubmitVariantTransfer(ImmutableArray<Guid> selection, ReorderIntent intent, SlotTarget target)
    {
        var group = new WorkspaceSelectionIntent(Guid.NewGuid(),
            new WorkspaceAuthoringContext(intent.Workspace, intent.WorkingRevision, null, null, null),
            intent.EffectiveRevision, intent.Collection, InOrder(selection, intent.OrderedMembers), intent.OrderedMembers);
        var destination = displayed is { } profile ? SlotOwnership.FindSlot(profile, target) : null;
        var result = await model.ExecuteVariantTransferAsync(group, target,
            destination is null ? [] : [.. destination.Variants.Select(variant => variant.Id)]);
        if (!reorderDisposed && IsLoaded)
        {
            AnnounceReorder(result.Accepted
                ? WorkspaceText.T("Move.Transfer.MovedVariants", group.Selected.Length, WorkspaceText.Name(destination?.Label ?? ""))
                : WorkspaceText.MoveReason(result));
            Refresh();
        }
        return result;
    }
}
