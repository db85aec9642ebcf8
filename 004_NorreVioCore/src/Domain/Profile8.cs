/*
 * Defines a format-8 profile that pairs the profile-7 content, appearance and cover with overlay
 * behavior settings, and validates it. Validation runs the profile-7 rules first, then variant
 * trims, then the behavior values. The first failure found is returned as a path-plus-message
 * diagnostic. Results are memoized per document instance, so repeated checks of the same record
 * reuse the stored diagnostic and presentation text. Tactical-mouse assessment only runs its
 * preference checks after structural validation passes, and the key-binding helpers classify
 * chords by modifier and scan code.
 */
namespace NorreVio.Core.Domain;

using NorreVio.Core.Contracts;

public sealed record ProfileBehavior(
    OverlayVisibility Visibility,
    long OnDemandTimeoutMilliseconds,
    bool TacticalMouseEnabled)
{
    public const long DefaultTimeoutMilliseconds = 3000;
    public const long MaxTimeoutMilliseconds = 922337203685477;
    /// <summary>
    /// Used by both factories below, so new and migrated profiles start visible, with the 3000 ms
    /// timeout and the tactical mouse off.
    /// </summary>
    public static ProfileBehavior Default { get; } = new(OverlayVisibility.AlwaysVisible, DefaultTimeoutMilliseconds, false);
}

public sealed record Profile8Document(ProfileDocument Content, ProfileAppearance Appearance, ProfileCoverReference Cover, ProfileBehavior Behavior)
{
    public const int FormatVersion = 8;
    public static Profile8Document Create(Guid profileId, Guid firstPageId, string name)
    {
        // Builds a fresh profile-7 document and reuses its parts, so the content, appearance and
        // cover rules match a new version-7 profile.
        var profile7 = Profile7Document.Create(profileId, firstPageId, name);
        return new(profile7.Content, profile7.Appearance, profile7.Cover, ProfileBehavior.Default);
    }

    public static Profile8Document FromProfile7(Profile7Document source)
    {
        // An invalid source throws ArgumentException carrying the profile-7 message. A valid one
        // gets its revision raised by one; checked arithmetic throws OverflowException instead of
        // wrapping when the revision is at its maximum.
        var diagnostic = Profile7Validation.Error(source);
        return diagnostic is null
            ? new(source.Content with { Revision = checked(source.Content.Revision + 1) }, source.Appearance, source.Cover, ProfileBehavior.Default)
            : throw new ArgumentException(diagnostic, nameof(source));
    }
}

/// <summary>
/// Path is "$" for root-level and profile-7 failures, or a dotted field path such as
/// "behavior.visibility".
/// </summary>
public sealed record Profile8Diagnostic(string Path, string Message);

public static class Profile8Validation
{
    private sealed record StructuralMemo(Profile8Diagnostic Diagnostic, PresentationText Presentation);

    /// <summary>
    /// The table keys on reference identity and does not keep profiles alive, so an equal but
    /// distinct record instance is validated again.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Profile8Document, StructuralMemo> structuralMemo = [];

    public static string? Error(Profile8Document profile) => Diagnostic(profile)?.Message;

    public static Profile8Diagnostic? Diagnostic(Profile8Document profile) =>
        Diagnostic(profile, out _);

    public static Profile8Diagnostic? Diagnostic(Profile8Document profile, out PresentationText presentation) =>
        StructuralDiagnostic(profile, out presentation);

    public static Profile8Diagnostic? StructuralDiagnostic(Profile8Document profile) =>
        StructuralDiagnostic(profile, out _);

    public static Profile8Diagnostic? StructuralDiagnostic(Profile8Document profile, out PresentationText presentation)
    {
        // A null profile bypasses the memo because the table cannot key on null. AddOrUpdate
        // overwrites an entry that another caller stored in the meantime.
        if (profile is not null && structuralMemo.TryGetValue(profile, out var memo)) { presentation = memo.Presentation; return memo.Diagnostic; }
        var diagnostic = ComputeStructuralDiagnostic(profile, out presentation);
        if (profile is not null) structuralMemo.AddOrUpdate(profile, new(diagnostic, presentation));
        return diagnostic;
    }

