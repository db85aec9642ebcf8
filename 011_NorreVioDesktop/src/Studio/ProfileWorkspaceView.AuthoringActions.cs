/*
 * Handles editing actions in the profile workspace: committing text and number fields, running
 * authoring operations, picking and importing audio, recording readiness, preview toggling and the
 * Recheck button. Editor commits go from CommitEditor to SubmitEditor and then to
 * model.ExecuteAuthoringAsync; a refusal comes back through Reject. Most actions capture
 * selectionGeneration and a context before awaiting the model, then check both again afterwards,
 * so a result that arrives after the user changed selection is dropped or announced instead of
 * applied. The editor maps projectedTargets, draftAdmissions and projectedSemanticValues are
 * shared across these methods and are cleared together by LoseInvalidBuffers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using NorreVio.Core.Application;
using NorreVio.Core.Domain;
using NorreVio.Core.Contracts;
using NorreVio.Desktop;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;
using Microsoft.Win32;

namespace NorreVio.Desktop.Studio;

/// <summary>Profile details, recording progress, source operations, and metadata confirmation.</summary>
public partial class ProfileWorkspaceView : UserControl, IDisposable
{
    /// <summary>
    /// With no Slot in the context, both recording fields are cleared. Otherwise a tuple of the
    /// context, input setting, recording stage and several model revisions forms the observation
    /// key. An unchanged key does nothing. A new key clears the known availability and starts an
    /// async lookup whose task is not awaited.
    /// </summary>
    private void ObserveRecording(WorkspaceAuthoringContext? context)
    {
        if (context?.Slot is null) { recordingObservation = null; recordingAvailability = null; return; }
        var key = (context, model.SettingsSnapshot.RecordingInput, model.Recording?.Stage, model.RecordingDeviceObservationRevision, model.PresentationGeneration, model.AuthoringState?.Validation);
        if (recordingObservation == key) return;
        recordingObservation = key; recordingAvailability = null;
        _ = ResolveRecordingAvailabilityAsync(context, model.SettingsSnapshot.RecordingInput);
    }

    private void PresentRecordingInspection()
    {
        // The reason goes from least to most known: no observation asks for a Slot, a pending
        // lookup reads as checking, and a finished lookup reads as ready or unavailable.
        var reason = recordingObservation is null ? WorkspaceText.T("Recording.SelectSlot") : recordingAvailability is null ? WorkspaceText.T("Recording.CheckingInput") : recordingAvailability.Available ? WorkspaceText.T("Recording.ReadyInspection") : WorkspaceText.T("Recording.UnavailableInspection");
        // A recording is shown only if it is the operation started from this detail pane, for the
        // same Slot target and processing, and the selection generation has not changed since.
        // Otherwise it is null, so a recording from another Slot never supplies this status.
        var recording = model.Recording; var displayed = recording is { OperationId: var operation } && operation == detailRecordingOperation && recording.Target == slotTarget && recording.Processing == this.displayed?.Processing && detailRecordingSelection == selectionGeneration ? recording : null;
        // The status is chosen in this order: published for the selected Variant, rejected,
        // cancelled, any active recording, and empty text otherwise.
        Loc.BindValue(recordingStatus, TextBlock.TextProperty, displayed is { Stage: RecordingStage.Published, VariantId: var saved } && saved == variantId ? WorkspaceText.T("Recording.CompletedStatus", SavePresentation()) : displayed is { Stage: RecordingStage.Rejected } ? WorkspaceText.T("Recording.RejectedStatus") : displayed is { Stage: RecordingStage.Cancelled } ? WorkspaceText.T("Recording.CancelledStatus") : model.Recording?.IsActive == true ? WorkspaceText.T("Recording.ActiveStatus") : (object)"");
        // The issue gets a title and resolution only when a Slot is observed and the lookup has
        // finished as unavailable. Null clears the issue.
        recordingInspectionIssue.PresentLocalized("RecordingAvailability", recordingAvailability is { Available: false } && recordingObservation is not null ? WorkspaceText.T("Recording.UnavailableTitle") : null, recordingAvailability is { Available: false } && recordingObservation is not null ? WorkspaceText.T("Recording.AvailabilityResolution", reason) : null);
    }

    private void CommitEditor(string id, CommitTextBox box, TextEditEventArgs edit)
    {
        // A commit is ignored while rebinding, or when its target is no longer the target
        // projected into this box, which marks it as a stale edit.
        if (rebinding || edit.Target is not EditorTarget committedTarget || !projectedTargets.TryGetValue(box, out var target) || target != committedTarget) return;
        var context = ContextFor(edit.Target);
        if (context is null) { Reject(id, box, IssueCopy.Text("Workspace.Number.StaleCapability", "This editing capability is no longer current.")); return; }
        // The admission pairs the workspace with the semantic value that was projected when
        // drafting began. A different workspace or a changed projected value rejects the commit,
        // so an edit cannot overwrite a value the user never saw.
        if (draftAdmissions.TryGetValue(box, out var admission) && (admission.Item1.Workspace != context.Workspace || admission.Item2 != projectedSemanticValues.GetValueOrDefault(box))) { Reject(id, box, IssueCopy.Text("Workspace.Number.FieldChanged", "This field changed while its text was being edited. Review the current value before retrying.")); return; }
        if (id is "ProfilePitch" or "ProfileSpeed" or "SlotGain" or "VariantGain")
        {
            // Parsing uses the box's own draft culture. For example, "1,5" reads as 1.5 where the
            // decimal separator is a comma, and NaN or infinity is rejected.
            if (!float.TryParse(edit.Value, NumberStyles.Float, NumberDraftCulture(box), out var number) || !float.IsFinite(number)) { Reject(id, box, IssueCopy.Text("Workspace.Number.Invalid", "Enter a finite number. The last valid value is preserved.", NumberDraftCulture(box).NumberFormat.NumberDecimalSeparator)); return; }
            number = StudioNumberText.Round(number);
            // Only the four numeric ids reach this point, so the default arm is VariantGain.
            var field = id switch { "ProfilePitch" => WorkspaceNumberField.PitchSemitones, "ProfileSpeed" => WorkspaceNumberField.Speed, "SlotGain" => WorkspaceNumberField.SlotGain, _ => WorkspaceNumberField.VariantGain };
            LastAction = SubmitEditor(context, id, box, session => session.SetWorkspaceNumber(context, field, number));
        }
        else
        {
            // Any id other than the first three is treated as a Variant label edit.
            var field = id switch { "ProfileName" => WorkspaceTextField.ProfileName, "PageName" => WorkspaceTextField.PageName, "SlotLabel" => WorkspaceTextField.SlotLabel, _ => WorkspaceTextField.VariantLabel };
            LastAction = SubmitEditor(context, id, box, session => session.SetWorkspaceText(context, field, edit.Value));
        }
    }

    private async Task SubmitEditor(WorkspaceAuthoringContext context, string id, CommitTextBox box, Func<ApplicationSession, WorkspaceAuthoringResult> action)
    {
        // The target is captured before the await. If the context becomes invisible or the box is
        // reprojected to another target, the result is discarded.
        var target = projectedTargets.GetValueOrDefault(box);
        var result = await model.ExecuteAuthoringAsync(context, action, $"Edit {id}");
        if (!model.IsAuthoringContextVisible(context) || projectedTargets.GetValueOrDefault(box) != target) return;
        // A null result counts as success. On refusal, the explanations of all issues are joined
        // with spaces for both the canonical and the display text.
        if (result is not null && !result.Accepted) Reject(id, box, new IssueCopy(string.Join(" ", result.Issues.Select(StudioDiagnosticProjection.Explanation)), WorkspaceText.Join(" ", result.Issues.Select(StudioDiagnosticProjection.ExplanationDisplay).ToArray())));
        else { draftAdmissions.Remove(box); fieldIssues[id].Present(id); }
        Refresh();
    }

    private void Reject(string id, CommitTextBox box, IssueCopy detail)
    {
        // The draft is kept in the box as rejected, and the field shows the error as an
        // invalid-value heading with the detail.
        box.RejectDraft(detail.Canonical, detail.Display);
        fieldIssues[id].PresentLocalized(id, WorkspaceText.T("Number.InvalidHeading"), detail.Display, true);
    }

    private void LoseInvalidBuffers()
    {
        foreach (var (id, box) in editors)
        {
            // A blank VariantGain is not counted as an invalid number. The other numeric fields
            // count as invalid whenever the text does not parse to a finite value.
            var invalidNumber = id is "ProfilePitch" or "ProfileSpeed" or "SlotGain" or "VariantGain" && (id != "VariantGain" || !string.IsNullOrWhiteSpace(box.Text)) && (!float.TryParse(box.Text, System.Globalization.NumberStyles.Float, NumberDraftCulture(box), out var probe) || !float.IsFinite(probe));
            // A loss is reported only for a draft that was rejected or cannot be committed as a
            // number.
            if (box.HasUncommittedDraft && (box.RejectedDraftError is not null || invalidNumber)) model.ReportDraftLoss();
            box.Project(projectedValues.GetValueOrDefault(box, ""), projectedTargets.GetValueOrDefault(box)!);
        }
        // These maps are cleared after the loop because the loop reads projectedTargets.
        // projectedValues is kept.
        projectedTargets.Clear(); draftAdmissions.Clear(); projectedSemanticValues.Clear(); projectedNumberCultures.Clear(); numberDraftCultures.Clear();
    }

    /// <summary>
    /// profileOnly uses the whole-profile context; otherwise the context comes from the current
    /// target. The completion callback runs only if the selection generation is unchanged and the
    /// context is still visible. For actions that are not profile-only, it announces that the
    /// request is obsolete when the same selection no longer resolves to that context.
    /// </summary>
    private void Run(Func<WorkspaceAuthoringContext, Func<ApplicationSession, WorkspaceAuthoringResult>> action, bool profileOnly = false, string operation = "Edit", Action<WorkspaceAuthoringResult>? completed = null, bool pageOnly = false, bool slotOnly = false) { var context = profileOnly ? model.CaptureAuthoringContext() : ContextFor(Target(pageOnly, slotOnly)); if (context is null) return; var generation = selectionGeneration; LastAction = new AuthoringExecution { view = this, context = context, action = action, operation = operation, generation = generation, completed = result => { if (generation == selectionGeneration && model.IsAuthoringContextVisible(context) && completed is not null) completed(result); if (generation == selectionGeneration && !profileOnly && (!model.IsAuthoringContextVisible(context) || ContextFor(Target(pageOnly, slotOnly)) != context)) AnnounceReorder(WorkspaceText.T("Studio.Notice.RequestObsolete")); } }.RunAsync(); }
    /// <summary>
    /// Unlike Run, this has no generation check or completion callback.
    /// </summary>
    private void RunAsync(Func<WorkspaceAuthoringContext, Func<ApplicationSession, Task<WorkspaceAuthoringResult>>> action, string operation, bool slotOnly = false) { if (ContextFor(Target(false, slotOnly)) is not { } context) return; LastAction = model.ExecuteAuthoringAsync(context, action(context), operation); }
    private void PolicyChanged(object sender, SelectionChangedEventArgs e) { if (!rebinding && policyBox.SelectedValue is PlaybackPolicy value) Run(context => session => session.SetWorkspacePlaybackPolicy(context, value), true, "Playback policy"); }
    private void ModeChanged(object sender, SelectionChangedEventArgs e) { if (!rebinding && modeBox.SelectedValue is NorreVio.Core.Domain.SelectionMode value) Run(context => session => session.SetWorkspaceSelectionMode(context, value), false, "Selection mode", null, false, true); }
    /// <summary>
    /// Index 0 means inherit (null). Any other index pins a number: the Variant's own gain, or else
    /// the Slot default. For example, with no Variant gain and a Slot default of 0.8, the value
    /// becomes 0.8. An unchanged value submits nothing.
    /// </summary>
    private void GainModeChanged(object sender, SelectionChangedEventArgs e) { if (rebinding || SelectedVariant is not { } variant || SelectedSlot is not { } slot || gainModeBox.SelectedIndex < 0) return; var value = gainModeBox.SelectedIndex == 0 ? null : (float?)(variant.Settings.Gain ?? slot.Defaults.Gain); if (value == variant.Settings.Gain) return; Run(context => session => session.SetWorkspaceNumber(context, WorkspaceNumberField.VariantGain, value), false, "Variant Gain mode", _ => editors["VariantGain"].DiscardDraft()); ProjectFields(); }

    private void AddWav(bool replace)
    {
        // Replace targets the Variant and Add targets the Slot, hence slotOnly is !replace.
        var context = ContextFor(Target(false, !replace));
        // Reordering and binding capture are cancelled before the modal picker opens.
        if (context is null) return; var generation = selectionGeneration; CancelReordering(); model.CancelBindingCapture(); LastAction = Task.CompletedTask;
        var picker = new OpenFileDialog { Title = WorkspaceText.T(replace ? "Picker.ReplaceAudio" : "Picker.AddAudio").ToString(), Filter = WorkspaceText.AudioFileFilter, CheckFileExists = true, Multiselect = false };
        try
        {
            if (picker.ShowDialog(Window.GetWindow(this)) != true) return;
            // The selection may have changed while the dialog was open, so generation, context and
            // visibility are all checked again before importing.
            if (generation != selectionGeneration || ContextFor(Target(false, !replace)) != context || !model.IsAuthoringContextVisible(context) || !IsLoaded || !IsVisible) { AnnounceReorder(WorkspaceText.T("Picker.TargetChanged")); return; }
            LastAction = ImportPickedAudio(context, picker.FileName, replace);
        }
        catch (Exception failure) when (failure is not OutOfMemoryException) { model.ReportPresentationFailure(IssueCopy.Text("Studio.Notice.AudioPickerFailed", "The audio file picker could not finish. No import was requested."), failure); }
    }

    private async Task ImportPickedAudio(WorkspaceAuthoringContext context, string path, bool replace)
    {
        var cancellation = BeginAudioImport(); var generation = selectionGeneration;
        try
        {
            // Add uses the file name without extension as the new Variant's label.
            var result = await model.ExecuteAuthoringAsync(context, replace ? (ApplicationSession session) => session.ReplaceWorkspaceAssetAsync(context, path, cancellation) : (ApplicationSession session) => session.AddWorkspaceVariantAsync(context, Path.GetFileNameWithoutExtension(path), path, null, cancellation), replace ? "Replace audio" : "Add audio");
            // A successful add selects the new Variant and marks it to be revealed.
            if (!replace) ApplyAdded(context, result, generation, added => { if (added.AddedId is { } id) { variantId = id; revealId = id; } });
        }
        finally { EndAudioImport(); }
    }

    private void Record() => RunAsync(context => session => session.PrepareWorkspaceRecordingAsync(context), "Prepare recording", true);

    private void Preview()
    {
        // Preview acts as a toggle. An active preview is stopped if it belongs to this profile and
        // Variant, if no Variant is selected, or if a new start is not allowed.
        if (model.Preview is { Stage: PreviewStage.Preparing or PreviewStage.Playing or PreviewStage.Cancelling, Request: var request }
            && (request.ProfileId == displayed?.Id && request.Variant.Id == variantId || SelectedVariant is null || !PreviewStartAllowed()))
        { LastAction = model.StopPreviewAsync(); return; }
        if (!PreviewStartAllowed()) return;
        // The context and the prior preview request id are recorded before starting.
        requestedPreviewContext = detailContext; previousPreviewOperation = model.Preview?.Request.Id;
        // A writable workspace goes through authoring. A read-only one asks the model directly,
        // with the document revision and the Variant id.
        if (model.Workspace?.IsReadOnly == false)
            Run(context => session => session.ToggleWorkspacePreview(context, false), false, "Preview");
        else if (slotTarget is { } target && variantId is { } trial && displayed is { } document) LastAction = model.ToggleReadOnlyPreviewAsync(target, document.Revision, trial);
    }

    private bool PreviewInGameplay() => model.WorkspacePresentation.State == StudioProfileState.Gameplay;
    /// <summary>
    /// Starting requires a selected Variant, no gameplay state and no pending profile transition.
    /// The workspace must be writable, or read-only with one of the three listed access levels.
    /// </summary>
    private bool PreviewStartAllowed() => SelectedVariant is not null && !PreviewInGameplay() && !model.IsProfileTransitionPending && model.Workspace is { } workspace && (!workspace.IsReadOnly || workspace.Access is ProfileWorkspaceAccess.ReadOnly6 or ProfileWorkspaceAccess.ReadOnly7 or ProfileWorkspaceAccess.ReadOnly8);
    private void RefreshSourceRecheck()
    {
        var health = SelectedVariant is { } variant && displayed is { } profile ? model.Projection?.Health.GetValueOrDefault((profile.Id, variant.Id)) : null;
        // Recheck appears when health failed for the selected Variant's current asset, or when the
        // waveform for this Variant and asset errored or is recorded as failed.
        actions["RecheckVariant"].Visibility = SelectedVariant is not null && (health is { Status: HealthStatus.Fail, Asset: var missing } && missing == SelectedVariant.Asset || waveformKey is { Item2: var id, Item3: var asset } && id == SelectedVariant.Id && asset == SelectedVariant.Asset && (waveformData?.Error is not null || waveformFailedKey == waveformKey)) ? Visibility.Visible : Visibility.Collapsed;
    }
}
