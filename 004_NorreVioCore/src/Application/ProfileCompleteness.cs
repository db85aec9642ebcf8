using System.Collections.Immutable;

namespace NorreVio.Core.Application;

/// <summary>Review findings that prevent hotkeys activation while preserving positional references.</summary>
public sealed record ProfileCompleteness(
    ImmutableArray<int> MissingPositions,
    bool MissingPageNavigation)
{
    public ImmutableArray<Guid> MissingIndependentSlots { get; init; } = ImmutableArray<Guid>.Empty;

    public bool Incomplete =>
        MissingPositions.Length > 0 ||
        MissingPageNavigation ||
        MissingIndependentSlots.Length > 0;
}
