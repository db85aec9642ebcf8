/*
 * Runs the three modal beta-access windows, all built in code on one shared frame: a key-entry
 * dialog, a request-link dialog and an unreachable-server dialog. Small helpers append localized
 * text, a status line, buttons and the request hyperlink to the frame's body panel in the order
 * they are called. Key and Unreachable block in ShowDialog and return a BetaAccessResult that
 * their button handlers overwrite before closing. While an async check is in flight, a busy flag
 * disables the controls and cancels any attempt to close. Open is the path to the browser for both
 * the hyperlink and the Open Link button, and two static hooks let tests watch rendered windows
 * and catch link opens.
 */
using NorreVio.Core;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// Own owned modal windows, not a shared message library. Accessible end to end:
/// the key field is the initial focus, every control has an automation name and
/// id, the status line warns through the warning style, and the request link is
/// a real hyperlink with a name that says where it goes.
/// </summary>
internal static class BetaAccessDialogs
{
    /// <summary>Tests observe a dialog once it is realized without showing anything.</summary>
    internal static Action<Window>? ShownForTests;

    /// <summary>
    /// When set, this receives each HTTPS link that Open would otherwise hand to the shell, and no
    /// process is started.
    /// </summary>
    internal static Action<Uri>? OpenForTests;

    /// <summary>
    /// Builds a fixed-width window whose height follows its content, centred on its owner. It
    /// returns the window together with the body panel that every later helper appends to, top to
    /// bottom.
    /// </summary>
    private static (Window Window, StackPanel Body) Frame(string automationId)
    {
        var window = new Window
        {
            Width = 540,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        Loc.Bind(window, Window.TitleProperty, "BetaAccess.Title");
        Loc.BindLanguage(window, true);
        // The Studio dictionary is merged before the resource references below, so keys such as
        // Studio.Window and Studio.Text resolve from it.
        window.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("/NorreVio.Desktop;component/Studio/Resources/Studio.xaml", UriKind.Relative)
        });
        StudioSecondaryWindow.Apply(window, askBeforeClose: false);
        window.SetResourceReference(Control.BackgroundProperty, "Studio.Window");
        window.SetResourceReference(Control.ForegroundProperty, "Studio.Text");
        AutomationProperties.SetAutomationId(window, automationId);

        var body = new StackPanel { Margin = new Thickness(24, 20, 24, 22) };
        window.Content = body;

        // The hook is copied into a local, so the handler calls the hook that was set when this
        // window was built, even if the field changes later.
        var shown = ShownForTests;
        if (shown is not null)
        {
            // ContentRendered fires after layout and the first render, so a test receives a
            // realized window.
            window.ContentRendered += (_, _) => shown(window);
        }

