/*
 * Supplies ApplicationSession with helpers for persistence, appearance edits, input dispatch,
 * reviewed-assignment cleanup, import diagnostics and reorder lookups. Two nested classes hold
 * save bookkeeping for complete profiles and for pending cover saves. HandleTrigger turns a
 * resolved input target into a trigger result. It runs gates in a fixed order, covering early
 * keyboard capture, Interaction mode and the radial state, before it dispatches by target kind.
 * ApplyReviewedClosure clears only those bindings that still equal a reviewed assignment. The
 * SafeReorderMembers overloads turn ArgumentException from ReorderMembers into an empty member
 * list.
 */
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Threading.Channels;
using static NorreVio.Core.Domain.ConfigurationValidation;

namespace NorreVio.Core.Application;

/// <summary>Provider-neutral use-case composition. Concurrency and semantic invariants remain local.</summary>
public sealed partial class ApplicationSession
{
    /// <summary>
    /// Tracks save state for one complete profile. Durable is the last confirmed version, with its
    /// hash and appearance sequence, and Uncertain is a snapshot whose outcome is not yet known.
    /// The constructor sets both hold arrays to empty arrays rather than null, and CurrentConfirmed
    /// starts true.
    /// </summary>
    private sealed class CompleteProfilePersistence
    {
        internal CompleteApplicationProfile Durable;
        internal string DurableSha256;
        internal long DurableAppearanceSequence;
        internal bool CurrentConfirmed = true;
        internal IDisposable[] DurableCoverHolds;
        internal ProfileSaveSnapshot Uncertain;
        internal string UncertainSha256;
        internal IDisposable[] UncertainHolds;
        internal string Detail;
        public CompleteProfilePersistence(CompleteApplicationProfile initial)
        {
            Durable = initial;
            DurableCoverHolds = [];
            UncertainHolds = [];
        }
    }

    /// <summary>
    /// Holds one in-flight cover save: its operation id, the profile before the save, the target
    /// snapshot and the normalized image. Held is the only field that is not readonly, so the held
    /// resources can be swapped after construction.
    /// </summary>
    private sealed class PendingCoverSave
    {
        internal readonly Guid Operation;
        internal readonly CompleteApplicationProfile Previous;
        internal readonly ProfileSaveSnapshot Target;
        internal readonly NormalizedProfileCover Image;
        internal IDisposable[] Held;
        public PendingCoverSave(Guid operation, CompleteApplicationProfile previous, ProfileSaveSnapshot target,
            NormalizedProfileCover image, IDisposable[] held)
        {
            Operation = operation;
            Previous = previous;
            Target = target;
            Image = image;
            Held = held;
        }
    }

    /// <summary>
    /// Groups a restoration status, a profile, its SHA-256 text and a detail message as one
    /// evidence value.
    /// </summary>
    private sealed record CompleteProfileEvidence(
        RestorationProfileStatus Status, CompleteApplicationProfile Profile, string Sha256, string Detail);

