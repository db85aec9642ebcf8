/*
 * Builds the profile header's action menu and cover, and the recording panel, all driven by the
 * shared model. The click handlers check whether an action may run right now: there must be a
 * workspace and an owner window, no audio conversion in progress, the needed intent must be
 * available, and a community lock may block the action. They then open one dialog at a time. They
 * keep that dialog in a field so that a second click brings the open dialog to the front instead
 * of opening another. RefreshCoverHeader computes the same conditions again to set each action's
 * enabled state, visibility and tooltip, then sets the cover thumbnail and calls ApplyCoverSize.
 * BuildRecordingPanel and InitializeRecordingPresentation create the recording controls, the
 * variant row templates and the two dispatcher timers in code.
 */
using System.Collections.Immutable;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;

using Binding = System.Windows.Data.Binding;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView : UserControl, IDisposable
{
    /// <summary>
    /// Builds the list of drafts that block a copy or cover change, in three parts. First comes one
    /// issue per editor that has an uncommitted draft or a rejected draft, using its rejection text
    /// or a generic prompt. Next comes one issue if an inline name draft exists. Last come the
    /// model's timeout issues. The result is empty when nothing is pending. OpenOperationAsync
    /// passes this method to the dialog as a delegate, so the list is rebuilt each time the dialog
    /// asks for it.
    /// </summary>
    private ImmutableArray<ProfileCopyDiagnostic> CopyDraftIssues()
    {
        return editors.Values
                .Where(editor => editor.HasUncommittedDraft || editor.RejectedDraftError != null)
                .Select(editor => PortabilityText.CopyDraft(
                    "Draft.Field",
                    editorLabels[editor].Canonical + ": " + (editor.RejectedDraftError
                        ?? "Resolve the uncommitted field before copying or changing the cover."),
                    editorLabels[editor],
                    new IssueCopy(
                        editor.RejectedDraftError ?? "Resolve the uncommitted field before copying or changing the cover.",
                        editor.RejectedDraftDisplay ?? PortabilityText.T("Draft.Uncommitted"))))
                .Concat(nameDraft == null
                    ? []
                    : [PortabilityText.CopyDraft("Draft.InlineName", "Resolve the inline name draft before this operation.")])
                .Concat(model.TimeoutCopyIssues())
                .ToImmutableArray();
    }

    private void CoverClick(object sender, RoutedEventArgs e)
    {
        OpenOperation("Cover");
    }
    private void ExportClick(object sender, RoutedEventArgs e)
    {
        OpenOperation("Export");
    }
    private void DuplicateClick(object sender, RoutedEventArgs e)
    {
        OpenOperation("Duplicate");
    }
    private void DeleteClick(object sender, RoutedEventArgs e)
    {
        OpenOperation("Delete");
    }
    /// <summary>
    /// Returns false when there is no workspace. RefreshCoverHeader does not call this method: it
    /// takes its own lock flag from DownloadOriginOf.
    /// </summary>
    private bool CommunityLocked()
    {
        var workspace = model.Workspace;
        return workspace != null && model.IsCommunityLocked(workspace.ProfileId);
    }
    private void PublishClick(object sender, RoutedEventArgs e)
    {
        // A publish dialog that is already showing is brought forward instead of opening a second
        // one.
        if (publishDialog is { IsVisible: true })
        {
            publishDialog.Activate();
            return;
        }
        var owner = Window.GetWindow(this);
        // The method returns without any message when there is no owner window, no export intent,
        // an audio conversion running, or a community lock.
        if (owner is null || model.CaptureInspectionExportIntent() is null
            || ConvertingAudio() || CommunityLocked()) return;
        publishDialog = new StudioPublishDialog(model, owner);
        // Clearing the field on close lets the next click create a fresh dialog.
        publishDialog.Closed += (_, _) => publishDialog = null;
        StudioModal.Show(publishDialog, owner);
    }
    private void WithdrawClick(object sender, RoutedEventArgs e)
    {
        // Withdrawing needs an owner window, a workspace and a published origin, whose ItemId
        // identifies the item to withdraw. The display name falls back from the workspace content
        // name to the selected profile's name, then to an empty string.
        if (Window.GetWindow(this) is not { } owner
            || model.Workspace is not { } workspace
            || model.PublishedOriginOf(workspace.ProfileId) is not { } state) return;
        StudioModal.Show(new CommunityWithdrawDialog(
            model, state.ItemId, workspace.Content?.Name ?? model.SelectedProfile?.Name ?? "", owner), owner);
    }
    private void ReportProfileClick(object sender, RoutedEventArgs e)
    {
        // Reporting applies only to downloaded profiles, those with a download origin. It is
        // refused in isolated review. The returned task is kept in LastAction rather than awaited.
        if (model.IsIsolatedReview
            || Window.GetWindow(this) is not { } owner
            || model.Workspace is not { } workspace
            || model.DownloadOriginOf(workspace.ProfileId) is not { } origin) return;
        LastAction = StudioReportProfile.OpenAsync(model, owner, new CommunityReportSubject(
            origin.ItemId, origin.Version, workspace.Content?.Name ?? model.SelectedProfile?.Name ?? "",
            origin.AuthorName));
    }
    public void OpenOperation(string kind)
    {
        // OpenOperationAsync finishes synchronously, so LastAction always receives a completed
        // task here.
        LastAction = OpenOperationAsync(kind);
    }
    Task OpenOperationAsync(string kind)
    {
        // This field has no Closed handler. The IsVisible test is what lets a closed dialog be
        // replaced by a new one.
        if (operationDialog is { IsVisible: true })
        {
            operationDialog.Activate();
            return Task.CompletedTask;
        }
        Window? owner = Window.GetWindow(this);
        if (owner is null) return Task.CompletedTask;
        var targetProfileId = model.Workspace?.ProfileId;
        // Rules by kind. Export needs an export intent even when the workspace is read-only. On a
        // read-only workspace, only Duplicate and Delete may proceed, and only when an
        // inactive-profile intent exists. Export, Duplicate and Cover are also blocked by a
        // community lock, while Delete is not. For example, Cover on a read-only workspace always
        // returns here.
        if (targetProfileId is null || model.Workspace?.ProfileId != targetProfileId.Value || ConvertingAudio()
            || (kind == "Export"
                ? model.CaptureInspectionExportIntent() is null
                : model.Workspace!.IsReadOnly && (kind is not ("Duplicate" or "Delete")
                    || model.CaptureInactiveProfileIntent() is null))
            || ((kind is "Export" or "Duplicate" or "Cover") && CommunityLocked()))
        {
            return Task.CompletedTask;
        }
        operationDialog = new StudioOperationDialog(model, owner, kind, CopyDraftIssues);
        StudioModal.Show(operationDialog, owner);
        return Task.CompletedTask;
    }
    private bool ConvertingAudio()
    {
        return model.Workspace is { } workspace && model.IsConvertingAudio(workspace.ProfileId);
    }
    /// <summary>
    /// Sizes the cover frame from the identity text's height and the image's aspect ratio. The
    /// corner inset is kept out of the scaling. For example, with height 80 and a 2:1 image the
    /// width is (80−8)×2+8 = 152. If the width is above the allowed share of the group width, the
    /// width is capped and the height is recomputed. A cap of 120 gives (120−8)/2+8 = 64.
    /// </summary>
    internal void ApplyCoverSize()
    {
        var height = Math.Max(CoverMinimumHeight, IdentityText.ActualHeight);
        double cornerInset = 8;
        // Aspect is clamped to 0.5–2.5, so very tall or very wide images stay bounded. It falls
        // back to 1 when there is no bitmap or a dimension is zero.
        var aspect = CoverThumbnail.Source is BitmapSource { PixelWidth: > 0, PixelHeight: > 0 } source
            ? Math.Clamp((double)source.PixelWidth / source.PixelHeight, 0.5, 2.5)
            : 1;
        var width = Math.Round((height - cornerInset) * aspect + cornerInset);
        var actualWidth = ProfileIdentityGroup.ActualWidth;
        if (actualWidth > 0 && width > Math.Max(CoverMinimumHeight, actualWidth * CoverMaximumShare))
        {
            width = Math.Round(Math.Max(CoverMinimumHeight, actualWidth * CoverMaximumShare));
            height = Math.Round((width - cornerInset) / aspect + cornerInset);
        }
        // Sizes are written only when they change by more than half a pixel, so repeated calls
        // with equal results do not set the size again.
        if (Math.Abs(HeaderCoverFrame.Height - height) > .5) HeaderCoverFrame.Height = height;
        if (Math.Abs(HeaderCoverFrame.Width - width) > .5) HeaderCoverFrame.Width = width;
    }
    /// <summary>
    /// Recomputes every header action from the model state. The lock comes from a download origin.
    /// Conversion disables cover, export, duplicate and delete. Delete stays enabled under a
    /// community lock, but rename does not.
    /// </summary>
    void RefreshCoverHeader()
    {
        var converting = ConvertingAudio();
        AudioConversionNotice.Visibility = converting ? Visibility.Visible : Visibility.Collapsed;
        var writable = model.Workspace is { IsReadOnly: false };
        var inactive = !writable && model.CaptureInactiveProfileIntent() is not null;
        var processCover = writable && model.CoverProcessingAvailable;
        var exportable = model.CaptureInspectionExportIntent() is not null;
        // Export stays visible during a conversion even without an export intent, shown but
        // disabled.
        var available = exportable || converting;
        var workspace = model.Workspace;
        var origin = workspace is null ? null : model.DownloadOriginOf(workspace.ProfileId);
        var communityLocked = origin is not null;
        EditCover.IsEnabled = !converting && processCover && !communityLocked;
        ExportProfile.IsEnabled = !converting && exportable && !communityLocked;
        DuplicateProfile.IsEnabled = !converting && (writable || inactive) && !communityLocked;
        DeleteProfile.IsEnabled = !converting && (writable || inactive);
        RenameProfile.IsEnabled = !communityLocked;
        ExportProfile.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        // Publish always mirrors Export's enabled state, so it is set after Export.
        PublishProfile.IsEnabled = ExportProfile.IsEnabled;
        foreach (FrameworkElement locked in new FrameworkElement[]
        {
            EditCover, ExportProfile, DuplicateProfile, PublishProfile, RenameProfile
        })
        {
            if (communityLocked)
            {
                // The lock is explained WHERE it bites: a hover on a greyed action
                // says why. ShowOnDisabled is what makes a disabled control report
                // its tooltip at all.
                Loc.Bind(locked, FrameworkElement.ToolTipProperty, "Workspace.CommunityLocked");
                ToolTipService.SetShowOnDisabled(locked, true);
            }
            else locked.ClearValue(FrameworkElement.ToolTipProperty);
        }
        CommunityOriginBadges.Visibility = communityLocked ? Visibility.Visible : Visibility.Collapsed;
        if (origin is not null)
        {
            Loc.Bind(CommunityBadgeLabel, TextBlock.TextProperty, "Profiles.Card.Community");
            Loc.Bind(CommunityVersionLabel, TextBlock.TextProperty, "Community.VersionShort", origin.Version);
            CommunityAuthorLabel.Visibility = string.IsNullOrEmpty(origin.AuthorName)
                ? Visibility.Collapsed
                : Visibility.Visible;
            if (origin.AuthorName is { Length: > 0 } author)
                Loc.Bind(CommunityAuthorLabel, TextBlock.TextProperty, "Community.ByAuthor", author);
            Loc.Bind(CommunityOriginBadges, AutomationProperties.HelpTextProperty, "Workspace.CommunityLocked");
        }
        // This sets the separator first. The later lines only force it to Visible, so it shows
        // when Publish, Withdraw or Report is shown.
        PublishProfile.Visibility = PublishSeparator.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        var published = workspace is null ? null : model.PublishedOriginOf(workspace.ProfileId);
        WithdrawProfile.Visibility = published is not null ? Visibility.Visible : Visibility.Collapsed;
        if (WithdrawProfile.Visibility == Visibility.Visible) PublishSeparator.Visibility = Visibility.Visible;
        ReportProfile.Visibility = communityLocked ? Visibility.Visible : Visibility.Collapsed;
        ReportProfile.IsEnabled = !model.IsIsolatedReview;
        if (communityLocked) PublishSeparator.Visibility = Visibility.Visible;
        DuplicateProfile.Visibility = DeleteProfile.Visibility = writable || inactive
            ? Visibility.Visible
            : Visibility.Collapsed;
        EditCover.Visibility = processCover ? Visibility.Visible : Visibility.Collapsed;
        ProfileActionsMenu.Visibility = available || writable || inactive
            ? Visibility.Visible : Visibility.Collapsed;
        var card = model.SelectedProfile;
        // The source must be set before ApplyCoverSize, because the aspect ratio is read from
        // CoverThumbnail.Source.
        CoverThumbnail.Source = card?.Cover;
        CoverDefault.Visibility = card?.Cover is null ? Visibility.Visible : Visibility.Collapsed;
        ApplyCoverSize();
        EditCover.BindValue(AutomationProperties.HelpTextProperty,
            (object?)card?.CoverDiagnosticDisplay
            ?? PortabilityText.T(card?.Complete?.Cover is null ? "Cover.HeaderAbsent" : "Cover.HeaderInspect"));
        // Runs only while the view is visible. The returned task is not awaited.
        if (IsVisible && card is not null) model.SetCoverVisibleAsync(card, true);
    }
    /// <summary>
    /// Builds the recording panel top to bottom. The order of the Children.Add calls is the visual
    /// order: header texts, then a bordered viewport holding the phase/timer row, envelope, level
    /// bar and signal row, then the action rows in RecordingFooter.
    /// </summary>
    void BuildRecordingPanel()
    {
        var recordingHeading = Text(RecordingFields, "RecordingHeading", null);
        recordingHeading.BindValue(TextBlock.TextProperty, WorkspaceText.T("Recording.NewVariant"));
        recordingHeading.FontWeight = FontWeights.SemiBold;
        recordingHeading.Margin = new Thickness(0, 0, 0, 10);
        recordingDescription = Text(RecordingFields, "RecordingDescription", null);
        recordingDescription.TextWrapping = TextWrapping.Wrap;
        recordingDescription.Margin = new Thickness(0, 0, 0, 4);
        var label = Text(RecordingFields, "ProvisionalVariantLabel", null);
        label.BindValue(TextBlock.TextProperty, WorkspaceText.T("Recording.New"));
        label.FontWeight = FontWeights.SemiBold;
        label.Margin = new Thickness(0, 0, 0, 2);
        recordingMicrophone = Text(RecordingFields, "RecordingMicrophone", null);
        recordingMicrophone.TextWrapping = TextWrapping.NoWrap;
        recordingMicrophone.TextTrimming = TextTrimming.CharacterEllipsis;
        recordingMicrophone.Margin = new Thickness(0, 2, 0, 2);
        var recordingBody = new StackPanel();
        var recordingViewport = new Border
        {
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8), Margin = new Thickness(0, 4, 0, 6), Child = recordingBody
        };
        recordingViewport.SetResourceReference(Border.BackgroundProperty, "Studio.Surface");
        recordingViewport.SetResourceReference(Border.BorderBrushProperty, "Studio.Border");
        RecordingFields.Children.Add(recordingViewport);
        // Two columns: the phase text stretches in column 0, and the timer takes its natural width
        // in column 1.
        var state = new Grid();
        state.ColumnDefinitions.Add(new ColumnDefinition());
        state.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        recordingBody.Children.Add(state);
        recordingPhase = Text(state, "RecordingPhase", null);
        recordingPhase.FontWeight = FontWeights.SemiBold;
        recordingPhase.BindValue(TextBlock.TextProperty, RecordingPhase(RecordingStage.Ready));
        recordingPhase.VerticalAlignment = VerticalAlignment.Center;
        recordingPhase.TextWrapping = TextWrapping.Wrap;
        recordingPhase.Margin = new Thickness(0, 0, 12, 0);
        recordingPhase.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Accent");
        // A polite live setting lets screen readers announce phase changes without interrupting.
        AutomationProperties.SetLiveSetting(recordingPhase, AutomationLiveSetting.Polite);
        recordingTimer = Text(state, "RecordingElapsed", "00:00.00");
        recordingTimer.FontSize = 22;
        recordingTimer.FontWeight = FontWeights.SemiBold;
        // Fixed left-to-right layout keeps the timer digits, envelope and level bar from being
        // mirrored in a right-to-left language.
        recordingTimer.FlowDirection = FlowDirection.LeftToRight;
        Grid.SetColumn(recordingTimer, 1);
        recordingTimer.VerticalAlignment = VerticalAlignment.Center;
        recordingTimer.Margin = new Thickness(0);
        recordingTimer.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Accent");
        recordingEnvelope = this.Identify(new RecordingEnvelope
        {
            FlowDirection = FlowDirection.LeftToRight,
            Height = 96,
            Margin = new Thickness(0, 6, 0, 6)
        }, "RecordingEnvelope", "");
        recordingEnvelope.BindValue(AutomationProperties.NameProperty,
            WorkspaceText.T("Recording.PeakHistory"));
        recordingEnvelope.BindValue(AutomationProperties.HelpTextProperty,
            WorkspaceText.T("Recording.PeakHistoryHelp"));
        recordingBody.Children.Add(recordingEnvelope);
        recordingLevel = this.Identify(new ProgressBar
        {
            FlowDirection = FlowDirection.LeftToRight,
            Minimum = 0,
            Maximum = 1,
            Height = 8,
            Margin = new Thickness(0, 4, 0, 4)
        }, "RecordingInputLevel", "");
        recordingLevel.BindValue(AutomationProperties.NameProperty,
            WorkspaceText.T("Recording.LiveInputLevel"));
        recordingLevel.SetResourceReference(Control.BackgroundProperty, "Studio.Border");
        recordingLevel.BorderThickness = new Thickness(0);
        recordingLevel.Foreground = new SolidColorBrush(Color.FromRgb(127, 224, 142));
        recordingBody.Children.Add(recordingLevel);
        var signal = new Grid();
        signal.ColumnDefinitions.Add(new ColumnDefinition());
        signal.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        recordingBody.Children.Add(signal);
        recordingSignalStatus = Text(signal, "RecordingSignalStatus", null);
        recordingSignalStatus.BindValue(TextBlock.TextProperty, WorkspaceText.T("Recording.SignalNotStarted"));
        recordingSignalStatus.TextWrapping = TextWrapping.Wrap;
        recordingMaximum = Text(signal, "RecordingMaximum", null);
        Grid.SetColumn(recordingMaximum, 1);
        recordingMaximum.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Secondary");
        recordingSignalStatus.Margin = new Thickness(0, 2, 0, 2);
        recordingMaximum.Margin = new Thickness(0, 2, 0, 2);
        var record = ActionRow(RecordingFooter);
        // The primary button uses the id StopRecording but starts with the Start label.
        // RecordingActionText finds buttons by these ids, so it must run after Action has
        // registered them.
        var recordAction = Action(record, "StopRecording", "", RecordingPrimary);
        recordAction.SetResourceReference(FrameworkElement.StyleProperty, "Studio.Primary");
        RecordingActionText("StopRecording", "Recording.Start");
        Action(record, "CancelRecording", "", () => LastAction = model.CancelRecordingTakeAsync());
        RecordingActionText("CancelRecording", "Recording.CancelTake");
        var input = ActionRow(RecordingFooter);
        var inputHeading = Text(input, "RecordingInputHeading", null);
        inputHeading.BindValue(TextBlock.TextProperty, WorkspaceText.T("Recording.Input"));
        Action(input, "RecordingMicrophones", "", () =>
            model.NavigateToEditor(StudioDestination.Microphones, "RecordingInput"));
        RecordingActionText("RecordingMicrophones", "Recording.OpenMicrophones");
        var diagnostics = new StackPanel();
        recordingTechnical = Text(diagnostics, "RecordingTechnical", null);
        recordingTechnical.TextWrapping = TextWrapping.Wrap;
        // Each text's automation name is bound to its own Text, so assistive tools read the
        // current content as it changes.
        foreach (var text in new[]
        {
            recordingDescription, label, recordingMicrophone, recordingPhase, recordingTimer,
            recordingMaximum, recordingSignalStatus, recordingTechnical
        })
        {
            text.SetBinding(AutomationProperties.NameProperty,
                new Binding(nameof(TextBlock.Text)) { Source = text });
        }
    }
    /// <summary>
    /// Looks up the button by id, which throws if the id was never registered. It casts the
    /// button's Content to TextBlock and binds both the visible label and the automation name to
    /// the same localized message.
    /// </summary>
    private void RecordingActionText(string id, string suffix)
    {
        var message = WorkspaceText.T(suffix);
        ((TextBlock)actions[id].Content).BindValue(TextBlock.TextProperty, message);
        actions[id].BindValue(AutomationProperties.NameProperty, message);
    }
    /// <summary>
    /// Pairs the row property with LocalizationService.Revision. When Revision changes, the
    /// converter runs again and the rows follow a language switch.
    /// </summary>
    static MultiBinding RecordingRowBinding(string path)
    {
        return new MultiBinding
        {
            Mode = BindingMode.OneWay,
            Converter = new RecordingRowDisplay(),
            Bindings = { new Binding(path), new Binding(nameof(LocalizationService.Revision))
                { Source = LocalizationService.Current } }
        };
    }
    /// <summary>
    /// Builds a two-line row template with a label and a detail, then hands it and the existing
    /// template to RecordingRowTemplate. ItemTemplate is read before it is cleared. WPF ignores
    /// ItemTemplateSelector while ItemTemplate is set.
    /// </summary>
    void InitializeRecordingPresentation()
    {
        var factory = new FrameworkElementFactory(typeof(StackPanel));
        var title = new FrameworkElementFactory(typeof(TextBlock));
        title.SetBinding(TextBlock.TextProperty, RecordingRowBinding("Label"));
        title.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Accent");
        title.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        factory.AppendChild(title);
        var detail = new FrameworkElementFactory(typeof(TextBlock));
        detail.SetBinding(TextBlock.TextProperty, RecordingRowBinding("Detail"));
        detail.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Secondary");
        detail.SetResourceReference(TextBlock.FontSizeProperty, "Studio.SmallSize");
        detail.SetValue(MarginProperty, new Thickness(0, 5, 0, 0));
        factory.AppendChild(detail);
        Variants.ItemTemplateSelector = new RecordingRowTemplate(
            Variants.ItemTemplate, new DataTemplate { VisualTree = factory });
        Variants.ItemTemplate = null;
        // The DispatcherTimer constructor that takes a callback starts the timer at once, so Stop
        // is needed. The 50 ms signal pulse only runs when started elsewhere.
        recordingPulse = new DispatcherTimer(TimeSpan.FromMilliseconds(50), DispatcherPriority.Background, (_, _) => RefreshRecordingSignal(), Dispatcher);
        recordingPulse.Stop();
        // Once a second, while the view is visible, not recording, and the last availability check
        // said unavailable, this drops the cached observation and calls SetEnabled so availability
        // is checked again. The timer runs only between Loaded and Unloaded.
        recordingAvailabilityPulse = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) =>
        {
            if (IsVisible && model.Recording?.IsActive != true && recordingAvailability is { Available: false })
            {
                recordingObservation = null;
                SetEnabled();
            }
        }, Dispatcher);
        recordingAvailabilityPulse.Stop();
        Loaded += (_, _) => recordingAvailabilityPulse.Start();
        Unloaded += (_, _) => recordingAvailabilityPulse.Stop();
    }
}
