using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using NorreVio.Core.Contracts;
using NorreVio.Localization.Wpf;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// Asked at exit when the settings file was changed outside this NorreVio: the user keeps this session's
/// settings (Local) or adopts the saved ones (Remote). Closing without a choice leaves <see cref="Choice"/> null.
/// </summary>
public sealed class StudioSettingsConflictDialog : Window
{
    public SettingsConflictChoice? Choice { get; private set; }

    public StudioSettingsConflictDialog()
    {
        Width = 500;
        SizeToContent = SizeToContent.Height;
        StudioSecondaryWindow.Apply(this, maximizable: false);
        Loc.BindLanguage(this, true);
        Loc.Bind(this, TitleProperty, "Settings.Conflict.Title");
        AutomationProperties.SetAutomationId(this, "SettingsConflictDialog");
        var panel = new StackPanel { Margin = new Thickness(22) };
        var explanation = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 18) };
        Loc.Bind(explanation, TextBlock.TextProperty, "Settings.Conflict.Explanation");
        panel.Children.Add(explanation);
        var row = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        row.Children.Add(Action("Settings.Conflict.Later", "SettingsConflictLater", null));
        row.Children.Add(Action("Settings.Conflict.UseSaved", "SettingsConflictUseSaved", SettingsConflictChoice.Remote));
        row.Children.Add(Action("Settings.Conflict.KeepCurrent", "SettingsConflictKeepCurrent", SettingsConflictChoice.Local));
        panel.Children.Add(row);
        Content = panel;
    }

    private Button Action(string key, string id, SettingsConflictChoice? choice)
    {
        var button = new Button { Margin = new Thickness(10, 0, 0, 0), IsCancel = choice is null };
        Loc.Bind(button, ContentControl.ContentProperty, key);
        button.SetResourceReference(StyleProperty, "Studio.CompactButton");
        AutomationProperties.SetAutomationId(button, id);
        button.Click += (_, _) =>
        {
            Choice = choice;
            DialogResult = choice is not null;
        };
        return button;
    }
}
