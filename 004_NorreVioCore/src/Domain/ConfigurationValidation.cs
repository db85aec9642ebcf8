/*
 * Validates application settings and profile documents, returning a readable error message (null
 * when valid) and, for profiles, an optional presentation text key. A profile check runs
 * StructuralError first: it reuses a per-profile cached result or runs ComputeStructuralError,
 * which checks profile, page, slot, variant, binding and tactical-key shape before calling
 * BindingConflicts. ProcessingError runs only when the structural check passes. BindingConflicts
 * gathers every binding the profile assigns, pairs exact duplicates with each other and with the
 * global settings bindings, and separately pairs the tactical hold key with bindings it overlaps.
 * Error(ApplicationSettings) checks scalar fields and the global binding table, then
 * PreferenceError, then Settings3Validation.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;

namespace NorreVio.Core.Domain;

public static partial class ConfigurationValidation
{
    /// <summary>
    /// Keyed weakly by profile instance, so an entry does not keep its profile alive; each entry
    /// also records the settings object it was computed against.
    /// </summary>
    static readonly ConditionalWeakTable<ProfileDocument, StructuralErrorMemo> structuralErrorMemo = new();

    /// <summary>
    /// Public entry point: conflicts carry plain assignments without presentation wrapping.
    /// </summary>
    public static ImmutableArray<BindingConflict> BindingConflicts(ProfileDocument profile, ApplicationSettings settings) =>
        BindingConflicts(profile, settings, includePresentation: false);
    /// <summary>
    /// Builds one flat list of profile assignments, then reports exact-binding duplicates and
    /// global clashes per group, and finally hold-key overlaps; the result may contain the same
    /// pair more than once if both passes match it.
    /// </summary>
    internal static ImmutableArray<BindingConflict> BindingConflicts(ProfileDocument profile, ApplicationSettings settings, bool includePresentation)
    {
        // With includePresentation false the assignment is returned untouched, so key and argument
        // are ignored.
        BindingAssignment Presented(BindingAssignment result, string key, object? argument = null) =>
            includePresentation
                ? argument is null
                    ? Contracts.PortabilityResultPresentation.Assignment(result, key)
                    : Contracts.PortabilityResultPresentation.Assignment(result, key, argument)
                : result;
        // Labels the global action as "Global " plus the enum name; the four known actions get a
        // text key, and any other value falls back to its raw name.
        BindingAssignment Global(KeyValuePair<GlobalAction, Binding> global) =>
            Presented(new BindingAssignment("Global " + global.Key, global.Value),
                "Bindings.Owner.Global",
                global.Key switch
                {
                    GlobalAction.StopPlayback => Contracts.PresentationText.Text("Bindings.Global.StopPlayback", global.Key.ToString()),
                    GlobalAction.PushToTalk => Contracts.PresentationText.Text("Settings.Voice.PushToTalk", global.Key.ToString()),
                    GlobalAction.ToggleInteraction => Contracts.PresentationText.Text("Bindings.Global.ToggleInteraction", global.Key.ToString()),
                    GlobalAction.ToggleActiveProfile => Contracts.PresentationText.Text("Bindings.Global.ToggleActiveProfile", global.Key.ToString()),
                    _ => Contracts.PresentationText.Raw(global.Key.ToString())
                });
        // The Tactical next Page key may share the conventional Next Page binding: both advance the Page.
        static bool canonical(BindingAssignment tactical, BindingAssignment page) =>
            tactical.Action == "Tactical next Page key" && page.Action == "Page navigation";
        // Position assignments carry their position number so callers can trace a conflict back to
        // its source.
        var assignments = profile.PositionBindings.Select(p => Presented(
            new BindingAssignment("Position " + p.Key, p.Value, Position: p.Key),
            "Bindings.Owner.Position",
            p.Key)).ToList();
        if (profile.NextPageBinding is { } next) assignments.Add(Presented(new BindingAssignment("Page navigation", next),
            "Bindings.Owner.PageNavigation"));
        if (profile.HideOverlayBinding is { } hide) assignments.Add(
            Presented(new BindingAssignment("Hide Overlay", hide), "Workspace.Binding.HideOverlay"));
        // Only slots with a direct binding take part; a null DirectBinding is never a conflict.
        assignments.AddRange(profile.IndependentSlots.Where(s => s.DirectBinding is not null).Select(s =>
            Presented(new BindingAssignment("Independent Slot '" + s.Slot.Label + "'", s.DirectBinding!, SlotId: s.Slot.Id),
                "Bindings.Owner.IndependentSlot", s.Slot.Label)));
        // TacticalKeys is optional, so both keys may be null independently.
        var held = profile.TacticalKeys?.Hold;
        var navigation = profile.TacticalKeys?.Navigation;
        if (held is not null) assignments.Add(Presented(new BindingAssignment("Tactical hold key", held),
            "Bindings.Owner.TacticalHold"));
        if (navigation is not null) assignments.Add(Presented(new BindingAssignment("Tactical next Page key", navigation),
            "Bindings.Owner.TacticalNavigation"));
        var conflicts = ImmutableArray.CreateBuilder<BindingConflict>();
        // Grouping uses Binding equality, so only identical bindings pair here; near matches for
        // the hold key are found by the OverlayKeyBindings pass below.
        foreach (var group in assignments.GroupBy(a => a.Binding))
        {
            var local = group.ToArray();
            // Each unordered pair is reported once: a group of 3 yields 3 conflicts, less any Page
            // navigation and Tactical next Page pair, which is exempt in either order.
            for (int i = 0; i < local.Length; i++)
                for (int j = i + 1; j < local.Length; j++)
                    if (!canonical(local[i], local[j]) && !canonical(local[j], local[i]))
                        conflicts.Add(new(local[i], local[j]));
            // Each global binding equal to the group's binding conflicts with every member: a
            // group of 2 plus one matching global gives 2 conflicts.
            foreach (var global in settings.Bindings.Where(g => g.Value == group.Key))
                foreach (var member in group)
                    conflicts.Add(new(member, Global(global)));
        }
        held = profile.TacticalKeys?.Hold;
        // The `!=` tests skip bindings already equal to the hold key, including the hold key's own
        // assignment, so only overlaps that are not exact duplicates are added.
        if (held is not null)
        {
            foreach (var assignment in assignments.Where(a => a.Binding != held && OverlayKeyBindings.SameHeldKey(held, a.Binding)))
                conflicts.Add(new(Presented(new BindingAssignment("Tactical hold key", held), "Bindings.Owner.TacticalHold"), assignment));
            foreach (var global in settings.Bindings.Where(g => g.Value != held && OverlayKeyBindings.ConflictsWithGlobal(held, g.Value)))
                conflicts.Add(new(Presented(new BindingAssignment("Tactical hold key", held),
                    "Bindings.Owner.TacticalHold"), Global(global)));
        }
        return conflicts.ToImmutable();
    }
    /// <summary>
    /// Revision must be non-negative, MasterGain finite and non-negative, Voice a defined value,
    /// and every global binding a defined action with a valid, distinct binding; any failure here
    /// gives the generic message before the preference checks run.
    /// </summary>
    public static string? Error(ApplicationSettings settings) =>
        settings.Revision >= 0 && float.IsFinite(settings.MasterGain) && settings.MasterGain >= 0 &&
            Enum.IsDefined(settings.Voice) && settings.Bindings is not null &&
            !settings.Bindings.Any(b => !Enum.IsDefined(b.Key) || b.Value is null || !Valid(b.Value)) &&
            settings.Bindings.Values.Distinct().Count() == settings.Bindings.Count
                ? PreferenceError(settings) ?? Settings3Validation.Error(settings)
                : "Invalid Application Settings.";
    /// <summary>
    /// An endpoint value must be non-blank, untrimmed-equal, free of control characters and
    /// well-formed UTF-16.
    /// </summary>
    public static bool Valid(EndpointIdentity? endpoint)
    {
        if (endpoint is not { Value: { } value } || string.IsNullOrWhiteSpace(value) || value != value.Trim() ||
            value.Any(char.IsControl))
            return false;
        for (int i = 0; i < value.Length; i++)
        {
            if (char.IsHighSurrogate(value[i]))
            {
                // The pre-increment consumes the low surrogate, so a valid pair advances two
                // chars; a high surrogate at the end, or one followed by a non-low char, fails.
                if (i + 1 >= value.Length || !char.IsLowSurrogate(value[++i]))
                    return false;
            }
            else if (char.IsLowSurrogate(value[i]))
                return false;
        }
        return true;
    }
    static string? PreferenceError(ApplicationSettings settings)
    {
        var local = settings.LocalOutput;
        // WindowsDefault must have no endpoint; any other defined mode needs a valid endpoint.
        if (local is null || !Enum.IsDefined(local.Mode) || (local.Mode == LocalOutputMode.WindowsDefault
            ? local.Endpoint is not null : !Valid(local.Endpoint)))
            return "Local output requires WindowsDefault without an identity, or SpecificEndpoint with an exact identity.";
        // IsDefault is tested first because enumerating a default ImmutableArray throws.
        if (settings.TransmissionEndpoints.IsDefault || settings.TransmissionEndpoints.Any(e => !Valid(e)))
            return "Transmission selection requires an initialized collection of exact endpoint identities.";
        // Duplicates are compared ordinally, so values differing only in case count as distinct.
        if (settings.TransmissionEndpoints.Select(e => e.Value).Distinct(StringComparer.Ordinal).Count() != settings.TransmissionEndpoints.Length)
            return "Duplicate transmission endpoint identity.";
        // An unset recording input is allowed; a set one must pass Valid.
        return settings.RecordingInput is null || Valid(settings.RecordingInput)
            ? null
            : "Recording input requires an exact endpoint identity or an unset preference.";
    }
    /// <summary>
    /// Scan code must be in 1..65535, and any modifier bit other than Alt, Control, Shift or
    /// Windows fails.
    /// </summary>
    public static bool Valid(Binding? binding) =>
        binding is { ScanCode: > 0 and <= ushort.MaxValue, Modifiers: { } modifiers } &&
        (modifiers & ~(Modifiers.Alt | Modifiers.Control | Modifiers.Shift | Modifiers.Windows)) == 0;
    /// <summary>
    /// Pitch may be any finite value; gain must be non-negative and speed strictly positive.
    /// </summary>
    public static bool Valid(ProcessingSettings value) => float.IsFinite(value.Gain) && value.Gain >= 0 &&
        float.IsFinite(value.PitchSemitones) && float.IsFinite(value.Speed) && value.Speed > 0;
    /// <summary>
    /// Pairs the message with a presentation key whose argument is the same canonical text, and
    /// returns that text as the error.
    /// </summary>
    internal static string Detail(string key, string canonical, out Contracts.PresentationText? presentation)
    {
        presentation = Contracts.PresentationText.Text(key, canonical);
        return canonical;
    }
    public static string? ProcessingError(ProfileProcessing value) => ProcessingError(value, out _);
    public static string? ProcessingError(ProfileProcessing value, out Contracts.PresentationText? presentation)
    {
        presentation = null;
        // Profile-level processing has no gain, so only pitch and speed are checked.
        return float.IsFinite(value.PitchSemitones) && float.IsFinite(value.Speed) && value.Speed > 0
            ? null
            : Detail("Validation.Processing", "Profile Pitch must be finite semitones; Playback Speed must be finite and greater than zero.", out presentation);
    }
    public static string? Error(ProfileDocument profile, ApplicationSettings settings) =>
        Error(profile, settings, out _);
    /// <summary>
    /// Because `??` short-circuits, ProcessingError runs and overwrites presentation only when the
    /// structural check returned null.
    /// </summary>
    public static string? Error(ProfileDocument profile, ApplicationSettings settings,
        out Contracts.PresentationText? presentation) =>
        StructuralError(profile, settings, out presentation) ??
        ProcessingError(profile.Processing, out presentation);
    public static string? StructuralError(ProfileDocument profile, ApplicationSettings settings) =>
        StructuralError(profile, settings, out _);
    public static string? StructuralError(ProfileDocument profile, ApplicationSettings settings,
        out Contracts.PresentationText? presentation)
    {
        // A cache hit needs the very same settings object; another instance, even with equal
        // contents, recomputes and replaces the entry.
        if (profile is not null && settings is not null && structuralErrorMemo.TryGetValue(profile, out var cached) &&
            ReferenceEquals(cached.Settings, settings))
        {
            presentation = cached.Presentation;
            return cached.Error;
        }

        var result = ComputeStructuralError(profile, settings, out presentation);
        // Null inputs are never cached.
        if (profile is not null && settings is not null)
            structuralErrorMemo.AddOrUpdate(profile, new StructuralErrorMemo(settings, result, presentation));
        return result;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure's message wins, so a bad page is reported
    /// before any binding problem.
    /// </summary>
    static string? ComputeStructuralError(ProfileDocument profile, ApplicationSettings settings,
        out Contracts.PresentationText? presentation)
    {
        presentation = null;
        if (profile is null || profile.Id == Guid.Empty || profile.Revision < 0 || !Enum.IsDefined(profile.Policy) ||
            string.IsNullOrWhiteSpace(profile.Name) || profile.Pages.IsDefault ||
            profile.IndependentSlots.IsDefault || profile.PositionBindings is null || profile.Processing is null)
            return Detail("Validation.ProfileShape", "A Profile requires an identity, name and initialized Pages and Independent Slots.", out presentation);
        // One set holds the profile, page, slot and variant ids, so a GUID reused anywhere across
        // them fails: a slot sharing its page's id fails the slot check.
        var ids = new HashSet<Guid> { profile.Id };
        foreach (var page in profile.Pages)
            if (page is null || page.Id == Guid.Empty || !ids.Add(page.Id) || string.IsNullOrWhiteSpace(page.Name) ||
                page.Slots.IsDefault)
                return Detail("Validation.PageShape", "Invalid Page identity, name or Slots.", out presentation);
        // A null member or slot fails; a missing direct binding is allowed, but a present one must
        // be valid.
        if (profile.IndependentSlots.Any(member => member?.Slot is null || member.DirectBinding is { } binding && !Valid(binding)))
            return Detail("Validation.IndependentShape", "Invalid Independent Slot or binding.", out presentation);
        foreach (var (_, slot) in SlotOwnership.EnumerateSlots(profile))
        {
            // Slot default gain must be finite and non-negative, and Variants must be initialized.
            if (slot is null || slot.Id == Guid.Empty || !ids.Add(slot.Id) || string.IsNullOrWhiteSpace(slot.Label) ||
                !Enum.IsDefined(slot.Mode) || slot.Defaults is null ||
                !float.IsFinite(slot.Defaults.Gain) || slot.Defaults.Gain < 0 || slot.Variants.IsDefault)
                return Detail("Validation.SlotShape", "Invalid Slot.", out presentation);
            foreach (var variant in slot.Variants)
                if (variant is null || variant.Id == Guid.Empty || !ids.Add(variant.Id) || string.IsNullOrWhiteSpace(variant.Label) ||
                    variant.Asset is null || string.IsNullOrWhiteSpace(variant.Asset.Path) || variant.Asset.Revision <= 0 ||
                    variant.Asset.IsManaged && !variant.Asset.IsValidManagedReference(profile.Id) ||
                    variant.Settings is null || !Valid(variant.Settings.Resolve(slot.Defaults, new ProfileProcessing(0, 1))))
                    return Detail("Validation.VariantShape", "Invalid Variant configuration.", out presentation);
        }
        // Position numbers start at 1; a null or invalid binding for any position fails.
        if (profile.PositionBindings.Any(x => x.Key < 1 || x.Value is null || !Valid(x.Value)) ||
            profile.NextPageBinding is not null && !Valid(profile.NextPageBinding) ||
            profile.HideOverlayBinding is not null && !Valid(profile.HideOverlayBinding))
            return Detail("Validation.BindingShape", "Invalid binding.", out presentation);
        // The hold key is checked by OverlayKeyBindings.HeldKey and the navigation key by
        // Profile8Validation.OrdinaryKey; either may be absent.
        if (profile.TacticalKeys is { } tactical && (
            tactical.Hold is { } heldKey && !OverlayKeyBindings.HeldKey(heldKey) ||
            tactical.Navigation is { } navigationKey && !Profile8Validation.OrdinaryKey(navigationKey)))
            return Detail("Validation.TacticalKeys", "Hold to open requires one key; Next Page requires one ordinary key without modifiers.", out presentation);
        // Any conflict, including one against a global binding, fails here, and the global table
        // is checked for duplicates again without relying on Error(settings).
        return BindingConflicts(profile, settings).IsEmpty && settings.Bindings.Values.Distinct().Count() == settings.Bindings.Count
            ? null
            : Detail("Validation.DuplicateBinding", "Exact duplicate binding; use reviewed global takeover for Profile conflicts.", out presentation);
    }
    /// <summary>
    /// Position and SlotId are set only for position and Independent Slot assignments respectively.
    /// </summary>
    public sealed record BindingAssignment(string Action, Binding Binding, int? Position = null, Guid? SlotId = null);
    public sealed record BindingConflict(BindingAssignment Assignment, BindingAssignment Other);
    /// <summary>
    /// Caches the error and presentation together with the settings instance they were computed
    /// against.
    /// </summary>
    private sealed record StructuralErrorMemo(ApplicationSettings Settings, string? Error,
        Contracts.PresentationText? Presentation);
}