    /// <summary>
    /// For each field that has a value, calls Append with the field key, a getter and a `with`
    /// setter on OverlayStyle. Fields without a value are skipped. The same ref accumulator passes
    /// through every call, so replacements build up in the fixed order below. For example, fields
    /// with only TextRgb and BorderWidthDip set produce exactly two Append calls, TextRgb first.
    /// </summary>
    private static void ApplyAestheticReplacements(
        OverlayStyle styles, AppearanceAestheticFields fields, ref AppearanceAestheticReplacements replacements)
    {
        if (fields.FontFamily is { } fontFamily)
            Append(styles, AppearanceField.FontFamily, static value => value.FontFamily,
                static (value, replacement) => value with { FontFamily = replacement }, fontFamily, ref replacements);
        if (fields.FontSizeDip is { } fontSize)
            Append(styles, AppearanceField.FontSizeDip, static value => value.FontSizeDip,
                static (value, replacement) => value with { FontSizeDip = replacement }, fontSize, ref replacements);
        if (fields.FontWeight is { } fontWeight)
            Append(styles, AppearanceField.FontWeight, static value => value.FontWeight,
                static (value, replacement) => value with { FontWeight = replacement }, fontWeight, ref replacements);
        if (fields.TextRgb is { } text)
            Append(styles, AppearanceField.TextRgb, static value => value.TextRgb,
                static (value, replacement) => value with { TextRgb = replacement }, text, ref replacements);
        if (fields.SecondaryTextRgb is { } secondaryText)
            Append(styles, AppearanceField.SecondaryTextRgb, static value => value.SecondaryTextRgb,
                static (value, replacement) => value with { SecondaryTextRgb = replacement }, secondaryText, ref replacements);
        if (fields.BackgroundRgb is { } background)
            Append(styles, AppearanceField.BackgroundRgb, static value => value.BackgroundRgb,
                static (value, replacement) => value with { BackgroundRgb = replacement }, background, ref replacements);
        if (fields.BackgroundOpacity is { } backgroundOpacity)
            Append(styles, AppearanceField.BackgroundOpacity, static value => value.BackgroundOpacity,
                static (value, replacement) => value with { BackgroundOpacity = replacement }, backgroundOpacity, ref replacements);
        if (fields.AccentRgb is { } accent)
            Append(styles, AppearanceField.AccentRgb, static value => value.AccentRgb,
                static (value, replacement) => value with { AccentRgb = replacement }, accent, ref replacements);
        if (fields.BorderRgb is { } border)
            Append(styles, AppearanceField.BorderRgb, static value => value.BorderRgb,
                static (value, replacement) => value with { BorderRgb = replacement }, border, ref replacements);
        if (fields.BorderOpacity is { } borderOpacity)
            Append(styles, AppearanceField.BorderOpacity, static value => value.BorderOpacity,
                static (value, replacement) => value with { BorderOpacity = replacement }, borderOpacity, ref replacements);
        if (fields.BorderWidthDip is { } borderWidth)
            Append(styles, AppearanceField.BorderWidthDip, static value => value.BorderWidthDip,
                static (value, replacement) => value with { BorderWidthDip = replacement }, borderWidth, ref replacements);
        if (fields.CornerRadiusDip is { } corner)
            Append(styles, AppearanceField.CornerRadiusDip, static value => value.CornerRadiusDip,
                static (value, replacement) => value with { CornerRadiusDip = replacement }, corner, ref replacements);
    }

    /// <summary>
    /// Returns false when no page is active; otherwise compares ids.
    /// </summary>
    private bool MatchesActivePage(PageDocument page)
        => activePage is { } active && page.Id == active;

    private ProfileCompleteness Completeness(ProfileDocument profile)
        => Completeness(profile.Id);

    private Durability Durability(ProfileDocument profile)
        => saves[profile.Id].State;

    private ProfilePublicationState PublicationState(ProfileDocument profile)
        => profilePublication[profile.Id];

    /// <summary>
    /// The checks below run in order, and the first one that matches decides the result.
    /// </summary>
    private TriggerResult HandleTrigger(in InputHandlingContext context, in InputTargetResolution resolution)
    {
        NormalizedInput input = context.Input;
        RadialKeyObservation key = context.Key;
        InputTarget? target = resolution.DirectTarget;
        EarlyKeyboardCapture? early = context.EarlyInput;
        // During early keyboard capture, only position and hide-overlay targets get past this
        // point.
        if (early is not null && target is not PositionInputTarget and not HideOverlayInputTarget)
            return new(TriggerDisposition.Unbound);
        if (target is null) return new(TriggerDisposition.Unbound);
        // In Interaction mode, or while it is changing, only the toggle-interaction and
        // stop-playback global actions pass. Every other target reports InteractionDisabled
        // instead of Unbound.
        if (context.InteractionOnly || interactionState || interactionTransition)
        {
            if (target is not GlobalInputTarget { Action: GlobalAction.ToggleInteraction or
                    GlobalAction.StopPlayback })
                return new(TriggerDisposition.InteractionDisabled);
        }
        // While a radial is active, the key with the same scan code as the one that started it
        // does not fire slot or tactical targets. Global, navigation and hide targets still fire.
        if (radial is { } starting && input.ScanCode == starting.Start.Input.ScanCode && target is not GlobalInputTarget
            and not NavigationInputTarget and not HideOverlayInputTarget) return new(TriggerDisposition.Unbound);
        if (RadialBlocksKeyboardSlot && target is PositionInputTarget or IndependentInputTarget)
            return new(TriggerDisposition.Unbound);
        // Without early capture the position triggers at once; with it, a decision built on the
        // early capture is returned.
        if (target is PositionInputTarget position)
            return early is null ? TriggerPositionCore(position.Position, input.AcquiredTimestamp) :
                TriggerPositionDecision(position.Position, input.AcquiredTimestamp, early);
        if (target is IndependentInputTarget independent) return early is null ?
            TriggerSlot(independent.Slot) : TriggerSlotDecision(independent.Slot, early);
        if (target is GlobalInputTarget global)
        {
            switch (global.Action)
            {
                case GlobalAction.StopPlayback:
                    // Stop remains a playback command while hidden, without a live key owner.
                    StopPlaybackAsync();
                    return new(TriggerDisposition.Command) { PrincipalKeyConsumed = true };
                case GlobalAction.PushToTalk:
                    // Provider-oracle hardware input starts no recording and consumes no gaze.
                    return new(TriggerDisposition.Command);
                case GlobalAction.ToggleInteraction:
                    return early is null ? new(TriggerDisposition.Command)
                    { InteractionCompletion = ToggleOverlayInteractionLocked() } : new(TriggerDisposition.Unbound);
                case GlobalAction.ToggleActiveProfile:
                    return early is null ?
                        new(TriggerDisposition.Command) { ProfileToggle = new ProfileToggleIntent(InputContext) } :
                        new(TriggerDisposition.Unbound);
                default:
                    return new(TriggerDisposition.Unbound);
            }
        }
        if (target is HideOverlayInputTarget)
            return early is null ? DismissOnDemandOverlay() : early.AcceptHide();
        if (early is not null) return new(TriggerDisposition.Unbound);
        // A tactical hold reports Command only if BeginRadial returns true.
        if (target is TacticalHoldInputTarget)
            return new(BeginRadial(key) ? TriggerDisposition.Command : TriggerDisposition.Unbound);
        if (target is TacticalNavigationInputTarget) return NavigateTacticalPage(key);
        if (target is NavigationInputTarget) return NavigateOrdinaryPage();
        return new(TriggerDisposition.Unbound);
    }

