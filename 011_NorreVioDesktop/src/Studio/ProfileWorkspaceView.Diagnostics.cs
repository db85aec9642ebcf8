/*
 * Projects the model's current workspace issues onto the profile workspace.
 * PresentGroupedDiagnostics caches the issues, updates the summary counts and the page-navigation
 * indicator, then refreshes each registered issue indicator. Indicators built by IndicatorTemplate
 * add themselves to issueIndicators while loaded, and each one filters the cached issues by its
 * DataContext. NavigateDiagnostic moves selection and scrolls to the place an issue points to,
 * returning false when the issue no longer fits the displayed profile. The review button and any
 * indicator click both raise ReviewIssuesRequested.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using NorreVio.Core.Application;
using NorreVio.Core.Domain;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView
{
    public event System.EventHandler? ReviewIssuesRequested;

    private void InitializeGroupedDiagnostics()
    {
    }

    private void ReviewIssuesClick(object sender, RoutedEventArgs e)
    {
        ReviewIssuesRequested?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>
    /// The parameter is ignored; issues are always read from model.WorkspaceCurrentIssues.
    /// </summary>
    private void PresentGroupedDiagnostics(IEnumerable<LocatedAuthoringIssue> unused)
    {
        var issues = model.WorkspaceCurrentIssues;
        // RefreshIndicator reads this cache, so it must be assigned before the indicator loop
        // below.
        projectedWorkspaceIssues = issues;
        WorkspaceIssueCounts.Text = StudioCurrentIssueProjection.Counts(issues);
        // Hidden rather than Collapsed keeps the summary's layout space when there are no issues.
        WorkspaceIssueSummary.Visibility = issues.Count == 0 ? Visibility.Hidden : Visibility.Visible;
        // Only issues whose PageId names a page of the displayed profile are passed on; issues
        // without Authoring or PageId are dropped.
        pageNavigationIndicator.Present(issues.Where(i => i.Authoring?.PageId is { } page && displayed?.Pages.Any(item => item.Id == page) == true).ToArray());
        foreach (var icon in issueIndicators) RefreshIndicator(icon);
    }

    /// <summary>
    /// The template stores the owning list in the indicator's Tag.
    /// </summary>
    private System.Windows.FrameworkElementFactory IndicatorTemplate(System.Windows.Controls.ListBox list)
    {
        var icon = new System.Windows.FrameworkElementFactory(typeof(StudioIssueIndicator));
        icon.SetValue(DockPanel.DockProperty, Dock.Right);
        // Loaded registers the indicator and Unloaded removes it and unhooks the handler, so only
        // indicators currently in the tree are refreshed by PresentGroupedDiagnostics.
        icon.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
        {
            if (sender is not StudioIssueIndicator indicator) return;
            indicator.Tag = list;
            issueIndicators.Add(indicator);
            indicator.DataContextChanged += IndicatorContextChanged;
            RefreshIndicator(indicator);
        }));
        icon.AddHandler(FrameworkElement.UnloadedEvent, new RoutedEventHandler((sender, _) =>
        {
            if (sender is not StudioIssueIndicator indicator) return;
            issueIndicators.Remove(indicator);
            indicator.DataContextChanged -= IndicatorContextChanged;
        }));
        icon.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler((_, e) =>
        {
            ReviewIssuesRequested?.Invoke(this, System.EventArgs.Empty);
            // Marking the click handled stops it from bubbling further up to the surrounding list
            // item.
            e.Handled = true;
        }));
        return icon;
    }

    /// <summary>
    /// The cast assumes only StudioIssueIndicator instances subscribe, as IndicatorTemplate does.
    /// </summary>
    private void IndicatorContextChanged(object sender, DependencyPropertyChangedEventArgs e) => RefreshIndicator((StudioIssueIndicator)sender);

    private void RefreshIndicator(StudioIssueIndicator icon)
    {
        // Keeps issues for the displayed profile that carry an authoring location.
        var issues = projectedWorkspaceIssues.Where(i => i.ProfileId == displayed?.Id && i.Authoring is not null);
        // A variant matches only when the issue's slot equals the current slotTarget, so variant
        // rows show issues for the selected slot only; unknown contexts show an empty set.
        icon.Present(issues.Where(i => icon.DataContext switch
        {
            VariantDocument variant => i.Authoring!.VariantId == variant.Id && i.Authoring.Slot == slotTarget,
            SlotDocument slot => i.Authoring?.Slot?.SlotId == slot.Id,
            PageDocument page => i.Authoring?.PageId == page.Id,
            BindingRow binding => MatchesBinding(i.Authoring!, binding),
            _ => false
        }).ToArray());
    }

    /// <summary>
    /// Independent-slot rows also require the same slot id. The default arm covers position rows:
    /// an issue with BindingPosition null and a conflict assigned to position 3 falls back to that
    /// position and matches the row whose Position is 3.
    /// </summary>
    private static bool MatchesBinding(LocatedAuthoringIssue issue, BindingRow binding) => binding.Kind switch
    {
        WorkspaceBindingField.HideOverlay => issue.Field == AuthoringField.HideOverlayBinding,
        WorkspaceBindingField.TacticalNavigation => issue.Field == AuthoringField.TacticalNavigationBinding,
        WorkspaceBindingField.PageNavigation => issue.Field == AuthoringField.PageNavigationBinding,
        WorkspaceBindingField.TacticalHold => issue.Field == AuthoringField.TacticalHoldBinding,
        WorkspaceBindingField.IndependentSlot => issue.Field == AuthoringField.IndependentBinding && issue.Slot?.SlotId == binding.SlotId,
        _ => issue.Field == AuthoringField.PositionBinding && (issue.BindingPosition ?? issue.BindingConflict?.Assignment.Position) == binding.Position
    };

    internal bool NavigateDiagnostic(LocatedAuthoringIssue issue)
    {
        // Returns false without touching selection when no profile is shown, the profile differs,
        // the page is gone, the slot cannot be found, or the slot lacks the variant (with the same
        // asset when the issue names one).
        if (displayed is not { } profile || profile.Id != issue.ProfileId || (issue.PageId is { } page && !profile.Pages.Any(candidate => candidate.Id == page)) || (issue.Slot is { } issueSlot && (SlotOwnership.FindSlot(profile, issueSlot) is not { } slot || (issue.VariantId is { } variant && !slot.Variants.Any(candidate => candidate.Id == variant && (issue.Asset is null || candidate.Asset == issue.Asset)))))) return false;
        // Bumps selectionGeneration and clears pendingSelection before the selection changes
        // below.
        selectionGeneration++;
        pendingSelection = null;
        model.CancelBindingCapture();
        // These six fields are reached through binding rows rather than through slot selection.
        bool profileScoped = issue.Field is AuthoringField.PositionBinding or AuthoringField.HideOverlayBinding or AuthoringField.IndependentBinding or AuthoringField.TacticalNavigationBinding or AuthoringField.PageNavigationBinding or AuthoringField.TacticalHoldBinding;
        bool behavioral = issue.Field is AuthoringField.OverlayVisibility or AuthoringField.OnDemandTimeout or AuthoringField.TacticalMousePreference;
        if (issue.PageId is not null) pageId = issue.PageId;
        // A slot target overwrites page and variant together, so pageId becomes null when the
        // issue has a slot but no page.
        if (issue.Slot is not null) { slotTarget = issue.Slot; pageId = issue.PageId; variantId = issue.VariantId; }
        RefreshAuthoringSelection();
        if (profileScoped)
        {
            // Search order is position rows, independent rows, the three field tags, then the
            // page-navigation row; the first match wins.
            var row = ProfileBindingsList.Items.Cast<BindingRow>()
                .Concat(IndependentBindingsList.Items.Cast<BindingRow>())
                .Concat(new[] { tacticalHoldField.Tag, tacticalPageField.Tag, hideOverlayField.Tag }.OfType<BindingRow>())
                .Concat(pageNavigationRow is null ? [] : new[] { pageNavigationRow })
                .FirstOrDefault(row => MatchesBinding(issue, row));
            // By this point the selection has already been refreshed above.
            if (row is null) return false;
            ShowConfigurationTabFor(InProcessingTab(row.Kind)); SelectBindingRow(row);
            // Only the two list kinds scroll; the other rows are fixed fields.
            var list = row.Kind == WorkspaceBindingField.Position ? ProfileBindingsList : row.Kind == WorkspaceBindingField.IndependentSlot ? IndependentBindingsList : null;
            list?.ScrollIntoView(row); list?.UpdateLayout();
            if (inlineBindings.TryGetValue(row.Identity, out var inline)) inline.Key.BringIntoView();
        }
        else if (behavioral)
        {
            System.Windows.FrameworkElement target = issue.Field == AuthoringField.OverlayVisibility ? visibilityChoice : issue.Field is AuthoringField.OnDemandTimeout ? timeoutSeconds : tacticalPreference;
            ShowConfigurationTabFor(true); target.BringIntoView();
            // Disabled controls are only scrolled into view, not focused.
            if (target.IsEnabled) target.Focus();
        }
        else if (issue.Field is AuthoringField.PitchSemitones or AuthoringField.Speed)
        {
            ShowConfigurationTabFor(true);
            var target = editors[issue.Field == AuthoringField.PitchSemitones ? "ProfilePitch" : "ProfileSpeed"];
            target.BringIntoView();
            if (target.IsEnabled) target.Focus();
        }
        else if (issue.VariantId is not null)
        {
            // Variant issues that fit no earlier branch open deck 2 with the selected variant
            // scrolled into view; issues matching no branch still return true.
            ShowDeck(2, Variants); Variants.ScrollIntoView(SelectedVariant);
        }
        return true;
    }
}
