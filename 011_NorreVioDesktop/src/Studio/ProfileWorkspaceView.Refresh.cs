/*
 * Copies the model's current workspace into the view's controls: identity, state colours, the
 * activation, deactivation and edit actions, lifecycle, validation, overlay warnings and the
 * headings. The projection runs with `rebinding` set, and a `finally` clears it. When a different
 * profile is shown, `selectionGeneration` is bumped and the page, slot and variant selection is
 * reset. When the content instance changes, pending selections are applied, missing selections
 * fall back to first items, and the collections are rebound. After the flag clears, the page is
 * synchronised with the model, then layout and reordering are refreshed. `SelectedSlot` and
 * `SelectedVariant` are derived on each read from `displayed`, `slotTarget` and `variantId`.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;
using NorreVio.Overlay;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView
{
    public void Refresh()
    {
        // With no workspace the method returns before touching anything, so the previous display
        // and selection stay as they were.
        if (model.Workspace is not { } workspace) return;
        // Held for the whole projection block and cleared in the `finally` even if a step throws.
        // The synchronisation, layout and reordering steps after the block run with it cleared.
        rebinding = true;
        try
        {
            Identity.Text = workspace.Name;
            StudioProfilePresentation presentation = model.WorkspacePresentation;
            object description = ProfileText.Description(presentation);
            Loc.BindDirectionalValue(Relationship, description);
            Loc.BindDirectionalToolTip(Relationship, description);
            Loc.BindDirectionalToolTip(WorkspaceMode, description);
            Loc.BindValue(WorkspaceMode, TextBlock.TextProperty, ProfileText.StateTitle(presentation.State));
            ProfileStateSurface.Background = presentation.Background;
            ProfileStateSurface.BorderBrush = presentation.Border;
            WorkspaceMode.Foreground = presentation.Accent;
            StateIcon.State = presentation.State;
            bool gameplay = presentation.State == StudioProfileState.Gameplay;
            // Only the Editing state uses the "ActivateGameplay" label; every other state uses
            // "Activate".
            LocalizedMessage activate = WorkspaceText.T(presentation.State == StudioProfileState.Editing ? "ActivateGameplay" : "Activate");
            IssueCopy? readiness = model.WorkspaceReadinessCopy;
            Loc.BindValue(Activation, ContentControl.ContentProperty, activate);
            Activation.IsEnabled = model.CanRequestWorkspaceActivation;
            // Shown only outside Gameplay and isolated review, and then only if activation can be
            // requested or a readiness reason exists. For example, disabled with a readiness copy
            // stays visible to carry the reason; disabled without one collapses.
            Activation.Visibility = !gameplay && !model.IsIsolatedReview && (Activation.IsEnabled || readiness.HasValue) ? Visibility.Visible : Visibility.Collapsed;
            Activation.Background = presentation.Background;
            Activation.BorderBrush = presentation.Accent;
            Loc.BindValue(Activation, AutomationProperties.NameProperty, WorkspaceText.T("ActionForProfile", activate, WorkspaceText.Name(workspace.Name)));
            // A readiness reason takes precedence as the tooltip; otherwise the hint depends on
            // whether this workspace is already the active one.
            Loc.BindValue(Activation, ToolTipProperty,
                readiness?.Display ?? (object)WorkspaceText.T(model.IsWorkspaceActive ? "ActivateCurrentHint" : "ActivateOtherHint"));
            Loc.BindDirectionalValue(ActivationReadiness, readiness?.Display);
            // Unlike the button, the readiness line ignores isolated review and depends only on
            // Gameplay and the presence of a readiness copy.
            ActivationReadiness.Visibility = !gameplay && readiness.HasValue ? Visibility.Visible : Visibility.Collapsed;
            Deactivation.IsEnabled = model.CanDeactivateWorkspace;
            Deactivation.Visibility = Deactivation.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
            Loc.BindValue(Deactivation, ToolTipProperty, WorkspaceText.T("DeactivateHint"));
            Loc.BindValue(Deactivation, AutomationProperties.NameProperty, WorkspaceText.T("ActionForProfile", WorkspaceText.T("Deactivate"), WorkspaceText.Name(workspace.Name)));
            EditWorkspace.IsEnabled = model.CanEditWorkspace;
            EditWorkspace.Visibility = EditWorkspace.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
            IssueCopy? transfer = model.EditTransferCopy;
            // The transfer consequence, when present, replaces the generic edit hint. The same
            // object feeds both the tooltip and the automation help text.
            object editHint = transfer?.Display ?? (object)WorkspaceText.T("EditHint");
            Loc.BindDirectionalToolTip(EditWorkspace, editHint);
            EditWorkspace.BorderBrush = EditCover.BorderBrush = presentation.Border;
            Loc.BindDirectionalValue(EditTransferConsequence, transfer?.Display);
            EditTransferConsequence.Visibility = transfer.HasValue ? Visibility.Visible : Visibility.Collapsed;
            Loc.BindValue(EditWorkspace, AutomationProperties.HelpTextProperty, editHint);
            IssueCopy? lifecycle = model.LifecycleCopy;
            Loc.BindDirectionalValue(LifecycleSummary, lifecycle?.Display);
            Loc.BindDirectionalToolTip(LifecycleSummary, lifecycle?.Display);
            // Falls back to an empty string so the automation name is cleared when there is no
            // lifecycle copy.
            Loc.BindValue(LifecycleSummary, AutomationProperties.NameProperty, lifecycle?.Display ?? (object)"");
            // The panel keys on `LifecycleStatus`, not on `LifecycleCopy`, so it can be visible
            // while the summary text is empty.
            LifecyclePanel.Visibility = model.LifecycleStatus is null ? Visibility.Collapsed : Visibility.Visible;
            RetryDeactivate.Visibility = model.CanRetryDeactivation ? Visibility.Visible : Visibility.Collapsed;
            RetryDeactivate.IsEnabled = model.CanRetryDeactivation;
            Loc.BindValue(Capability, TextBlock.TextProperty, WorkspaceText.T(workspace.IsReadOnly ? "ReadOnly" : "Editable"));
            // A resource reference rather than a fixed brush, so the colour follows later resource
            // changes.
            Capability.SetResourceReference(TextBlock.ForegroundProperty, workspace.IsReadOnly ? "Studio.Warning" : "Studio.Accent");
            // Accepted and Invalid map to their own keys. A missing authoring state, a missing
            // validation, or any other status all show the checking text.
            Loc.BindValue(Publication, TextBlock.TextProperty, WorkspaceText.T(model.AuthoringState?.Validation?.Validation switch
            {
                ProfileValidationStatus.Accepted => "ValidationAccepted",
                ProfileValidationStatus.Invalid => "ValidationInvalid",
                _ => "ValidationChecking"
            }));
            // A model-level diagnostic takes precedence over the workspace's own.
            Issue.Text = model.Diagnostic ?? workspace.Diagnostic;
            IssueFrame.Visibility = Visibility.Collapsed;
            Retry.Visibility = workspace.CanRetry ? Visibility.Visible : Visibility.Collapsed;
            // Retry is visible whenever the workspace allows it but disabled while the selected
            // profile is opening. A null selected profile counts as not opening.
            Retry.IsEnabled = workspace.CanRetry && model.SelectedProfile?.IsOpening != true;
            // Enabled only for an editable workspace whose overlay is eligible for appearance
            // editing and presents this same profile.
            Appearance.IsEnabled = !workspace.IsReadOnly &&
                model.Projection?.Overlay is { AppearanceEditorEligibility: AppearanceEditorEligibility.Eligible } appearanceOverlay &&
                appearanceOverlay.PresentationProfileId == workspace.ProfileId;
            Appearance.Visibility = Appearance.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
            Loc.BindValue(Appearance, ToolTipProperty, WorkspaceText.T("AppearanceHint"));
            // Combines the overlay's own diagnostics with one line per gameplay owner. The slot
            // label falls back to "Slot". The detail prefers the latest persistent diagnostic,
            // then the recent failure reason. An owner with neither detail nor uncertain playback
            // yields null, which `OfType<string>` drops. `Distinct` merges repeats: two owners on
            // slot "A" with detail "x" give one "A: x".
            string[] overlayDiagnostics = model.Projection?.Overlay is { } overlay
                ? overlay.Diagnostics.Concat(overlay.GameplayPresentationByOwner.Select(owner =>
                {
                    string slot = overlay.OrderedPageLocalSlots.FirstOrDefault(slot => slot.SlotId == owner.Target.SlotId)?.Label ?? "Slot";
                    string? detail = owner.PersistentDiagnostics?.Latest.Detail ?? owner.RecentFailureEpisode?.Reason;
                    return owner.UncertainTerminalPlaybackIds.IsEmpty ? detail is null ? null : $"{slot}: {detail}" : $"{slot}: End unconfirmed. {detail}";
                }).OfType<string>()).Distinct().ToArray()
                : [];
            // The text carries only the count; the full list goes into the tooltip, one
            // observation per line.
            OverlayPresentationIssue.Text = overlayDiagnostics.Length == 0 ? "" : $"Warning: {overlayDiagnostics.Length} Overlay or playback observations. Open Issues and diagnostics for current status and details.";
            OverlayPresentationIssue.ToolTip = string.Join("\n", overlayDiagnostics);
            OverlayPresentationIssue.Visibility = Visibility.Collapsed;
            RefreshCoverHeader();
            // A different profile, or nothing displayed yet, invalidates all selection state.
            // Bumping `selectionGeneration` makes async reorder and transfer continuations that
            // captured the old value skip their selection updates.
            if (displayed?.Id != workspace.ProfileId)
            {
                selectionGeneration++;
                pendingSelection = null;
                LoseInvalidBuffers();
                pageId = null;
                slotTarget = null;
                variantId = null;
                navigationIndependent = false;
                model.CancelBindingCapture();
            }
            // A reference comparison, so the steps below run only when the model hands over a new
            // content instance; an unchanged instance keeps selection and bindings untouched.
            if (!ReferenceEquals(displayed, workspace.Content))
            {
                displayed = workspace.Content;
                // A pending selection completes once the displayed revision reaches its revision.
                // With nothing displayed the lifted comparison is false and it stays pending.
                if (pendingSelection is { } selection && displayed?.Revision >= selection.Revision)
                {
                    pendingSelection = null;
                    selection.Then?.Invoke(selection.Result);
                }
                // Applied before the fallbacks below, so a transferred slot's page and slot
                // survive the existence checks instead of being replaced by first items.
                ApplyTransferSelection();
                if (displayed is { } profile)
                {
                    // A page that no longer exists, or no page at all, falls back to the first
                    // page, or to null when the profile has no pages.
                    if (profile.Pages.All(x => x.Id != pageId)) pageId = profile.Pages.FirstOrDefault()?.Id;
                    // A missing or vanished slot is replaced. In page navigation the first slot of
                    // the current page is used; in independent navigation the first independent
                    // slot is used; otherwise null.
                    if (slotTarget is null || SlotOwnership.FindSlot(profile, slotTarget) is null)
                    {
                        SlotDocument? slot = !navigationIndependent
                            ? profile.Pages.FirstOrDefault(x => x.Id == pageId)?.Slots.FirstOrDefault()
                            : null;
                        slotTarget = slot is null
                            ? navigationIndependent && profile.IndependentSlots.FirstOrDefault() is { } independent
                                ? new(profile.Id, new IndependentLocation(), independent.Slot.Id) : null
                            : new(profile.Id, new PageLocalLocation(pageId!.Value), slot.Id);
                    }
                    // Keeps the variant only if the selected slot still has it; otherwise the
                    // slot's first variant, or null.
                    if (SelectedSlot?.Variants.Any(v => v.Id == variantId) != true)
                        variantId = SelectedSlot?.Variants.FirstOrDefault()?.Id;
                }
                // Collections are rebound only here, when the content instance changed.
                BindCollections();
            }
            ProjectFields();
            ProjectBehavior();
            RefreshStatus();
            // The variant table is refreshed only in the wide layout.
            if (wideLayout) RefreshVariantTable();
            // The variant count sums over every slot from `EnumerateSlots`, covering both
            // page-local and independent slots.
            Loc.BindValue(ProfileSummary, TextBlock.TextProperty,
                displayed is { } loaded ? WorkspaceText.T("ContentSummary", ProfileText.Count("Card.Pages", loaded.Pages.Length),
                    ProfileText.Count("Card.PageSlots", loaded.Pages.Sum(p => p.Slots.Length)),
                    ProfileText.Count("Card.Independent", loaded.IndependentSlots.Length),
                    ProfileText.Count("Card.Variants", SlotOwnership.EnumerateSlots(loaded).Sum(s => s.Slot.Variants.Length))) : WorkspaceText.T("ContentUnavailable"));
            RefreshRecordingPresentation();
            RefreshSaveText();
            Loc.BindValue(SaveSummary, ToolTipProperty, WorkspaceText.T("Save.Hint"));
            RetrySaveButton.Visibility = model.AuthoringState?.Save?.State == SaveState.Failed ? Visibility.Visible : Visibility.Collapsed;
            Loc.BindValue(PageHeading, TextBlock.TextProperty, WorkspaceText.T("PageHeading", workspace.PageCount));
            Loc.BindValue(IndependentHeading, TextBlock.TextProperty, WorkspaceText.T("IndependentHeading", workspace.IndependentSlotCount));
            // A chosen page id missing from the displayed content yields an empty page name rather
            // than the no-page text.
            Loc.BindDirectionalValue(SlotsHeading,
                pageId is { } chosenPageId ?
                WorkspaceText.T("PageSlotsHeading", WorkspaceText.Name(displayed?.Pages.FirstOrDefault(p => p.Id == chosenPageId)?.Name ?? "")) :
                WorkspaceText.T("NoPage"));
            object variantsHeading = SelectedSlot is { } variantsSlot ? WorkspaceText.Count("VariantsHeading", variantsSlot.Variants.Length, WorkspaceText.Name(variantsSlot.Label)) : WorkspaceText.T("Variants");
            Loc.BindDirectionalValue(VariantsHeading, variantsHeading);
            Loc.BindDirectionalToolTip(VariantsHeading, variantsHeading);
            object breadcrumb = SelectedSlot is { } selectedNavigationSlot ? WorkspaceText.T("SlotBreadcrumb", WorkspaceText.Name(selectedNavigationSlot.Label)) : WorkspaceText.T("ChooseSlot");
            Loc.BindDirectionalValue(OwnerBreadcrumb, breadcrumb);
            Loc.BindDirectionalToolTip(OwnerBreadcrumb, breadcrumb);
            // A page-local slot shows its 1-based position, and the binding stored for that
            // position number: the third slot looks up position 3, and `GetValueOrDefault` covers
            // unbound positions. An independent slot shows its direct binding. No slot shows the
            // hint.
            Loc.BindValue(SlotPosition, TextBlock.TextProperty,
                slotTarget?.Location is PageLocalLocation local && displayed is { } loadedPosition
                ? WorkspaceText.T("PositionBinding",
                    loadedPosition.Pages.First(p => p.Id == local.PageId).Slots.IndexOf(SelectedSlot) + 1,
                    StudioBindingLabel.Deferred(loadedPosition.PositionBindings.GetValueOrDefault(loadedPosition.Pages.First(p => p.Id == local.PageId).Slots.IndexOf(SelectedSlot) + 1)))
                : slotTarget is not null
                ? WorkspaceText.T("DirectBinding", StudioBindingLabel.Deferred(displayed?.IndependentSlots.FirstOrDefault(s => s.Slot.Id == slotTarget.SlotId)?.DirectBinding))
                : WorkspaceText.T("PositionBindingHint"));
            NoContent.Visibility = displayed is null ? Visibility.Visible : Visibility.Collapsed;
            // All three surfaces share one visibility, the inverse of `NoContent`.
            BottomConfigurationScroll.Visibility = ContentWorkspace.Visibility = ProfileConfiguration.Visibility = displayed is null ? Visibility.Collapsed : Visibility.Visible;
            RefreshInlineRename();
        }
        finally { rebinding = false; }
        // Runs after the flag is cleared, and only when a page is selected.
        if (pageId is { } selectedPageId) model.SynchronizeWorkspacePage(selectedPageId);
        ApplyLayout(true);
        RefreshReordering();
        RevealAdded();
    }

    /// <summary>
    /// Resolved through `FindSlot` on each read, so it is null whenever nothing is displayed, no
    /// target is set, or the target is gone.
    /// </summary>
    private SlotDocument? SelectedSlot => displayed is { } profile && slotTarget is { } target
        ? SlotOwnership.FindSlot(profile, target) : null;
    /// <summary>
    /// Null when `variantId` matches none of the selected slot's variants.
    /// </summary>
    private VariantDocument? SelectedVariant => SelectedSlot?.Variants.FirstOrDefault(v => v.Id == variantId);
}