    /// <summary>
    /// Projects each reviewed assignment into its identity fields plus the original binding. The
    /// result is lazy and is evaluated on enumeration.
    /// </summary>
    internal static IEnumerable<(Guid Profile, ReviewedAssignmentKind Kind, int? Position, Guid? Slot, Binding Original)>
        OriginalIdentities(IEnumerable<ReviewedAssignment> assignments) => assignments
            .Select(static assignment => (assignment.ProfileId, assignment.Kind, assignment.Position,
                assignment.SlotId, assignment.Binding));

    /// <summary>Applies only the recognized reviewed assignments. Unreviewed source differences remain source input.</summary>
    private ProfileDocument ApplyReviewedClosure(
        ProfileDocument source, IReadOnlyList<ReviewedAssignment> group)
    {
        // The source is first passed through BindingAssignments. Each assignment then clears a
        // binding only if the source still holds exactly the reviewed binding. For example, a
        // reviewed position 3 with binding B removes position 3 when PositionBindings[3] is B, and
        // leaves it when it is C.
        source = BindingAssignments(source);
        foreach (ReviewedAssignment assignment in group)
        {
            if (assignment.Kind == ReviewedAssignmentKind.Position)
            {
                if (assignment.Position is { } position
                    && source.PositionBindings.GetValueOrDefault(position) == assignment.Binding)
                    source = source with { PositionBindings = source.PositionBindings.Remove(position) };
            }
            else if (assignment.Kind == ReviewedAssignmentKind.PageNavigation
                && source.NextPageBinding == assignment.Binding) source = source with { NextPageBinding = null };
            else if (assignment.Kind == ReviewedAssignmentKind.HideOverlay && source.HideOverlayBinding == assignment.Binding)
                source = source with { HideOverlayBinding = null };
            else if (assignment.Kind == ReviewedAssignmentKind.TacticalHold
                && source.TacticalKeys?.Hold == assignment.Binding)
                source = source with { TacticalKeys = source.TacticalKeys with { Hold = null } };
            else if (assignment.Kind == ReviewedAssignmentKind.TacticalNavigation
                && source.TacticalKeys?.Navigation == assignment.Binding)
                source = source with { TacticalKeys = source.TacticalKeys with { Navigation = null } };
            else if (assignment.Kind == ReviewedAssignmentKind.IndependentSlot)
            {
                // Finds the first independent slot whose id and direct binding both match. The
                // index stays -1 if none does, and the document is then unchanged.
                var index = -1;
                for (var slotIndex = 0; slotIndex < source.IndependentSlots.Length; slotIndex++)
                {
                    if (source.IndependentSlots[slotIndex].Slot.Id == assignment.SlotId &&
                        source.IndependentSlots[slotIndex].DirectBinding == assignment.Binding)
                    {
                        index = slotIndex;
                        break;
                    }
                }

                if (index >= 0)
                    source = source with
                    {
                        IndependentSlots = source.IndependentSlots.SetItem(
                            index, source.IndependentSlots[index] with { DirectBinding = null })
                    };
            }
        }
        return source;
    }

