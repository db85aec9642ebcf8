using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView
{
    public ProfileWorkspaceView(StudioShellViewModel model)
    {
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
