/*
 * A button that shows one StudioProfileCard taken from its DataContext, and copies the card's
 * fields into named XAML elements each time the card raises PropertyChanged. Loading, unloading,
 * visibility changes and rebinding each report the cover's visibility to the shared model, passing
 * true only while the card is loaded, visible and inside the catalog viewport. Hover and keyboard
 * focus drive the border, the focus frame and a short upward lift, and they tell the catalog whose
 * cover problem to disclose. A custom automation peer gives the card a localized name and its
 * position among the filtered profiles.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Threading;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;
using NorreVio.Audio;
using NorreVio.Persistence;
using NorreVio.Overlay;
using NorreVio.Reporting.Contracts;
using NorreVio.Reporting.Client;
using NorreVio.Cover.Windows;

namespace NorreVio.Desktop.Studio;

public partial class ProfileCardView : Button
{
    private StudioProfileCard? bound;
    /// <summary>
    /// One transform instance serves as RenderTransform for the whole life of the view, so the
    /// hover animation and the resets in Rebind and UpdateInteraction all act on the same Y value.
    /// </summary>
    private readonly TranslateTransform lift = new();

    public ProfilesCatalogView Catalog { get; }
    public Guid? ProfileId => bound?.ProfileId;

    public ProfileCardView(ProfilesCatalogView catalog)
    {
        Catalog = catalog;
        // The catalog's dictionary is assigned before InitializeComponent, so keys such as
        // "Studio.DataText" and "Studio.Focus" resolve against the same resources the catalog
        // uses.
        Resources = catalog.Resources;
        InitializeComponent();
        RenderTransform = lift;
        // Marking the click handled keeps it from bubbling to this button's own Click, which would
        // open the profile.
        ProfileIssueIndicator.Click += (_, e) => { e.Handled = true; Catalog.Model.ReviewIssues(); };
        DataContextChanged += Rebind;
        Loaded += (_, _) => { UpdateCard(); UpdateVisible(); };
        // The bound card is kept after unload; on reload, UpdateVisible re-attaches CardChanged
        // and reports visibility again.
        Unloaded += (_, _) =>
        {
            var card = bound;
            if (card is not null)
                _ = Catalog.Model.SetCoverVisibleAsync(card, false);
            Detach();
        };
        IsVisibleChanged += (_, _) => UpdateVisible();
        MouseEnter += (_, _) => { UpdateInteraction(); Catalog.RefreshCoverDisclosure(bound); };
        MouseLeave += (_, _) =>
        {
            UpdateInteraction();
            // While keyboard focus is still inside the card, focus keeps driving the disclosure,
            // so only mouse-only hover clears it.
            if (!IsKeyboardFocusWithin)
                Catalog.RefreshCoverDisclosure(null);
        };
        GotKeyboardFocus += (_, _) => { if (ProfileId is { } id) Catalog.RememberFocus(id); UpdateInteraction(); };
        LostKeyboardFocus += (_, _) => UpdateInteraction();
        Click += (_, _) => { if (ProfileId is { } id) Catalog.Open(id); };
    }

    private void Detach()
    {
        if (bound is not null)
            bound.PropertyChanged -= CardChanged;
    }

    /// <summary>
    /// Runs when a reused container receives a different card. It hides the old card's cover, moves
    /// the PropertyChanged subscription, and clears any hover offset left by the previous card.
    /// </summary>
    private void Rebind(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (bound is not null)
        {
            _ = Catalog.Model.SetCoverVisibleAsync(bound, false);
            Detach();
        }
        bound = e.NewValue as StudioProfileCard;
        if (bound is not null)
        {
            AutomationProperties.SetAutomationId(this, $"ProfileCard-{bound.ProfileId:N}");
            bound.PropertyChanged += CardChanged;
        }
        // Removing the animation first is required, because an active animation overrides the
        // local value set on the next line.
        lift.BeginAnimation(TranslateTransform.YProperty, null);
        lift.Y = 0;
        UpdateCard();
        UpdateVisible();
    }

    private void CardChanged(object? _, PropertyChangedEventArgs e) => UpdateCard();

    /// <summary>
    /// Does nothing while unbound. The origin pill and detail appear only when the model reports a
    /// download origin for this profile.
    /// </summary>
    private void UpdateCard()
    {
        var card = bound;
        if (card is null) return;

        Loc.BindValue(CardTitle, TextBlock.TextProperty, card.DisplayName);
        // A named presentation gets the default TextBlock style, keyed by type; any other card
        // gets the "Studio.DataText" style.
        CardTitle.SetResourceReference(FrameworkElement.StyleProperty, card.NamePresentation is not null
            ? typeof(TextBlock)
            : "Studio.DataText");
        Loc.BindValue(this, ToolTipProperty, card.DisplayName);
        Loc.BindValue(this, AutomationProperties.NameProperty, Accessible(card));
        Loc.BindValue(ActiveLabel, TextBlock.TextProperty, ProfileText.StateTitle(card.Presentation.State));
        CardStateIcon.State = card.Presentation.State;
        ActiveLabel.Foreground = card.Presentation.Accent;
        StatePill.BorderBrush = card.Presentation.Border;
        var description = ProfileText.Description(card.Presentation);
        Loc.BindDirectionalValue(StateDescription, description);
        Loc.BindDirectionalToolTip(StateDescription, description);
        CommunityOrigin? localOrigin = Catalog.Model.DownloadOriginOf(card.ProfileId);
        bool localCopy = localOrigin is not null;
        OriginPill.Visibility = OriginDetail.Visibility = localCopy ? Visibility.Visible : Visibility.Collapsed;
        if (localOrigin is not null)
        {
            Loc.Bind(OriginLabel, TextBlock.TextProperty, "Profiles.Card.Community");
            string? author = localOrigin.AuthorName;
            // An empty author string falls back to the version-only text, the same as a null
            // author.
            if (author is not null && author.Length > 0)
                Loc.Bind(OriginDetail, TextBlock.TextProperty, "Profiles.Card.CommunityOrigin",
                    localOrigin.Version, author);
            else
                Loc.Bind(OriginDetail, TextBlock.TextProperty, "Community.VersionShort",
                    localOrigin.Version);
        }
        Loc.BindValue(Summary, TextBlock.TextProperty, card.DisplaySummary);
        Loc.BindValue(Summary, ToolTipProperty, card.DisplaySummary);
        Loc.BindValue(OpenLabel, TextBlock.TextProperty, ProfileText.T(card.IsOpening ? "Card.Opening" : "Card.Open"));
        Loc.BindValue(CoverCaption, TextBlock.TextProperty, ProfileText.T("Card.Selected"));
        CoverCaption.Visibility = card.IsSelectedForEditing ? Visibility.Visible : Visibility.Collapsed;
        DefaultArtwork.Visibility = card.Cover is null ? Visibility.Visible : Visibility.Collapsed;
        ProfileIssueIndicator.Present(card.Issues);
        LocalizedMessage help = ProfileText.T("Card.Help");
        // With no issues the help text is the plain help; otherwise the issue counts are placed in
        // front of it.
        Loc.BindValue(this, AutomationProperties.HelpTextProperty, card.Issues.Count == 0
            ? help
            : ProfileText.T("Card.IssuesHelp", new ProfileText.IssueCounts(card.Issues.ToArray()), help));
        // Limited to a hovered or focused card, so updates to background cards do not overwrite
        // another card's disclosure.
        if (IsKeyboardFocusWithin || IsMouseOver) Catalog.RefreshCoverDisclosure(card);
        UpdateInteraction();
    }

    /// <summary>
    /// NaN height lets the card grow with its content above the catalog's minimum. At a TextScale
    /// of 1.5 or more the columns split 0.3/0.7 instead of 0.42/0.58, and at a scale of 2 the title
    /// is capped at 124.2.
    /// </summary>
    internal void ApplyMetrics()
    {
        Height = double.NaN;
        MinHeight = Catalog.CardHeight;
        bool stacked = Catalog.TextScale >= 1.5;
        CoverCaption.Visibility = bound?.IsSelectedForEditing == true ? Visibility.Visible : Visibility.Collapsed;
        Summary.Visibility = Visibility.Visible;
        CardTitle.MaxHeight = 62.1 * Catalog.TextScale;
        CardBody.ColumnDefinitions[0].Width = new GridLength(stacked ? 0.3 : 0.42, GridUnitType.Star);
        CardBody.ColumnDefinitions[1].Width = new GridLength(stacked ? 0.7 : 0.58, GridUnitType.Star);
        UpdateInteraction();
    }

    /// <summary>
    /// Removing and then re-adding the handler leaves exactly one subscription, even when Rebind
    /// has already attached it.
    /// </summary>
    internal void UpdateVisible()
    {
        if (bound is not { } card) return;
        if (IsLoaded)
        {
            card.PropertyChanged -= CardChanged;
            card.PropertyChanged += CardChanged;
        }
        _ = Catalog.Model.SetCoverVisibleAsync(card, IsLoaded && IsVisible && Catalog.IsCardInViewport(this));
    }

    /// <summary>
    /// Active means hovered or focused. The border thickens from 1 to 1.5 and the card animates to
    /// Y = -1.5 over 100 ms; with reduced motion the animation is removed and Y is pinned at 0.
    /// </summary>
    private void UpdateInteraction()
    {
        bool active = IsMouseOver || IsKeyboardFocusWithin;
        CardFrame.Background = bound?.Presentation.Background;
        CardFrame.BorderBrush = bound?.Presentation.Border;
        CardFrame.BorderThickness = new Thickness(active ? 1.5 : 1);
        FocusFrame.BorderBrush = IsKeyboardFocusWithin
            ? (Brush)FindResource("Studio.Focus")
            : Brushes.Transparent;
        double offset = active && !Catalog.ReduceMotion ? -1.5 : 0;
        if (!Catalog.ReduceMotion)
            lift.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(offset, TimeSpan.FromMilliseconds(100)));
        else
        {
            lift.BeginAnimation(TranslateTransform.YProperty, null);
            lift.Y = 0;
        }
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new CardPeer(this);

    /// <summary>
    /// The position is 1-based within the filtered list; an unbound or missing card gives 0, since
    /// IndexOf's -1 plus 1 is 0.
    /// </summary>
    private sealed class CardPeer(ProfileCardView owner) : ButtonAutomationPeer(owner)
    {
        protected override string GetNameCore() =>
            owner.bound is { } card ? Accessible(card).ToString() : base.GetNameCore();
        protected override int GetPositionInSetCore() =>
            owner.ProfileId is { } id ? owner.Catalog.IndexOf(id) + 1 : 0;
        protected override int GetSizeOfSetCore() => owner.Catalog.Model.FilteredProfiles.Count;
    }

    /// <summary>
    /// Selected cards use a separate message, so the selection state is spoken along with the name
    /// and state.
    /// </summary>
    private static LocalizedMessage Accessible(StudioProfileCard card) => ProfileText.T(card.IsSelectedForEditing
        ? "Card.AccessibleSelected"
        : "Card.Accessible", card.DisplayName,
        ProfileText.StateTitle(card.Presentation.State));
}
