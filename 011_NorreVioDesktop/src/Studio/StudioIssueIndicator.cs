using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using NorreVio.Core.Application;
using NorreVio.Localization.Wpf;

namespace NorreVio.Desktop.Studio;

/// <summary>A small button beside an item that shows whether current issues touch it; clicking it opens Review Issues.</summary>
public sealed class StudioIssueIndicator : Button
{
    public StudioIssueIndicator()
    {
        Visibility = Visibility.Collapsed;
        Margin = new Thickness(6, 0, 0, 0);
        Padding = new Thickness(4, 0, 4, 0);
        MinWidth = 20;
        Content = "!";
        FontWeight = FontWeights.Bold;
        SetResourceReference(StyleProperty, "Studio.CompactButton");
        SetResourceReference(ForegroundProperty, "Studio.Warning");
    }

    public void Present(IReadOnlyList<StudioCurrentIssue> issues)
    {
        if (issues.Count == 0)
        {
            Visibility = Visibility.Collapsed;
            ToolTip = null;
            return;
        }
        var blocking = issues.Any(i => i.Severity == AuthoringIssueSeverity.Error);
        Content = blocking ? "!" : "i";
        var summary = StudioIssuePresentation.Counts(issues);
        ToolTip = summary + "\n" + string.Join("\n", issues.Take(3).Select(StudioIssuePresentation.Explanation));
        AutomationProperties.SetName(this, summary);
        Visibility = Visibility.Visible;
    }
}
