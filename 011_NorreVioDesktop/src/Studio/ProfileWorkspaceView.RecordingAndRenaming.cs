/*
 * Drives the in-place recording row and inline renaming in the workspace view.
 * BindRecordingVariants adds a provisional row for an active recording on the visible slot and
 * selects it. When the recording ends, it restores a selection only if the user has not navigated
 * since, which it checks with selectionGeneration. RefreshRecordingPresentation switches between
 * the recording surface and the inspector and fills in the recording text, while
 * RefreshRecordingSignal updates the timer, envelope and level. Renaming swaps a tagged TextBlock
 * for a NameDraft TextBox in the same panel position. It commits on Enter or loss of focus,
 * cancels on Escape or a context change, then puts the label back.
 */
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;
using NorreVio.Overlay;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Threading;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// The native Studio surface for the application-owned context-first profile workspace. The view uses that
/// projection for identity, ordered collection containers, chronological slot variants, empty states,
/// dependency messages, and availability; detailed editors attach below without owning the workspace's
/// selection, revision, or busy state.
/// </summary>
public partial class ProfileWorkspaceView : UserControl, IDisposable
{
    /// <summary>
    /// Rebuilds the Variants items from the selected slot, plus the provisional row while attached,
    /// and then chooses the selection.
    /// </summary>
    private void BindRecordingVariants()
    {
        var recording = model.Recording;
        // Attached only when the recording is active and aimed at the visible slot; a recording on
        // another slot leaves this list in its normal form.
        var attached = recording?.IsActive == true && recording.Target == slotTarget;
        var preparationChanged = false;
        if (attached)
        {
            // A new provisional row is made once per operation id; later calls for the same
            // operation keep the row and the saved selection.
            if (provisionalRow?.OperationId != recording!.OperationId)
            {
                // Saves the current variant and the selection generation so the selection can be
                // restored when the recording ends.
                previousRecordedSelection = variantId;
                recordingSelectionGeneration = selectionGeneration;
                provisionalRow = new ProvisionalRecordingRow(recording.OperationId);
                variantId = null;
                signalOperation = null;
                signalFrame = -1;
                recordingEnvelope?.Clear();
                preparationChanged = true;
            }
        }
        else if (provisionalRow is { } terminal)
        {
            // Restores only for the same operation on the same slot with the generation unchanged:
            // a published take selects the new variant, while a cancelled or failed one brings
            // back the previous selection.
            if (recording?.OperationId == terminal.OperationId &&
                recording.Target == slotTarget &&
                selectionGeneration == recordingSelectionGeneration)
            {
                variantId = recording.Stage == RecordingStage.Published ? recording.VariantId : previousRecordedSelection;
                detailRecordingOperation = recording.OperationId;
                detailRecordingSelection = selectionGeneration;
            }
            // The row is dropped once the recording is no longer attached, whether or not the
            // selection was restored.
            provisionalRow = null;
        }
        var rows = SelectedSlot?.Variants.Cast<object>().ToList() ?? new List<object>();
        // The provisional row is appended after all saved variants.
        if (attached) rows.Add(provisionalRow!);
        Items(Variants, rows);
        // A cancellation or failure may revert only a preparation from the same still-visible context. Switching
        // slots, pages, or profiles abandons that request outright instead of resurrecting stale choices.
        if (attached && selectionGeneration == recordingSelectionGeneration)
        {
            variantId = null;
            Variants.SelectedItem = provisionalRow;
        }
        else Variants.SelectedItem = SelectedVariant;
        // Scrolls only on the call that created the row, so later refreshes do not keep pulling
        // the list back to it.
        if (preparationChanged && Variants.SelectedItem == provisionalRow) Variants.ScrollIntoView(provisionalRow);
    }

