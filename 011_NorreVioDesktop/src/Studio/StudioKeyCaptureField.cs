using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using NorreVio.Core.Domain;
using NorreVio.Localization.Wpf;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// One shortcut cell of the workspace: the key button shows the committed shortcut and starts a
/// capture, the cancel button ends a capture in progress, and the clear button is handed to the
/// view that owns the row.
/// </summary>
public sealed class StudioKeyCaptureField : StackPanel
{
    private readonly Func<object?> committedValue;
    private readonly Func<bool> ownsFocus;
    private readonly TextBlock keyText = new() { TextTrimming = TextTrimming.CharacterEllipsis };
    private bool capturing;

    public StudioKeyCaptureField(object label, string keyId, string clearId, string cancelId,
        Func<object?> committedValue, Action capture, Action cancel, Func<bool> ownsFocus)
    {
        this.committedValue = committedValue;
        this.ownsFocus = ownsFocus;
        Orientation = Orientation.Horizontal;
        KeyButton = Button(keyId, keyText, label);
        KeyButton.MinWidth = 120;
        KeyButton.HorizontalContentAlignment = HorizontalAlignment.Left;
        KeyButton.Click += (_, _) => capture();
        CancelButton = Button(cancelId, WorkspaceText.T("Binding.Cancel"), WorkspaceText.T("Binding.Cancel"));
        CancelButton.Visibility = Visibility.Collapsed;
        CancelButton.Click += (_, _) => cancel();
        ClearButton = Button(clearId, WorkspaceText.T("Operation.ClearBinding"), WorkspaceText.T("Binding.ClearOne"));
        Loc.BindValue(ClearButton, ToolTipProperty, WorkspaceText.T("Binding.ClearOne"));
        KeyButton.LostKeyboardFocus += (_, _) => Show();
    }

    internal Button KeyButton { get; }
    internal Button CancelButton { get; }
    internal Button ClearButton { get; }

    /// <summary>Shows the committed shortcut, or the capture prompt while this cell captures.</summary>
    internal void Project(Binding? value, bool capture, bool editable, double scale)
    {
        capturing = capture;
        KeyButton.IsEnabled = editable || capture;
        ClearButton.IsEnabled = editable && value is not null && !capture;
        CancelButton.Visibility = capture ? Visibility.Visible : Visibility.Collapsed;
        KeyButton.MinWidth = 120 * scale;
        Show();
    }

    private void Show()
    {
        // The prompt stays only while the capture owns the key button.
        var prompt = capturing && ownsFocus();
        Loc.BindValue(keyText, TextBlock.TextProperty,
            prompt ? WorkspaceText.T("Binding.CaptureCombination") : committedValue() ?? "");
    }

    private Button Button(string id, object content, object name)
    {
        var text = content as TextBlock ?? new TextBlock();
        if (content is not TextBlock) Loc.BindValue(text, TextBlock.TextProperty, content);
        var button = new Button { Content = text, Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 4, 0) };
        button.SetResourceReference(StyleProperty, "Studio.CompactButton");
        AutomationProperties.SetAutomationId(button, id);
        Loc.BindValue(button, AutomationProperties.NameProperty, name);
        Children.Add(button);
        return button;
    }
}
