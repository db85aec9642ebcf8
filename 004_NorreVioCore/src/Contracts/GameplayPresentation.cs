/*
 * Immutable record of gameplay state for display: publication and context counters, active profile
 * and page, owners, operations and retired diagnostics.
 */
using System.Collections.Immutable;

namespace NorreVio.Core.Contracts;

public sealed record GameplayPresentation(
    long PublicationSequence,
    long ContextGeneration,
    Guid? ActiveProfileId,
    Guid? ActivePageId,
    ImmutableArray<GameplayOwnerPresentation> PageOwners,
    ImmutableArray<GameplayOperationPresentation> Operations,
    GameplayDiagnosticSummary RetiredDiagnostics);
