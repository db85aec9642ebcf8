/*
 * Names a workspace token and its working revision, optionally narrowed to a page, slot or
 * variant.
 */
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed record WorkspaceAuthoringContext(
    ProfileWorkspaceToken Workspace,
    long WorkingRevision,
    Guid? PageId = null,
    SlotTarget? Slot = null,
    Guid? VariantId = null);
