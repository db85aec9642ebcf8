/*
 * Builds the workspace editing controls (pitch and speed sliders, playback policy,
 * page/slot/variant actions, gain inputs, recording and status areas) and keeps sliders and text
 * editors in step with the model. Every add or delete action goes through Run with a session
 * delegate, and its result callback moves the selection state (pageId, slotTarget,
 * navigationIndependent, revealId) to the new item. Slider edits are tracked as ProcessingDraft
 * entries in sliderDrafts from gesture start until Submit is called. ProjectSlider decides whether
 * an incoming model value may overwrite a slider that still holds a draft. Project records the
 * target and value per text editor and discards per-editor draft state when the target changes.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using NorreVio.Core.Application;
using NorreVio.Core.Domain;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;

namespace NorreVio.Desktop.Studio;

partial class ProfileWorkspaceView
{
    private void BuildAuthoringControls()
    {
        // The processing band goes first so that both sliders and the policy choice below are
        // placed inside it.
        ProfileFields.Children.Add(processingBand);
        // Pitch runs from -12 to 12 and speed from 0.5 to 2, and each slider is tied to its
        // WorkspaceNumberField for submission.
        ProcessingField(
            IssueCopy.Text("Workspace.Field.Pitch", "Profile pitch · st"),
            "ProfilePitch",
            out pitchSlider,
            "PitchSlider",
            -12,
            12,
            WorkspaceNumberField.PitchSemitones);
        ProcessingField(
            IssueCopy.Text("Workspace.Field.Speed", "Playback speed · ×"),
            "ProfileSpeed",
            out speedSlider,
            "SpeedSlider",
            0.5,
            2,
            WorkspaceNumberField.Speed);
        // The read-only effective values go in the metadata area, apart from the sliders that set
        // them.
        effectivePitch = Text(ProfileMetadataFields, "EffectivePitch");
        effectiveSpeed = Text(ProfileMetadataFields, "EffectiveSpeed");
        // The policy band is also added to processingGroups, so it is grouped with the processing
        // fields.
        var policyBand = new StackPanel();
        processingBand.Children.Add(policyBand);
        processingGroups.Add(policyBand);
        // Every PlaybackPolicy enum value is boxed to object so the generic Choice helper can list
        // it.
        policyBox = Choice(policyBand, "PlaybackPolicy",
            WorkspaceText.T("Field.PlaybackPolicy"), [.. Enum.GetValues<PlaybackPolicy>().Cast<object>()],
            PolicyChanged);
        var processingHelp = new StackPanel();
        var processingHelpText = Text(processingHelp, "ProcessingHelp", WorkspaceText.T("Processing.Help"));
        processingHelpText.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Secondary");
        processingHelpText.SetResourceReference(Control.FontSizeProperty, "Studio.SmallSize");
        // The help text sits inside an Expander so it stays collapsed until opened, and the header
        // text is bound through Loc.
        var processingAbout = new Expander { Content = processingHelp, FontSize = 12 };
        Loc.BindValue(processingAbout,
            HeaderedContentControl.HeaderProperty,
            WorkspaceText.T("Processing.AboutExact"));
        processingAbout.SetResourceReference(ForegroundProperty, "Studio.Secondary");
        processingAbout.SetResourceReference(Control.FontSizeProperty, "Studio.SmallSize");
        ProfileMetadataFields.Children.Add(processingAbout);
        Loc.BindValue(pitchSlider, ToolTipProperty, WorkspaceText.T("Processing.PitchHint"));
        Loc.BindValue(speedSlider, ToolTipProperty, WorkspaceText.T("Processing.SpeedHint"));

        // Each add action builds its default name from localized text when clicked, so the current
        // language is used.
        var pageRow = ActionRow(PageActions);
        Action(pageRow, "AddPage", WorkspaceText.T("Action.AddPage"), () =>
        {
            var suggested = WorkspaceText.T("Default.Page").ToString();
            Run(context => session => session.AddWorkspacePage(
                context, suggested), true, "Add Page", result =>
                {
                    // Selecting the new page clears any slot target and leaves independent
                    // navigation, so the editor moves onto the page itself.
                    pageId = result.AddedId;
                    slotTarget = null;
                    navigationIndependent = false;
                    revealId = result.AddedId;
                });
        });
        Action(pageRow, "DeletePage", WorkspaceText.T("Action.Delete"),
            () =>
            {
                // A false return from DeleteMultipleSelection makes the handler delete just the
                // page in the current context through the session.
                if (!DeleteMultipleSelection(Pages))
                {
                    Run(context => session => session.DeleteWorkspacePage(
                        context), false, "Delete Page", null, true);
                }
            });
        var independentRow = ActionRow(IndependentActions);
        // Independent slots are created with true as the third AddWorkspaceSlot argument, and page
        // slots with false.
        Action(independentRow, "AddIndependentSlot", WorkspaceText.T("Action.AddSlot"), () =>
        {
            var suggested = WorkspaceText.T("Default.Independent").ToString();
            Run(context => session => session.AddWorkspaceSlot(
                context, suggested, true), true, "Add Independent Slot",
                result =>
                {
                    // Navigation moves only when the session returned an id and a profile is
                    // displayed; otherwise the selection stays as it was.
                    if (result.AddedId is Guid id && displayed is not null)
                    {
                        navigationIndependent = true;
                        slotTarget = new SlotTarget(displayed.Id,
                            new IndependentLocation(), id);
                        revealId = id;
                    }
                });
        });
        Action(independentRow, "DeleteIndependentSlot", WorkspaceText.T("Action.Delete"),
            () =>
            {
                if (!DeleteMultipleSelection(Independent))
                {
                    Run(context => session => session.DeleteWorkspaceSlot(
                        context), false, "Delete Independent Slot", null, false, true);
                }
            });
        var slotRow = ActionRow(SlotActions);
        Action(slotRow, "AddSlot", WorkspaceText.T("Action.AddSlot"), () =>
        {
            var suggested = WorkspaceText.T("Default.Slot").ToString();
            Run(context => session => session.AddWorkspaceSlot(
                context, suggested, false), false, "Add Slot", result =>
                {
                    // A page-local slot also needs a current pageId, because its location is built
                    // from that page.
                    if (result.AddedId is Guid id && displayed is not null &&
                        pageId is Guid page)
                    {
                        slotTarget = new SlotTarget(displayed.Id,
                            new PageLocalLocation(page), id);
                        revealId = id;
                    }
                }, true);
        });
        Action(slotRow, "DeleteSlot", WorkspaceText.T("Action.Delete"),
            () =>
            {
                if (!DeleteMultipleSelection(Slots))
                {
                    Run(context => session => session.DeleteWorkspaceSlot(
                        context), false, "Delete Slot", null, false, true);
                }
            });
        // Issues about the page's slots are shown under the slot action row.
        pageSlotsIssue = new ContextIssuePresenter();
        SlotActions.Children.Add(pageSlotsIssue);
        var variantRow = new StackPanel { Orientation = Orientation.Horizontal };
        Action(variantRow, "AddVariant", WorkspaceText.T("Action.AddAudio"), () => AddWav(false));
        Action(variantRow, "RecordVariant", WorkspaceText.T("Action.Record"), Record).
            SetResourceReference(FrameworkElement.StyleProperty, "Studio.Primary");
        Action(variantRow, "DeleteVariant", WorkspaceText.T("Action.Delete"),
            () =>
            {
                if (!DeleteMultipleSelection(Variants))
                {
                    Run(context => session => session.DeleteWorkspaceVariant(
                        context), false, "Delete Variant");
                }
            });
        BuildVariantToolbar(variantRow);
        // Two equal star columns: the selection mode goes on the left, and slot gain goes on the
        // right with a 12 unit gap between them.
        for (var i = 0; i < 2; i++)
        {
            SlotFields.ColumnDefinitions.Add(new ColumnDefinition());
        }

        var slotLeft = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        SlotFields.Children.Add(slotLeft);
        var slotRight = new StackPanel();
        Grid.SetColumn(slotRight, 1);
        SlotFields.Children.Add(slotRight);
        Editor(slotRight, "SlotGain", IssueCopy.Text(
            "Workspace.Field.SlotGain", "Slot Gain · multiplier"));
        modeBox = Choice(slotLeft, "SlotSelectionMode", WorkspaceText.T("Field.VariantSelection"),
            [.. Enum.GetValues<NorreVio.Core.Domain.SelectionMode>().Cast<object>()], ModeChanged);
        // The variant gain row is an auto-width label column and a column that takes the rest of
        // the width for the mode toggle and gain value.
        var variantPanel = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        InspectorFields.Children.Add(variantPanel);
        variantPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        variantPanel.ColumnDefinitions.Add(new ColumnDefinition());
        var gainLabel = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 110
        };
        Loc.BindValue(gainLabel, TextBlock.TextProperty, WorkspaceText.T("Field.VariantGain"));
        gainLabel.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Secondary");
        gainLabel.SetResourceReference(Control.FontSizeProperty, "Studio.SmallSize");
        variantPanel.Children.Add(gainLabel);
        var gainControls = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(gainControls, 1);
        variantPanel.Children.Add(gainControls);
        var gainOwner = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 2, 12, 2)
        };
        gainControls.Children.Add(gainOwner);
        gainModeBox = Choice(gainOwner, "VariantGainMode", WorkspaceText.T("Field.VariantGain"),
            [VariantGainChoice.Inherit, VariantGainChoice.Custom], GainModeChanged);
        // Choice puts a child into gainOwner ahead of the combo box, and it is removed here
        // because gainLabel already captions this row.
        gainOwner.Children.RemoveAt(0);
        gainModeBox.SetResourceReference(FrameworkElement.StyleProperty, "Studio.SegmentedComboBox");
        gainModeBox.Margin = new Thickness(0);
        // Closing the drop-down as soon as it opens makes the combo box act as a two-segment
        // toggle instead of a list.
        gainModeBox.DropDownOpened += (_, _) => gainModeBox.IsDropDownOpen = false;
        // Left and Right choose a segment directly. Any other key, or a disabled box, is passed on
        // without being handled.
        gainModeBox.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is not Key.Left and not Key.Right || !gainModeBox.IsEnabled) return;
            // The result is 1 (Custom) when the key points right on screen. Left in left-to-right
            // gives true^false, negated to 0 (Inherit). Left in right-to-left gives true^true,
            // negated to 1 (Custom).
            var next = !(e.Key is Key.Left ^
                gainModeBox.FlowDirection == FlowDirection.RightToLeft) ? 1 : 0;
            if (gainModeBox.SelectedIndex != next) gainModeBox.SelectedIndex = next;
            e.Handled = true;
        };
        // The inherited text and the custom editor share one grid cell and sit on top of each
        // other. MinHeight keeps the row from jumping when the visible one changes.
        var gainStatus = new Grid
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 2),
            MinHeight = 32
        };
        gainControls.Children.Add(gainStatus);
        inheritedGain = Text(gainStatus, "InheritedSlotGain");
        inheritedGain.VerticalAlignment = VerticalAlignment.Center;
        inheritedGain.TextWrapping = TextWrapping.NoWrap;
        inheritedGain.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Secondary");
        inheritedGain.SetResourceReference(Control.FontSizeProperty, "Studio.SmallSize");
        gainStatus.Children.Add(customGainFields);
        customGainFields.Width = 240;
        Editor(customGainFields, "VariantGain",
            IssueCopy.Text("Workspace.Field.CustomGain", "Custom Gain · multiplier"));
        // The first child Editor added, its own caption, is collapsed so that only the input shows
        // beside the toggle.
        customGainFields.Children[0].Visibility = Visibility.Collapsed;
        // The controls are docked to the right and added first, so the health issue presenter
        // fills the remaining width on the left.
        var recordingHeader = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        InspectorFields.Children.Add(recordingHeader);
        var recordingControls = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(recordingControls, Dock.Right);
        recordingHeader.Children.Add(recordingControls);
        healthIssue = new ContextIssuePresenter();
        recordingHeader.Children.Add(healthIssue);
        var recordingToolbar = new StackPanel();
        Action(recordingToolbar, "PreviewVariant", WorkspaceText.T("Action.Preview"), Preview).
            SetResourceReference(FrameworkElement.StyleProperty, "Studio.Primary");
        // Recheck runs the session's asynchronous recheck and starts out collapsed.
        var recheckButton = Action(recordingControls, "RecheckVariant",
            WorkspaceText.T("Action.Recheck"), () => RunAsync(
                context => session => session.RecheckWorkspaceVariantAsync(context), "Recheck Variant"));
        recheckButton.Visibility = Visibility.Collapsed;
        Action(InspectorHeaderActions, "ReplaceVariantAsset",
            WorkspaceText.T("Action.ReplaceAudio"), () => AddWav(true)).
            Margin = new Thickness(0);
        previewStatus = Text(InspectorFields, "PreviewStatus");
        recordingStatus = Text(InspectorFields, "RecordingStatus");
        InitializeVariantContext();
        recordingInspectionIssue = new ContextIssuePresenter();
        ProfileMetadataFields.Children.Add(recordingInspectionIssue);
        BuildRecordingPanel();
        workspaceIssue = new ContextIssuePresenter();
        InitializeGroupedDiagnostics();
        operationStatus = Text(StatusFields, "WorkspaceOperationStatus");
        draftNotice = Text(StatusFields, "InvalidDraftLossNotice");
        draftNotice.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Warning");
        // With Polite live regions, screen readers announce changes to operation and draft-loss
        // text without interrupting.
        AutomationProperties.SetLiveSetting(operationStatus, AutomationLiveSetting.Polite);
        AutomationProperties.SetLiveSetting(draftNotice, AutomationLiveSetting.Polite);
    }
    /// <summary>
    /// Builds one snapping slider and wires the draft lifecycle: a pointer gesture creates a draft,
    /// value changes bump its version, and a finished gesture, a committed accessible value or
    /// key-up submits. A cancel restores the value from before the gesture.
    /// </summary>
    private Slider Slider(Panel owner, string id, double min, double max, double step,
        WorkspaceNumberField field)
    {
        // Layout is forced left-to-right so the numeric axis is not mirrored in right-to-left
        // languages. Snapping with SmallChange and LargeChange both equal to the step makes every
        // keyboard or pointer move land on a tick.
        var slider = Identify(new ProcessingSlider
        {
            FlowDirection = FlowDirection.LeftToRight,
            Minimum = min, Maximum = max, TickFrequency = step,
            SmallChange = step, LargeChange = step,
            IsSnapToTickEnabled = true, IsMoveToPointEnabled = true,
            AutoToolTipPrecision = 1, Height = 30,
            Margin = new Thickness(0, 1, 0, 4)
        }, id, WorkspaceText.T(field == WorkspaceNumberField.Speed
            ? "Processing.SpeedAccessible" : "Processing.PitchAccessible"));
        slider.SetResourceReference(FrameworkElement.StyleProperty, "Studio.ProcessingSlider");
        owner.Children.Add(slider);

        // focusSubmission holds the latest keyboard-path Submit, so losing focus can wait for it
        // before dropping the draft.
        Task focusSubmission = Task.CompletedTask;
        float? focusNumericValue = null;
        // TryAdd keeps an existing draft if one is already there. Capturing the page context fails
        // loudly when no target is available. A non-finite current value is stored as 0 for the
        // original.
        slider.PointerGestureStarting += () => sliderDrafts.TryAdd(slider,
             new ProcessingDraft(ContextFor(Target(pageOnly: true)) ??
                    throw new InvalidOperationException(
                        "Workspace authoring context is unavailable"),
                  float.IsFinite((float)slider.Value) ? (float)slider.Value : 0)
            { PrecedingNumericValue = focusNumericValue });
        // Only sliders with an active draft count changes. The version lets ProjectSlider tell
        // whether the user moved the slider after the last accepted value.
        slider.ValueChanged += (_, _) =>
        {
            if (sliderDrafts.TryGetValue(slider, out var draft))
            {
                // unchecked lets the counter wrap instead of throwing at int.MaxValue; only
                // equality with AcceptedVersion is compared.
                draft.Version = unchecked(draft.Version + 1);
                if (draft.Submitting) draft.Value = (float)slider.Value;
            }
        };
        // Finishing a pointer gesture or an accessible commit always removes the draft, but
        // submits only when a draft existed and the value is finite.
        void Concluded()
        {
            if (!sliderDrafts.TryGetValue(slider, out var draft) ||
                !float.IsFinite((float)slider.Value))
            {
                sliderDrafts.Remove(slider);
                return;
            }
            sliderDrafts.Remove(slider);
            // The empty dispatcher call first lets work already queued on the UI thread run, and
            // then Submit runs on the UI thread with the slider's value at that moment. The
            // resulting task is not awaited.
            _ = Task.Run(async () =>
            {
                await Application.Current.Dispatcher.InvokeAsync(() => { });
                return await Application.Current.Dispatcher.InvokeAsync(
                    () => Submit(field, slider.Value));
            }).Unwrap();
        }
        // The keyboard path submits at once on the calling thread and keeps the task so the focus
        // handler can await it.
        void ConcludedAsync()
        {
            if (!sliderDrafts.TryGetValue(slider, out var draft) ||
                !float.IsFinite((float)slider.Value))
            {
                sliderDrafts.Remove(slider);
                return;
            }
            sliderDrafts.Remove(slider);
            focusSubmission = Submit(field, slider.Value);
        }
        // Removing the draft before restoring Original keeps the restore from bumping a version. A
        // NaN original is left alone and the slider keeps its current value.
        void Cancel()
        {
            var cancelled = sliderDrafts.GetValueOrDefault(slider);
            sliderDrafts.Remove(slider);
            if (cancelled is not null)
            {
                if (double.IsFinite(cancelled.Original))
                {
                    slider.Value = cancelled.Original;
                }
            }
            slider.CancelPendingGesture();
        }
        slider.PointerGestureCompleted += Concluded;
        slider.AccessibleValueCommitted += Concluded;
        slider.PointerGestureCancelled += Cancel;
        // Key-up counts only while the slider itself has keyboard focus.
        slider.PreviewKeyUp += (_, e) => { if (Keyboard.FocusedElement == slider) ConcludedAsync(); };
        // Focus events bubbling up from inner parts are ignored. The draft is removed only after
        // any keyboard submission has finished.
        slider.LostKeyboardFocus += async (_, e) =>
        {
            if (e.OriginalSource != slider) return;
            await focusSubmission;
            sliderDrafts.Remove(slider);
        };
        return slider;
    }

    /// <summary>
    /// Shows a model value on a slider. While a draft is active and its context is still visible
    /// and editable, some values are ignored so the user's pending edit is not overwritten.
    /// </summary>
    private void ProjectSlider(Slider slider, float value)
    {
        if (sliderDrafts.TryGetValue(slider, out var draft))
        {
            if (model.IsAuthoringContextVisible(draft.Context) &&
                model.Workspace is { IsReadOnly: false } presentation)
            {
                // A projection from a revision older than the one that accepted this draft is
                // stale and dropped.
                if (presentation.Content?.Revision is long currentRevision &&
                    currentRevision < draft.AcceptedRevision) return;
                // A model value equal to the value before focus or to the value just submitted
                // becomes the new baseline, so the echo of a submission is recognised.
                if (draft.PrecedingNumericValue == value) draft.Original = value;
                if (draft.SubmittedValue == value) draft.Original = value;
                // A value equal to the baseline is skipped while a submission is in flight, after
                // later user moves (version mismatch), or before anything has been accepted
                // (revision 0).
                if (value.Equals(draft.Original) && (draft.Submitting ||
                    draft.AcceptedVersion != draft.Version || draft.AcceptedRevision == 0)) return;
            }
            // In every other case the model value wins: the draft and any gesture still in
            // progress are dropped.
            sliderDrafts.Remove(slider);
            (slider as ProcessingSlider)?.CancelPendingGesture();
        }
        // Out-of-range values are clamped, for example 15 on the pitch slider shows 12. NaN and
        // infinity leave the slider unchanged.
        if (float.IsFinite(value)) slider.Value = Math.Clamp(value, (float)slider.Minimum, (float)slider.Maximum);
    }

    /// <summary>
    /// RequireSlot is called only when the target names a slot; a null target yields no context.
    /// </summary>
    private WorkspaceAuthoringContext? ContextFor(EditorTarget? target) =>
        target is null ? null : model.CaptureAuthoringContext(target.Page,
            target.Slot is null ? null : target.RequireSlot(), target.Variant);

    /// <summary>
    /// pageOnly drops the slot, variant and location. slotOnly drops only the variant.
    /// </summary>
    private EditorTarget? Target(bool pageOnly = false, bool slotOnly = false)
    {
        if (displayed is null) return null;
        var location = slotTarget?.Location as IndependentLocation;
        // For an independent slot the page id is left out unless pageOnly is set. For example,
        // slotOnly on an independent slot gives no page, the slot id and no variant.
        return new(displayed.Id,
            location is null || pageOnly ? pageId : null,
            pageOnly ? null : slotTarget?.SlotId, pageOnly || slotOnly ? null : variantId)
        { Location = pageOnly ? null : slotTarget?.Location };
    }

    /// <summary>
    /// The indexers assume id was registered in editors and fieldIssues when the editor was built.
    /// </summary>
    private void Project(string id, string value, EditorTarget? target, string? semanticValue = null)
    {
        var editor = editors[id];
        // The draft state belongs to the old target, so moving to a different target reports a
        // rejected draft as lost and clears its admission, issue and culture before showing the
        // new value.
        if (projectedTargets.TryGetValue(editor, out var previous) && previous != target)
        {
            // The loss is reported only when the draft is still uncommitted and already has a
            // rejection error.
            if (editor.HasUncommittedDraft && editor.RejectedDraftError is not null)
                model.ReportDraftLoss();
            draftAdmissions.Remove(editor);
            fieldIssues[id].Present(id, null, null, returnFocus: true);
            numberDraftCultures.Remove(editor);
        }
        // The semantic value falls back to the displayed text when none is given.
        projectedTargets[editor] = target;
        projectedValues[editor] = value;
        projectedSemanticValues[editor] = semanticValue ?? value;
        ProjectEditorText(editor, value, target);
        // Editing is allowed only with a target and a workspace that is not read-only.
        editor.IsEnabled = target is not null && model.Workspace is { IsReadOnly: false };
        // An admission with no pending draft has nothing left to guard, so it is removed.
        if (!editor.HasUncommittedDraft) draftAdmissions.Remove(editor);
    }

    /// <summary>
    /// One decimal place in the current UI culture, for example 1.5 shows as "1,5" in a culture
    /// that uses a comma for decimals. Null becomes an empty string.
    /// </summary>
    private static string DecimalProcessing(float? value) => value?.ToString("0.0", LocalizationService.Current.Culture) ?? "";
}
