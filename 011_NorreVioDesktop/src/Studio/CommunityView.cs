/*
 * Shows a searchable, filterable list of community catalog entries as a grid of cards, with
 * paging, cover images and per-entry download and detail dialogs. Filter controls and the search
 * box feed ReloadAsync, which resets the paging cursor and calls LoadAsync; LoadAsync connects
 * through the shell model, fetches one page, stores the entries in items and calls Render to
 * rebuild the cards. A generation counter together with a cancellation source makes sure only the
 * latest load may update the list, the status line and the load-more button. Render splits items
 * into rows by a column count that Regroup derives from the width and text scale, then starts
 * LoadCoversAsync to fill each card's image. The view subscribes to the localization service and
 * the model, so Dispose must run to detach those handlers and stop pending work.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;
using NorreVio.Reporting.Client;

namespace NorreVio.Desktop.Studio;

public sealed class CommunityView : Grid, IDisposable
{
    private readonly StudioShellViewModel model;
    /// <summary>
    /// The search box has no built-in placeholder, so searchHint is layered over it in the same
    /// grid cell and is shown only while the text is empty.
    /// </summary>
    private readonly TextBox search = new() { MinHeight = 44 };
    private readonly TextBlock searchHint = new() { IsHitTestVisible = false, Margin = new(13, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly ComboBox language = new() { MinWidth = 220, MinHeight = 44 };
    private readonly ComboBox order = new() { MinWidth = 200, MinHeight = 44 };
    private readonly WrapPanel chips = new() { Margin = new(0, 14, 0, 4) };
    private readonly StackPanel list = new();
    private readonly ScrollViewer scroller = new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Focusable = false,
    };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 0) };
    private readonly Button retry = new();
    private readonly Button loadMore = new() { HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 12, 0, 12) };
    /// <summary>
    /// Typing restarts this timer, so a query is sent only after 350 ms with no further keystrokes.
    /// </summary>
    private readonly DispatcherTimer debounce = new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// Entries loaded so far, in server order; appending pages grows it and a reload clears it
    /// first.
    /// </summary>
    private readonly List<CommunityEntry> items = [];
    /// <summary>
    /// Maps each rendered card's item id to its cover Image so LoadCoversAsync can set the picture
    /// after the card is built; Render clears it because every card is rebuilt.
    /// </summary>
    private readonly Dictionary<Guid, Image> coverImages = [];
    /// <summary>
    /// Selected category code, or null for all categories; matched against chip Tags in StyleChips.
    /// </summary>
    private string? category;
    /// <summary>
    /// Paging token from the last page; null means either a fresh load or that no further page
    /// exists, which hides the load-more button.
    /// </summary>
    private string? cursor;
    private bool mineOnly;
    /// <summary>
    /// Cancellation source of the load in progress; each new load cancels the previous one before
    /// replacing it.
    /// </summary>
    private CancellationTokenSource? loading;
    /// <summary>
    /// Incremented by every LoadAsync call; a load compares its own number against it after each
    /// await and drops its results once a newer load has started.
    /// </summary>
    private long generation;
    /// <summary>
    /// Time of the last successful load in UTC; setting it to MinValue makes the next Activate
    /// reload.
    /// </summary>
    private DateTime loadedAt = DateTime.MinValue;
    private int columns = 1;
    private double textScale = 1;
    private bool disposed;
    /// <summary>
    /// Set while BuildFilters rebuilds the combo boxes, so the SelectionChanged events raised by
    /// that rebuild do not start reloads.
    /// </summary>
    private bool suppressFilters;
    /// <summary>
    /// Card height grows with text scale: 88 + 188 × 1 = 276 at normal size, 88 + 188 × 1.5 = 370
    /// at 1.5.
    /// </summary>
    private double CardHeight => 88 + 188 * textScale;
    internal Func<StudioWindow>? OwnerWindow { get; set; }

    public CommunityView(StudioShellViewModel model, ResourceDictionary? resources = null)
    {
        this.model = model;
        if (resources is not null) Resources.MergedDictionaries.Add(resources);
        AutomationProperties.SetAutomationId(this, "CommunityDestination");
        Loc.BindLanguage(this, true);
        // Row 0 holds the header, row 1 the status line, row 3 the scrolling list and takes the
        // remaining height; nothing is placed in row 2.
        foreach (var height in new GridLength[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new(1, GridUnitType.Star) })
            RowDefinitions.Add(new() { Height = height });

        var heading = new StackPanel();
        var eyebrow = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 8) };
        eyebrow.SetResourceReference(TextBlock.FontSizeProperty, "Studio.SmallSize");
        eyebrow.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Secondary");
        Loc.Bind(eyebrow, TextBlock.TextProperty, "Community.Eyebrow");
        var title = new TextBlock { FontWeight = FontWeights.SemiBold };
        title.SetResourceReference(TextBlock.FontSizeProperty, "Studio.TitleSize");
        Loc.Bind(title, TextBlock.TextProperty, "Community.Title");
        var tagline = new TextBlock { Margin = new(0, 8, 0, 16) };
        tagline.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Secondary");
        Loc.Bind(tagline, TextBlock.TextProperty, "Community.Tagline");
        heading.Children.Add(eyebrow);
        heading.Children.Add(title);
        heading.Children.Add(tagline);

        var filters = new Grid();
        filters.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        // Columns 1 and 3 are fixed 18-pixel gaps between the search box and the two combo boxes
        // placed in columns 2 and 4.
        filters.ColumnDefinitions.Add(new() { Width = new(18) });
        filters.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        filters.ColumnDefinitions.Add(new() { Width = new(18) });
        filters.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var searchBox = new Grid();
        searchBox.Children.Add(search);
        searchBox.Children.Add(searchHint);
        searchHint.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Muted");
        Loc.Bind(searchHint, TextBlock.TextProperty, "Community.Search");
        AutomationProperties.SetAutomationId(search, "CommunitySearch");
        Loc.Bind(search, AutomationProperties.NameProperty, "Community.SearchAccessible");
        search.TextChanged += delegate
        {
            searchHint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Stop followed by Start restarts the interval, so the Tick only fires once typing has
            // paused.
            debounce.Stop();
            debounce.Start();
        };
        search.KeyDown += delegate(object _, KeyEventArgs e)
        {
            // Enter skips the debounce wait and reloads at once; marking the event handled keeps
            // it from reaching other handlers.
            if (e.Key != Key.Enter) return;
            debounce.Stop();
            _ = ReloadAsync();
            e.Handled = true;
        };
        debounce.Tick += delegate
        {
            // The timer is stopped inside its own Tick so it fires once per pause rather than
            // repeating.
            debounce.Stop();
            _ = ReloadAsync();
        };
        filters.Children.Add(searchBox);
        filters.Children.Add(Labeled("Community.Language", language, "CommunityLanguage", 2));
        filters.Children.Add(Labeled("Community.Order", order, "CommunityOrder", 4));
        // Both combo boxes reload on selection change unless BuildFilters is repopulating them.
        language.SelectionChanged += delegate { if (!suppressFilters) _ = ReloadAsync(); };
        order.SelectionChanged += delegate { if (!suppressFilters) _ = ReloadAsync(); };

        var header = new StackPanel();
        header.Children.Add(heading);
        header.Children.Add(filters);
        header.Children.Add(chips);
        Children.Add(header);

        // This local DockPanel shadows the status field, which is why the TextBlock field is
        // reached through this.status in the lines below.
        var status = new DockPanel { Margin = new(0, 4, 0, 0) };
        retry.Margin = new(12, 8, 0, 0);
        retry.Visibility = Visibility.Collapsed;
        // Docked right and added before the text, the retry button takes the right edge and the
        // status text fills what is left.
        DockPanel.SetDock(retry, Dock.Right);
        Loc.Bind(retry, ContentControl.ContentProperty, "Community.Retry");
        AutomationProperties.SetAutomationId(retry, "CommunityRetry");
        retry.Click += delegate
        {
            // Retry runs the same Reset call that the general failure handler in LoadAsync makes,
            // then reloads from the first page.
            model.Community.Reset();
            _ = ReloadAsync();
        };
        AutomationProperties.SetAutomationId(this.status, "CommunityStatus");
        // A polite live setting lets screen readers announce loading, empty and error messages
        // without interrupting.
        AutomationProperties.SetLiveSetting(this.status, AutomationLiveSetting.Polite);
        status.Children.Add(retry);
        status.Children.Add(this.status);
        Grid.SetRow(status, 1);
        Children.Add(status);

        var content = new StackPanel { Margin = new(0, 8, 0, 0) };
        content.Children.Add(list);
        content.Children.Add(loadMore);
        Loc.Bind(loadMore, ContentControl.ContentProperty, "Community.LoadMore");
        AutomationProperties.SetAutomationId(loadMore, "CommunityLoadMore");
        // Load more appends the next page using the stored cursor instead of restarting from the
        // first page.
        loadMore.Click += delegate { _ = LoadAsync(true); };
        loadMore.Visibility = Visibility.Collapsed;
        scroller.Content = content;
        Grid.SetRow(scroller, 3);
        Children.Add(scroller);
        AutomationProperties.SetAutomationId(scroller, "CommunityViewport");

        // BuildFilters runs before any handler can trigger a load; the first query is left to
        // Activate or a filter change.
        BuildFilters();
        // Column count derives from the available width, so resize regroups the loaded items.
        SizeChanged += delegate { Regroup(); };
        // The weak-event manager is used for the localization service, and Dispose removes the
        // same handler by the Revision property name.
        PropertyChangedEventManager.AddHandler(LocalizationService.Current, LanguageChanged, nameof(LocalizationService.Revision));
        model.CommunityPublished += Published;
    }

    /// <summary>
    /// Builds a captioned combo box placed in the given filter-grid column; the same localization
    /// key supplies both the visible caption and the box's accessible name.
    /// </summary>
    private FrameworkElement Labeled(string key, ComboBox box, string automation, int column)
    {
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
        var caption = new TextBlock { Margin = new(0, 0, 0, 6) };
        caption.SetResourceReference(TextBlock.FontSizeProperty, "Studio.SmallSize");
        Loc.Bind(caption, TextBlock.TextProperty, key);
        AutomationProperties.SetAutomationId(box, automation);
        Loc.Bind(box, AutomationProperties.NameProperty, key);
        panel.Children.Add(caption);
        panel.Children.Add(box);
        Grid.SetColumn(panel, column);
        return panel;
    }

    private void LanguageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Filter labels and card texts are plain strings read from Loc.Text when built, so a
        // language change rebuilds the filters and re-renders the cards to pick up the new
        // wording.
        BuildFilters();
        Render();
    }

    /// <summary>
    /// Picks a column count so each card gets at least a minimum width, with 22 pixels allowed per
    /// gap; it renders again only when the count changes unless force is set.
    /// </summary>
    private void Regroup(bool force = false)
    {
        // Subtracts the scrollbar and a 14-pixel margin, and never drops below 1 so the division
        // stays positive even before layout.
        var viewport = Math.Max(1, ActualWidth - SystemParameters.VerticalScrollBarWidth - 14);
        var minimum = textScale >= 1.5 ? 600 : 470;
        // Example: ActualWidth 1200 with a 17-pixel scrollbar gives viewport 1169; (1169 + 22) /
        // (470 + 22) ≈ 2.42, floored to 2 columns; at scale 1.5 the minimum is 600, so 1191 / 622
        // ≈ 1.91 gives 1 column.
        var next = Math.Max(1, (int)Math.Floor((viewport + 22) / (minimum + 22)));
        if (force || next != columns)
        {
            columns = next;
            Render();
        }
    }

    internal void ApplyPresentation(double scale)
    {
        // Changes smaller than 0.001 are treated as no change, which avoids rebuilding every card
        // for rounding noise.
        if (Math.Abs(scale - textScale) < .001)
            return;
        textScale = scale;
        // Forced because CardHeight and the minimum card width both depend on textScale, so cards
        // must be rebuilt even when the column count stays the same.
        Regroup(true);
    }

    /// <summary>
    /// Runs when the model reports a publication; it only marks the list stale so the next Activate
    /// reloads it.
    /// </summary>
    private void Published() => loadedAt = DateTime.MinValue;

    private void BuildFilters()
    {
        // Selections are read before the items are cleared, then restored by matching Tag values,
        // so a language switch keeps the user's choices.
        suppressFilters = true;
        var selectedLanguage = (language.SelectedItem as ComboBoxItem)?.Tag as string;
        var selectedOrder = (order.SelectedItem as ComboBoxItem)?.Tag as string ?? "recent";
        language.Items.Clear();
        language.Items.Add(new ComboBoxItem { Content = Loc.Text("Community.Language.All"), Tag = null });
        foreach (var code in CommunityClient.Languages)
            language.Items.Add(new ComboBoxItem { Content = LanguageName(code), Tag = code });
        // A null Tag means all languages; when no item matches, the first item, which is the
        // all-languages entry, is selected.
        language.SelectedItem = language.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == selectedLanguage)
            ?? language.Items[0];
        order.Items.Clear();
        order.Items.Add(new ComboBoxItem { Content = Loc.Text("Community.Order.Recent"), Tag = "recent" });
        order.Items.Add(new ComboBoxItem { Content = Loc.Text("Community.Order.Downloads"), Tag = "downloads" });
        // The order falls back to "recent" when nothing was selected, and both possible tags are
        // always re-added above.
        order.SelectedItem = order.Items.Cast<ComboBoxItem>().First(i => (string?)i.Tag == selectedOrder);

        chips.Children.Clear();
        // The mine chip toggles mineOnly and is marked by the Tag "mine", which StyleChips checks
        // for before comparing against the category.
        var mine = new Button
        {
            Content = Loc.Text("Community.Filter.Mine"),
            Margin = new(0, 0, 22, 10),
            Padding = new(16, 6, 16, 6),
            MinHeight = 36,
            Tag = "mine",
        };
        AutomationProperties.SetAutomationId(mine, "CommunityFilterMine");
        mine.Click += delegate
        {
            mineOnly = !mineOnly;
            StyleChips();
            _ = ReloadAsync();
        };
        chips.Children.Add(mine);
        // A leading null produces the all-categories chip; every other chip carries its category
        // code as Tag.
        foreach (var value in new string?[] { null }.Concat(CommunityClient.Categories))
        {
            var chip = new Button
            {
                Content = value is null ? Loc.Text("Community.Category.All") : CategoryName(value),
                Margin = new(0, 0, 10, 10),
                Padding = new(16, 6, 16, 6),
                MinHeight = 36,
                Tag = value,
            };
            AutomationProperties.SetAutomationId(chip, "CommunityCategory_" + (value ?? "all"));
            // Each loop iteration declares its own chip, so every handler reads the Tag of the
            // chip that was clicked.
            chip.Click += delegate
            {
                category = (string?)chip.Tag;
                StyleChips();
                _ = ReloadAsync();
            };
            chips.Children.Add(chip);
        }

        StyleChips();
        suppressFilters = false;
    }

    /// <summary>
    /// Highlights the mine chip when mineOnly is on and the category chip whose Tag equals
    /// category; null equals null, so the all chip is highlighted when no category is set.
    /// </summary>
    private void StyleChips()
    {
        foreach (Button button in chips.Children)
        {
            var value = (string?)button.Tag;
            var current = value == "mine" ? mineOnly : value == category;
            button.SetResourceReference(Control.BorderBrushProperty, current ? "Studio.Accent" : "Studio.Border");
            button.SetResourceReference(Control.BackgroundProperty, current ? "Studio.Selected" : "Studio.Surface");
            // Item status carries the selected state for assistive technology, since the highlight
            // is only visible as brushes.
            AutomationProperties.SetItemStatus(button, current ? Loc.Text("Community.Selected") : "");
        }
    }

    /// <summary>
    /// The code "other" uses a separate key; every other code is appended to the category key
    /// prefix.
    /// </summary>
    internal static string CategoryName(string code) =>
        Loc.Text(code == "other" ? "Community.Category.OtherCategory" : "Community.Category." + code);

    /// <summary>
    /// Native names come from LanguageCatalog; a code it does not list is shown as the raw code,
    /// and "other" has its own localized label.
    /// </summary>
    internal static string LanguageName(string code) => code == "other"
        ? Loc.Text("Community.Language.Other")
        : LanguageCatalog.Languages.FirstOrDefault(l => l.Code == code)?.NativeName ?? code;

    /// <summary>
    /// Reloads only when the last successful load is more than 30 seconds old, so returning to this
    /// view quickly keeps the current list and scroll position.
    /// </summary>
    public void Activate()
    {
        if (disposed) return;
        if (DateTime.UtcNow - loadedAt > TimeSpan.FromSeconds(30))
            _ = ReloadAsync();
    }

    private Task ReloadAsync()
    {
        // Clearing the cursor makes sure a reload starts from the first page.
        cursor = null;
        return LoadAsync(false);
    }

    private async Task LoadAsync(bool append)
    {
        // The previous load is cancelled before a new source replaces it, so only the newest
        // request keeps running.
        loading?.Cancel();
        loading = new();
        var token = loading.Token;
        // This load's generation number; every check against generation below drops results once a
        // later load has started.
        var mine = ++generation;
        SetStatus("Community.Loading", null, false);
        loadMore.IsEnabled = false;
        try
        {
            // A null connection means the community service cannot be used; the model's Access
            // state tells which message to show.
            var connected = await model.Community.ConnectAsync(token);
            if (mine != generation) return;
            if (connected is null)
            {
                items.Clear();
                Render();
                SetStatus(model.Community.Access switch
                {
                    CommunityAccessState.NotConfigured => "Community.NotConfigured",
                    CommunityAccessState.NotAuthorized => "Community.NotAuthorized",
                    _ => "Community.Unavailable",
                }, null, model.Community.Access != CommunityAccessState.NotConfigured);
                return;
            }

            // The query takes the current search text, category, language and order; the cursor is
            // sent only when appending, and pages hold 20 entries.
            var query = new CommunityQuery(search.Text, category,
                (language.SelectedItem as ComboBoxItem)?.Tag as string,
                (order.SelectedItem as ComboBoxItem)?.Tag as string ?? "recent",
                append ? cursor : null, 20, mineOnly);
            var page = await connected.ListAsync(query, token);
            if (mine != generation) return;
            // A fresh load replaces the list, while an append adds the new page after the entries
            // already shown.
            if (!append) items.Clear();
            items.AddRange(page.Items);
            cursor = page.NextCursor;
            loadedAt = DateTime.UtcNow;
            Render();
            if (items.Count == 0)
            {
                // With no search, category or language filter the empty message is EmptyMine when
                // only the user's entries were requested and EmptyAll otherwise; any active filter
                // gives the generic Empty message.
                SetStatus(mineOnly && string.IsNullOrWhiteSpace(search.Text) && category is null && query.Language is null
                    ? "Community.EmptyMine"
                    : string.IsNullOrWhiteSpace(search.Text) && category is null && query.Language is null
                        ? "Community.EmptyAll" : "Community.Empty", null, false);
            }
            else SetStatus(null, null, false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (ReportingApiException exception) when (exception.Code == "community_rate_limited")
        {
            // Rate limiting is recognised by the API error code and offers retry without resetting
            // the community connection.
            if (mine == generation) SetStatus("Community.RateLimited", null, true);
        }
        catch (ReportingApiException exception) when (exception.Status == 400)
        {
            // Should be unreachable: every control emits a valid vocabulary value.
            if (mine == generation) { items.Clear(); Render(); SetStatus("Community.Empty", null, false); }
        }
        catch (Exception exception) when (exception is ReportingApiException or HttpRequestException
            or InvalidDataException or IOException or TaskCanceledException or InvalidOperationException)
        {
            if (mine == generation)
            {
                // The failure is recorded before Reset, and SetStatus then shows the model's
                // LastFailure as the tooltip of the retry message.
                model.Community.RecordFailure(exception);
                model.Community.Reset();
                SetStatus("Community.Unavailable", null, true);
            }
        }
        finally
        {
            // Only the current generation restores the button; the button is shown only when the
            // server returned a further cursor.
            if (mine == generation)
            {
                loadMore.IsEnabled = true;
                loadMore.Visibility = cursor is null ? Visibility.Collapsed : Visibility.Visible;
            }
        }
    }

    /// <summary>
    /// Shows a localized status message, or hides the status and retry controls when key is null;
    /// canRetry switches to the warning brush and shows the retry button.
    /// </summary>
    private void SetStatus(string? key, object? argument, bool canRetry)
    {
        if (key is null)
        {
            status.Visibility = Visibility.Collapsed;
            retry.Visibility = Visibility.Collapsed;
            return;
        }
        status.Visibility = Visibility.Visible;
        Loc.Bind(status, TextBlock.TextProperty, key, argument);
        status.SetResourceReference(TextBlock.ForegroundProperty, canRetry ? "Studio.Warning" : "Studio.Secondary");
        retry.Visibility = canRetry ? Visibility.Visible : Visibility.Collapsed;
        // The last failure text is used as tooltip and help text only for retryable messages;
        // otherwise both are cleared.
        var tooltip = canRetry ? model.Community.LastFailure : null;
        status.ToolTip = tooltip;
        AutomationProperties.SetHelpText(status, tooltip ?? "");
    }

    /// <summary>
    /// Rebuilds every card from items, one Grid per row of columns cards, and then starts loading
    /// covers for the new cards.
    /// </summary>
    private void Render()
    {
        list.Children.Clear();
        coverImages.Clear();
        for (var index = 0; index < items.Count; index += columns)
        {
            var row = new Grid { Margin = new(2, 5, 2, 7) };
            for (var column = 0; column < columns; column++)
            {
                // Star columns sit at even indices with 12-pixel gaps at odd ones, hence column ×
                // 2 below; example: five items in two columns give rows starting at indices 0, 2
                // and 4, and the last row keeps an empty second column so its single card stays
                // half width.
                if (column > 0) row.ColumnDefinitions.Add(new() { Width = new(12) });
                row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                if (index + column >= items.Count) continue;
                var card = Card(items[index + column]);
                Grid.SetColumn(card, column * 2);
                row.Children.Add(card);
            }
            list.Children.Add(row);
        }
        // The current generation is passed so the cover load stops once a newer load starts.
        _ = LoadCoversAsync(generation);
    }

    /// <summary>
    /// Builds one card: cover artwork on the left and title, author, stats, tags, description and
    /// actions on the right.
    /// </summary>
    private FrameworkElement Card(CommunityEntry entry)
    {
        var border = new Border { CornerRadius = new(8), BorderThickness = new(1), Height = CardHeight, Margin = new(3) };
        border.SetResourceReference(Border.BackgroundProperty, "Studio.Surface");
        border.SetResourceReference(Border.BorderBrushProperty, "Studio.Border");
        AutomationProperties.SetAutomationId(border, "CommunityCard_" + entry.ItemId.ToString("N"));

        var row = new Grid();
        row.ColumnDefinitions.Add(new() { Width = new(.38, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = new(.62, GridUnitType.Star) });

        // Left-to-right flow keeps the artwork unmirrored when the view uses a right-to-left
        // language.
        var artwork = new Grid { FlowDirection = FlowDirection.LeftToRight };
        artwork.Children.Add(new Viewbox { Child = new StudioArtwork { Width = 180, Height = 180 } });
        // The cover image sits above the placeholder artwork in the same cell, so the placeholder
        // shows until a cover is set.
        var image = new Image { Stretch = Stretch.Uniform, Margin = new(3) };
        artwork.Children.Add(image);
        coverImages[entry.ItemId] = image;
        row.Children.Add(new Border
        {
            Margin = new(10), CornerRadius = new(7),
            Child = artwork,
            Background = new SolidColorBrush(Color.FromArgb(68, 7, 12, 18)),
        });

        var content = new StackPanel { Margin = new(16, 16, 18, 16), VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(content, 1);
        var identity = new DockPanel();
        if (entry.Mine)
        {
            // Mark the user's own catalog entry at a glance.
            var minePill = Pill(Loc.Text("Community.Mine"), "Studio.Accent");
            DockPanel.SetDock(minePill, Dock.Right);
            identity.Children.Add(minePill);
        }
        var version = VersionPill(entry);
        DockPanel.SetDock(version, Dock.Right);
        identity.Children.Add(version);
        var title = new TextBlock { Text = entry.Title, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        title.SetResourceReference(TextBlock.FontSizeProperty, "Studio.CardTitleSize");
        identity.Children.Add(title);
        content.Children.Add(identity);

        var author = new TextBlock { Margin = new(0, 4, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis,
            Text = Loc.Text("Community.ByAuthor", entry.Author.DisplayName ?? "—") + (entry.Author.Verified ? " ✓" : "") };
        author.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Secondary");
        if (entry.Author.Verified)
            AutomationProperties.SetHelpText(author, Loc.Text("Community.Verified"));
        content.Children.Add(author);

        var metrics = new TextBlock { Margin = new(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap, Text = Stats(entry) };
        metrics.SetResourceReference(TextBlock.FontSizeProperty, "Studio.SmallSize");
        content.Children.Add(metrics);

        var meta = new WrapPanel { Margin = new(0, 8, 0, 0) };
        meta.Children.Add(Pill(CategoryName(entry.Category), "Studio.Border"));
        meta.Children.Add(Pill(LanguageName(entry.PrimaryLanguage), "Studio.Border"));
        var subject = entry.Subject;
        if (subject is { Length: > 0 })
            meta.Children.Add(Pill(Loc.Text("Community.Subject", subject), "Studio.Border"));
        content.Children.Add(meta);

        var description = entry.Description;
        if (description is { Length: > 0 })
        {
            var summary = new TextBlock { Text = description, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
                MaxHeight = 40, Margin = new(0, 8, 0, 0) };
            summary.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Secondary");
            summary.SetResourceReference(TextBlock.FontSizeProperty, "Studio.SmallSize");
            content.Children.Add(summary);
        }

        var actions = new WrapPanel { Margin = new(0, 10, 0, 0) };
        var recoveryLocal = model.LocalCommunityState(entry.ItemId);
        // An entry counts as the user's own when the server flags it or when the signed-in author
        // id matches the entry's author.
        var mineEntry = entry.Mine || model.Community.Me?.AuthorId == entry.Author.AuthorId;
        var published = mineEntry && model.HasLocalPublishedCopy(entry.ItemId);
        // Recover applies to the user's own entries that have no local published copy, and changes
        // the button label and help text.
        var recover = mineEntry && !published;
        // Download is disabled when a published local copy of the user's own entry already exists,
        // or when the model has no Origins.
        var download = new Button { Margin = new(0, 0, 10, 0), IsEnabled = !published && model.Origins is not null };
        download.SetResourceReference(FrameworkElement.StyleProperty, "Studio.Primary");
        if (!download.IsEnabled)
            download.Opacity = .45;
        Loc.Bind(download, ContentControl.ContentProperty, recover ? "Community.Download.Recover" : "Community.Download");
        if (published)
        {
            var copy = model.LocalPublishedCopy(entry.ItemId);
            if (copy is not null)
            {
                Loc.Bind(download, FrameworkElement.ToolTipProperty, "Community.Download.OwnLocal", copy.Name);
                ToolTipService.SetShowOnDisabled(download, true);
                Loc.Bind(download, AutomationProperties.HelpTextProperty, "Community.Download.OwnLocal", copy.Name);
            }
        }
        else if (recover)
        {
            Loc.Bind(download, FrameworkElement.ToolTipProperty, "Community.Download.RecoverHelp");
            Loc.Bind(download, AutomationProperties.HelpTextProperty, "Community.Download.RecoverHelp");
        }
        AutomationProperties.SetAutomationId(download, "CommunityDownload_" + entry.ItemId.ToString("N"));
        download.Click += delegate { ShowDownload(entry); };

        var localState = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 10, 0),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 260 };
        localState.SetResourceReference(TextBlock.FontSizeProperty, "Studio.SmallSize");
        AutomationProperties.SetAutomationId(localState, "CommunityLocalState_" + entry.ItemId.ToString("N"));
        // Only the first matching state is shown: own publication, own entry pending review, own
        // entry not local, local copy pending review, local copy at or above the listed version,
        // older local copy, otherwise the line is hidden.
        if (published)
        {
            Loc.Bind(localState, TextBlock.TextProperty, "Community.Card.YourPublication");
            localState.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Secondary");
        }
        else if (recover && model.OwnRecoveryPendingReview(entry.ItemId))
        {
            Loc.Bind(localState, TextBlock.TextProperty, "Community.Card.PendingReview");
            localState.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Warning");
        }
        else if (recover)
        {
            Loc.Bind(localState, TextBlock.TextProperty, "Community.Card.YourPublicationNotLocal");
            localState.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Secondary");
        }
        else if (recoveryLocal.PendingReview)
        {
            Loc.Bind(localState, TextBlock.TextProperty, "Community.Card.PendingReview");
            localState.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Warning");
        }
        else if (recoveryLocal.Newest is { } local && local.Origin.Version >= entry.Version)
        {
            Loc.Bind(localState, TextBlock.TextProperty, "Community.Card.InYourProfiles", local.Origin.Version);
            localState.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Secondary");
        }
        else if (recoveryLocal.Newest is not null)
        {
            Loc.Bind(localState, TextBlock.TextProperty, "Community.Card.NewVersion", entry.Version);
            localState.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Accent");
        }
        else
            localState.Visibility = Visibility.Collapsed;

        var details = new Button();
        Loc.Bind(details, ContentControl.ContentProperty, "Community.Details");
        AutomationProperties.SetAutomationId(details, "CommunityDetails_" + entry.ItemId.ToString("N"));
        // The accessible name combines title and author so the details button is distinguishable
        // among many identical button labels.
        AutomationProperties.SetName(details, Loc.Text("Community.Accessible.Card", entry.Title, entry.Author.DisplayName ?? "—"));
        details.Click += delegate { ShowDetail(entry); };
        actions.Children.Add(download);
        actions.Children.Add(details);
        if (localState.Visibility == Visibility.Visible)
        {
            localState.Margin = new(4, 0, 0, 0);
            actions.Children.Add(localState);
        }
        content.Children.Add(actions);
        row.Children.Add(content);
        border.Child = row;
        return border;
    }

    /// <summary>
    /// Builds the accent-styled version badge; its accessible name also includes the publication
    /// time converted to local time.
    /// </summary>
    internal static Border VersionPill(CommunityEntry entry)
    {
        var text = new TextBlock { Text = Loc.Text("Community.VersionShort", entry.Version), FontWeight = FontWeights.Bold };
        text.SetResourceReference(TextBlock.FontSizeProperty, "Studio.SmallSize");
        text.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Text");
        var pill = new Border
        {
            CornerRadius = new(12), BorderThickness = new(1), Padding = new(9, 3, 9, 3),
            Margin = new(0, 0, 8, 6), Child = text, HorizontalAlignment = HorizontalAlignment.Left,
        };
        pill.SetResourceReference(Border.BorderBrushProperty, "Studio.Accent");
        pill.SetResourceReference(Border.BackgroundProperty, "Studio.Selected");
        AutomationProperties.SetAutomationId(pill, "CommunityVersion_" + entry.ItemId.ToString("N"));
        AutomationProperties.SetName(pill, Loc.Text("Community.Detail.Version", entry.Version, entry.PublishedUtc.LocalDateTime));
        return pill;
    }

    /// <summary>
    /// Builds a bordered tag with the given brush resource key; labels longer than 260 pixels are
    /// trimmed with an ellipsis.
    /// </summary>
    private static Border Pill(string text, string brush)
    {
        var label = new TextBlock { Text = text, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 260 };
        label.SetResourceReference(TextBlock.FontSizeProperty, "Studio.SmallSize");
        var pill = new Border
        {
            CornerRadius = new(12), BorderThickness = new(1), Padding = new(9, 3, 9, 3),
            Margin = new(0, 0, 8, 6), Child = label, HorizontalAlignment = HorizontalAlignment.Left,
        };
        pill.SetResourceReference(Border.BorderBrushProperty, brush);
        return pill;
    }

    /// <summary>
    /// Joins downloads, pages, slots and variants with a middle-dot separator; the last three use
    /// the pluralizing Count helper.
    /// </summary>
    internal static string Stats(CommunityEntry entry) => string.Join("  ·  ",
        Loc.Text("Community.Downloads", entry.DownloadCount),
        LocalizationService.Current.Count("Profiles.Card.Pages", entry.Pages),
        LocalizationService.Current.Count("Profiles.Card.Slots", entry.Slots),
        LocalizationService.Current.Count("Profiles.Card.Variants", entry.Variants));

    /// <summary>
    /// Converts bytes to mebibytes with one decimal in the current culture, for example 5242880
    /// bytes gives 5.0 MiB in an English culture.
    /// </summary>
    internal static string Size(long bytes) =>
        (bytes / 1048576d).ToString("N1", LocalizationService.Current.Culture) + " MiB";

    private async Task LoadCoversAsync(long expected)
    {
        // A snapshot is iterated because items can change while a cover download is awaited.
        foreach (var entry in items.ToArray())
        {
            if (disposed || expected != generation)
                return;
            // Entries without a cover hash, or whose card is no longer in coverImages, are
            // skipped.
            if (entry.CoverSha256 is null || !coverImages.TryGetValue(entry.ItemId, out _))
                continue;
            try
            {
                // The current load's token is used, so starting a new load also cancels cover
                // downloads in flight.
                var cover = await model.Community.CoverAsync(model.CoverLoader, entry, loading?.Token ?? default);
                // The image is looked up again after the await, so the cover lands on whichever
                // card is now shown for that id.
                if (cover is not null && coverImages.TryGetValue(entry.ItemId, out var current))
                    current.Source = cover;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
            }
        }
    }

    /// <summary>
    /// Opens the download dialog over the owning window, or does nothing when the view is not
    /// inside a window.
    /// </summary>
    private void ShowDownload(CommunityEntry entry)
    {
        if (Window.GetWindow(this) is not { } owner)
            return;
        var dialog = new CommunityDownloadDialog(model, entry, owner);
        dialog.Closed += delegate
        {
            if (disposed)
                return;
            // A registered profile marks the list stale for the next Activate; Render runs in
            // every case so the card's local-state line reflects the dialog's outcome.
            if (dialog.RegisteredProfile is not null)
                loadedAt = DateTime.MinValue;
            Render();
        };
        StudioModal.Show(dialog, owner);
    }

    /// <summary>
    /// Opens the detail window, modal when an owner window exists and modeless otherwise, and
    /// refreshes the list depending on what happened in it.
    /// </summary>
    private void ShowDetail(CommunityEntry entry)
    {
        var window = new CommunityDetailWindow(model, entry, null);
        window.Closed += delegate
        {
            if (disposed) return;
            if (window.Withdrawn)
            {
                // The listing is gone server-side; re-query so the card disappears, not just leaves the dialog.
                _ = ReloadAsync();
                return;
            }
            // A download only changes local state, so the cards are re-rendered from the current
            // items and a later Activate reloads.
            if (window.Downloaded)
            {
                loadedAt = DateTime.MinValue;
                Render();
            }
        };
        var owner = Window.GetWindow(this);
        if (owner is not null)
            StudioModal.Show(window, owner);
        else
            window.Show();
    }

    /// <summary>
    /// Runs once: it cancels the running load, stops the debounce timer and detaches both
    /// subscriptions made in the constructor, and later dialog callbacks and cover loads check
    /// disposed and stop.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        loading?.Cancel();
        debounce.Stop();
        model.CommunityPublished -= Published;
        PropertyChangedEventManager.RemoveHandler(LocalizationService.Current, LanguageChanged, nameof(LocalizationService.Revision));
    }
}
