/*
 * Shows the shell model's current authoring issues in a read-only grid grouped by category, with a
 * per-row button that asks the caller's navigate callback to go to that issue. The constructor
 * builds the whole visual tree in code. It then subscribes to the model's Changed event, the
 * localization Revision property and the owner's visibility and state, and the Closed handler
 * removes those subscriptions again. Refresh rebuilds the grid only when the issue signature
 * changes, while RefreshPresentation redraws the summary, send button and recovery actions on
 * every model change and language switch. In the ExitIssue lifetime state the window shows exit
 * recovery text in place of technical details, hides the navigation column and disables sending.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Globalization;
using System.IO;
using System.Reflection;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace NorreVio.Desktop.Studio;

/// <summary>Lists the current authoring issues grouped by category. Each row's button asks the owner surface to navigate to that issue.</summary>
public sealed class StudioIssuesWindow : System.Windows.Window
{
    /// <summary>
    /// Issue list last accepted by Refresh. RefreshPresentation derives the summary counts from it,
    /// and it starts empty until the constructor's first Refresh.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<StudioCurrentIssue> currentRows = [];
    /// <summary>
    /// Kept as an object rather than text so that a language change can render it again through
    /// ToString.
    /// </summary>
    private object? navigationMessage;
    private readonly StudioShellViewModel model;
    private readonly System.Windows.Controls.DataGrid table = new();
    private readonly System.Windows.Controls.TextBlock summary = new();
    private readonly System.Windows.Controls.TextBlock navigationStatus = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Callback normalized to an object result. Null means navigation succeeded and the window
    /// closes; anything else is shown in the footer status.
    /// </summary>
    private readonly System.Func<StudioCurrentIssue, System.Threading.Tasks.Task<object?>> navigate;
    /// <summary>
    /// Newline-joined ToString of every issue from the last rebuild. It starts null, and
    /// string.Join never returns null, so the first Refresh always rebuilds.
    /// </summary>
    private string? signature;
    /// <summary>
    /// Non-null while a report window created through the send button is tracked. Both its Closed
    /// handler and the send handler's finally block clear it.
    /// </summary>
    private StudioReportWindow? reportWindow;
    private System.Windows.Controls.Button? reportEntry;
    private DiagnosticDetailsArea? details;
    /// <summary>
    /// Null in the ExitIssue state, because the details area is only created outside that state.
    /// </summary>
    internal DiagnosticDetailsArea? Details => details;
    /// <summary>
    /// Created by AddRecoveryActions. RefreshRecoveryActions does nothing while any of them is
    /// still null.
    /// </summary>
    private System.Windows.Controls.Button? restartInput, recheck, exitAnyway, startTrace, saveTrace;
    private readonly System.Windows.Controls.TextBlock traceStatus = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    /// <summary>
    /// Set only when navigation throws. It holds the issue's technical details followed by the
    /// exception text.
    /// </summary>
    internal string? NavigationTechnicalDetails { get; private set; }

    /// <summary>
    /// Boxes the string result as an object, so a null string still closes the window.
    /// </summary>
    public StudioIssuesWindow(StudioShellViewModel model, System.Windows.Window owner, System.Func<StudioCurrentIssue, System.Threading.Tasks.Task<string?>> navigate)
        : this(model, owner, async issue => (object?)await navigate(issue))
    {
    }

    /// <summary>
    /// Unwraps IssueCopy to its Display value. A null IssueCopy stays null, so the window closes
    /// after navigation.
    /// </summary>
    internal static StudioIssuesWindow CreateLocalized(StudioShellViewModel model, System.Windows.Window owner,
        System.Func<StudioCurrentIssue, System.Threading.Tasks.Task<IssueCopy?>> navigate)
        => new(model, owner, async issue =>
        {
            var message = await navigate(issue);
            return message is { } copy ? copy.Display : null;
        });

    /// <summary>
    /// Construction order matters: the recovery buttons and the details area must exist before the
    /// final Refresh, because RefreshPresentation and RefreshRecoveryActions read them.
    /// </summary>
    private StudioIssuesWindow(StudioShellViewModel model, System.Windows.Window owner, System.Func<StudioCurrentIssue, System.Threading.Tasks.Task<object?>> navigate)
    {
        this.model = model;
        this.navigate = navigate;
        Owner = owner;
        // Title and accessible name are bound through Loc rather than assigned, so they follow
        // later language changes.
        Loc.Bind(this, TitleProperty, "Issues.WindowTitle");
        Loc.BindLanguage(this);
        StudioReportingPanel.ApplyAppearance(this, owner);
        // An implicit Button style inside the grid's resources, so buttons generated by the
        // navigation cell template pick up the Report.Button look.
        table.Resources[typeof(System.Windows.Controls.Button)] = FindResource("Report.Button");
        AutomationProperties.SetAutomationId(this, "StudioIssuesWindow");
        Loc.Bind(this, AutomationProperties.NameProperty, "Issues.Accessible");
        // Header docks top and footer docks bottom. The table is added last and fills the
        // remaining space.
        var panel = new System.Windows.Controls.DockPanel { Margin = new Thickness(20, 12, 20, 10) };
        Content = panel;
        var header = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);
        var heading = new System.Windows.Controls.StackPanel();
        header.Children.Add(heading);
        heading.Children.Add(Label("Reporting.Eyebrow", new System.Windows.Controls.TextBlock
        {
            FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("Report.Blue"), Margin = new Thickness(0, 0, 0, 4)
        }));
        var titleRow = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        titleRow.Children.Add(ReportingIcons.Create("report", 28, (Brush)FindResource("Report.Blue")));
        titleRow.Children.Add(Label("Issues.Title", new System.Windows.Controls.TextBlock
        {
            FontSize = 27, FontWeight = FontWeights.SemiBold, Margin = new Thickness(10, 0, 0, 0)
        }));
        heading.Children.Add(titleRow);
        summary.Margin = new Thickness(0, 5, 0, 0);
        heading.Children.Add(summary);
        AutomationProperties.SetAutomationId(summary, "IssuesCounts");
        var footer = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(footer);
        footer.Children.Add(navigationStatus);
        AutomationProperties.SetAutomationId(navigationStatus, "IssueNavigationStatus");
        navigationStatus.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Studio.Warning");
        footer.Children.Add(Label("Issues.Footer", new System.Windows.Controls.TextBlock { TextWrapping = TextWrapping.Wrap }));
        // In the exit-issue state a scrollable read-only box shows DesktopDisplayStatus, falling
        // back to DesktopStatus, then to an empty string.
        if (model.DesktopState == DesktopLifetimeState.ExitIssue)
        {
            var lines = new System.Windows.Controls.TextBox
            {
                Text = model.DesktopDisplayStatus ?? model.DesktopStatus ?? "",
                IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 180,
                Margin = new Thickness(0, 8, 0, 0),
            };
            AutomationProperties.SetAutomationId(lines, "ExitRecoveryDetails");
            Loc.Bind(lines, AutomationProperties.NameProperty, "Lifetime.ViewDetailsAccessible");
            footer.Children.Add(lines);
        }
        var actions = new System.Windows.Controls.WrapPanel();
        if (model.DesktopState != DesktopLifetimeState.ExitIssue)
        {
            // Label and Box start collapsed and stay hidden unless CopyFailed reveals them. Copy
            // sits with the action buttons rather than under the box.
            details = new DiagnosticDetailsArea(TechnicalText(model.CurrentIssues));
            details.Box.MaxHeight = 120;
            details.Box.Margin = new Thickness(0, 0, 0, 2);
            AutomationProperties.SetAutomationId(details.Box, "IssuesTechnicalDetails");
            AutomationProperties.SetAutomationId(details.Copy, "IssuesCopyDetails");
            details.Copy.Margin = new Thickness(0, 8, 8, 0);
            details.Copy.Padding = new Thickness(10, 6, 10, 6);
            details.Copy.SetResourceReference(System.Windows.Controls.Button.StyleProperty, "Report.Button");
            details.Label.Visibility = details.Box.Visibility = Visibility.Collapsed;
            details.CopyFailed = () =>
            {
                // Matches the field again because the lambda reads the field, not a captured
                // local.
                if (details is { } expander)
                    expander.Label.Visibility = expander.Box.Visibility = Visibility.Visible;
            };
            footer.Children.Add(details.Label);
            footer.Children.Add(details.Box);
        }
        var send = new System.Windows.Controls.Button { Margin = new Thickness(0, 8, 8, 0), Padding = new Thickness(10, 6, 10, 6) };
        send.SetResourceReference(System.Windows.Controls.Button.StyleProperty, "Report.Button");
        AutomationProperties.SetAutomationId(send, "IssuesSendReport");
        // Sending is disabled in isolated review or the exit-issue state. The click handler checks
        // the same conditions again before doing anything.
        send.IsEnabled = !model.IsIsolatedReview && model.DesktopState != DesktopLifetimeState.ExitIssue;
        if (model.IsIsolatedReview) Loc.Bind(send, ToolTipProperty, "Issues.Isolated");
        reportEntry = send;
        send.Click += async (_, _) =>
        {
            if (model.IsIsolatedReview || model.DesktopState == DesktopLifetimeState.ExitIssue) return;
            // A second tap while the report window is up merely refocuses it,
            // never a second window.
            if (reportWindow is not null) { reportWindow.Activate(); return; }
            try
            {
                // The factory records the window it creates, which lets a second click activate it
                // instead of opening another. A non-null result from ShowAsync becomes the footer
                // status.
                var message = await StudioReportingPanel.ShowAsync(model, this, true,
                    () =>
                    {
                        reportWindow = new StudioReportWindow(model, this);
                        reportWindow.Closed += (_, _) => reportWindow = null;
                        return reportWindow;
                    });
                if (message is not null) SetNavigation(message);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // Any failure other than OutOfMemoryException is shown as Issues.SendFailed,
                // carrying the exception message.
                SetNavigation(new LocalizedMessage("Issues.SendFailed", error.Message));
            }
            finally
            {
                // Runs whether ShowAsync succeeded or failed, so the next click goes through
                // ShowAsync again.
                reportWindow = null;
            }
        };
        actions.Children.Add(send);
        if (details is not null) actions.Children.Add(details.Copy);
        AddRecoveryActions(actions);
        footer.Children.Add(actions);
        AutomationProperties.SetAutomationId(traceStatus, "IssuesTraceStatus");
        footer.Children.Add(traceStatus);
        // Read-only, no row add/delete or column reordering, single selection, and only column
        // headers shown.
        table.AutoGenerateColumns = false;
        table.IsReadOnly = true;
        table.CanUserAddRows = table.CanUserDeleteRows = table.CanUserReorderColumns = false;
        table.HeadersVisibility = DataGridHeadersVisibility.Column;
        table.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
        table.RowHeaderWidth = 0;
        table.SelectionMode = DataGridSelectionMode.Single;
        table.RowDetailsVisibilityMode = DataGridRowDetailsVisibilityMode.Collapsed;
        table.SetResourceReference(Control.BackgroundProperty, "Studio.Surface");
        table.SetResourceReference(Control.ForegroundProperty, "Studio.Text");
        table.SetResourceReference(DataGrid.RowBackgroundProperty, "Studio.Surface");
        table.SetResourceReference(DataGrid.AlternatingRowBackgroundProperty, "Studio.Raised");
        table.SetResourceReference(Control.BorderBrushProperty, "Studio.Border");
        table.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "Studio.Border");
        // Header template binds a wrapping TextBlock to the header content, so long localized
        // column titles wrap instead of widening columns.
        var headerStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
        headerStyle.Setters.Add(new Setter(Control.BackgroundProperty, FindResource("Studio.Raised")));
        headerStyle.Setters.Add(new Setter(Control.ForegroundProperty, FindResource("Studio.Text")));
        headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 10, 6, 10)));
        headerStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        var headerText = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
        headerText.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new System.Windows.Data.Binding());
        headerText.SetValue(System.Windows.Controls.TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        headerStyle.Setters.Add(new Setter(ContentTemplateProperty, new DataTemplate { VisualTree = headerText }));
        table.ColumnHeaderStyle = headerStyle;
        ScrollViewer.SetVerticalScrollBarVisibility(table, ScrollBarVisibility.Auto);
        ScrollViewer.SetHorizontalScrollBarVisibility(table, ScrollBarVisibility.Auto);
        VirtualizingPanel.SetIsVirtualizingWhenGrouping(table, true);
        AutomationProperties.SetAutomationId(table, "CurrentIssuesTable");
        // Scale is the body font size divided by 14 and never drops below 1. For example, a size
        // of 21 gives 1.5 and turns the 100/150/180 minimum widths into 150/225/270, while a size
        // of 12 leaves them unchanged.
        var scale = Math.Max(1.0, (double)FindResource("Studio.BodySize") / 14);
        // Each Field name must match a case in IssueCellText.Refresh. An unmatched name renders an
        // empty cell.
        foreach (var column in new[]
        {
            (Header: "Issues.Column.Severity", Field: "SeverityLabel", Width: .8),
            (Header: "Issues.Column.Item", Field: "AffectedItem", Width: 1.4),
            (Header: "Issues.Column.Problem", Field: "Problem", Width: 2.0),
            (Header: "Issues.Column.Impact", Field: "Impact", Width: 1.8),
            (Header: "Issues.Column.Resolution", Field: "Resolution", Width: 1.8)
        })
        {
            // Each cell is an IssueCellText that reads its column's Field from the template and
            // the row issue from its DataContext.
            var text = new FrameworkElementFactory(typeof(IssueCellText));
            text.SetValue(IssueCellText.FieldProperty, column.Field);
            text.SetValue(System.Windows.Controls.TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            text.SetValue(FrameworkElement.MarginProperty, new Thickness(5, 8, 5, 8));
            var issueColumn = new System.Windows.Controls.DataGridTemplateColumn
            {
                CellTemplate = new DataTemplate { VisualTree = text },
                MinWidth = (column.Field == "SeverityLabel" ? 100 : column.Field == "AffectedItem" ? 150 : 180) * scale,
                Width = new System.Windows.Controls.DataGridLength(column.Width, System.Windows.Controls.DataGridLengthUnitType.Star),
            };
            Loc.Bind(issueColumn, DataGridColumn.HeaderProperty, column.Header);
            table.Columns.Add(issueColumn);
        }
        // Navigation cell template: a StackPanel holding one button. The click handler is attached
        // on the factory, so every generated row button shares it.
        var button = new FrameworkElementFactory(typeof(System.Windows.Controls.StackPanel));
        var open = new FrameworkElementFactory(typeof(System.Windows.Controls.Button));
        open.SetBinding(System.Windows.Controls.ContentControl.ContentProperty, ResourceBinding("Issues.Show"));
        open.SetBinding(AutomationProperties.NameProperty, ResourceBinding("Issues.ShowAccessible"));
        open.SetValue(FrameworkElement.MarginProperty, new Thickness(3, 6, 3, 3));
        open.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(async (sender, _) =>
        {
            // The button's DataContext is the row's issue. Disabling the button during the await
            // blocks repeated clicks until the finally block re-enables it.
            if (sender is not System.Windows.Controls.Button { DataContext: StudioCurrentIssue issue } button) return;
            button.IsEnabled = false;
            try
            {
                // The row may be out of date with the model, so the issue's Id is checked again
                // against the current list before navigating.
                if (!model.CurrentIssues.Any(i => i.Id == issue.Id))
                {
                    SetNavigation(new LocalizedMessage("Issues.Changed"));
                    return;
                }
                var message = await navigate(issue);
                // Null from navigate closes the window; any other result is kept as the footer
                // status.
                if (message is null) Close();
                else SetNavigation(message);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                SetNavigation(new LocalizedMessage("Issues.NavigationFailed"));
                // The technical text is stored for callers through NavigationTechnicalDetails,
                // while the footer shows only the localized failure message.
                NavigationTechnicalDetails = "Issue navigation\n" + issue.TechnicalDetails + "\n" + error;
            }
            finally
            {
                button.IsEnabled = true;
            }
        }));
        button.AppendChild(open);
        var action = new System.Windows.Controls.DataGridTemplateColumn
        {
            CellTemplate = new DataTemplate { VisualTree = button },
            MinWidth = 140 * scale, Width = 140 * scale,
        };
        Loc.Bind(action, DataGridColumn.HeaderProperty, "Issues.Column.Navigation");
        // The navigation column is only added outside the exit-issue state, so no row buttons are
        // generated there.
        if (model.DesktopState != DesktopLifetimeState.ExitIssue) table.Columns.Add(action);
        // Each category group is an always-expanded Expander. Its header comes from a
        // multi-binding that includes Revision, so the group label is recomputed when the language
        // changes.
        var groupTemplate = new FrameworkElementFactory(typeof(System.Windows.Controls.Expander));
        groupTemplate.SetValue(System.Windows.Controls.Expander.IsExpandedProperty, true);
        groupTemplate.SetBinding(System.Windows.Controls.HeaderedContentControl.HeaderProperty,
            RevisionBinding(new System.Windows.Data.Binding("Content")
            {
                RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent
            }, new IssueGroupLabel()));
        groupTemplate.AppendChild(new FrameworkElementFactory(typeof(System.Windows.Controls.ItemsPresenter)));
        table.GroupStyle.Add(new GroupStyle
        {
            ContainerStyle = new Style(typeof(System.Windows.Controls.GroupItem))
            {
                Setters =
                {
                    new Setter(Control.TemplateProperty,
                        new ControlTemplate(typeof(System.Windows.Controls.GroupItem)) { VisualTree = groupTemplate })
                }
            }
        });
        panel.Children.Add(table);
        // Each of these four subscriptions is removed in the Closed handler below. Localization
        // uses the weak PropertyChangedEventManager, filtered to the Revision property.
        model.Changed += Changed;
        PropertyChangedEventManager.AddHandler(LocalizationService.Current, LanguageChanged, nameof(LocalizationService.Revision));
        owner.IsVisibleChanged += OwnerVisibilityChanged;
        owner.StateChanged += OwnerStateChanged;
        // Escape closes the window only if no inner control has already handled the key.
        KeyDown += (_, e) => { if (e.Key == Key.Escape && !e.Handled) { Close(); e.Handled = true; } };
        Closed += (_, _) =>
        {
            PropertyChangedEventManager.RemoveHandler(LocalizationService.Current, LanguageChanged, nameof(LocalizationService.Revision));
            model.Changed -= Changed;
            owner.IsVisibleChanged -= OwnerVisibilityChanged;
            owner.StateChanged -= OwnerStateChanged;
        };
        Loaded += (_, _) => table.Focus();
        // The first Refresh fills the grid and the summary, and sets the recovery action
        // visibility.
        Refresh();
    }

    /// <summary>
    /// Runs after the base Closing handlers. The foreground is handed back only when closing was
    /// not cancelled and a StudioReportWindow is among the owned windows.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (!e.Cancel && OwnedWindows.Cast<Window>().Any(w => w is StudioReportWindow))
            StudioReportWindow.ReturnForegroundFromClosingOwner(this);
    }

    private static System.Windows.Controls.TextBlock Label(string key, System.Windows.Controls.TextBlock element)
    {
        Loc.Bind(element, System.Windows.Controls.TextBlock.TextProperty, key);
        return element;
    }

    /// <summary>
    /// Builds the copyable details text: a version line, then per issue a "severity · category ·
    /// item" line, the problem, and trimmed technical details, with issues separated by blank
    /// lines. An empty list returns an empty string.
    /// </summary>
    internal static string TechnicalText(System.Collections.Generic.IReadOnlyList<StudioCurrentIssue> issues)
    {
        if (issues.Count == 0) return "";
        // The version comes from the assembly metadata entry keyed NorreVioVersion, or "unknown"
        // when that entry is absent.
        var version = typeof(StudioIssuesWindow).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(m => m.Key == "NorreVioVersion")?.Value ?? "unknown";
        var value = "NorreVio " + version + "\n\n" + string.Join("\n\n", issues.Select(
            i => i.SeverityLabel + " · " + i.Category + " · " + i.AffectedItem + "\n" + i.Problem + "\n" + i.TechnicalDetails.Trim()));
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return profile.Length <= 3 ? value : value.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Binds to the localization service's indexer with the path "[key]", one-way, so template
    /// content follows the current language.
    /// </summary>
    private static System.Windows.Data.Binding ResourceBinding(string key) => new("[" + key + "]")
    {
        Source = LocalizationService.Current,
        Mode = BindingMode.OneWay,
    };

    /// <summary>
    /// The Revision binding is included only so the converter reruns when the language revision
    /// changes. The converter receives the value binding first.
    /// </summary>
    private static MultiBinding RevisionBinding(BindingBase value, IMultiValueConverter converter) => new()
    {
        Mode = BindingMode.OneWay,
        Converter = converter,
        Bindings =
        {
            value,
            new System.Windows.Data.Binding(nameof(LocalizationService.Revision)) { Source = LocalizationService.Current }
        }
    };

    /// <summary>
    /// A TextBlock that shows one named field of the StudioCurrentIssue in its DataContext. It
    /// re-renders when either Field or the DataContext changes.
    /// </summary>
    public sealed class IssueCellText : System.Windows.Controls.TextBlock
    {
        /// <summary>
        /// The default is an empty string. The change callback re-renders immediately when the
        /// template sets the field name.
        /// </summary>
        public static readonly DependencyProperty FieldProperty = DependencyProperty.Register(
            nameof(Field), typeof(string), typeof(IssueCellText),
            new PropertyMetadata("", (target, _) => ((IssueCellText)target).Refresh()));

        public string Field
        {
            get => (string)GetValue(FieldProperty);
            set => SetValue(FieldProperty, value);
        }

        public IssueCellText()
        {
            DataContextChanged += (_, _) => Refresh();
        }

        private void Refresh()
        {
            // Any non-issue DataContext, such as a null context, clears the text.
            if (DataContext is not StudioCurrentIssue issue)
            {
                Localization.Wpf.Loc.BindValue(this, TextProperty, "");
                return;
            }
            var presentation = StudioIssuePresentation.For(issue);
            // Only Error maps to the error label; every other severity shows the warning label.
            // The remaining fields come from StudioIssuePresentation rather than the raw issue.
            object value = (string)GetValue(FieldProperty) switch
            {
                "SeverityLabel" => new LocalizedMessage(issue.Severity == AuthoringIssueSeverity.Error
                    ? "Issues.Severity.Error" : "Issues.Severity.Warning"),
                "AffectedItem" => presentation.AffectedItem,
                "Problem" => presentation.Problem,
                "Impact" => presentation.Impact,
                "Resolution" => presentation.Resolution,
                _ => ""
            };
            Loc.BindDirectionalValue(this, value);
        }
    }

    private sealed class IssueGroupLabel : IMultiValueConverter
    {
        /// <summary>
        /// Header text is the Issues.Group count message with the group's item count and a
        /// category. The category comes from the first issue's presentation, or from the raw group
        /// name when the group holds no issue. values[1] (Revision) is ignored.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            => values[0] is System.Windows.Data.CollectionViewGroup { } group
                ? new LocalizedCountMessage("Issues.Group", group.ItemCount,
                    group.Items.OfType<StudioCurrentIssue>().FirstOrDefault() is { } issue
                        ? StudioIssuePresentation.For(issue).Category
                        : group.Name).ToString()
                : "";

        /// <summary>
        /// The binding is one-way, so converting back is never supported.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    private void LanguageChanged(object? sender, PropertyChangedEventArgs e)
    {
        RefreshPresentation();
    }

    /// <summary>
    /// Called after every model change and language switch. It re-renders text from currentRows and
    /// navigationMessage without rebuilding the grid.
    /// </summary>
    private void RefreshPresentation()
    {
        navigationStatus.Text = navigationMessage?.ToString() ?? "";
        RefreshRecoveryActions();
        // Example: rows in categories A, A and B give 2 distinct categories, appended after the
        // severity counts.
        var categories = currentRows.Select(i => i.Category).Distinct().Count();
        summary.Text = currentRows.Count == 0
            ? Loc.Text("Issues.Empty")
            : StudioIssuePresentation.Counts(currentRows) + " · " + new LocalizedCountMessage("Issues.Count.Categories", categories);
        if (reportEntry is not { } send) return;
        // A positive pending count shows the Issues.SendPending count message, zero shows
        // Issues.Send, and a negative value shows Issues.SendUnavailable.
        var count = model.PendingReportingCount > 0
            ? new LocalizedCountMessage("Issues.SendPending", model.PendingReportingCount).ToString()
            : Loc.Text(model.PendingReportingCount >= 0 ? "Issues.Send" : "Issues.SendUnavailable");
        var content = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        content.Children.Add(new System.Windows.Controls.TextBlock { Text = count });
        // With three unread items the button shows its label followed by "  ! 3" in a fixed blue.
        if (model.ReportingUnreadCount is > 0)
            content.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "  ! " + model.ReportingUnreadCount.Value.ToString(LocalizationService.Current.Culture),
                Foreground = new SolidColorBrush(Color.FromRgb(0x58, 0xA6, 0xFF)),
                FontWeight = System.Windows.FontWeights.SemiBold,
            });
        send.Content = content;
        // In isolated review the tooltip stays the Issues.Isolated binding set in the constructor.
        if (!model.IsIsolatedReview)
            send.ToolTip = model.ReportingUnreadAvailability == "Unavailable"
                ? Loc.Text("Issues.SupportUnavailable")
                : model.ReportingUnreadCount is > 0
                    ? new LocalizedCountMessage("Issues.UnreadHint", model.ReportingUnreadCount.Value).ToString()
                    : Loc.Text("Issues.SendHint");
        // The automation name repeats the visible label and adds the unread count as text.
        AutomationProperties.SetName(send, count + (model.ReportingUnreadCount is > 0
            ? " · " + new LocalizedCountMessage("Issues.UnreadAccessible", model.ReportingUnreadCount.Value)
            : ""));
    }

    /// <summary>
    /// Every action button is created collapsed. RefreshRecoveryActions decides which ones become
    /// visible.
    /// </summary>
    private void AddRecoveryActions(Panel host)
    {
        Button action(string key, string id)
        {
            var button = new System.Windows.Controls.Button { Margin = new Thickness(0, 8, 8, 0), Padding = new Thickness(10, 6, 10, 6) };
            button.SetResourceReference(Control.StyleProperty, "Report.Button");
            button.Visibility = Visibility.Collapsed;
            Loc.Bind(button, System.Windows.Controls.ContentControl.ContentProperty, key);
            AutomationProperties.SetAutomationId(button, id);
            host.Children.Add(button);
            return button;
        }
        restartInput = action("Issues.Recovery.RestartInput", "IssuesRestartKeyboardInput");
        restartInput.Click += async (_, _) =>
        {
            restartInput.IsEnabled = false;
            try
            {
                // A non-null result is failure text, wrapped into
                // Issues.Recovery.RestartInputFailed. A null result leaves the current status as
                // it is.
                var KbMessage = await model.RestartKeyboardInputAsync();
                if (KbMessage is not null) SetNavigation(new LocalizedMessage("Issues.Recovery.RestartInputFailed", KbMessage));
            }
            finally
            {
                restartInput.IsEnabled = true;
                RefreshRecoveryActions();
            }
        };
        recheck = action("Issues.Recovery.CheckAgain", "IssuesCheckRetirementAgain");
        recheck.Click += async (_, _) =>
        {
            recheck.IsEnabled = false;
            // The result is always assigned, so a null result clears the footer status.
            try { SetNavigation(await model.RecheckRetirementAsync()); }
            finally
            {
                // Visibility is refreshed after each attempt because availability may have
                // changed.
                recheck.IsEnabled = true;
                RefreshRecoveryActions();
            }
        };
        exitAnyway = action("Issues.Recovery.ExitAnyway", "IssuesExitAnyway");
        exitAnyway.Click += (_, _) =>
        {
            // Only acts when the owner is a StudioWindow whose lifetime still allows exiting
            // anyway.
            if (Owner is not StudioWindow { Lifetime: { ExitAnywayAvailable: true } lifetime }) return;
            var (transmissionAffected, pttAffected, reportAffected, other) = ExitAnywayLines(
                lifetime.ExitResult?.Application, model.TransmissionEndUnconfirmed, model.PttReleaseUnconfirmed);
            // A cancelled confirmation returns without closing. Otherwise this window closes
            // before the lifetime's ExitAnyway runs.
            if (!StudioConfirmationDialog.ExitAnyway(this, transmissionAffected, pttAffected, reportAffected, other)) return;
            Close();
            lifetime.ExitAnyway();
        };
        startTrace = action("Issues.Trace.Start", "IssuesStartTrace");
        startTrace.Click += (_, _) => model.StartRuntimeTrace();
        saveTrace = action("Issues.Trace.Save", "IssuesSaveTrace");
        saveTrace.Click += (_, _) => model.SaveRuntimeTrace();
    }

    /// <summary>
    /// Decides which consequence lines the exit-anyway confirmation lists. With no shutdown result,
    /// it reports the two live flags, no reports, and Other as true.
    /// </summary>
    internal static (bool Transmission, bool Ptt, bool Reports, bool Other) ExitAnywayLines(
        ShutdownResult? application, bool transmissionNow, bool pttNow)
    {
        if (application is null) return (transmissionNow, pttNow, false, true);
        var transmission = transmissionNow || !application.OutputRetirementErrors.IsEmpty;
        // A PTT problem is flagged by the live flag, by a PTT retirement error, or by any
        // operation error containing PttDisposalFailure.
        var ptt = pttNow || application.PttRetirementError is not null
            || application.OperationErrors.Any(e => e.Contains(PttDisposalFailure, StringComparison.Ordinal));
        // Any document whose state is neither Clean nor Deleted counts as affected reports.
        var reports = application.Documents.Any(d => d.State is not (SaveState.Clean or SaveState.Deleted));
        // Other counts only operation errors not already attributed to output retirement or PTT.
        var other = application.OperationErrors.Any(e => !application.OutputRetirementErrors.Contains(e)
            && e != application.PttRetirementError && !e.Contains(PttDisposalFailure, StringComparison.Ordinal));
        // Other is forced true when nothing else is flagged. For example, no errors and all-clean
        // documents give (false, false, false, true), so the dialog always has at least one line.
        return (transmission, ptt, reports, other || (!transmission && !ptt && !reports));
    }

    /// <summary>Operation-error text that marks an unresolved PTT restoration; exit anyway reports it as a PTT problem.</summary>
    internal const string PttDisposalFailure = "PTT technical ownership/restoration remains unresolved.";

    /// <summary>
    /// The start and save trace buttons are mutually exclusive: only one shows, depending on
    /// whether runtime tracing is enabled.
    /// </summary>
    private void RefreshRecoveryActions()
    {
        if (restartInput is null || recheck is null || exitAnyway is null || startTrace is null || saveTrace is null) return;
        restartInput.Visibility = model.InputRestartAvailable ? Visibility.Visible : Visibility.Collapsed;
        recheck.Visibility = model.RetirementRecheckAvailable ? Visibility.Visible : Visibility.Collapsed;
        exitAnyway.Visibility = Owner is StudioWindow { Lifetime.ExitAnywayAvailable: true }
            ? Visibility.Visible : Visibility.Collapsed;
        startTrace.Visibility = model.RuntimeTraceEnabled ? Visibility.Collapsed : Visibility.Visible;
        saveTrace.Visibility = model.RuntimeTraceEnabled ? Visibility.Visible : Visibility.Collapsed;
        traceStatus.Text = model.RuntimeTraceDisplay.ToString();
    }

    /// <summary>
    /// Stores the message so RefreshPresentation can re-render it. A null message clears the footer
    /// status.
    /// </summary>
    private void SetNavigation(object? message)
    {
        navigationMessage = message;
        navigationStatus.Text = message?.ToString() ?? "";
    }

    /// <summary>
    /// The issues window never outlives a hidden owner.
    /// </summary>
    private void OwnerVisibilityChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (!Owner.IsVisible) Close();
    }

    /// <summary>
    /// Minimizing the owner also closes this window.
    /// </summary>
    private void OwnerStateChanged(object? sender, EventArgs e)
    {
        if (Owner.WindowState == WindowState.Minimized) Close();
    }

    private void Changed(object? sender, EventArgs e)
    {
        Refresh();
    }

    /// <summary>
    /// If the newline-joined issue signature is unchanged, only the presentation is refreshed.
    /// Otherwise the details text is replaced, the summary redrawn, and a new view grouped by
    /// Category is bound.
    /// </summary>
    private void Refresh()
    {
        var values = model.CurrentIssues;
        var nextSignature = string.Join("\n", values.Select(i => i.ToString()));
        if (nextSignature == signature)
        {
            RefreshPresentation();
            return;
        }
        signature = nextSignature;
        currentRows = values;
        if (details is not null)
        {
            details.Set(TechnicalText(values));
            // An empty list collapses the details label and box. A non-empty list leaves them as
            // they were, so the copy-failure reveal persists.
            if (values.Count == 0) details.Label.Visibility = details.Box.Visibility = Visibility.Collapsed;
            details.Copy.Visibility = values.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        RefreshPresentation();
        var rows = new System.Windows.Data.ListCollectionView(values.ToList());
        rows.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription("Category"));
        // The selected Id is read before ItemsSource is replaced. The selection is then restored
        // by Id, or cleared if that issue is gone.
        var selected = (table.SelectedItem as StudioCurrentIssue)?.Id;
        table.ItemsSource = rows;
        table.SelectedItem = values.FirstOrDefault(i => i.Id == selected);
    }
}
