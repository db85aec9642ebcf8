/*
 * Deletes every member of a captured selection inside one WorkspaceEdit call. Each id goes to the
 * page, page-slot, independent-slot or variant delete that matches the collection kind.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>
    /// Deletes every captured member in one mutation and one dynamic validation
    /// cycle.
    /// </summary>
    public WorkspaceAuthoringResult DeleteWorkspaceSelection(WorkspaceSelectionIntent intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        return WorkspaceEdit(intent.Context, null, () =>
        {
            // Members are removed in the reverse of OrderedMembers order. A page-slot collection
            // needs a PageId, and a null one throws. A collection kind outside the four cases
            // deletes nothing.
            foreach (var id in intent.OrderedMembers.Reverse())
                switch (intent.Collection.Kind)
                {
                    case ReorderCollectionKind.Pages: DeletePage(intent.Collection.ProfileId, id); break;
                    case ReorderCollectionKind.PageSlots:
                        DeleteSlot(new SlotTarget(intent.Collection.ProfileId,
                            new PageLocalLocation(intent.Collection.PageId!.Value), id)); break;
                    case ReorderCollectionKind.IndependentSlots:
                        DeleteIndependentSlot(intent.Collection.ProfileId, id); break;
                    case ReorderCollectionKind.Variants:
                        DeleteVariant(intent.Collection.Slot, id); break;
                }
            return null;
        });
    }
}
