/*
 * Turns import diagnostics and located authoring issues into text for Studio, in two forms:
 * finished English strings, and display objects (localization keys, repair text or presentation
 * text) that are rendered elsewhere. Import findings are matched on their issue code, then on
 * prefixes or substrings of their detail text, and otherwise fall back to a per-category summary.
 * Authoring issues for one profile are filtered to what still applies, deduplicated and grouped.
 * Each group carries a counted summary and a body that joins each issue's label, explanation and
 * technical lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Localization;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// Holds no state. The English-string methods and their display counterparts mostly check the same
/// cases in the same order, so a case added to one usually needs a matching change in its twin for
/// the two outputs to agree.
/// </summary>
public static class StudioDiagnosticProjection
{
    /// <summary>
    /// Produces one of three kinds of object: a PresentationTextDisplay, localized repair text from
    /// ImportRepairText.T, or the raw detail string for configuration findings. Switch arms are
    /// tried top-down, so the timeout-prefix arm must stay above the general InvalidConfiguration
    /// arm. Detail "$: name too long" becomes "name too long", and detail without that prefix is
    /// returned whole. The conflict arm's when clause covers both BindingConflict and
    /// ConflictingAssignments. If either assignment is null, the issue falls to the default and
    /// gets the shortcut-repair summary.
    /// </summary>
    internal static object ImportExplanationDisplay(ImportDiagnostic issue)
    {
        // A portability presentation takes priority over every code-based arm, and the null check
        // keeps a successful TryFor with no text from producing an empty display. The audio arm's
        // when clause joins both substring tests with ||, and both tests ignore case. So any
        // EffectiveAudioInvalid detail that mentions "10 seconds" gets the duration explanation.
        if (PortabilityResultPresentation.TryFor(issue, out PresentationText p) && p is not null) return new PresentationTextDisplay(p);
        return issue.Code switch
        {
            ImportIssue.InvalidConfiguration when issue.Detail.StartsWith("behavior.onDemandTimeoutMilliseconds:", StringComparison.Ordinal)
                => ImportRepairText.T("Explanation.Timeout"),
            ImportIssue.InvalidConfiguration => issue.Detail.StartsWith("$: ", StringComparison.Ordinal) ? issue.Detail[3..] : issue.Detail,
            ImportIssue.BindingConflict or ImportIssue.ConflictingAssignments when issue.Assignment is not null && issue.ConflictingAssignment is not null
                => ImportRepairText.T("Explanation.Conflict", issue.Assignment, issue.ConflictingAssignment),
            ImportIssue.InvalidBinding => ImportRepairText.T("Explanation.Binding", (object?)issue.Assignment ?? ImportRepairText.T("Explanation.Shortcut")),
            ImportIssue.EffectiveAudioInvalid when issue.Detail.Contains("gameplay permits at most", StringComparison.OrdinalIgnoreCase)
                || issue.Detail.Contains("10 seconds", StringComparison.OrdinalIgnoreCase) => ImportRepairText.T("Explanation.Duration"),
            _ => ImportSummaryDisplay(issue.Code),
        };
    }
    /// <summary>
    /// Several codes share one key; storage, version and limit codes each collapse into a single
    /// message. Any code not listed gets "Explanation.Invalid". The keys follow the same grouping
    /// as the English ImportSummary.
    /// </summary>
    internal static object ImportSummaryDisplay(ImportIssue code) => ImportRepairText.T(code switch
    {
        ImportIssue.AssetMissing => "Explanation.AssetMissing",
        ImportIssue.AssetInvalid => "Explanation.AssetInvalid",
        ImportIssue.EffectiveAudioInvalid => "Explanation.Audio",
        ImportIssue.InvalidConfiguration => "Explanation.Configuration",
        ImportIssue.InvalidBinding or ImportIssue.BindingConflict or ImportIssue.ConflictingAssignments => "Explanation.ShortcutRepair",
        ImportIssue.DurabilityUnknown => "Explanation.Interrupted",
        ImportIssue.Changed or ImportIssue.CandidateChanged => "Explanation.Changed",
        ImportIssue.OperationCanceled => "Explanation.Cancelled",
        ImportIssue.AttemptResidue => "Explanation.Retained",
        ImportIssue.UnsupportedCover => "Explanation.CoverOmitted",
        ImportIssue.StorageFailure or ImportIssue.ProfileStorageUnavailable or ImportIssue.UnavailableApplicationStore => "Explanation.Storage",
        ImportIssue.UnsupportedFormat or ImportIssue.VersionUnsupported or ImportIssue.UnsupportedSchemaVersion or ImportIssue.UnsupportedManifestVersion or ImportIssue.UnsupportedCvoVersion or ImportIssue.ProfileFormatUnsupported => "Explanation.Unsupported",
        ImportIssue.ResourceLimitExceeded or ImportIssue.Limit or ImportIssue.MetadataLimit or ImportIssue.PackageTooLarge => "Explanation.Limit",
        _ => "Explanation.Invalid",
    });
    /// <summary>Human problem text for a validation finding, never a replacement value.</summary>
    public static string ImportExplanation(ImportDiagnostic issue) => issue.Code switch
    {
        ImportIssue.InvalidConfiguration when issue.Detail.StartsWith("behavior.onDemandTimeoutMilliseconds:", StringComparison.Ordinal) => "On Demand timeout must be greater than zero, with millisecond precision. Enter the time in seconds.",
        ImportIssue.InvalidConfiguration => issue.Detail.StartsWith("$: ", StringComparison.Ordinal) ? issue.Detail[3..] : issue.Detail,
        ImportIssue.BindingConflict or ImportIssue.ConflictingAssignments when issue.Assignment is not null && issue.ConflictingAssignment is not null => $"{issue.Assignment} and {issue.ConflictingAssignment} use the same shortcut. Clear the affected Profile binding here, then choose a new shortcut in Studio.",
        ImportIssue.InvalidBinding => $"{issue.Assignment ?? "This shortcut"} is not supported. Clear it here, then choose a new shortcut in Studio.",
        ImportIssue.EffectiveAudioInvalid when issue.Detail.Contains("gameplay permits at most", StringComparison.OrdinalIgnoreCase)
            || issue.Detail.Contains("10 seconds", StringComparison.OrdinalIgnoreCase) => "This audio exceeds the 10-second Gameplay limit at the current Playback Speed. Increase Speed or replace the affected WAV; the original audio is preserved.",
        _ => ImportSummary(issue.Code),
    };

    /// <summary>
    /// Names the repair field only for InvalidConfiguration findings, by a case-sensitive ordinal
    /// prefix match on the detail. For example, "Slot gain: out of range" yields "Slot gain", and
    /// the timeout prefix yields the seconds-based label. A null issue, any other code, or an
    /// unrecognised prefix all give null, so callers must handle that case.
    /// </summary>
    public static string? ImportRepairField(ImportDiagnostic? issue)
        => issue is null || issue.Code != ImportIssue.InvalidConfiguration ? null : issue.Detail switch
        {
            var d when d.StartsWith("behavior.onDemandTimeoutMilliseconds:", StringComparison.Ordinal) => "On Demand timeout (seconds)",
            var d when d.StartsWith("Profile name", StringComparison.Ordinal) => "Profile name",
            var d when d.StartsWith("Profile Pitch", StringComparison.Ordinal) => "Pitch",
            var d when d.StartsWith("Profile Playback Speed", StringComparison.Ordinal) => "Speed",
            var d when d.StartsWith("Page name", StringComparison.Ordinal) => "Page name",
            var d when d.StartsWith("Slot label", StringComparison.Ordinal) => "Slot label",
            var d when d.StartsWith("Slot gain", StringComparison.Ordinal) => "Slot gain",
            var d when d.StartsWith("Variant label", StringComparison.Ordinal) => "Variant label",
            var d when d.StartsWith("Variant gain", StringComparison.Ordinal) => "Variant gain",
            _ => null,
        };

    /// <summary>Category-only text; privacy and paths never enter Studio UI.</summary>
    public static string ImportSummary(ImportIssue code) => code switch
    {
        ImportIssue.AssetMissing => "Required audio is missing. Select the affected item and Replace WAV.",
        ImportIssue.AssetInvalid => "Required audio could not be validated. Select the affected item and Replace WAV.",
        ImportIssue.EffectiveAudioInvalid => "Audio cannot use the imported processing settings. Review Pitch and Speed or replace the affected audio.",
        ImportIssue.InvalidConfiguration => "A Profile setting needs correction. Select the problem and apply a repair.",
        ImportIssue.InvalidBinding or ImportIssue.BindingConflict or ImportIssue.ConflictingAssignments => "A shortcut needs correction. Select the problem and clear or repair its binding.",
        ImportIssue.DurabilityUnknown => "This operation was interrupted. NorreVio checks its result automatically.",
        ImportIssue.Changed or ImportIssue.CandidateChanged => "The source changed. Choose the current file and try again.",
        ImportIssue.OperationCanceled => "The operation was cancelled.",
        ImportIssue.AttemptResidue => "NorreVio has kept the operation files while finishing its checks.",
        ImportIssue.UnsupportedCover => "The exported copy does not include a cover.",
        ImportIssue.StorageFailure or ImportIssue.ProfileStorageUnavailable or ImportIssue.UnavailableApplicationStore => "The operation could not be saved. Check the destination and retry.",
        ImportIssue.UnsupportedFormat or ImportIssue.VersionUnsupported or ImportIssue.UnsupportedSchemaVersion or ImportIssue.UnsupportedManifestVersion or ImportIssue.UnsupportedCvoVersion or ImportIssue.ProfileFormatUnsupported => "This content format is not supported by this version.",
        ImportIssue.ResourceLimitExceeded or ImportIssue.Limit or ImportIssue.MetadataLimit or ImportIssue.PackageTooLarge => "The import exceeds a supported content limit. Choose a smaller Profile export.",
        _ => "The import file could not be validated. Choose a valid NorreVio Profile export.",
    };

    /// <summary>
    /// Keeps an issue only when it belongs to this profile and either matches the current revision
    /// or concerns profile publication, so publication issues survive a revision change. A
    /// variant-scoped issue is kept only when its slot still resolves, that slot still holds the
    /// variant, and any recorded asset still equals the variant's asset. This drops issues about
    /// removed variants or replaced audio. Distinct uses the issue type's own equality. Groups are
    /// keyed by code, severity and asset failure. The group id joins the profile id in N format (32
    /// hex digits, no hyphens) with the code and asset failure. Each issue's block is separated by
    /// a blank line. Groups are sorted by descending severity, and LINQ's stable ordering keeps
    /// groups of equal severity in first-seen order.
    /// </summary>
    public static IReadOnlyList<StudioIssueGroup> Group(ProfileDocument profile, IEnumerable<LocatedAuthoringIssue> issues)
        => issues.Where(i => i.ProfileId == profile.Id && (i.ProfileRevision == profile.Revision || i.Field == AuthoringField.ProfilePublication) &&
            (i.VariantId is null || (i.Slot is not null && NorreVio.Core.Domain.SlotOwnership.FindSlot(profile, i.Slot) is { } current && current.Variants.Any(v => v.Id == i.VariantId && (i.Asset is null || v.Asset == i.Asset)))))
            .Distinct().GroupBy(i => (i.Code, i.Severity, i.AssetFailure)).Select(g => new StudioIssueGroup($"{profile.Id:N}-{g.Key.Code}-{g.Key.AssetFailure}", Summary(g.Key.Code, g.Count()), g.Key.Severity, g.ToArray(), string.Join("\n\n", g.Select(i => $"{Label(profile, i)}\n{Explanation(i)}\n{Technical(i)}"))))
            .OrderByDescending(g => g.Severity).ToArray();
    /// <summary>
    /// The count appears in the text only for the first three codes; the rest ignore it. Only
    /// exactly 1 is singular. Count 3 gives "3 Variants exceed the gameplay duration limit", and
    /// count 0 also takes the plural form. The default of 1 lets Explanation reuse this for a
    /// single issue.
    /// </summary>
    public static string Summary(AuthoringIssueCode code, int count = 1) => code switch
    {
        AuthoringIssueCode.GameplayDurationExceeded => count == 1 ? "1 Variant exceeds the gameplay duration limit" : $"{count} Variants exceed the gameplay duration limit",
        AuthoringIssueCode.GameplayProcessingFailed => $"{count} {(count == 1 ? "Variant cannot" : "Variants cannot")} use the current audio processing",
        AuthoringIssueCode.AssetFailure => $"{count} {(count == 1 ? "audio item needs" : "audio items need")} attention",
        AuthoringIssueCode.ValidationFailed => "Gameplay cannot start until the Profile configuration is valid",
        AuthoringIssueCode.ValidationPending => "Checking the current Profile changes",
        AuthoringIssueCode.SaveFailed => "Profile changes could not be saved",
        AuthoringIssueCode.InvalidValue => "A configuration value needs correction",
        AuthoringIssueCode.BindingConflict => "A shortcut conflicts with another assignment",
        AuthoringIssueCode.StaleWorkspace or AuthoringIssueCode.StaleRevision => "The editing context changed; review the current value",
        AuthoringIssueCode.OwnerUnavailable => "This editing operation is unavailable",
        _ => "The requested operation could not finish",
    };
    /// <summary>
    /// The two Preview arms come first, so any issue on the Preview field gets a Preview message
    /// whatever its code. The first arm only narrows which of the two messages applies. Frame
    /// counts are divided by 48000 to give seconds and formatted with the invariant culture. For
    /// example, 528000 selected frames reads "11.00 seconds". Selected frames win over output
    /// frames. A duration issue with neither value, or an asset failure without a variant, falls to
    /// the default. That default appends advice to the singular summary, for example "1 Variant
    /// exceeds the gameplay duration limit. Review the affected setting before trying again."
    /// </summary>
    public static string Explanation(LocatedAuthoringIssue issue) => issue.Code switch
    {
        AuthoringIssueCode.StaleWorkspace or AuthoringIssueCode.StaleRevision or AuthoringIssueCode.OwnerUnavailable when issue.Field == AuthoringField.Preview => "Preview was not started because the editing context changed. Select the intended Page, Slot and Variant, then try Preview again. This refusal does not indicate an audio-source problem.",
        _ when issue.Field == AuthoringField.Preview => "Local Preview could not start or finish. Review the Preview details and listening output before retrying. Audio-source health and Gameplay eligibility are reported separately.",
        AuthoringIssueCode.InvalidValue when issue.Field == AuthoringField.Speed => "Playback Speed must be a finite number greater than zero. Enter a value in 0.1 steps.",
        AuthoringIssueCode.InvalidValue when issue.Field == AuthoringField.PitchSemitones => "Pitch must be a finite number. Enter semitones in 0.1 steps; 0.0 is neutral.",
        AuthoringIssueCode.GameplayDurationExceeded when issue.SelectedFrames is { } selected => System.FormattableString.Invariant($"The selected part of this Variant lasts {selected / 48000.0:0.00} seconds. Gameplay allows a maximum of 10 seconds. Trim the Variant to 10 seconds or less. The original audio is unchanged and can still be previewed in full."),
        AuthoringIssueCode.GameplayDurationExceeded when issue.OutputFrames is { } output => System.FormattableString.Invariant($"This Variant lasts {output / 48000.0:0.00} seconds at the current playback speed. Gameplay allows a maximum of 10 seconds. Increase Playback Speed or choose another Variant. The original audio is unchanged; decodable audio can still be previewed in full."),
        AuthoringIssueCode.GameplayProcessingFailed => "This Variant cannot be prepared with the current Pitch and Playback Speed. Review those settings or choose another Variant. Other eligible content can continue.",
        AuthoringIssueCode.AssetFailure when issue.VariantId is not null => "This Variant cannot be used in Gameplay because its audio could not be validated. Use Recheck after correcting the source, or Replace WAV. Other eligible content can continue.",
        AuthoringIssueCode.SaveFailed => "The accepted changes have not been confirmed on disk. Use Retry Save and check the save result.",
        AuthoringIssueCode.ValidationFailed => "Correct the current Profile configuration before starting Gameplay. Your edits and the previous valid revision are preserved.",
        AuthoringIssueCode.ValidationPending => "Wait for validation to finish. This status does not mean the Profile is invalid.",
        _ => $"{Summary(issue.Code)}. Review the affected setting before trying again.",
    };
    /// <summary>
    /// Follows Explanation arm for arm but returns LocalizedMessage keys. The duration arms pass
    /// the seconds as an unformatted double, so rounding and decimal separators are left to the
    /// localized template. The default wraps a nested summary message instead of a string.
    /// </summary>
    internal static object ExplanationDisplay(LocatedAuthoringIssue issue) => issue.Code switch
    {
        AuthoringIssueCode.StaleWorkspace or AuthoringIssueCode.StaleRevision or AuthoringIssueCode.OwnerUnavailable when issue.Field == AuthoringField.Preview => new LocalizedMessage("Workspace.Diagnostic.PreviewContext"),
        _ when issue.Field == AuthoringField.Preview => new LocalizedMessage("Workspace.Diagnostic.PreviewFailure"),
        AuthoringIssueCode.InvalidValue when issue.Field == AuthoringField.Speed => new LocalizedMessage("Workspace.Diagnostic.Speed"),
        AuthoringIssueCode.InvalidValue when issue.Field == AuthoringField.PitchSemitones => new LocalizedMessage("Workspace.Diagnostic.Pitch"),
        AuthoringIssueCode.GameplayDurationExceeded when issue.SelectedFrames is { } selected => new LocalizedMessage("Workspace.Diagnostic.Selection", selected / 48000.0),
        AuthoringIssueCode.GameplayDurationExceeded when issue.OutputFrames is { } output => new LocalizedMessage("Workspace.Diagnostic.Duration", output / 48000.0),
        AuthoringIssueCode.GameplayProcessingFailed => new LocalizedMessage("Workspace.Diagnostic.Processing"),
        AuthoringIssueCode.AssetFailure when issue.VariantId is not null => new LocalizedMessage("Workspace.Diagnostic.VariantAsset"),
        AuthoringIssueCode.SaveFailed => new LocalizedMessage("Workspace.Diagnostic.Save"),
        AuthoringIssueCode.ValidationFailed => new LocalizedMessage("Workspace.Diagnostic.Publication"),
        AuthoringIssueCode.ValidationPending => new LocalizedMessage("Workspace.Diagnostic.Checking"),
        _ => new LocalizedMessage("Workspace.Diagnostic.Retry", SingleSummaryDisplay(issue.Code)),
    };
    /// <summary>
    /// Has no keys for the processing, save or validation codes. Those codes reach this method only
    /// through ExplanationDisplay's default, which their own arms already intercept unless the
    /// issue is on the Preview field, and then a Preview arm handles it. Any other unlisted code
    /// gets the generic failed key.
    /// </summary>
    private static object SingleSummaryDisplay(AuthoringIssueCode code) => new LocalizedMessage(code switch
    {
        AuthoringIssueCode.GameplayDurationExceeded => "Workspace.Diagnostic.Summary.Duration",
        AuthoringIssueCode.AssetFailure => "Workspace.Diagnostic.Summary.Asset",
        AuthoringIssueCode.InvalidValue => "Workspace.Diagnostic.Summary.Invalid",
        AuthoringIssueCode.BindingConflict => "Workspace.Diagnostic.Summary.Binding",
        AuthoringIssueCode.StaleWorkspace or AuthoringIssueCode.StaleRevision => "Workspace.Diagnostic.Summary.Context",
        AuthoringIssueCode.OwnerUnavailable => "Workspace.Diagnostic.Summary.Unavailable",
        _ => "Workspace.Diagnostic.Summary.Failed",
    });
    /// <summary>
    /// Builds a breadcrumb "Profile / Page / Slot / Variant" and drops any part that cannot be
    /// resolved. A profile "Main" with an independent slot "Horn" and variant "Short" yields "Main
    /// / Independent Slots / Horn / Short".
    /// </summary>
    public static string Label(ProfileDocument profile, LocatedAuthoringIssue issue)
    {
        // The slot is looked up again in the current profile instead of trusting the issue's
        // stored reference, so a removed slot leaves its segment out.
        var slot = issue.Slot is null ? null : NorreVio.Core.Domain.SlotOwnership.FindSlot(profile, issue.Slot);
        // Without a resolved slot, no variant lookup happens, so the variant segment is dropped as
        // well.
        var variant = slot?.Variants.FirstOrDefault(v => v.Id == issue.VariantId);
        // When no page matches but the slot's location is independent, the page segment reads
        // "Independent Slots". Otherwise an unmatched page adds nothing.
        var page = profile.Pages.FirstOrDefault(p => p.Id == issue.PageId);
        return string.Join(" / ", new[] { profile.Name, page?.Name ?? (issue.Slot?.Location is IndependentLocation ? "Independent Slots" : null), slot?.Label, variant?.Label }.Where(s => s is not null));
    }
    /// <summary>
    /// Lays out every issue field on five labelled lines, then the detail on its own line, then the
    /// binding line. Null values interpolate as empty text. Group places this block under the label
    /// and explanation of each issue.
    /// </summary>
    public static string Technical(LocatedAuthoringIssue issue)
        => $"Code: {issue.Code}; severity: {issue.Severity}; currentness: {issue.Currentness}; summary of field: {issue.SummaryOfField}\nProfile: {issue.ProfileId}; revision: {issue.ProfileRevision}\nPage: {issue.PageId}; Slot: {issue.Slot}; Variant: {issue.VariantId}\nAsset: {issue.Asset}; source failure: {issue.AssetFailure}; operation: {issue.OperationId}\nOutput frames: {issue.OutputFrames}; processing: {issue.Processing}\n{issue.Detail}\nBinding: {issue.AttemptedBinding}; conflict: {issue.BindingConflict}";
}
