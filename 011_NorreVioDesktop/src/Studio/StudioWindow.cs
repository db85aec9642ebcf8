using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;

namespace NorreVio.Desktop.Studio;

/// <summary>The Studio: one window hosting the page the view model navigates to, the issues window and the language choice.</summary>
public sealed partial class StudioWindow : Window
{
    private readonly StudioShellViewModel model;
    private readonly ResourceDictionary resources =
        new() { Source = new Uri("/NorreVio.Desktop;component/Studio/Resources/Studio.xaml", UriKind.Relative) };
    private ProfilesCatalogView? catalog;
    private ProfileWorkspaceView? workspace;
    private MicrophonesView? microphones;
    private CommunityView? community;
    private StudioSettingsView? settings;
    private StudioIssuesWindow? issues;
    private IInputElement? retainedFocus;

    public StudioWindow(StudioShellViewModel model)
    {
        this.model = model;
        Resources.MergedDictionaries.Add(resources);
        InitializeComponent();
        DataContext = model;
        Loc.Bind(this, TitleProperty, "Studio.Title.Product");
        var language = new LanguageSelector();
        language.PreferenceRequested += preference => _ = model.SetLanguagePreferenceAsync(preference);
        LanguageHost.Content = language;
        ProfilesButton.Click += (_, _) => model.Navigate(StudioDestination.Profiles);
        MicrophonesButton.Click += (_, _) => model.Navigate(StudioDestination.Microphones);
        CommunityButton.Click += (_, _) => model.Navigate(StudioDestination.Community);
        SettingsButton.Click += (_, _) => model.Navigate(StudioDestination.Settings);
        Loc.Bind(StopPlaybackButton, ContentProperty, "Bindings.Global.StopPlayback");
        StopPlaybackButton.Click += (_, _) => _ = model.StopPlaybackAsync();
        ReviewIssuesButton.Click += (_, _) => model.ReviewIssues();
        ExitButton.Click += (_, _) => ExplicitExitRequested?.Invoke();
        model.ReviewIssuesRequested += (_, _) => ShowIssues();
        model.Changed += (_, _) => ShowDestination();
        ShowDestination();
    }

    /// <summary>Where the window's placement is kept between runs.</summary>
    public string? PlacementPath { get; set; }

    /// <summary>The retained lifetime (tray, hide and exit) that owns this window.</summary>
    internal DesktopLifetime? Lifetime { get; set; }

    /// <summary>Raised by Exit NorreVio: the lifetime decides how the process ends.</summary>
    public event Action? ExplicitExitRequested;

    private void ShowDestination()
    {
        FrameworkElement page = model.Destination switch
        {
            StudioDestination.Microphones => microphones ??= new MicrophonesView(model, resources),
            StudioDestination.Community => community ??= new CommunityView(model, resources) { OwnerWindow = () => this },
            StudioDestination.Settings => settings ??= new StudioSettingsView(model),
            _ when model.Workspace is not null => workspace ??= new ProfileWorkspaceView(model),
            _ => catalog ??= new ProfilesCatalogView(model, resources),
        };
        if (!ReferenceEquals(PageHost.Content, page)) PageHost.Content = page;
    }

    private void ShowIssues()
    {
        if (issues is { IsVisible: true })
        {
            issues.Activate();
            return;
        }
        issues = new StudioIssuesWindow(model, this, NavigateToIssueAsync);
        issues.Closed += (_, _) => issues = null;
        issues.Show();
    }

    private Task<string?> NavigateToIssueAsync(StudioCurrentIssue issue)
    {
        model.NavigateToEditor(issue.Destination, issue.Editor ?? issue.Endpoint ?? issue.Id);
        RevealRetainedStudio(true);
        return Task.FromResult<string?>(null);
    }

