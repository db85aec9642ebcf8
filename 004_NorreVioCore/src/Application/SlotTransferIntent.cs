using System;
using System.Collections.Immutable;

namespace NorreVio.Core.Application;

/// <summary>Expected-state-checked transfer of one profile slot between two membership views.</summary>
public sealed record SlotTransferIntent(
    Guid RequestId,
    WorkspaceAuthoringContext Context,
    long? EffectiveRevision,
    ReorderCollection Source,
    ReorderCollection Destination,
    Guid SlotId,
    ReorderDestination Position,
    ImmutableArray<Guid> SourceMembers,
    ImmutableArray<Guid> DestinationMembers);
