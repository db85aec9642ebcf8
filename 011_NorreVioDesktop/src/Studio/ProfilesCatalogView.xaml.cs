/*
 * A control that lays out the model's filtered profiles as rows of cards; Regroup derives the
 * number of columns per row from width and text scale. Model changes, resizes and
 * ApplyPresentation all lead to Regroup, which rebuilds the rows only when the column count or the
 * id sequence has changed, or when forced, and then restores focus or scroll position through
 * RevealAsync. RevealAsync and CancelReveal share a generation counter, so a newer reveal, or
 * focus moving outside the list, stops an older reveal that is still waiting for layout.
 * Navigation keys inside a card are turned into indices in the filtered list and sent through the
 * same reveal path. The control also hosts the filter chips, the create panel, and the import and
 * recovery dialogs, and exposes pending async work through LastAction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NorreVio.Localization.Wpf;

namespace NorreVio.Desktop.Studio;

/// <summary>Grouped catalog with continuous search, named filters, and titled covers.</summary>
public partial class ProfilesCatalogView : UserControl, IDisposable
{
    /// <summary>
    /// Ids in the order of the last rebuild; Regroup compares them with the current order to skip
    /// needless rebuilds.
    /// </summary>
    IReadOnlyList<Guid> groupedIds = [];
    /// <summary>
    /// Every reveal and every cancel increments this counter; a reveal whose captured value no
    /// longer matches gives up after its await. Wrapping is unchecked, so overflow never throws.
    /// </summary>
    long focusGeneration;
    /// <summary>
    /// The pending target and its focus flag survive a Regroup that runs during a reveal, so the
    /// rebuilt rows re-target the same card.
    /// </summary>
    Guid? pendingRevealId;
    bool pendingRevealFocus;
    /// <summary>
    /// Guards against subscribing twice, since Loaded and Unloaded can fire repeatedly.
    /// </summary>
    bool listening;
    bool createDraftInitialized;
    StudioOperationDialog? importDialog;
    StudioCandidateDialog? recoveryDialog;
    /// <summary>
    /// Set while candidate recovery is being entered; it blocks a second recovery click and the
    /// import dialog.
    /// </summary>
    bool openingRecovery;
    public StudioShellViewModel Model { get; }
    public int Columns { get; private set; } = 1;
    public double TextScale { get; private set; } = 1;
    /// <summary>
    /// For example, a scale of 1 gives 276 and a scale of 1.5 gives 370.
    /// </summary>
    public double CardHeight => 88 + 188 * TextScale;
    /// <summary>
    /// Starts from the system's client-area animation setting until ApplyPresentation overrides it.
    /// </summary>
    public bool ReduceMotion { get; private set; } = !SystemParameters.ClientAreaAnimation;
    public Guid? FocusedProfileId { get; private set; }
    /// <summary>Scroll viewport that owns cards.</summary>
    public ListBox CardViewport => Cards;
    /// <summary>Stable title; the viewport below the search scrolls behind it in one continuous direction.</summary>
    public FrameworkElement CatalogHeader => Header;
    /// <summary>Persistent action bar; cards scroll behind it in one continuous direction.</summary>
    public FrameworkElement CatalogFooter => Footer;
    /// <summary>
    /// Counts only cards present in the visual tree, which can be fewer than the filtered profiles
    /// when rows are not realized.
    /// </summary>
    public int RealizedCardCount => Descendants<ProfileCardView>(Cards).Count();
    /// <summary>Completion status for keyboard and focus operations.</summary>
    public Task LastAction { get; private set; } = Task.CompletedTask;
    public ProfilesCatalogView(StudioShellViewModel model, ResourceDictionary? resources = null)
    {
        Model = model;
        // Cards receive this same dictionary, so a caller-supplied dictionary restyles the whole
        // catalog.
        Resources = resources ?? new ResourceDictionary { Source = new Uri("/NorreVio.Desktop;component/Studio/Resources/Studio.xaml", UriKind.Relative) };
        InitializeComponent();
        DataContext = model;
        Loc.BindLanguage(this, true);
        // The model subscription exists only while the control is loaded, and Unloaded also drops
        // any pending reveal.
        Loaded += (_, _) => { Listen(); Refresh(); };
        Unloaded += (_, _) => { CancelReveal(); Unlisten(); };
        PreviewGotKeyboardFocus += (_, e) =>
        {
            // Focus moving to anything outside the card list cancels a pending reveal, so the
            // reveal does not pull focus back.
            if (e.NewFocus is DependencyObject focused && Ancestor<ListBox>(focused) != Cards) CancelReveal();
        };
        // The empty panel keeps 20 px on each side up to 720; a width of 500 gives 460, and the
        // value never goes below 0.
        SizeChanged += (_, _) => { EmptyPanel.Width = Math.Max(0, Math.Min(720, ActualWidth - 40)); Regroup(); };
        // Each chip keeps its filter in Tag, which both the click handler and RefreshOriginChips
        // read back.
        foreach (var filter in new[] { StudioCatalogFilter.All, StudioCatalogFilter.Owned, StudioCatalogFilter.Community })
        {
            var chip = new Button { Tag = filter, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 3, 12, 3), MinHeight = 30 };
            chip.SetResourceReference(FontSizeProperty, "Studio.SmallSize");
            AutomationProperties.SetAutomationId(chip, "CatalogFilter_" + filter);
            chip.Click += (_, _) => { Model.CatalogFilter = (StudioCatalogFilter)chip.Tag; UpdateVisibleCovers(); };
            OriginChips.Children.Add(chip);
        }
        // Scrolling changes which cards are in view, so every realized card re-reports its cover
        // visibility.
        Cards.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => UpdateVisibleCovers()));
        PreviewKeyDown += OnCatalogKey;
    }
    void Listen() { if (!listening) { Model.Changed += ModelChanged; listening = true; } }
    void Unlisten() { if (listening) { Model.Changed -= ModelChanged; listening = false; } }
    void ModelChanged(object? sender, EventArgs e) => Refresh();

    /// <summary>
    /// The title is 30 or 40 times the scale depending on width; at width 800 and scale 1.25 it is
    /// 37.5. The search box stops growing at scale 1.2, or 288. The regroup is forced because
    /// CardHeight and column sizing depend on TextScale even when the column count stays the same.
    /// </summary>
    public void ApplyPresentation(double textScale, bool reducedMotion)
    {
        TextScale = textScale;
        ReduceMotion = reducedMotion;
        TitleText.FontSize = (ActualWidth < 950 ? 30 : 40) * textScale;
        Eyebrow.Visibility = textScale >= 1.5 ? Visibility.Collapsed : Visibility.Visible;
        Tagline.Visibility = textScale >= 1.5 ? Visibility.Collapsed : Visibility.Visible;
        SearchBoxHost.Width = 240 * Math.Min(textScale, 1.2);
        EmptyArt.Height = textScale >= 1.5 ? 70 : 110;
        EmptyArt.Width = EmptyArt.Height;
        Regroup(force: true);
    }

    /// <summary>
    /// Called on load and on every model change. Without a search and with the All filter, the
    /// count is a plain total; otherwise it shows filtered against total. The notice's visibility
    /// follows DiagnosticSummary, while its text comes from DiagnosticSummaryDisplay. The empty
    /// panel and the card list are shown exclusively, and the empty texts distinguish "no profiles"
    /// from "no matches".
    /// </summary>
    void Refresh()
    {
        ReviewImportedProfiles.Visibility = Model.ContentRepairCandidates.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        Loc.BindValue(ReviewImportedProfiles, ContentProperty, ProfileText.Count("Catalog.ReviewImported", Model.ContentRepairCandidates.Count));
        Loc.BindValue(CountText, TextBlock.TextProperty, Model.SearchText.Length == 0 && Model.CatalogFilter == StudioCatalogFilter.All
            ? ProfileText.Count("Catalog.Count", Model.Profiles.Count)
            : ProfileText.Count("Catalog.FilteredCount", Model.Profiles.Count, Model.FilteredProfiles.Count));
        RefreshOriginChips();
        var active = Model.Profiles.FirstOrDefault(p => p.ProfileId == Model.Projection?.Application.ActiveProfile);
        var activeText = active is null ? ProfileText.T("Catalog.NoActive") : ProfileText.T("Catalog.Active", ProfileText.StateTitle(active.Presentation.State), WorkspaceText.Name(active.Name));
        Loc.BindDirectionalValue(ActiveText, activeText);
        Loc.BindDirectionalToolTip(ActiveText, activeText);
        if (active is null) ActiveText.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Secondary");
        else ActiveText.Foreground = active.Presentation.Accent;
        Create.IsEnabled = ConfirmCreate.IsEnabled = !Model.IsCreating;
        Loc.BindValue(Notice, TextBlock.TextProperty, Model.DiagnosticSummaryDisplay);
        Notice.Visibility = string.IsNullOrWhiteSpace(Model.DiagnosticSummary) ? Visibility.Collapsed : Visibility.Visible;
        Empty.Visibility = Model.FilteredProfiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Cards.Visibility = Model.FilteredProfiles.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        SearchRow.Visibility = Model.Profiles.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        Header.BorderThickness = Model.Profiles.Count == 0 ? new Thickness(0) : new Thickness(0, 0, 0, 1);
        Loc.BindValue(EmptyTitle, TextBlock.TextProperty, ProfileText.T(Model.Profiles.Count == 0 ? "Catalog.EmptyTitle" : "Catalog.NoMatches"));
        Loc.BindValue(EmptyHelp, TextBlock.TextProperty, ProfileText.T(Model.Profiles.Count == 0 ? "Catalog.EmptyHelp" : "Catalog.SearchHelp"));
        Loc.BindValue(FooterGuidance, TextBlock.TextProperty, ProfileText.T(Model.Profiles.Count == 0 ? "Catalog.EmptyFooter" : "Catalog.Footer"));
        Regroup();
    }
    void RefreshOriginChips()
    {
        // The Owned count is derived as total minus community, not counted separately.
        int community = Model.CommunityProfileCount, total = Model.Profiles.Count;
        foreach (Button chip in OriginChips.Children)
        {
            var filter = (StudioCatalogFilter)chip.Tag;
            int count = filter switch { StudioCatalogFilter.Owned => total - community, StudioCatalogFilter.Community => community, _ => total };
            Loc.Bind(chip, ContentProperty, filter switch { StudioCatalogFilter.Owned => "Profiles.Catalog.Filter.Owned", StudioCatalogFilter.Community => "Profiles.Catalog.Filter.Community", _ => "Profiles.Catalog.Filter.All" }, count);
            bool selected = Model.CatalogFilter == filter;
            chip.SetResourceReference(BorderBrushProperty, selected ? "Studio.Accent" : "Studio.Border");
            chip.SetResourceReference(BackgroundProperty, selected ? "Studio.Selected" : "Studio.Surface");
            // The selected chip gets a status text for assistive technology; the other chips get
            // an empty status.
            AutomationProperties.SetItemStatus(chip, selected ? Loc.Text("Community.Selected") : "");
        }
    }

    /// <summary>
    /// Columns = floor((available + 22) / (target + 22)), where available is the width less the
    /// scrollbar and 14, with a minimum of 1. Width 1000 with a 17 px scrollbar gives 969, then 991
    /// / 492 = 2 columns at target 470; at target 600, 991 / 622 gives 1.
    /// </summary>
    void Regroup(bool force = false)
    {
        double available = Math.Max(1, ActualWidth - SystemParameters.VerticalScrollBarWidth - 14);
        int target = TextScale >= 1.5 ? 600 : 470;
        int next = Math.Max(1, (int)Math.Floor((available + 22) / (target + 22.0)));
        var ids = Model.FilteredProfiles.Select(c => c.ProfileId).ToArray();
        if (!force && next == Columns && groupedIds.SequenceEqual(ids)) return;
        var focused = Descendants<ProfileCardView>(Cards).FirstOrDefault(c => c.IsKeyboardFocusWithin);
        // The restore target is the focused card, then a pending reveal, then the first visible
        // card, which keeps the scroll position. Focus is restored only when a card had it or a
        // reveal asked for it.
        bool restoreFocus = focused is not null || pendingRevealFocus;
        var restoreId = focused?.ProfileId ?? pendingRevealId ?? FirstVisibleProfile();
        Columns = next; groupedIds = ids;
        var rows = new List<StudioCardRow>();
        for (int index = 0; index < Model.FilteredProfiles.Count; index += Columns)
            rows.Add(new StudioCardRow(this, [.. Model.FilteredProfiles.Skip(index).Take(Columns)]));
        Cards.ItemsSource = rows;
        // Skipped when the target is no longer in the filtered list.
        if (restoreId is { } selected && ids.Contains(selected)) _ = RevealAsync(selected, restoreFocus);
    }
    Guid? FirstVisibleProfile()
        => Descendants<ProfileCardView>(Cards).FirstOrDefault(IsCardInViewport)?.ProfileId;
    /// <summary>
    /// Linear search of the filtered list; returns -1 when absent, which callers use as "not
    /// shown".
    /// </summary>
    public int IndexOf(Guid id)
    {
        for (int item = 0; item < Model.FilteredProfiles.Count; item++)
            if (Model.FilteredProfiles[item].ProfileId == id) return item;
        return -1;
    }

    internal void RememberFocus(Guid id)
    {
        FocusedProfileId = id;
        RefreshCoverDisclosure(Model.FilteredProfiles.FirstOrDefault(c => c.ProfileId == id));
    }
    /// <summary>
    /// A null card clears the disclosure. Hidden rather than Collapsed keeps layout space reserved
    /// while the cover issue and the footer guidance swap places.
    /// </summary>
    internal void RefreshCoverDisclosure(StudioProfileCard? card)
    {
        bool problem = card?.CoverDiagnostic != null;
        Loc.BindValue(CoverIssue, AutomationProperties.NameProperty, problem ? ProfileText.T("Catalog.CoverAccessible", card!.DisplayName) : "");
        CoverIssue.Visibility = problem ? Visibility.Visible : Visibility.Hidden;
        FooterGuidance.Visibility = problem ? Visibility.Hidden : Visibility.Visible;
    }
    public Task FocusProfileAsync(Guid id) => RevealAsync(id, true);

    void CancelReveal()
    {
        unchecked { focusGeneration++; }
        pendingRevealId = null;
        pendingRevealFocus = false;
    }
    /// <summary>
    /// Scrolls the row at index / Columns into view (index 5 with 2 columns is row 2), then yields
    /// at Loaded priority. After the wait, the reveal stops if it was superseded, if the control is
    /// hidden, or if the profile has left the list. The finally block clears the pending state only
    /// when this reveal is still the latest one.
    /// </summary>
    async Task RevealAsync(Guid id, bool focus)
    {
        long generation = unchecked(++focusGeneration);
        pendingRevealId = id; pendingRevealFocus = focus;
        try
        {
            int index = IndexOf(id);
            // With no rows there is nothing to scroll to.
            if (index < 0 || Cards.Items.Count == 0) return;
            Cards.ScrollIntoView(Cards.Items[index / Columns]);
            // Row virtualization realizes the target after the scroll request settles.
            await Dispatcher.InvokeAsync(static () => { }, DispatcherPriority.Loaded);
            if (generation != focusGeneration || !IsVisible || IndexOf(id) < 0) return;
            Cards.UpdateLayout();
            var card = Descendants<ProfileCardView>(Cards).FirstOrDefault(c => c.ProfileId == id);
            if (card is null) return;
            // Keep the roving row entirely inside the scrolling catalog, clear of the action bars.
            card.BringIntoView(new Rect(-2, -2, card.ActualWidth + 4, card.ActualHeight + 4));
            if (focus) card.Focus();
            UpdateVisibleCovers();
        }
        finally { if (generation == focusGeneration) { pendingRevealId = null; pendingRevealFocus = false; } }
    }
    /// <summary>
    /// Acts only when the key comes from inside a card. Right and Left swap under right-to-left
    /// flow. Page keys move by whole visible rows times Columns: a height of 800 with CardHeight
    /// 276 fits 2 rows, so with 2 columns they move by 4. Other targets are clamped, so Up from
    /// index 1 with 2 columns lands on 0.
    /// </summary>
    void OnCatalogKey(object sender, KeyEventArgs e)
    {
        if (Ancestor<ProfileCardView>(e.OriginalSource as DependencyObject)?.ProfileId is not { } id) return;
        int current = IndexOf(id), last = Model.FilteredProfiles.Count - 1;
        if (current < 0) return;
        int rowStride = Math.Max(1, (int)(Cards.ActualHeight / (CardHeight + 22))) * Columns;
        int target = e.Key switch
        {
            Key.Right => current + (FlowDirection == FlowDirection.RightToLeft ? -1 : 1),
            Key.Left => current + (FlowDirection == FlowDirection.RightToLeft ? 1 : -1),
            Key.Up => current - Columns, Key.Down => current + Columns,
            Key.Home => 0, Key.End => last, Key.PageUp => current - rowStride, Key.PageDown => current + rowStride,
            Key.Tab => current + (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1),
            _ => -999
        };
        // -999 marks an unrelated key. Tab beyond either end is left unhandled, so focus leaves
        // the list normally.
        if (target == -999 || (e.Key == Key.Tab && (target < 0 || target > last))) return;
        e.Handled = true;
        LastAction = FocusProfileAsync(Model.FilteredProfiles[Math.Clamp(target, 0, last)].ProfileId);
    }
    internal bool IsCardInViewport(ProfileCardView card)
    {
        // A partially visible card counts as in view; cards not connected to a presentation source
        // never do.
        if (!card.IsLoaded || !Cards.IsVisible || PresentationSource.FromVisual(card) is null) return false;
        var origin = card.TranslatePoint(new Point(), Cards);
        return origin.Y + card.ActualHeight > 0 && origin.Y < Cards.ActualHeight;
    }
    void UpdateVisibleCovers()
    {
        foreach (var card in Descendants<ProfileCardView>(Cards)) card.UpdateVisible();
    }
    internal void Open(Guid id) => LastAction = Model.OpenProfileAsync(id);
    /// <summary>
    /// A visible dialog is simply activated. The flag is reset in finally, so a failed entry leaves
    /// recovery clickable again.
    /// </summary>
    async void RecoveryClick(object sender, RoutedEventArgs e)
    {
        if (recoveryDialog is { IsVisible: true }) { recoveryDialog.Activate(); return; }
        if (openingRecovery || Window.GetWindow(this) is not { } owner) return;
        openingRecovery = true;
        try
        {
            LastAction = Model.EnterCandidateRecoveryAsync();
            await LastAction;
            recoveryDialog = new StudioCandidateDialog(Model, owner);
            StudioModal.Show(recoveryDialog, owner);
        }
        finally { openingRecovery = false; }
    }
    /// <summary>Finds export and duplicate operations an earlier run left unfinished and settles each through the session.</summary>
    async void RecoverInterruptedClick(object sender, RoutedEventArgs e)
    {
        RecoverInterrupted.IsEnabled = false;
        try
        {
            var recovery = await Model.DiscoverRecoveryAsync();
            foreach (var entry in recovery.Entries) await Model.ReconcileRecoveryAsync(entry);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Model.ReportPresentationFailure(IssueCopy.Text("Studio.Notice.OperationStartFailed",
                "The operation could not start. Check the selected Profile or file and try again. If it continues, use Send Report."), exception);
        }
        finally { RecoverInterrupted.IsEnabled = true; }
    }
    void ImportClick(object sender, RoutedEventArgs e)
    {
        // Blocked while recovery is opening, so the two dialogs are not started together.
        if (openingRecovery) return;
        if (importDialog is { IsVisible: true }) { importDialog.Activate(); return; }
        if (Window.GetWindow(this) is { } owner)
        {
            importDialog = new StudioOperationDialog(Model, owner, "Import", null);
            StudioModal.Show(importDialog, owner);
        }
    }

    void ClearSearchClick(object sender, RoutedEventArgs e)
    {
        Model.ClearSearch();
        Search.Focus();
        UpdateVisibleCovers();
    }

    void CreateClick(object sender, RoutedEventArgs e)
    {
        // A name already typed is kept; only an untouched field gets the catalog default.
        if (!createDraftInitialized)
        {
            if (NewName.Text.Length == 0) NewName.Text = Loc.Text("Profiles.Catalog.DefaultName");
            createDraftInitialized = true;
        }
        CreatePanel.Visibility = Visibility.Visible;
        NewName.Focus();
        NewName.SelectAll();
    }

    void CancelCreateClick(object sender, RoutedEventArgs e)
    {
        CreatePanel.Visibility = Visibility.Collapsed;
        Create.Focus();
    }

    /// <summary>
    /// The panel collapses only after creation completes; if the task faults, the await throws and
    /// the panel stays open.
    /// </summary>
    async void ConfirmCreateClick(object sender, RoutedEventArgs e)
    {
        LastAction = Model.CreateProfileAsync(NewName.Text);
        await LastAction;
        CreatePanel.Visibility = Visibility.Collapsed;
    }
    /// <summary>
    /// Hides the covers of realized cards without awaiting the returned tasks.
    /// </summary>
    public void Dispose()
    {
        CancelReveal();
        Unlisten();
        foreach (var card in Descendants<ProfileCardView>(Cards))
            if (card.DataContext is StudioProfileCard profile) Model.SetCoverVisibleAsync(profile, false);
    }
    /// <summary>Visual descendants for deterministic bounded-presentation measurement.</summary>
    public static IEnumerable<T> Descendants<T>(DependencyObject owner) where T : DependencyObject
    {
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(owner); index++)
        {
            var child = VisualTreeHelper.GetChild(owner, index);
            if (child is T match) yield return match;
            foreach (var descendant in Descendants<T>(child)) yield return descendant;
        }
    }
    /// <summary>
    /// The starting element itself counts as a match, so a key raised directly on a card resolves
    /// to that card.
    /// </summary>
    static T? Ancestor<T>(DependencyObject? value) where T : DependencyObject
    {
        while (value is not null)
        {
            if (value is T match) return match;
            // XAML labels and buttons are logical children, not visual ones.
            value = value is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(value) : LogicalTreeHelper.GetParent(value);
        }
        return null;
    }
}