    /// <summary>Places the window where it was last left, on a monitor that still exists.</summary>
    public void ApplyStartupPlacement()
    {
        if (PlacementPath is null) return;
        var plan = StudioWindowPlacement.Compute(StudioWindowPlacement.Load(PlacementPath, out _), StudioWindowPlacement.Monitors());
        if (plan is null) return;
        var scale = 96.0 / plan.Monitor.Dpi;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = plan.Normal.Left * scale;
        Top = plan.Normal.Top * scale;
        Width = plan.Normal.Width * scale;
        Height = plan.Normal.Height * scale;
        if (plan.Maximized) WindowState = WindowState.Maximized;
    }

    private void SavePlacement()
    {
        if (PlacementPath is null) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        if (bounds.IsEmpty) return;
        StudioWindowPlacement.Save(PlacementPath, new StudioWindowPlacement.Saved(
            new StudioWindowPlacement.PixelRect((int)Math.Round(bounds.Left * dpi.DpiScaleX), (int)Math.Round(bounds.Top * dpi.DpiScaleY),
                (int)Math.Round(bounds.Width * dpi.DpiScaleX), (int)Math.Round(bounds.Height * dpi.DpiScaleY)),
            WindowState == WindowState.Maximized, (uint)Math.Round(dpi.PixelsPerInchX)));
    }

    /// <summary>Shows the lifetime's state (exit pending, tray issue) in the Studio and in Review Issues.</summary>
    internal void PresentDesktopLifetime(DesktopLifetimeState state, string status, LocalizedMessage? presentation = null)
    {
        model.ReportDesktopLifetime(state, status, presentation!);
        LifetimeStatus.BindValue(TextBlock.TextProperty, (object?)presentation ?? status);
        LifetimeStatus.Visibility = string.IsNullOrEmpty(status) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Shows the Studio again after it was kept in the tray.</summary>
    internal void RevealRetainedStudio(bool activate)
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        if (!activate) return;
        Activate();
        if (retainedFocus is { } focus) Keyboard.Focus(focus);
        retainedFocus = null;
    }

    /// <summary>Brings forward a modal dialog the Studio owns; true when there is one.</summary>
    internal bool RevealOwnedDialog()
    {
        if (OwnedWindows.OfType<Window>().FirstOrDefault(w => w.IsVisible && ComponentDispatcher.IsThreadModal) is not { } dialog) return false;
        RevealRetainedStudio(false);
        dialog.Activate();
        return true;
    }

    internal void RememberRetainedFocus() => retainedFocus = Keyboard.FocusedElement;

    /// <summary>Ends a binding capture and any drag in progress before the Studio is hidden or closed.</summary>
    internal Task CancelTransientGesturesAsync()
    {
        model.CancelBindingCapture();
        if (Mouse.Captured is not null) Mouse.Capture(null);
        return Task.CompletedTask;
    }

    /// <summary>Keeps the Studio in the tray: its placement is saved and the window hidden.</summary>
    internal void HideRetainedStudio()
    {
        RememberRetainedFocus();
        SavePlacement();
        Hide();
    }

    protected override void OnClosed(EventArgs e)
    {
        SavePlacement();
        (catalog as IDisposable)?.Dispose();
        microphones?.Dispose();
        base.OnClosed(e);
    }

    /// <summary>The work area, in device pixels, of the monitor holding most of a screen rectangle.</summary>
    internal static Rect? WorkAreaAt(Rect screen)
    {
        var centre = new Point(screen.Left + screen.Width / 2, screen.Top + screen.Height / 2);
        var monitors = StudioWindowPlacement.Monitors();
        var monitor = monitors.FirstOrDefault(m => centre.X >= m.Bounds.Left && centre.X < m.Bounds.Right && centre.Y >= m.Bounds.Top && centre.Y < m.Bounds.Bottom)
            ?? monitors.FirstOrDefault(m => m.Primary);
        return monitor is null ? null : new Rect(monitor.Work.Left, monitor.Work.Top, monitor.Work.Width, monitor.Work.Height);
    }
}
