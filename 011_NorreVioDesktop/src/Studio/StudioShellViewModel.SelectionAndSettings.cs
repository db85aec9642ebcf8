/*
 * Bug-report capture, workspace selection moves and application settings edits of the Studio shell
 * view model. Report capture takes snapshots on the UI thread together with a list of names to
 * redact. It leaves collecting observations to a callback that receives the redaction function.
 * Selection moves and transfers run on the thread pool, are tracked in authoringWork and publish
 * status only if navigation and workspace capability are unchanged. Settings go through
 * ApplySettingsAsync, which admits one pending change per field key, runs the change on the thread
 * pool, tracks it in settingsWork and turns the outcome into a localized status. Master gain and
 * preferred monitor text are kept as drafts until committed.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using NorreVio.Core;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;
using NorreVio.Persistence;
using System.Windows.Media;

namespace NorreVio.Desktop.Studio;

public sealed partial class StudioShellViewModel : INotifyPropertyChanged, IAsyncDisposable
{
    /// <summary>
    /// Must run on the UI thread, because it reads the projection, Profiles and microphone rows.
    /// The expensive collection runs later in the callback, over the values captured here.
    /// </summary>
    private StudioBugReport CaptureBugReportOnce(Visual? owner)
    {
        dispatcher.VerifyAccess();
        var projection = Projection;
        var view = session.View;
        var settings = session.Settings;
        // The open workspace takes priority, then the active Profile, then the selected card.
        var selectedProfileId = Workspace?.ProfileId ?? view.ActiveProfile ?? SelectedProfile?.ProfileId;
        var state = selectedProfileId is { } selectedId ? session.GetProfileState(selectedId) : null;
        var profile = state?.Working?.Content ?? Workspace?.Content;
        // The full working state is passed only when its content is the Profile being reported. If
        // the document came from Workspace instead, it is null.
        var full = state?.Working is { } working && working.Content == profile ? working : null;
        var endpoints = Microphones.Rows.Select(static row => row.State).ToArray();
        var endpointResults = Microphones.Results.Concat(Microphones.OperationIssues).Distinct().ToArray();
        var retainedMicrophoneIssues = Microphones.OperationIssues.ToArray();
        // Without a visual, DPI is reported as an unscaled 1 × 1.
        var dpi = owner is null ? new System.Windows.DpiScale(1, 1) : VisualTreeHelper.GetDpi(owner);
        // Everything user-named goes into the redaction list: the account name, names of Profiles,
        // pages, slots and variants, and endpoint names from the rows and both device lists.
        var sensitiveNames = new List<string> { Environment.UserName };
        foreach (var card in Profiles)
        {
            sensitiveNames.Add(card.Name);
            var cardState = session.GetProfileState(card.ProfileId);
            // Cards without working content add only their card name.
            if (cardState.Working?.Content is not { } document) continue;
            sensitiveNames.Add(document.Name);
            sensitiveNames.AddRange(document.Pages.Select(static page => page.Name));
            foreach (var slot in SlotOwnership.EnumerateSlots(document)) { sensitiveNames.Add(slot.Slot.Label); sensitiveNames.AddRange(slot.Slot.Variants.Select(static variant => variant.Label)); }
        }
        sensitiveNames.AddRange(endpoints.Select(static endpoint => endpoint.Name));
        sensitiveNames.AddRange(recordingEndpoints.Select(static endpoint => endpoint.Name));
        sensitiveNames.AddRange(outputEndpoints.Select(static endpoint => endpoint.Name));
        // Interaction takes priority, then Gameplay when a Profile is active. Otherwise it is
        // Editing for a writable workspace and Inactive when there is no workspace or it is
        // read-only.
        var environment = !view.InteractionState ? view.ActiveProfile is null ? Workspace?.IsReadOnly == false ? "Editing" : "Inactive" : "Gameplay" : "Interaction";
        return new StudioBugReport(CurrentIssues.ToArray(), environment, sensitiveNames, null, redact => CollectBugReportObservations(view, projection, profile, full, state, settings, endpoints, endpointResults, retainedMicrophoneIssues, dpi, redact));
    }
    private static string BindingFact(NorreVio.Core.Domain.Binding? binding) => binding is null ? "unassigned" : $"scan={binding.ScanCode}; modifiers={binding.Modifiers}";
    /// <summary>
    /// Ordinal, case-sensitive match. Any text outside the allowed list is replaced so that
    /// provider-specific text never enters the report.
    /// </summary>
    private static string Known(string value, params string[] allowed) => allowed.Contains(value, StringComparer.Ordinal) ? value : "Unrecognized (private provider text excluded)";
    /// <summary>
    /// Takes only vendor, family and model from the processor identifier. Text that is missing,
    /// longer than 160 characters or not in the exact expected form gives "unavailable", and the
    /// match timeout bounds the regex. For example, "Intel64 Family 6 Model 158 Stepping 10,
    /// GenuineIntel" becomes "GenuineIntel family 6, model 158".
    /// </summary>
    private static string CpuFamily()
    {
        string? identifier = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
        if (identifier is null || identifier.Length > 160) return "unavailable";
        var match = Regex.Match(identifier, @"\A(?:Intel64|AMD64|x86|ARM64) Family ([0-9]{1,4}) Model ([0-9]{1,4}) Stepping [0-9]{1,3}, (GenuineIntel|AuthenticAMD)\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
        return match.Success ? $"{match.Groups[3].Value} family {match.Groups[1].Value}, model {match.Groups[2].Value}" : "unavailable";
    }
    /// <summary>
    /// Reports total memory as a band instead of an exact amount. The structure's Length must be
    /// set before GlobalMemoryStatusEx is called. For example, 15.9 GiB gives "8–16 GiB", and
    /// exactly 16 GiB gives "16–32 GiB".
    /// </summary>
    private static string ReportRamCategory()
    {
        var status = new ReportMemoryStatus { Length = (uint)Marshal.SizeOf<ReportMemoryStatus>() };
        if (!OperatingSystem.IsWindows() || !GlobalMemoryStatusEx(ref status)) return "unavailable";
        double gib = (double)status.TotalPhysical / (1024UL * 1024UL * 1024UL);
        return gib < 8 ? "under 8 GiB" : gib < 16 ? "8–16 GiB" : gib < 32 ? "16–32 GiB" : gib < 64 ? "32–64 GiB" : "64 GiB or more";
    }
    /// <summary>
    /// Without a cover worker, the screenshot is refused with a BudgetExceeded result instead of
    /// throwing.
    /// </summary>
    internal Task<CoverCodecResult> NormalizeReportScreenshotAsync(string path, CancellationToken token)
        => covers is null
            ? Task.FromResult(new CoverCodecResult(CoverFailure.BudgetExceeded, null, null, null))
            : covers.NormalizeScreenshotAsync(path, token);
    /// <summary>
    /// Cancels any binding capture in progress first, so a half-captured key does not survive while
    /// commands are suspended. The returned handle comes from the session.
    /// </summary>
    internal IDisposable SuspendReportingCommands()
    {
        dispatcher.VerifyAccess();
        CancelBindingCapture();
        return session.SuspendCommandsForReporting();
    }
    internal async Task<string?> PrepareReportingAsync() => (await PrepareReportingPresentationAsync())?.Canonical;
    /// <summary>Before reporting opens, an active Profile leaves Gameplay; the failure, if any, is shown instead of the report window.</summary>
    internal Task<IssueCopy?> PrepareReportingPresentationAsync() => OpenReportingAsync();
    /// <summary>
    /// Returns null when there is no authoring context, or when the session rejects the collection
    /// or selection with an argument or state error. Only the workspace and working revision are
    /// carried into the context.
    /// </summary>
    public WorkspaceSelectionIntent? CaptureSelection(ReorderCollection collection, IEnumerable<Guid> selected)
    {
        dispatcher.VerifyAccess();
        var authoring = CaptureAuthoringContext(null, null, null);
        if (authoring is null) return null;
        try { return session.CaptureWorkspaceSelection(new WorkspaceAuthoringContext(authoring.Workspace, authoring.WorkingRevision, null, null, null), collection, selected); }
        catch (Exception caught) when (caught is ArgumentException or InvalidOperationException) { return null; }
    }
    /// <summary>
    /// A selection is current only if the same Profile and workspace capability are open, the
    /// session still treats the workspace as current, authoring is possible and both revisions are
    /// unchanged.
    /// </summary>
    public bool IsSelectionCurrent(WorkspaceSelectionIntent intent)
    {
        dispatcher.VerifyAccess();
        if (disposed || Workspace?.ProfileId != intent.Collection.ProfileId || workspaceEvidence?.Capability != intent.Context.Workspace || !session.IsWorkspaceCurrent(intent.Context.Workspace) || CaptureAuthoringContext(null, null, null) is null) return false;
        var state = session.GetProfileState(intent.Collection.ProfileId);
        return state.Working?.Content.Revision == intent.Context.WorkingRevision
            && state.Effective?.Content.Revision == intent.EffectiveRevision;
    }

    public async Task<ReorderResult> ExecuteSelectionMoveAsync(WorkspaceSelectionIntent intent, ReorderDestination destination)
    {
        dispatcher.VerifyAccess();
        var navigation = navigationGeneration;
        // The session move runs on the thread pool and is tracked in authoringWork until it ends,
        // whatever its outcome.
        var work = Task.Run(() => session.MoveWorkspaceSelection(intent, destination));
        authoringWork.Add(work);
        try
        {
            var result = await work;
            // The result is always returned to the caller, but status and LastReorderResult are
            // published only while navigation and workspace capability are still those of the
            // request.
            if (!disposed && navigation == navigationGeneration && workspaceEvidence?.Capability == intent.Context.Workspace)
            {
                LastReorderResult = result;
                // The reason is appended only for a rejected move.
                AuthoringStatus = "Last action · Move selection: " + result.Disposition + (result.Accepted ? "" : " · " + result.Reason);
                AuthoringStatusDisplay = result.Accepted
                    ? WorkspaceText.T("Move.Status.Move", WorkspaceText.MoveDisposition(result.Disposition))
                    : WorkspaceText.T("Move.Status.Failed", WorkspaceText.MoveDisposition(result.Disposition), WorkspaceText.MoveReason(result));
                Notify();
            }
            return result;
        }
        finally { authoringWork.Remove(work); }
    }
    public async Task<SlotTransferResult> ExecuteSelectionTransferAsync(WorkspaceSelectionIntent intent, SlotTransferIntent destination)
    {
        dispatcher.VerifyAccess();
        var navigation = navigationGeneration;
        var work = Task.Run(() => session.TransferWorkspaceSelection(intent, destination.Destination, destination.Position, destination.DestinationMembers));
        authoringWork.Add(work);
        try
        {
            var result = await work;
            if (!disposed && navigation == navigationGeneration && workspaceEvidence?.Capability == intent.Context.Workspace)
            {
                LastSlotTransferResult = result;
                // Unlike moves, the transfer status always includes the reason, even when the
                // transfer is accepted.
                AuthoringStatus = "Last action · Move Slots: " + result.Disposition + " · " + result.Reason;
                AuthoringStatusDisplay = WorkspaceText.T("Move.Status.Transfer", WorkspaceText.MoveDisposition(result.Disposition), WorkspaceText.MoveReason(result));
                Notify();
            }
            return result;
        }
        finally { authoringWork.Remove(work); }
    }
    public async Task<ReorderResult> ExecuteVariantTransferAsync(WorkspaceSelectionIntent intent, SlotTarget destination, ImmutableArray<Guid> destinationVariants)
    {
        dispatcher.VerifyAccess();
        var navigation = navigationGeneration;
        var work = Task.Run(() => session.TransferWorkspaceVariants(intent, destination, destinationVariants));
        authoringWork.Add(work);
        try
        {
            var result = await work;
            if (!disposed && navigation == navigationGeneration && workspaceEvidence?.Capability == intent.Context.Workspace)
            {
                LastReorderResult = result;
                AuthoringStatus = "Last action · Move Variants: " + result.Disposition + (result.Accepted ? "" : " · " + result.Reason);
                AuthoringStatusDisplay = result.Accepted
                    ? WorkspaceText.T("Move.Status.Move", WorkspaceText.MoveDisposition(result.Disposition))
                    : WorkspaceText.T("Move.Status.Failed", WorkspaceText.MoveDisposition(result.Disposition), WorkspaceText.MoveReason(result));
                Notify();
            }
            return result;
        }
        finally { authoringWork.Remove(work); }
    }
    public Task<WorkspaceAuthoringResult> DeleteSelectionAsync(WorkspaceSelectionIntent intent, string operation)
        => ExecuteAuthoringAsync(intent.Context, session => session.DeleteWorkspaceSelection(intent), operation);
    public ApplicationSettings SettingsSnapshot => session.Settings;
    public Durability SettingsDurability => session.Durability();
    /// <summary>
    /// Profiles whose last save failed. The list is empty while no projection exists.
    /// </summary>
    public IReadOnlyList<Durability> FailedProfileSaves
        => Projection?.ProfileDurability.Values.Where(durability => durability.State == SaveState.Failed).ToArray() ?? [];
    public string SettingsStatus => settingsStatus.ToString();
    public string? SettingsTechnicalDetails { get; private set; }
    public string? MasterGainError => masterGainError?.ToString();
    public string? PreferredMonitorError => preferredMonitorError?.ToString();
    /// <summary>
    /// While a draft exists, the culture captured at the first keystroke is used. A language switch
    /// mid-edit therefore does not change how "1,5" or "1.5" is parsed.
    /// </summary>
    internal CultureInfo MasterGainTextCulture => masterGainDirty && masterGainEditCulture is not null ? masterGainEditCulture : LocalizationService.Current.Culture;
    public string MasterGainText
    {
        get => masterGainDirty ? masterGainText : StudioNumberText.Format(SettingsSnapshot.MasterGain, LocalizationService.Current.Culture);
        // The edit culture is captured only on the first change of a draft. Each change clears the
        // previous validation error.
        set { dispatcher.VerifyAccess(); if (!masterGainDirty) masterGainEditCulture = LocalizationService.Current.Culture; masterGainText = value; masterGainDirty = true; masterGainError = null; }
    }
    public string PreferredMonitorText
    {
        // An empty string means no preferred monitor.
        get { if (preferredMonitorDirty) return preferredMonitorText; return SettingsSnapshot.OverlayLocal.PreferredMonitor?.DevicePath ?? ""; }
        set { dispatcher.VerifyAccess(); preferredMonitorText = value; preferredMonitorDirty = true; preferredMonitorError = null; }
    }
    public string SettingsSaveSummary => SettingsDurability.State switch
    {
        SaveState.Clean => Loc.Text("Settings.Save.Saved"),
        SaveState.Saving => Loc.Text("Settings.Save.Pending"),
        SaveState.Failed => SettingsDurability.LastOutcome == CommitOutcome.Uncertain ? Loc.Text("Settings.Save.Uncertain") : Loc.Text("Settings.Save.Failed"),
        _ => Loc.Text("Settings.Save.Other", SettingsDurability.State)
    };
    public bool IsSettingsPending(string field) => pendingSettings.Contains(field);
    private string SettingsSaveDiagnostic => SettingsDurability.State switch
    {
        SaveState.Clean => "Settings saved",
        SaveState.Saving => "Settings applied · saving…",
        SaveState.Failed => SettingsDurability.LastOutcome == CommitOutcome.Uncertain
            ? "Settings applied · save uncertain. Retry is available."
            : "Settings applied · save failed. Retry is available.",
        _ => "Settings save state: " + SettingsDurability.State
    };
    /// <summary>
    /// Returns false without doing anything when disposed or when a change with the same field key
    /// is already pending. It returns true only when the change completes without an exception.
    /// </summary>
    public async Task<bool> ApplySettingsAsync(string field, Action<ApplicationSession> mutation, object? displayField = null)
    {
        dispatcher.VerifyAccess();
        if (disposed || !pendingSettings.Add(field)) return false;
        // Known keys map to localized labels, and any other key is shown as its raw text.
        displayField ??= field switch
        {
            "Master gain" => new LocalizedMessage("Settings.MasterGain.Label"),
            "Voice mode" => new LocalizedMessage("Settings.Voice.Label"),
            "Keep running in the system tray" => new LocalizedMessage("Settings.Tray.ShortLabel"),
            "Preferred monitor" => new LocalizedMessage("Settings.Monitor.Label"),
            "Topmost strategy" => new LocalizedMessage("Settings.Topmost.Label"),
            "Retry settings save" => new LocalizedMessage("Settings.Save.Retry"),
            "Retry Profile save" => new LocalizedMessage("Settings.Save.RetryProfile"),
            "RecordingInput" => new LocalizedMessage("Settings.Recording.Label"),
            "LocalOutput" => new LocalizedMessage("Settings.Output.Label"),
            "MonitoringEnabled" => new LocalizedMessage("Settings.Monitoring.Label"),
            _ => (object)field
        };
        SettingsTechnicalDetails = null;
        settingsStatus = new LocalizedMessage("Settings.Change.Pending", displayField);
        Notify();
        // The change runs on the thread pool, against the session.
        var work = Task.Run(() => mutation(session));
        settingsWork.Add(work);
        try { await work; if (!disposed) { settingsStatus = new LocalizedMessage("Settings.Change.Applied", displayField); Notify(); } return true; }
        catch (Exception caught) when (caught is not OutOfMemoryException) { if (!disposed) { SettingsTechnicalDetails = caught.ToString(); settingsStatus = new LocalizedMessage("Settings.Change.Failed", displayField); Notify(); } return false; }
        finally { settingsWork.Remove(work); pendingSettings.Remove(field); if (!disposed) Notify(); }
    }
    /// <summary>
    /// Text equal to the current gain, formatted in the edit culture, just discards the draft and
    /// returns true without a save. Otherwise the text must parse in that culture as a finite,
    /// non-negative number. For example, under a comma-decimal culture "1,5" becomes 1.5 and "-1"
    /// is refused.
    /// </summary>
    public async Task<bool> CommitMasterGainAsync()
    {
        dispatcher.VerifyAccess();
        var text = MasterGainText;
        if (!masterGainDirty || text == StudioNumberText.Format(SettingsSnapshot.MasterGain, masterGainEditCulture ?? LocalizationService.Current.Culture))
        { masterGainDirty = false; masterGainEditCulture = null; masterGainError = null; if (!disposed) Notify(); return true; }
        var culture = masterGainEditCulture ?? LocalizationService.Current.Culture;
        if (!float.TryParse(text, NumberStyles.Float, culture, out var value) || !float.IsFinite(value) || value < 0)
        { masterGainError = new LocalizedMessage("Settings.MasterGain.Invalid"); Notify(); return false; }
        value = StudioNumberText.Round(value);
        var applied = await ApplySettingsAsync("Master gain", s => s.SetMasterGain(value));
        // The draft is cleared only if the user did not type again while the save was running.
        // Newer text stays editable.
        if (applied && MasterGainText == text) { masterGainDirty = false; masterGainEditCulture = null; masterGainError = null; if (!disposed) Notify(); }
        return applied;
    }
    public Task<bool> SetSettingsVoiceModeAsync(VoiceInputMode value) => ApplySettingsAsync("Voice mode", s => s.SetVoiceMode(value));
    public Task<bool> SetPreventCommandKeyDeliveryAsync(bool value) => ApplySettingsAsync("Prevent command key delivery", s => s.SetPreventCommandKeyDelivery(value), new LocalizedMessage("Settings.Input.Suppress.Label"));
    public Task<bool> SetKeepRunningInTrayAsync(bool value) => ApplySettingsAsync("Keep running in the system tray", s => s.SetKeepRunningInTray(value));
    public async Task<bool> CommitPreferredMonitorAsync()
    {
        dispatcher.VerifyAccess();
        // Empty text clears the preference. Any other text must be a valid endpoint identity.
        var text = PreferredMonitorText; var value = text.Length == 0 ? null : new PreferredMonitor(text);
        if (value is not null && !ConfigurationValidation.Valid(new EndpointIdentity(value.DevicePath)))
        { preferredMonitorError = new LocalizedMessage("Settings.Monitor.Invalid"); Notify(); return false; }
        // The topmost part of the preferences is left default, and only the PreferredMonitor field
        // is applied.
        var applied = await ApplySettingsAsync("Preferred monitor", s => s.SetOverlayLocal(new OverlayLocalPreferences(value, default), OverlayLocalField.PreferredMonitor));
        if (applied && PreferredMonitorText == text) { preferredMonitorDirty = false; preferredMonitorError = null; if (!disposed) Notify(); }
        return applied;
    }
    public Task<bool> SetSettingsTopmostAsync(NorreVio.Core.Domain.TopmostStrategy value)
        => ApplySettingsAsync("Topmost strategy", s => s.SetOverlayLocal(new OverlayLocalPreferences(null, value), OverlayLocalField.TopmostStrategy));
    public async Task RetrySettingsSaveAsync() => await ApplySettingsAsync("Retry settings save", static s => s.RetrySave());
    /// <summary>
    /// Every retry uses the same field key. Awaiting each retry before the next releases that key
    /// in time, so no retry is rejected as a duplicate.
    /// </summary>
    public async Task RetryFailedProfileSavesAsync()
    {
        foreach (var failed in FailedProfileSaves)
            await ApplySettingsAsync("Retry Profile save", s => s.RetrySave(failed.ProfileId));
    }
    public GlobalAction? CapturedGlobalAction { get; private set; }
}
