/*
 * Shows the user's own support reports: a paged list of open tickets beside the selected ticket's
 * details, message history and a reply box, all read from and written through SupportInbox. The
 * list comes from RefreshAsync and RenderList. Picking a ticket runs SelectAsync, which calls
 * RefreshConversation, which calls AppendMessages, which calls AcknowledgeDisplayed for messages
 * that scroll into view. Each async step captures the epoch counter and rechecks it through
 * Current after every await, so a newer selection, a revoked view or a closed window discards
 * stale results. The working flag keeps list, select and send operations from overlapping, and
 * UpdateSend turns that state into enabled controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;
using NorreVio.Reporting.Client;
using NorreVio.Reporting.Contracts;

namespace NorreVio.Desktop.Studio;

internal sealed class StudioMyReportsWindow : Window
{
    /// <summary>
    /// Builds a LocalizedMessage from a key and its format arguments; most text helpers below take
    /// object, so either such a message or a plain string can be passed.
    /// </summary>
    static LocalizedMessage T(string key, params object[] args) => new LocalizedMessage(key, args);

    /// <summary>
    /// Text is bound through Loc.BindValue instead of assigned, so every label in this window goes
    /// through the localization layer.
    /// </summary>
    static void SetText(TextBlock target, object value) => Loc.BindValue(target, TextBlock.TextProperty, value);

    static TextBlock WithText(TextBlock target, object value)
    {
        SetText(target, value);
        return target;
    }

    /// <summary>
    /// Content and automation name get the same value, so the label a screen reader announces
    /// matches the visible caption.
    /// </summary>
    static void SetAction(Button target, object value)
    {
        Loc.BindValue(target, ContentControl.ContentProperty, value);
        Loc.BindValue(target, AutomationProperties.NameProperty, value);
    }

    static Expander Section(object title, Brush foreground)
    {
        Expander item = new Expander { Foreground = foreground };
        Loc.BindValue(item, HeaderedContentControl.HeaderProperty, title);
        return item;
    }

    /// <summary>
    /// Parses a hex colour with BrushConverter; the null-forgiving operator relies on the string
    /// parsing, and each call creates a new brush.
    /// </summary>
    static Brush Color(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;

    static TextBlock Copy(object text) => WithText(new TextBlock
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 4, 0, 4)
    }, text);

    /// <summary>
    /// Same layout as Copy but bound with BindDirectionalValue; it is used only for the attachment
    /// lines, which embed file names.
    /// </summary>
    static TextBlock AttachmentCopy(object text)
    {
        TextBlock element = new()
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 4)
        };
        Loc.BindDirectionalValue(element, text);
        return element;
    }

    /// <summary>
    /// The automation id passed here is the stable handle for the button in UI automation,
    /// independent of the localized caption.
    /// </summary>
    static Button Action(object title, string id)
    {
        Button button = new() { Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 4, 6, 4) };
        SetAction(button, title);
        button.SetResourceReference(FrameworkElement.StyleProperty, "Report.Button");
        AutomationProperties.SetAutomationId(button, id);
        return button;
    }

    static LocalizedMessage PublicState(string value) => ReportingText.PublicState(value);

    /// <summary>
    /// Picks a subject for accessible names: the ticket's own subject if present, otherwise the
    /// content-based subject, otherwise the generic ReportingText.Subject fallback.
    /// </summary>
    object Subject(SupportTicket ticket) =>
        ticket.Subject is { } subject
            ? (object)WorkspaceText.Name(subject)
            : ContentSubject(ticket) ?? ReportingText.Subject(ticket);

    /// <summary>
    /// Yields a subject only when the ticket has no subject, ReportCatalog treats its
    /// classification as content, and the community record store holds a non-empty title for this
    /// report id; the message then combines the category with that title.
    /// </summary>
    object? ContentSubject(SupportTicket ticket) =>
        ticket.Subject is null &&
        ReportCatalog.IsContent(ticket.Classification) &&
        communityTitles.FindByReport(ticket.ReportId) is { Title.Length: > 0 } title
            ? new LocalizedMessage("Reporting.Subject.Content",
                ReportingText.Category(ticket.Classification),
                WorkspaceText.Name(title.Title))
            : null;

    /// <summary>
    /// The text comes only from ContentSubject or ReportingText.Subject. The style is the implicit
    /// TextBlock style, keyed by type, when the ticket has no subject, and "Studio.DataText"
    /// otherwise.
    /// </summary>
    TextBlock SetSubject(TextBlock target, SupportTicket ticket)
    {
        SetText(target, ContentSubject(ticket) ?? ReportingText.Subject(ticket));
        target.SetResourceReference(FrameworkElement.StyleProperty,
            ticket.Subject is null ? typeof(TextBlock) : (object)"Studio.DataText");
        return target;
    }

    /// <summary>
    /// API error codes are matched before HTTP status, so a 403 carrying "conversation_limit" still
    /// shows the limit message. IO and access errors mean the local draft could not be written. Any
    /// other failure, including non-API exceptions, falls back to the connection message.
    /// </summary>
    static LocalizedMessage Error(Exception e)
    {
        return e is ReportingApiException api
            ? api.Code switch
            {
                "message_rate_limited" => T("Reporting.MyReports.Error.RateLimited"),
                "conversation_read_only" => T("Reporting.MyReports.Error.ReadOnly"),
                "conversation_closed" => T("Reporting.MyReports.Error.Closed"),
                "conversation_limit" => T("Reporting.MyReports.Error.Limit"),
                _ when api.Status is 401 or 403 => T("Reporting.MyReports.Error.SecureConnection"),
                _ when api.Status == 404 => T("Reporting.MyReports.Error.AccountUnavailable"),
                _ => T("Reporting.MyReports.Error.Connection")
            }
            : e is IOException or UnauthorizedAccessException
                ? T("Reporting.MyReports.Error.DraftSave")
                : T("Reporting.MyReports.Error.Connection");
    }

    readonly SupportInbox inbox;
    readonly StudioCommunityReports communityTitles;
    /// <summary>
    /// Cancelled when the window closes, so every inbox call still in flight is given a cancelled
    /// token.
    /// </summary>
    readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    readonly ListBox collection = new ListBox { BorderThickness = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Stretch };
    readonly StackPanel history = new StackPanel();
    readonly StackPanel details = new StackPanel();
    readonly ScrollViewer conversationScroll = new ScrollViewer();
    /// <summary>
    /// Keyed by message sequence and kept in ascending order, so acknowledgment scans the oldest
    /// messages first. The bool is stored as !reporter, so it is true for messages whose AuthorRole
    /// is not "Tester".
    /// </summary>
    readonly SortedDictionary<long, (FrameworkElement Text, bool ReporterAuthored)> messageViews = new SortedDictionary<long, (FrameworkElement Text, bool ReporterAuthored)>();
    /// <summary>
    /// Sequences already acknowledged for the current conversation; it is cleared whenever the
    /// conversation is reloaded from its first page.
    /// </summary>
    readonly HashSet<long> displayedMessages = new HashSet<long>();
    readonly Border resolvedBanner = new Border { Background = Color("#173654"), BorderBrush = Color("#58A6FF"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7), Padding = new Thickness(12), Margin = new Thickness(0, 8, 0, 8), Visibility = Visibility.Collapsed };
    readonly TextBox composer = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxLength = 4000, MinHeight = 70, MaxHeight = 150, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(10) };
    readonly TextBlock status = Copy(""), heading = Copy(""), state = Copy(""), replyHint = Copy("");
    readonly TextBlock collectionState = Copy(T("Reporting.MyReports.LoadingReports"));
    readonly Button refresh = Action(T("Reporting.MyReports.Refresh"), "MyReportsRefresh");
    readonly Button moreReports = Action(T("Reporting.MyReports.MoreReports"), "MyReportsMore");
    readonly Button moreMessages = Action(T("Reporting.MyReports.MoreMessages"), "MyReportsMoreMessages");
    readonly Button send = Action(T("Reporting.MyReports.SendReply"), "MyReportsSend");
    readonly List<SupportTicket> tickets = new List<SupportTicket>();
    /// <summary>
    /// Drives the periodic list refresh, which runs only while the window is active and idle.
    /// </summary>
    readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
    readonly Grid columns = new Grid();
    readonly Border inboxFrame;
    readonly Border conversationFrame;
    readonly StackPanel conversation = new StackPanel();
    /// <summary>
    /// Report id shown in the conversation pane; null when no report is open.
    /// </summary>
    Guid? selected;
    /// <summary>
    /// Paging cursor for the next page of tickets; null means no further page, which also hides and
    /// disables the "more reports" button.
    /// </summary>
    string? next;
    /// <summary>
    /// after is the message paging cursor, where 0 means start over. displayedRevision is the
    /// ticket revision last loaded and is sent with every acknowledgment. readThrough is the
    /// highest sequence treated as read. readRevision is the last revision whose status change was
    /// acknowledged.
    /// </summary>
    long after, displayedRevision, readThrough, readRevision;
    /// <summary>
    /// Re-entrancy guard. Scroll, activation and message loading can all trigger acknowledgment,
    /// and nested calls return at once while one is running.
    /// </summary>
    bool acknowledging;
    /// <summary>
    /// Generation counter. Every operation that starts or invalidates a view increments it, and
    /// continuations compare it with the value they captured.
    /// </summary>
    int epoch;
    /// <summary>
    /// Updated only after the language revision has stayed unchanged until the dispatcher reaches
    /// ContextIdle.
    /// </summary>
    long settledLanguageRevision;
    /// <summary>
    /// working serialises operations and disables controls. retired is set on close. restoring
    /// suppresses draft saving when code, not the user, changes the composer. listRefresh mutes
    /// SelectionChanged while items are rebuilt. canReply and pending come from the ticket and its
    /// draft.
    /// </summary>
    bool working, retired, restoring, listRefresh, canReply, pending;

    internal StudioMyReportsWindow(Window owner, SupportInbox inbox)
    {
        settledLanguageRevision = LocalizationService.Current.Revision;
        this.inbox = inbox;
        // Opens the local community record store that ContentSubject reads titles from.
        communityTitles = StudioCommunityReports.Open(StudioReportProfile.RecordRoot);
        Owner = owner;
        Loc.Bind(this, Window.TitleProperty, "Reporting.MyReports.WindowTitle");
        Loc.BindLanguage(this, true);
        // Subscribes through the weak event manager to revision changes only; the handler is
        // removed again in Closed.
        PropertyChangedEventManager.AddHandler(LocalizationService.Current,
            LanguageChanged, "Revision");
        StudioReportingPanel.ApplyAppearance(this, owner);
        SetResourceReference(Control.FontSizeProperty, "Studio.BodySize");
        AutomationProperties.SetAutomationId(this, "StudioMyReportsWindow");
        Grid layout = new Grid { Margin = new Thickness(20, 12, 20, 10) };
        Content = layout;
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition());
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        DockPanel header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        layout.Children.Add(header);
        DockPanel.SetDock(refresh, Dock.Right);
        header.Children.Add(refresh);
        StackPanel titles = new StackPanel();
        header.Children.Add(titles);
        titles.Children.Add(WithText(new TextBlock { FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Color("#58A6FF"), Margin = new Thickness(0, 0, 0, 4) }, T("Reporting.Eyebrow")));
        StackPanel titleRow = new StackPanel { Orientation = Orientation.Horizontal };
        titleRow.Children.Add(ReportingIcons.Create("report", 28, Color("#58A6FF")));
        titleRow.Children.Add(WithText(new TextBlock
        {
            FontSize = 27,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(10, 0, 0, 0)
        }, T("Reporting.MyReports.Title")));
        titles.Children.Add(titleRow);

        Grid.SetRow(columns, 1);
        layout.Children.Add(columns);
        // The second row starts at zero height; Layout moves the conversation frame into it when
        // the window is narrow.
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        columns.RowDefinitions.Add(new RowDefinition());
        columns.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0) });

        DockPanel inboxBody = new DockPanel();
        DockPanel.SetDock(moreReports, Dock.Bottom);
        inboxBody.Children.Add(moreReports);
        collectionState.SetResourceReference(TextBlock.ForegroundProperty, "Report.Muted");
        collectionState.MinHeight = 24;
        collectionState.Margin = new Thickness(5, 0, 5, 6);
        DockPanel.SetDock(collectionState, Dock.Top);
        inboxBody.Children.Add(collectionState);
        inboxBody.Children.Add(collection);
        AutomationProperties.SetAutomationId(collectionState, "MyReportsListState");
        AutomationProperties.SetLiveSetting(collectionState, AutomationLiveSetting.Polite);
        collection.SetResourceReference(FrameworkElement.StyleProperty, "Report.List");
        AutomationProperties.SetAutomationId(collection, "MyReportsList");
        Loc.Bind(collection, AutomationProperties.NameProperty, "Reporting.MyReports.YourReports");
        ScrollViewer.SetHorizontalScrollBarVisibility(collection, ScrollBarVisibility.Disabled);
        inboxFrame = new Border { Background = Color("#151F2C"), CornerRadius = new CornerRadius(9), Padding = new Thickness(10), Margin = new Thickness(0, 0, 12, 0), Child = inboxBody };
        columns.Children.Add(inboxFrame);

        conversationScroll.Content = conversation;
        conversationScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        conversationScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        conversationScroll.Focusable = false;
        // Scrolling can bring new messages into the viewport, so acknowledgment is retried with
        // whatever epoch is current.
        conversationScroll.ScrollChanged += async (_, _) =>
        {
            if (selected is { } id) { await AcknowledgeDisplayed(id, epoch); }
        };
        Activated += async (_, _) =>
        {
            // Waiting for ContextIdle lets layout settle before the viewport is measured.
            await Dispatcher.Yield(DispatcherPriority.ContextIdle);
            if (selected is { } id) { await AcknowledgeDisplayed(id, epoch); }
        };
        conversationFrame = new Border { Background = Color("#151F2C"), CornerRadius = new CornerRadius(9), Padding = new Thickness(18), Child = conversationScroll };
        Grid.SetColumn(conversationFrame, 1);
        columns.Children.Add(conversationFrame);

        heading.FontSize = 20;
        heading.FontWeight = FontWeights.SemiBold;
        state.Foreground = Color("#91C5FF");
        conversation.Children.Add(heading);
        conversation.Children.Add(state);
        conversation.Children.Add(resolvedBanner);
        conversation.Children.Add(details);
        AutomationProperties.SetAutomationId(resolvedBanner, "MyReportsResolvedBanner");
        TextBlock conversationTitle = Copy(T("Reporting.MyReports.ConversationTitle"));
        conversationTitle.FontWeight = FontWeights.SemiBold;
        conversationTitle.Margin = new Thickness(0, 18, 0, 8);
        conversation.Children.Add(conversationTitle);
        conversation.Children.Add(history);
        conversation.Children.Add(moreMessages);
        conversation.Children.Add(replyHint);
        AutomationProperties.SetAutomationId(history, "MyReportsMessages");
        AutomationProperties.SetAutomationId(composer, "MyReportsReply");
        Loc.Bind(composer, AutomationProperties.NameProperty, "Reporting.MyReports.ReplyAccessible");
        composer.Background = Color("#101722");
        composer.Foreground = Foreground;
        composer.BorderBrush = Color("#58A6FF");
        conversation.Children.Add(composer);
        conversation.Children.Add(send);
        Expander privacy = Section(T("Reporting.MyReports.PrivacyTitle"), Foreground);
        privacy.Margin = new Thickness(0, 10, 0, 0);
        privacy.Content = Copy(T("Reporting.MyReports.PrivacyBody"));
        conversation.Children.Add(privacy);

        DockPanel footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        Grid.SetRow(footer, 2);
        layout.Children.Add(footer);
        Button close = Action(T("Window.Close"), "MyReportsClose");
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Right);
        footer.Children.Add(close);
        footer.Children.Add(status);
        AutomationProperties.SetAutomationId(status, "MyReportsStatus");
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        // The conversation pane stays hidden until a report has been loaded into it.
        conversation.Visibility = Visibility.Collapsed;
        // Sets the initial enabled state before any data arrives, so send stays disabled with
        // nothing selected.
        UpdateSend();

        refresh.Click += async (_, _) => await RefreshAsync();
        moreReports.Click += async (_, _) => await RefreshAsync(append: true);
        // SelectionChanged is ignored while RenderList changes items, so programmatic selection
        // does not start a conversation load.
        collection.SelectionChanged += async (_, _) => { if (!listRefresh) { await SelectAsync(); } };
        moreMessages.Click += async (_, _) => await LoadMessagesAsync();
        send.Click += async (_, _) => await SendAsync();
        // Saves the draft on every user edit. Programmatic edits (restoring) and edits during an
        // operation (working, such as the clear after sending) are skipped, and save failures
        // other than out-of-memory only appear in the status line.
        composer.TextChanged += (_, _) =>
        {
            if (!restoring && !working && selected is { } id) {
                try { inbox.SaveLoadedDraft(id, composer.Text); }
                catch (Exception e) when (e is not OutOfMemoryException) { SetText(status, Error(e)); }
            }
            UpdateSend();
        };
        // Skipped while the window is inactive or an operation is running, so ticks never overlap
        // user actions.
        timer.Tick += async (_, _) => { if (IsActive && !working) { await RefreshAsync(); } };
        // The first refresh completes before the timer starts, so the first tick comes 30 seconds
        // after data has loaded.
        Loaded += async (_, _) => { await RefreshAsync(); timer.Start(); collection.Focus(); };
        Closed += (_, _) =>
        {
            PropertyChangedEventManager.RemoveHandler(LocalizationService.Current,
                LanguageChanged, "Revision");
            // retired and the epoch bump make every pending Current or epoch check fail, and
            // cancelling the token stops the inbox calls themselves.
            retired = true; epoch++; timer.Stop(); lifetime.Cancel();
        };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) { Close(); e.Handled = true; } };
        SizeChanged += (_, _) => Layout();
        Layout();
    }

    /// <summary>
    /// Captures the revision now and records it at ContextIdle only if no later change arrived and
    /// the window is still open. After rapid changes to revisions 3, 4 and 5, only 5 is recorded.
    /// </summary>
    void LanguageChanged(object? sender, PropertyChangedEventArgs e)
    {
        long revision = LocalizationService.Current.Revision;
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
        {
            if (!retired && revision == LocalizationService.Current.Revision) {
                settledLanguageRevision = revision;
            }
        });
    }

    /// <summary>
    /// Narrow mode applies below 760 px of width; an ActualWidth of 0 before the first layout
    /// counts as wide. In narrow mode the list row is 22% of the height, clamped to 80–155 px, and
    /// the conversation sits below it. A height of 600 gives 132 px, and a height of 300 gives 66,
    /// clamped to 80.
    /// </summary>
    void Layout()
    {
        bool narrow = ActualWidth > 0 && ActualWidth < 760;
        columns.ColumnDefinitions[0].Width = narrow ? new GridLength(1, GridUnitType.Star) : new GridLength(300);
        columns.ColumnDefinitions[1].Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        columns.RowDefinitions[0].Height = narrow ? new GridLength(Math.Clamp(ActualHeight * 0.22, 80, 155)) : new GridLength(1, GridUnitType.Star);
        columns.RowDefinitions[1].Height = narrow ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        Grid.SetColumn(conversationFrame, narrow ? 0 : 1); Grid.SetRow(conversationFrame, narrow ? 1 : 0);
        inboxFrame.Margin = narrow ? new Thickness(0, 0, 0, 10) : new Thickness(0, 0, 12, 0);
    }

    /// <summary>
    /// Single place that maps state to controls. Send needs a selection, non-blank text and either
    /// permission to reply or a pending retry. The composer is read-only while a reply is pending,
    /// so a retry sends the stored body.
    /// </summary>
    void UpdateSend()
    {
        collection.IsEnabled = !working;
        moreMessages.IsEnabled = !working;
        send.IsEnabled = !working && selected is not null && (canReply || pending) && !string.IsNullOrWhiteSpace(composer.Text);
        composer.IsReadOnly = working || pending || !canReply;
        refresh.IsEnabled = !working;
        moreReports.IsEnabled = !working && next is not null;
    }

    /// <summary>
    /// Runs only for 401, 403 and 404, the statuses Error reports as secure-connection or account
    /// problems. It bumps the epoch and empties every view. working is reset here because the
    /// callers' finally blocks fail their Current check once selected is null.
    /// </summary>
    void RevokeView(Exception e)
    {
        if (e is not ReportingApiException api || api.Status is not (401 or 403 or 404)) { return; }
        epoch++;
        selected = null;
        next = null;
        after = 0;
        working = pending = canReply = false;
        tickets.Clear();
        RenderList();
        history.Children.Clear();
        details.Children.Clear();
        // restoring is set so that clearing the composer does not save an empty draft.
        restoring = true;
        composer.Clear();
        restoring = false;
        messageViews.Clear();
        displayedMessages.Clear();
        readThrough = readRevision = 0;
        resolvedBanner.Child = null;
        resolvedBanner.Visibility = Visibility.Collapsed;
        SetText(heading, "");
        SetText(state, "");
        conversation.Visibility = Visibility.Collapsed;
        UpdateSend();
    }

    /// <summary>
    /// Reconciles the ListBox with tickets in place, using the ReportId stored in each item's Tag.
    /// It removes items with no matching ticket, inserts or moves items to match the ticket order,
    /// and rebuilds an item's visuals only when its stored ticket is not Equals to the new one.
    /// </summary>
    void RenderList()
    {
        // Removing or moving items can take keyboard focus, so focus in the composer is remembered
        // and restored at the end.
        bool keepFocus = composer.IsKeyboardFocusWithin;
        listRefresh = true;
        // The ToArray call materialises the stale items before removal, so the Items collection is
        // not changed while it is being enumerated.
        foreach (ListBoxItem existing in collection.Items.Cast<ListBoxItem>()
            .Where(x => !tickets.Any(t => Equals(x.Tag, t.ReportId))).ToArray())
        {
            collection.Items.Remove(existing);
        }
        int index = 0;
        foreach (SupportTicket t in tickets)
        {
            ListBoxItem? item = collection.Items.Cast<ListBoxItem>().FirstOrDefault(x => Equals(x.Tag, t.ReportId));
            if (item is null)
            {
                item = new ListBoxItem { Tag = t.ReportId, Padding = new Thickness(5), HorizontalContentAlignment = HorizontalAlignment.Stretch };
                collection.Items.Insert(index, item);
            }
            else if (collection.Items.IndexOf(item) != index)
            {
                collection.Items.Remove(item);
                collection.Items.Insert(index, item);
            }
            index++;

            if (!Equals(item.DataContext, t))
            {
                StackPanel panel = new StackPanel { Margin = new Thickness(4, 5, 4, 9) };
                panel.Children.Add(SetSubject(new TextBlock { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap }, t));
                panel.Children.Add(Copy(T("Reporting.MyReports.List.StateDate", PublicState(t.Status), t.ReceivedUtc.ToLocalTime())));
                if (t.Unread)
                {
                    TextBlock unreadText = Copy(t.UnreadMessages > 0
                            ? T("Reporting.MyReports.UnreadReply")
                            : T("Reporting.MyReports.UnreadStatus"));
                    unreadText.Foreground = Color("#58A6FF");
                    // Binds the unread line's automation name to its own displayed text.
                    unreadText.SetBinding(AutomationProperties.NameProperty, new Binding("Text") { Source = unreadText });
                    panel.Children.Add(unreadText);
                }
                if (t.LatestMessage is { } latest)
                {
                    panel.Children.Add(new TextBlock { Text = latest, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Color("#B6C5D9") });
                }
                item.Content = panel;
                item.DataContext = t;
                // The accessible name carries the subject, the state and, for unread tickets,
                // whether a reply or a status change is new.
                Loc.BindValue(item, AutomationProperties.NameProperty, t.Unread
                    ? T(t.UnreadMessages > 0 ? "Reporting.MyReports.List.AccessibleReply" : "Reporting.MyReports.List.AccessibleStatus", Subject(t), PublicState(t.Status))
                    : T("Reporting.MyReports.List.Accessible", Subject(t), PublicState(t.Status)));
            }
            // Re-selects the open report after reordering; listRefresh keeps this from reloading
            // the conversation.
            if (selected == t.ReportId)
            {
                collection.SelectedItem = item;
            }
        }
        listRefresh = false;
        moreReports.Visibility = next is null ? Visibility.Collapsed : Visibility.Visible;
        if (keepFocus) { composer.Focus(); }
    }

    /// <summary>
    /// With append, the next page is fetched using the cursor in next; otherwise the list is
    /// replaced from the first page. Incrementing the epoch also cancels any acknowledgment loop
    /// still running for the old generation.
    /// </summary>
    async Task RefreshAsync(bool append = false)
    {
        if (working) { return; }
        int requestEpoch = ++epoch;
        working = true;
        UpdateSend();
        try
        {
            // Repairs the account first when no credential is stored.
            if (!inbox.HasCredential) { await inbox.RepairAccountAsync(lifetime.Token); }
            if (requestEpoch != epoch) { return; }
            SupportTicketPage page = append
                ? await inbox.TicketsAfterAsync(next!, lifetime.Token)
                : await inbox.TicketsAsync(lifetime.Token);
            if (requestEpoch != epoch) { return; }
            if (!append) { tickets.Clear(); }
            // Drops tickets with status "Closed" and report ids already in the list, so an
            // appended page cannot duplicate existing entries.
            tickets.AddRange(page.Items.Where(t => t.Status != "Closed" && tickets.All(x => x.ReportId != t.ReportId)));
            next = page.Next;
            RenderList();
            SetText(collectionState, T("Reporting.MyReports.ReportCount", tickets.Count));
            // Selects the first item when nothing is selected yet.
            if (selected is null && collection.Items.Count > 0 && collection.Items[0] is ListBoxItem first)
            {
                collection.SelectedItem = first;
            }
            else if (tickets.Count == 0) { await SelectAsync(); }
            SetText(status, T("Reporting.MyReports.ReportsUpdated"));
        }
        catch (Exception e)
        {
            SetText(status, Error(e));
            // RevokeView acts only on authorization and not-found errors; other failures keep the
            // current view.
            RevokeView(e);
        }
        finally { working = false; UpdateSend(); }
    }

    /// <summary>
    /// selected is read from the list before the busy check, so it always mirrors the visible
    /// selection even when the load is skipped.
    /// </summary>
    async Task SelectAsync()
    {
        selected = (collection.SelectedItem as ListBoxItem)?.Tag as Guid?;
        if (selected is not { } id || working) { return; }
        int requestEpoch = ++epoch;
        // Cursor, acknowledged set and view map are reset, so the conversation reloads from its
        // first message page.
        working = true; UpdateSend(); after = 0; displayedMessages.Clear(); messageViews.Clear();
        try
        {
            readThrough = 0; readRevision = 0;
            await RefreshConversation(id, requestEpoch, true);
        }
        catch (ReportingApiException e) when (e.Code == "conversation_closed")
        {
            await HandleClosed(e);
        }
        catch (Exception e)
        {
            SetText(status, Error(e));
            RevokeView(e);
        }
        finally { if (Current(id, requestEpoch)) { working = false; UpdateSend(); } }
    }

    bool Current(Guid id, int generation) => !retired && selected == id && generation == epoch;

    /// <summary>
    /// Loads the report, reconciles it, then loads the draft, checking Current after each await, so
    /// switching reports midway abandons this load before the UI is touched. If the ticket's
    /// ContentState is not "Retained", the history is cleared and paging restarts from 0.
    /// </summary>
    async Task RefreshConversation(Guid id, int generation, bool loadDraft)
    {
        SupportReport report = await inbox.ReportAsync(id, lifetime.Token);
        if (!Current(id, generation)) { return; }
        await inbox.ReconcileAsync(id, lifetime.Token);
        if (!Current(id, generation)) { return; }
        SupportDraft draft = await inbox.DraftAsync(id, lifetime.Token);
        if (!Current(id, generation)) { return; }
        if (report.Ticket.ContentState != "Retained")
        {
            after = 0;
            history.Children.Clear();
            messageViews.Clear();
            displayedMessages.Clear();
        }
        SetSubject(heading, report.Ticket);
        SetText(state, report.Ticket.UnreadStatus
            ? T("Reporting.MyReports.StateUpdated", PublicState(report.Ticket.Status))
            : PublicState(report.Ticket.Status));
        canReply = report.Ticket.CanReply;
        pending = draft.OperationId is not null;
        // The revision arrives as text and is parsed with invariant culture; a non-numeric value
        // throws and reaches the callers' generic error handling.
        displayedRevision = long.Parse(report.Ticket.Revision, CultureInfo.InvariantCulture);
        resolvedBanner.Visibility = report.Ticket.Status == "Resolved" ? Visibility.Visible : Visibility.Collapsed;
        if (report.Ticket.Status == "Resolved")
        {
            StackPanel warning = new StackPanel();
            StackPanel header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(ReportingIcons.Create("check", 20, Color("#91C5FF")));
            header.Children.Add(WithText(new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(8, 0, 0, 0) }, T("Reporting.MyReports.ResolvedTitle")));
            warning.Children.Add(header);
            // Without a CloseDueAt the banner shows the legacy explanation; with one it explains
            // automatic closure and adds the scheduled local time.
            warning.Children.Add(Copy(report.Ticket.CloseDueAt is null
                ? T("Reporting.MyReports.LegacyResolutionExplanation")
                : T("Reporting.MyReports.AutoClosureExplanation")));
            if (report.Ticket.CloseDueAt is { } dueAt) {
                warning.Children.Add(Copy(T("Reporting.MyReports.ScheduledClosure", dueAt.ToLocalTime())));
            }
            resolvedBanner.Child = warning;
        }
        details.Children.Clear();
        Expander original = Section(T("Reporting.MyReports.OriginalTitle"), Foreground);
        StackPanel originalPanel = new StackPanel();
        // A null description shows the removed-content message.
        originalPanel.Children.Add(Copy((object?)report.Description ?? T("Reporting.MyReports.OriginalRemoved")));
        if (!string.IsNullOrEmpty(report.Reproduction)) {
            originalPanel.Children.Add(Copy(report.Reproduction));
        }
        originalPanel.Children.Add(Copy(T("Reporting.MyReports.ReceivedDate", report.Ticket.ReceivedUtc.ToLocalTime())));
        foreach (SupportAttachment attachment in report.Attachments)
        {
            originalPanel.Children.Add(AttachmentCopy(T(
                attachment.Available
                    ? "Reporting.MyReports.Attachment"
                    : "Reporting.MyReports.AttachmentUnavailable",
                WorkspaceText.Name(attachment.Name), attachment.Bytes / 1024.0)));
        }
        original.Content = originalPanel;
        details.Children.Add(original);
        Expander reference = Section(T("Reporting.MyReports.ReferenceTitle"), Foreground);
        StackPanel referencePanel = new StackPanel();
        // A read-only, borderless TextBox lets the reference be selected and copied, and it is
        // always laid out left to right whatever the UI language.
        referencePanel.Children.Add(new TextBox
        {
            Text = report.Ticket.Reference,
            FlowDirection = FlowDirection.LeftToRight,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = Foreground
        });
        reference.Content = referencePanel;
        details.Children.Add(reference);
        // The draft replaces the composer on a fresh selection, or when the draft state is "Sent"
        // while the composer is read-only.
        if (loadDraft || (draft.State == "Sent" && composer.IsReadOnly))
        {
            restoring = true;
            composer.Text = draft.PendingBody ?? draft.Text;
            restoring = false;
        }
        SetText(replyHint, pending
            ? T("Reporting.MyReports.ReplyPendingHint")
            : canReply
                ? T("Reporting.MyReports.ReplyConsentHint")
                : T("Reporting.MyReports.ReadOnlyHint"));
        // While a reply is pending, the send button becomes a retry of that reply.
        SetAction(send, pending ? T("Reporting.MyReports.RetryReply") : T("Reporting.MyReports.SendReply"));
        conversation.Visibility = Visibility.Visible;
        await AppendMessages(id, generation);
        if (Current(id, generation)) {
            SetText(status, pending
                ? T("Reporting.MyReports.ReplyUnconfirmed")
                : T("Reporting.MyReports.ConversationUpdated"));
        }
    }

    /// <summary>
    /// Fetches messages after the cursor in after. Page 0 replaces the history, and later pages
    /// append. readThrough takes the larger of its current value and the server's ThroughRead, so
    /// it never moves backwards here.
    /// </summary>
    async Task AppendMessages(Guid id, int generation)
    {
        SupportMessagePage page = await inbox.MessagesAsync(id, after, lifetime.Token);
        if (!Current(id, generation)) { return; }
        if (after == 0) {
            history.Children.Clear();
            messageViews.Clear();
            displayedMessages.Clear();
        }
        readThrough = Math.Max(readThrough, page.ThroughRead);
        FrameworkElement? unread = null;
        foreach (SupportMessage message in page.Items)
        {
            bool reporter = message.AuthorRole == "Tester";
            StackPanel panel = new StackPanel();
            if (message.Unread)
            {
                TextBlock fresh = Copy(T("Reporting.MyReports.UnreadReply"));
                fresh.Foreground = Color("#58A6FF");
                fresh.FontWeight = FontWeights.SemiBold;
                panel.Children.Add(fresh);
            }
            StackPanel header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(ReportingIcons.Create(
                reporter ? "report" : "headset",
                18, Color("#91C5FF")));
            header.Children.Add(WithText(new TextBlock
            {
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(7, 0, 0, 0)
            }, T(reporter ? "Reporting.MyReports.YourReply" : "Reporting.MyReports.SupportAuthor")));
            panel.Children.Add(header);
            TextBlock text = Copy((object?)message.Body ?? T("Reporting.MyReports.RemovedMessage"));
            panel.Children.Add(text);
            panel.Children.Add(WithText(new TextBlock { FontSize = 11, Foreground = Color("#B6C5D9") }, T("Reporting.MyReports.MessageDate", message.PublishedUtc.ToLocalTime())));
            Border bubble = new Border
            {
                Child = panel,
                Background = Color(reporter ? "#173654" : "#263240"),
                BorderBrush = Color("#58A6FF"),
                BorderThickness = message.Unread ? new Thickness(3, 0, 0, 0) : new Thickness(0),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(12),
                Margin = reporter ? new Thickness(32, 4, 0, 7) : new Thickness(0, 4, 32, 7)
            };
            // Each bubble gets an automation id built from its message sequence.
            AutomationProperties.SetAutomationId(bubble, "SupportMessage_" + message.Sequence);
            history.Children.Add(bubble);
            // The viewport test later uses the body text, not the whole bubble; a repeated
            // sequence overwrites its earlier entry.
            messageViews[message.Sequence] = (text, !reporter);
            if (message.Unread && unread is null) { unread = bubble; }
        }
        // On a first page only, scrolls to the first unread message, unless the resolved banner is
        // showing.
        if (after == 0 && unread is not null && resolvedBanner.Visibility != Visibility.Visible) { unread.BringIntoView(); }
        after = page.NextAfter;
        moreMessages.Visibility = page.HasMore ? Visibility.Visible : Visibility.Collapsed;
        // NextAfter of 0 after the page leaves after at 0, and the empty-conversation note is
        // shown.
        if (after == 0)
        {
            history.Children.Add(Copy(T("Reporting.MyReports.NoMessages")));
        }
        // Yielding until ContextIdle lets the new bubbles be measured before visibility is tested.
        await Dispatcher.Yield(DispatcherPriority.ContextIdle);
        await AcknowledgeDisplayed(id, generation);
    }

    /// <summary>
    /// Transforms the element's bounds into the scroll viewer's coordinates and intersects them
    /// with the viewport. At least 24 px of height must show, or the whole element if it is
    /// shorter: 30 px of a 100 px message counts, and a fully shown 10 px line counts.
    /// </summary>
    bool InConversationViewport(FrameworkElement element)
    {
        if (!element.IsVisible || element.ActualHeight <= 0 || element.ActualWidth <= 0) { return false; }
        Rect rect = element.TransformToAncestor(conversationScroll)
            .TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
        Rect viewport = new Rect(0, 0, conversationScroll.ViewportWidth, conversationScroll.ViewportHeight);
        Rect visible = Rect.Intersect(rect, viewport);
        return !visible.IsEmpty && visible.Width > 0 && visible.Height >= Math.Min(24, element.ActualHeight);
    }

    /// <summary>
    /// Runs up to five passes. Each pass collects, in ascending order, at most 50 sequences above
    /// readThrough that are flagged in messageViews, not yet acknowledged and visible, and sends
    /// them with displayedRevision. When the server reports a changed revision, the conversation is
    /// reloaded and the pass repeats only if the revision actually moved. The nested
    /// AcknowledgeDisplayed call inside that reload returns at once because of the guard.
    /// </summary>
    async Task AcknowledgeDisplayed(Guid id, int generation)
    {
        if (acknowledging || !Current(id, generation)) { return; }
        acknowledging = true;
        try
        {
            const int maximumPasses = 5;
            for (int pass = 0; pass < maximumPasses && Current(id, generation); pass++)
            {
                List<long> visible = new List<long>();
                foreach ((long sequence, (FrameworkElement view, bool reporterAuthored)) in messageViews)
                {
                    if (sequence > readThrough
                        && reporterAuthored
                        && !displayedMessages.Contains(sequence)
                        && InConversationViewport(view))
                    {
                        visible.Add(sequence);
                        if (visible.Count == 50) { break; }
                    }
                }
                if (visible.Count > 0)
                {
                    try { await inbox.AcknowledgeAsync(id, displayedRevision, visible, lifetime.Token); }
                    catch (ReportingApiException e) when (e.Code == "report_revision_changed")
                    {
                        long previous = displayedRevision;
                        // restoring is passed as loadDraft, so the reload normally keeps the
                        // composer's current text.
                        await RefreshConversation(id, generation, restoring);
                        if (!Current(id, generation)) { break; }
                        if (displayedRevision == previous || pass == maximumPasses - 1) { break; }
                        continue;
                    }
                    if (!Current(id, generation)) { break; }
                    foreach (long sequence in visible) { displayedMessages.Add(sequence); }
                    // Moves readThrough to just below the lowest unacknowledged sequence above it,
                    // or to the highest acknowledged sequence if none remain. With readThrough 3,
                    // entries 4 to 7 and 4, 5 and 7 acknowledged, the result is 5. Max always has
                    // an element here, because this pass has just added at least one sequence.
                    readThrough = messageViews.Where(x => x.Key > readThrough && !displayedMessages.Contains(x.Key))
                        .Select(x => x.Key - 1).DefaultIfEmpty(displayedMessages.Max()).Min();
                }
                try
                {
                    // The status change is acknowledged separately, once per revision, even when
                    // no message was visible.
                    if (readRevision < displayedRevision)
                    {
                        await inbox.AcknowledgeRevisionAsync(id, displayedRevision, lifetime.Token);
                        readRevision = displayedRevision;
                    }
                }
                catch (ReportingApiException e)
                    when (e.Code == "report_revision_changed")
                {
                    long previous = displayedRevision;
                    await RefreshConversation(id, generation, restoring);
                    if (!Current(id, generation) || displayedRevision == previous || pass == maximumPasses - 1)
                    {
                        break;
                    }
                    continue;
                }
                // A pass with nothing visible ends the loop; otherwise another pass picks up
                // messages beyond the first 50.
                if (visible.Count == 0) { break; }
            }
        }
        catch (ReportingApiException e) when (e.Code == "conversation_closed") { await HandleClosed(e); }
        catch (Exception e) { SetText(status, T("Reporting.MyReports.ConversationStatusUnread", Error(e))); RevokeView(e); }
        finally { acknowledging = false; }
    }

    /// <summary>
    /// Handles only "conversation_closed" while a report is open. It bumps the epoch, removes the
    /// ticket from the list and clears the pane, then asks the inbox to retire the report's local
    /// data. If that fails, the status says the draft is still pending.
    /// </summary>
    async Task HandleClosed(Exception e)
    {
        if (e is not ReportingApiException { Code: "conversation_closed" } || selected is not { } id) { return; }
        epoch++;
        selected = null; after = 0;
        canReply = pending = working = false;
        messageViews.Clear(); displayedMessages.Clear(); readThrough = readRevision = 0;
        SetText(heading, ""); SetText(state, "");
        tickets.RemoveAll(t => t.ReportId == id);
        RenderList();
        history.Children.Clear(); details.Children.Clear();
        resolvedBanner.Child = null;
        resolvedBanner.Visibility = Visibility.Collapsed;
        restoring = true; composer.Clear(); restoring = false;
        conversation.Visibility = Visibility.Collapsed;
        UpdateSend();
        try { await inbox.RetireClosedAsync(id, lifetime.Token); }
        catch (Exception retireError) when (retireError is not OutOfMemoryException) { SetText(status, T("Reporting.MyReports.ClosedDraftPending")); }
    }

    /// <summary>
    /// With a report open, reloads it at the current epoch so message paging continues from after,
    /// without its own busy check. With none open, loads the next page of reports instead.
    /// </summary>
    async Task LoadMessagesAsync()
    {
        if (selected is { } id)
        {
            try { await RefreshConversation(id, epoch, restoring); }
            catch (ReportingApiException e) when (e.Code == "conversation_closed") { await HandleClosed(e); }
            catch (Exception e) { SetText(status, Error(e)); RevokeView(e); }
            return;
        }
        if (next is null || working) { return; }
        await RefreshAsync(append: true);
    }

    /// <summary>
    /// The composer text is saved as the draft before sending, so the inbox sends what is on
    /// screen. The composer is cleared before the Current check, even if the user has switched
    /// away. A duplicate acknowledgment means the server already had this reply. The reload keeps
    /// the draft out of the cleared composer.
    /// </summary>
    async Task SendAsync()
    {
        if (selected is not { } id || working) { return; }
        int requestEpoch = ++epoch;
        working = true; UpdateSend();
        try
        {
            inbox.SaveLoadedDraft(id, composer.Text);
            SupportAck ack = await inbox.SendAsync(id, lifetime.Token);
            restoring = true; composer.Clear(); restoring = false;
            if (!Current(id, requestEpoch)) { return; }
            SetText(status, ack.Result == SupportValues.AckDuplicate ? T("Reporting.MyReports.ReplyFound") : T("Reporting.MyReports.ReplySent"));
            await RefreshConversation(id, requestEpoch, false);
        }
        catch (ReportingApiException e) when (e.Code == "conversation_closed") { await HandleClosed(e); }
        catch (Exception e) { SetText(status, Error(e)); RevokeView(e); }
        finally { if (Current(id, requestEpoch)) { working = false; UpdateSend(); } }
    }
}
