using System;
using System.Collections.Immutable;

namespace NorreVio.Core.Application;

/// <summary>Grouped workspace selection for existing members; the core resolves actual checked order.</summary>
public sealed record WorkspaceSelectionIntent(
    Guid RequestId,
    WorkspaceAuthoringContext Context,
    long? EffectiveRevision,
    ReorderCollection Collection,
    ImmutableArray<Guid> Selected,
    ImmutableArray<Guid> OrderedMembers);
