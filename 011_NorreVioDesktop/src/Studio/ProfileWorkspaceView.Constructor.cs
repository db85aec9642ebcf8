/*
 * Builds the profile workspace view around a shared StudioShellViewModel. The elements built in
 * code are created first, InitializeComponent then loads the markup, and the Build and Initialize
 * partials wire features onto both. A LifecycleHandlers object holding the view and the model
 * receives load, unload, size and key events.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NorreVio.Localization.Wpf;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView
{
    public ProfileWorkspaceView(StudioShellViewModel model)
    {
        // The elements made here exist before InitializeComponent runs.
        this.model = model;
        processingBand = new Grid();
        pageNavigationIndicator = new StudioIssueIndicator();
        pageNavigationLabel = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // A slot dragged back over its own Page returns there after a short hover.
        originCollectionHover = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        availableCollections = [];
        companionSliders = [];
        transferPageSurface = new Border { BorderThickness = new Thickness(1), Padding = new Thickness(6), Visibility = Visibility.Collapsed };
        transferPageSlots = new ListBox();
        transferPageTitle = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
        InitializeComponent();
        // The Pages navigation button carries the issues located on the Pages.
        Loc.BindValue(pageNavigationLabel, TextBlock.TextProperty, WorkspaceText.T("Pages"));
        // Marking the click handled stops it from bubbling to the NavigationPages control that
        // contains the indicator, so only the issue review is raised.
        pageNavigationIndicator.Click += (_, e) => { ReviewIssuesRequested?.Invoke(this, EventArgs.Empty); e.Handled = true; };
        NavigationPages.Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { pageNavigationLabel, pageNavigationIndicator } };
        // The same list configuration is applied to each of these six lists.
        foreach (var list in new[] { Pages, Slots, Independent, Variants, ProfileBindingsList, IndependentBindingsList })
            ConfigureList(list);
        BuildAuthoringControls();
        BuildBehaviorControls();
        BuildBindingTemplates();
        BuildCompanionSliders();
        InitializeWaveform();
        InitializeWideLayout();
        InitializeReordering();
        InitializeRecordingPresentation();
        InitializeSelection();
        InitializeCollections();
        // InitializeFileDrop adds controls to StatusFields and ProfileMetadataFields, which are
        // markup elements, so it can only run after InitializeComponent.
        InitializeFileDrop();
        InitializeRenaming();
        var lifecycle = new LifecycleHandlers { view = this, model = model };
        Loaded += lifecycle.OnLoaded;
        Unloaded += lifecycle.OnUnloaded;
        SizeChanged += lifecycle.OnRootSizeChanged;
        NavigationRegion.SizeChanged += lifecycle.OnNavigationSizeChanged;
        IdentityText.SizeChanged += lifecycle.OnCoverSizeChanged;
        DetailsRegion.SizeChanged += lifecycle.OnDetailSizeChanged;
        BottomConfigurationScroll.SizeChanged += lifecycle.OnConfigurationSizeChanged;
        PreviewKeyDown += lifecycle.OnPreviewKeyDown;
    }
}
