/*
 * Builds a profile editing view in code and keeps per-control bookkeeping in dictionaries keyed by
 * string id or by editor instance. The helpers create controls with a name and automation id, bind
 * their text and accessible names through Loc.BindValue, add them to the panel they are given, and
 * register them in lookup tables so later code can reach them by id. Editor pairs each text box
 * with an issue indicator and an issue presenter. It also records the authoring context and
 * projected value when a draft first becomes uncommitted, and it sends commits to CommitEditor.
 * Choice wraps raw items in WorkspaceChoice and renders each label through a converter that runs
 * again whenever the localization revision changes.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;
using Microsoft.Win32;
using WpfFont = System.Windows.Media.FontFamily;
using WpfBrushes = System.Windows.Media.Brushes;
using Binding = System.Windows.Data.Binding;
using DomainBinding = NorreVio.Core.Domain.Binding;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView : UserControl, IDisposable {
    /// <summary>
    /// Editors keyed by the id passed to Editor; Add throws on a repeated id, so each editor id can
    /// be created once per view.
    /// </summary>
    readonly Dictionary<string, CommitTextBox> editors = [];
    /// <summary>
    /// Maps each editor to the label it was built with, whose Display form also serves as the box's
    /// accessible name.
    /// </summary>
    readonly Dictionary<CommitTextBox, IssueCopy> editorLabels = [];
    readonly Dictionary<string, ContextIssuePresenter> fieldIssues = [];
    readonly Dictionary<string, StudioIssueIndicator> fieldIndicators = [];
    readonly Dictionary<string, Button> actions = [];
    readonly Dictionary<CommitTextBox, EditorTarget> projectedTargets = [];
    readonly Dictionary<CommitTextBox, string> projectedValues = [];
    /// <summary>
    /// For each editor with an uncommitted draft, holds the context and projected semantic value
    /// taken when that draft began; Editor writes an entry only when none exists, so the first
    /// capture wins.
    /// </summary>
    readonly Dictionary<CommitTextBox, (WorkspaceAuthoringContext Base, string Value)> draftAdmissions = [];
    readonly Dictionary<Slider, ProcessingDraft> sliderDrafts = [];
    ComboBox policyBox = default!, modeBox = default!, gainModeBox = default!;
    readonly StackPanel customGainFields = new();
    TextBlock inheritedGain = default!;
    Slider pitchSlider = default!, speedSlider = default!;
    TextBlock effectivePitch = default!, effectiveSpeed = default!;
    TextBlock previewStatus = default!, recordingStatus = default!, operationStatus = default!, draftNotice = default!;
    readonly Grid processingBand;
    readonly List<StackPanel> processingGroups = [];
    readonly StudioShellViewModel model = default!;
    ProfileDocument? displayed;
    BindingRow bindingSelection = default!;
    /// <summary>
    /// While rebinding is true, Editor's DraftChanged handler returns at once, so text set by the
    /// code is not handled as a user draft.
    /// </summary>
    bool rebinding, listening;
    bool navigationIndependent;
    int deck;
    double textScale = 1;
    Guid? pageId, variantId;
    SlotTarget slotTarget;
    long selectionGeneration;
    BindingRow pageNavigationRow = default!;
    readonly StudioIssueIndicator pageNavigationIndicator;
    readonly TextBlock pageNavigationLabel;
    ContextIssuePresenter workspaceIssue = default!;
    ContextIssuePresenter healthIssue = default!;
    ContextIssuePresenter pageSlotsIssue = default!;
    ContextIssuePresenter recordingInspectionIssue = default!;
    (WorkspaceAuthoringContext Context, EndpointIdentity Session, RecordingStage? Stage, long Sequence, long PublishedSegment, ProfilePublicationState State)? recordingObservation;
    RecordingAvailability recordingAvailability;
    bool previewBlockedByGameplay;
    Guid? behaviorProfileId;
    ComboBox visibilityChoice = default!;
    TextBox timeoutSeconds = default!;
    CultureInfo? timeoutProjectionCulture;
    CheckBox tacticalPreference = default!;
    TextBlock timeoutError = default!, tacticalEligibility = default!, behaviorIssue = default!, behaviorRuntime = default!;
    Grid behaviorOptions = default!;
    StackPanel behaviorTimeoutGroup = default!;
    (long Revision, WorkspaceAuthoringResult Result, Action<WorkspaceAuthoringResult>? Then)? pendingSelection;
    bool? condensedSlotHeader;
    WorkspaceAuthoringResult? presentedBindingResult;
    ImmutableDictionary<GlobalAction, DomainBinding> presentedGlobalBindings = ImmutableDictionary<GlobalAction, DomainBinding>.Empty;
    Button moveSlot = default!;
    readonly DispatcherTimer originCollectionHover;
    FrameworkElement? originCollectionTarget;
    readonly List<Control> availableCollections;
    const double GainSliderMaximum = 4, GainSliderStep = .1;
    const double TimeoutSliderMinimum = .5, TimeoutSliderMaximum = 6, TimeoutSliderStep = .1;
    readonly Dictionary<string, (ProcessingSlider Slider, Func<bool> Busy)> companionSliders;
    readonly List<TextBox> numberBoxes = [];
    readonly HashSet<StudioIssueIndicator> issueIndicators = [];
    IReadOnlyList<StudioCurrentIssue> projectedWorkspaceIssues = Array.Empty<StudioCurrentIssue>();
    FileImportCue? fileImportCue;
    AdornerLayer? fileImportLayer;
    bool importingWavs, cancelWavs;
    CancellationTokenSource? audioImportCancellation;
    Button cancelWavImport = default!;
    TextBox wavImportDetails = default!;
    /// <summary>
    /// Placeholder strings: NoValue is a dash and Pending an ellipsis.
    /// </summary>
    const string NoValue = "—", Pending = "…";
    readonly Dictionary<string, InlineBinding> inlineBindings = [];
    readonly Dictionary<CommitTextBox, CultureInfo> projectedNumberCultures = [];
    readonly Dictionary<CommitTextBox, CultureInfo> numberDraftCultures = [];
    /// <summary>
    /// Read by Editor as the base value of a draft capture, with "" used when a box has no entry.
    /// </summary>
    readonly Dictionary<CommitTextBox, string> projectedSemanticValues = [];
    StudioOperationDialog? operationDialog;
    StudioPublishDialog? publishDialog;
    internal const double CoverMinimumHeight = 64, CoverInset = 4, CoverMaximumShare = .35;
    ProvisionalRecordingRow provisionalRow = default!;
    Guid? previousRecordedSelection;
    long recordingSelectionGeneration;
    TextBlock recordingDescription = default!, recordingMicrophone = default!, recordingPhase = default!;
    TextBlock recordingTimer = default!, recordingMaximum = default!, recordingSignalStatus = default!, recordingTechnical = default!;
    ProgressBar recordingLevel = default!;
    RecordingEnvelope recordingEnvelope = new();
    DispatcherTimer? recordingPulse;
    DispatcherTimer? recordingAvailabilityPulse;
    long signalFrame, signalObservedAt;
    Guid? signalOperation;
    NameDraft? nameDraft;
    TextBlock renameNotice = default!;
    const string InlineNameTag = "NorreVio.InlineName";
    readonly Dictionary<ListBox, StudioCollectionReorder> reorderers = [];
    TextBlock reorderAnnouncement = default!;
    (ListBox Collection, ReorderIntent Intent, long PriorRevision, long Generation)? reorderFocus;
    bool reorderDisposed;
    readonly Border transferPageSurface;
    readonly ListBox transferPageSlots;
    StudioCollectionReorder? transferPreviewReorder;
    readonly TextBlock transferPageTitle;
    Guid? transferPageId;
    bool transferIndependent;
    (long Revision, SlotTransferIntent Intent, Guid? RetainedVariant, long AuthoringGeneration)? pendingTransferSelection;
    Guid? revealId;
    ProfileWorkspaceView.WorkspaceArrangement arrangement;
    int configurationTab;
    bool applyingTab;
    Grid overlayKeyOptions = default!;
    readonly ContentControl conventionalPageField = new(), tacticalHoldField = new(), tacticalPageField = new(), hideOverlayField = new();
    (bool ConventionalKeyConflict, bool TacticalKeyConflict)? shownOverlayBindings;
    StackPanel variantToolbar = default!;
    Button variantOverflow = default!;
    DispatcherOperation? variantToolbarLanguageRefresh;
    VariantDetailContext? detailContext;
    VariantDetailContext? requestedPreviewContext;
    Guid? previousPreviewOperation, detailRecordingOperation;
    long detailRecordingSelection;
    TextBlock variantDuration = default!;
    double? variantPlaysAsSeconds;
    object? variantPlaysAsPending;
    TextBlock variantOperationTechnical = default!;
    VariantWaveform waveform = default!;
    AudioWaveform? waveformData;
    (SlotTarget Target, Guid VariantId, AssetReference Asset, long? PendingRevision)? waveformKey, waveformFailedKey;
    CancellationTokenSource? waveformCancellation;
    TextBlock waveformSummary = default!, trimFeedback = default!, previewPosition = default!;
    Grid waveformTransport = default!;
    StackPanel waveformTransportLines = default!;
    TextBlock previewLabelText = default!;
    Button resetTrim = default!;
    DispatcherTimer? waveformPulse;
    bool trimSubmitting;
    (WorkspaceAuthoringContext Context, AssetReference Asset, long Selection)? trimDraft;
    Guid? waveformPreview;
    long waveformPreviewStart;
    internal const double WideMinimumWidth = 1800, WideMinimumHeight = 960;
    bool wideLayout;
    int bindingTab;
    bool slotConfigurationExpanded;
    ControlTemplate fixedSlotConfiguration = default!;
    readonly VariantTableColumns variantTable = new();
    DockPanel variantTableHeader = default!;
    /// <summary>
    /// Fixed five header cells; callers must index 0 to 4.
    /// </summary>
    readonly TextBlock[] variantHeaderCells = new TextBlock[5];
    TextBlock variantHeaderName = default!;
    StackPanel waveformGroup = default!;
    DispatcherOperation? variantTableAlignment;
    (EffectiveAudioValidation Result, SlotTarget Target, Dictionary<Guid, EffectiveVariantValidation> Rows)? validationRows;

    /// <summary>
    /// Gives a control one id as its Name, as a registered name in this view's namescope and as its
    /// automation id, then binds its accessible name to the given label. RegisterName throws if the
    /// id is already registered, so ids must be unique within the view. The same control is
    /// returned so calls can be nested inside object creation.
    /// </summary>
    T Identify<T>(T control, string id, object name) where T : FrameworkElement {
        control.Name = id;
        RegisterName(id, control);
        AutomationProperties.SetAutomationId(control, id);
        Loc.BindValue(control, AutomationProperties.NameProperty, name);
        return control;
    }

    /// <summary>
    /// Makes a margin-padded text block with localized text, where null text becomes an empty
    /// string.
    /// </summary>
    TextBlock Text(Panel owner, string id, object? value = null) {
        TextBlock block = Identify(new TextBlock { Margin = new(0, 4, 0, 4) }, id, "");
        Loc.BindValue(block, TextBlock.TextProperty, value ?? "");
        // The empty accessible name passed to Identify is replaced by a binding to the block's own
        // Text, so assistive tools read whatever the block currently shows, including after a
        // language change.
        block.SetBinding(AutomationProperties.NameProperty,
            new Binding("Text") { Source = block });
        owner.Children.Add(block);
        return block;
    }

    /// <summary>
    /// Creates a compact button whose content is a wrapping text block, runs the callback on Click,
    /// and records the button in actions under its id.
    /// </summary>
    Button Action(Panel owner, string id, object label, Action callback) {
        TextBlock text = new() { TextWrapping = TextWrapping.Wrap };
        Loc.BindValue(text, TextBlock.TextProperty, label);
        Button button = Identify(new Button {
            Content = text, Padding = new(8, 5, 8, 5), MinHeight = 30,
            Margin = new(0, 2, 5, 2) }, id, id switch {
                "DeletePage" => WorkspaceText.T("Action.DeletePageAccessible"),
                "DeleteSlot" => WorkspaceText.T("Action.DeleteSlotAccessible"),
                "DeleteIndependentSlot" => WorkspaceText.T("Action.DeleteIndependentAccessible"),
                "DeleteVariant" => WorkspaceText.T("Action.DeleteVariantAccessible"),
                "AddIndependentSlot" => WorkspaceText.T("Operation.AddIndependent"),
                "AddVariant" => WorkspaceText.T("Picker.AddAudio"),
                "RecordVariant" => WorkspaceText.T("Operation.RecordVariant"),
                _ => label
            });
        button.SetResourceReference(StyleProperty, "Studio.CompactButton");
        ((TextBlock)button.Content).SetBinding(TextBlock.ForegroundProperty, new Binding("Foreground") {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1)
        });
        button.Click += (_, _) => callback();
        owner.Children.Add(button);
        // Add throws on a repeated id, although Identify's RegisterName would already have thrown
        // for the same id.
        actions.Add(id, button);
        return button;
    }

    WrapPanel ActionRow(Panel owner) {
        WrapPanel row = new();
        owner.Children.Add(row);
        return row;
    }

    /// <summary>
    /// Builds a labeled text box inside a DockPanel with an issue indicator, adds a presenter for
    /// field issues beneath it, and wires draft and commit handling.
    /// </summary>
    CommitTextBox Editor(Panel owner, string id, IssueCopy label) {
        // A label with an empty canonical form adds no title block, but its display form is still
        // bound as the box's accessible name.
        if (label.Canonical.Length > 0) {
            TextBlock title = new() { TextWrapping = TextWrapping.Wrap };
            Loc.BindValue(title, TextBlock.TextProperty, label.Display); owner.Children.Add(title);
        }
        CommitTextBox box = Identify(new CommitTextBox { Padding = new(8, 5, 8, 5), Margin = new(0, 3, 0, 5), MinWidth = 60 }, id, label.Display);
        editorLabels.Add(box, label);
        // These numeric fields are forced left-to-right, so their values keep their digit order
        // under a right-to-left culture.
        if (id is "ProfilePitch" or "ProfileSpeed" or "SlotGain" or "VariantGain") box.FlowDirection = FlowDirection.LeftToRight;
        DockPanel frame = new();
        // The indicator is docked right and added before the box, so the box, as the last child,
        // fills the remaining width.
        StudioIssueIndicator indicator = new(); DockPanel.SetDock(indicator, Dock.Right);
        frame.Children.Add(indicator); frame.Children.Add(box);
        // Clicking the field indicator opens the model's issue review rather than acting on this
        // field alone.
        indicator.Click += (_, _) => model.ReviewIssues();
        fieldIndicators[id] = indicator;
        box.SetResourceReference(StyleProperty, typeof(TextBox));
        owner.Children.Add(frame);
        editors.Add(id, box);
        ContextIssuePresenter issue = new(); owner.Children.Add(issue);
        fieldIssues.Add(id, issue);
        box.DraftChanged += () => {
            // Programmatic updates during rebinding skip number-draft tracking and draft capture.
            if (rebinding) return;
            ObserveNumberDraft(box);
            // Capture happens once, at the first change that leaves an uncommitted draft. If
            // ContextFor gives null for the box's projected target, nothing is recorded and a
            // later change can try again.
            if (!draftAdmissions.ContainsKey(box) && box.HasUncommittedDraft) {
                WorkspaceAuthoringContext? capture = ContextFor(projectedTargets.GetValueOrDefault(box));
                if (capture is not null) draftAdmissions[box] = (capture, projectedSemanticValues.GetValueOrDefault(box, ""));
            }
            // Only drafts without a rejection error refresh the presenter with empty values; a
            // rejected draft leaves the presenter's current content in place.
            if (box.RejectedDraftError is null) issue.Present(id, null, null, true);
        };
        // Commits go to CommitEditor along with the id and box, so one method handles commits for
        // every editor.
        box.Committed += (_, edit) => CommitEditor(id, box, edit);
        return box;
    }

    /// <summary>
    /// Creates a titled combo box over the given items, each wrapped in a WorkspaceChoice.
    /// </summary>
    ComboBox Choice(Panel owner, string id, object label, object[] items, SelectionChangedEventHandler changed) {
        TextBlock title = new() { TextWrapping = TextWrapping.Wrap };
        Loc.BindValue(title, TextBlock.TextProperty, label); owner.Children.Add(title);
        ComboBox box = Identify(new ComboBox { ItemsSource = items.Select(value => new WorkspaceChoice(value)).ToArray(),
            SelectedValuePath = nameof(WorkspaceChoice.Value), Padding = new(6, 4, 6, 4), Margin = new(0, 3, 0, 7) },
            id, label);
        // Keyboard type-ahead matches against DisplaySearchText instead of the item's ToString.
        TextSearch.SetTextPath(box, nameof(WorkspaceChoice.DisplaySearchText));
        FrameworkElementFactory text = new(typeof(TextBlock));
        MultiBinding binding = new() { Converter = new ChoiceLabelConverter() };
        // A binding with no path passes the WorkspaceChoice itself to the converter.
        binding.Bindings.Add(new Binding());
        // Including the localization revision makes the converter run again each time the revision
        // changes, which refreshes labels that are already shown.
        binding.Bindings.Add(new Binding(nameof(LocalizationService.Revision)) { Source = LocalizationService.Current });
        text.SetBinding(TextBlock.TextProperty, binding);
        text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        box.ItemTemplate = new() { VisualTree = text };
        box.SetResourceReference(FontSizeProperty, "Studio.BodySize");
        // The handler is attached after ItemsSource is set, so filling the list does not pass
        // through it.
        box.SelectionChanged += changed;
        owner.Children.Add(box);
        return box;
    }
}
