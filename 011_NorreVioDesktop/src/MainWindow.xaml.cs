/*
 * Binds a DesktopViewModel to the WPF window. It opens a profile store through either a controlled
 * PCM composition or a native engine session, projects model snapshots into controls, and turns
 * user events into one serialized chain of actions. Event handlers read control text on the UI
 * thread, then hand a closure to Queue, Command, Edit or EditAsync; each closure waits for
 * LastAction and runs through Model.Execute. Render sets the projecting flag so that selection
 * handlers ignore changes the projection makes itself. Opening, keyboard-observer enable/disable
 * and shutdown share lifecycle flags that decide whether another store may open. Shutdown retires
 * the observer, closes the model and native session, then disposes Windows PTT.
 */
using NorreVio.Audio;
using NorreVio.Core;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.MicrophoneIntegration;
using NorreVio.Input;
using NorreVio.Persistence;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SelectionMode = NorreVio.Core.Domain.SelectionMode;

namespace NorreVio.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Label is what the combo box shows. ProjectOutputs finds the selected entry by comparing
    /// Preference with ==, so two entries with equal preferences would make its Single lookup
    /// throw.
    /// </summary>
    public sealed record OutputChoice(string Label, LocalOutputPreference Preference);
    /// <summary>
    /// Available is false only for the placeholder that ProjectRecordingInputs adds for a saved ID
    /// missing from the last enumeration. RecordingInput_SelectionChanged ignores such entries, so
    /// picking one never saves anything.
    /// </summary>
    public sealed record RecordingInputChoice(string Label, EndpointIdentity? Id, bool Available);
    /// <summary>
    /// Optional injected renderer. When it is null, both the controlled composition and the native
    /// preview path create a new WasapiAudioMonitor(50) instead.
    /// </summary>
    internal ILocalAudioRenderer? LocalRenderer { private get; init; }
    private readonly List<OutputChoice> outputChoices = [];
    /// <summary>
    /// Task of the running output enumeration. RefreshOutputs_Click starts a new one only after
    /// this completes, so two clicks cannot interleave Clear and AddRange on outputChoices.
    /// </summary>
    private Task outputEnumeration = Task.CompletedTask;
    internal IAudioRecordingService? RecordingService { private get; init; }
    /// <summary>
    /// Service actually used for enumeration. OpenCoreAsync chooses it, and BindSessionAsync falls
    /// back to RecordingService when it is still null; null leaves the recording picker empty with
    /// a status message.
    /// </summary>
    private IAudioRecordingService? recordingInputsService;
    private readonly List<RecordingInputChoice> recordingChoices = [];
    private Task recordingEnumeration = Task.CompletedTask;
    public DesktopViewModel? Model { get; private set; }
    private DesktopOptions? options;
    private ControlledComposition? composition;
    private IProductEngineSession? nativeSession;
    /// <summary>
    /// Stays null until CloseNativeAsync runs for the current session. A non-null value makes later
    /// CloseNativeAsync calls return at once, and its Clean flag gates reopening.
    /// </summary>
    private ProductEngineCloseResult? nativeClose;
    /// <summary>
    /// Task that watches the native session's Ready. CloseNativeAsync awaits it after closing, so
    /// startup diagnostics are written before the close line.
    /// </summary>
    private Task? nativeReady;
    /// <summary>
    /// The exact delegate subscribed to nativeSession.Changed. It is kept so CloseNativeAsync can
    /// unsubscribe that same instance.
    /// </summary>
    private Action? nativeChanged;
    internal IProductEngineSession? NativeSession => nativeSession;
    internal ProductEngineCloseResult? NativeClose => nativeClose;
    private string? nativeError;
    private S4PlaybackEvidence? playbackEvidence;
    internal ControlledPcmSink? ControlledPcm => composition?.Pcm;
    public Task LastAction { get; private set; } = Task.CompletedTask;
    public KeyboardRouting? Routing { get; private set; }
    /// <summary>
    /// projecting is true only while Render writes controls. allowClose lets the next OnClosing
    /// pass through. shuttingDown blocks Reopen during ShutdownCore. closePending stops OnClosing
    /// and Reopen from overlapping.
    /// </summary>
    private bool projecting, allowClose, shuttingDown, closePending;
    private PassiveKeyboardObserver? observer;
    private WindowsPttOutput? windowsPtt;
    internal Func<PassiveKeyboardObserver>? KeyboardObserverFactory { private get; init; }
    private Func<PassiveKeyboardObserver>? observerFactory;
    private Task observerScopeUpdate = Task.CompletedTask;
    private string? acceptedInputContext;
    private Task observerPump = Task.CompletedTask;
    private bool observerStartAccepted;
    private bool observerStartRejected;
    /// <summary>
    /// True while no observer lifetime is outstanding. EnableObserver clears it, and
    /// DisableObserver sets it again only after disposal and the pump have both finished. OpenAsync
    /// refuses to open while it is false, and ShutdownCore skips PTT disposal.
    /// </summary>
    private bool observerRetirementConfirmed = true;
    /// <summary>
    /// Set to true only after ShutdownCore has disposed windowsPtt. OpenAsync resets it to false,
    /// and the evidence record reports it.
    /// </summary>
    private bool windowsPttJoined = true;
    /// <summary>
    /// Each of these keeps the first diagnostic recorded (the code assigns with ??=), and
    /// ShutdownCore writes all of them into the playback evidence record.
    /// </summary>
    private string? observerStartupError, observerObservationError, observerRetirementError,
        windowsPttShutdownError, applicationShutdownError;
    /// <summary>
    /// OnClosing cancels this while an opening is in progress. OpenAsync disposes the previous
    /// source and creates a new one for each opening.
    /// </summary>
    private CancellationTokenSource? initialization;
    private Task opening = Task.CompletedTask;
    /// <summary>
    /// When set, this replaces the open-file dialog. A null return means no import is queued.
    /// </summary>
    internal Func<string?>? ImportPackagePicker { get; set; }
    /// <summary>
    /// When set, this replaces the save dialog and also chooses whether assets are included. A null
    /// return cancels the export.
    /// </summary>
    internal Func<(string Path, bool IncludeAssets)?>? ExportPackagePicker { get; set; }
    private Task? shutdownTask;
    /// <summary>
    /// dragStart is the press point used for the drag threshold. dragged is the Slot grabbed on
    /// mouse down, cleared once a drag starts so that each press starts at most one drag.
    /// </summary>
    private Point dragStart; private EditorTarget? dragged;

    internal void BindMicrophones(IMicrophoneConfiguration configuration) => Microphones.Attach(configuration);
    internal MicrophoneIntegrationPanel MicrophonePanel => Microphones;
    /// <summary>
    /// Replaces the audio and input mode texts that OpenCoreAsync wrote, for a presentation backed
    /// by a deterministic microphone service.
    /// </summary>
    internal void SetMicrophoneReviewPresentation()
    {
        AudioModeText.Text = "CONTROLLED GUI REVIEW · Fictional endpoints · No Windows integration, microphone transmission or local audio.";
        InputModeText.Text = "The controls are functional against an isolated deterministic service. No keyboard hook or physical PTT.";
    }
    internal void ShowMicrophoneSettings()
    {
        Workspace.SelectedItem = SettingsTab;
        SettingsSections.SelectedItem = MicrophoneSettingsTab;
    }
    private void ConfigureMicrophones_Click(object sender, RoutedEventArgs e) => ShowMicrophoneSettings();

    /// <summary>
    /// The guidance banner is shown only while the microphone panel reports no configured
    /// candidate.
    /// </summary>
    private void UpdateMicrophoneGuidance()
        => MicrophoneGuidance.Visibility = Microphones.HasConfiguredCandidate ? Visibility.Collapsed : Visibility.Visible;

    // --- Profile Portability ---
    private void ImportProfile_Click(object sender, RoutedEventArgs e)
    {
        // An injected picker takes priority over the file dialog and is called synchronously on
        // the UI thread.
        if (ImportPackagePicker is { } picker)
        {
            var path = picker();
            // The path is captured here, and the lambda runs only inside Queue's chained task,
            // which skips it when no Model is bound.
            if (path is not null) Queue(() => Model!.ImportProfile(path));
            return;
        }
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Import NorreVio Profile", Filter = "NorreVio Profile (*.cvo)|*.cvo", CheckFileExists = true, Multiselect = false };
        if (dialog.ShowDialog(this) == true) Queue(() => Model!.ImportProfile(dialog.FileName));
    }
    private void ExportProfile_Click(object sender, RoutedEventArgs e)
    {
        // Pending text drafts are published as copy issues before CanExport is read, so unfinished
        // edits are reported to the model before an export is queued.
        RefreshCopyDrafts();
        if (Model?.CanExport != true) return;
        if (ExportPackagePicker is { } picker)
        {
            if (picker() is { } chosen) Queue(() => Model!.ExportProfile(chosen.Path, chosen.IncludeAssets));
            return;
        }
        var dialog = new Microsoft.Win32.SaveFileDialog { Title = "Export NorreVio Profile", Filter = "NorreVio Profile (*.cvo)|*.cvo", DefaultExt = ".cvo", AddExtension = true, FileName = "Profile.cvo", OverwritePrompt = true };
        // Exports started from the save dialog always include assets. Only the injected picker can
        // choose to leave them out.
        if (dialog.ShowDialog(this) == true) Queue(() => Model!.ExportProfile(dialog.FileName, true));
    }
    private void CancelPortability_Click(object sender, RoutedEventArgs e) => Model?.CancelPortability();

    // --- Import Repair ---
    private void PendingImports_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // During Render the list selection is set from the model, and reacting to it would send
        // the model's own state back as a command.
        if (projecting || PendingImportsList.SelectedItem is not ImportCandidate candidate) return;
        Command(() => Model!.SelectImport(candidate.Id));
    }
    private void ImportDiagnostics_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (projecting || ImportDiagnosticsList.SelectedItem is not DesktopViewModel.ImportDiagnosticRow row) return;
        // All UI updates run inside the queued command, so they happen after earlier actions and
        // after the model has moved to the diagnostic.
        Command(() =>
        {
            Model!.NavigateImportDiagnostic(row.Diagnostic);
            if (row.Diagnostic.Binding is { } binding)
            {
                // The capture fields are filled from the diagnostic's binding. The scan code is
                // written as four uppercase hex digits, so 30 becomes "001E", which ReadBinding
                // parses back with HexNumber.
                ScanCodeText.Text = binding.ScanCode.ToString("X4", System.Globalization.CultureInfo.InvariantCulture);
                ModifierBox.SelectedItem = binding.Modifiers;
                if (row.Diagnostic.Position is { } position) PositionText.Text = position.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Diagnostics that carry a binding open the first section of the second tab.
                // Diagnostics without one return to the first tab.
                Workspace.SelectedIndex = 1; SettingsSections.SelectedIndex = 0;
            }
            else Workspace.SelectedIndex = 0;
        });
    }
    private void RecheckImport_Click(object sender, RoutedEventArgs e) => Queue(() => Model!.RecheckImport());
    private void AbandonImport_Click(object sender, RoutedEventArgs e) => Command(() => Model!.ReviewAbandonImport());
    /// <summary>
    /// Yes and No both go through ConfirmAbandonImport. The boolean carries the choice.
    /// </summary>
    private void AbandonImportYes_Click(object sender, RoutedEventArgs e) => Queue(() => Model!.ConfirmAbandonImport(true));
    private void AbandonImportNo_Click(object sender, RoutedEventArgs e) => Queue(() => Model!.ConfirmAbandonImport(false));

    // --- Output Devices ---
    private void ProjectOutputs(LocalOutputPreference selected)
    {
        // A saved preference that no enumerated entry matches (for example before the first
        // refresh) gets a placeholder, which is appended once. This lets the combo box show the
        // saved value, and the Single lookup below find exactly one match.
        if (!outputChoices.Any(c => c.Preference == selected))
            outputChoices.Add(new(selected.Endpoint is null ? "Windows default (Multimedia)" : "Configured output (availability not observed): " + selected.Endpoint!.Value, selected));
        // A fresh array is assigned on each projection, so the combo box always sees the current
        // list, including any placeholder just added.
        LocalOutputBox.ItemsSource = outputChoices.ToArray();
        LocalOutputBox.SelectedItem = outputChoices.Single(c => c.Preference == selected);
    }

    private void LocalOutput_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The preference is saved only for user selections, not for the selection Render makes
        // while projecting.
        if (!projecting && LocalOutputBox.SelectedItem is OutputChoice choice)
            Command(() => Model!.LocalOutput(choice.Preference));
    }

    private void RefreshOutputs_Click(object sender, RoutedEventArgs e)
    {
        if (!outputEnumeration.IsCompleted) return;
        // Queuing the enumeration task makes later queued actions wait for it, and its outcome
        // becomes part of LastAction.
        outputEnumeration = RefreshOutputs(); Queue(() => outputEnumeration);
    }

    private async Task RefreshOutputs()
    {
        // Runs on the UI thread. Only the device enumeration is moved to the thread pool, and the
        // continuation resumes on the dispatcher, so outputChoices and the controls are changed on
        // the UI thread. On failure the previous choices stay in the list.
        OutputDeviceStatus.Text = "Reading Windows rendering endpoints...";
        try
        {
            var discovered = await Task.Run(WasapiAudioMonitor.EnumerateOutputs);
            outputChoices.Clear();
            // The Windows default entry is always first, followed by each discovered endpoint
            // labelled with its name, an "(unavailable)" suffix when needed, and its ID.
            outputChoices.Add(new("Windows default (Multimedia)", new(LocalOutputMode.WindowsDefault, null)));
            outputChoices.AddRange(discovered.Select(d => new OutputChoice(
                d.Name + (d.Available ? "" : " (unavailable)") + " — " + d.Id,
                new(LocalOutputMode.SpecificEndpoint, new(d.Id)))));
            OutputDeviceStatus.Text = "Select an output to save the preference. Unavailable specific outputs never fall back.";
            // Render projects the saved preference again, now against the refreshed list.
            Render();
        }
        catch (Exception ex) { OutputDeviceStatus.Text = "Output enumeration failed: " + ex.Message; }
    }

    // --- Editing, Preview, and copy drafts ---
    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        // The decision is made at click time: if the selected preview is already playing, this
        // click stops that request ID rather than starting a new preview.
        var stopId = Model?.SelectedPreviewActive == true ? Model.Preview!.Request.Id : (Guid?)null;
        var target = Model?.Target;
        // Each box's text is captured at click time, so the queued validation checks what the user
        // saw, not text typed afterwards.
        var drafts = new[] { ProfilePitch, ProfileSpeed, SlotGain, VariantGain, Master }.Select(box => (box, box.Text)).ToArray();
        Command(() =>
        {
            if (stopId is { } active) { Model!.StopPreview(active); return; }
            // The editor target is compared by value with the one captured at click time. If the
            // selection moved while the command waited in the queue, the preview is refused.
            if (Model!.Target != target) throw new InvalidOperationException("Editor selection changed before Preview. Select the intended Variant again.");
            // A blank VariantGain skips validation, while every other listed field must parse.
            foreach (var (box, text) in drafts.Where(draft => draft.box.Tag as string != "VariantGain" || !string.IsNullOrWhiteSpace(draft.Text)))
            {
                // Speed must be greater than zero, Pitch only needs to be finite, and the gains
                // and Master must be nonnegative. So "0" is rejected for Speed, "-3" is accepted
                // for Pitch and "-0.5" is rejected for SlotGain.
                if (!float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) || !float.IsFinite(value) || (box.Tag as string == "ProfileSpeed" ? value <= 0 : box.Tag as string != "ProfilePitch" && value < 0))
                {
                    var error = "Preview requires a valid " + box.Tag + ". Enter a finite number; Speed must be positive and Gain nonnegative.";
                    // The box is marked rejected and the throw ends the command before any
                    // EditText call, so no field is written on bad input.
                    box.RejectDraft(error); throw new ArgumentException(error);
                }
            }
            // All drafts are written, including a blank VariantGain, before the preview is toggled
            // on.
            foreach (var (box, text) in drafts) Model.EditText((string)box.Tag!, target, text);
            Model.TogglePreview();
        });
    }

    /// <summary>
    /// Builds one copy diagnostic for each text box with an uncommitted draft that belongs to the
    /// current editor Profile. Valid text becomes ProcessingPending and invalid text becomes
    /// InvalidProcessing, and the list is passed to the model.
    /// </summary>
    private void RefreshCopyDrafts()
    {
        if (projecting || Model?.Profile is not { } profile) return;
        var diagnostics = ImmutableArray.CreateBuilder<ProfileCopyDiagnostic>();
        foreach (var box in TextEditors())
        {
            if (box.Tag as string == "Master") continue; // App setting, not Profile copy.
            // Drafts with no target, or with a target in another Profile, are ignored, so a draft
            // left over from a previous Profile is not reported.
            if (!box.HasUncommittedDraft || box.DraftTarget is null || box.DraftTarget.Profile != profile.Id) continue;
            var field = (string)box.Tag!;
            // If the current text is valid but the box still holds an earlier rejection, that
            // rejection message is reported.
            var error = CopyDraftError(field, box.Text, profile) ?? box.RejectedDraftError;
            diagnostics.Add(new(error is null ? ProfileCopyIssue.ProcessingPending : ProfileCopyIssue.InvalidProcessing,
                error ?? ("Finish the " + field + " edit with Enter or by leaving the field; the displayed text has not been published yet."),
                Location: box.DraftTarget.Location ?? (box.DraftTarget.Page is { } page ? new PageLocalLocation(page) : null),
                SlotId: box.DraftTarget.Slot, VariantId: box.DraftTarget.Variant));
        }
        // An empty array is passed when no draft is pending.
        Model.SetCopyEditorIssues(diagnostics.ToImmutable());
    }

    /// <summary>
    /// Returns null for acceptable text or an error message. Name and label fields only need
    /// non-blank text. A blank VariantGain is allowed. All other fields must parse with the
    /// invariant culture and without thousands separators, so "1,5" is rejected.
    /// </summary>
    private static string? CopyDraftError(string field, string text, ProfileDocument profile)
    {
        if (field is "ProfileName" or "PageName" or "SlotLabel" or "VariantLabel")
        {
            return string.IsNullOrWhiteSpace(text) ? field + " cannot be empty." : null;
        }
        if (field == "VariantGain" && string.IsNullOrWhiteSpace(text)) return null;
        if (!float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value))
            return field + " requires a number; '" + text + "' is not a valid number.";
        if (field is "ProfilePitch" or "ProfileSpeed")
        {
            // Pitch and Speed are checked with the Profile's current processing settings,
            // replacing only the edited field, so the validation sees the full candidate
            // configuration.
            var candidate = field == "ProfilePitch"
                ? profile.Processing with { PitchSemitones = value }
                : profile.Processing with { Speed = value };
            return ConfigurationValidation.ProcessingError(candidate);
        }
        // Gains must be finite and nonnegative. "NaN" and "Infinity" parse but fail IsFinite, and
        // "-1" fails the sign check.
        return !float.IsFinite(value) || value < 0 ? field + " must be finite and nonnegative." : null;
    }

    private void DuplicateProfile_Click(object sender, RoutedEventArgs e)
    {
        // Drafts are published as issues first, so the model can take unfinished edits into
        // account before duplicating.
        RefreshCopyDrafts();
        Queue(() => Model!.DuplicateProfile());
    }

    private void RecheckCopy_Click(object sender, RoutedEventArgs e) => Model?.RecheckCopyReadiness();

    private void ProfilePitch_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only Up and Down are handled, and only when the current text is a finite number. Other
        // text leaves the key to the text box.
        if (e.Key is not (Key.Up or Key.Down)
            || !float.TryParse(ProfilePitch.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var pitch) || !float.IsFinite(pitch)) return;
        // Each key press moves pitch by half a semitone, so "2" becomes "2.5" with Up and "1.5"
        // with Down.
        var next = pitch + (e.Key == Key.Up ? 0.5f : -0.5f);
        if (!float.IsFinite(next)) return;
        // G9 formats the float so that it parses back to the same value. CommitDraft then
        // publishes it immediately rather than waiting for Enter or focus loss.
        ProfilePitch.Text = next.ToString("G9", CultureInfo.InvariantCulture);
        ProfilePitch.CommitDraft();
        e.Handled = true;
    }

    private void EditorField_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // No routing change while Render moves focus or before a session is bound.
        if (projecting || Routing is null) return;
        var entry = Routing.EnterEditing();
        // EnterEditing has already started. Queuing its task makes later queued actions wait until
        // editing mode is entered.
        Queue(() => entry);
    }

    // --- Durable Capture ---
    private void ProjectRecordingInputs(EndpointIdentity? selected)
    {
        // A copy is used so the unavailable placeholder is never written into recordingChoices.
        var choices = recordingChoices.ToList();
        if (selected is not null && !choices.Any(c => c.Id == selected))
            choices.Add(new("Configured microphone (unavailable): " + selected.Value, selected, false));
        RecordingInputBox.ItemsSource = choices;
        // Null selection leaves the box empty. Otherwise the single matching entry is selected.
        RecordingInputBox.SelectedItem = selected is null ? null : choices.Single(c => c.Id == selected);
    }
    private void RecordingInput_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only available entries are saved. Choosing the placeholder for a missing microphone is
        // ignored.
        if (!projecting && RecordingInputBox.SelectedItem is RecordingInputChoice { Available: true } choice)
            Command(() => Model!.RecordingInput(choice.Id));
    }
    private void ClearRecordingInput_Click(object sender, RoutedEventArgs e)
        => Command(() => Model!.RecordingInput(null));
    private void RefreshRecordingInputs_Click(object sender, RoutedEventArgs e)
    {
        // A second refresh is ignored while one is running, for the same reason as the output
        // refresh.
        if (!recordingEnumeration.IsCompleted) return;
        recordingEnumeration = RefreshRecordingInputs();
        Queue(() => recordingEnumeration);
    }
    private async Task RefreshRecordingInputs()
    {
        // The service is null when no RecordingService was injected and OpenAsync was given a
        // session factory.
        if (recordingInputsService is null) { RecordingDeviceStatus.Text = "Recording device service unavailable in this composition."; return; }
        RecordingDeviceStatus.Text = "Reading available Windows recording microphones…";
        // Any failure except OutOfMemoryException clears the choices, so stale IDs are not
        // offered, and shows the message. The availability recheck and Render run in both cases.
        try
        {
            var endpoints = await Task.Run(recordingInputsService.EnumerateInputs);
            recordingChoices.Clear();
            // OrderByDescending on the boolean puts the Windows default first. It is labelled, but
            // it is not selected automatically.
            recordingChoices.AddRange(endpoints.OrderByDescending(e => e.IsWindowsDefault).Select(
                e => new RecordingInputChoice(e.Name + (e.IsWindowsDefault ? " (Windows default — select explicitly)" : "") + " — " + e.Id.Value, e.Id, true)));
            RecordingDeviceStatus.Text = "Choose a microphone explicitly to save its exact ID. An unavailable choice never falls back to another input.";
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        { recordingChoices.Clear(); RecordingDeviceStatus.Text = "Recording microphone enumeration failed: " + error.Message; }
        Model?.RecheckRecordingAvailability();
        Render();
    }
    /// <summary>
    /// Checks only the Pitch, Speed and SlotGain drafts of the current Profile. It reports the
    /// first error it finds and whether an active recording for that Profile would have to restart
    /// because a pitch or speed draft differs from its processing.
    /// </summary>
    private void RefreshRecordingDrafts()
    {
        if (projecting || Model?.Profile is not { } profile) return;
        string? firstError = null; bool restart = false;
        foreach (var box in new CommitTextBox[] { ProfilePitch, ProfileSpeed, SlotGain })
        {
            if (!box.HasUncommittedDraft || box.DraftTarget is null || box.DraftTarget.Profile != profile.Id) continue;
            var field = (string)box.Tag!;
            var message = CopyDraftError(field, box.Text, profile) ?? box.RejectedDraftError;
            firstError ??= message;
            var active = Model.Recording;
            // The "or" belongs to the pattern, so the check covers both field names and requires
            // all the other conditions as well. For example, with an active speed of 1.0, the
            // draft "1.25" sets restart, "1" does not, and text that does not parse also sets
            // restart.
            if (active is not null && active.IsActive && active.Target.ProfileId == box.DraftTarget.Profile && field is "ProfilePitch" or "ProfileSpeed")
                restart |= !float.TryParse(box.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
                    || parsed != (field == "ProfileSpeed" ? active.Processing.Speed : active.Processing.PitchSemitones);
        }
        Model.SetRecordingEditorState(firstError, restart);
    }
    private void Record_Click(object sender, RoutedEventArgs e)
    {
        // The editor target and the three draft texts are captured at click time, as in Preview.
        var selected = Model?.Target; var drafts = new[] { ProfilePitch, ProfileSpeed, SlotGain }.Select(box => (box, box.Text)).ToArray();
        Command(() => {
            if (Model!.Target != selected) throw new InvalidOperationException("Editor selection changed before Record. Select the intended Slot again.");
            // The first invalid draft is rejected on its box and ends the command before any field
            // is written. The validation uses CopyDraftError with the Model's Profile.
            foreach (var draft in drafts) { var error = CopyDraftError((string)draft.box.Tag!, draft.Text, Model.Profile!); if (error is not null) { draft.box.RejectDraft(error); throw new ArgumentException(error); } }
            // All three fields are written before BeginRecording, so the recording starts with the
            // edited values.
            foreach (var draft in drafts) Model.EditText((string)draft.box.Tag!, selected, draft.Text);
            Model.BeginRecording();
        });
    }
    private void StopRecording_Click(object sender, RoutedEventArgs e)
    {
        if (Model?.Recording is { IsActive: true } active)
        {
            // The operation ID is captured at click time, so the stop targets that recording even
            // if another one starts before the command runs.
            var id = active.OperationId;
            Command(() => Model!.StopRecording(id));
        }
    }
    private void CancelRecording_Click(object sender, RoutedEventArgs e)
    {
        if (Model?.Recording is { IsActive: true } active)
        {
            var id = active.OperationId;
            // Cancellation is queued as an awaited operation, while Stop runs as a synchronous
            // command.
            Queue(() => Model!.CancelRecording(id));
        }
    }
    private void RecordingSettings_Click(object sender, RoutedEventArgs e)
    {
        Workspace.SelectedItem = SettingsTab;
        SettingsSections.SelectedItem = SettingsAudioTab;
        // Focus goes to the recording input picker in the audio settings section.
        RecordingInputBox.Focus();
    }

    // --- Session lifetime ---
    private IEnumerable<CommitTextBox> TextEditors()
        => new[] { ProfileName, ProfilePitch, ProfileSpeed, PageName, SlotLabel, SlotGain, VariantLabel, VariantGain, Master };

    /// <summary>
    /// Opens with the built-in session composition. The internal overloads below accept injected
    /// factories for the session, native engine, PTT output and keyboard observer.
    /// </summary>
    public Task OpenAsync(DesktopOptions value) => OpenAsync(value, null);
    internal Task OpenAsync(DesktopOptions value, Func<string, CancellationToken, Task<SessionOpenResult>>? factory) => OpenAsync(value, factory, null, null);
    internal Task OpenAsync(DesktopOptions value, Func<string, CancellationToken, Task<SessionOpenResult>>? factory, Func<string, CancellationToken, Task<IProductEngineSession>>? nativeFactory, Func<WindowsPttOutput>? pttFactory = null, Func<PassiveKeyboardObserver>? keyboardFactory = null)
    {
        // Guards are checked before any state is reset, so a refused opening leaves the previous
        // lifetime's diagnostics intact.
        if (!observerRetirementConfirmed)
            throw new InvalidOperationException("The owned observer lifetime must retire before another store opening.");
        if (windowsPttShutdownError is not null)
            throw new InvalidOperationException("The previous Windows PTT disposal remains unresolved; another store cannot open.");
        // A new opening is refused while a close is in progress, while an earlier opening is still
        // running, or while a bound Model has no Shutdown result yet.
        if (closePending || !opening.IsCompleted || (Model is not null && Model.Shutdown is null))
            throw new InvalidOperationException("The current opening/session must retire before another store opening.");
        // A native session that failed to close cleanly blocks reopening until someone inspects
        // it.
        if (nativeSession is not null && (nativeClose is null || !nativeClose.Clean))
            throw new InvalidOperationException("The previous native session has not closed cleanly; inspect its retained result.");
        // Resets all per-lifetime state. windowsPttJoined becomes false until ShutdownCore
        // disposes the new PTT output, and observerRetirementConfirmed stays true because no
        // observer exists yet.
        nativeSession = null; nativeClose = null; observerFactory = keyboardFactory; nativeError = null; shutdownTask = null;
        observerStartAccepted = observerStartRejected = windowsPttJoined = false; observerRetirementConfirmed = true;
        observerStartupError = observerObservationError = observerRetirementError = windowsPttShutdownError = applicationShutdownError = null;
        playbackEvidence = null;
        allowClose = false;
        // The previous token source is disposed and replaced, so OnClosing can cancel only this
        // opening.
        initialization?.Dispose();
        initialization = new();
        // The running task is stored in opening, so OpenAsync, Reopen and OnClosing can check
        // whether it has finished.
        return opening = OpenCoreAsync(value, factory, initialization.Token, nativeFactory, pttFactory);
    }
    private async Task OpenCoreAsync(DesktopOptions value, Func<string, CancellationToken, Task<SessionOpenResult>>? factory, CancellationToken cancellation, Func<string, CancellationToken, Task<IProductEngineSession>>? nativeFactory, Func<WindowsPttOutput>? pttFactory)
    {
        // Windows PTT needs attended input together with either dynamic observation or a non-empty
        // fixed key list. Because this throws inside the async method, the failure faults the
        // opening task.
        if (value.WindowsPtt && (value.ControlledInput || !value.DynamicObservation && (value.ObservedKeys is not { Length: > 0 }))) throw new ArgumentException("Windows PTT requires explicit attended input composition and fixed observed keys.");
        // A native configuration is accepted only with controlled input or with the Windows PTT
        // composition.
        if (value.NativeConfiguration is not null && !value.ControlledInput && !value.WindowsPtt)
            throw new ArgumentException("Native keyboard input requires the explicit attended Windows PTT composition.");
        options = value; StoreText.Text = "Isolated store: " + value.StoreRoot;
        // The panel is detached at first and attached only to a native session's configuration.
        Microphones.Attach(null);
        ReopenButton.IsEnabled = CloseButton.IsEnabled = EditButton.IsEnabled = GameplayButton.IsEnabled = EnableObserverButton.IsEnabled = false;
        InputModeText.Text = value.ControlledInput
            ? "Native keyboard hook DISABLED • controlled input only • PTT output SIMULATED"
            : "Attended passive mode — observer DISABLED until explicit Enable • PTT output SIMULATED";
        Workspace.IsEnabled = false; InitializationError.Text = "Opening configured store...";
        // A PTT output exists only when WindowsPtt is requested. The injected factory takes
        // priority over the Windows implementation.
        windowsPtt = value.WindowsPtt ? (pttFactory?.Invoke() ?? WindowsPttOutput.CreateForExplicitWindowsInput()) : null;
        // With an injected session factory and no injected service, no recording service is
        // created here.
        recordingInputsService = RecordingService ?? (factory is null ? new NorreVio.Audio.WasapiAudioRecordingService() : null);
        // The controlled composition is built only without a native configuration. In native mode
        // composition is null, which disables Drain and PCM status updates.
        composition = value.NativeConfiguration is null ? new(windowsPtt, LocalRenderer ?? new WasapiAudioMonitor(50), recordingInputsService) : null;
        AudioModeText.Text = "Controlled PCM — no microphone transmission or audible output.";
        PlaybackTab.Header = "Controlled PCM"; PlaybackModeText.Text = "Technical consumption only — no microphone transmission or audible output.";
        PlaybackInstructions.Text = "Activate a Profile, explicitly return to gameplay, then Run a position. Drain consumes ready PCM; Stop cancels owned work. PTT output is simulated.";
        DrainButton.IsEnabled = composition is not null;
        if (value.WindowsPtt) InputModeText.Text = "Explicit Windows PTT candidate — observer disabled. Physical authority and receiver/game continuity require separate qualification.";
        SessionOpenResult result;
        if (value.NativeConfiguration is { } nativeConfiguration)
        {
            PlaybackTab.Header = "Product playback";
            PlaybackModeText.Text = "Microphone transmission with independent gameplay Monitoring and editor Preview. Local output does not prove microphone delivery.";
            PlaybackInstructions.Text = "Activate the qualification Profile, select Continuous voice mode, explicitly return to gameplay, then Run a position. An active capture consumer is required. Stop cancels owned playback. Windows Listen stays OFF.";
            if (value.WindowsPtt) PlaybackInstructions.Text = "Verify the configured PTT and Slot bindings, explicitly Enable the approved observer, then return to gameplay. Keep the receiver foreground when required. Physical key authority is required before transmission.";
            IAdmittedPcmOutput admittedOutput;
            try
            {
                nativeSession = nativeFactory is null ? await NativeDesktopFactory.OpenAsync(nativeConfiguration, cancellation) : await nativeFactory(nativeConfiguration, cancellation);
                // The session is captured so the Changed handler can check that it still belongs
                // to the current session.
                var owned = nativeSession;
                nativeChanged = () => Dispatcher.BeginInvoke(() =>
                {
                    // The handler is posted to the dispatcher and updates the status only while
                    // its session is still current and not closed, so late events from a replaced
                    // or closed session are dropped.
                    if (nativeSession == owned && nativeClose is null) PcmStatus.Text = owned.Describe();
                });
                nativeSession.Changed += nativeChanged;
                Microphones.Attach(nativeSession.Configuration);
                admittedOutput = nativeSession.Output;
                AudioModeText.Text = "Microphone transmission uses Integrated endpoints with Use on. Engine determines admission. Monitoring follows actual gameplay Start; local output and editor Preview remain independent.";
                // Ready is observed in the background. If Ready faults, the error is recorded
                // rather than ending the opening.
                nativeReady = ObserveNativeReadyAsync(nativeSession);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // If the native open fails, a placeholder output carries the error, so authoring
                // still opens. nativeSession may then be null, in which case CloseNativeAsync does
                // nothing.
                nativeError = error.ToString();
                admittedOutput = new UnavailableNativeOutput(nativeError);
                AudioModeText.Text = "Native microphone output unavailable: " + error.Message + ". Authoring remains available; close and reopen after correcting the reported dependency.";
            }
            if (!value.WindowsPtt) InputModeText.Text = "S4 Continuous qualification • automatic PTT unavailable • no keyboard hook";
            if (value.QualificationEvidenceDirectory is { } evidence)
            {
                try
                {
                    // The evidence wrapper sits between the engine output and the audio service.
                    // If building it throws, the native session is closed before the exception
                    // propagates.
                    playbackEvidence = new(admittedOutput, evidence);
                    admittedOutput = playbackEvidence;
                }
                catch
                {
                    await CloseNativeAsync();
                    throw;
                }
            }
            try
            {
                // If the store or session fails to open, the native session is closed before
                // rethrowing, so a failed opening leaves no open engine session.
                var store = new JsonProfileStore(value.StoreRoot);
                result = factory is not null
                    ? await factory(value.StoreRoot, cancellation)
                    : await ApplicationSession.OpenAsync(new AudioService(new WaveAssetDecoder(value.StoreRoot, store), admittedOutput) { PreviewRenderer = LocalRenderer ?? new WasapiAudioMonitor(50) }, store,
                        new JsonApplicationSettingsStore(value.StoreRoot), windowsPtt ?? (IPttOutput)new NoAutomaticPtt(),
                        cancellation, recordingInputsService);
            }
            catch
            {
                await CloseNativeAsync();
                throw;
            }
        }
        else result = await (factory is null ? composition!.OpenAsync(value.StoreRoot, cancellation) : factory(value.StoreRoot, cancellation));
        // If OnClosing cancelled the opening after the session opened, the session is shut down
        // and the native session closed, and nothing is bound.
        if (cancellation.IsCancellationRequested)
        {
            if (result.Session is not null) await result.Session.ShutdownAsync();
            await CloseNativeAsync();
        }
        else if (result.Session is null)
        {
            await CloseNativeAsync();
            // A session-less result shows its settings status and error, and reopening depends
            // only on native close and observer state.
            ShowInitializationError($"{result.SettingsStatus}: {result.Error}");
            ReopenButton.IsEnabled = CanReopenNative;
        }
        else
        {
            await BindSessionAsync(result);
            // The observer can be enabled only in attended mode, and only after the session is
            // bound.
            EnableObserverButton.IsEnabled = !value.ControlledInput;
        }
    }

    /// <summary>
    /// Wires a freshly opened session into the window. It subscribes to PCM changes, creates the
    /// Model and Routing with their event handlers, waits for the Model to hydrate before enabling
    /// the workspace, and then enumerates recording inputs. It is internal so a caller can bind a
    /// controlled composition directly.
    /// </summary>
    internal async Task BindSessionAsync(SessionOpenResult result, ControlledComposition? controlled = null)
    {
        // Clearing shutdownTask gives the new session its own shutdown. Otherwise JoinShutdown
        // would return the previous, finished task.
        shutdownTask = null;
        if (controlled is not null) composition = controlled;
        // PcmChanged is called once straight away, so the status reflects the current PCM state
        // before the first change event.
        if (composition is not null) { composition.Pcm.Changed += PcmChanged; PcmChanged(); }
        // Push-to-talk is required only for the native engine combined with Windows PTT.
        Model = new(result, Dispatcher) { RequiresPushToTalk = options?.NativeConfiguration is not null && options.WindowsPtt };
        DataContext = Model;
        Model.Changed += Render;
        if (playbackEvidence is not null) Model.GameplayTriggered += playbackEvidence.ObserveProduct;
        // Routing calls SynchronizeObserverScope when capture scope changes, so capture can widen
        // the observer's key set.
        Routing = new(Model, Dispatcher) { UpdateCaptureScope = SynchronizeObserverScope };
        // Only the first scope failure is kept for the evidence record. Each later failure still
        // updates the status text.
        Routing.ScopeFailed += ex => { if (observerObservationError is null) observerObservationError = ex.ToString(); ObserverStatus.Text = "Observer scope update failed: " + ex.Message; };
        Routing.CaptureDismissed += () => CaptureStatus.Text = "Capture cancelled / inactive. Return to gameplay is explicit.";
        // At each routing boundary, observations the observer has buffered but not yet delivered
        // are discarded.
        Routing.Boundary += () => observer?.DiscardPending();
        Routing.Captured += binding => { ScanCodeText.Text = binding.ScanCode.ToString("X4", System.Globalization.CultureInfo.InvariantCulture); ModifierBox.SelectedItem = binding.Modifiers; CaptureStatus.Text = "Captured " + DesktopViewModel.Format(binding) + ". Assign or review explicitly; gameplay remains disabled."; };
        // The workspace stays disabled until hydration finishes, so no command can reach a
        // half-loaded Model.
        await Model.Hydrated;
        InitializationError.Text = "";
        Workspace.IsEnabled = CloseButton.IsEnabled = EditButton.IsEnabled = GameplayButton.IsEnabled = true;
        ReopenButton.IsEnabled = options is not null && CanReopenNative;
        Render();
        // Fills in the injected service when opening left none, before the first enumeration.
        recordingInputsService ??= RecordingService;
        recordingEnumeration = RefreshRecordingInputs();
        await recordingEnumeration;
    }
    public void ShowInitializationError(string error) { InitializationError.Text = error; Workspace.IsEnabled = false; }

    /// <summary>
    /// Posts to the dispatcher, so the event may be raised from any thread. Drain is enabled while
    /// at least one stream is not finished.
    /// </summary>
    private void PcmChanged() => Dispatcher.BeginInvoke(() =>
    {
        var s = composition!.Pcm.State; DrainButton.IsEnabled = s.Any(p => !p.Finished);
        PcmStatus.Text = string.Join("\n", s.Select(p => $"{p.Id}: {p.Frames} frames consumed, {(p.Finished ? "retired" : "ready / waiting for Drain")}"));
    });

    /// <summary>
    /// Projects the current Model snapshot into every control. It runs with projecting set, so
    /// selection handlers ignore the changes. Afterwards it recomputes draft issues and, if needed,
    /// starts an observer scope update. It returns at once when no snapshot exists.
    /// </summary>
    private void Render()
    {
        var s = Model?.Snapshot; if (s is null) return;
        // With Windows PTT and evidence collection, the PTT state and its retirement are recorded
        // on every render.
        if (playbackEvidence is not null && (options?.WindowsPtt ?? false)) playbackEvidence.ObservePtt(Model!.Initialization.Session.Ptt, Model.Initialization.Session.PttRetirement, s.Application);
        // The finally block clears the flag even if projection throws, so user selections are not
        // ignored afterwards.
        projecting = true;
        try
        {
            var profile = Model!.Profile; var page = Model.Page; var slot = Model.Slot; var variant = Model.Variant; var target = Model.Target;
            ProfilesList.ItemsSource = s.Profiles.Values;
            ProfilesList.SelectedItem = profile;
            PendingImportsList.ItemsSource = Model.PendingImports; PendingImportsList.SelectedItem = Model.SelectedImport;
            ImportDiagnosticsList.ItemsSource = Model.ImportDiagnosticRows;
            ImportAbandonPanel.Visibility = Model.ImportAbandonReview is null ? Visibility.Collapsed : Visibility.Visible;
            RecheckImportButton.IsEnabled = Model.IsImportRepair && Model.CanRepairSelected;
            AbandonImportButton.IsEnabled = Model.IsImportRepair;
            PagesList.ItemsSource = profile?.Pages;
            PagesList.SelectedItem = page;
            SlotsList.ItemsSource = page?.Slots;
            // The slot appears as selected in exactly one of the two lists, depending on whether
            // an independent Slot is selected.
            SlotsList.SelectedItem = Model.IndependentSelected ? null : slot;
            IndependentSlotsList.ItemsSource = profile?.IndependentSlots.Select(x => x.Slot).ToArray();
            IndependentSlotsList.SelectedItem = Model.IndependentSelected ? slot : null;
            VariantsList.ItemsSource = slot?.Variants;
            VariantsList.SelectedItem = variant;
            // Project writes the text together with the EditorTarget that owns it. The draft
            // checks later compare that target's Profile ID with the current Profile.
            ProfileName.Project(profile?.Name ?? "", profile is null ? null : new EditorTarget(profile.Id, null, null, null));
            ProfilePitch.Project(N(profile?.Processing.PitchSemitones), profile is null ? null : new EditorTarget(profile.Id, null, null, null));
            ProfileSpeed.Project(N(profile?.Processing.Speed), profile is null ? null : new EditorTarget(profile.Id, null, null, null));
            PageName.Project(page?.Name ?? "", page is null ? null : new EditorTarget(profile!.Id, page.Id, null, null));
            // The Slot fields use the editor target with the Variant cleared, which assumes a
            // target exists whenever a slot is selected.
            var location = slot is null ? null : target! with { Variant = null };
            SlotLabel.Project(slot?.Label ?? "", location); SlotGain.Project(N(slot?.Defaults.Gain), location);
            VariantLabel.Project(variant?.Label ?? "", target); VariantGain.Project(N(variant?.Settings.Gain), target);
            // Master is an application setting, so it gets no editor target.
            Master.Project(N(s.Settings.MasterGain), null);
            PolicyBox.SelectedItem = profile?.Policy; ModeBox.SelectedItem = slot?.Mode;
            VoiceBox.SelectedItem = s.Settings.Voice;
            CurrentAsset.Text = variant is null ? "No selected Variant"
                : "Current: " + variant.Asset.Path + " (asset revision " + variant.Asset.Revision.ToString() + ")" + (variant.Asset.IsManaged ? "\nProfile-owned asset " + variant.Asset.AssetId + "; owner " + variant.Asset.OwnerProfileId : "");
            PreviewButton.IsEnabled = variant is not null;
            // Projecting the saved output may add a placeholder entry to outputChoices.
            ProjectOutputs(s.Settings.LocalOutput);
            ProjectRecordingInputs(s.Settings.RecordingInput);
            ProfileBindings.Text = profile is null ? "No editor Profile" : string.Join("\n", profile.PositionBindings.OrderBy(b => b.Key).Select(b => $"Position {b.Key}: {DesktopViewModel.Format(b.Value)}")) + "\nPage navigation: " + DesktopViewModel.Format(profile.NextPageBinding) + string.Concat(profile.IndependentSlots.Select(x => $"\nIndependent '{x.Slot.Label}' [{x.Slot.Id}]: {DesktopViewModel.Format(x.DirectBinding)}"));
            GlobalBindings.Text = string.Join("\n", s.Settings.Bindings.Select(b => $"{b.Key}: {DesktopViewModel.Format(b.Value)}"));
            // Order matters. These broad enable rules run first, the specific rules below override
            // some of the same controls, and the CanRepairSelected block at the end disables
            // editing last.
            foreach (var c in new Control[] { ProfileName, ProfilePitch, ProfileSpeed, ActivateButton, DeleteProfileButton, AddPageButton, AddIndependentSlotButton, PolicyBox, RetryProfileButton }) c.IsEnabled = profile is not null;
            foreach (var c in new Control[] { PageName, DeletePageButton, PageUpButton, PageDownButton, NavigatePageButton, AddSlotButton }) c.IsEnabled = page is not null;
            foreach (var c in new Control[] { SlotLabel, SlotGain, ModeBox, DeleteSlotButton, SlotUpButton, SlotDownButton, AddVariantButton }) c.IsEnabled = slot is not null;
            foreach (var c in new Control[] { EditIndependentBindingButton, SetIndependentBindingButton, ClearIndependentBindingButton }) c.IsEnabled = slot is not null && Model.IndependentSelected;
            foreach (var c in new Control[] { VariantLabel, VariantGain, ReplaceAssetButton, RemoveVariantButton, RecheckButton, VariantUpButton, VariantDownButton }) c.IsEnabled = variant is not null;
            // Activate is enabled only when the Model allows it, overriding the profile-only rule
            // above.
            ActivateButton.IsEnabled = Model.CanActivateSelected;
            ShowProfileButton.IsEnabled = Model.CanActivateSelected;
            NavigatePageButton.IsEnabled = page is not null && !Model.IsImportRepair && !Model.IsProfile6Portability;
            DeleteProfileButton.IsEnabled = RetryProfileButton.IsEnabled = profile is not null && !Model.IsImportRepair && !Model.IsProfile6Portability;
            ReviewGlobalButton.IsEnabled = ClearGlobalButton.IsEnabled = !Model.IsImportRepair;
            // When the selected item cannot be repaired, every editing control is disabled,
            // whatever the rules above decided.
            if (!Model.CanRepairSelected) foreach (var c in new Control[] { ProfileName, ProfilePitch, ProfileSpeed, PageName, SlotLabel, SlotGain, VariantLabel, VariantGain, AddPageButton, AddIndependentSlotButton, DeletePageButton, PageUpButton, PageDownButton, AddSlotButton, DeleteSlotButton, SlotUpButton, SlotDownButton, AddVariantButton, ReplaceAssetButton, RemoveVariantButton, RecheckButton, VariantUpButton, VariantDownButton, PreviewButton, PolicyBox, ModeBox, SetPositionButton, ClearPositionButton, SetPageBindingButton, ClearPageBindingButton, SetIndependentBindingButton, ClearIndependentBindingButton }) c.IsEnabled = false;
            ConfirmYesButton.IsEnabled = ConfirmNoButton.IsEnabled = Model.Review is not null;
            DeletionPanel.Visibility = Model.Deletion is null ? Visibility.Collapsed : Visibility.Visible;
            DeleteYesButton.IsEnabled = DeleteNoButton.IsEnabled = Model.Deletion is not null;
        }
        finally { projecting = false; }
        // Draft issues are recomputed after projection, because Project may have replaced the text
        // or target in a box that still holds a draft.
        RefreshCopyDrafts();
        RefreshRecordingDrafts();
        // In dynamic mode, every render after the observer's start was accepted starts a scope
        // update. Only the latest task is kept, and DisableObserver awaits it.
        if (observerStartAccepted && options?.DynamicObservation == true) observerScopeUpdate = ObserveScopeUpdate();
    }
    /// <summary>
    /// Records and displays scope failures instead of throwing, because DisableObserver awaits this
    /// task before disposing the observer.
    /// </summary>
    private async Task ObserveScopeUpdate()
    {
        try { await SynchronizeObserverScope(Routing?.CaptureScopeRequested == true); }
        catch (Exception error)
        {
            if (observerObservationError is null) observerObservationError = error.ToString();
            ObserverStatus.Text = "Observer scope update failed: " + error.Message;
        }
    }

    // --- Observer and capture ---
    private int[] GameplayObservationKeys()
    {
        var session = Model!.Initialization.Session;
        IEnumerable<Binding> bindings = session.Settings.Bindings.Values;
        if (session.View.ActiveProfile is { } id && session.EffectiveProfile(id) is { } profile)
            bindings = bindings.Concat(profile.PositionBindings.Values)
                .Concat(profile.NextPageBinding is { } next ? new[] { next } : Array.Empty<Binding>())
                .Concat(profile.IndependentSlots.Where(x => x.DirectBinding is not null).Select(x => x.DirectBinding!));
        return bindings.SelectMany(binding => PlaybackCoordinator.BindingKeys(binding)).Distinct().Order().ToArray();
    }

    /// <summary>
    /// PTT keys the session requires the observer to keep watching. They are passed separately from
    /// the gameplay keys when starting or rescoping.
    /// </summary>
    private ImmutableArray<int> RetainedPttKeys() => Model!.Initialization.Session.RequiredPttObservationKeys;

    /// <summary>
    /// Builds a string fingerprint of all inputs that affect gameplay routing: global bindings, the
    /// active Profile and Page, that Page's Slot IDs, position bindings, the next-page binding and
    /// independent-slot bindings, each in a fixed order. Two calls return equal strings only when
    /// these inputs match.
    /// </summary>
    private string GameplayInputContext()
    {
        var session = Model!.Initialization.Session;
        var view = session.View;
        var global = string.Join(";", session.Settings.Bindings.OrderBy(x => x.Key).Select(x => $"G{(int)x.Key}={Key(x.Value)}"));
        // With no active effective Profile, only the global part followed by "|none" is returned.
        if (view.ActiveProfile is not { } id || session.EffectiveProfile(id) is not { } profile) return global + "|none";
        return global
            + $"|{id}|{view.ActivePage}|"
            + string.Join(",", profile.Pages.FirstOrDefault(x => x.Id == view.ActivePage)?.Slots.Select(x => x.Id) ?? Array.Empty<Guid>())
            + "|"
            + string.Join(";", profile.PositionBindings.OrderBy(x => x.Key).Select(x => $"P{x.Key}={Key(x.Value)}"))
            + "|N=" + Key(profile.NextPageBinding)
            + "|"
            + string.Join(";", profile.IndependentSlots.OrderBy(x => x.Slot.Id).Select(x => $"I{x.Slot.Id}={Key(x.DirectBinding)}"));

        // Each binding is written as scan code and modifier value joined by ":", so scan code 30
        // with modifier value 0 gives "30:0". A missing binding gives "-".
        static string Key(Binding? key) => key is not null ? $"{key.ScanCode}:{(int)key.Modifiers}" : "-";
    }

    /// <summary>
    /// Rescopes the running dynamic observer to the current bindings. If the fingerprint changed,
    /// the accepted context is cleared and pending gameplay observations are retired before
    /// rescoping, so the pump's filter drops input meant for the old bindings. Nothing happens
    /// without an observer whose dynamic start was accepted.
    /// </summary>
    private async Task SynchronizeObserverScope(bool capturing)
    {
        var owned = observer;
        if (owned is null || !observerStartAccepted || options?.DynamicObservation != true) return;
        var context = GameplayInputContext();
        var changed = acceptedInputContext != context;
        if (changed)
        {
            acceptedInputContext = null;
            Routing?.RetireGameplayObservations();
        }
        await owned.UpdateScopeAsync(GameplayObservationKeys(), capturing, RetainedPttKeys());
        // The new context is accepted only if the same observer is still owned and the bindings
        // did not change during the await. Otherwise acceptedInputContext stays null and gameplay
        // delivery stays blocked until the next synchronization.
        if (changed && observer == owned && context == GameplayInputContext())
        {
            // A second retirement drops observations that arrived while the scope update was in
            // progress.
            Routing?.RetireGameplayObservations();
            acceptedInputContext = context;
        }
    }

    /// <summary>
    /// Formats with the invariant culture, so numbers use "." and round-trip through the invariant
    /// parsers above. Null becomes an empty string.
    /// </summary>
    private static string N(float? value) => value?.ToString(CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Chains each action after the previous LastAction, so user actions run one at a time in click
    /// order. Each action runs through Model.Execute and is skipped when no Model is bound.
    /// </summary>
    private void Queue(Func<Task> action)
    {
        var prior = LastAction;
        LastAction = RunAsync();

        async Task RunAsync()
        {
            await prior;
            if (Model is not null) await Model.Execute(action);
        }
    }

    /// <summary>
    /// Wraps a synchronous action as a completed task, so it takes its turn in the same queue.
    /// </summary>
    private void Command(Action action) => Queue(() => { action(); return Task.CompletedTask; });

    /// <summary>
    /// Enters editing mode through Routing before running the action. This keeps gameplay routing
    /// suspended while the document changes.
    /// </summary>
    private void Edit(Action action) => Queue(async () =>
    {
        await Routing!.EnterEditing();
        action();
    });

    /// <summary>
    /// Async form of Edit. The action is awaited after editing mode is entered.
    /// </summary>
    private void EditAsync(Func<Task> action) => Queue(async () =>
    {
        await Routing!.EnterEditing();
        await action();
    });

    private void Profiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selecting a Profile or Page enters editing mode first, while Slot and Variant selection
        // run as plain commands.
        if (!projecting && ProfilesList.SelectedItem is ProfileDocument p) EditAsync(() => Model!.SelectProfile(p.Id));
    }
    private void Pages_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!projecting && PagesList.SelectedItem is PageDocument p) EditAsync(() => Model!.SelectPage(p.Id));
    }
    private void Slots_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!projecting && SlotsList.SelectedItem is SlotDocument s) Command(() => Model!.SelectSlot(s.Id));
    }
    private void IndependentSlots_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!projecting && IndependentSlotsList.SelectedItem is SlotDocument s) Command(() => Model!.SelectIndependentSlot(s.Id));
    }
    private void Variants_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!projecting && VariantsList.SelectedItem is VariantDocument v) Command(() => Model!.SelectVariant(v.Id));
    }

    private void CreateProfile_Click(object sender, RoutedEventArgs e)
    {
        // Text read on the UI thread at click time. The queued action uses this copy.
        var name = NewProfileName.Text;
        EditAsync(() => Model!.CreateProfile(name));
    }
    private void DeleteProfile_Click(object sender, RoutedEventArgs e) => Command(() => Model!.ReviewDeleteProfile());
    private void DeleteYes_Click(object sender, RoutedEventArgs e) => Queue(() => Model!.ConfirmDeleteProfile(true));
    private void DeleteNo_Click(object sender, RoutedEventArgs e) => Queue(() => Model!.ConfirmDeleteProfile(false));
    private void Activate_Click(object sender, RoutedEventArgs e) => Queue(() => Model!.Activate());
    private void ShowProfile_Click(object sender, RoutedEventArgs e) => Queue(() => Model!.ShowSelectedProfile());
    private void EditOverlay_Click(object sender, RoutedEventArgs e) => Queue(() => Model!.EditSelectedProfileAppearance());
    private void AddPage_Click(object sender, RoutedEventArgs e) => Command(() => Model!.AddPage());
    private void DeletePage_Click(object sender, RoutedEventArgs e) => Command(() => Model!.DeletePage());
    private void AddIndependentSlot_Click(object sender, RoutedEventArgs e) => Edit(() => Model!.AddIndependentSlot());
    /// <summary>
    /// The target index is relative to the list's current selection, one place up or down.
    /// </summary>
    private void PageUp_Click(object sender, RoutedEventArgs e) => Edit(() => Model!.MovePage(PagesList.SelectedIndex - 1));
    private void PageDown_Click(object sender, RoutedEventArgs e) => Edit(() => Model!.MovePage(PagesList.SelectedIndex + 1));
    private void NavigatePage_Click(object sender, RoutedEventArgs e) => Command(() => Model!.NavigatePage());
    private void AddSlot_Click(object sender, RoutedEventArgs e) => Edit(() => Model!.AddSlot());
    private void DeleteSlot_Click(object sender, RoutedEventArgs e) => Edit(() => Model!.DeleteSlot());
    /// <summary>
    /// Moving a slot up or down goes through the same DropSlot path as drag and drop, using the
    /// current editor target.
    /// </summary>
    private void SlotUp_Click(object sender, RoutedEventArgs e) => Edit(() => Model!.DropSlot(Model.Target, Model.SelectedSlotIndex - 1));
    private void SlotDown_Click(object sender, RoutedEventArgs e) => Edit(() => Model!.DropSlot(Model.Target, Model.SelectedSlotIndex + 1));

    private void BrowseAsset_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select audio to copy into this Profile",
            Filter = "Audio files (*.wav;*.mp3;*.flac;*.ogg;*.oga;*.opus)|*.wav;*.mp3;*.flac;*.ogg;*.oga;*.opus|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false,
        };
        // Only the path box is filled here. AddVariant and ReplaceAsset read the box when clicked.
        if (dialog.ShowDialog(this) == true) AssetPath.Text = dialog.FileName;
    }
    private void AddVariant_Click(object sender, RoutedEventArgs e)
    {
        var path = AssetPath.Text;
        EditAsync(() => Model!.AddVariant(path));
    }
    private void ReplaceAsset_Click(object sender, RoutedEventArgs e)
    {
        var path = AssetPath.Text;
        EditAsync(() => Model!.ReplaceAsset(path));
    }
    private void Recheck_Click(object sender, RoutedEventArgs e) => EditAsync(() => Model!.Recheck());
    private void RemoveVariant_Click(object sender, RoutedEventArgs e) => Edit(() => Model!.DeleteVariant());
    private void VariantUp_Click(object sender, RoutedEventArgs e) => Edit(() => Model!.MoveVariant(VariantsList.SelectedIndex - 1));
    private void VariantDown_Click(object sender, RoutedEventArgs e) => Edit(() => Model!.MoveVariant(VariantsList.SelectedIndex + 1));

    private void Policy_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!projecting && PolicyBox.SelectedItem is PlaybackPolicy p) Edit(() => Model!.Policy(p));
    }
    private void Mode_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!projecting && ModeBox.SelectedItem is SelectionMode m) Edit(() => Model!.Mode(m));
    }
    private void Voice_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!projecting && VoiceBox.SelectedItem is VoiceInputMode v) Edit(() => Model!.Voice(v));
    }
    private void MonitoringPreference_Click(object sender, RoutedEventArgs e)
    {
        // The checkbox state is read at click time rather than inside the queued command.
        var enabled = MonitoringPreference.IsChecked == true;
        Command(() => Model!.Monitoring(enabled));
    }

    /// <summary>
    /// Parses the scan code as hex without a prefix, so "001E" gives 30. A parse failure throws
    /// inside the queued action that called this.
    /// </summary>
    private Binding ReadBinding()
        => new(int.Parse(ScanCodeText.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture), (Modifiers)ModifierBox.SelectedItem);
    /// <summary>
    /// Position is a decimal integer in the invariant culture.
    /// </summary>
    private int Position() => int.Parse(PositionText.Text, CultureInfo.InvariantCulture);

    private void SetPosition_Click(object sender, RoutedEventArgs e) => Edit(() => Model!.PositionBinding(Position(), ReadBinding()));
    private void ClearPosition_Click(object sender, RoutedEventArgs e) => Edit(() => Model!.PositionBinding(Position(), null));
    private void SetPageBinding_Click(object sender, RoutedEventArgs e) => Edit(() => Model!.PageBinding(ReadBinding()));
    private void ClearPageBinding_Click(object sender, RoutedEventArgs e) => Edit(() => Model!.PageBinding(null));
    private void SetIndependentBinding_Click(object sender, RoutedEventArgs e) => Edit(() => Model!.IndependentBinding(ReadBinding()));
    private void ClearIndependentBinding_Click(object sender, RoutedEventArgs e) => Edit(() => Model!.IndependentBinding(null));
    private void EditIndependentBinding_Click(object sender, RoutedEventArgs e)
    {
        // Opens the capture settings, focuses the capture button and starts a capture for the
        // independent binding.
        Workspace.SelectedIndex = 1;
        SettingsSections.SelectedIndex = 0;
        CaptureButton.Focus();
        Capture_Click(sender, e);
    }
    private void ReviewGlobal_Click(object sender, RoutedEventArgs e) => Edit(() => Model!.ReviewGlobal((GlobalAction)GlobalActionBox.SelectedItem, ReadBinding()));
    private void ClearGlobal_Click(object sender, RoutedEventArgs e) => Edit(() => Model!.ClearGlobal((GlobalAction)GlobalActionBox.SelectedItem));
    private void ConfirmYes_Click(object sender, RoutedEventArgs e) => Edit(() => Model!.Confirm(true));
    private void ConfirmNo_Click(object sender, RoutedEventArgs e) => Edit(() => Model!.Confirm(false));
    private void RetrySettings_Click(object sender, RoutedEventArgs e) => Command(() => Model!.Retry(null));
    private void RetryProfile_Click(object sender, RoutedEventArgs e) => Command(() => Model!.Retry(Model.Profile!.Id));
    private void EnterEditing_Click(object sender, RoutedEventArgs e) => Queue(() => Routing!.EnterEditing());
    private void Gameplay_Click(object sender, RoutedEventArgs e)
    {
        // Capture is cancelled synchronously before the return to gameplay is queued.
        CancelCapture();
        Queue(() => Routing!.ReturnToGameplay(null));
    }
    private void Run_Click(object sender, RoutedEventArgs e) => Command(() => Model!.Run(int.Parse(RunPosition.Text, CultureInfo.InvariantCulture)));
    /// <summary>
    /// Drain runs on the thread pool, and the queue waits for it. In native mode composition is
    /// null and nothing is drained.
    /// </summary>
    private void Drain_Click(object sender, RoutedEventArgs e) => Queue(() => Task.Run(() => composition?.Pcm.Drain()));
    private void Stop_Click(object sender, RoutedEventArgs e) => Queue(() => Model!.Stop());

    private void Workspace_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from lists and combo boxes inside the tabs, so only changes
        // raised by the Workspace itself are handled.
        if (e.Source != Workspace) return;
        CancelCapture();
        // Moving to any tab other than the first stops the editor preview.
        if (Workspace.SelectedIndex != 0 && Model is not null) Queue(() => Model.StopPreview());
    }

    private void Capture_Click(object sender, RoutedEventArgs e)
    {
        // Routing's epoch is captured at click time, and the capture is skipped if routing moved
        // to a new epoch before the queued action ran.
        var request = Routing!.Epoch;
        Queue(async () =>
        {
            if (request != Routing.Epoch) return;
            await Routing.BeginCapture(false);
            // The status shows whether capture actually became active after BeginCapture finished.
            CaptureStatus.Text = Routing.Capturing ? "Capture ready — press a supported key. Assignment is explicit; gameplay is suspended." : "Capture cancelled.";
        });
    }
    private void CancelCapture_Click(object sender, RoutedEventArgs e) => CancelCapture();
    /// <summary>
    /// Cancels capture synchronously, outside the queue, and resets the status text.
    /// </summary>
    private void CancelCapture()
    {
        Routing?.CancelCapture();
        CaptureStatus.Text = "Capture cancelled / inactive. Return to gameplay is explicit.";
    }
    private void CaptureField_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => CancelCapture();
    /// <summary>
    /// Losing window activation cancels capture, so a capture cannot stay open while another window
    /// has focus.
    /// </summary>
    private void Window_Deactivated(object? sender, EventArgs e) => CancelCapture();

    /// <summary>
    /// Feeds a synthetic observation straight into Routing for controlled input. The delivery task
    /// replaces LastAction instead of being chained after it.
    /// </summary>
    public void ControlledObservation(NormalizedInput input)
        => LastAction = Routing!.Deliver(new KeyboardObservation(input, true, KeyboardNormalizer.ModifierFor(input.ScanCode) != 0, 1, 0), null);

    private void EnableObserver_Click(object sender, RoutedEventArgs e) => Queue(EnableObserver);

    /// <summary>
    /// Creates, starts and records the keyboard observer. It checks the mode, computes the key set,
    /// starts the observer in fixed or dynamic mode, attaches Windows PTT to the observer's
    /// physical state, and starts the pump. Any failure rethrows but leaves the observer owned, so
    /// DisableObserver can retire it.
    /// </summary>
    private async Task EnableObserver()
    {
        if (options is null || options.ControlledInput)
            throw new InvalidOperationException("Controlled launch cannot register a native keyboard hook.");
        // Fixed mode uses the configured key list. Dynamic mode uses the keys of the current
        // bindings.
        var keys = !options.DynamicObservation
            ? options.ObservedKeys ?? throw new InvalidOperationException("Missing observed keys.")
            : GameplayObservationKeys();
        if (observer is not null) throw new InvalidOperationException("An observer is already owned.");
        // The configured PushToTalk binding, or null when no global binding exists.
        Binding? ptt = Model!.Initialization.Session.Settings.Bindings.TryGetValue(GlobalAction.PushToTalk, out var configured) ? configured : null;
        if (options.NativeConfiguration is not null && options.WindowsPtt && !options.DynamicObservation)
        {
            // Fixed modifier scan codes that the error message below describes as both sides of
            // Shift, Control, Alt and Windows.
            int[] modifiers = [0x2A, 0x36, 0x1D, 0xE01D, 0x38, 0xE038, 0xE05B, 0xE05C];
            if (ptt is null || Model.Initialization.Session.Settings.Voice != VoiceInputMode.PushToTalk)
                throw new InvalidOperationException("Configure the approved PushToTalk binding and voice mode before enabling the native PTT observer.");
            // For native fixed-key PTT, every key of the PTT binding and every listed modifier
            // must be in the approved list. Otherwise enabling is refused before any observer is
            // created.
            if (PlaybackCoordinator.BindingKeys(ptt).Concat(modifiers).Any(k => !keys.Contains(k)))
                throw new InvalidOperationException("The approved observer list must include every configured PTT key and both sides of Shift, Control, Alt and Windows.");
        }
        // The factory passed to OpenAsync wins over the injected property, which wins over the
        // Windows observer.
        observer = observerFactory?.Invoke() ?? KeyboardObserverFactory?.Invoke() ?? PassiveKeyboardObserver.CreateWindows();
        observerStartAccepted = observerStartRejected = false;
        // From here an observer lifetime is outstanding, which blocks reopening until
        // DisableObserver confirms retirement.
        observerRetirementConfirmed = false;
        try
        {
            // Without a native configuration, the PTT keys are added to the observed set.
            if (options.NativeConfiguration is null)
                keys = keys.Concat(ptt is null ? Array.Empty<int>() : PlaybackCoordinator.BindingKeys(ptt)).Distinct().ToArray();
            try
            {
                if (options.DynamicObservation) await observer.StartDynamicAsync(keys, RetainedPttKeys());
                else await observer.StartAsync(keys);
            }
            catch (Exception error)
            {
                // A failed start is marked and its first diagnostic kept. DisableObserver uses
                // these flags to decide whether the disposal error may be tolerated.
                observerStartRejected = true;
                observerStartupError ??= error.ToString();
                throw;
            }
            observerStartAccepted = true;
            if (options.DynamicObservation)
            {
                // The current bindings are accepted before the first rescope, so delivery can
                // start for this context.
                acceptedInputContext = GameplayInputContext();
                await SynchronizeObserverScope(Routing?.CaptureScopeRequested ?? false);
            }
            // Windows PTT reads physical key state from this observer.
            windowsPtt?.Attach(observer.Physical);
            ObserverStatus.Text = options.DynamicObservation
                ? "Passive observer follows effective Profile and global bindings. Capture temporarily includes supported unassigned keys."
                : "Passive observer enabled for: " + string.Join(", ", keys.Select(k => $"0x{k:X4}")) + ". No general typing is retained.";
            EnableObserverButton.IsEnabled = false;
            DisableObserverButton.IsEnabled = true;
            // The pump runs in the background. DisableObserver awaits it after disposing the
            // observer.
            observerPump = PumpObserver(observer);
        }
        catch
        {
            // Disable stays available after a failure, so the half-started observer can still be
            // retired.
            DisableObserverButton.IsEnabled = true;
            throw;
        }
    }

    /// <summary>
    /// Delivers each observation to Routing, recording it for evidence first. Routing gets a
    /// predicate that rejects observations from another observer epoch, or, in dynamic mode, from
    /// bindings that changed since the last accepted scope. Failures are recorded and shown rather
    /// than thrown, because DisableObserver awaits this task.
    /// </summary>
    private async Task PumpObserver(PassiveKeyboardObserver owned)
    {
        try
        {
            await foreach (var observation in owned.ObserveAsync(default))
            {
                playbackEvidence?.ObserveInput(observation, owned.Physical.Read(observation.Input.ScanCode));
                await Routing!.Deliver(observation, () => observation.Epoch == owned.Epoch
                    && (options?.DynamicObservation != true || acceptedInputContext == GameplayInputContext()));
            }
        }
        catch (Exception error)
        {
            observerObservationError ??= error.ToString();
            ObserverStatus.Text = "Observer failed: " + error.Message;
        }
    }

    private void DisableObserver_Click(object sender, RoutedEventArgs e) => Queue(DisableObserver);

    /// <summary>
    /// Retires the observer in order: enter editing when PTT exists, wait for scope transitions and
    /// the last scope update, dispose, join the pump and the PTT observer link, then mark
    /// retirement confirmed. If disposal throws in a way that is not tolerated, the observer stays
    /// owned and retirement stays unconfirmed.
    /// </summary>
    private async Task DisableObserver()
    {
        CancelCapture();
        if (observer is null) return;
        // With Windows PTT, the Model enters editing before the observer goes away.
        if (windowsPtt is not null) await Model!.EnterEditing();
        await Routing!.ScopeTransition;
        await observerScopeUpdate;
        try { await observer.DisposeAsync(); }
        catch (Exception error)
        {
            observerRetirementError ??= error.ToString();
            // A disposal error is swallowed only for a start that was rejected and whose observer
            // has completed and stopped running. In every other case it propagates.
            if (observerStartAccepted || !observerStartRejected || !observer.Completion.IsCompleted || observer.Running) throw;
        }
        await observerPump;
        // Waits until Windows PTT has stopped using the observer's physical state before the
        // observer reference is dropped.
        if (windowsPtt is not null) await windowsPtt.JoinObserverAsync();
        observer = null;
        observerRetirementConfirmed = true;
        DisableObserverButton.IsEnabled = false;
        EnableObserverButton.IsEnabled = options?.ControlledInput == false;
        ObserverStatus.Text = observerStartRejected
            ? "Observer startup failed; completed uninstalled lifetime retired. Original diagnostic retained."
            : "Observer disabled and loop/unhook joined. No active capture.";
    }

    // --- Slot drag and drop ---
    private void Slots_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Records the press point and the Slot under the pointer. Presses outside a Slot item, or
        // without a current Profile and Page, clear dragged.
        dragStart = e.GetPosition(SlotsList);
        var item = ItemsControl.ContainerFromElement(SlotsList, e.OriginalSource as DependencyObject) as ListBoxItem;
        dragged = item?.Content is SlotDocument slot && Model?.Profile is { } profile && Model.Page is { } page
            ? new EditorTarget(profile.Id, page.Id, slot.Id, null) { Location = new PageLocalLocation(page.Id) }
            : null;
    }

    private void Slots_MouseMove(object sender, MouseEventArgs e)
    {
        var position = e.GetPosition(SlotsList);
        // A drag starts only with the left button held and movement beyond the system drag
        // distance on at least one axis.
        if (e.LeftButton != MouseButtonState.Pressed || dragged?.Slot is null
            || (Math.Abs(position.X - dragStart.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(position.Y - dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)) return;
        var target = dragged;
        // Cleared before DoDragDrop, which blocks until the drop ends, so the same press cannot
        // start a second drag.
        dragged = null;
        DragDrop.DoDragDrop(SlotsList, new DataObject(typeof(EditorTarget), target), DragDropEffects.Move);
    }

    private void Slots_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(EditorTarget)) is not EditorTarget target) return;
        var source = e.OriginalSource as DependencyObject;
        while (source is not null and not ListBoxItem) source = VisualTreeHelper.GetParent(source);
        // The drop index is that of the item under the pointer. Dropping on empty list space uses
        // the last index.
        var destination = source is ListBoxItem item ? SlotsList.ItemContainerGenerator.IndexFromContainer(item) : SlotsList.Items.Count - 1;
        // Drops from another Profile or Page are ignored and left unhandled.
        if (target.Profile != Model?.Profile?.Id || target.Page != Model?.Page?.Id) return;
        e.Handled = true;
        e.Effects = DragDropEffects.Move;
        Edit(() => Model!.DropSlot(target, destination));
    }

    // --- Shutdown and reopening ---
    private void Shutdown_Click(object sender, RoutedEventArgs e) => LastAction = JoinShutdown();
    /// <summary>
    /// Every caller shares one shutdown task per session. OpenAsync and BindSessionAsync clear it
    /// for the next session.
    /// </summary>
    private Task JoinShutdown() => shutdownTask ??= ShutdownCore();
    internal Task CloseSessionAsync() => JoinShutdown();

    /// <summary>
    /// Reopening needs a confirmed observer retirement, no PTT disposal error, and either no native
    /// session, one not closed yet, or one that closed cleanly.
    /// </summary>
    private bool CanReopenNative
        => observerRetirementConfirmed && windowsPttShutdownError is null
            && (nativeSession is null || nativeClose is null || nativeClose.Clean);

    /// <summary>
    /// Closes the native session at most once. It unsubscribes the status handler, turns a throwing
    /// close into an unclean result holding the exception text, waits for the Ready observer, and
    /// appends the outcome to the shutdown details.
    /// </summary>
    private async Task CloseNativeAsync()
    {
        if (nativeSession is null || nativeClose is not null) return;
        nativeSession.Changed -= nativeChanged;
        try { nativeClose = await nativeSession.CloseAsync(); }
        catch (Exception error) { nativeClose = new(false, error.ToString(), null); }
        await nativeReady!;
        ShutdownDetail.Text += $"\nNative session closed cleanly: {nativeClose.Clean}. {nativeClose.Error}";
    }

    private async Task ObserveNativeReadyAsync(IProductEngineSession owned)
    {
        // A Ready failure is recorded and shown, but the native session stays in use.
        try { await owned.Ready; }
        catch (Exception error)
        {
            nativeError = error.ToString();
            AudioModeText.Text += " Startup reconciliation reported an error; inspect native details. Admission remains Engine-owned.";
        }
        // The status is refreshed whether Ready succeeded or failed.
        PcmStatus.Text = owned.Describe();
    }

    /// <summary>
    /// Shuts the session down in order: microphone panel, observer, routing, Model, native session,
    /// Windows PTT, evidence record. The finally blocks make the native close, PTT disposal and
    /// evidence record happen even when an earlier step throws. Observer and PTT errors are
    /// rethrown only after the later steps have run.
    /// </summary>
    private async Task ShutdownCore()
    {
        CancelCapture();
        shuttingDown = true;
        Workspace.IsEnabled = ReopenButton.IsEnabled = CloseButton.IsEnabled = EditButton.IsEnabled = GameplayButton.IsEnabled = false;
        try
        {
            // The microphone panel's work is joined before the observer and Model are touched.
            await Microphones.JoinAsync();
            if (Model is not null)
            {
                Exception? observerError = null;
                // An observer retirement failure is held back so the Model can still close and
                // save before the error is rethrown.
                try { await DisableObserver(); }
                catch (Exception error)
                {
                    observerRetirementError ??= error.ToString();
                    observerError = error;
                }
                Routing?.Dispose();
                ShutdownResult shutdown;
                // If the Model fails to close, the error is recorded and rethrown, which skips the
                // details text. The finally blocks still close native resources.
                try { shutdown = await Model.CloseAsync(); }
                catch (Exception error)
                {
                    applicationShutdownError ??= error.ToString();
                    throw;
                }
                ShutdownDetail.Text = $"Shutdown saved: {shutdown.Saved}. "
                    + string.Join("\n", shutdown.Documents.Select(d => $"{d.ProfileId}: {d.State}, current {d.CurrentRevision}, persisted {d.PersistedRevision}, error {d.Error}"))
                    + string.Join("\n", shutdown.OperationErrors);
                // Rethrows the held observer error with its original stack trace after the
                // shutdown details are shown.
                if (observerError is not null) ExceptionDispatchInfo.Capture(observerError).Throw();
            }
        }
        finally
        {
            // The native session is closed even when the Model close threw.
            try { await CloseNativeAsync(); }
            finally
            {
                Exception? pttError = null;
                try
                {
                    // PTT is disposed only after the observer is confirmed retired. Otherwise it
                    // stays undisposed, and windowsPttJoined stays false in the evidence.
                    if (windowsPtt is not null && observerRetirementConfirmed)
                    {
                        await windowsPtt.DisposeAsync();
                        windowsPttJoined = true;
                    }
                }
                catch (Exception error)
                {
                    windowsPttShutdownError ??= error.ToString();
                    pttError = error;
                }
                if (playbackEvidence is not null)
                {
                    // Writes one record of the lifecycle outcome: the Model shutdown result,
                    // observer, PTT and native state, and the first error of each kind.
                    await playbackEvidence.CloseAsync(new
                    {
                        Shutdown = Model?.Shutdown,
                        applicationShutdownError,
                        Observer = new { observerStartAccepted, observerStartRejected, observerRetirementConfirmed, observerStartupError, observerObservationError, observerRetirementError },
                        WindowsPtt = new { Created = windowsPtt is not null, windowsPttJoined, windowsPttShutdownError },
                        nativeError,
                        nativeClose,
                    });
                    if (playbackEvidence.Error is { } evidenceError) ShutdownDetail.Text += "\nS4 evidence failure: " + evidenceError;
                }
                shuttingDown = false;
                // Reopen is enabled again only if this shutdown left a state that passes
                // CanReopenNative.
                ReopenButton.IsEnabled = options is not null && CanReopenNative;
                // A PTT disposal failure is rethrown last, after the evidence and UI state are
                // final.
                if (pttError is not null) ExceptionDispatchInfo.Capture(pttError).Throw();
            }
        }
    }

    private void Reopen_Click(object sender, RoutedEventArgs e) => LastAction = Reopen();

    /// <summary>
    /// Waits for queued actions, shuts down, and opens the same options again. closePending is
    /// checked after each await because the window may have started closing meanwhile. If the
    /// native close is uncertain, it stops with a message instead of opening.
    /// </summary>
    private async Task Reopen()
    {
        if (closePending || shuttingDown || !opening.IsCompleted) return;
        await LastAction;
        if (closePending) return;
        await JoinShutdown();
        if (!CanReopenNative)
        {
            InitializationError.Text = "Native session close is uncertain. Inspect the retained result before opening another producer.";
            return;
        }
        if (closePending) return;
        // The old Model and PCM handlers are detached, so the next session's events do not reach
        // Render or PcmChanged twice.
        if (Model is not null) Model.Changed -= Render;
        if (composition is not null) composition.Pcm.Changed -= PcmChanged;
        await OpenAsync(options!);
    }

    /// <summary>
    /// Cancels the first close request, runs the full shutdown, and then closes again with
    /// allowClose set, so the window closes only after the session is retired. Because it is async
    /// void, every failure is caught here and shown.
    /// </summary>
    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (allowClose) return;
        e.Cancel = true;
        if (closePending) return;
        closePending = true;
        try
        {
            // An opening still in progress is cancelled, then awaited, and a failed opening is
            // reported rather than ending the close.
            if (!opening.IsCompleted) initialization?.Cancel();
            try { await opening; }
            catch (Exception error) { InitializationError.Text = "Opening failed: " + error.Message; }
            await LastAction;
            await JoinShutdown();
            if (Model is not null) Model.Changed -= Render;
            if (composition is not null) composition.Pcm.Changed -= PcmChanged;
            initialization?.Dispose();
            initialization = null;
            // On save or lifecycle failure the window stays open to show the result. allowClose is
            // set, so the next close request closes it.
            if (Model?.Shutdown is { Saved: false } || !CanReopenNative)
            {
                InitializationError.Text = "Shutdown has save/lifecycle failures. Inspect the result; the qualification session is closed. Explicitly close again to leave this result.";
                allowClose = true;
                return;
            }
            // Close is posted through the dispatcher after allowClose is set, so the new OnClosing
            // call passes through.
            await Dispatcher.InvokeAsync(() =>
            {
                allowClose = true;
                Close();
            });
        }
        catch (Exception error) { ShowInitializationError("Shutdown failed: " + error.Message); }
        finally { closePending = false; }
    }

    /// <summary>
    /// PTT output used when Windows PTT is not composed. It never sends a key and always returns
    /// the same result, with its first three flags false.
    /// </summary>
    private sealed class NoAutomaticPtt : IPttOutput
    {
        public Task<KeyOperationResult> SetKeyAsync(int scanCode, bool down)
            => Task.FromResult(new KeyOperationResult(false, false, false, null, default, null, Guid.Empty, 0));
    }
}