        return (window, body);
    }

    /// <summary>
    /// Adds a wrapping, localized line to the owner. Headings are semibold at the section size, and
    /// the bottom margin defaults to 10.
    /// </summary>
    private static TextBlock Text(StackPanel owner, string key, bool heading = false, double bottom = 10)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, bottom) };
        if (heading)
        {
            text.FontWeight = FontWeights.SemiBold;
            text.SetResourceReference(TextBlock.FontSizeProperty, "Studio.SectionSize");
        }

        Loc.Bind(text, TextBlock.TextProperty, key);
        owner.Children.Add(text);
        return text;
    }

    private static TextBlock Status(StackPanel owner)
    {
        // The status line starts collapsed and takes no space until Show gives it a key.
        var status = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
            Visibility = Visibility.Collapsed
        };
        status.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Warning");
        // A polite live region lets screen readers pick up text changes without interrupting the
        // user.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        owner.Children.Add(status);
        return status;
    }

    /// <summary>
    /// A null key hides the line. Any other key rebinds the text, makes the line visible and
    /// announces it.
    /// </summary>
    private static void Show(TextBlock status, string? key, bool warning = true)
    {
        if (key is null)
        {
            status.Visibility = Visibility.Collapsed;
            return;
        }

        // Warnings use the warning brush, while progress text such as the Checking messages passes
        // warning false and gets the secondary brush.
        status.SetResourceReference(TextBlock.ForegroundProperty, warning ? "Studio.Warning" : "Studio.Secondary");
        Loc.Bind(status, TextBlock.TextProperty, key);
        status.Visibility = Visibility.Visible;
        StudioAccessibility.Announce(status);
    }

    private static Button Button(Panel owner, string key, string automationId, bool primary)
    {
        // The left margin of 10 spaces the buttons apart inside the right-aligned row.
        var button = new Button { Margin = new Thickness(10, 0, 0, 0), MinWidth = 120 };
        Loc.Bind(button, ContentControl.ContentProperty, key);
        button.SetResourceReference(FrameworkElement.StyleProperty, primary ? "Studio.Primary" : "Studio.CompactButton");
        AutomationProperties.SetAutomationId(button, automationId);
        owner.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Buttons appear left to right in the order they are added, so each dialog adds its default
    /// action last to place it rightmost.
    /// </summary>
    private static WrapPanel Buttons(StackPanel body)
    {
        var panel = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        body.Children.Add(panel);
        return panel;
    }

    private static void Link(StackPanel body, Uri link)
    {
        var line = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) };
        // The visible text is the full absolute URI, while the accessible name comes from a
        // separate localized key.
        var hyperlink = new Hyperlink(new Run(link.AbsoluteUri)) { NavigateUri = link };
        hyperlink.SetResourceReference(TextElement.ForegroundProperty, "Studio.Accent");
        Loc.Bind(hyperlink, AutomationProperties.NameProperty, "BetaAccess.Link.Accessible");
        AutomationProperties.SetAutomationId(hyperlink, "BetaAccessRequestLink");
        // Navigation goes through Open, so the HTTPS check and the test hook apply, and Handled
        // stops WPF from navigating on its own.
        hyperlink.RequestNavigate += (_, e) =>
        {
            Open(e.Uri);
            e.Handled = true;
        };
        line.Inlines.Add(hyperlink);
        body.Children.Add(line);
    }

    /// <summary>
    /// Opens the request page in the user's browser. Only HTTPS links are opened.
    /// </summary>
    internal static void Open(Uri link)
    {
        // A link of any other scheme, for example http, is ignored without any message.
        if (link.Scheme != Uri.UriSchemeHttps)
        {
            return;
        }

        var test = OpenForTests;
        if (test is not null)
        {
            test(link);
            return;
        }

        try
        {
            // UseShellExecute passes the URL to the system's default handler. The returned
            // Process, which can be null, is disposed at once because nothing tracks it.
            Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Only the exception's type name is logged, such as Win32Exception when no handler is
            // registered.
            Trace.TraceWarning("BetaAccess:open-link:{0}", exception.GetType().Name);
        }
    }

    /// <summary>
    /// Collects a key the server will accept. An empty field shows a warning;
    /// any other unsuccessful answer keeps the dialog open with the server's own
    /// reason wording and lets the user retype. The dialog closes on Granted or
    /// Unavailable.
    /// </summary>
    internal static BetaAccessResult Key(
        BetaAccessReason reason,
        Uri link,
        Func<string, Task<BetaAccessResult>> submit)
    {
        // The automation id passed to Frame lets UI tests find this window.
        var (window, body) = Frame("BetaAccessKeyDialog");

        // Any reason other than Expired or NoLongerValid, including None and InvalidKey, gets the
        // first-run heading.
        Text(body, reason switch
        {
            BetaAccessReason.Expired => "BetaAccess.Key.Heading.Expired",
            BetaAccessReason.NoLongerValid => "BetaAccess.Key.Heading.NoLongerValid",
            _ => "BetaAccess.Key.Heading.FirstRun",
        }, heading: true);

        var newKey = reason is BetaAccessReason.Expired or BetaAccessReason.NoLongerValid;
        Text(body, newKey ? "BetaAccess.Key.Explanation.NewKey" : "BetaAccess.Key.Explanation.FirstRun", bottom: 16);

        var label = Text(body, "BetaAccess.Key.Label", bottom: 4);
        label.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Secondary");

        // MaxLength caps the input at 200 characters. LeftToRight keeps the key field
        // left-to-right even when the window's language flows right-to-left.
        var input = new TextBox { MaxLength = 200, Margin = new Thickness(0, 0, 0, 10), Padding = new Thickness(8, 6, 8, 6), FlowDirection = FlowDirection.LeftToRight };
        // Using typeof(TextBox) as the key picks up the implicit TextBox style from the merged
        // Studio resources.
        input.SetResourceReference(FrameworkElement.StyleProperty, typeof(TextBox));
        Loc.Bind(input, AutomationProperties.NameProperty, "BetaAccess.Key.Label");
        AutomationProperties.SetAutomationId(input, "BetaKeyInput");
        AutomationProperties.SetLabeledBy(input, label);
        body.Children.Add(input);

        var status = Status(body);
        AutomationProperties.SetAutomationId(status, "BetaKeyStatus");
        // When the dialog opens after a rejection, the reason is shown straight away; for other
        // reasons the status stays hidden.
        if (reason is BetaAccessReason.InvalidKey or BetaAccessReason.KeyFormat
            or BetaAccessReason.OtherTester)
        {
            Show(status, Message(reason));
        }

        Text(body, "BetaAccess.Key.RequestPrompt", bottom: 2);

        Link(body, link);

        var row = Buttons(body);
        var noKey = Button(row, "BetaAccess.Key.NoKey", "BetaKeyNoKey", primary: false);
        var proceed = Button(row, "BetaAccess.Key.Continue", "BetaKeyContinue", primary: true);
        proceed.IsDefault = true;

        // This initial value is returned if the window closes without either button setting an
        // answer.
        var outcome = BetaAccessResult.Key(BetaAccessReason.None);
        var busy = false;

        noKey.Click += (_, _) =>
        {
            // Declining is reported with the InvalidKey reason, which the caller can tell apart
            // from the initial None.
            outcome = BetaAccessResult.Key(BetaAccessReason.InvalidKey);
            window.Close();
        };

        proceed.Click += async (_, _) =>
        {
            // The busy flag drops extra clicks while a submission is still awaiting, so only one
            // check runs at a time.
            if (busy)
            {
                return;
            }

            // Whitespace-only input such as "   " trims to length 0 and never reaches the server.
            // A non-empty key is submitted exactly as typed, untrimmed.
            if (input.Text.Trim().Length == 0)
            {
                Show(status, "BetaAccess.Key.Empty");
                input.Focus();
                return;
            }

            busy = true;
            // Every control stays disabled until the answer arrives, and the Closing handler below
            // refuses to close while busy.
            input.IsEnabled = proceed.IsEnabled = noKey.IsEnabled = false;
            Show(status, "BetaAccess.Key.Checking", warning: false);
            // The await resumes on the WPF dispatcher, so the controls can be updated directly
            // afterwards.
            var answer = await submit(input.Text);
            busy = false;
            input.IsEnabled = proceed.IsEnabled = noKey.IsEnabled = true;

            // Only Granted or Unavailable ends the dialog. Every other answer keeps it open so the
            // user can try again.
            if (answer.State is BetaAccessState.Granted or BetaAccessState.Unavailable)
            {
                outcome = answer;
                window.Close();
                return;
            }

            // An Unreachable answer shows the generic server message; any other answer maps its
            // reason through Message. The text is then reselected so the user can retype over it.
            Show(status, answer.State == BetaAccessState.Unreachable ? "BetaAccess.Server.Unreachable" : Message(answer.Reason));
            input.Focus();
            input.SelectAll();
        };

        window.Closing += (_, e) => e.Cancel = busy;

        window.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter && !busy)
            {
                window.Close();
            }
        };

        window.Loaded += (_, _) => input.Focus();

        // ShowDialog blocks until the window closes, so outcome holds whatever the last handler
        // stored.
        window.ShowDialog();
        return outcome;
    }

    /// <summary>
    /// Maps a rejection reason to a status key. Reasons not listed, including InvalidKey, fall back
    /// to the generic invalid-key text.
    /// </summary>
    private static string Message(BetaAccessReason reason) =>
        reason switch
        {
            BetaAccessReason.KeyFormat => "BetaAccess.Key.Format",
            BetaAccessReason.OtherTester => "BetaAccess.Key.OtherTester",
            BetaAccessReason.Expired => "BetaAccess.Key.Heading.Expired",
            BetaAccessReason.NoLongerValid => "BetaAccess.Key.Heading.NoLongerValid",
            _ => "BetaAccess.Key.Invalid",
        };

    /// <summary>Shows where a beta key can be requested.</summary>
    internal static void Request(Uri link)
    {
        // This dialog only shows information and returns nothing.
        var (window, body) = Frame("BetaAccessRequestDialog");

        Text(body, "BetaAccess.Request.Heading", heading: true);
        Text(body, "BetaAccess.Request.Body", bottom: 2);

        Link(body, link);

        Text(body, "BetaAccess.Request.Closing", bottom: 6);

        var row = Buttons(body);
        var open = Button(row, "BetaAccess.Request.OpenLink", "BetaAccessOpenLink", primary: false);
        var close = Button(row, "BetaAccess.Close", "BetaAccessClose", primary: true);
        // Making Close both the default and the cancel button means Enter and Escape each dismiss
        // the dialog.
        close.IsDefault = true;
        close.IsCancel = true;

        // The page is opened first, then the dialog closes.
        open.Click += (_, _) =>
        {
            Open(link);
            window.Close();
        };
        close.Click += (_, _) => window.Close();

        // Nothing here changes state, so closing - including the close button -
        // simply dismisses it.
        window.ShowDialog();
    }

    /// <summary>Lets the user retry a server that could not be reached.</summary>
    internal static BetaAccessResult Unreachable(Func<Task<BetaAccessResult>> retry, string? technical = null)
    {
        // The technical text, when present, appears in a copyable diagnostic area.
        var (window, body) = Frame("BetaAccessUnreachableDialog");

        Text(body, "BetaAccess.Unreachable.Heading", heading: true);
        Text(body, "BetaAccess.Unreachable.Body", bottom: 12);

        var status = Status(body);
        AutomationProperties.SetAutomationId(status, "BetaAccessUnreachableStatus");

        // The details area is built only when the technical text is non-blank, and the Copy button
        // exists only in that case.
        DiagnosticDetailsArea? details = null;
        if (!string.IsNullOrWhiteSpace(technical))
        {
            details = new DiagnosticDetailsArea(technical);
            details.Box.Margin = new Thickness(0, 0, 0, 6);
            body.Children.Add(details.Label);
            body.Children.Add(details.Box);
        }

        var row = Buttons(body);
        if (details is not null)
        {
            // The Copy button is restyled to match the compact buttons and added first, so it sits
            // leftmost in the row.
            details.Copy.Margin = new Thickness(10, 0, 0, 0);
            details.Copy.MinWidth = 120;
            details.Copy.SetResourceReference(FrameworkElement.StyleProperty, "Studio.CompactButton");
            row.Children.Add(details.Copy);
        }

        // Close is secondary: the user repairs the cause out of band (turn the
        // network or "Sharing this device's internet" back on), so silently
        // proceeding past reporting is offered, not encouraged, and never the
        // default action.
        var close = Button(row, "BetaAccess.Close", "BetaAccessClose", primary: false);
        // Retry is the default, so Enter triggers it through the IsDefault behaviour.
        var again = Button(row, "BetaAccess.Unreachable.Retry", "BetaAccessRetry", primary: true);
        again.IsDefault = true;

        // Closing without a successful Retry leaves access unavailable.
        BetaAccessResult outcome = new(BetaAccessState.Unavailable, BetaAccessReason.Unreachable);
        // Shares the same single-check busy rule as the key dialog.
        var busy = false;

        close.Click += (_, _) => window.Close();

        again.Click += async (_, _) =>
        {
            if (busy)
            {
                return;
            }

            busy = true;
            again.IsEnabled = close.IsEnabled = false;
            Show(status, "BetaAccess.Unreachable.Checking", warning: false);
            var answer = await retry();
            busy = false;
            again.IsEnabled = close.IsEnabled = true;

            // Any state other than Unreachable, including Action or Unavailable, ends the dialog,
            // and that answer is returned.
            if (answer.State is not BetaAccessState.Unreachable)
            {
                outcome = answer;
                window.Close();
                return;
            }

            // Surface the fresh reason the retry produced: the same outage
            // usually, but a new wording or failure kind is exactly what a
            // support report needs, and is not recoverable after this window.
            if (details is not null && answer.Error is not null)
            {
                // The details are refreshed only when the area exists. A dialog opened without
                // technical text never shows a later error.
                details.Set(DiagnosticDetail.Describe(answer.Error));
            }

            Show(status, "BetaAccess.Unreachable.Still");
        };

        // The window cannot close while a retry is pending.
        window.Closing += (_, e) => e.Cancel = busy;

        window.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter && !busy)
            {
                window.Close();
            }
        };

        window.ShowDialog();
        return outcome;
    }
}
