/*
 * Bundles one reorder request: the workspace, the working and effective revisions, the target
 * collection, the moving item, where it lands, and the ordered member ids.
 */
using System.Collections.Immutable;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed record ReorderIntent(
    Guid RequestId,
    ProfileWorkspaceToken Workspace,
    long WorkingRevision,
    long? EffectiveRevision,
    ReorderCollection Collection,
    Guid MovingId,
    ReorderDestination Destination,
    ImmutableArray<Guid> OrderedMembers);
