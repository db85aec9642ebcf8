/*
 * Names the collection a reorder targets: a profile, a kind, and optionally a page and slot.
 */
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed record ReorderCollection(
    Guid ProfileId,
    ReorderCollectionKind Kind,
    Guid? PageId = null,
    SlotTarget? Slot = null);