    private void RefreshRecordingPresentation()
    {
        // Rebinding is held while the list is rebuilt, so the selection changes this causes count
        // as programmatic; the prior value is restored afterwards.
        var restore = rebinding;
        rebinding = true;
        try { BindRecordingVariants(); }
        finally { rebinding = restore; }

        var recording = model.Recording;
        // The recording surface shows only when the provisional row is the current selection.
        var recordingSelected = recording?.IsActive == true && recording.Target == slotTarget &&
                                Variants.SelectedItem is ProvisionalRecordingRow;
        var wasRecording = RecordingSurface.Visibility == Visibility.Visible;
        RecordingSurface.Visibility = recordingSelected ? Visibility.Visible : Visibility.Collapsed;
        InspectorScroll.Visibility = recordingSelected ? Visibility.Collapsed : Visibility.Visible;
        WaveformStripHost.Visibility = InspectorScroll.Visibility;
        // In the wide layout, the detail layout is applied again only when the recording surface's
        // visibility flips.
        if (wideLayout && wasRecording != recordingSelected) ApplyDetailLayout();
        SelectedVariantHeading.Visibility = recordingSelected ? Visibility.Collapsed : Visibility.Visible;
        InspectorHeaderActions.Visibility = recordingSelected ? Visibility.Collapsed : Visibility.Visible;
        SelectedVariantHeading.BindValue(TextBlock.TextProperty, recordingSelected ? WorkspaceText.T("Recording.NewVariant") :
            (object?)SelectedVariant?.Label ?? WorkspaceText.T("SelectedVariant"));
        SelectedVariantHeading.SetResourceReference(FrameworkElement.StyleProperty,
            recordingSelected || SelectedVariant is null ? (object)typeof(TextBlock) : "Studio.DataText");

        if (SelectedSlot is { } slot)
        {
            object heading = WorkspaceText.Count("VariantsHeading", slot.Variants.Length, WorkspaceText.Name(slot.Label));
            // The count covers saved variants only; while a provisional row exists, the heading is
            // wrapped in the recording heading text.
            if (provisionalRow is not null) heading = WorkspaceText.T("Recording.VariantsHeading", heading);
            VariantsHeading.BindDirectionalValue(heading);
            VariantsHeading.BindDirectionalToolTip(heading);
        }

        // Outside the recording surface, the pulse stops and the recording details are skipped.
        if (!recordingSelected)
        {
            recordingPulse?.Stop();
            return;
        }

        recordingDescription.BindDirectionalValue(WorkspaceText.T("Recording.Description",
            WorkspaceText.Name(SelectedSlot?.Label ?? "")));
        // Falls back to the configured-input text when the endpoint has no name.
        var microphone = WorkspaceText.T("Recording.Microphone", new object[] {
            recording!.EndpointName is { } name ? (object)WorkspaceText.Name(name) : WorkspaceText.T("Recording.ConfiguredInput") });
        recordingMicrophone.BindDirectionalValue(microphone);
        recordingMicrophone.BindDirectionalToolTip(microphone);
        recordingPhase.BindValue(TextBlock.TextProperty, RecordingPhase(recording.Stage));
        // The primary button reads Start in the Ready stage and Finish take in every other stage.
        RecordingActionText("StopRecording", recording.Stage == RecordingStage.Ready ? "Recording.Start" : "Recording.FinishTake");
        recordingMaximum.BindValue(TextBlock.TextProperty, WorkspaceText.T("Recording.Maximum",
            recording.MaximumSeconds, recording.Processing.Speed));
        recordingMaximum.BindValue(AutomationProperties.HelpTextProperty, WorkspaceText.T("Recording.MaximumHelp"));
        recordingTechnical.Text =
            $"Operation: {recording.OperationId}\n" +
            $"Profile: {recording.Target.ProfileId}\n" +
            $"Slot: {recording.Target.SlotId}\n" +
            $"Accepted revision at preparation: {recording.ProfileRevision}\n" +
            $"Signal: 64 recent measured peaks, fixed −60 to 0 dBFS display; input level is linear RMS.\n" +
            $"{recording.Detail}";
        RefreshRecordingSignal();
        // The pulse runs only while capturing and while the control is loaded.
        if (recording.Stage == RecordingStage.Capturing && IsLoaded) recordingPulse?.Start();
        else recordingPulse?.Stop();
    }

