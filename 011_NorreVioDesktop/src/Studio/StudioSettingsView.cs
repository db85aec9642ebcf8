using System.Windows;
using System.Windows.Controls;
using NorreVio.Core;
using NorreVio.Core.Domain;
using NorreVio.Localization.Wpf;

namespace NorreVio.Desktop.Studio;

/// <summary>The Settings page: each control calls the view model's Set*/Commit*/Retry* member for its setting.</summary>
public sealed class StudioSettingsView : UserControl
{
    private readonly StudioShellViewModel model;
    private readonly StackPanel body = new() { Margin = new Thickness(20) };
    private readonly TextBox masterGain = new() { MinWidth = 120 };
    private readonly TextBox preferredMonitor = new() { MinWidth = 240 };
    private readonly ComboBox voice = new() { ItemsSource = Enum.GetValues<VoiceInputMode>(), MinWidth = 160 };
    private readonly ComboBox topmost = new() { ItemsSource = Enum.GetValues<TopmostStrategy>(), MinWidth = 160 };
    private readonly CheckBox preventCommandKey = new();
    private readonly CheckBox keepInTray = new() { Content = "Keep running in the notification area" };
    private readonly CheckBox startWithWindows = new() { Content = "Start with Windows" };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
    private readonly StackPanel bindings = new();
    private bool projecting;

    public StudioSettingsView(StudioShellViewModel model)
    {
        this.model = model;
        Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Loc.Bind(preventCommandKey, ContentProperty, "Settings.Input.Suppress.Label");
        Row("Settings.MasterGain.Label", masterGain, Button("Apply", () => model.CommitMasterGainAsync()));
        Row(null, voice);
        Row("Settings.Monitor.Label", preferredMonitor, Button("Apply", () => model.CommitPreferredMonitorAsync()));
        Row("Settings.Topmost.Label", topmost);
        body.Children.Add(preventCommandKey);
        body.Children.Add(keepInTray);
        body.Children.Add(startWithWindows);
        body.Children.Add(bindings);
        foreach (var action in Enum.GetValues<GlobalAction>())
        {
            var text = new TextBlock { MinWidth = 200, VerticalAlignment = VerticalAlignment.Center };
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 0), Tag = text };
            row.Children.Add(text);
            row.Children.Add(Button("Set", () => model.BeginGlobalBindingCaptureAsync(action)));
            row.Children.Add(Button("Clear", () => model.ClearSettingsGlobalBindingAsync(action)));
            text.Tag = action;
            bindings.Children.Add(row);
        }
        body.Children.Add(Button("Retry saving settings", () => model.RetrySettingsSaveAsync()));
        body.Children.Add(Button("Retry saving Profiles", () => model.RetryFailedProfileSavesAsync()));
        body.Children.Add(status);
        masterGain.TextChanged += (_, _) => { if (!projecting) model.MasterGainText = masterGain.Text; };
        preferredMonitor.TextChanged += (_, _) => { if (!projecting) model.PreferredMonitorText = preferredMonitor.Text; };
        voice.SelectionChanged += (_, _) => { if (!projecting && voice.SelectedItem is VoiceInputMode mode) _ = model.SetSettingsVoiceModeAsync(mode); };
        topmost.SelectionChanged += (_, _) => { if (!projecting && topmost.SelectedItem is TopmostStrategy strategy) _ = model.SetSettingsTopmostAsync(strategy); };
        preventCommandKey.Click += (_, _) => _ = model.SetPreventCommandKeyDeliveryAsync(preventCommandKey.IsChecked == true);
        keepInTray.Click += (_, _) => _ = model.SetKeepRunningInTrayAsync(keepInTray.IsChecked == true);
        startWithWindows.Click += (_, _) => _ = model.SetStartWithWindowsAsync(startWithWindows.IsChecked == true);
        Loaded += (_, _) => { model.Changed += ModelChanged; Project(); };
        Unloaded += (_, _) => model.Changed -= ModelChanged;
    }

    private void ModelChanged(object? sender, EventArgs e) => Project();

    private void Project()
    {
        projecting = true;
        try
        {
            var settings = model.SettingsSnapshot;
            if (!masterGain.IsKeyboardFocusWithin) masterGain.Text = model.MasterGainText;
            if (!preferredMonitor.IsKeyboardFocusWithin) preferredMonitor.Text = model.PreferredMonitorText;
            voice.SelectedItem = settings.Voice;
            topmost.SelectedItem = settings.OverlayLocal.TopmostStrategy;
            preventCommandKey.IsChecked = settings.PreventCommandKeyDelivery;
            keepInTray.IsChecked = settings.KeepRunningInTray;
            startWithWindows.IsChecked = settings.StartWithWindows;
            startWithWindows.IsEnabled = model.WindowsStartupAvailable;
            foreach (var row in bindings.Children.OfType<DockPanel>())
                if (row.Tag is TextBlock { Tag: GlobalAction action } text)
                    text.Text = StudioShellViewModel.GlobalActionLabel(action) + ": " + model.GlobalBindingText(action);
            status.Text = string.Join("\n", new[] { model.SettingsStatus, model.MasterGainError, model.PreferredMonitorError,
                model.SettingsBindingStatus, model.WindowsStartupStatus }.Where(s => !string.IsNullOrEmpty(s)));
        }
        finally { projecting = false; }
    }

    private void Row(string? label, params UIElement[] controls)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        if (label is not null)
        {
            var text = new TextBlock { MinWidth = 200, VerticalAlignment = VerticalAlignment.Center };
            Loc.Bind(text, TextBlock.TextProperty, label);
            row.Children.Add(text);
        }
        foreach (var control in controls) row.Children.Add(control);
        body.Children.Add(row);
    }

    private static Button Button(string text, Func<Task> action)
    {
        var button = new Button { Content = text, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(10, 3, 10, 3) };
        button.Click += (_, _) => _ = action();
        return button;
    }
}
