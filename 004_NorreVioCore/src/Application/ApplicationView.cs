/*
 * Immutable snapshot record of application state, with positional members for the core selection,
 * playback and lifecycle fields and init-only properties for optional extras. Callers set the
 * extras through object initializers or `with` expressions, and record equality compares all of
 * them.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed record ApplicationView(
    long Revision,
    ImmutableArray<Guid> Profiles,
    Guid? ActiveProfile,
    Guid? ActivePage,
    Guid? EditingProfile,
    Guid? EditingPage,
    int OwnedPlaybackOperations,
    bool ProfileTransitionPending,
    ImmutableArray<PlaybackSnapshot> Playbacks,
    bool InteractionState,
    string? LifecycleError)
{
    public string? ActiveProfileName { get; init; }

    public string? ActivePageName { get; init; }

    public bool CanOpenOverlay { get; init; }

    public PreviewState? Preview { get; init; }

    /// <summary>
    /// Collection defaults use [] so an unset array is empty rather than a default ImmutableArray,
    /// whose Length or enumeration would throw.
    /// </summary>
    public ImmutableArray<MonitoringState> Monitoring { get; init; } = [];

    public MonitoringResult? LastMonitoring { get; init; }

    public RecordingState? Recording { get; init; }

    public ImmutableArray<ImportCandidate> ImportCandidates { get; init; } = [];

    public ImmutableArray<ImportDiagnostic> ImportDiagnostics { get; init; } = [];

    public Guid? EditingImportCandidate { get; init; }

    public Guid? EditingImportPage { get; init; }

    /// <summary>
    /// Defaults to the shared empty dictionary, so lookups on an unset view find nothing instead of
    /// failing on null.
    /// </summary>
    public ImmutableDictionary<Guid, Profile6Document> PortabilityProfiles6 { get; init; }
        = ImmutableDictionary<Guid, Profile6Document>.Empty;

    public long ContextGeneration { get; init; }

    public string? ActivationDiagnostic { get; init; }

    public ImmutableArray<EffectiveRetirementState> EffectiveRetirements { get; init; } = [];

    public ProfileWorkspaceResult? Workspace { get; init; }

    public ProfileTransitionClaim? ProfileTransition { get; init; }

    public DeactivateResult? Deactivation { get; init; }
}
