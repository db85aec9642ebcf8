/*
 * Turns located authoring issue facts into ready-to-show StudioCurrentIssue records for a single
 * profile. Authoring first keeps only facts that still fit the profile's current revision, pages,
 * slots and variants. It then folds two kinds of fact into other entries: validation summaries go
 * into their field's invalid-value error, and operation asset failures go into the matching
 * current-state failure. The remaining facts are grouped by a composite key, and each group is
 * given text from Copy, Category and DisplayLabel. Binding-conflict wording picks the other side
 * of a conflict through ExistingBindingOwner and names it with BindingOwner or
 * BindingOwnerDisplay. The class is static and keeps no state between calls.
 */
using NorreVio.Core.Application;
using NorreVio.Core.Domain;
using NorreVio.Localization;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace NorreVio.Desktop.Studio;

public static class StudioCurrentIssueProjection
{
    /// <summary>
    /// Builds a short tally such as "1 warning · 2 blocking errors" from the Warning and Error
    /// severities only. A zero count yields null, and OfType&lt;string&gt; drops nulls, so "3
    /// warnings" has no separator and an empty or all-other-severity input gives an empty string.
    /// </summary>
    public static string Counts(IEnumerable<StudioCurrentIssue> values)
    {
        // Materialised once so both counts read the same snapshot and the source is enumerated a
        // single time.
        var entries = values.ToArray();
        var warnings = entries.Count(i => i.Severity == AuthoringIssueSeverity.Warning);
        var errors = entries.Count(i => i.Severity == AuthoringIssueSeverity.Error);
        return string.Join(" · ", new[]
        {
            warnings == 0 ? null : $"{warnings} {(warnings == 1 ? "warning" : "warnings")}",
            errors == 0 ? null : $"{errors} blocking {(errors == 1 ? "error" : "errors")}"
        }.OfType<string>());
    }
    public static IReadOnlyList<StudioCurrentIssue> Authoring(
        ProfileDocument profile, IEnumerable<LocatedAuthoringIssue> facts)
    {
        // A fact stays only if it matches every test: same profile, not Stale, and the same
        // revision unless it concerns publication or published state. Any page it names must still
        // exist, and any slot it names must still resolve. Any variant must still sit in that
        // slot, and with the same asset when one is named. The slot test comes first, so by the
        // time the variant test dereferences FindSlot, the slot has already resolved.
        var current = facts.Where(i => i.ProfileId == profile.Id
            && i.Currentness != AuthoringIssueCurrentness.Stale
            && (i.ProfileRevision == profile.Revision || i.Field == AuthoringField.ProfilePublication || i.Origin == AuthoringIssueOrigin.PublishedState)
            && (!i.PageId.HasValue || profile.Pages.Any(p => p.Id == i.PageId))
            && (i.Slot == null || SlotOwnership.FindSlot(profile, i.Slot) is not null)
            && (!i.VariantId.HasValue || i.Slot is not null && SlotOwnership.FindSlot(profile, i.Slot).Variants
                    .Any(v => v.Id == i.VariantId && (i.Asset == null || i.Asset == v.Asset)))).ToArray();
        // Draft ValidationFailed facts that summarise a field which already has an InvalidValue
        // error among the current facts. They are hidden as entries of their own, and their
        // technical text is appended to that field's InvalidValue entry instead.
        var summaries = current.Where(i => i.Origin != AuthoringIssueOrigin.PublishedState
            && i.Code == AuthoringIssueCode.ValidationFailed && i.SummaryOfField is { } field
            && current.Any(c => c.Code == AuthoringIssueCode.InvalidValue
                && c.Field == field && c.Severity == AuthoringIssueSeverity.Error)).ToArray();
        // Operation asset failures already mirrored by a current-state fact for the same variant
        // and failure (Duplicates with this fact as the operation). They are dropped as entries,
        // and their technical text is appended to the current-state entry they duplicate.
        var healthReceipts = current.Where(i => current.Any(c => Duplicates(i, c))).ToArray();
        // Facts with equal key fields collapse into one entry, and the key also becomes the
        // entry's identifier. Binding conflicts add the conflict itself and operation failures add
        // their operation id, so two distinct conflicts or operations on the same field stay
        // separate.
        return current.Where(i => !summaries.Contains(i) && !healthReceipts.Contains(i))
            .GroupBy(i => $"Application/{i.Origin}/{i.Code}/{i.ProfileId:N}/{i.ProfileRevision}/{i.Field}/{i.PageId}/{i.Slot}/{i.VariantId}/{i.Asset}/{i.AssetFailure}/{i.BindingPosition}/" +
                i.Code switch { AuthoringIssueCode.BindingConflict => i.BindingConflict?.ToString(), AuthoringIssueCode.OperationFailure => i.OperationId?.ToString(), _ => null })
            .Select(g =>
            {
                // The first fact of the group supplies the severity, wording, category and label.
                // Fields outside the key, such as OutputFrames or Currentness, are therefore read
                // only from that fact.
                var i = g.First(); var (title, impact, resolution) = Copy(profile, i); var category = Category(i.Code);
                var label = DisplayLabel(profile, i);
                // Technical text is the group's distinct technical lines separated by blank lines.
                // For an InvalidValue entry it adds the hidden summaries of the same field, and
                // after that any hidden operation receipts that duplicate this fact.
                return StudioIssuePresentation.Attach(new StudioCurrentIssue(g.Key,
                    category.Canonical, i.Severity, label.Canonical, title.Canonical, impact.Canonical, resolution.Canonical,
                    string.Join("\n\n", g.Select(StudioDiagnosticProjection.Technical).Distinct()) + (i.Code == AuthoringIssueCode.InvalidValue
                        ? "\n" + string.Join("\n", summaries.Where(s => s.SummaryOfField == i.Field)
                            .Select(StudioDiagnosticProjection.Technical)) : "") + "\n" + string.Join("\n",
                            healthReceipts.Where(r => Duplicates(r, i)).Select(StudioDiagnosticProjection.Technical)),
                    StudioDestination.Profiles, profile.Id, i), category, label, title, impact, resolution);
            }).ToArray();
    }
    /// <summary>
    /// Chooses title, impact and resolution text by issue code; arms with a when guard must stay
    /// above the unguarded arm for the same code. Duration treats OutputFrames at 48000 per second,
    /// with 480000 frames as the 10-second limit. For example, 482000 frames is about 10.04 s,
    /// which is over the limit but shows as 10.0, so the near-limit wording is used. 484000 frames
    /// is about 10.08 s and reads "10.1s". A BindingConflict without an attempted binding or a
    /// conflict record falls back to the attempt wording, naming "another action". An Uncertain
    /// SaveFailed is worded as unconfirmed rather than failed.
    /// </summary>
    private static (IssueCopy Title, IssueCopy Impact, IssueCopy Resolution) Copy(ProfileDocument profile, LocatedAuthoringIssue issue) => issue.Code switch
    {
        AuthoringIssueCode.GameplayDurationExceeded => (issue.OutputFrames is { } frames
            ? frames > 480000 && frames / 48000d < 10.05
                ? IssueCopy.Text("Issues.Authoring.Duration.NearLimit", "With the current processing settings, this recording is just over the 10-second Gameplay limit (10.0s when rounded).")
                : IssueCopy.Text("Issues.Authoring.Duration.Seconds", FormattableString.Invariant($"With the current processing settings, this recording lasts {frames / 48000d:0.0}s; Gameplay allows up to 10 seconds."), frames / 48000d)
            : IssueCopy.Text("Issues.Authoring.Duration.Unknown", "With the current processing settings, this recording exceeds the Gameplay duration limit."),
            IssueCopy.Text("Issues.Authoring.Duration.Impact", "Only this Variant is excluded from Gameplay. Full-length decodable Preview remains available."),
            IssueCopy.Text("Issues.Authoring.Duration.Resolution", "Increase Playback Speed in the affected Profile, or use a shorter recording.")),
        AuthoringIssueCode.GameplayProcessingFailed => (IssueCopy.Text("Issues.Authoring.Processing.Problem", "Audio could not be prepared with the current Pitch and Speed."),
            IssueCopy.Text("Issues.Authoring.Processing.Impact", "Only this Variant is excluded from Gameplay."),
            IssueCopy.Text("Issues.Authoring.Processing.Resolution", "Review Pitch and Speed or replace this Variant’s WAV.")),
        AuthoringIssueCode.AssetFailure => issue.Origin == AuthoringIssueOrigin.Operation
            ? (IssueCopy.Text("Issues.Authoring.AssetOperation.Problem", "The requested audio operation did not produce an accepted WAV."),
               IssueCopy.Text("Issues.Authoring.AssetOperation.Impact", "No replacement or new Variant was accepted by this operation. Existing source health remains separately reported."),
               IssueCopy.Text("Issues.Authoring.AssetOperation.Resolution", "Check the chosen WAV and retry Add or Replace, or use Recheck for the existing source."))
            : (IssueCopy.Text("Issues.Authoring.Asset.Problem", "The audio source could not be validated."),
               issue.VariantId is null ? IssueCopy.Text("Issues.Authoring.Asset.OperationImpact", "This audio operation did not complete.")
                                        : IssueCopy.Text("Issues.Authoring.Asset.VariantImpact", "This Variant is unavailable for Gameplay; other eligible Variants remain available."),
               IssueCopy.Text("Issues.Authoring.Asset.Resolution", "Correct the source and use Recheck, or Replace WAV.")),
        AuthoringIssueCode.BindingConflict when issue.AttemptedBinding is not null => (
            IssueCopy.Text("Issues.Authoring.Binding.AttemptProblem", $"This key is already assigned to {BindingOwner(profile, ExistingBindingOwner(issue))}.", BindingOwnerDisplay(profile, ExistingBindingOwner(issue))),
            IssueCopy.Text("Issues.Authoring.Binding.AttemptImpact", "The requested shortcut assignment was not applied."),
            IssueCopy.Text("Issues.Authoring.Binding.AttemptResolution", "Choose another key or review the existing assignment.")),
        AuthoringIssueCode.BindingConflict => issue.BindingConflict is { } conflict
            ? (IssueCopy.Text("Issues.Authoring.Binding.ExistingProblem", $"Existing assignments conflict: {BindingOwner(profile, conflict.Assignment)} and {BindingOwner(profile, conflict.Other)}.", BindingOwnerDisplay(profile, conflict.Assignment), BindingOwnerDisplay(profile, conflict.Other)),
               IssueCopy.Text("Issues.Authoring.Binding.ExistingImpact", "The requested edit was not applied."),
               IssueCopy.Text("Issues.Authoring.Binding.ExistingResolution", "Resolve the named assignments, then retry the edit."))
            : (IssueCopy.Text("Issues.Authoring.Binding.AttemptProblem", $"This key is already assigned to {BindingOwner(profile, ExistingBindingOwner(issue))}.", BindingOwnerDisplay(profile, ExistingBindingOwner(issue))),
               IssueCopy.Text("Issues.Authoring.Binding.AttemptImpact", "The requested shortcut assignment was not applied."),
               IssueCopy.Text("Issues.Authoring.Binding.AttemptResolution", "Choose another key or review the existing assignment.")),
        AuthoringIssueCode.SaveFailed => (issue.Currentness == AuthoringIssueCurrentness.Uncertain
            ? IssueCopy.Text("Issues.Authoring.Save.Unconfirmed", "The Profile save could not be confirmed.")
            : IssueCopy.Text("Issues.Authoring.Save.Failed", "The Profile changes could not be saved."),
            IssueCopy.Text("Issues.Authoring.Save.Impact", "Current Gameplay admission may be blocked until the required save succeeds."),
            IssueCopy.Text("Issues.Authoring.Save.Resolution", "Use Retry Save and check the result before closing.")),
        AuthoringIssueCode.ValidationFailed when issue.Origin == AuthoringIssueOrigin.PublishedState => (
            IssueCopy.Text("Issues.Authoring.Published.Problem", "The published Profile audio could not be revalidated."),
            IssueCopy.Text("Issues.Authoring.Published.Impact", "Current published audio readiness could not be confirmed. Working draft validation is reported separately."),
            IssueCopy.Text("Issues.Authoring.Published.Resolution", "Check the affected audio sources and use Recheck before retrying Gameplay.")),
        AuthoringIssueCode.ValidationFailed => (
            IssueCopy.Text("Issues.Authoring.Publication.Problem", "The current Profile configuration could not be published for Gameplay."),
            IssueCopy.Text("Issues.Authoring.Publication.Impact", "Gameplay cannot start with this Working revision. Your edits are preserved."),
            IssueCopy.Text("Issues.Authoring.Publication.Resolution", "Open the affected item and correct its settings before starting Gameplay.")),
        AuthoringIssueCode.StaleWorkspace or AuthoringIssueCode.StaleRevision or AuthoringIssueCode.OwnerUnavailable => (
            IssueCopy.Text("Issues.Authoring.Changed.Problem", "The operation’s editing context has changed."),
            IssueCopy.Text("Issues.Authoring.Changed.Impact", "The captured action was not applied to another item."),
            IssueCopy.Text("Issues.Authoring.Changed.Resolution", "Open the intended item and retry the action.")),
        AuthoringIssueCode.InvalidValue => (
            IssueCopy.Text("Issues.Authoring.Invalid.Problem", StudioDiagnosticProjection.Summary(issue.Code, 1)),
            IssueCopy.Text("Issues.Authoring.Invalid.Impact", "The affected setting or action cannot be accepted."),
            IssueCopy.Text("Issues.Authoring.Invalid.Resolution", "Open the affected setting, correct its value and apply the change.")),
        _ => (
            issue.Field == AuthoringField.Recording ? IssueCopy.Text("Issues.Authoring.Operation.Recording", "The recording could not be published.")
                : issue.Field == AuthoringField.Preview ? IssueCopy.Text("Issues.Authoring.Operation.Preview", "The Variant could not be previewed.") : IssueCopy.Text("Issues.Authoring.Operation.Problem", "The requested operation could not finish."),
            IssueCopy.Text("Issues.Authoring.Operation.Impact", "Review the current result before retrying."),
            IssueCopy.Text("Issues.Authoring.Operation.Resolution", "Open the affected item, check its settings and retry. Send a report if the problem continues."))
    };
    /// <summary>
    /// Builds a breadcrumb such as "Profile / Page / Slot / Variant", adding each level only when
    /// it resolves against the current profile. For example, a fact with a page and slot but no
    /// matching variant gives "Profile / Page / Slot".
    /// </summary>
    private static IssueCopy DisplayLabel(ProfileDocument profile, LocatedAuthoringIssue issue)
    {
        var slot = issue.Slot is null ? null : SlotOwnership.FindSlot(profile, issue.Slot);
        var variant = slot?.Variants.FirstOrDefault(v => v.Id == issue.VariantId);
        var page = profile.Pages.FirstOrDefault(p => p.Id == issue.PageId);
        var parts = new List<IssueCopy> { IssueCopy.Name(profile.Name) };
        // With no resolved page, a slot at an IndependentLocation is placed under a fixed
        // "Independent Slots" segment. Otherwise the second segment is left out.
        if (page is not null) parts.Add(IssueCopy.Name(page.Name));
        else if (issue.Slot?.Location is IndependentLocation) parts.Add(IssueCopy.Text("Issues.Authoring.Item.IndependentSlots", "Independent Slots"));
        if (slot is not null) parts.Add(IssueCopy.Name(slot.Label));
        if (variant is not null) parts.Add(IssueCopy.Name(variant.Label));
        return IssueCopy.Join(" / ", parts.ToArray());
    }
    /// <summary>
    /// Localized counterpart of BindingOwner, with the same precedence: null, then slot id, then
    /// page position, then action name. The action strings here must match those in BindingOwner
    /// and ExistingBindingOwner, or an owner falls through to the generic "other shortcut" message.
    /// </summary>
    internal static object BindingOwnerDisplay(ProfileDocument profile, ConfigurationValidation.BindingAssignment? assignment)
    {
        if (assignment is null) return new LocalizedMessage("Issues.Authoring.BindingOwner.OtherAction");
        if (assignment.SlotId is { } id)
        {
            var slot = SlotOwnership.EnumerateSlots(profile).FirstOrDefault(s => s.Slot.Id == id).Slot;
            // A slot id that no longer resolves in the profile is reported with the
            // independent-owner message rather than a label.
            return slot is null ? new LocalizedMessage("Issues.Authoring.BindingOwner.Independent") : WorkspaceText.Name(slot.Label);
        }
        if (assignment.Position is { } position) return new LocalizedMessage("Issues.Authoring.BindingOwner.Position", position);
        return new LocalizedMessage(assignment.Action switch
        {
            "Page navigation" => "Issues.Authoring.BindingOwner.NextPage",
            "Tactical hold key" => "Issues.Authoring.BindingOwner.TacticalHold",
            "Tactical next Page key" => "Issues.Authoring.BindingOwner.TacticalNext",
            "Global PushToTalk" => "Issues.Authoring.BindingOwner.PushToTalk",
            "Hide Overlay" => "Workspace.Binding.HideOverlay",
            "Global StopPlayback" => "Issues.Authoring.BindingOwner.StopPlayback",
            "Global ToggleInteraction" => "Issues.Authoring.BindingOwner.ToggleInteraction",
            "Global ToggleActiveProfile" => "Issues.Authoring.BindingOwner.ToggleActiveProfile",
            _ => "Issues.Authoring.BindingOwner.OtherShortcut"
        });
    }
    /// <summary>
    /// Gives the same three texts Copy produces for a single fact, joined by newlines and returned
    /// in their Display form.
    /// </summary>
    internal static object AuthoringExplanationDisplay(ProfileDocument profile, LocatedAuthoringIssue issue)
    {
        var (title, impact, resolution) = Copy(profile, issue);
        return IssueCopy.Join("\n", title, impact, resolution).Display;
    }
    /// <summary>
    /// A conflict holds two assignments, and this returns the one that is not the one being edited.
    /// The issue's Field says which assignment was requested. For example, with Field
    /// PositionBinding, BindingPosition 3 and Assignment.Position 3, Other is returned as the
    /// existing owner. It returns null when there is no conflict record. Fields without a case
    /// never count as requested, so Assignment is returned.
    /// </summary>
    private static ConfigurationValidation.BindingAssignment? ExistingBindingOwner(LocatedAuthoringIssue issue)
    {
        static bool Requested(ConfigurationValidation.BindingAssignment a, LocatedAuthoringIssue i) => i.Field switch
        {
            AuthoringField.PositionBinding => a.Position == i.BindingPosition,
            AuthoringField.IndependentBinding => a.SlotId == i.Slot?.SlotId,
            AuthoringField.PageNavigationBinding => a.Action == "Page navigation",
            AuthoringField.TacticalHoldBinding => a.Action == "Tactical hold key",
            AuthoringField.TacticalNavigationBinding => a.Action == "Tactical next Page key",
            AuthoringField.HideOverlayBinding => a.Action == "Hide Overlay",
            _ => false
        };
        // Assignment is returned whenever the requested test fails, so a conflict whose sides both
        // miss the field still names Assignment.
        return issue.BindingConflict is null ? null : Requested(issue.BindingConflict.Assignment, issue) ? issue.BindingConflict.Other : issue.BindingConflict.Assignment;
    }
    /// <summary>
    /// Plain English names that are built into the default text of the binding copy. They follow
    /// the same precedence as BindingOwnerDisplay, so a null assignment reads "another action" and
    /// an unresolved slot reads "an Independent Slot".
    /// </summary>
    private static string BindingOwner(ProfileDocument profile, ConfigurationValidation.BindingAssignment? assignment)
    {
        if (assignment is null) return "another action";
        if (assignment.SlotId is { } id)
            return SlotOwnership.EnumerateSlots(profile).FirstOrDefault(s => s.Slot.Id == id).Slot?.Label ?? "an Independent Slot";
        // Example: an assignment with Position 2 and no SlotId reads "Page position 2".
        if (assignment.Position is { } position) return "Page position " + position;
        return assignment.Action switch
        {
            "Page navigation" => "Conventional Next Page",
            "Tactical hold key" => "Tactical Hold to open",
            "Tactical next Page key" => "Tactical Next Page",
            "Global PushToTalk" => "Push to Talk",
            "Global StopPlayback" => "Stop playback",
            "Hide Overlay" => "Hide Overlay",
            "Global ToggleInteraction" => "Toggle Interaction",
            "Global ToggleActiveProfile" => "Toggle Active Profile",
            _ => "another shortcut"
        };
    }
    /// <summary>
    /// One category per issue code. StaleWorkspace, StaleRevision, OwnerUnavailable and any other
    /// code share the "Authoring operations" label.
    /// </summary>
    private static IssueCopy Category(AuthoringIssueCode code) => code switch
    {
        AuthoringIssueCode.GameplayDurationExceeded => IssueCopy.Text("Issues.Authoring.Category.Duration", "Gameplay duration"),
        AuthoringIssueCode.GameplayProcessingFailed => IssueCopy.Text("Issues.Authoring.Category.Processing", "Audio processing"),
        AuthoringIssueCode.AssetFailure => IssueCopy.Text("Issues.Authoring.Category.Asset", "Audio source"),
        AuthoringIssueCode.BindingConflict => IssueCopy.Text("Issues.Authoring.Category.Binding", "Shortcut conflicts"),
        AuthoringIssueCode.SaveFailed => IssueCopy.Text("Issues.Authoring.Category.Save", "Profile save"),
        AuthoringIssueCode.ValidationFailed => IssueCopy.Text("Issues.Authoring.Category.Publication", "Profile publication"),
        AuthoringIssueCode.InvalidValue => IssueCopy.Text("Issues.Authoring.Category.Invalid", "Profile settings"),
        _ => IssueCopy.Text("Issues.Authoring.Category.Other", "Authoring operations")
    };
    /// <summary>
    /// Not symmetric: the first argument must be an Operation-origin AssetFailure with a variant
    /// id, and the second a CurrentState AssetFailure for that same variant, slot, asset and
    /// failure kind. Authoring relies on this order both when hiding receipts and when attaching
    /// their text.
    /// </summary>
    internal static bool Duplicates(LocatedAuthoringIssue operation, LocatedAuthoringIssue fact) =>operation.Origin == AuthoringIssueOrigin.Operation && fact.Origin == AuthoringIssueOrigin.CurrentState
        && operation.Code == AuthoringIssueCode.AssetFailure && fact.Code == operation.Code
        && operation.VariantId.HasValue && operation.VariantId == fact.VariantId && operation.Slot == fact.Slot
        && operation.Asset == fact.Asset && operation.AssetFailure == fact.AssetFailure;
}
