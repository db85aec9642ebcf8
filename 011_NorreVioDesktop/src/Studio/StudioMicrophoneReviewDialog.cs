using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using NorreVio.Core.Contracts;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// The consent review of a structural microphone operation (Integrate, Replace, Recovery, Remove, Forget):
/// lists each reviewed member's consequences and answers the presenter's pending review with
/// <see cref="StudioMicrophonesPresenter.ConfirmReview"/>. Closing without an answer leaves the review pending
/// (Open review shows it again); Cancel declines it.
/// </summary>
public sealed class StudioMicrophoneReviewDialog : Window
{
    private readonly StudioMicrophonesPresenter presenter;
    private readonly MicrophoneReview review;
    private readonly CheckBox displacement = new() { Margin = new Thickness(0, 6, 0, 0) };
    private readonly CheckBox reenable = new() { Margin = new Thickness(0, 6, 0, 0) };
    private readonly CheckBox retirement = new() { Margin = new Thickness(0, 6, 0, 0) };
    private readonly Button apply = new() { IsDefault = true, Margin = new Thickness(10, 0, 0, 0) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };

    /// <summary>True when the user declined the review with Cancel.</summary>
    public bool CancelledExplicitly { get; private set; }

    public StudioMicrophoneReviewDialog(StudioShellViewModel model, Window owner, MicrophoneReview review)
    {
        presenter = model.Microphones;
        this.review = review;
        Owner = owner;
        Width = 620;
        SizeToContent = SizeToContent.Height;
        MaxHeight = Math.Max(400, SystemParameters.WorkArea.Height - 40);
        Resources.MergedDictionaries.Add(owner.Resources);
        StudioSecondaryWindow.Apply(this, maximizable: false, askBeforeClose: true);
        Loc.BindLanguage(this, true);
        Loc.Bind(this, TitleProperty, "Microphones.Review.Title");
        AutomationProperties.SetAutomationId(this, "MicrophoneReviewDialog");
        var panel = new StackPanel { Margin = new Thickness(22) };
        var intro = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) };
        Loc.Bind(intro, TextBlock.TextProperty, "Microphones.Review.Intro", review.Members.Count);
        panel.Children.Add(intro);
        var members = new StackPanel();
        foreach (var member in review.Members)
        {
            var name = new TextBlock { Text = member.Name, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 2) };
            members.Children.Add(name);
            var lines = new[] { member.Change, member.Preservation, member.Resources, member.Activation, member.Restoration,
                member.Displacement, member.RecoveryConsequence }.Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
            lines.AddRange(member.DisplacedProviders.Select(p => p.Slot + " · " + p.Position + " · " + p.Clsid));
            members.Children.Add(new TextBlock { Text = string.Join("\n", lines), TextWrapping = TextWrapping.Wrap });
            if (member.RequiresPrivilege)
                members.Children.Add(Localized("Microphones.Review.Privilege"));
        }
        foreach (var unchanged in review.UnchangedEndpoints)
            members.Children.Add(Localized("Microphones.Review.Unchanged", presenter.Rows.FirstOrDefault(r => r.Endpoint == unchanged)?.Name ?? unchanged));
        foreach (var member in review.NonExecutingMembers)
            members.Children.Add(Localized("Microphones.Review.NotExecuting",
                presenter.Rows.FirstOrDefault(r => r.Endpoint == member.Endpoint)?.Name ?? member.Endpoint, member.Reason));
        panel.Children.Add(new ScrollViewer { Content = members, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 360 });
        Consent(panel, displacement, review.RequiresDisplacementConsent, "Microphones.Review.Displacement");
        Consent(panel, reenable, review.RequiresReenableConsent, "Microphones.Review.Reenable");
        Consent(panel, retirement, review.RequiresResourceRetirementConsent, "Microphones.Review.Retirement");
        if (presenter.ReviewBlock is { } block)
            panel.Children.Add(new TextBlock { Text = block, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) });
        AutomationProperties.SetAutomationId(status, "MicrophoneReviewStatus");
        panel.Children.Add(status);
        var row = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        var cancel = new Button { IsCancel = true };
        Loc.Bind(cancel, ContentControl.ContentProperty, "Confirmation.Cancel");
        Loc.Bind(apply, ContentControl.ContentProperty, "Microphones.Review.Apply");
        cancel.SetResourceReference(StyleProperty, "Studio.CompactButton");
        apply.SetResourceReference(StyleProperty, "Studio.CompactButton");
        AutomationProperties.SetAutomationId(cancel, "CancelMicrophoneReview");
        AutomationProperties.SetAutomationId(apply, "ApplyMicrophoneReview");
        row.Children.Add(cancel);
        row.Children.Add(apply);
        panel.Children.Add(row);
        Content = panel;
        cancel.Click += (_, _) =>
        {
            CancelledExplicitly = true;
            presenter.ConfirmReview(review.Id, new MicrophoneReviewConsent(false));
            Close();
        };
        apply.Click += (_, _) =>
        {
            if (presenter.ConfirmReview(review.Id, new MicrophoneReviewConsent(true,
                displacement.IsChecked == true, reenable.IsChecked == true, retirement.IsChecked == true)))
            {
                Close();
                return;
            }
            Loc.BindValue(status, TextBlock.TextProperty, new LocalizedMessage("Microphones.Review.NotAccepted"));
        };
        displacement.Click += (_, _) => Refresh();
        reenable.Click += (_, _) => Refresh();
        retirement.Click += (_, _) => Refresh();
        Refresh();
    }

    private void Refresh() =>
        apply.IsEnabled = presenter.ReviewBlock is null
            && (!review.RequiresDisplacementConsent || displacement.IsChecked == true)
            && (!review.RequiresReenableConsent || reenable.IsChecked == true)
            && (!review.RequiresResourceRetirementConsent || retirement.IsChecked == true);

    private static void Consent(Panel panel, CheckBox box, bool required, string key)
    {
        if (!required) return;
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Loc.Bind(text, TextBlock.TextProperty, key);
        box.Content = text;
        panel.Children.Add(box);
    }

    private static TextBlock Localized(string key, params object[] args)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        Loc.Bind(text, TextBlock.TextProperty, key, args);
        return text;
    }
}
