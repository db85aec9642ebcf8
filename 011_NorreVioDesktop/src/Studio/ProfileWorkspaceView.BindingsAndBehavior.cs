/*
 * Builds the Bindings and Behavior parts of the profile workspace. RefreshBindingRows turns the
 * displayed profile into BindingRow entries and keeps the previous selection by identity. It
 * splits position and independent rows into two lists and hands the full row list to the tactical
 * refresher. Selection changes run through SelectBindingRow and RenderBindingSelection, which
 * share the rebinding flag with the selection and behavior handlers so that programmatic updates
 * are not taken as user edits. BuildBehaviorControls creates the visibility, timeout and
 * tactical-mouse controls, and each writes back to the model only while a behavior profile (and,
 * where needed, a publication) is present.
 */
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using NorreVio.Core.Application;
using NorreVio.Core.Domain;
using NorreVio.Localization.Wpf;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView : UserControl, IDisposable
{
    /// <summary>
    /// With no displayed profile no rows are built, so both lists empty, their placeholders show
    /// and the selection becomes null.
    /// </summary>
    private void RefreshBindingRows()
    {
        // Captured before rebuilding because every row is a new object, so the old selection can
        // only be found again by Identity.
        var selected = bindingSelection?.Identity;
        var rows = new List<BindingRow>();
        if (displayed is { } profile)
        {
            // When a profile is shown, the page navigation row is always first, and it is the
            // fallback selection further down.
            rows.Add(new(WorkspaceBindingField.PageNavigation, null, null,
                "Next Page · " + BindingPresentation.Format(profile.NextPageBinding), "Next Page",
                "Profile Page navigation", BindingPresentation.Format(profile.NextPageBinding), BindingPresentation.Format(profile.NextPageBinding))
            { PhysicalBinding = profile.NextPageBinding });
            // The Hide Overlay row only appears for the two access levels tested here; any other
            // access level omits it.
            if (model.Workspace?.Access is ProfileWorkspaceAccess.EditCapable8 or ProfileWorkspaceAccess.ReadOnly8)
                rows.Add(new(WorkspaceBindingField.HideOverlay, null, null, "Hide Overlay", "Hide Overlay",
                    "", BindingPresentation.Format(profile.HideOverlayBinding), "") { PhysicalBinding = profile.HideOverlayBinding });
            // Tactical rows exist only when OverlayKeyBindings.Tactical yields a key pair for this
            // profile; they join the shared row list but neither ListBox.
            if (OverlayKeyBindings.Tactical(profile) is { } tactical)
            {
                rows.Add(new(WorkspaceBindingField.TacticalHold, null, null, "Hold to open", "Hold to open",
                    "Release to select", BindingPresentation.Format(tactical.Hold),
                    "Hold to open Page 1; release to select. " + BindingPresentation.Format(tactical.Hold)) { PhysicalBinding = tactical.Hold });
                rows.Add(new(WorkspaceBindingField.TacticalNavigation, null, null, "Next Page", "Next Page",
                    "One Page per press", BindingPresentation.Format(tactical.Navigation),
                    "Changes Page only while the activation key is held. " + BindingPresentation.Format(tactical.Navigation)) { PhysicalBinding = tactical.Navigation });
            }
            // Rows cover the larger of the biggest slot count of any page and the highest bound
            // position; DefaultIfEmpty keeps Max from throwing when there are no pages or no
            // bindings. Example: pages with 3 and 5 slots plus bindings on positions 2 and 7 give
            // seven rows, and positions 6 and 7 show a dash for both pages.
            var positionCount = Math.Max(
                profile.Pages.Select(page => page.Slots.Length).DefaultIfEmpty(0).Max(),
                profile.PositionBindings.Keys.DefaultIfEmpty(0).Max());
            for (var position = 1; position <= positionCount; position++)
            {
                // Unbound positions still get a row; GetValueOrDefault yields the default binding,
                // which is what Format and PhysicalBinding then receive.
                var binding = profile.PositionBindings.GetValueOrDefault(position);
                // One label per page in page order, with a dash where a page has no slot at this
                // index; positions are 1-based while slots are 0-based.
                var slots = string.Join(", ", profile.Pages.Select(page => page.Slots.ElementAtOrDefault(position - 1)?.Label ?? "—"));
                var value = BindingPresentation.Format(binding);
                var details = $"{value}\n" + string.Join("\n", profile.Pages.Select(page =>
                    $"{page.Name}: {page.Slots.ElementAtOrDefault(position - 1)?.Label ?? "No Slot at this position"}"));
                rows.Add(new(WorkspaceBindingField.Position, position, null, $"Position {position} · {value}",
                    $"Position {position}", slots, value, details) { PhysicalBinding = binding });
            }
            // Independent rows carry the slot Id instead of a position, which BindingContext uses
            // to target that slot.
            rows.AddRange(profile.IndependentSlots.Select(state => new BindingRow(
                WorkspaceBindingField.IndependentSlot, null, state.Slot.Id,
                $"Independent · {state.Slot.Label} · {BindingPresentation.Format(state.DirectBinding)}",
                state.Slot.Label, "Independent Slot", BindingPresentation.Format(state.DirectBinding), BindingPresentation.Format(state.DirectBinding))
                { PhysicalBinding = state.DirectBinding }));
        }
        // Kept in a field for use outside this method; null when no profile is displayed.
        pageNavigationRow = rows.FirstOrDefault(row => row.Kind == WorkspaceBindingField.PageNavigation);
        // Restores the previous choice when a row with an equal Identity still exists, otherwise
        // falls back to page navigation, then to the first row, then to null.
        bindingSelection = rows.FirstOrDefault(row => row.Identity == selected)
            ?? pageNavigationRow ?? rows.FirstOrDefault();
        // Only position and independent rows are listed here; the full list, tactical rows
        // included, goes to RefreshTacticalBindingRows below.
        Items(ProfileBindingsList, rows.Where(row => row.Kind == WorkspaceBindingField.Position));
        Items(IndependentBindingsList, rows.Where(row => row.Kind == WorkspaceBindingField.IndependentSlot));
        EmptyPositionBindings.Visibility = ProfileBindingsList.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyIndependentBindings.Visibility = IndependentBindingsList.Items.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;
        RebuildBindingHeaders();
        RefreshTacticalBindingRows(rows);
        // Runs last so both lists show the restored bindingSelection after their items were
        // replaced.
        RenderBindingSelection();
    }
    /// <summary>
    /// Gives both binding lists the same item template: a stretched ContentControl whose content is
    /// built in code in its Loaded handler.
    /// </summary>
    private void BuildBindingTemplates()
    {
        foreach (var list in new[] { ProfileBindingsList, IndependentBindingsList })
        {
            var factory = new FrameworkElementFactory(typeof(ContentControl));
            factory.SetValue(HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch);
            factory.AddHandler(LoadedEvent, new RoutedEventHandler((sender, _) =>
            {
                var cell = (ContentControl)sender;
                var text = cell.DataContext is BindingRow columns
                    ? columns.Display : cell.DataContext?.ToString() ?? "";
                // A trimmed TextBlock with the row's Display (or the context's ToString) is the
                // fallback content; for a BindingRow context the inline row below replaces it at
                // once.
                if (cell.Content is null)
                    cell.Content = new TextBlock
                    {
                        Margin = new Thickness(12, 7, 12, 7),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        Text = text
                    };
                // Tag marks a cell that is already wired; Loaded can fire more than once for the
                // same element, and without this guard each firing would add another
                // DataContextChanged subscription.
                if (cell.Tag is null)
                {
                    cell.Tag = true;
                    var inline = new InlineBindingCell { cell = cell, view = this };
                    inline.Refresh();
                    // A recycled container gets a new DataContext without a new Loaded, so the
                    // inline row is rebuilt on each change.
                    cell.DataContextChanged += inline.OnDataContextChanged;
                }
            }));
            list.ItemTemplate = new DataTemplate { VisualTree = factory };
        }
    }
    /// <summary>
    /// Independent rows target their slot on the displayed profile; position rows are scoped to the
    /// current pageId; every other row, and an independent row lacking a profile or slot Id, gets a
    /// context with no page.
    /// </summary>
    private WorkspaceAuthoringContext? BindingContext(BindingRow row) =>
        row.Kind == WorkspaceBindingField.IndependentSlot && displayed is { } profile && row.SlotId is { } slotId
        ? model.CaptureAuthoringContext(slot: new SlotTarget(profile.Id, new IndependentLocation(), slotId))
        : model.CaptureAuthoringContext(row.Kind == WorkspaceBindingField.Position ? pageId : null);

    private void BindingTargetChanged(object sender, SelectionChangedEventArgs e)
    {
        // rebinding is set while RenderBindingSelection assigns SelectedItem, so that assignment
        // does not loop back into SelectBindingRow.
        if (rebinding || ProfileBindingsList.SelectedItem is not BindingRow row) return;
        SelectBindingRow(row);
    }

    private void IndependentBindingTargetChanged(object sender, SelectionChangedEventArgs e)
    {
        // Same guard as the position list.
        if (rebinding || IndependentBindingsList.SelectedItem is not BindingRow row) return;
        SelectBindingRow(row);
    }

    /// <summary>
    /// Shared by both list handlers: cancels any running key capture, switches to the tab for the
    /// row's kind, then syncs both lists and the status text.
    /// </summary>
    private void SelectBindingRow(BindingRow row)
    {
        model.CancelBindingCapture();
        bindingSelection = row;
        ShowBindingTabFor(row.Kind);
        RenderBindingSelection();
        RefreshStatus();
    }
    private void RenderBindingSelection()
    {
        // The earlier flag value is restored in finally rather than cleared, so a call made while
        // rebinding is already set leaves it set.
        var saved = rebinding;
        rebinding = true;
        try
        {
            // Each list selects the row only when it has that list's kind, so a navigation, hide
            // or tactical selection clears both lists.
            ProfileBindingsList.SelectedItem =
                bindingSelection?.Kind == WorkspaceBindingField.Position ? bindingSelection : null;
            IndependentBindingsList.SelectedItem =
                bindingSelection?.Kind == WorkspaceBindingField.IndependentSlot ? bindingSelection : null;
        }
        finally { rebinding = saved; }
    }
    private void ClearSelectedBinding()
    {
        // Does nothing without a selection or when the model returns no authoring context.
        if (bindingSelection is not { } row || BindingContext(row) is not { } context) return;
        model.CancelBindingCapture();
        // Clearing is a SetWorkspaceBinding with a null binding for the row's kind and position;
        // the resulting task is kept in LastAction.
        LastAction = model.ExecuteAuthoringAsync(context, session =>
            session.SetWorkspaceBinding(context, row.Kind, null, row.Position), "Clear binding");
    }

    /// <summary>
    /// When a current issue equal to this authoring issue exists, its affected item is prefixed to
    /// the explanation; otherwise only the diagnostic explanation is shown.
    /// </summary>
    private object IssueDetails(LocatedAuthoringIssue issue) =>
        model.WorkspaceCurrentIssues.FirstOrDefault(item => item.Authoring == issue) is { } current
        ? WorkspaceText.Join("\n", StudioIssuePresentation.For(current).AffectedItem,
            StudioIssuePresentation.ExplanationDisplay(current))
        : StudioDiagnosticProjection.ExplanationDisplay(issue);
    private static object IssueSummary(LocatedAuthoringIssue issue) => StudioDiagnosticProjection.ExplanationDisplay(issue);

    /// <summary>
    /// Builds the behavior section: heading, runtime availability text, a grid holding visibility,
    /// timeout and the Appearance control, the tactical-mouse row, tactical key controls and the
    /// working-issue text.
    /// </summary>
    private void BuildBehaviorControls()
    {
        var heading = Text(BehaviorFields, "BehaviorHeading", WorkspaceText.T("Behavior.Heading"));
        heading.FontWeight = FontWeights.SemiBold;
        heading.SetResourceReference(TextBlock.FontSizeProperty, "Studio.SectionSize");
        // Heading and Appearance are detached so the heading can be appended at the end and
        // Appearance moved into the options grid, since an element cannot have two parents.
        BehaviorFields.Children.Remove(heading);
        BehaviorFields.Children.Remove(Appearance);
        BehaviorFields.Children.Add(heading);
        heading.Margin = new Thickness(0, 0, 0, 4); heading.TextWrapping = TextWrapping.Wrap;
        ((DependencyObject)heading).BindValue(ToolTipProperty, WorkspaceText.T("Behavior.ProfileHint"));
        behaviorRuntime = Text(BehaviorFields, "BehaviorRuntimeAvailability", model.BehaviorRuntimeDisplay);
        behaviorRuntime.Margin = new Thickness(0, 3, 0, 4); behaviorRuntime.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Warning");
        behaviorOptions = new();
        // Five columns: two equal star columns for visibility and timeout, 12-pixel gaps, and an
        // auto-width column 4 that holds Appearance.
        behaviorOptions.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        behaviorOptions.ColumnDefinitions.Add(new() { Width = new GridLength(12) });
        behaviorOptions.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        behaviorOptions.ColumnDefinitions.Add(new() { Width = new GridLength(12) });
        behaviorOptions.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        for (var index = 0; index < 3; index++)
            behaviorOptions.RowDefinitions.Add(new() { Height = GridLength.Auto });
        Appearance.Margin = new(0, 0, 0, 5); Appearance.VerticalAlignment = VerticalAlignment.Bottom;
        Grid.SetColumn(Appearance, 4); behaviorOptions.Children.Add(Appearance);
        var visibilityColumn = new StackPanel(); behaviorTimeoutGroup = new();
        behaviorOptions.Children.Add(visibilityColumn); behaviorOptions.Children.Add(behaviorTimeoutGroup);
        Grid.SetColumn(behaviorTimeoutGroup, 2);
        BehaviorFields.Children.Add(behaviorOptions);
        visibilityChoice = Choice(visibilityColumn, "OverlayVisibility", WorkspaceText.T("Behavior.Visibility"), [
            OverlayVisibility.AlwaysVisible, OverlayVisibility.OnDemand],
            (_, _) =>
            {
                // Writes only for a real user choice with a behavior profile and publication
                // present; index 0 maps to AlwaysVisible and any other index to OnDemand.
                if (!rebinding && behaviorProfileId is { } id && model.BehaviorPublication is { } publication &&
                    visibilityChoice.SelectedIndex >= 0)
                {
                    model.SetBehavior(id, ProfileBehaviorField.Visibility,
                        publication.Working with
                        {
                            Visibility = visibilityChoice.SelectedIndex == 0
                                ? OverlayVisibility.AlwaysVisible : OverlayVisibility.OnDemand
                        });
                }
            });
        visibilityChoice.HorizontalAlignment = HorizontalAlignment.Stretch;
        var timeoutLabel = Text(behaviorTimeoutGroup, "TimeoutLabel", WorkspaceText.T("Behavior.Timeout.Label"));
        timeoutSeconds = Identify(new TextBox { FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new(0, 3, 0, 5), Padding = new(8, 5, 8, 5) }, "OnDemandTimeoutSeconds", WorkspaceText.T("Behavior.Timeout.Accessible"));
        AutomationProperties.SetLabeledBy(timeoutSeconds, timeoutLabel);
        behaviorTimeoutGroup.Children.Add(timeoutSeconds);
        // Each keystroke is passed as raw text with timeoutProjectionCulture; committing happens
        // separately on focus loss or Enter.
        timeoutSeconds.TextChanged += (_, _) =>
        {
            if (!rebinding && behaviorProfileId is { } id)
                model.EditTimeoutText(id, timeoutSeconds.Text, timeoutProjectionCulture);
        };
        timeoutSeconds.LostKeyboardFocus += (_, _) => CommitBehaviorTimeout();
        // Enter is marked handled after committing so the key goes no further.
        timeoutSeconds.KeyDown += (_, e) => { if (e.Key == Key.Enter) { CommitBehaviorTimeout(); e.Handled = true; } };
        // The tactical preference is written only while the working visibility is OnDemand; an
        // indeterminate check state counts as off.
        void TacticalPreferenceChanged(object sender, RoutedEventArgs args)
        {
            if (!rebinding && behaviorProfileId is { } id && model.BehaviorPublication is
               { Working.Visibility: OverlayVisibility.OnDemand } publication)
                model.SetBehavior(id, ProfileBehaviorField.TacticalMouseEnabled,
                   publication.Working with { TacticalMouseEnabled = tacticalPreference.IsChecked == true });
        }
        timeoutError = Text(behaviorTimeoutGroup, "OnDemandTimeoutError");
        timeoutError.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Warning");
        // A polite live setting lets screen readers announce changes to this text without
        // interrupting.
        AutomationProperties.SetLiveSetting(timeoutError, AutomationLiveSetting.Polite);
        tacticalPreference = Identify(new CheckBox { Margin = new(0, 4, 0, 4) }, "TacticalMousePreference",
            WorkspaceText.T("Behavior.Tactical.Accessible"));
        var preferenceLabel = new TextBlock { TextWrapping = TextWrapping.Wrap };
        preferenceLabel.BindValue(TextBlock.TextProperty, WorkspaceText.T("Behavior.Tactical.Label"));
        tacticalPreference.Content = preferenceLabel;
        tacticalPreference.SetResourceReference(Control.FontSizeProperty, "Studio.BodySize");
        var tacticalRow = new DockPanel { Margin = new(0, 2, 0, 0) };
        BehaviorFields.Children.Add(tacticalRow);
        tacticalPreference.Margin = new(0, 4, 12, 4);
        DockPanel.SetDock(tacticalPreference, Dock.Left);
        tacticalRow.Children.Add(tacticalPreference);
        tacticalPreference.Checked += TacticalPreferenceChanged;
        tacticalPreference.Unchecked += TacticalPreferenceChanged;
        tacticalEligibility = Text(tacticalRow, "TacticalMouseEligibility");
        tacticalEligibility.TextWrapping = TextWrapping.Wrap;
        tacticalEligibility.VerticalAlignment = VerticalAlignment.Center;
        tacticalEligibility.SetResourceReference(Control.FontSizeProperty, "Studio.SmallSize");
        AutomationProperties.SetLiveSetting(tacticalEligibility, AutomationLiveSetting.Polite);
        BuildTacticalKeyControls();
        behaviorIssue = Text(BehaviorFields, "BehaviorWorkingIssue");
        behaviorIssue.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Warning");
        AutomationProperties.SetLiveSetting(behaviorIssue, AutomationLiveSetting.Polite);
        // Applies wrapping and the small font size to every direct TextBlock of the section and of
        // the timeout group, the heading included.
        foreach (var text in BehaviorFields.Children.OfType<TextBlock>()
            .Concat(behaviorTimeoutGroup.Children.OfType<TextBlock>()))
        {
            text.TextWrapping = TextWrapping.Wrap;
            text.SetResourceReference(Control.FontSizeProperty, "Studio.SmallSize");
        }
        // Control.FontSizeProperty and TextBlock.FontSizeProperty are the same WPF property, so
        // the loop above overwrote the heading's section size; it is restored here.
        heading.SetResourceReference(Control.FontSizeProperty, "Studio.SectionSize");
        BehaviorRegion.SizeChanged += (_, _) => ApplyConfigurationLayout();
    }

    /// <summary>
    /// Commits the pending timeout text for the behavior profile and refreshes the view; skipped
    /// while rebinding or when no behavior profile is set.
    /// </summary>
    private void CommitBehaviorTimeout()
    {
        if (!rebinding && behaviorProfileId is { } id)
        {
            model.CommitTimeout(id); Refresh();
        }
    }
}
