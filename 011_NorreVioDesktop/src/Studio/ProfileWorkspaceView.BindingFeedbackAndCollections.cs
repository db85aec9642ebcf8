/*
 * Projects overlay behavior settings into their controls, shows the binding-conflict popup with
 * Keep and Choose-another actions, and wires Slot transfer between collections by drag and drop or
 * through a Move-to menu. Behavior controls are enabled only for an edit-capable, writable
 * workspace that has a behavior publication. The conflict popup stores the authoring result and
 * global bindings it was built from, and each button checks BindingFeedbackIsCurrent against that
 * snapshot before acting. Slot transfers are captured as intents from the model. A null intent
 * means the move is refused, and a non-null intent is what gets submitted.
 */
using NorreVio.Core.Application;
using NorreVio.Core.Domain;
using static NorreVio.Core.Domain.ConfigurationValidation;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;
using Microsoft.Win32;
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
namespace NorreVio.Desktop.Studio;

/// <summary>Embedded configuration authoring surface.</summary>
public partial class ProfileWorkspaceView : UserControl, IDisposable
{
    private void ProjectBehavior()
    {
        behaviorProfileId = model.Workspace?.ProfileId;
        var publication = model.BehaviorPublication;
        // Editing requires EditCapable8 access, a writable workspace and a publication. Otherwise
        // all three controls are disabled and timeoutSeconds is read-only.
        var behaviorAvailable = model.Workspace is { Access: ProfileWorkspaceAccess.EditCapable8, IsReadOnly: false } && publication is not null;
        // The tactical option only applies when visibility is OnDemand.
        var tacticalEditable = publication?.Working.Visibility is OverlayVisibility.OnDemand;
        visibilityChoice.IsEnabled = timeoutSeconds.IsEnabled = behaviorAvailable;
        tacticalPreference.IsEnabled = behaviorAvailable && tacticalEditable;
        timeoutSeconds.IsReadOnly = !behaviorAvailable;
        foreach (var control in new Control[] { visibilityChoice, timeoutSeconds, tacticalPreference })
        {
            control.Opacity = control.IsEnabled ? 1 : 0.65;
            Loc.BindValue(control, AutomationProperties.HelpTextProperty, WorkspaceText.T(behaviorAvailable ? "Behavior.EditHelp" : "Behavior.ReadOnlyHelp"));
        }
        var behaviorId = behaviorProfileId;
        var timeout = behaviorId is { } profileId ? model.TimeoutDraft(profileId) : null;
        // The culture is refreshed only when no draft exists, so a draft being typed keeps the
        // culture that formatted its starting text.
        if (timeout is null)
        {
            timeoutProjectionCulture = LocalizationService.Current.Culture;
        }
        var timeoutProjection = timeout?.Text ?? (publication is null ? "" : StudioTimeoutText.Format(publication.Working.OnDemandTimeoutMilliseconds, timeoutProjectionCulture));
        // The text is written only when it differs, so an equal value is never reassigned.
        if (timeoutSeconds.Text != timeoutProjection)
        {
            timeoutSeconds.Text = timeoutProjection;
        }
        // The slider works in seconds. For example, 2500 ms becomes 2.5.
        ProjectCompanionSlider("OnDemandTimeoutSlider", publication?.Working.OnDemandTimeoutMilliseconds is { } timeoutMilliseconds
            ? timeoutMilliseconds / 1000d
            : null, behaviorAvailable);
        // Error text is requested only when the draft has an error and a profile id is known.
        object timeoutErrorText = timeout?.Error is null || behaviorId is not { } activeId ? "" : model.TimeoutErrorDisplay(activeId);
        Loc.BindValue(timeoutError, TextBlock.TextProperty, timeoutErrorText);
        timeoutError.Visibility = timeout?.Error is null ? Visibility.Collapsed : Visibility.Visible;
        // While editable, the help shows the formatted limits in the projection culture, or the
        // error text when the draft has one. A read-only workspace gets the read-only help.
        Loc.BindValue(timeoutSeconds, AutomationProperties.HelpTextProperty, behaviorAvailable
            ? timeout?.Error is null
                ? WorkspaceText.T("Behavior.Timeout.Help", StudioTimeoutText.Format(100, timeoutProjectionCulture), StudioTimeoutText.Format(6000, timeoutProjectionCulture), StudioTimeoutText.Format(100, timeoutProjectionCulture))
                : timeoutErrorText
            : WorkspaceText.T("Behavior.ReadOnlyHelp"));
        // Index 1 is OnDemand and 0 is any other visibility. -1 clears the choice when there is no
        // publication.
        visibilityChoice.SelectedIndex = publication is null ? -1 : publication.Working.Visibility is OverlayVisibility.OnDemand ? 1 : 0;
        tacticalPreference.IsChecked = tacticalEditable && publication?.Working.TacticalMouseEnabled == true;
        object eligibility = tacticalEditable ? model.TacticalConfigurationDisplay : "";
        Loc.BindValue(tacticalEligibility, TextBlock.TextProperty, eligibility);
        // The eligibility line is hidden when its text is empty, which includes every case where
        // tactical editing is off.
        tacticalEligibility.Visibility = string.IsNullOrEmpty(eligibility.ToString()) ? Visibility.Collapsed : Visibility.Visible;
        Loc.BindValue(behaviorRuntime, TextBlock.TextProperty, model.BehaviorRuntimeDisplay);
        var keyHelp = WorkspaceText.T("Behavior.Tactical.KeyHelp");
        Loc.BindValue(tacticalPreference, ToolTipProperty, keyHelp);
        Loc.BindValue(tacticalPreference, AutomationProperties.HelpTextProperty, WorkspaceText.Join(" ", eligibility, keyHelp));
        ProjectTacticalKeyControls(behaviorAvailable);
        Loc.BindValue(behaviorIssue, TextBlock.TextProperty, publication?.WorkingDiagnostic is null ? "" : WorkspaceText.T("Behavior.WorkingIssue"));
        behaviorIssue.Visibility = publication?.WorkingDiagnostic is null ? Visibility.Collapsed : Visibility.Visible;
        // The runtime line is hidden when no runtime availability is reported.
        behaviorRuntime.Visibility = model.CurrentBehaviorRuntimeAvailability.Length == 0
            ? Visibility.Collapsed : Visibility.Visible;
    }
    /// <summary>
    /// A result is current when its revision matches the displayed profile and its context is
    /// visible. If it is the presented result, the global bindings must also still equal the stored
    /// snapshot key by key, with the same count.
    /// </summary>
    private bool BindingFeedbackIsCurrent(WorkspaceAuthoringResult result) =>
        result.Context.WorkingRevision == displayed?.Revision &&
        model.IsAuthoringContextVisible(result.Context) &&
        (!ReferenceEquals(result, presentedBindingResult) || presentedGlobalBindings is { Count: var count } bindings &&
         count == model.SettingsSnapshot.Bindings.Count &&
         bindings.All(pair => model.SettingsSnapshot.Bindings.TryGetValue(pair.Key, out var current) && current == pair.Value));
    private void ShowBindingFeedback(InlineBinding cell, LocatedAuthoringIssue issue)
    {
        // This snapshot is what the popup buttons later compare against.
        presentedBindingResult = model.LastAuthoringResult;
        presentedGlobalBindings = model.SettingsSnapshot.Bindings;
        var conflicts = presentedBindingResult?.Issues.Where(static i => i.BindingConflict is not null)
            .Select(static i => i.BindingConflict!).ToArray() ?? [];
        var match = new BindingConflictMatch { cell = cell, issue = issue, profile = displayed!, view = this };
        // Both sides of every conflict are collected. Only assignments outside this row that use
        // the attempted binding are kept, without duplicates.
        var assignments = conflicts.SelectMany(static c => new[] { c.Assignment, c.Other })
            .Where(RepresentsSameBindingAction).Distinct().ToArray();
        var attempted = new BindingKeyText(issue.AttemptedBinding);
        // With no such assignments the binding is reported as refused. Otherwise the title names
        // the key that conflicts.
        var localizedTitle = assignments.Length == 0
            ? WorkspaceText.T("Binding.RefusedTitle")
            : WorkspaceText.T("Binding.ConflictTitle", attempted);
        // The conflict body lists each owner, separated by "; ". If there are no assignments or no
        // displayed profile, the issue's own explanation is used.
        object localizedBody = assignments.Length == 0 || displayed is not { } profile
            ? BindingIssueExplanation(issue)
            : WorkspaceText.T("Binding.ConflictDetail", attempted,
                new BindingTextParts("; ", assignments.Select(BindingLocationDescription).ToArray()));
        var panel = new StackPanel();
        var titleText = new TextBlock { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        Loc.BindDirectionalValue(titleText, localizedTitle);
        titleText.SetResourceReference(Control.FontSizeProperty, "Studio.SectionSize");
        AutomationProperties.SetAutomationId(titleText, "BindingConflictTitle");
        panel.Children.Add(titleText);
        var explanation = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 12) };
        Loc.BindDirectionalValue(explanation, localizedBody);
        explanation.SetResourceReference(Control.FontSizeProperty, "Studio.BodySize");
        AutomationProperties.SetAutomationId(explanation, "BindingConflictExplanation");
        AutomationProperties.SetLiveSetting(explanation, AutomationLiveSetting.Assertive);
        panel.Children.Add(explanation);
        var buttons = new WrapPanel();
        panel.Children.Add(buttons);
        // Each button is created here, labelled, and added to the wrap panel in call order.
        Button Action(LocalizedMessage label, string automationId, Action invoke)
        {
            var button = new Button { Margin = new Thickness(0, 0, 8, 8), MinWidth = 104 };
            button.SetResourceReference(FrameworkElement.StyleProperty, "Studio.CompactButton");
            Loc.BindValue(button, ContentControl.ContentProperty, label);
            AutomationProperties.SetAutomationId(button, automationId);
            button.Click += (_, _) => invoke();
            buttons.Children.Add(button);
            return button;
        }
        var keep = Action(WorkspaceText.T("Binding.KeepExisting"), "BindingConflictKeep", () =>
            {
                // Keep moves to the first conflicting assignment that has a visible key cell, but
                // only while the popup still matches the latest result. Otherwise the popup is
                // simply hidden.
                if (ReferenceEquals(model.LastAuthoringResult, presentedBindingResult) && BindingFeedbackIsCurrent(model.LastAuthoringResult!)
                    && conflicts.Select(BindingActionTarget).FirstOrDefault(target => target is not null) is { } featureTarget)
                {
                    UpdateLayout();
                    ShowBindingFeatureTarget(featureTarget);
                    return;
                }
                HideBindingFeedback();
            });
        Action(WorkspaceText.T("Binding.ChooseAnother"), "BindingConflictRetry", () =>
        {
            // A stale popup is hidden. A current one closes first, and capture restarts only if
            // the cell for this issue is still attached, enabled, visible and inside a focus
            // scope.
            if (!ReferenceEquals(model.LastAuthoringResult, presentedBindingResult) || !BindingFeedbackIsCurrent(model.LastAuthoringResult!))
            {
                HideBindingFeedback();
                return;
            }
            BindingFeedback.IsOpen = false;
            if (GetBindingPresentation(issue)?.Cell is { } currentCell
                && currentCell.Parent is not null
                && currentCell.KeyButton.IsEnabled
                && IsVisible && FocusManager.GetFocusScope(currentCell) is not null)
            {
                StartBindingCapture(currentCell);
            }
        });
        // The width is min(390 × textScale, max(240, ActualWidth − 20)). For example, a scale of
        // 1.2 and a width of 300 give min(468, 280) = 280.
        var border = new Border
        {
            Width = Math.Min(390 * textScale, Math.Max(240, ActualWidth - 20)),
            Child = panel,
            Padding = new Thickness(14),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
        };
        border.SetResourceReference(Control.BackgroundProperty, "Studio.Raised");
        border.SetResourceReference(Control.BorderBrushProperty, "Studio.Warning");
        border.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Text");
        // Escape closes the popup and returns focus to the binding's key cell.
        border.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                BindingFeedback.IsOpen = false;
                cell.Key.Focus();
                e.Handled = true;
            }
        };
        BindingFeedback.Child = border;
        BindingFeedback.PlacementTarget = cell.Key;
        Loc.BindLanguage(border);
        // The popup opens only when both this view and the key cell are loaded. Keep then takes
        // focus.
        BindingFeedback.IsOpen = IsLoaded && cell.Key.IsLoaded;
        keep.Focus();

        bool RepresentsSameBindingAction(BindingAssignment assignment) =>
            !match.MatchesRow(assignment) && match.IsAttemptedBinding(assignment);
        object BindingLocationDescription(BindingAssignment assignment) => match.OwnerDisplay(assignment);
        // The other assignment of a conflict is mapped to the inline binding whose row matches it,
        // and that row's Key element is returned. The result is null when no row matches.
        FrameworkElement? BindingActionTarget(BindingConflict conflict) => match.OtherAssignment(conflict) is { } other
            ? inlineBindings.Values.FirstOrDefault(binding =>
                new BindingConflictMatch { cell = binding, issue = issue, profile = match.profile, view = this }.MatchesRow(other))?.Key
            : null;
    }
    /// <summary>
    /// The hover timer fires once: it stops itself, then hides the transfer collection only if a
    /// reorder is still running and the pointer is over the origin target.
    /// </summary>
    private void InitializeCollections()
    {
        IndependentCollection.PreviewDragEnter += CollectionOver;
        IndependentCollection.PreviewDragOver += CollectionOver;
        IndependentCollection.PreviewDrop += CollectionDrop;
        originCollectionHover.Tick += (_, _) =>
        {
            originCollectionHover.Stop();
            if (IsReordering && originCollectionTarget is { } target && StudioCollectionReorder.PointerOver(target))
            {
                HideTransferCollection();
            }
        };
        // handledEventsToo makes a drag leaving Pages cancel the queued return even when a child
        // element already handled the event.
        Pages.AddHandler(UIElement.PreviewDragLeaveEvent, new DragEventHandler((_, _) => CancelOriginCollectionReturn()), handledEventsToo: true);
        IndependentCollection.PreviewDragLeave += (_, _) => CancelOriginCollectionReturn();
        moveSlot = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(8, 0, 0, 6),
            Padding = new Thickness(10, 5, 10, 5),
            MinHeight = 32,
        };
        moveSlot.SetResourceReference(Control.StyleProperty, "Studio.CompactButton");
        AutomationProperties.SetAutomationId(moveSlot, "MoveSlotTo");
        Loc.BindValue(moveSlot, ContentControl.ContentProperty, WorkspaceText.T("Transfer.MoveTo"));
        Loc.BindValue(moveSlot, AutomationProperties.NameProperty, WorkspaceText.T("Transfer.Accessible"));
        moveSlot.Click += (_, _) => OpenMoveMenu();
        // The Move-to button is inserted first in the owner heading and docked to the right.
        OwnerHeading.Children.Insert(0, moveSlot);
        DockPanel.SetDock(moveSlot, Dock.Right);
    }
    private void SelectIndependentCollection(object sender, RoutedEventArgs e)
    {
        if (displayed is null)
        {
            return;
        }
        // Incrementing the generation makes completions from earlier Run calls skip their
        // callbacks.
        selectionGeneration++;
        pendingSelection = null;
        navigationIndependent = true;
        model.CancelBindingCapture();
        // The first independent Slot is selected, or none when the collection is empty, and the
        // Variant selection is cleared.
        slotTarget = displayed.IndependentSlots.FirstOrDefault() is { } slot
            ? new SlotTarget(displayed.Id, new IndependentLocation(), slot.Slot.Id) : null;
        variantId = null;
        SelectedOwnerChanged();
        if (DeckControls.IsVisible)
        {
            ShowDeck(1, Independent);
        }
        ShowBindingTabFor(WorkspaceBindingField.IndependentSlot);
    }
    private ReorderIntent? CaptureSelectedSlotMove()
    {
        // The source list is the independent collection when the selected Slot lives there, and
        // the page Slots otherwise.
        var ownerList = slotTarget?.Location is IndependentLocation ? Independent : Slots;
        return slotTarget is { } target && Collection(ownerList) is { } collection
            ? model.CaptureReorder(collection, target.SlotId) : null;
    }
    /// <summary>
    /// The menu is rebuilt on every open. It has one group for the independent collection, then one
    /// per page. Each group offers "before" for every existing Slot plus "at end". For example, a
    /// page with 2 Slots gets 3 items.
    /// </summary>
    private void OpenMoveMenu()
    {
        if (displayed is not { } profile || CaptureSelectedSlotMove() is not { } source)
        {
            return;
        }
        var menu = new ContextMenu();
        Loc.BindLanguage(menu);
        foreach (var (title, destination, existing) in new[]
        {
            (WorkspaceText.T("Transfer.IndependentDestination"),
                new ReorderCollection(profile.Id, ReorderCollectionKind.IndependentSlots, null), profile.IndependentSlots.Select(static slot => slot.Slot).ToArray()),
        }.Concat(profile.Pages.Select(page => (WorkspaceText.T("Transfer.SkillDestination", WorkspaceText.Name(page.Name)),
            new ReorderCollection(profile.Id, ReorderCollectionKind.PageSlots, page.Id), page.Slots.Cast<SlotDocument>().ToArray()))).Where(static row => row.Item3.Length >= 0))
        {
            var group = new MenuItem { HeaderTemplate = Loc.DirectionalTextTemplate };
            Loc.BindValue(group, HeaderedItemsControl.HeaderProperty, title);
            menu.Items.Add(group);
            foreach (var before in Enumerable.Range(0, existing.Length + 1))
            {
                ReorderDestination destinationIntent = before == existing.Length ? new ReorderDestination.AtEnd() : new ReorderDestination.Before(existing[before].Id);
                // The model returns null for a refused position, and that item is then disabled.
                var intent = model.CaptureSlotTransfer(source, destination, destinationIntent);
                var item = new MenuItem
                {
                    IsEnabled = intent is not null,
                    HeaderTemplate = Loc.DirectionalTextTemplate,
                };
                Loc.BindValue(item, HeaderedItemsControl.HeaderProperty, before == existing.Length ? WorkspaceText.T("Transfer.AtEnd") : WorkspaceText.T("Transfer.Before", WorkspaceText.Name(existing[before].Label)));
                item.Click += (_, _) => LastAction = SubmitSlotTransfer(intent!);
                group.Items.Add(item);
            }
            // A group whose items are all disabled gets the unavailable tooltip.
            if (group.Items.Cast<MenuItem>().All(static item => !item.IsEnabled))
            {
                Loc.BindValue(group, ToolTipProperty, WorkspaceText.T("Transfer.Unavailable"));
            }
        }
        moveSlot.ContextMenu = menu;
        menu.PlacementTarget = moveSlot;
        menu.IsOpen = true;
    }
    /// <summary>
    /// The intent is non-null only for a Slot drag owned by this view and accepted by the model as
    /// a move to the end of the independent collection.
    /// </summary>
    private SlotTransferIntent? IndependentDropIntent(DragEventArgs e) =>
        displayed is { } profile && StudioCollectionReorder.TryGetOwnedSlotDrag(e, this, out var source)
            ? model.CaptureSlotTransfer(source, new ReorderCollection(profile.Id, ReorderCollectionKind.IndependentSlots, null), new ReorderDestination.AtEnd()) : null;
    private void CollectionOver(object sender, DragEventArgs e)
    {
        // Variant drags are always refused here. When the drag is owned by this view, the Slot
        // targets are shown and the user is told to pick a Slot.
        if (StudioCollectionReorder.IsVariantDrag(e))
        {
            e.Handled = true;
            e.Effects = DragDropEffects.None;
            if (StudioCollectionReorder.TryGetOwnedVariantDrag(e, this))
            {
                ShowTransferCollection(null, variants: true);
                AnnounceReorder(WorkspaceText.T("Move.Transfer.VariantsChooseSlot"));
            }
            return;
        }
        if (!StudioCollectionReorder.IsSlotDrag(e))
        {
            return;
        }
        e.Handled = true;
        e.Effects = DragDropEffects.None;
        // A Slot dragged from the independent collection itself only queues the return-to-origin
        // timer and keeps the None effect.
        if (StudioCollectionReorder.TryGetOwnedSlotDrag(e, this, out var source) && source.Collection.Kind is ReorderCollectionKind.IndependentSlots)
        {
            QueueOriginCollectionReturn(IndependentCollection);
            return;
        }
        CancelOriginCollectionReturn();
        // Move is offered only when the model accepts the transfer. Otherwise the refusal is
        // announced.
        if (IndependentDropIntent(e) is null)
        {
            AnnounceReorder(WorkspaceText.T("Transfer.Refused"));
            return;
        }
        ShowTransferCollection(null);
        e.Effects = DragDropEffects.Move;
        AnnounceReorder(WorkspaceText.T("Transfer.DropIndependent"));
    }
    private void CollectionDrop(object sender, DragEventArgs e)
    {
        if (StudioCollectionReorder.IsVariantDrag(e))
        {
            e.Handled = true;
            e.Effects = DragDropEffects.None;
            AnnounceReorder(WorkspaceText.T("Move.Transfer.VariantsChooseSlot"));
            return;
        }
        if (!StudioCollectionReorder.IsSlotDrag(e))
        {
            return;
        }
        e.Handled = true;
        e.Effects = DragDropEffects.None;
        if (IndependentDropIntent(e) is not { } intent)
        {
            AnnounceReorder(WorkspaceText.T("Transfer.NoChange"));
            return;
        }
        e.Effects = DragDropEffects.Move;
        // When more than one Slot is being dragged, the whole selection is transferred; otherwise
        // the single captured intent is submitted.
        LastAction = StudioCollectionReorder.TryGetOwnedSlotDrag(e, this, out var source, out var movedSlots) && movedSlots.Length > 1
            ? SubmitSelectionTransfer(movedSlots, intent)
            : SubmitSlotTransfer(intent);
    }
}
