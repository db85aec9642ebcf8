/*
 * Immutable snapshot of overlay state handed to presentation code, built through the positional
 * constructor plus init-only properties and changed only through with-expressions. Two computed
 * properties pick the profile and page to present by precedence: the temporary appearance context
 * first, then the interaction page context, then the active ids. As a record it compares by value,
 * but its ImmutableArray members compare by underlying array reference, so equal contents held in
 * separate arrays make two views unequal.
 */
using System.Collections.Immutable;
using NorreVio.Core.Application;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

/// <summary>
/// Coherent, pre-escaped presentational projection supplied only by the OverlayWorkspace channel.
/// </summary>
public sealed record OverlayView(
    long PublicationSequence, long ContextGeneration, Guid? ActiveProfileId, long? EffectiveProfileRevision,
    string ProfileTitle, Guid? ActivePageId, string PageTitle, int PageOrdinal, int PageCount, long PageGeneration,
    ImmutableArray<OverlaySlot> OrderedPageLocalSlots, string NavigationBindingDisplay, ProfileAppearance EffectiveAppearance,
    bool CanActivate, OverlayEligibility OverlayEligibility, AppearanceEditorEligibility AppearanceEditorEligibility,
    ImmutableArray<string> EligibilityReasons, bool InteractionState, bool InteractionTransition,
    long? EditorGeneration, bool EditorOpenConfirmed, bool VisibilityRequested, OverlayHostAvailability HostAvailability,
    bool VisibleConfirmed, long? WindowGeneration, AppearanceDurability AppearanceAcceptanceStatus, Durability ProfileDurabilityStatus,
    Durability LocalIntentDurabilityStatus, GameplayPresentation Gameplay, ImmutableArray<GameplayOwnerPresentation> GameplayPresentationByOwner,
    ImmutableArray<string> Diagnostics)
{
    public long ContentPublicationSequence { get; init; }
    public PageContextToken? TemporaryAppearanceContext { get; init; }
    public PageContextToken? InteractionPageContext { get; init; }
    public InteractionProfileSelection ProfileSelectionEntry { get; init; }
    // Only these two read-only properties may be used to select Presentation-bound appearance/gameplay facts.
    public Guid? PresentationProfileId => TemporaryAppearanceContext?.ProfileId ?? InteractionPageContext?.ProfileId ?? ActiveProfileId;
    /// <summary>
    /// Example: with TemporaryAppearanceContext null and InteractionPageContext on page P, this
    /// returns P even when ActivePageId names another page; it is recomputed on every read, never
    /// stored.
    /// </summary>
    public Guid? PresentationPageId => TemporaryAppearanceContext?.PageId ?? InteractionPageContext?.PageId ?? ActivePageId;

    public OverlayLocalPreferences LocalPreferences { get; init; } = OverlayLocalPreferences.Default;
    public OverlayVisibility VisibilityPreference { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than a default ImmutableArray, so reading Length or
    /// enumerating an unset value does not throw; SizingPages follows the same rule.
    /// </summary>
    public ImmutableArray<OverlayProfileChoice> ProfileChoices { get; init; } = [];
    public bool ActualVisibilityKnown { get; init; }
    public Binding? NavigationBindingIdentity { get; init; }
    /// <summary>
    /// String properties without an initializer stay null when not set, so readers must allow null
    /// here and in the other display and reason strings.
    /// </summary>
    public string TacticalUnavailableReason { get; init; }
    public bool PageLocalInputEligible { get; init; }
    public bool OnDemandTimerRunning { get; init; }
    public long OnDemandPresentationGeneration { get; init; }
    public long OnDemandRenewalGeneration { get; init; }
    /// <summary>
    /// Unset radial state reads as RadialSessionView.Inactive rather than null.
    /// </summary>
    public RadialSessionView Radial { get; init; } = RadialSessionView.Inactive;
    public string TacticalMouseUnavailableReason { get; init; }
    public InteractionAppearanceEntry AppearanceEntry { get; init; }
    public string CurrentPresentationDiagnostic { get; init; }
    public string CurrentHostDiagnostic { get; init; }
    public ImmutableArray<OverlaySizingPage> SizingPages { get; init; } = [];
    // Immutable Interaction-only shortcut snapshot used exclusively by the .NET presentation adapters.
    // PageContext uses InteractionPageContext; PageTitle and ordinals remain informational display only.
    public Binding? InteractionShortcut { get; init; }
    public Binding? ActivationShortcut { get; init; }
    public string InteractionShortcutDisplay { get; init; }
    public string ActivationShortcutDisplay { get; init; }
    public PageContextToken? InteractionPageNavigation { get; init; }
}