    private static Profile8Diagnostic? ComputeStructuralDiagnostic(Profile8Document profile, out PresentationText presentation)
    {
        // This assignment keeps the out parameter assigned on every path. When all checks pass, it
        // holds whatever the profile-7 check produced.
        presentation = null!;
        if (profile is null) return new("$", ConfigurationValidation.Detail("Validation.Profile8Required", "Profile8 is required.", out presentation));
        // Rebuilds a profile-7 document from the three shared parts so the older rules apply
        // unchanged. Any failure is reported at path "$".
        var profile7 = Profile7Validation.Error(new(profile.Content, profile.Appearance, profile.Cover), out presentation);
        if (profile7 is not null) return new("$", profile7);
        // Scans every variant of every slot; the first malformed trim ends validation.
        if (SlotOwnership.EnumerateSlots(profile.Content).SelectMany(s => s.Item2.Variants)
            .Any(v => v.Settings.Trim is { IsWellFormed: false }))
            return new("variantTrims", ConfigurationValidation.Detail("Validation.Trim", "Trim requires nonnegative start and a later exclusive end frame.", out presentation));
        var behavior = profile.Behavior;
        if (behavior is null) return new("behavior", ConfigurationValidation.Detail("Validation.BehaviorRequired", "Profile8 Behavior is required.", out presentation));
        // Catches integers cast to the enum that match no declared member.
        if (!Enum.IsDefined(behavior.Visibility)) return new("behavior.visibility", ConfigurationValidation.Detail("Validation.Visibility", "Unknown Overlay visibility.", out presentation));
        var timeout = behavior.OnDemandTimeoutMilliseconds;
        // Both bounds are inclusive: 0 and negative values fail, 1 and 3000 pass.
        if (timeout < 1 || timeout > ProfileBehavior.MaxTimeoutMilliseconds)
            return new("behavior.onDemandTimeoutMilliseconds", ConfigurationValidation.Detail("Validation.Timeout", "On Demand timeout must be whole milliseconds in [1,922337203685477] (technical TimeSpan limit).", out presentation));
        return null;
    }

    public static TacticalMouseConfiguration AssessTacticalMouse(Profile8Document profile)
    {
        var diagnostic = StructuralDiagnostic(profile);
        // Diagnostic is non-null only for the InvalidProfile status.
        return diagnostic is null ? AssessValidConfiguration(profile) : new(TacticalMouseConfigurationStatus.InvalidProfile, diagnostic);
    }

    private static TacticalMouseConfiguration AssessValidConfiguration(Profile8Document profile)
    {
        // The checks run in order and the first failing one decides the status. For example, with
        // the preference on and the Tactical style but AlwaysVisible, the result is
        // DormantVisibility.
        if (!profile.Behavior.TacticalMouseEnabled) return new(TacticalMouseConfigurationStatus.PreferenceOff, null);
        if (profile.Appearance.SelectedStyle != OverlayStyle.Tactical) return new(TacticalMouseConfigurationStatus.DormantStyle, null);
        if (profile.Behavior.Visibility != OverlayVisibility.OnDemand) return new(TacticalMouseConfigurationStatus.DormantVisibility, null);
        if (profile.Content.Pages.IsEmpty) return new(TacticalMouseConfigurationStatus.DormantNoPages, null);
        var keys = OverlayKeyBindings.Tactical(profile.Content);
        // Both the hold and navigation bindings must exist.
        if (keys.Hold is null || keys.Navigation is null) return new(TacticalMouseConfigurationStatus.DormantNoPageBinding, null);
        return new(TacticalMouseConfigurationStatus.ConfigurationEligible, null);
    }

    public static bool EligiblePageChord(Binding? chord)
    {
        // The modifier must equal exactly one of these four values; None or any other value fails.
        var valid = chord is not null && chord.Modifiers is Modifiers.Control or Modifiers.Shift or Modifiers.Alt or Modifiers.Windows;
        // The low byte must be nonzero and the high byte 0 or 0xe0, or the code must be exactly
        // 0xe145. For example, 0x1e passes, but 0x1e01 fails because its high byte is 0x1e.
        if (valid) valid = ((chord!.ScanCode & 0xff) != 0 && chord.ScanCode >> 8 is 0 or 0xe0) || chord.ScanCode == 0xe145;
        // These specific scan codes are refused even when the earlier checks pass.
        if (valid)
            valid = chord!.ScanCode switch
            {
                0x1d or 0x2a or 0x36 or 0x38 or 0xe01d or 0xe038 or 0xe05b or 0xe05c => false,
                _ => true
            };
        return valid;
    }

    /// <summary>
    /// Reuses the chord rules by pretending Control is held, so an unmodified key qualifies exactly
    /// when its scan code would be eligible in a chord.
    /// </summary>
    public static bool OrdinaryKey(Binding key) =>
        key.Modifiers == Modifiers.None
        && EligiblePageChord(key with { Modifiers = Modifiers.Control });
}

public sealed record TacticalMouseConfiguration(TacticalMouseConfigurationStatus Status, Profile8Diagnostic? Diagnostic);

public sealed record PreferredMonitor(string DevicePath);