    /// <summary>
    /// Any stage not listed, Failed included, maps to the failed phase text.
    /// </summary>
    private static LocalizedMessage RecordingPhase(RecordingStage phase) => WorkspaceText.T(phase switch {
        RecordingStage.Ready => "Recording.Phase.Ready",
        RecordingStage.Starting => "Recording.Phase.Starting",
        RecordingStage.Capturing => "Recording.Phase.Capturing",
        RecordingStage.Finalizing => "Recording.Phase.Finalizing",
        RecordingStage.Validating => "Recording.Phase.Validating",
        RecordingStage.Published => "Recording.Phase.Published",
        RecordingStage.Cancelled => "Recording.Phase.Cancelled",
        _ => "Recording.Phase.Failed"
    });

    private void RefreshRecordingSignal()
    {
        var recording = model.Recording;
        // Nothing is updated for an inactive recording or for one on another slot.
        if (recording is null || !recording.IsActive || recording.Target != slotTarget) return;
        // A new operation resets the frame counter and the envelope, so peaks from an earlier take
        // are not appended.
        if (signalOperation != recording.OperationId)
        {
            signalOperation = recording.OperationId;
            signalFrame = -1;
            recordingEnvelope.Clear();
        }
        // For example, 75.5 seconds becomes "01:15.50"; the invariant culture keeps the separators
        // fixed.
        var elapsedText = TimeSpan.FromSeconds(recording.ElapsedSeconds).ToString(@"mm\:ss\.ff", CultureInfo.InvariantCulture);
        recordingTimer.Text = elapsedText;
        if (provisionalRow is not null)
            provisionalRow.Detail = WorkspaceText.T("Recording.ProvisionalProgress",
                RecordingPhase(recording.Stage), elapsedText);

        if (recording.Stage == RecordingStage.Capturing && recording.Signal is { } signal)
        {
            // A peak is appended only when ThroughFrame has advanced, so a refresh with the same
            // signal adds nothing; the reset value of -1 lets frame 0 through.
            if (signal.ThroughFrame > signalFrame)
            {
                signalFrame = signal.ThroughFrame;
                signalObservedAt = Stopwatch.GetTimestamp();
                recordingEnvelope.Append(signal.Peak);
                recordingLevel.Value = signal.Rms;
                recordingSignalStatus.BindValue(TextBlock.TextProperty, WorkspaceText.T("Recording.SignalLevel", signal.Rms));
            }
            // If no new frame has arrived for more than 300 ms, the level drops to zero and the
            // status shows that it is awaiting signal; for example, a frame seen at 0 ms and a
            // refresh at 350 ms.
            if (Stopwatch.GetElapsedTime(signalObservedAt).TotalMilliseconds <= 300) return;
            recordingLevel.Value = 0;
            recordingSignalStatus.BindValue(TextBlock.TextProperty, WorkspaceText.T("Recording.SignalAwaiting"));
            return;
        }

        // In stages other than capturing, the level reads zero: Ready shows not started, and every
        // other stage shows unavailable.
        recordingLevel.Value = 0;
        recordingSignalStatus.BindValue(TextBlock.TextProperty,
            WorkspaceText.T(recording.Stage == RecordingStage.Ready ? "Recording.SignalNotStarted" : "Recording.SignalUnavailable"));
    }

    /// <summary>
    /// In Ready with a capturable context, starts the prepared recording through authoring and
    /// keeps the task in LastAction; otherwise, including Ready without a context, it stops the
    /// take.
    /// </summary>
    private void RecordingPrimary()
    {
        var recording = model.Recording;
        if (recording is null || !recording.IsActive || recording.Target != slotTarget) return;
        if (recording.Stage == RecordingStage.Ready)
        {
            var context = ContextFor(Target(false, true));
            if (context is not null)
            {
                LastAction = model.ExecuteAuthoringAsync(context, session =>
                    session.StartPreparedWorkspaceRecordingAsync(context, recording.OperationId), "Record Variant");
                return;
            }
        }
        model.StopRecordingTake();
    }

