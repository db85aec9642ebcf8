/*
 * A focusable button drawn as a drag grip. Its automation id, name, help text, status and tooltip
 * are rebuilt from its data context whenever that context or its enabled state changes, and its
 * collection wording comes from CollectionDisplay.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using NorreVio.Localization.Wpf;

namespace NorreVio.Desktop.Studio;

/// <summary>A keyboard-focusable, accessible reorder grip able to request a focused Studio group.</summary>
public sealed class StudioReorderHandle : Button
{
    internal string CollectionName = "collection";
    /// <summary>
    /// Read only inside UpdateIdentity, so a later change shows up after the next call to it.
    /// </summary>
    internal object CollectionDisplay = WorkspaceText.T("Move.Collection.Generic");

    public StudioReorderHandle()
    {
        // Takes the default Button style from resources.
        SetResourceReference(StyleProperty, typeof(Button));
        // Two vertical ellipsis glyphs side by side form the grip.
        Content = "\u22EE\u22EE";
        Padding = new Thickness(3, 1, 3, 1);
        MinWidth = 25;
        MinHeight = 25;
        Margin = new Thickness(0, 0, 6, 0);
        Cursor = Cursors.SizeNS;
        SetResourceReference(FocusVisualStyleProperty, "Studio.FocusVisual");
        // Both events rebuild the identity, so the item label and the draggable status stay
        // current.
        DataContextChanged += (_, _) => UpdateIdentity();
        IsEnabledChanged += (_, _) => UpdateIdentity();
    }

    internal void UpdateIdentity()
    {
        object label = StudioCollectionReorder.LabelDisplay(DataContext);
        // The id is the prefix plus the item id as 32 hex digits; a null id leaves only the
        // prefix.
        AutomationProperties.SetAutomationId(
            this,
            "ReorderHandle_" + StudioCollectionReorder.Id(DataContext)?.ToString("N"));
        Loc.BindValue(this, AutomationProperties.NameProperty,
            WorkspaceText.T("Move.HandleName", label, CollectionDisplay));
        Loc.BindValue(this, AutomationProperties.HelpTextProperty, WorkspaceText.T("Move.HandleHelp"));
        Loc.BindValue(this, AutomationProperties.ItemStatusProperty,
            WorkspaceText.T(IsEnabled ? "Move.Draggable" : "Move.Unavailable"));
        // A string label goes through WorkspaceText.Name before it enters the hint; other labels
        // pass as they are.
        Loc.BindDirectionalToolTip(this, WorkspaceText.T("Move.HandleHint", label is string text ? WorkspaceText.Name(text) : label));
    }
}
