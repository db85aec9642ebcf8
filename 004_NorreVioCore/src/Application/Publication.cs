/*
 * Defines immutable records for one published snapshot of application state, where only the
 * application view is required, plus a record that bundles full editor startup data.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

/// <summary>
/// ChangedProfiles and DocumentStates default to an uninitialized ImmutableArray, so check
/// IsDefault before enumerating them.
/// </summary>
public sealed record Publication(
    ApplicationView Application,
    ProfileDocument? Configuration = null,
    ApplicationSettings? Settings = null,
    AssetHealth? Health = null,
    Durability? Durability = null,
    ImmutableArray<ProfileDocument> ChangedProfiles = default,
    ImmutableDictionary<Guid, ProfileCompleteness>? Completeness = null,
    EditorInitialState? Initial = null,
    ImmutableArray<Durability> DocumentStates = default,
    ImmutableDictionary<Guid, ProfilePublicationState>? ProfilePublication = null)
{
    /// <summary>
    /// These init-only members are set through an object initializer or a with-expression, not the
    /// positional constructor.
    /// </summary>
    public AppearancePublication? Appearance { get; init; }
    public GameplayPresentation? Gameplay { get; init; }
    public bool GameplaySeed { get; init; }
    public OverlayView? Overlay { get; init; }
    public bool OverlaySeed { get; init; }
    public bool RadialMotionOnly { get; init; }
}

/// <summary>
/// Unlike Publication, every member here is required and none is nullable.
/// </summary>
public sealed record EditorInitialState(
    ImmutableArray<ProfileDocument> Profiles,
    ApplicationSettings Settings,
    ImmutableArray<AssetHealth> Health,
    ImmutableArray<Durability> Durability,
    ImmutableDictionary<Guid, ProfileCompleteness> Completeness,
    ImmutableDictionary<Guid, ProfilePublicationState> ProfilePublication);