    /// <summary>
    /// Compares the content against the detail recorded for the last settings write.
    /// </summary>
    private bool MatchesLastSettingsWrite(string content)
        => content == lastSettingsWrite.Detail;

    /// <summary>
    /// Adds a Blocking InvalidConfiguration diagnostic. The optional location, slot, variant and
    /// text arguments narrow where it points.
    /// </summary>
    private static void ImportProblem(ImmutableArray<ImportDiagnostic>.Builder issues,
        string detail, SlotLocation? location = null, Guid? slot = null, Guid? variant = null,
        PresentationText? text = null)
        => issues.Add(PortabilityResultPresentation.Diagnostic(new(
            ImportIssue.InvalidConfiguration, detail, ImportSeverity.Blocking, location, slot, variant), text));

    /// <summary>
    /// Adds a NonBlocking ConflictingAssignments diagnostic. The location is an IndependentLocation
    /// only when the assignment has a slot id. The PageNavigation, TacticalHold, TacticalNavigation
    /// and HideOverlay flags are set by comparing the assignment's Action label to fixed strings.
    /// </summary>
    private static void Conflict(BindingAssignment assignment, BindingAssignment other,
        ImmutableArray<ImportDiagnostic>.Builder issues)
        => issues.Add(PortabilityResultPresentation.Diagnostic(new ImportDiagnostic(
        ImportIssue.ConflictingAssignments,
        assignment.Action + " and " + other.Action +
        " use the same normalized binding. Clear or reassign the Profile binding manually; global controls are preserved.",
        ImportSeverity.NonBlocking, assignment.SlotId.HasValue ? new IndependentLocation() : null, assignment.SlotId)
        {
            Binding = assignment.Binding, Assignment = assignment.Action, ConflictingAssignment = other.Action,
            Position = assignment.Position, PageNavigation = assignment.Action == "Page navigation",
            TacticalHold = assignment.Action == "Tactical hold key",
            TacticalNavigation = assignment.Action == "Tactical next Page key",
            HideOverlay = assignment.Action == "Hide Overlay"
        }, "ImportRepair.Explanation.Conflict", PortabilityResultPresentation.For(assignment), PortabilityResultPresentation.For(other)));

    /// <summary>
    /// Variants must match in the same order, because SequenceEqual compares position by position.
    /// </summary>
    internal static bool ExactIndependentSlotMatch(SlotDocument x, SlotDocument y)
        => x.Id == y.Id && x.Label == y.Label && x.Mode == y.Mode && x.Defaults == y.Defaults &&
            x.Variants.SequenceEqual(y.Variants);

    /// <summary>
    /// Builds the reorder response from the canonical reason text, then attaches the full
    /// presentation text.
    /// </summary>
    private ReorderResult ReorderResult(ReorderDisposition disposition, PresentationText reason,
        long? accepted = null, in ReorderReplayRequest request = default)
        => WorkspaceMovePresentation.Attach(
            ReorderResponse(request.Intent, disposition, reason.Canonical, accepted), reason);

    /// <summary>
    /// Returns an empty list for a null profile or when ReorderMembers throws ArgumentException;
    /// other exceptions still propagate.
    /// </summary>
    private static ImmutableArray<Guid> SafeReorderMembers(ProfileDocument? profile,
        in ReorderReplayRequest request)
    {
        if (profile is null) return [];
        try
        {
            return ReorderMembers(profile, request.Intent.Collection);
        }
        catch (ArgumentException)
        {
            return [];
        }
    }

    /// <summary>
    /// Same rule applied to the working profile's content; an empty list when there is no working
    /// profile.
    /// </summary>
    private static ImmutableArray<Guid> SafeReorderMembers(ReorderCollection collection, in ProfileApplicationState state)
    {
        try
        {
            return state.Working is { } profile ? ReorderMembers(profile.Content, collection) : [];
        }
        catch (ArgumentException)
        {
            return [];
        }
    }

    /// <summary>
    /// Same as the overload above, for an unsaved workspace's working profile.
    /// </summary>
    private static ImmutableArray<Guid> SafeReorderMembers(ReorderCollection collection, in UnsavedWorkspace state)
    {
        try
        {
            return state.Working is { } profile ? ReorderMembers(profile.Content, collection) : [];
        }
        catch (ArgumentException)
        {
            return [];
        }
    }
}
