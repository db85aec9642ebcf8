/*
 * Shows one field's issue in place as a stack of a wrapping heading, a disclosure button and a
 * detail line that starts hidden. The panel stays collapsed until PresentLocalized receives a
 * title. Present forwards plain strings to PresentLocalized, which records the id, binds heading
 * and detail, and shows the button only when there is detail. A null title clears and collapses
 * the panel.
 */
using System.Windows;
using System.Windows.Controls;
using NorreVio.Localization.Wpf;

namespace NorreVio.Desktop.Studio;

/// <summary>The issue shown in place under one editor or field: a heading, its detail behind a disclosure button.
/// Empty when the field has no issue.</summary>
public sealed class ContextIssuePresenter : StackPanel
{
    private readonly TextBlock heading = new() { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold };
    private readonly TextBlock detail = new() { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };

    public ContextIssuePresenter()
    {
        Visibility = Visibility.Collapsed;
        Margin = new Thickness(0, 4, 0, 4);
        heading.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Warning");
        detail.SetResourceReference(TextBlock.FontSizeProperty, "Studio.SmallSize");
        DisclosureButton = new Button { Content = "…", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 0) };
        DisclosureButton.SetResourceReference(StyleProperty, "Studio.CompactButton");
        // Only the detail line toggles; the heading stays visible.
        DisclosureButton.Click += (_, _) =>
            detail.Visibility = detail.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        Children.Add(heading);
        Children.Add(DisclosureButton);
        Children.Add(detail);
    }

    /// <summary>The field or editor the shown issue belongs to.</summary>
    public string? IssueId { get; private set; }

    public Button DisclosureButton { get; }

    public void Present(string id, string? title = null, string? details = null, bool returnFocus = false) =>
        PresentLocalized(id, title, details, returnFocus);

    public void PresentLocalized(string id, object? title, object? details, bool returnFocus = false)
    {
        IssueId = id;
        if (title is null)
        {
            // Focus is read before collapsing, because once collapsed the panel can no longer
            // report it. With returnFocus the parent is focused instead, so focus is not left on a
            // hidden element.
            var hadFocus = IsKeyboardFocusWithin;
            Visibility = Visibility.Collapsed;
            heading.Text = detail.Text = "";
            if (hadFocus && returnFocus) (Parent as UIElement)?.Focus();
            return;
        }
        heading.BindValue(TextBlock.TextProperty, title);
        detail.BindValue(TextBlock.TextProperty, details ?? "");
        // A title without details hides the button, since there is nothing to disclose.
        DisclosureButton.Visibility = details is null ? Visibility.Collapsed : Visibility.Visible;
        Visibility = Visibility.Visible;
        if (returnFocus) DisclosureButton.Focus();
    }
}