    /// <summary>
    /// Creates the rename notice and wires F2 on Identity and on the four lists, plus a double
    /// click on Identity, to start a rename.
    /// </summary>
    private void InitializeRenaming()
    {
        renameNotice = Text(StatusFields, "InlineRenameStatus", null);
        renameNotice.BindValue(TextBlock.TextProperty, WorkspaceText.T("Rename.Hint"));
        renameNotice.SetResourceReference(TextBlock.ForegroundProperty, "Studio.Secondary");
        renameNotice.SetResourceReference(TextBlock.FontSizeProperty, "Studio.SmallSize");
        renameNotice.TextWrapping = TextWrapping.NoWrap;
        renameNotice.TextTrimming = TextTrimming.CharacterEllipsis;
        AutomationProperties.SetLiveSetting(renameNotice, AutomationLiveSetting.Polite);

        Identity.Tag = InlineNameTag;
        Identity.Focusable = true;
        Identity.MouseLeftButtonDown += (_, e) => NamePointer(Identity, null, e);
        Identity.KeyDown += (_, e) => { if (e.Key == Key.F2) { BeginRename(Identity, null); e.Handled = true; } };
        ListBox[] lists = { Pages, Slots, Independent, Variants };
        foreach (var list in lists)
            list.KeyDown += (_, e) =>
            {
                // F2 is ignored while a draft exists; otherwise it is marked handled even when no
                // tagged label is realized in the selected container.
                if (e.Key != Key.F2 || nameDraft is not null) return;
                if (list.SelectedItem is { } item &&
                    list.ItemContainerGenerator.ContainerFromItem(item) is DependencyObject container &&
                    FindName(container) is { } label) BeginRename(label, list);
                e.Handled = true;
            };
    }

    /// <summary>
    /// Searches depth first, starting with the root itself, for the TextBlock tagged as an inline
    /// name.
    /// </summary>
    private static TextBlock? FindName(DependencyObject root)
    {
        if (root is TextBlock text && text.Tag is string tag && tag == InlineNameTag) return text;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            if (FindName(VisualTreeHelper.GetChild(root, i)) is { } result) return result;
        return null;
    }

    private void NamePointer(TextBlock label, ListBox? list, MouseButtonEventArgs e)
    {
        // Only a double click starts a rename; single clicks pass through unhandled.
        if (e.ClickCount != 2) return;
        BeginRename(label, list);
        e.Handled = true;
    }

    private void RenameProfileClick(object sender, RoutedEventArgs e) => BeginRename(Identity, null);

