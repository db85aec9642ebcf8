/*
 * Downloads a community item's preview, rebuilds it locally, and plays its reel while showing the
 * overlay page that contains the slot being heard. Loading runs once on Loaded: content comes from
 * FetchOverride or from a connected community client, CommunityPreviewData is built on a worker
 * thread, and then the page tabs, reel rows and a CommunityReelPlayer are created. The player's
 * Changed and Finished events are moved onto the dispatcher, and events from any run but the
 * current one are ignored. OnStage, TogglePlay, StopPlayback, OnFinished and Start all share
 * resumeAt, so pausing and resuming continue at the same entry. The first Playing stage starts a
 * one-time, detached record of the preview, and DisposeAsync cancels the shared lifetime token.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using NorreVio.Audio;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;
using NorreVio.Overlay;
using NorreVio.Reporting.Client;

namespace NorreVio.Desktop.Studio;

// A contributor's listen-before-install preview inside the community window:
// download and reconstruct locally, choose a page, play the reel through the
// normal output routing. Every Start is an independent user action; while a
// reel plays, the currently heard slot is highlighted in the rendered overlay.
internal sealed class CommunityPreviewPanel : Border, IAsyncDisposable
{
    // The panel always reserves this area, so switching between pages of
    // different size never shifts the layout.
    private const double ScreenWidth = 430, ScreenHeight = 300;

    /// <summary>
    /// Supplies the community connection, the failure reporting and the settings snapshot that the
    /// player reads for gain and output.
    /// </summary>
    private readonly StudioShellViewModel model;
    /// <summary>
    /// Its ItemId and Version identify the item, both when fetching the preview and when recording
    /// that it was previewed.
    /// </summary>
    private readonly CommunityEntry entry;
    /// <summary>
    /// The single status line; Show rebinds its text and colour, and it is collapsed once a
    /// non-empty reel has loaded.
    /// </summary>
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly WrapPanel tabs = new() { Margin = new Thickness(0, 10, 0, 0) };
    private readonly StackPanel rows = new();
    /// <summary>
    /// Stays collapsed until loading succeeds, so a failed or empty fetch shows only the header and
    /// status.
    /// </summary>
    private readonly Grid body = new() { Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed };
    private readonly Canvas screen = new() { Width = ScreenWidth, Height = ScreenHeight, ClipToBounds = true };
    private readonly OverlaySurface surface = new();
    private readonly Button play = new() { MinWidth = 96, Margin = new Thickness(0, 0, 8, 0) };
    private readonly Button again = new() { MinWidth = 96 };
    private readonly Slider volume = new() { Minimum = 0, Maximum = 100, Value = 100, Width = 130, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock reelTitle = new() { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Each 100 ms tick calls Advance; the timer starts at each Playing stage and stops in
    /// SetPlaying(false) and DisposeAsync.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Restarted at every Playing stage; its elapsed time divided by the sound length gives the
    /// progress fraction.
    /// </summary>
    private readonly Stopwatch clock = new();
    /// <summary>
    /// Cancelled by DisposeAsync; its token is passed to connecting, fetching and building the
    /// data, so a panel closed mid-load stops quietly.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// BuildRows adds one entry per reel item in order, so index i here always matches data.Reel[i]
    /// in OnStage, Advance and Start.
    /// </summary>
    private readonly List<(Border Border, ProgressBar Bar, ContentControl Mark)> rowParts = [];
    private CommunityPreviewRenderer? renderer;
    private CommunityPreviewData? data;
    private CommunityReelPlayer? player;
    /// <summary>
    /// The page last passed to Present; SetPlaying(false) re-presents it to clear the highlight.
    /// </summary>
    private PageDocument? shownPage;
    /// <summary>
    /// The slot highlighted by the last Present, or null; a tab click keeps it only while playing.
    /// </summary>
    private Guid? highlighted;
    /// <summary>
    /// Incremented on every Present and handed to both View and Measure for that presentation.
    /// </summary>
    private long sequence;
    /// <summary>
    /// The reel index the next Start uses: set by pausing, by each Playing stage and by Start, and
    /// reset to 0 when the reel finishes.
    /// </summary>
    private int resumeAt;
    private bool playing;
    private bool disposed;
    /// <summary>
    /// Ensures a second Loaded event, for example after the panel is re-added to the tree, never
    /// fetches again.
    /// </summary>
    private bool loadStarted;
    /// <summary>
    /// True while a record attempt is in flight, to block overlapping attempts; it is cleared in a
    /// finally block, so a failed attempt can be retried at the next Playing stage.
    /// </summary>
    private bool recording;
    private Task recordTask = Task.CompletedTask;
    /// <summary>
    /// Set only on the network path; under FetchOverride it stays null, so nothing is sent unless
    /// RecordOverride is given.
    /// </summary>
    private CommunityClient? client;
    /// <summary>
    /// The fourth note, bound after load because its text includes the profile's selected
    /// appearance style.
    /// </summary>
    private readonly TextBlock appearanceNote = new();

    // Awaiting this proves the preview was recorded (or the attempt finished) --
    // it exists mainly so tests need not sleep waiting on the detached record.
    internal Task PendingRecord => recordTask;
    /// <summary>
    /// Becomes true only after a successful record, or when RecordOverride returns true.
    /// </summary>
    internal bool Previewed { get; private set; }

    /// <summary>
    /// Replaces the network record; its bool result becomes Previewed directly.
    /// </summary>
    internal Func<CancellationToken, Task<bool>>? RecordOverride { get; init; }

    // Exposed for automation and diagnostics: the document being rendered and
    // the reel player.
    internal CommunityPreviewData? Data => data;
    internal CommunityReelPlayer? Player => player;

    // Injectable for automation: a renderer wrapping a test double proves the
    // reel composition without audio output.
    internal CommunityPreviewRenderer Renderer => renderer ??= new(InnerRenderer ?? new WasapiAudioMonitor(50));
    internal ILocalAudioRenderer? InnerRenderer { get; init; }

    // Automation overrides the network-bound half; the rest is real.
    internal Func<CancellationToken, Task<CommunityPreviewContent?>>? FetchOverride { get; init; }
    /// <summary>
    /// Handed to CommunityPreviewData.Create when the content is rebuilt.
    /// </summary>
    internal string? FolderRoot { get; init; }

    // The pill-tab template, built once and shared by every tab; a tab's state
    // is carried by its IsChecked, border and background.
    private static readonly ControlTemplate PillTemplate = CreatePillTemplate();

    // The pill never re-flows; selection is the accent border + a subtle fill.
    // It carries no page state, so one instance serves every tab.
    private static ControlTemplate CreatePillTemplate()
    {
        var frame = new FrameworkElementFactory(typeof(Border));
        frame.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        frame.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        frame.SetValue(Border.PaddingProperty, new Thickness(12, 4, 12, 4));
        // Template bindings tie the pill's fill and outline to the ToggleButton's Background and
        // BorderBrush, which Present sets per tab.
        frame.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        frame.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        frame.AppendChild(presenter);
        // Targets ToggleButton, so IsChecked still works and Present can find the tabs by type.
        return new(typeof(ToggleButton)) { VisualTree = frame };
    }

    /// <summary>
    /// Builds the whole visual tree and wires the events; nothing is fetched until the Loaded event
    /// fires.
    /// </summary>
    internal CommunityPreviewPanel(StudioShellViewModel model, CommunityEntry entry)
    {
        this.model = model;
        this.entry = entry;
        Padding = new Thickness(18, 14, 18, 14);
        CornerRadius = new CornerRadius(8);
        BorderThickness = new Thickness(1);
        // Resource references rather than fixed brushes, so a theme switch restyles the panel
        // live.
        SetResourceReference(BorderBrushProperty, "Studio.Border");
        SetResourceReference(BackgroundProperty, "Studio.Surface");
        AutomationProperties.SetAutomationId(this, "CommunityPreview");

        var stack = new StackPanel();
        Child = stack;

        var header = new WrapPanel();
        var title = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Bottom };
        title.SetResourceReference(TextBlock.FontSizeProperty, "Studio.ProfileTitleSize");
        Loc.Bind(title, TextBlock.TextProperty, "Community.Preview.Title");
        header.Children.Add(title);
        var subtitle = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 3),
        };
        subtitle.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Secondary");
        Loc.Bind(subtitle, TextBlock.TextProperty, "Community.Preview.Subtitle");
        header.Children.Add(subtitle);
        stack.Children.Add(header);

        AutomationProperties.SetAutomationId(status, "CommunityPreviewStatus");
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        status.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Secondary");
        // The status starts as the loading message and keeps it until LoadAsync replaces or hides
        // it.
        Loc.Bind(status, TextBlock.TextProperty, "Community.Preview.Loading");
        stack.Children.Add(status);

        AutomationProperties.SetAutomationId(tabs, "CommunityPreviewPages");
        stack.Children.Add(tabs);

        stack.Children.Add(body);
        // The reel column takes the remaining width but never shrinks below ScreenHeight (300).
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = ScreenHeight });
        // The auto-sized second column holds the fixed 430 by 300 overlay frame.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var reel = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        body.Children.Add(reel);
        reel.Children.Add(reelTitle);
        Loc.Bind(reelTitle, TextBlock.TextProperty, "Community.Preview.ReelTitle");
        AutomationProperties.SetAutomationId(rows, "CommunityPreviewReel");
        reel.Children.Add(rows);
        var controls = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        reel.Children.Add(controls);
        Loc.Bind(play, ContentControl.ContentProperty, "Community.Preview.Play");
        play.SetResourceReference(StyleProperty, "Studio.Primary");
        Loc.Bind(again, ContentControl.ContentProperty, "Community.Preview.PlayAgain");
        AutomationProperties.SetAutomationId(play, "CommunityPreviewPlay");
        AutomationProperties.SetAutomationId(again, "CommunityPreviewPlayAgain");
        controls.Children.Add(play);
        controls.Children.Add(again);
        var settings = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        reel.Children.Add(settings);
        // Target makes the label's access key move focus to the volume slider.
        var volumeLabel = new Label { Target = volume, Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center };
        Loc.Bind(volumeLabel, ContentControl.ContentProperty, "Community.Preview.Volume");
        volumeLabel.SetResourceReference(Control.ForegroundProperty, "Studio.Secondary");
        settings.Children.Add(volumeLabel);
        AutomationProperties.SetAutomationId(volume, "CommunityPreviewVolume");
        settings.Children.Add(volume);
        var limitation = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        limitation.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Warning");
        limitation.SetResourceReference(TextBlock.FontSizeProperty, "Studio.SmallSize");
        Loc.Bind(limitation, TextBlock.TextProperty, "Community.Preview.VolumeLimited");
        reel.Children.Add(limitation);

        var overlayColumn = new Grid();
        overlayColumn.Children.Add(screen);
        // A surface for the overlay preview so it reads on any theme.
        var overlayFrame = new Border
        {
            CornerRadius = new CornerRadius(6),
            Child = overlayColumn,
            Width = ScreenWidth,
            Height = ScreenHeight,
            VerticalAlignment = VerticalAlignment.Top,
            Background = new LinearGradientBrush(Color.FromRgb(46, 58, 46), Color.FromRgb(18, 22, 20), 60),
        };
        Grid.SetColumn(overlayFrame, 1);
        body.Children.Add(overlayFrame);
        // Overlay coordinates are computed left to right, so the canvas must not mirror under a
        // right-to-left culture.
        screen.FlowDirection = FlowDirection.LeftToRight;
        screen.Children.Add(surface);
        AutomationProperties.SetAutomationId(surface, "CommunityPreviewOverlay");

        var noteCaption = new TextBlock
        {
            Margin = new Thickness(8, 0, 8, 6),
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Left,
            Foreground = new SolidColorBrush(Color.FromArgb(0x96, 0xDC, 0xE2, 0xDC)),
        };
        noteCaption.SetResourceReference(TextBlock.FontSizeProperty, "Studio.SmallSize");
        Loc.Bind(noteCaption, TextBlock.TextProperty, "Community.Preview.Screen");
        overlayColumn.Children.Add(noteCaption);

        // Two columns for the four notes (three fixed keys plus the appearance note) give a two by
        // two grid.
        var notes = new UniformGrid { Columns = 2, Margin = new Thickness(0, 12, 0, 0) };
        foreach (var key in new[] { "Community.Preview.NoteOrder", "Community.Preview.NoteOutput", "Community.Preview.NoteProcessing" })
        {
            var text = new TextBlock();
            Loc.Bind(text, TextBlock.TextProperty, key);
            notes.Children.Add(Note(text));
        }
        notes.Children.Add(Note(appearanceNote));
        // The notes go in the second row and span both columns under the reel and the overlay.
        Grid.SetColumnSpan(notes, 2);
        Grid.SetRow(notes, 1);
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.Children.Add(notes);

        play.Click += (_, _) => TogglePlay();
        // Play again always starts from the first entry, whatever resumeAt holds.
        again.Click += (_, _) => Start(0);
        // Maps the slider's 0–100 to a 0.0–1.0 gain, for example 65 becomes 0.65.
        volume.ValueChanged += (_, _) => Renderer.Volume = volume.Value / 100.0;
        timer.Tick += (_, _) => Advance();
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Builds one bullet row: a 4 px accent dot docked left, with the wrapped text filling the
    /// rest.
    /// </summary>
    private static DockPanel Note(TextBlock text)
    {
        var row = new DockPanel { Margin = new Thickness(0, 2, 12, 2) };
        var dot = new Ellipse { Width = 4, Height = 4, Margin = new Thickness(0, 7, 8, 0), VerticalAlignment = VerticalAlignment.Top };
        dot.SetResourceReference(Shape.FillProperty, "Studio.Accent");
        DockPanel.SetDock(dot, Dock.Left);
        row.Children.Add(dot);
        text.TextWrapping = TextWrapping.Wrap;
        text.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Secondary");
        text.SetResourceReference(TextBlock.FontSizeProperty, "Studio.SmallSize");
        row.Children.Add(text);
        return row;
    }

    /// <summary>
    /// Makes the status visible, rebinds its text with the arguments, and picks the warning or the
    /// secondary brush.
    /// </summary>
    private void Show(string key, bool warning = false, params object?[] args)
    {
        status.Visibility = Visibility.Visible;
        Loc.Bind(status, TextBlock.TextProperty, key, args);
        status.SetResourceReference(TextBlock.ForegroundProperty, warning ? "Studio.Warning" : "Studio.Secondary");
    }

    private async Task LoadAsync()
    {
        // A disposed panel never starts loading, and a second call exits at once.
        if (loadStarted || disposed) return;
        loadStarted = true;
        try
        {
            CommunityPreviewContent? content;
            // The override path skips connecting, so client stays null.
            if (FetchOverride is { } fetch)
                content = await fetch(lifetime.Token);
            else
            {
                var connected = await model.Community.ConnectAsync(lifetime.Token);
                // A null connection is reported as a failed load, with no exception to record.
                if (connected is null)
                {
                    Show("Community.Preview.Failed", warning: true);
                    return;
                }
                client = connected;
                content = await connected.PreviewAsync(entry.ItemId, entry.Version, lifetime.Token);
            }
            // Disposal can happen during any await, so each resumption checks before touching
            // state.
            if (disposed)
                return;
            if (content is null)
            {
                Show("Community.Preview.None");
                return;
            }
            // Rebuilding runs on the thread pool to keep the UI responsive; if disposal happened
            // meanwhile, data was still null for DisposeAsync, so it is disposed here.
            data = await Task.Run(() => CommunityPreviewData.Create(content, FolderRoot), lifetime.Token);
            if (disposed)
            {
                data.Dispose();
                return;
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            model.Community.RecordFailure(error);
            Show("Community.Preview.Failed", warning: true);
            return;
        }

        // The player is created only after a successful load; the settings delegate reads the
        // current snapshot each time the player calls it.
        player = new CommunityReelPlayer(
            CommunityReelPlayer.CreateAudio(Renderer),
            data.Content.Id,
            data.Content.Revision,
            data.Reel,
            () => (model.SettingsSnapshot.MasterGain, model.SettingsSnapshot.LocalOutput));
        // Events may arrive off the UI thread; comparing run with CurrentRun drops late events
        // from a run that has since been stopped or replaced.
        player.Changed += (run, index, stage) => Dispatcher.InvokeAsync(() =>
        {
            if (run == player?.CurrentRun)
                OnStage(index, stage);
        });
        player.Finished += run => Dispatcher.InvokeAsync(() =>
        {
            if (run == player?.CurrentRun)
                OnFinished();
        });

        BuildTabs();
        BuildRows();
        // The style key is built from the profile's selected style, so the note names the
        // contributor's chosen appearance.
        Loc.Bind(appearanceNote, TextBlock.TextProperty, "Community.Preview.NoteAppearance", Loc.Text("Appearance.Style." + data.Profile.Appearance.SelectedStyle));
        body.Visibility = Visibility.Visible;
        status.Visibility = Visibility.Collapsed;

        // An empty reel leaves the body visible, showing only the pages; RefreshAvailability below
        // keeps the controls disabled.
        if (data.Reel.Length == 0)
        {
            // Nothing to play: the controls stay disabled.
            Show("Community.Preview.NoReel");
        }
        // Shows the page of the first reel entry that has one, otherwise the first document page;
        // with neither, no overlay is drawn.
        var first = data.Reel.FirstOrDefault(r => r.Page is not null)?.Page ?? data.Content.Pages.FirstOrDefault();
        if (first is not null)
            Present(first, null);
        RefreshAvailability();
    }

    // One selectable tab per page, in document order.
    private void BuildTabs()
    {
        tabs.Children.Clear();
        foreach (var page in data!.Content.Pages)
        {
            var tab = new ToggleButton
            {
                Margin = new Thickness(0, 0, 8, 6),
                Tag = page.Id,
                Template = PillTemplate,
                Cursor = Cursors.Hand,
            };
            tab.SetResourceReference(Control.ForegroundProperty, "Studio.Text");
            Loc.Bind(tab, ContentControl.ContentProperty, "Community.Preview.PageTab", WorkspaceText.Name(page.Name), page.Slots.Length);
            // Automation ids are 1-based page positions, for example CommunityPreviewPage_1.
            AutomationProperties.SetAutomationId(tab, "CommunityPreviewPage_" + (data.Content.Pages.IndexOf(page) + 1));
            // The highlight is kept on click only while playing, so browsing pages when stopped
            // never shows a stale slot.
            tab.Click += (_, _) => Present(page, playing ? highlighted : null);
            tabs.Children.Add(tab);
        }
        // The independent slots get a non-selectable tab of their own.
        if (data.Content.IndependentSlots.Length > 0)
        {
            // A plain Border rather than a ToggleButton, so Present's OfType<ToggleButton> scan
            // skips it and it cannot be selected.
            var independent = new Border
            {
                Margin = new Thickness(0, 0, 8, 6),
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 4, 12, 4),
            };
            independent.SetResourceReference(Border.BorderBrushProperty, "Studio.Border");
            var label = new TextBlock();
            Loc.Bind(label, TextBlock.TextProperty, "Community.Preview.PageTab", Loc.Text("Community.Preview.Independent"), data.Content.IndependentSlots.Length);
            independent.Child = label;
            tabs.Children.Add(independent);
        }
    }

    /// <summary>
    /// Resets a row to its unplayed look: a 1-based ordinal, the default border, a hidden and
    /// zeroed bar, and no failure help text.
    /// </summary>
    private static void FillRow((Border Border, ProgressBar Bar, ContentControl Mark) part, int index)
    {
        part.Mark.Content = new TextBlock { Text = (index + 1).ToString(LocalizationService.Current.Culture), FontWeight = FontWeights.SemiBold };
        part.Border.SetResourceReference(Border.BorderBrushProperty, "Studio.Border");
        part.Bar.Visibility = Visibility.Collapsed;
        part.Bar.Value = 0;
        part.Border.ClearValue(AutomationProperties.HelpTextProperty);
    }

    /// <summary>
    /// Rebuilds one row per reel entry and appends its parts to rowParts in the same order.
    /// </summary>
    private void BuildRows()
    {
        rows.Children.Clear();
        rowParts.Clear();
        foreach (var entry in data!.Reel)
        {
            var row = new Border
            {
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 0, 6),
            };
            row.SetResourceReference(Border.BorderBrushProperty, "Studio.Border");

            var grid = new Grid();
            // A fixed-width ordinal column, so a long title never shifts it; the
            // structure is also carried in the accessible name.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var mark = new ContentControl
            {
                Width = 22,
                VerticalAlignment = VerticalAlignment.Center,
                Focusable = false,
                Content = new TextBlock { Text = (entry.Index + 1).ToString(LocalizationService.Current.Culture), FontWeight = FontWeights.SemiBold },
            };
            grid.Children.Add(mark);
            var text = new StackPanel { Margin = new Thickness(6, 0, 8, 0) };
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            var titleLine = new WrapPanel();
            var slotTitle = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 6, 0) };
            Loc.BindValue(slotTitle, TextBlock.TextProperty, WorkspaceText.Name(entry.Slot.Label));
            titleLine.Children.Add(slotTitle);
            var originLabel = new TextBlock();
            if (entry.Page is { } page)
                Loc.BindValue(originLabel, TextBlock.TextProperty, WorkspaceText.Name(page.Name));
            else
                Loc.Bind(originLabel, TextBlock.TextProperty, "Community.Preview.Independent");
            originLabel.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Secondary");
            titleLine.Children.Add(originLabel);
            text.Children.Add(titleLine);
            var progress = new ProgressBar { Height = 4, Maximum = 1, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
            text.Children.Add(progress);
            // Rounds up to whole seconds and splits them into minutes and seconds, for example
            // 61.2 s becomes 62, then 1 and 2.
            int seconds = (int)Math.Ceiling(entry.Sound.Seconds);
            var duration = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Loc.Bind(duration, TextBlock.TextProperty, "Community.Preview.Duration", seconds / 60, seconds % 60);
            duration.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Secondary");
            Grid.SetColumn(duration, 2);
            grid.Children.Add(duration);
            row.Child = grid;
            AutomationProperties.SetAutomationId(row, "CommunityPreviewSound_" + (entry.Index + 1));
            // The accessible name carries the ordinal, slot label and origin page, which are
            // otherwise conveyed only by layout.
            AutomationProperties.SetName(row, Loc.Text("Community.Preview.SoundAccessible", entry.Index + 1, entry.Slot.Label, entry.Page?.Name ?? Loc.Text("Community.Preview.Independent")));
            rows.Children.Add(row);
            rowParts.Add((row, progress, mark));
        }
    }

    // Re-presents the overlay for a page, highlighting the playing slot if any.
    private void Present(PageDocument page, Guid? playingSlot)
    {
        if (data is null)
            return;
        shownPage = page;
        highlighted = playingSlot;
        foreach (var tab in tabs.Children.OfType<ToggleButton>())
        {
            bool shown = (Guid)tab.Tag == page.Id;
            tab.IsChecked = shown;
            tab.SetResourceReference(Control.BorderBrushProperty, shown ? "Studio.Accent" : "Studio.Border");
            if (shown)
                tab.SetResourceReference(Control.BackgroundProperty, "Studio.Selected");
            else
                tab.Background = Brushes.Transparent;
        }
        // The pre-increment gives each presentation a new sequence value, shared by View and
        // Measure.
        var view = CommunityPreviewOverlay.View(data.Profile, page, playingSlot, ++sequence, StudioBindingLabel.Format);
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // The usable area is 414 by 270; the 8 px left and top offsets below sit inside this
        // inset.
        var viewport = new Size(ScreenWidth - 16, ScreenHeight - 30);
        var layout = OverlayLayoutEngine.Measure(view, viewport, dpi, sequence);
        // A layout that does not fit is remeasured on a larger area and then
        // scaled down below.
        foreach (double factor in new[] { 1.5, 2.0, 3.0 })
        {
            if (layout.Limitation is null)
                break;
            layout = OverlayLayoutEngine.Measure(view, new Size(viewport.Width * factor, viewport.Height * factor), dpi, sequence);
        }
        surface.Present(view, layout, true);
        double contentWidth = layout.Size.Width * layout.Scale;
        double contentHeight = layout.Size.Height * layout.Scale;
        // An overlay larger than the panel is scaled to fit rather than clipped.
        double fit = Math.Min(1, Math.Min(viewport.Width / Math.Max(1, contentWidth), viewport.Height / Math.Max(1, contentHeight)));
        surface.LayoutTransform = fit < 1 ? new ScaleTransform(fit, fit) : Transform.Identity;
        contentWidth *= fit;
        contentHeight *= fit;
        var position = data.Profile.Appearance.Position;
        // Position X and Y are fractions of the free space; for example, X = 0.5 with content 214
        // wide gives 8 + round(0.5 × 200) = 108.
        Canvas.SetLeft(surface, 8 + Math.Round(position.X * Math.Max(0, viewport.Width - contentWidth)));
        Canvas.SetTop(surface, 8 + Math.Round(position.Y * Math.Max(0, viewport.Height - contentHeight)));
    }

    /// <summary>
    /// Pausing saves the entry now playing, keeping the old resumeAt if the player reports none;
    /// resuming continues from there.
    /// </summary>
    private void TogglePlay()
    {
        if (player is null)
            return;
        if (playing)
        {
            resumeAt = player.Playing ?? resumeAt;
            player.Stop();
            SetPlaying(false);
        }
        else
            Start(resumeAt);
    }

    /// <summary>
    /// Clamps the start index into the reel, for example 7 with five entries becomes 4, and resets
    /// only the rows from there on, so earlier rows keep their check or failure marks.
    /// </summary>
    internal void Start(int from)
    {
        if (player is null || data is null || data.Reel.Length == 0)
            return;
        resumeAt = Math.Clamp(from, 0, data.Reel.Length - 1);
        for (int i = resumeAt; i < rowParts.Count; i++)
            FillRow(rowParts[i], i);
        SetPlaying(true);
        player.Play(resumeAt);
    }

    /// <summary>
    /// Switching off stops the timer, hides every bar and re-presents the shown page without a
    /// highlight.
    /// </summary>
    private void SetPlaying(bool value)
    {
        playing = value;
        Loc.Bind(play, ContentControl.ContentProperty, value ? "Community.Preview.Pause" : "Community.Preview.Play");
        if (!value)
        {
            timer.Stop();
            foreach (var part in rowParts)
                part.Bar.Visibility = Visibility.Collapsed;
            if (shownPage is not null && highlighted is not null)
                Present(shownPage, null);
        }
    }

    /// <summary>
    /// Ignores stages after disposal or for indexes beyond the built rows.
    /// </summary>
    private void OnStage(int index, PreviewStage stage)
    {
        if (disposed || data is null || index >= rowParts.Count)
            return;
        var entry = data.Reel[index];
        var part = rowParts[index];
        switch (stage)
        {
            case PreviewStage.Playing:
                // Called at every Playing stage; RecordPlayed's own guards reduce this to a single
                // record per panel.
                RecordPlayed();
                for (int i = 0; i < rowParts.Count; i++)
                    rowParts[i].Border.SetResourceReference(Border.BorderBrushProperty, i == index ? "Studio.Accent" : "Studio.Border");
                part.Bar.Value = 0;
                part.Bar.Visibility = Visibility.Visible;
                clock.Restart();
                timer.Start();
                // Keeps resumeAt on the entry now playing, so a pause followed by play continues
                // here.
                resumeAt = index;
                if (entry.Page is { } page)
                    Present(page, entry.Slot.Id);
                else if (shownPage is not null)
                    Present(shownPage, null);
                break;

            case PreviewStage.Completed:
                part.Bar.Visibility = Visibility.Collapsed;
                part.Mark.Content = ReportingIcons.Create("check", 16);
                // Keeps the check icon from being mirrored under a right-to-left layout.
                part.Mark.FlowDirection = FlowDirection.LeftToRight;
                part.Border.SetResourceReference(Border.BorderBrushProperty, "Studio.Border");
                break;

            case PreviewStage.Failed:
                part.Bar.Visibility = Visibility.Collapsed;
                part.Mark.Content = ReportingIcons.Create("bug", 16);
                part.Border.SetResourceReference(Border.BorderBrushProperty, "Studio.Warning");
                AutomationProperties.SetHelpText(part.Border, Loc.Text("Community.Preview.SoundFailed"));
                break;

            case PreviewStage.Cancelling:
            case PreviewStage.Cancelled:
                // The member keeps its ordinal or decision mark; only the
                // progress and the highlight go.
                part.Bar.Visibility = Visibility.Collapsed;
                part.Border.SetResourceReference(Border.BorderBrushProperty, "Studio.Border");
                break;
        }
    }

    // Recorded once per opened panel.
    private void RecordPlayed()
    {
        if (Previewed || recording || disposed)
            return;
        recording = true;
        recordTask = RecordPlayedAsync();
    }

    private async Task RecordPlayedAsync()
    {
        // A best-effort count: a stalled transport gives up after the deadline.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try
        {
            if (RecordOverride is { } record)
            {
                /// <summary>
                /// A false result leaves Previewed false, so the next Playing stage tries again.
                /// </summary>
                Previewed = await record(deadline.Token);
                return;
            }
            // Without a client, as when only fetching is overridden, nothing is sent and Previewed
            // stays false.
            if (client is not null)
            {
                await client.RecordPreviewAsync(entry.ItemId, entry.Version, deadline.Token);
                Previewed = true;
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            model.Community.RecordFailure(error);
        }
        finally
        {
            recording = false;
        }
    }

    /// <summary>
    /// When the reel ends, the next Play starts from the first entry.
    /// </summary>
    private void OnFinished()
    {
        resumeAt = 0;
        SetPlaying(false);
    }

    /// <summary>
    /// For callers outside the panel; it is a no-op unless playing, and it saves the position the
    /// same way as a pause.
    /// </summary>
    internal void StopPlayback()
    {
        if (!playing)
            return;
        resumeAt = player?.Playing ?? resumeAt;
        player?.Stop();
        SetPlaying(false);
    }

    /// <summary>
    /// Fills the current row's bar, for example 3.2 s elapsed of an 8 s sound gives 0.4; the 0.1 s
    /// floor avoids dividing by zero for a zero-length sound.
    /// </summary>
    private void Advance()
    {
        if (data is null || player?.Playing is not { } index || index >= rowParts.Count)
            return;
        double length = Math.Max(0.1, data.Reel[index].Sound.Seconds);
        rowParts[index].Bar.Value = Math.Min(1, clock.Elapsed.TotalSeconds / length);
    }

    /// <summary>
    /// The controls are enabled only when loaded data has at least one reel entry; an empty reel
    /// shows its notice again.
    /// </summary>
    internal void RefreshAvailability()
    {
        if (disposed)
            return;
        bool available = data is { Reel.Length: > 0 };
        again.IsEnabled = available;
        play.IsEnabled = available;
        if (data is null)
            return;
        if (data.Reel.Length == 0)
        {
            Show("Community.Preview.NoReel");
            return;
        }
        status.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Can be called more than once; setting disposed first makes pending continuations and late
    /// stages bail out, and the token source is disposed only after it has been cancelled and the
    /// player and data are disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (disposed)
            return;
        disposed = true;
        timer.Stop();
        lifetime.Cancel();
        if (player is not null)
            await player.DisposeAsync();
        data?.Dispose();
        lifetime.Dispose();
    }
}
