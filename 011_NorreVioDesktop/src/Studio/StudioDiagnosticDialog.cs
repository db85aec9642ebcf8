/*
 * Builds and shows a modal diagnostic window with a localized title and explanation and, when
 * technical text is present, a read-only details box with a copy button. The startup path first
 * applies the startup language and then uses the same Show path. DiagnosticDetail formats
 * exception chains and installer failures into that technical text. RecordCapturingWriter supplies
 * the installer's recent console records: it forwards every write to an inner writer and splits
 * the text into line records. ShownForTests receives the window once its content renders, and
 * CopyText is the replaceable clipboard call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using NorreVio.Core.Application;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;

namespace NorreVio.Desktop.Studio;

internal static class StudioDiagnosticDialog
{
    /// <summary>
    /// Box text longer than this is cut to its first 6000 characters plus an ellipsis, but Copy
    /// still copies the full text.
    /// </summary>
    internal const int DisplayLimit = 6000;

    internal static Action<Window>? ShownForTests;

    internal static async System.Threading.Tasks.Task ShowStartupAsync(string titleKey, string explanationKey, string technical, string[] arguments)
    {
        // The language step completes before Show runs, and Show then blocks in ShowDialog until
        // the window closes.
        await StudioStartupLanguage.ApplyAsync(arguments, AppContext.BaseDirectory);
        Show(new LocalizedMessage(titleKey), new LocalizedMessage(explanationKey), technical);
    }

    public static void Show(object title, object explanation, string technical, Window? owner = null)
    {
        // With no owner, the window appears in the taskbar and centers on the screen; with an
        // owner, it centers on that owner. Height follows the content, up to the work area height.
        var window = new Window
        {
            Owner = owner, Width = 580,
            MaxHeight = SystemParameters.WorkArea.Height,
            SizeToContent = SizeToContent.Height,
            ShowInTaskbar = owner is null,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
        };
        Loc.BindValue(window, Window.TitleProperty, title);
        Loc.BindLanguage(window, true);
        // Supplies the Studio.* resources that the resource references below, and those in
        // DiagnosticDetailsArea, look up.
        window.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("/NorreVio.Desktop;component/Studio/Resources/Studio.xaml", UriKind.Relative)
        });
        StudioSecondaryWindow.Apply(window, maximizable: false);
        window.SetResourceReference(Control.BackgroundProperty, "Studio.Window");
        window.SetResourceReference(Control.ForegroundProperty, "Studio.Text");

        var panel = new StackPanel { Margin = new Thickness(22) };
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) };
        Loc.BindValue(message, TextBlock.TextProperty, explanation);
        panel.Children.Add(message);

        // IsCancel lets Escape activate this button in the modal dialog; the KeyDown handler below
        // also closes the window on Escape.
        var close = new Button { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0), IsCancel = true };
        Loc.Bind(close, ContentControl.ContentProperty, "Window.Close");
        AutomationProperties.SetAutomationId(close, "DiagnosticClose");
        close.Click += (_, _) => window.Close();
        // Empty or whitespace-only technical text leaves just the message and Close. Otherwise
        // Copy sits left of Close in a right-aligned footer under the label and box.
        if (string.IsNullOrWhiteSpace(technical))
        {
            panel.Children.Add(close);
        }
        else
        {
            var details = new DiagnosticDetailsArea(technical);
            details.Copy.Margin = new Thickness(0, 14, 10, 0);
            var footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            footer.Children.Add(details.Copy);
            footer.Children.Add(close);
            panel.Children.Add(details.Label);
            panel.Children.Add(details.Box);
            panel.Children.Add(footer);
        }
        window.Content = panel;
        window.KeyDown += (_, e) => { if (e.Key == Key.Escape) window.Close(); };
        // The hook is attached only if it was set before Show. It fires on ContentRendered, while
        // ShowDialog is still blocking.
        if (ShownForTests is { } shown)
        {
            window.ContentRendered += (_, _) => shown(window);
        }
        window.ShowDialog();
    }

    /// <summary>
    /// Every clipboard write goes through this delegate; CopyDetails catches the ExternalException
    /// that Clipboard.SetText can throw.
    /// </summary>
    internal static Action<string> CopyText = text => Clipboard.SetText(text);
}

/// <summary>
/// Keeps the full technical text apart from the box text, which may be truncated. The caller places
/// Label, Box and Copy in its own layout.
/// </summary>
internal sealed class DiagnosticDetailsArea
{
    internal TextBlock Label { get; } = new() { Margin = new Thickness(0, 4, 0, 6) };
    internal TextBox Box { get; } = new()
    {
        IsReadOnly = true, IsReadOnlyCaretVisible = true, TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 160, Padding = new(6, 4, 6, 4),
        FontFamily = new("Consolas, Courier New"), FlowDirection = FlowDirection.LeftToRight
    };
    internal Button Copy { get; } = new();
    private string technical = "";
    /// <summary>
    /// Called when the clipboard write throws, before the box is refilled and selected.
    /// </summary>
    internal Action? CopyFailed { get; set; }

    internal DiagnosticDetailsArea(string technical)
    {
        Label.SetResourceReference(TextBlock.FontSizeProperty, "Studio.SmallSize");
        Label.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Secondary");
        Loc.Bind(Label, TextBlock.TextProperty, "Diagnostics.TechnicalDetails");
        AutomationProperties.SetAutomationId(Box, "DiagnosticTechnicalDetails");
        AutomationProperties.SetLabeledBy(Box, Label);
        AutomationProperties.SetAutomationId(Copy, "DiagnosticCopyDetails");
        AutomationProperties.SetLiveSetting(Copy, AutomationLiveSetting.Polite);
        Copy.Click += (_, _) => CopyDetails();
        Set(technical);
    }

    /// <summary>
    /// Rebinding the button resets a previous "Copied" label for new text. For example, a
    /// 7000-character text shows its first 6000 characters plus "…".
    /// </summary>
    internal void Set(string text)
    {
        technical = text;
        Box.Text = text.Length <= StudioDiagnosticDialog.DisplayLimit ? text
            : text[..StudioDiagnosticDialog.DisplayLimit] + "…";
        Loc.Bind(Copy, ContentControl.ContentProperty, "Diagnostics.CopyDetails");
    }

    /// <summary>
    /// On success, the button reads Copied and is announced through its polite live setting. On
    /// ExternalException or InvalidOperationException, the label is restored, and the box shows the
    /// untruncated text, focused and fully selected for manual copying. Other exceptions propagate.
    /// </summary>
    private void CopyDetails()
    {
        try
        {
            StudioDiagnosticDialog.CopyText(technical);
            Loc.Bind(Copy, ContentControl.ContentProperty, "Diagnostics.Copied");
            StudioAccessibility.Announce(Copy);
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.ExternalException or InvalidOperationException)
        {
            Loc.Bind(Copy, ContentControl.ContentProperty, "Diagnostics.CopyDetails");
            CopyFailed?.Invoke();
            Box.Text = technical;
            Box.Focus();
            Box.SelectAll();
        }
    }
}

internal static class DiagnosticDetail
{
    /// <summary>
    /// Walks the InnerException chain outermost first, at most four levels. Reporting API errors
    /// show their HTTP status and code; other errors show HResult as eight hex digits. The entries
    /// are joined by a newline and "  ← ", and null gives "".
    /// </summary>
    internal static string Describe(Exception? error)
    {
        if (error is null) return "";
        var causes = new List<string>();
        for (var current = error; current is not null && causes.Count < 4; current = current.InnerException)
        {
            causes.Add(current is Reporting.Client.ReportingApiException api
                ? $"{current.GetType().Name} HTTP {api.Status} {api.Code}: {current.Message}"
                : $"{current.GetType().Name} (0x{current.HResult:X8}): {current.Message}");
        }
        return string.Join("\n  ← ", causes);
    }

    // Rebuilds an installer step's failure from the last complete records taken from the
    // bounded console, followed by the log path, marked when the log was not created.
    internal static string InstallerStep(string log, bool logCreated, IReadOnlyList<string> records, Exception? failure, int recordCount = 8, int linesPerRecord = 3)
    {
        // For example, with 12 records and the defaults, records 5 to 12 are kept. A five-line
        // record shows its first three lines and then "\n  …".
        var parts = new List<string>();
        if (failure is not null) parts.Add(Describe(failure));
        foreach (var record in records.TakeLast(recordCount))
        {
            var lines = record.Replace("\r\n", "\n").Split('\n');
            parts.Add(string.Join("\n", lines.Take(linesPerRecord)) + (lines.Length > linesPerRecord ? "\n  …" : ""));
        }
        parts.Add(logCreated ? log : log + " (not created)");
        return string.Join("\n", parts);
    }
}

// Keeps complete console entries, never independent chunks, bounded in count and length.
internal sealed class RecordCapturingWriter(System.IO.TextWriter inner, int keep = 24, int maximumRecordLength = 4000) : System.IO.TextWriter
{
    /// <summary>
    /// Completed lines, oldest first, at most keep of them; pending holds the unfinished line.
    /// </summary>
    private readonly Queue<string> records = new();
    private readonly System.Text.StringBuilder pending = new();
    /// <summary>
    /// A snapshot copy that excludes the unfinished pending line.
    /// </summary>
    internal IReadOnlyList<string> Records => records.ToArray();
    public override System.Text.Encoding Encoding => inner.Encoding;
    /// <summary>
    /// Line breaks inside value stay within this single record, unlike Write, which splits on them.
    /// </summary>
    public override void WriteLine(string? value)
    {
        inner.WriteLine(value);
        Append(value ?? "");
        EndRecord();
    }
    public override void WriteLine()
    {
        inner.WriteLine();
        EndRecord();
    }
    /// <summary>
    /// Splits on '\n' and drops '\r', so "a\r\nb" yields the record "a" and leaves "b" pending.
    /// </summary>
    public override void Write(string? value)
    {
        inner.Write(value);
        foreach (var ch in value ?? "") Character(ch);
    }
    public override void Write(char value)
    {
        inner.Write(value);
        Character(value);
    }
    public override void Flush() => inner.Flush();
    private void Character(char c)
    {
        if (c == '\n') EndRecord();
        else if (c != '\r') Append(c.ToString());
    }
    /// <summary>
    /// Text past maximumRecordLength is dropped; for example, with 3990 characters pending and 20
    /// appended, 10 are kept.
    /// </summary>
    private void Append(string value)
    {
        var remaining = maximumRecordLength - pending.Length;
        if (remaining > 0) pending.Append(value.Length <= remaining ? value : value[..remaining]);
    }
    /// <summary>
    /// Empty pending text is still enqueued, so blank lines become empty records; beyond keep, the
    /// oldest records are discarded.
    /// </summary>
    private void EndRecord()
    {
        records.Enqueue(pending.ToString());
        pending.Clear();
        while (records.Count > keep) records.Dequeue();
    }
}