    private void BeginRename(TextBlock label, ListBox? list)
    {
        // The check on IsReadOnly not being false rejects both a read-only workspace and no
        // workspace at all.
        if (model.Workspace?.IsReadOnly != false || IsReordering || displayed is null) return;
        // The label must sit directly in a Panel, because the editor is swapped into the label's
        // index there.
        if (label.Parent is not Panel panel) return;
        // A community lock blocks only the profile-name rename; renames started from a list are
        // not affected.
        if (list is null && model.IsCommunityLocked(model.Workspace.ProfileId)) return;
        WorkspaceTextField field;
        Guid? selectedPage = null, selectedVariant = null;
        SlotTarget? selectedTarget = null;
        if (list is null) field = WorkspaceTextField.ProfileName;
        else if (list == Pages && label.DataContext is PageDocument selectedNamedPage)
        {
            field = WorkspaceTextField.PageName;
            selectedPage = selectedNamedPage.Id;
        }
        else if ((list == Slots || list == Independent) && label.DataContext is SlotDocument selectedSlot)
        {
            field = WorkspaceTextField.SlotLabel;
            // A page slot rename needs a selected page; without one the rename is not started.
            if (list == Slots && pageId is { } slotPage)
            {
                selectedPage = slotPage;
                selectedTarget = new SlotTarget(displayed.Id, new PageLocalLocation(slotPage), selectedSlot.Id);
            }
            else if (list == Independent)
            {
                selectedTarget = new SlotTarget(displayed.Id, new IndependentLocation(), selectedSlot.Id);
            }
            else return;
        }
        else if (list == Variants && label.DataContext is VariantDocument selectedRenameVariant &&
                 slotTarget is { } visibleTarget)
        {
            field = WorkspaceTextField.VariantLabel;
            selectedVariant = selectedRenameVariant.Id;
            selectedTarget = visibleTarget;
            // The page id comes from the visible target when it is page-local and is null for an
            // independent slot.
            selectedPage = (visibleTarget.Location as PageLocalLocation)?.PageId;
        }
        else return;

        // The context is captured before the previous draft is cancelled, so a failed capture
        // leaves any existing draft untouched.
        var context = model.CaptureAuthoringContext(selectedPage, selectedTarget, selectedVariant);
        if (context is null) return;
        // The previous draft is cancelled without restoring focus, because focus moves to the new
        // box.
        CancelInlineRename(WorkspaceText.T("Rename.PreviousCancelled"), restoreFocus: false);
        var draft = nameDraft = new NameDraft(context, field, label, list, selectionGeneration);
        var box = draft.Box;
        box.SetResourceReference(FrameworkElement.StyleProperty, typeof(TextBox));
        box.FontSize = label.FontSize;
        box.FontWeight = label.FontWeight;
        AutomationProperties.SetAutomationId(box, "InlineRenameEditor");
        box.BindValue(AutomationProperties.NameProperty, field switch
        {
            WorkspaceTextField.SlotLabel => WorkspaceText.T("Rename.Slot"),
            WorkspaceTextField.PageName => WorkspaceText.T("Rename.Page"),
            WorkspaceTextField.VariantLabel => WorkspaceText.T("Rename.Variant"),
            _ => WorkspaceText.T("Rename.Profile")
        });
        box.BindValue(AutomationProperties.HelpTextProperty, WorkspaceText.T("Rename.EditorHelp"));

        // The box takes the label's index so it keeps the label's place in the layout.
        var index = panel.Children.IndexOf(label);
        panel.Children.Remove(label);
        panel.Children.Insert(index, box);
        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { CancelInlineRename(WorkspaceText.T("Rename.Cancelled"), true); e.Handled = true; }
            else if (e.Key == Key.Enter) { _ = CommitInlineRenameAsync(draft); e.Handled = true; }
        };
        box.LostKeyboardFocus += (_, _) =>
        {
            // Commits on focus loss only while the window is active and focus has moved outside
            // the box, so switching to another window does not commit; no focused element counts
            // as outside.
            if (Window.GetWindow(this) is { IsActive: true } window &&
                (FocusManager.GetFocusedElement(window) is not DependencyObject focus || !box.IsAncestorOf(focus)))
                _ = CommitInlineRenameAsync(draft);
        };
        // The handler stays attached after a cancel, so it checks that this draft is still the
        // current one.
        box.TextChanged += (_, _) => { if (nameDraft == draft) RefreshSaveText(); };
        RenameMessage(WorkspaceText.T("Rename.DraftWithFocus"));
        box.Focus();
        box.SelectAll();
        Refresh();
    }

    private async Task CommitInlineRenameAsync(NameDraft draft)
    {
        // Guards against a replaced draft and a second submission, such as Enter followed by the
        // focus loss it causes.
        if (!ReferenceEquals(nameDraft, draft) || draft.Submitting) return;
        // Unchanged text cancels the draft without an authoring call.
        if (draft.Box.Text == draft.Original)
        {
            CancelInlineRename(WorkspaceText.T("Rename.Unchanged"), true);
            return;
        }
        draft.Submitting = true;
        // The box is read-only while the submission is awaited.
        draft.Box.IsReadOnly = true;
        var value = draft.Box.Text;
        var result = await model.ExecuteAuthoringAsync(draft.Context,
            session => session.SetWorkspaceText(draft.Context, draft.Field, value), "Rename " + draft.Field);
        // If the draft was cancelled or replaced during the await, nothing more is done.
        if (!ReferenceEquals(nameDraft, draft)) return;
        draft.Submitting = false;
        draft.Box.IsReadOnly = false;
        // A context that is no longer visible drops the draft instead of reporting a result
        // against it.
        if (!model.IsAuthoringContextVisible(draft.Context))
        {
            CancelInlineRename(WorkspaceText.T("Rename.PreviousContext"), false);
            return;
        }
        // On rejection the box stays open, with the reason in the notice and the tooltip, so the
        // text can be edited and sent again; a null result uses the generic failure text.
        if (result is null || !result.Accepted)
        {
            object reason = result is null ? (object)WorkspaceText.T("Rename.Failed") :
                WorkspaceText.Join(" ", result.Issues.Select(StudioDiagnosticProjection.ExplanationDisplay).ToArray());
            RenameMessage(WorkspaceText.T("Rename.NotApplied", reason));
            draft.Box.BindValue(FrameworkElement.ToolTipProperty, reason);
            return;
        }
        // Focus is restored only when the selection has not changed since the draft began and the
        // box still held focus.
        CancelInlineRename(WorkspaceText.T("Rename.Applied"),
            restoreFocus: draft.Selection == selectionGeneration && draft.Box.IsKeyboardFocusWithin);
        Refresh();
    }

    private void RenameMessage(object message)
    {
        // renameNotice is created in InitializeRenaming, which must run before any message is
        // shown.
        renameNotice!.BindValue(TextBlock.TextProperty, message);
        renameNotice.BindValue(FrameworkElement.ToolTipProperty, message);
        renameNotice.BindValue(AutomationProperties.NameProperty, message);
        StudioAccessibility.Announce(renameNotice);
    }

    private void CancelInlineRename(object message, bool restoreFocus = false)
    {
        var draft = nameDraft;
        if (draft is null) return;
        // nameDraft is cleared before the UI work, so handlers that compare against it ignore the
        // old box from here on.
        nameDraft = null;
        RefreshSaveText();
        if (draft.Box.Parent is Panel panel)
        {
            var index = panel.Children.IndexOf(draft.Box);
            panel.Children.Remove(draft.Box);
            // The label is reinserted only if it has no parent, so it is never added twice.
            if (draft.Label.Parent is null) panel.Children.Insert(index, draft.Label);
        }
        RenameMessage(message);
        RefreshStatus();
        // Focus returns to the list, or to Identity for a profile rename, only while the window is
        // active.
        if (restoreFocus && Window.GetWindow(this)?.IsActive == true)
        {
            if (draft.List is not null) draft.List.Focus();
            else Identity.Focus();
        }
    }

    private void RefreshInlineRename()
    {
        var draft = nameDraft;
        // Cancels a draft that is not submitting when its context is hidden or the profile
        // revision differs from the draft's working revision; a submitting draft is left for the
        // commit to settle.
        if (draft is not null && !draft.Submitting &&
            (!model.IsAuthoringContextVisible(draft.Context) || displayed?.Revision != draft.Context.WorkingRevision))
            CancelInlineRename(WorkspaceText.T("Rename.ContextChanged"));
        // The rename button is hidden whenever no authoring context can be captured.
        RenameProfile.Visibility = model.CaptureAuthoringContext() is null ? Visibility.Collapsed : Visibility.Visible;
        Identity.BindValue(AutomationProperties.HelpTextProperty, model.Workspace?.IsReadOnly == false ?
            (object)WorkspaceText.T("Rename.ProfileHint") : Identity.Text);
        RefreshSaveText();
    }
    /// <summary>
    /// True while any reorderer is dragging; the other flags likewise check all reorderers, and the
    /// scroll ticks are summed across them.
    /// </summary>
    public bool IsReordering => reorderers.Values.Any(r => r.IsDragging);
    public bool IsReorderAutoscrolling => reorderers.Values.Any(r => r.IsAutoscrolling);
    public bool HasReorderInsertion => reorderers.Values.Any(r => r.HasInsertion);
    public int ReorderScrollTicks => reorderers.Values.Sum(r => r.ScrollTicks);
}
