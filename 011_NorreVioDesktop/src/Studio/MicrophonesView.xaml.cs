/*
 * Drives the Microphones page: a table of endpoint rows from model.Microphones with per-row issue
 * icons, recording and listening device pickers, a monitoring toggle, an attention list and a
 * panel for pending operations. Refresh is the single projection step, copying presenter and
 * settings state into controls; it runs on load, on every model Changed event and after dialogs.
 * While it runs, the projecting flag stops selection handlers from writing back. User actions call
 * the model asynchronously and store the task in LastAction, and the model's next Changed event
 * refreshes the page. Adapt re-lays the page on size changes, and QueueReview opens the review
 * dialog once per review id.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using NorreVio.Core;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;
using System.Windows.Threading;
using Binding = System.Windows.Data.Binding;

namespace NorreVio.Desktop.Studio;

public partial class MicrophonesView : UserControl, IDisposable
{
    /// <summary>
    /// Values are turned into text only when ToString is called, and instances nest, so a list
    /// joined by blank lines can hold entries joined by single newlines.
    /// </summary>
    private sealed record DisplayLines(string Separator, object[] Values)
    {
        public override string ToString() => string.Join(Separator, Values.Select(v => v.ToString()));
    }
    /// <summary>
    /// Endpoint null marks a page-level entry with no row to jump to. Item, Problem and Next are
    /// display values passed to Text.
    /// </summary>
    private sealed record Attention(string? Endpoint, object Item, object Problem, object Next);
    private readonly StudioShellViewModel model;
    /// <summary>
    /// Each attention entry's controls are keyed by whether it has an endpoint plus the endpoint
    /// id, with an empty id for page-level entries. ProjectAttention reuses them across refreshes
    /// rather than rebuilding them.
    /// </summary>
    private readonly Dictionary<(bool Endpoint, string Id), AttentionControls> attentionControls = [];
    private sealed record AttentionControls(StackPanel Group, TextBlock Item, TextBlock Problem, TextBlock Next, Button Action);
    private readonly TextBlock endpointSummary = new() { TextWrapping = TextWrapping.Wrap }; private readonly ContextIssuePresenter endpointIssue = new(),
        recordingIssue = new(), outputIssue = new(), operationIssue = new(); private readonly StudioIssueIndicator recordingIndicator = new(),
        outputIndicator = new();
    /// <summary>
    /// presentedReview holds the id of the review last shown, so the same review is not opened
    /// twice. queuedReview holds the id waiting on the dispatcher, so it is not queued twice.
    /// </summary>
    private string? presentedReview, queuedReview;
    /// <summary>
    /// projecting is true while Refresh writes into controls. localDeck chooses the deck shown in
    /// the narrow layout: true for local devices, false for the integration table.
    /// </summary>
    private bool projecting, localDeck;
    private bool disposed;
    /// <summary>
    /// Holds the structural button last clicked, so focus can return to it after a review is
    /// cancelled.
    /// </summary>
    private Button? structuralInvoker;
    private StudioMicrophoneReviewDialog? reviewDialog;
    /// <summary>
    /// Each user action replaces this with its own task without awaiting the previous one.
    /// </summary>
    public Task LastAction { get; private set; } = Task.CompletedTask;
    public MicrophonesView(StudioShellViewModel model, ResourceDictionary? resources = null)
    {
        this.model = model;
        // Merged before InitializeComponent and before ConfigureDeviceChoices, which looks styles
        // up with FindResource.
        if (resources is not null) Resources.MergedDictionaries.Add(resources);
        InitializeComponent();
        Loc.BindLanguage(this);
        EndpointTable.ItemsSource = model.Microphones.Rows;
        RecordingIndicatorHost.Content = recordingIndicator;
        OutputIndicatorHost.Content = outputIndicator;
        recordingIndicator.Click += (_, _) => model.ReviewIssues();
        outputIndicator.Click += (_, _) => model.ReviewIssues();
        // Cell template for the issue icon column. Each generated icon subscribes to its own
        // DataContextChanged on Loaded and unsubscribes on Unloaded, so a cell that is given a
        // different row shows that row's issues.
        var indicator = new FrameworkElementFactory(typeof(StudioIssueIndicator));
        indicator.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
        {
            if (sender is StudioIssueIndicator icon) { icon.DataContextChanged += EndpointIndicatorContextChanged; PresentEndpointIndicator(icon); }
        }));
        indicator.AddHandler(FrameworkElement.UnloadedEvent, new RoutedEventHandler((sender, _) => { if (sender is StudioIssueIndicator icon) icon.DataContextChanged -= EndpointIndicatorContextChanged; }));
        // Marked handled so the click does not also reach the row underneath.
        indicator.AddHandler(Button.ClickEvent, new RoutedEventHandler((_, e) => { model.ReviewIssues(); e.Handled = true; }));
        // Appended after the columns defined in XAML, with an empty header and a fixed width of
        // 38.
        EndpointTable.Columns.Add(new DataGridTemplateColumn { Header = "", Width = 38, CellTemplate = new() { VisualTree = indicator } });
        ConfigureDeviceChoices(RecordingInputBox);
        ConfigureDeviceChoices(LocalOutputBox);
        EndpointIssueHost.Content = endpointIssue;
        RecordingIssueHost.Content = recordingIssue;
        endpointIssue.DisclosureButton.SetResourceReference(Control.ForegroundProperty, "Studio.Secondary");
        InitializeEndpointDetails(); OutputIssueHost.Content = outputIssue;
        OperationIssueHost.Content = operationIssue;
        // Unsubscribing first means a repeated Loaded never adds a second handler. Each load also
        // starts a recheck of the local devices.
        Loaded += (_, _) => { model.Changed -= ModelChanged; model.Changed += ModelChanged; Refresh(); LastAction = model.RecheckLocalDevicesAsync(); };
        // Editor navigation stays subscribed across Unloaded and is released only in Dispose.
        Unloaded += (_, _) => model.Changed -= ModelChanged; model.EditorNavigationRequested += EditorRequested;
        // Adapt reads the measured sizes of these elements, so a size change in any of them runs
        // it again.
        Dashboard.SizeChanged += (_, _) => Adapt(); OperationPanel.SizeChanged += (_, _) => Adapt();
        IntegrationHeading.SizeChanged += (_, _) => Adapt(); IntegrateButton.SizeChanged += (_, _) => Adapt();
        RemoveButton.SizeChanged += (_, _) => Adapt(); ForgetButton.SizeChanged += (_, _) => Adapt();
        // This first Refresh fills the controls before the view is loaded.
        SampleButton.SizeChanged += (_, _) => Adapt(); SizeChanged += (_, _) => Adapt(); Refresh();
    }

    /// <summary>
    /// Shared setup for both device pickers. Items get a padded template showing the wrapped choice
    /// name, a tooltip and automation name from the description, and a highlight background. Typing
    /// searches DisplaySearchText, and the closed box shows the name. Only the output picker binds
    /// item IsEnabled to Available, so unavailable recording inputs can still be picked.
    /// </summary>
    private void ConfigureDeviceChoices(ComboBox choice)
    {
        // Based on the implicit ComboBoxItem style, so theme setters carry over.
        var itemStyle = new Style(typeof(ComboBoxItem), (Style)FindResource(typeof(ComboBoxItem)));
        if (choice == LocalOutputBox) itemStyle.Setters.Add(new Setter(IsEnabledProperty, new Binding("Available")));
        itemStyle.Setters.Add(new Setter(ToolTipProperty, MicrophoneText.Binding(nameof(StudioMicrophoneChoice.Description), true))); itemStyle.Setters.Add(new Setter(AutomationProperties.NameProperty, MicrophoneText.Binding(nameof(StudioMicrophoneChoice.Description), true)));
        var root = new FrameworkElementFactory(typeof(Border)); root.SetValue(Border.PaddingProperty, new Thickness(8, 6, 8, 6));
        root.SetBinding(Border.BackgroundProperty, new Binding { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent), Path = new PropertyPath(Control.BackgroundProperty) });
        var lines = new FrameworkElementFactory(typeof(StackPanel)); root.AppendChild(lines);
        foreach (var (_, size, color) in new[] { ("DisplayName", "Studio.BodySize", "Studio.Text") })
        {
            // Builds the single name line, with font size and colour taken from the named
            // resources. Width is capped at 520, so long device names wrap instead of widening the
            // drop-down.
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, MicrophoneText.Binding(nameof(StudioMicrophoneChoice.Name), true));
            text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            text.SetValue(FrameworkElement.MaxWidthProperty, 520.0);
            text.SetResourceReference(TextBlock.FontSizeProperty, size);
            text.SetResourceReference(TextBlock.ForegroundProperty, color);
            lines.AppendChild(text);
        }
        itemStyle.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(ComboBoxItem)) { VisualTree = root }));
        var trigger = new Trigger { Property = ComboBoxItem.IsHighlightedProperty, Value = true };
        trigger.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("Studio.Selected")));
        itemStyle.Triggers.Add(trigger);
        choice.ItemContainerStyle = itemStyle;
        // DisplayMemberPath is cleared because ItemTemplate is set, and WPF rejects both at once.
        choice.DisplayMemberPath = ""; TextSearch.SetTextPath(choice, nameof(StudioMicrophoneChoice.DisplaySearchText));
        var selected = new FrameworkElementFactory(typeof(TextBlock));
        selected.SetBinding(TextBlock.TextProperty, MicrophoneText.Binding(nameof(StudioMicrophoneChoice.Name), true));
        selected.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        choice.ItemTemplate = new DataTemplate { VisualTree = selected };
        // Fitted on every open, because the box may have moved to another position or screen since
        // the last open.
        choice.DropDownOpened += (_, _) => FitDevicePopup(choice);
    }

    /// <summary>
    /// Limits the drop-down to the larger free space above or below the box on its screen, and
    /// opens it on that side. Example: work area 0–1080 px, box at 900–930 px, 150% scale. below =
    /// 150 and above = 900, so MaxDropDownHeight = 900 / 1.5 − 10 = 590, and the popup opens above.
    /// </summary>
    private static void FitDevicePopup(ComboBox choice)
    {
        var top = choice.PointToScreen(new Point(0, 0));
        var bottom = choice.PointToScreen(new Point(choice.ActualWidth, choice.ActualHeight));
        // If no work area is found for the box, the default height and placement are kept.
        if (StudioWindow.WorkAreaAt(new Rect(top, bottom)) is not { } area) return;
        var dpi = VisualTreeHelper.GetDpi(choice);
        var below = Math.Max(0, area.Bottom - bottom.Y); var above = Math.Max(0, top.Y - area.Top);
        // Screen coordinates are physical pixels, so the result is divided by the vertical DPI
        // scale to get device-independent units. It keeps 10 units of margin and never goes below
        // zero.
        choice.MaxDropDownHeight = Math.Max(0, Math.Max(below, above) / dpi.DpiScaleY - 10);
        if (choice.Template.FindName("PART_Popup", choice) is System.Windows.Controls.Primitives.Popup popup)
            popup.Placement = below >= above ? System.Windows.Controls.Primitives.PlacementMode.Bottom : System.Windows.Controls.Primitives.PlacementMode.Top;
    }

    /// <summary>
    /// Copies the full presenter, settings and issue state into the page. It returns at once when a
    /// projection is already running, which happens when a handler it triggers calls back in, and
    /// after Dispose. QueueReview runs after the flag is cleared and only schedules, so any review
    /// dialog opens on a later dispatcher pass.
    /// </summary>
    public void Refresh()
    {
        if (projecting || disposed) return;
        projecting = true;
        try
        {
            var presenter = model.Microphones;
            IntegrateButton.IsEnabled = presenter.CanIntegrate;
            RemoveButton.IsEnabled = presenter.CanRemove;
            SampleButton.IsEnabled = presenter.CanTrySample;
            ForgetButton.Visibility = presenter.ShowsForget ? Visibility.Visible : Visibility.Collapsed;
            ForgetButton.IsEnabled = presenter.CanForget;
            // Tooltip and help text are rebound on every pass. ShowOnDisabled lets a disabled
            // Forget button still show why.
            Loc.BindValue(ForgetButton, ToolTipProperty, T("Forget.Hint"));
            ToolTipService.SetShowOnDisabled(ForgetButton, true);
            Loc.BindValue(ForgetButton, AutomationProperties.HelpTextProperty, T("Forget.Hint"));
            Loc.BindValue(IntegrateButton, ContentProperty, IntegrateActionText(presenter));
            var integrateGuidance = SetupGuidanceText(presenter, integrate: true);
            var removeGuidance = SetupGuidanceText(presenter, integrate: false);
            Text(IntegrateAvailability, integrateGuidance);
            Text(RemoveAvailability, removeGuidance);
            // The availability line shows only once a row is selected. The tooltip and help text
            // always carry the guidance, including the select prompt.
            IntegrateAvailability.Visibility = presenter.Rows.Any(r => r.Selected) ? Visibility.Visible : Visibility.Collapsed;
            Loc.BindValue(IntegrateButton, ToolTipProperty, integrateGuidance);
            Loc.BindValue(RemoveButton, ToolTipProperty, removeGuidance);
            // A disabled button still explains its reviewed state; Automation receives
            // the same rather than depending on a pointer-only ToolTip.
            ToolTipService.SetShowOnDisabled(IntegrateButton, true); ToolTipService.SetShowOnDisabled(RemoveButton, true);
            Loc.BindValue(IntegrateButton, AutomationProperties.HelpTextProperty, integrateGuidance);
            Loc.BindValue(RemoveButton, AutomationProperties.HelpTextProperty, removeGuidance);
            // Overview counts all rows, rows both integrated and in use, and rows that are
            // unverified or have a recovery other than None.
            Text(Overview, T("Overview", presenter.Rows.Count, presenter.Rows.Count(r => r.State.Integrated && r.Use),
                presenter.Rows.Count(r => !r.State.Current || r.State.Recovery != "None")));
            Text(SelectionStatus, T("SelectionSummary", presenter.Rows.Count(r => r.Selected), presenter.Rows.Count(r => r.State.Integrated && r.Use)));
            Text(EmptyStatus, presenter.Rows.Count == 0 ? T("Empty") : "" );
            EmptyStatus.Visibility = presenter.Rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // changed compares the new status with the text shown before rebinding, so the
            // screen-reader announcement happens only when the text actually differs and the
            // feedback is visible.
            var userStatus = presenter.UserStatusDisplay; var changed = Feedback.Text != userStatus.ToString(); Text(Feedback, userStatus); Loc.BindValue(Feedback, ToolTipProperty, userStatus);
            Loc.BindValue(Feedback, AutomationProperties.NameProperty, userStatus);
            if (changed && Feedback.IsVisible) StudioAccessibility.Announce(Feedback);
            var state = model.SettingsDurability;
            // Maps save state to a message key. A failure whose last commit outcome is Uncertain
            // gets its own key, and the state is passed as the message argument.
            Text(SaveStatus, new LocalizedMessage(state.State switch
            {
                SaveState.Clean => "Settings.Save.Saved",
                SaveState.Saving => "Settings.Save.Pending",
                SaveState.Failed when state.LastOutcome == CommitOutcome.Uncertain => "Settings.Save.Uncertain",
                SaveState.Failed => "Settings.Save.Failed",
                _ => "Settings.Save.Other"
            }, state.State));
            Text(MasterSummary, T("MasterSummary", model.SettingsSnapshot.MasterGain,
                new LocalizedMessage(model.SettingsSnapshot.Voice == VoiceInputMode.Continuous ? "Settings.Voice.Continuous" : "Settings.Voice.PushToTalk")));

            var settings = model.SettingsSnapshot;
            var recordingChoices = model.RecordingChoices;
            // ItemsSource is replaced only when the sequence of choices differs, so an unchanged
            // list keeps its items. Selection is then set to the choice matching the saved
            // endpoint, or cleared when none matches. Because projecting is set, the resulting
            // SelectionChanged sends nothing back.
            if (!RecordingInputBox.Items.Cast<StudioRecordingChoice>().SequenceEqual(recordingChoices))
                RecordingInputBox.ItemsSource = recordingChoices;
            RecordingInputBox.SelectedItem = RecordingInputBox.Items.Cast<StudioRecordingChoice>().FirstOrDefault(c => c.Endpoint == settings.RecordingInput);
            var outputChoices = model.OutputChoices;
            if (!LocalOutputBox.Items.Cast<StudioOutputChoice>().SequenceEqual(outputChoices))
                LocalOutputBox.ItemsSource = outputChoices;
            LocalOutputBox.SelectedItem = LocalOutputBox.Items.Cast<StudioOutputChoice>().FirstOrDefault(c => c.Preference == settings.LocalOutput);
            Loc.BindValue(RecordingInputBox, ToolTipProperty, model.RecordingInputCopy.Display);
            Loc.BindValue(LocalOutputBox, ToolTipProperty, model.ListeningOutputCopy.Display);
            MonitoringEnabledBox.IsChecked = settings.MonitoringEnabled;
            // None when nothing is saved. Available only if a choice for the saved endpoint exists
            // and is available; otherwise Unavailable.
            Loc.BindValue(RecordingStatus, TextBlock.TextProperty,
                MicrophoneText.T(settings.RecordingInput is null ? "Recording.SummaryNone" :
                    model.RecordingChoices.Any(c => c.Endpoint == settings.RecordingInput && c.Available) ?
                    "Recording.SummaryAvailable" : "Recording.SummaryUnavailable"));
            // Selection alone must not claim that the saved device is present.
            Loc.BindValue(RecordingInputBox, AutomationProperties.HelpTextProperty, model.RecordingInputCopy.Display);
            Loc.BindValue(LocalOutputBox, AutomationProperties.HelpTextProperty, model.ListeningOutputCopy.Display);
            Loc.BindValue(OutputStatus, TextBlock.TextProperty, model.ListeningOutputCopy.Display);
            Loc.BindValue(DeviceStatus, TextBlock.TextProperty, model.DeviceObservationDisplay);
            Loc.BindValue(MonitoringActual, TextBlock.TextProperty, model.MonitoringDisplay);
            DeviceRecheckButton.IsEnabled = !model.DeviceObservationPending;
            // Passing only an id gives a null title, which collapses both in-field panels.
            recordingIssue.Present("RecordingInput"); outputIssue.Present("LocalOutput");
            recordingIndicator.Present(model.CurrentIssues.Where(i => i.Editor == "RecordingInput").ToArray());
            // The output indicator also carries monitoring issues.
            outputIndicator.Present(model.CurrentIssues.Where(i => i.Editor is "LocalOutput" or "MonitoringEnabled").ToArray());
            // Shown only while a review, a structural action or a sample is pending.
            OperationPanel.Visibility = presenter.ReviewPending || presenter.StructuralPending || presenter.SamplePending ? Visibility.Visible : Visibility.Collapsed;
            OpenReviewButton.Visibility = presenter.ReviewPending ? Visibility.Visible : Visibility.Collapsed;
            // The review-pending key wins over the general pending key. The Latest key is chosen
            // only when the heading is collapsed just below.
            Text(OperationHeading, T(presenter.ReviewPending ? "Operation.ReviewPending" : presenter.StructuralPending || presenter.SamplePending ? "Operation.Pending" : "Operation.Latest"));
            var visibleOperation = presenter.ReviewPending || presenter.StructuralPending || presenter.SamplePending;
            OperationHeading.Visibility = visibleOperation ? Visibility.Visible : Visibility.Collapsed;
            Loc.BindValue(OperationDetails, Expander.HeaderProperty, T(visibleOperation ? "Operation.Details" : "Operation.LatestDetails"));
            OperationDetails.Margin = new(0, visibleOperation ? 8 : 0, 0, 0);
            // A null title collapses the panel, so the blocked message appears only while
            // ReviewBlock is set.
            operationIssue.PresentLocalized("EngineOperation", presenter.ReviewBlock is null ? null : T("Operation.BlockedTitle"),
                presenter.ReviewBlock is null ? null : T("Operation.BlockedDetail"));
            // User status comes first, then one block per member result, with blank lines between
            // blocks. Each block is the row's name, or a fallback when no row has that endpoint,
            // followed by the outcome on the next line.
            Text(MemberResults, new DisplayLines("\n\n", [userStatus, .. presenter.Results.Select(m =>
                new DisplayLines("\n", [presenter.Rows.FirstOrDefault(r => r.Endpoint == m.Endpoint)?.Name ?? (object)T("SelectedFallback"), MemberOutcomeText(m)]))]));
            // Icons that are already loaded are presented again here, because issues can change
            // without their DataContext changing.
            foreach (var indicator in ProfilesCatalogView.Descendants<StudioIssueIndicator>(EndpointTable)) PresentEndpointIndicator(indicator);
            PresentEndpoint(); ProjectAttention(); Adapt();
        }
        finally { projecting = false; }
        QueueReview();
    }

    private void EndpointIndicatorContextChanged(object sender, DependencyPropertyChangedEventArgs e) =>
        PresentEndpointIndicator((StudioIssueIndicator)sender);
    /// <summary>
    /// An icon whose DataContext is not a row gets an empty issue list.
    /// </summary>
    private void PresentEndpointIndicator(StudioIssueIndicator icon)
    {
        icon.Present(icon.DataContext is StudioEndpointRow row
            ? model.CurrentIssues.Where(i => i.Endpoint == row.Endpoint).ToArray() : []);
    }

    /// <summary>
    /// Returns false when no row has that endpoint, including a null one, so EditorRequested can
    /// fall back to FocusEditor. Otherwise it switches the narrow layout to the integration deck
    /// without the focus rule, then selects, scrolls to and focuses the row.
    /// </summary>
    public bool FocusEndpoint(string? endpoint)
    {
        if (model.Microphones.Rows.FirstOrDefault(r => r.Endpoint == endpoint) is not { } row) return false;
        localDeck = false; Adapt(preserveFocus: false);
        EndpointTable.SelectedItem = row; EndpointTable.ScrollIntoView(row); EndpointTable.Focus(); return true;
    }

    /// <summary>
    /// Fits the layout to size and text scale. scale is the body font size over 14, so a body size
    /// of 21 gives 1.5 and forces compact mode. Example: scale 1 and width 900, which is below 930,
    /// makes the page narrow and compact. The spacer and side columns drop to zero, the local
    /// region moves into column 0, and only one deck is visible.
    /// </summary>
    private void Adapt(bool preserveFocus = true)
    {
        if (Dashboard is null) return;
        var scale = (double)FindResource("Studio.BodySize") / 14;
        var narrow = ActualWidth < 930 * scale;
        var compact = narrow || scale >= 1.5 || ActualHeight < 600;
        HeaderKicker.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        HeaderScroll.MaxHeight = compact ? Math.Max(80, 50 * scale) : double.PositiveInfinity;
        StatusScroll.MaxHeight = compact ? 70 : double.PositiveInfinity;
        OperationScroll.MaxHeight = compact ? Math.Max(64, Dashboard.ActualHeight * 0.18) : double.PositiveInfinity;
        var columns = EndpointTable.Columns;
        // The Select and Use columns are fixed at their measured minimum, so localized headers and
        // both toggle captions fit. Other columns get scaled minimums only.
        columns[0].MinWidth = Math.Max(54 * scale, HeaderWidth("Column.Select"));
        columns[0].Width = new DataGridLength(columns[0].MinWidth);
        columns[1].MinWidth = 170 * scale;
        columns[2].MinWidth = 110 * scale;
        columns[3].MinWidth = 130 * scale;
        columns[4].MinWidth = Math.Max(96 * scale, Math.Max(HeaderWidth("Column.Use"), Math.Max(UseWidth(true), UseWidth(false))));
        columns[4].Width = new DataGridLength(columns[4].MinWidth);
        // When narrow, the deck that holds keyboard focus stays shown, so a resize never hides the
        // focused control. Explicit navigation passes preserveFocus false to keep the deck it
        // chose.
        if (narrow && preserveFocus)
        {
            if (LocalRegion.IsKeyboardFocusWithin) localDeck = true;
            else if (IntegrationRegion.IsKeyboardFocusWithin) localDeck = false;
        }
        DeckNavigation.Visibility = narrow ? Visibility.Visible : Visibility.Collapsed;
        Dashboard.ColumnDefinitions[1].Width = new GridLength(narrow ? 0 : 22);
        // The side column is 26% of the width, clamped to 300–350. For example, a width of 1200
        // gives 312.
        Dashboard.ColumnDefinitions[2].Width = new GridLength(narrow ? 0 : Math.Max(300, Math.Min(350, ActualWidth * 0.26)));
        Grid.SetColumn(LocalRegion, narrow ? 0 : 2);
        IntegrationRegion.Visibility = narrow && localDeck ? Visibility.Collapsed : Visibility.Visible;
        LocalRegion.Visibility = narrow && !localDeck ? Visibility.Collapsed : Visibility.Visible;
        var chrome = IntegrationPanel.Padding.Top + IntegrationPanel.Padding.Bottom + IntegrationPanel.BorderThickness.Top + IntegrationPanel.BorderThickness.Bottom;
        var heading = IntegrationHeading.ActualHeight + IntegrationHeading.Margin.Top + IntegrationHeading.Margin.Bottom;
        // Space left for the footer: panel height minus padding, border, heading with its margins,
        // a reserved max(110, 84·scale), and the footer's top margin.
        var available = IntegrationPanel.ActualHeight - chrome - heading - Math.Max(110, 84 * scale) - IntegrationFooterScroll.Margin.Top;
        var buttons = Math.Max(Math.Max(IntegrateButton.ActualHeight, ForgetButton.ActualHeight), Math.Max(RemoveButton.ActualHeight, SampleButton.ActualHeight)) + 2;
        // Capped at 150 when compact or 300 otherwise, but never below 50 or the tallest button
        // plus 2. Example: available 40 and tallest button 32 give max(max(50, 34), min(300, 40))
        // = 50.
        IntegrationFooterScroll.MaxHeight = Math.Max(Math.Max(50, buttons), Math.Min(compact ? 150 : 300, available));
    }

    /// <summary>
    /// Measures the localized header in the body font with unlimited space, rounds up and adds 16.
    /// </summary>
    private double HeaderWidth(string key)
    {
        UIElement label = OperationalLabel(T(key).ToString());
        label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return Math.Ceiling(label.DesiredSize.Width) + 16;
    }

    /// <summary>
    /// Measures a Studio.Toggle check box with either caption, so the Use column fits the longer
    /// one. 4 is added to the rounded-up width.
    /// </summary>
    private double UseWidth(bool enabled)
    {
        var box = new CheckBox
        {
            Content = OperationalLabel(T(enabled ? "Use.On" : "Use.Off").ToString()),
            Style = (Style)FindResource("Studio.Toggle"),
            Margin = new Thickness(6)
        };
        box.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return Math.Ceiling(box.DesiredSize.Width) + 4;
    }

    private TextBlock OperationalLabel(string text) =>
        new() { Text = text, FontFamily = (FontFamily)FindResource("Studio.Font"), FontSize = (double)FindResource("Studio.BodySize") };

    /// <summary>
    /// Schedules at most one review dialog per review id. It returns when the page is hidden or
    /// disposed, a dialog is open, nothing is pending, or this review was already shown or queued.
    /// The deferred callback checks again at Loaded priority, because any of this can change before
    /// it runs.
    /// </summary>
    private void QueueReview()
    {
        var presenter = model.Microphones;
        if (!IsVisible || disposed || reviewDialog is not null || !presenter.ReviewPending) return;
        if (presenter.Review is not { } review || presentedReview == review.Id || queuedReview == review.Id) return;
        queuedReview = review.Id;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            queuedReview = null;
            if (IsVisible && !disposed && presenter.ReviewPending && presenter.Review?.Id == review.Id && presentedReview != review.Id)
                ShowReview();
        });
    }

    /// <summary>
    /// Activates the open review dialog, or opens a modal one for the pending review over a visible
    /// owner window. presentedReview is set before showing, so QueueReview will not queue the same
    /// review again.
    /// </summary>
    private async void ShowReview()
    {
        var presenter = model.Microphones;
        if (reviewDialog is not null) { reviewDialog.Activate(); return; }
        if (!presenter.ReviewPending || presenter.Review is not { } review || Window.GetWindow(this) is not { IsVisible: true } owner) return;
        presentedReview = review.Id;
        // The navigation generation and the pending operation are captured now, so after a cancel
        // the code can tell whether the user has moved on.
        var navigation = model.PresentationGeneration;
        var pending = presenter.LastOperation;
        var dialog = new StudioMicrophoneReviewDialog(model, owner, review);
        reviewDialog = dialog;
        // reviewDialog is cleared in finally, so a failing ShowDialog does not block later
        // reviews. Refresh then shows the state after the dialog.
        try { dialog.ShowDialog(); }
        finally { reviewDialog = null; Refresh(); }
        // After an explicit cancel, it waits for the operation that was pending when the dialog
        // opened. Focus is restored only if the page is still visible, undisposed, on the same
        // navigation generation and showing the same review. Otherwise, if the review is still
        // pending, focus goes to the open-review button.
        if (dialog.CancelledExplicitly)
        {
            await pending;
            if (disposed || !IsVisible || navigation != model.PresentationGeneration || presenter.Review?.Id != review.Id) return;
            // Deferred to Loaded priority so the refreshed layout exists before focusing. The
            // invoking button is used only while it is visible and enabled; otherwise the table
            // gets focus.
            await Dispatcher.InvokeAsync(() =>
            {
                Refresh(); UpdateLayout();
                if (structuralInvoker is { IsVisible: true, IsEnabled: true }) structuralInvoker.Focus();
                else EndpointTable.Focus();
            }, DispatcherPriority.Loaded);
        }
        else if (presenter.ReviewPending && presenter.Review?.Id == review.Id && IsVisible)
            OpenReviewButton.Focus();
    }

    /// <summary>
    /// Builds the attention list in priority order. Row problems come first, then current presenter
    /// issues for endpoints not yet listed, then failed operations grouped by endpoint, then the
    /// model's non-Information Microphones issues, and lastly a setup failure when disconnected
    /// with nothing else listed. Each later source skips endpoints that are already listed.
    /// </summary>
    private void ProjectAttention()
    {
        var presenter = model.Microphones; var entries = new List<Attention>();
        foreach (var row in presenter.Rows)
        {
            var state = row.State;
            // Each row adds at most one entry, taken from the first matching case: a recorded
            // recovery, an integrated device that is disabled or absent, foreign processing that
            // matters here, or setup not ready or any current issue.
            if (state.Current && state.Recovery != "None")
                entries.Add(new(row.Endpoint, row.Name, T("Attention.PreviousChange"),
                    state.Recover.Allowed ? T("Attention.ReviewRecovery") : T("Attention.RefreshReport")));
            else if (state.Current && state.Integrated && state.Availability is "Disabled" or "Unplugged" or "NotPresent")
                entries.Add(new(row.Endpoint, row.Name, MicrophoneText.Row(row, nameof(StudioEndpointRow.Availability)), ManagementGuidance(state, true)));
            else if (state.Current && state.ForeignProcessing && (state.Integrated || state.RequiresManagement || presenter.Issues.Any(i => i.Endpoint == row.Endpoint && i.Current)))
                entries.Add(new(row.Endpoint, row.Name, T("Connection.Foreign"), ManagementGuidance(state, true)));
            else if ((state.Integrated && state.Current && !state.StructuralReady) || presenter.Issues.Any(i => i.Endpoint == row.Endpoint && i.Current))
                entries.Add(new(row.Endpoint, row.Name, T("Attention.NeedsSetup"), T("Attention.RefreshActions")));
        }
        foreach (var issue in presenter.Issues.Where(i => i.Current && entries.All(e => e.Endpoint != i.Endpoint)))
            entries.Add(new(issue.Endpoint, T("Attention.PreviousMicrophone"), T("Attention.PreviousUnconfirmed"), T("Attention.Reconnect")));
        // Each endpoint's operation failures collapse to distinct message keys, and an empty key
        // means the failure has no endpoint. Example: two Remove failures and one TrySample
        // failure on one endpoint yield two lines.
        foreach (var group in presenter.OperationIssues.GroupBy(r => r.Endpoint).Where(g => entries.All(e => e.Endpoint != g.Key)))
            entries.Add(new(group.Key.Length == 0 ? null : group.Key, presenter.Rows.FirstOrDefault(r => r.Endpoint == group.Key)?.Name ?? (object)T("Attention.Operation"),
                new DisplayLines("\n", [.. group.Select(r => r.Operation switch
                {
                    "Try Sample" or "TrySample" => "Attention.SampleFailure",
                    var op when op.StartsWith("Use ", StringComparison.Ordinal) => "Attention.UseFailure",
                    "Remove" => "Attention.RemoveFailure",
                    "Forget" => "Attention.ForgetFailure",
                    _ => "Attention.SetupFailure"
                }).Distinct(StringComparer.Ordinal).Select(key => T(key))]),
                T("Attention.RefreshBeforeRetry")));
        // The filter runs lazily while entries grows. An endpoint-less issue is added only if the
        // list is still empty at that point, and only the first issue per endpoint gets in. Issues
        // whose id starts with Engine/ advise refreshing instead of their own resolution.
        foreach (var issue in model.CurrentIssues.Where(i => i.Destination == StudioDestination.Microphones && i.Severity != AuthoringIssueSeverity.Information && (i.Endpoint is null ? entries.Count == 0 : entries.All(e => e.Endpoint != i.Endpoint))))
        {
            var presentation = StudioIssuePresentation.For(issue);
            entries.Add(new(issue.Endpoint, issue.Endpoint is null ? presentation.AffectedItem :
                presenter.Rows.FirstOrDefault(r => r.Endpoint == issue.Endpoint)?.Name ?? (object)T("Column.Microphone"),
                presentation.Problem, issue.Id.StartsWith("Engine/", StringComparison.Ordinal) ? T("Attention.RefreshMicrophones") : presentation.Resolution));
        }
        if (!presenter.Connected && entries.Count == 0) entries.Add(new(null, T("Attention.Setup"), T("Attention.LoadFailure"), T("Attention.CheckInstallation")));
        AttentionPanel.Visibility = entries.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        Text(AttentionHeading, entries.Count == 1 ? T("Attention.One") : T("Attention.Count", entries.Count));
        // Controls are reused by key and moved into position by index, so unchanged entries keep
        // their elements across refreshes. Keys not seen in this pass are removed afterwards.
        var retained = new HashSet<(bool Endpoint, string Id)>();
        var index = 0;
        foreach (var entry in entries)
        {
            retained.Add((entry.Endpoint is not null, entry.Endpoint ?? ""));
            if (!attentionControls.TryGetValue((entry.Endpoint is not null, entry.Endpoint ?? ""), out var controls))
            {
                var group = new StackPanel { Margin = new(0, 8, 0, 8) };
                var itemText = new TextBlock { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap }; group.Children.Add(itemText);
                var problemText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 4, 0, 4) }; group.Children.Add(problemText);
                var nextText = new TextBlock { TextWrapping = TextWrapping.Wrap }; group.Children.Add(nextText);
                var button = new Button { HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 6, 0, 0) };
                Loc.BindValue(button, ContentProperty, T("Attention.View"));
                button.SetResourceReference(StyleProperty, "Studio.CompactButton");
                var endpoint = entry.Endpoint;
                button.Click += (_, _) => { if (endpoint is not null) FocusEndpoint(endpoint); };
                group.Children.Add(button);
                controls = new(group, itemText, problemText, nextText, button);
                attentionControls.Add((entry.Endpoint is not null, entry.Endpoint ?? ""), controls);
            }
            Text(controls.Item, entry.Item); Text(controls.Problem, entry.Problem); Text(controls.Next, entry.Next);
            Loc.BindValue(controls.Action, AutomationProperties.NameProperty, T("Attention.ViewAccessible", entry.Item));
            // The View button is shown only when the entry's endpoint still has a row, because
            // FocusEndpoint needs one.
            var target = entry.Endpoint; controls.Action.Visibility = target is not null && presenter.Rows.Any(r => r.Endpoint == target) ? Visibility.Visible : Visibility.Collapsed;
            // Only a group that is not already at its index is moved. Removing then inserting it
            // leaves groups already in order untouched.
            if (index >= AttentionEntries.Children.Count || !ReferenceEquals(AttentionEntries.Children[index], controls.Group))
            {
                AttentionEntries.Children.Remove(controls.Group);
                AttentionEntries.Children.Insert(index, controls.Group);
            }
            index++;
        }
        foreach (var key in attentionControls.Keys.Where(k => !retained.Contains(k)).ToArray())
        {
            AttentionEntries.Children.Remove(attentionControls[key].Group);
            attentionControls.Remove(key);
        }
    }

    /// <summary>
    /// Puts the readable summary into the endpoint details host, with body-size text and a fixed
    /// automation id.
    /// </summary>
    private void InitializeEndpointDetails()
    {
        endpointSummary.SetResourceReference(TextBlock.FontSizeProperty, "Studio.BodySize");
        AutomationProperties.SetAutomationId(endpointSummary, "MicrophonesCurrentSummary");
        EndpointIssueHost.Content = endpointSummary;
    }

    /// <summary>
    /// With no row selected, it shows a select prompt. Otherwise the status key is the first match
    /// of: pending, ready (structural and transport both ready), foreign processing, management
    /// needed, or check connection.
    /// </summary>
    private void PresentReadableEndpoint(StudioEndpointRow? row)
    {
        if (row is null)
        {
            Text(endpointSummary, T("Details.Select"));
            Loc.BindValue(endpointSummary, AutomationProperties.NameProperty, T("Details.Select"));
            return;
        }
        var state = row.State;
        var text = T("Details.Summary", state.Name, MicrophoneText.Row(row, nameof(StudioEndpointRow.Integration)), MicrophoneText.Row(row, nameof(StudioEndpointRow.Use)),
            T(row.Pending ? "Details.Pending" :
                state.StructuralReady && state.TransportReady ? "Details.Ready" :
                state.ForeignProcessing ? "Details.Foreign" :
                state.RequiresManagement ? "Details.Management" : "Details.CheckConnection"));
        Text(endpointSummary, text);
        Loc.BindValue(endpointSummary, AutomationProperties.NameProperty, text);
    }

    /// <summary>
    /// Also presents the raw technical state in endpointIssue: endpoint, revision, run, generation,
    /// contract and the reason for each action, with the full text behind the disclosure.
    /// </summary>
    private void PresentEndpoint()
    {
        PresentReadableEndpoint(EndpointTable.SelectedItem as StudioEndpointRow);
        if (EndpointTable.SelectedItem is not StudioEndpointRow row)
        {
            endpointIssue.Present("Endpoint", "Select a row to inspect its details", "Selection for details does not change Use or structural Select.");
            return;
        }
        var state = row.State;
        endpointIssue.Present("Endpoint", $"Details · {state.Name}",
            $"{state.Endpoint}\nRevision {state.Revision} · Run {state.Run} · Generation {state.Generation}\n{row.Status}\n" +
            $"Integration status: {state.IntegrationStatus}\nContract: {state.Contract}\nDisposition: {state.IntegrationDisposition}\n" +
            $"Integrate: {state.Integrate.Reason}\nRemove: {state.Remove.Reason}\nUse: {state.SetUse.Reason}\n" +
            $"Recovery: {state.Recovery} · {state.Recover.Reason}\n{state.Details}\nRecovery is reviewed contextually through Integrate.");
    }

    /// <summary>
    /// Forwards to MicrophoneText.T.
    /// </summary>
    private static LocalizedMessage T(string key, params object[] args) => MicrophoneText.T(key, args);

    private static void Text(TextBlock target, object value) =>
        Loc.BindValue(target, TextBlock.TextProperty, value);
    /// <summary>
    /// Guidance for Integrate or Remove, taken from the first match: not connected, an operation
    /// running, nothing selected, or a selected row pending. Otherwise it returns one "name:
    /// guidance" line per selected row. Example: rows A and B selected, neither pending, give two
    /// lines joined by a newline.
    /// </summary>
    private static object SetupGuidanceText(StudioMicrophonesPresenter presenter, bool integrate)
    {
        if (!presenter.Connected) return T("Guidance.Unavailable");
        if (presenter.StructuralPending || presenter.SamplePending) return T("Guidance.Wait");
        var selected = presenter.Rows.Where(r => r.Selected).ToArray();
        if (selected.Length == 0) return T("Guidance.Select");
        if (selected.Any(r => r.Pending)) return T("Guidance.Wait");
        return new DisplayLines("\n", [.. selected.Select(r =>
            new DisplayLines(": ", [r.Name, ManagementGuidance(r.State, integrate)]))]);
    }
    /// <summary>
    /// Per-row guidance in priority order: unverified, recovery recorded, disabled, forgettable,
    /// unplugged or absent, replacement when integrating, unchanged and already integrated, then
    /// review if allowed or the action's own refusal reason. Disabled is checked before Forget, so
    /// a disabled device never gets the forgettable hint.
    /// </summary>
    private static object ManagementGuidance(MicrophoneEndpoint state, bool integrate)
    {
        if (!state.Current) return T("ConnectionDetail.Unverified");
        if (state.Recovery != "None") return T("Guidance.Recovery");
        if (state.Availability == "Disabled")
            return state.Integrated ? T("Management.Disabled", T("Refresh"))
                : new DisplayLines(" ", [T("Availability.Disabled"), T("ConnectionDetail.SetupUnavailable")]);
        if (state.Forget.Allowed) return T("Reason.Forgettable");
        if (state.Availability is "Unplugged" or "NotPresent")
            return state.Integrated ? T("Management.Unavailable", T("Refresh"))
                : new DisplayLines(" ", [T("Availability." + state.Availability), T("ConnectionDetail.SetupUnavailable")]);
        if (integrate && state.IntegrationDisposition == "Replace")
            return state.Integrate.Allowed ? T("Management.Replace", T("Remove")) : T("Management.ForeignBlocked", T("Refresh"), T("Remove"));
        if (integrate && state.Integrated && state.IntegrationDisposition == "Unchanged" && state.Integrate.Allowed)
            return T("Guidance.Unchanged");
        // For Integrate, an allowed recovery also counts as reviewable. When MicrophoneText.Reason
        // gives null, the generic refusal is used.
        return (integrate
            ? state.Integrate.Allowed || state.Recover.Allowed
            : state.Remove.Allowed)
            ? T("Guidance.Review")
            : MicrophoneText.Reason(integrate ? state.Integrate : state.Remove) ?? T("Guidance.Refused");
    }
    /// <summary>
    /// The button reads review-replacement only when every selected row that would change has
    /// disposition Replace and no selected row offers recovery. With no such rows, or with one
    /// Replace and one other change, it reads Integrate.
    /// </summary>
    private static object IntegrateActionText(StudioMicrophonesPresenter presenter)
    {
        var changes = presenter.Rows.Where(r => r.Selected && r.State.Integrate.Allowed && r.State.IntegrationDisposition != "Unchanged").ToArray();
        return T(presenter.Rows.Any(r => r.Selected && r.State.Recover.Allowed) || changes.Length == 0 || !changes.All(r => r.State.IntegrationDisposition == "Replace") ? "Integrate" : "Management.ReviewReplacement");
    }
    /// <summary>
    /// Checks in order: integration success, split by whether Use was activated (true, false or
    /// unknown); a direct, usable Remove or Forget; the sample outcomes; device unavailability; and
    /// finally a map of outcome strings that defaults to Unknown. Both spellings of the sample
    /// operation and of cancelled are accepted.
    /// </summary>
    private static object MemberOutcomeText(MicrophoneMemberResult member)
    {
        if (member.IntegrationSucceeded)
            return T(member.UseActivated is true ? "Outcome.IntegratedOn" :
                member.UseActivated is false ? "Outcome.IntegratedUseFailed" : "Outcome.IntegratedCheckUse");
        if (member.Structural is { DirectEffect: true, Usable: true, Action: MicrophoneAction.Remove })
            return T("Outcome.Removed");
        if (member.Structural is { DirectEffect: true, Usable: true, Action: MicrophoneAction.Forget })
            return T("Outcome.Forgotten");
        if (member.Operation is "Try Sample" or "TrySample" && member.Outcome == "NotReady" && member.SampleHasNoConsumer)
            return T("Outcome.NoConsumer");
        if (member.Operation is "Try Sample" or "TrySample" && member.Outcome == "Sent") return T("Outcome.SampleSent");
        if (member.Operation is "Try Sample" or "TrySample" && member.Outcome == "NotCaptured")
            return T("Outcome.SampleNotCaptured");
        if (StudioMicrophonesPresenter.SampleDeviceUnavailable(member))
            return T("Outcome.SampleDeviceUnavailable");
        return T(member.Outcome switch
        {
            "Cancelled" or "Canceled" => "Outcome.Cancelled", "Deferred" => "Outcome.Deferred",
            "SeparateReview" => "Outcome.SeparateReview", "Confirmed by adapter" => "Outcome.Confirmed",
            "Rejected" or "Refused" or "Refused / unconfirmed" => "Outcome.Unconfirmed",
            "ROLLED_BACK_UNCOMMITTED" => "Outcome.RolledBack", _ => "Outcome.Unknown"
        });
    }
    private void EndpointSelected(object sender, SelectionChangedEventArgs e) => PresentEndpoint();

    /// <summary>
    /// Ignores clicks before load and clicks that do not change the row's Use. The binding is
    /// pushed back to the row's current value at once, so the box shows the model's state until
    /// SetUseAsync finishes and a Refresh shows the new value.
    /// </summary>
    private void UseClick(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { DataContext: StudioEndpointRow row } control) return;
        var use = control.IsChecked == true;
        if (!control.IsLoaded || use == row.Use) return;
        control.GetBindingExpression(ToggleButton.IsCheckedProperty)?.UpdateTarget();
        LastAction = model.Microphones.SetUseAsync(row.Endpoint, use);
    }

    /// <summary>
    /// Records the invoking button so a cancelled review can return focus to it.
    /// </summary>
    private void IntegrateClick(object sender, RoutedEventArgs e)
    { structuralInvoker = IntegrateButton; LastAction = model.Microphones.ExecuteAsync(MicrophoneAction.Integrate); }
    private void RemoveClick(object sender, RoutedEventArgs e)
    { structuralInvoker = RemoveButton; LastAction = model.Microphones.ExecuteAsync(MicrophoneAction.Remove); }
    private void ForgetClick(object sender, RoutedEventArgs e)
    { structuralInvoker = ForgetButton; LastAction = model.Microphones.ExecuteAsync(MicrophoneAction.Forget); }
    private void SampleClick(object sender, RoutedEventArgs e) => LastAction = model.Microphones.TrySampleAsync();
    private void RecheckClick(object sender, RoutedEventArgs e) => LastAction = model.Microphones.RecheckAsync();
    private void DevicesClick(object sender, RoutedEventArgs e) => LastAction = model.RecheckLocalDevicesAsync();

    private void SettingsClick(object sender, RoutedEventArgs e) => model.NavigateToEditor(StudioDestination.Settings, "MasterGain");

    /// <summary>
    /// Changes made by Refresh are skipped through the projecting flag, so only user choices are
    /// sent.
    /// </summary>
    private void RecordingInputChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!projecting && RecordingInputBox.SelectedItem is StudioRecordingChoice choice)
            LastAction = model.SelectRecordingInputAsync(choice.Endpoint);
    }

    private void OutputChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!projecting && LocalOutputBox.SelectedItem is StudioOutputChoice choice)
            LastAction = model.SelectLocalOutputAsync(choice.Preference);
    }

    /// <summary>
    /// Resets the box to the saved value under the projecting flag, then asks the model. The box
    /// shows the new value only after the model reports it and Refresh runs.
    /// </summary>
    private void MonitoringClick(object sender, RoutedEventArgs e)
    {
        if (projecting || !IsLoaded) return;
        var desired = MonitoringEnabledBox.IsChecked == true;
        if (desired == model.SettingsSnapshot.MonitoringEnabled) return;
        projecting = true; MonitoringEnabledBox.IsChecked = model.SettingsSnapshot.MonitoringEnabled; projecting = false;
        LastAction = model.SetMonitoringAsync(desired);
    }

    private void OpenReviewClick(object sender, RoutedEventArgs e) => ShowReview();

    private void IntegrationDeckClick(object sender, RoutedEventArgs e)
    { localDeck = false; Adapt(preserveFocus: false); EndpointTable.Focus(); }

    private void LocalDeckClick(object sender, RoutedEventArgs e)
    { localDeck = true; Adapt(preserveFocus: false); RecordingInputBox.Focus(); }

    /// <summary>
    /// Local device editors live in the local deck; any other target shows the integration table.
    /// Focusing waits for Loaded priority and a layout pass so the deck chosen by Adapt is visible,
    /// and an editor that is still hidden is not focused.
    /// </summary>
    public void FocusEditor(string target)
    {
        localDeck = target is "RecordingInput" or "MonitoringEnabled"
            or "LocalOutput";
        Adapt(preserveFocus: false);
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            UpdateLayout();
            FrameworkElement editor = target switch
            {
                "RecordingInput" => RecordingInputBox,
                "MonitoringEnabled" => MonitoringEnabledBox,
                "LocalOutput" => LocalOutputBox,
                _ => EndpointTable
            };
            if (editor.IsVisible) { editor.BringIntoView(); editor.Focus(); }
        });
    }

    private void ModelChanged(object? sender, EventArgs e) => Refresh();

    /// <summary>
    /// Endpoint ids are tried first; a target that matches no row is treated as an editor name.
    /// </summary>
    private void EditorRequested(StudioDestination destination, string target)
    {
        if (destination == StudioDestination.Microphones && !disposed && !FocusEndpoint(target)) FocusEditor(target);
    }

    /// <summary>
    /// Stops all further refreshes and navigation handling and closes an open review dialog. The
    /// pending ShowDialog then runs its finally, where Refresh returns at once because disposed is
    /// set.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        model.Changed -= ModelChanged; model.EditorNavigationRequested -= EditorRequested;
        reviewDialog?.Close();
    }
}
