/*
 * Base window for the Community dialogs. Subclasses add content to Body in order with Text, Plain
 * and Field, call Finish to append progress, status and the button row, and fill that row with
 * Button. Lifetime cancels the dialog's running work: a close attempt while Busy cancels it and
 * keeps the window open, and Closed cancels it in every case. Show, Report, ConnectAsync and
 * Failed all report through the shared Status line and Progress bar.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using NorreVio.Localization.Wpf;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// The plain frame the Community and publication dialogs share: a titled window sized to its content,
/// the Studio and reporting resources, a body stack, a polite status line and a right-aligned button row.
/// </summary>
internal abstract class CommunityDialog : Window
{
    protected readonly StackPanel Body = new() { Margin = new Thickness(24, 20, 24, 22) };
    protected readonly TextBlock Status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8), Visibility = Visibility.Collapsed };
    protected readonly ProgressBar Progress = new() { Height = 5, Minimum = 0, Maximum = 100, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 4) };
    protected readonly WrapPanel Buttons = new() { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// Token source passed to the network calls of subclasses. It is cancelled by a close attempt
    /// during an operation, and again on Closed.
    /// </summary>
    protected readonly CancellationTokenSource Lifetime = new();
    /// <summary>
    /// Set by subclasses while an operation runs, and read by the Closing handler.
    /// </summary>
    protected bool Busy;

    protected CommunityDialog(string automationId, string titleKey, params object[] titleArguments)
    {
        Width = 560;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("/NorreVio.Desktop;component/Studio/Resources/Reporting.xaml", UriKind.Relative)
        });
        SetResourceReference(BackgroundProperty, "Studio.Window");
        SetResourceReference(ForegroundProperty, "Studio.Text");
        Loc.Bind(this, TitleProperty, titleKey, titleArguments);
        Loc.BindLanguage(this, true);
        AutomationProperties.SetAutomationId(this, automationId);
        AutomationProperties.SetLiveSetting(Status, AutomationLiveSetting.Polite);
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = Body };
        // First close while Busy: Cancel cancels Lifetime and returns true, so the close is
        // refused. A later attempt, or any attempt while not Busy, closes the window.
        Closing += (_, e) => e.Cancel = Busy && !Lifetime.IsCancellationRequested && Cancel();
        Closed += (_, _) => Lifetime.Cancel();
    }

    /// <summary>Stops the running operation; the window closes when it has stopped.</summary>
    private bool Cancel()
    {
        Lifetime.Cancel();
        return true;
    }

    /// <summary>
    /// Appends a wrapping line bound through Loc to the key and arguments, and returns it.
    /// </summary>
    protected TextBlock Text(string key, params object[] arguments)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
        Loc.Bind(text, TextBlock.TextProperty, key, arguments);
        Body.Children.Add(text);
        return text;
    }

    protected TextBlock Plain(string value, bool heading = false)
    {
        // Shows the text as given, without localization. Headings get a 6 bottom margin instead of
        // 10, semibold weight and the Studio section size.
        var text = new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, heading ? 6 : 10) };
        if (heading)
        {
            text.FontWeight = FontWeights.SemiBold;
            text.SetResourceReference(TextBlock.FontSizeProperty, "Studio.SectionSize");
        }
        Body.Children.Add(text);
        return text;
    }

    /// <summary>
    /// The input is named for automation in two ways: its Name is bound to the label key, and
    /// LabeledBy points at the visible label.
    /// </summary>
    protected T Field<T>(string labelKey, T input, string automationId) where T : Control
    {
        var label = new TextBlock { Margin = new Thickness(0, 4, 0, 4) };
        label.SetResourceReference(TextBlock.ForegroundProperty, "Report.Muted");
        Loc.Bind(label, TextBlock.TextProperty, labelKey);
        input.Margin = new Thickness(0, 0, 0, 8);
        Loc.Bind(input, AutomationProperties.NameProperty, labelKey);
        AutomationProperties.SetAutomationId(input, automationId);
        AutomationProperties.SetLabeledBy(input, label);
        Body.Children.Add(label);
        Body.Children.Add(input);
        return input;
    }

    protected Button Button(string key, string automationId, bool primary)
    {
        // Buttons appear in the row in the order they are created. The primary flag picks the
        // Report.PrimaryButton style over Report.Button.
        var button = new Button { Margin = new Thickness(10, 0, 0, 0), MinWidth = 120 };
        Loc.Bind(button, ContentControl.ContentProperty, key);
        button.SetResourceReference(StyleProperty, primary ? "Report.PrimaryButton" : "Report.Button");
        AutomationProperties.SetAutomationId(button, automationId);
        Buttons.Children.Add(button);
        return button;
    }

    /// <summary>Adds the status line, progress and buttons after the dialog's own content.</summary>
    protected void Finish()
    {
        Body.Children.Add(Progress);
        Body.Children.Add(Status);
        Body.Children.Add(Buttons);
    }

    protected void Show(string key, params object[] arguments)
    {
        // Rebinds the status line to a new key and makes it visible; the polite live setting lets
        // screen readers announce the change.
        Loc.Bind(Status, TextBlock.TextProperty, key, arguments);
        Status.Visibility = Visibility.Visible;
    }

    protected void Show(object display)
    {
        Status.BindValue(TextBlock.TextProperty, display);
        Status.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// With a known total the bar shows a percentage clamped to 0..100, so 512 of 2048 bytes gives
    /// 25. A total of zero or less switches to indeterminate and leaves Value unchanged.
    /// </summary>
    protected void Report(long done, long total)
    {
        Progress.Visibility = Visibility.Visible;
        Progress.IsIndeterminate = total <= 0;
        if (total > 0)
            Progress.Value = Math.Clamp(100.0 * done / total, 0, 100);
    }

    /// <summary>The Community client, or null with the reason shown.</summary>
    protected async Task<NorreVio.Reporting.Client.CommunityClient?> ConnectAsync(StudioShellViewModel model)
    {
        var client = await model.Community.ConnectAsync(Lifetime.Token);
        // A missing client shows a message chosen by access state; any state other than
        // NotAuthorized or NotConfigured shows Community.Unavailable.
        if (client is null)
            Show(model.Community.Access switch
            {
                CommunityAccessState.NotAuthorized => "Community.NotAuthorized",
                CommunityAccessState.NotConfigured => "Community.NotConfigured",
                _ => "Community.Unavailable",
            });
        return client;
    }

    protected void Failed(StudioShellViewModel model, Exception exception)
    {
        // The failure is recorded on the Community state before its description appears in the
        // status line.
        model.Community.RecordFailure(exception);
        Show("Community.Failed", StudioCommunity.Describe(exception));
    }
}
