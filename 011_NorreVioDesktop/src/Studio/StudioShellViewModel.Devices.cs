/*
 * Exposes the shell's local audio device state: recording and listening-output choice lists,
 * status text for the selected devices and for local listening, device rechecks, device and
 * monitoring setting changes, the runtime trace and the startup restoration report. Choices and
 * statuses are recomputed on each read from session.Settings, the cached recordingEndpoints and
 * outputEndpoints lists and Projection. Most members come in pairs: a fixed English string for the
 * canonical status and a localized object for display. Methods that change state finish with
 * Notify, and the device recheck and restoration report must run on the dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Threading;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Localization;
namespace NorreVio.Desktop.Studio;
public sealed partial class StudioShellViewModel : INotifyPropertyChanged, IAsyncDisposable
{
    /// <summary>
    /// An issue with no ProfileId always passes. One with a ProfileId passes only when it equals
    /// the workspace's profile. With no Workspace the comparison is against null, so only
    /// profile-less issues remain. Each read builds a new array.
    /// </summary>
    public IReadOnlyList<StudioCurrentIssue> WorkspaceCurrentIssues => CurrentIssues.Where(i => !i.ProfileId.HasValue || i.ProfileId == Workspace?.ProfileId).ToArray();
    public StudioMicrophonesPresenter Microphones { get; private set; }
    public string DeviceObservationStatus => deviceObservationCopy.Canonical;
    internal object DeviceObservationDisplay => deviceObservationCopy.Display;
    public string DeviceObservationDetails { get; private set; }
    /// <summary>
    /// Diagnostic text is built from raw settings values and observation counters and is not
    /// localized. It includes the current observation sequence and whether an observation is
    /// pending.
    /// </summary>
    public string LocalDeviceDetails => $"Recording input: {session.Settings.RecordingInput}; listening output: {session.Settings.LocalOutput}; observation: {deviceObservationSequence}; pending: {deviceObservationPending}\n{DeviceObservationDetails}";
    public bool DeviceObservationPending => deviceObservationPending;
    public event Action<StudioDestination, string> EditorNavigationRequested;

    /// <summary>
    /// The listen-to-sample callback is passed only when the session reports sample listening as
    /// available; otherwise the presenter receives null. Subscribing to Changed forwards presenter
    /// changes into this view model's notifications.
    /// </summary>
    private void InitializeDevices(IMicrophoneConfiguration configuration, IAudioRecordingService recording, Func<IReadOnlyList<LocalRenderEndpoint>> outputs, bool controlled)
    {
        recordingDevices = recording; outputDevices = outputs;
        Microphones = new StudioMicrophonesPresenter(configuration, dispatcher, controlled, session.SampleListeningAvailable ? session.ListenToTrySampleAsync : null);
        Microphones.Changed += MicrophonesChanged;
    }
    /// <summary>
    /// After disposal, presenter changes are dropped instead of raising property notifications.
    /// </summary>
    private void MicrophonesChanged() { if (!disposed) Notify(); }
    /// <summary>
    /// Navigate runs before the event is raised, so subscribers handle the target after the shell
    /// has already switched destination.
    /// </summary>
    public void NavigateToEditor(StudioDestination destination, string target) { Navigate(destination); EditorNavigationRequested?.Invoke(destination, target); }
    public IReadOnlyList<StudioRecordingChoice> RecordingChoices
    {
        get
        {
            // The first entry is always the null-endpoint "not configured" option. Enumerated
            // endpoints follow in the order recordingEndpoints holds them.
            var choices = new List<StudioRecordingChoice> { new StudioRecordingChoice(null, "Not configured — select explicitly", true).Choice(MicrophoneText.T("Choice.NotSelected"), MicrophoneText.T("Choice.NotConfigured")) };
            choices.AddRange(recordingEndpoints.Select(e => new StudioRecordingChoice(e.Id, e.Name, true)));
            var chosen = session.Settings.RecordingInput;
            // If the saved input is no longer among the enumerated endpoints, it is still appended
            // so the current setting stays visible. Unlike the other entries, it is created with
            // false as its third argument.
            if (chosen is not null && choices.All(c => c.Endpoint != chosen))
                choices.Add(new StudioRecordingChoice(chosen, "Saved recording input · unavailable or unverified", false).Choice(MicrophoneText.T("Choice.SavedInput"), MicrophoneText.T("Choice.SavedInput")));
            return choices;
        }
    }
    public IReadOnlyList<StudioOutputChoice> OutputChoices
    {
        get
        {
            // The Windows-default preference is always first and carries no endpoint.
            var choices = new List<StudioOutputChoice> { new StudioOutputChoice(new LocalOutputPreference(LocalOutputMode.WindowsDefault, null), "Windows default — resolve for each new operation", true).Choice(MicrophoneText.T("Choice.Default"), MicrophoneText.T("Choice.DefaultDescription")) };
            // Only endpoints marked Available are listed, each wrapped as a SpecificEndpoint
            // preference.
            choices.AddRange(outputEndpoints.Where(e => e.Available).Select(e => new StudioOutputChoice(new LocalOutputPreference(LocalOutputMode.SpecificEndpoint, new EndpointIdentity(e.Id)), e.Name, true)));
            var chosen = session.Settings.LocalOutput;
            // A saved specific preference missing from the list is appended. For example, if the
            // saved endpoint is known but Available is false, its label becomes "<name> ·
            // Unavailable". If it is not enumerated at all, the generic saved-output label is
            // used.
            if (chosen.Mode == LocalOutputMode.SpecificEndpoint && choices.All(c => c.Preference != chosen))
            {
                var endpoint = outputEndpoints.FirstOrDefault(e => e.Id == chosen.Endpoint?.Value);
                choices.Add(new StudioOutputChoice(chosen, endpoint is null ? "Saved output · not currently verified" : endpoint.Name + " · Unavailable", false).Choice(endpoint is null ? MicrophoneText.T("Choice.SavedOutput") : MicrophoneText.T("Choice.UnavailableOutput", endpoint.Name), endpoint is null ? MicrophoneText.T("Choice.SavedOutput") : MicrophoneText.T("Choice.UnavailableOutput", endpoint.Name)));
            }
            return choices;
        }
    }
    public string RecordingInputStatus => RecordingInputCopy.Canonical;
    internal IssueCopy RecordingInputCopy
    {
        get
        {
            // Returns one of three texts: no input selected, selected and present at the last
            // enumeration, or selected but absent. Presence here reflects only the last check, not
            // a fresh probe.
            var selected = session.Settings.RecordingInput;
            if (selected is not null)
                return recordingEndpoints.Any(e => e.Id == selected)
                    ? IssueCopy.Text("Microphones.Recording.Available", "The selected recording input was available at the last check. Recording checks it again when starting.")
                    : IssueCopy.Text("Microphones.Recording.Unavailable", "The selected recording input is unavailable or could not be verified. Check Recording input in Microphones.");
            return IssueCopy.Text("Microphones.Recording.None", "Select a recording input in Microphones before creating a recording.");
        }
    }
    public string ListeningOutputStatus => ListeningOutputCopy.Canonical;
    internal IssueCopy ListeningOutputCopy
    {
        get
        {
            // Any mode other than WindowsDefault is resolved against the enumerated endpoints by
            // identity value. A missing endpoint and an endpoint with Available false produce the
            // same unavailable text.
            if (session.Settings.LocalOutput?.Mode != LocalOutputMode.WindowsDefault)
            {
                var selected = outputEndpoints.FirstOrDefault(e => e.Id == session.Settings.LocalOutput.Endpoint?.Value);
                if (selected is null || !selected.Available)
                    return IssueCopy.Text("Microphones.Output.Unavailable", "The selected listening output is unavailable or could not be verified. Check Listening output in Microphones.");
                return IssueCopy.Text("Microphones.Output.Available", "Available at last check · " + selected.Name + ". Playback already in progress keeps its current device.", selected.Name);
            }
            return IssueCopy.Text("Microphones.Output.DefaultStatus", "Use the Windows default listening device when playback starts.");
        }
    }
    public string MonitoringStatus
    {
        get
        {
            // The requested prefix reflects only the MonitoringEnabled setting, not whether
            // anything is playing. Active entries take priority, one line per entry. Otherwise the
            // last finished entry is reported, and with neither the idle text is returned.
            var view = Projection?.Application;
            var requested = "Requested: " + (session.Settings.MonitoringEnabled ? "ON" : "OFF") + ". ";
            if (view?.Monitoring is { IsEmpty: false } active) return requested + string.Join("\n", active.Select(m => MonitoringStageLabel(m.Stage))) + " Microphone transmission is separate.";
            var last = view?.LastMonitoring;
            return last is not null
                ? requested + "Last playback: " + MonitoringStageLabel(last.State.Stage) + " Nothing is currently playing locally. Microphone transmission is separate."
                : requested + "Nothing is currently playing locally. Microphone transmission is separate.";
        }
    }
    /// <summary>
    /// Pending and Starting share one label. Any stage without its own arm, including values added
    /// later, is reported as a failure.
    /// </summary>
    private static string MonitoringStageLabel(MonitoringStage stage) => stage switch
    {
        MonitoringStage.Pending or MonitoringStage.Starting => "Local listening is preparing.",
        MonitoringStage.Playing => "Local listening is playing.",
        MonitoringStage.Cancelling => "Local listening is stopping.",
        MonitoringStage.Completed => "Local listening completed.",
        MonitoringStage.Cancelled => "Local listening stopped.",
        MonitoringStage.Retired => "Local listening did not start. Check Listening output in Microphones.",
        _ => "Local listening failed. Check Listening output in Microphones.",
    };
    /// <summary>
    /// Follows the same three branches as MonitoringStatus but returns localized objects. Active
    /// stages are wrapped in DeviceLines rather than joined with newlines.
    /// </summary>
    internal object MonitoringDisplay
    {
        get
        {
            var view = Projection?.Application;
            var requested = MicrophoneText.T(session.Settings.MonitoringEnabled ? "Monitoring.RequestedOn" : "Monitoring.RequestedOff");
            if (view?.Monitoring is { IsEmpty: false } active) return MicrophoneText.T("Monitoring.ActiveStatus", requested, new DeviceLines(active.Select(m => MonitoringStageDisplay(m.Stage)).ToArray()));
            var last = view?.LastMonitoring;
            return last is not null
                ? MicrophoneText.T("Monitoring.LastStatus", requested, MonitoringStageDisplay(last.State.Stage))
                : MicrophoneText.T("Monitoring.IdleStatus", requested);
        }
    }
    /// <summary>
    /// Resource keys mirror the English labels of MonitoringStageLabel arm for arm, including the
    /// failure fallback.
    /// </summary>
    private static object MonitoringStageDisplay(MonitoringStage stage) => MicrophoneText.T(stage switch
    {
        MonitoringStage.Pending or MonitoringStage.Starting => "Monitoring.Preparing",
        MonitoringStage.Playing => "Monitoring.Playing",
        MonitoringStage.Cancelling => "Monitoring.Stopping",
        MonitoringStage.Completed => "Monitoring.Completed",
        MonitoringStage.Cancelled => "Monitoring.Stopped",
        MonitoringStage.Retired => "Monitoring.Skipped",
        _ => "Monitoring.Failed",
    });
    /// <summary>
    /// When Projection is null, the join is over an empty array, so the text is just a newline and
    /// "Previous: " followed by nothing.
    /// </summary>
    public string MonitoringTechnicalDetails => string.Join("\n", Projection?.Application.Monitoring.Select(m => m.ToString()) ?? Array.Empty<string>()) + "\nPrevious: " + Projection?.Application.LastMonitoring;
    /// <summary>
    /// Throws if called off the dispatcher thread. While an observation is pending, or after
    /// disposal, the existing task is returned, so repeated requests share one observation instead
    /// of starting overlapping ones. The pending flag is set before the observation starts, and
    /// each observation receives a sequence number one higher than the last.
    /// </summary>
    public Task RecheckLocalDevicesAsync()
    {
        dispatcher.VerifyAccess();
        if (disposed || deviceObservationPending) return deviceObservation;
        deviceObservationPending = true;
        deviceObservation = new DeviceObservation { owner = this, sequence = ++deviceObservationSequence }.ObserveDevicesAsync();
        return deviceObservation;
    }
    /// <summary>
    /// Each selection goes through ApplySettingsAsync with the changed setting's name and a
    /// mutation of the settings object, and returns that method's success result.
    /// </summary>
    public Task<bool> SelectRecordingInputAsync(EndpointIdentity endpoint) => ApplySettingsAsync(nameof(session.Settings.RecordingInput), s => s.SetRecordingInput(endpoint));
    public Task<bool> SelectLocalOutputAsync(LocalOutputPreference preference) => ApplySettingsAsync(nameof(session.Settings.LocalOutput), s => s.SetLocalOutput(preference));
    public Task<bool> SetMonitoringAsync(bool enabled) => ApplySettingsAsync(nameof(session.Settings.MonitoringEnabled), s => s.SetMonitoringEnabled(enabled));
    internal RuntimeDiagnostics RuntimeDiagnostics { get; set; }
    public bool RuntimeTraceEnabled => RuntimeDiagnostics?.Enabled == true;
    /// <summary>
    /// Initial status before any trace is started.
    /// </summary>
    private IssueCopy runtimeTraceCopy = IssueCopy.Text("Issues.Trace.Idle", "Start a bounded trace, reproduce the problem, then save. No audio or device action is initiated.");
    internal object RuntimeTraceDisplay => runtimeTraceCopy.Display;
    /// <summary>
    /// Start is called only when diagnostics are present; otherwise the status reports them as
    /// unavailable. The chained assignment updates both the copy and RuntimeTraceStatus from the
    /// same value.
    /// </summary>
    public void StartRuntimeTrace() { RuntimeDiagnostics?.Start(); RuntimeTraceStatus = (runtimeTraceCopy = RuntimeDiagnostics is null ? IssueCopy.Text("Issues.Trace.Unavailable", "Runtime diagnostics are unavailable in this composition.") : IssueCopy.Text("Issues.Trace.Running", "Trace running · last 8192 events retained.")).Canonical; Notify(); }
    public void SaveRuntimeTrace()
    {
        // Clears any earlier error so a successful save leaves no stale technical details.
        runtimeTraceError = null;
        // The var pattern always matches, so whenever diagnostics exist the result is the Saved
        // text carrying the path Save returned.
        try { runtimeTraceCopy = RuntimeDiagnostics is { } trace && trace.Save() is var path ? IssueCopy.Text("Issues.Trace.Saved", "Saved: " + path, path) : IssueCopy.Text("Issues.Trace.Unavailable", "Runtime diagnostics are unavailable."); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any failure except OutOfMemoryException is kept in full text for technical details
            // and turned into a retry message. Status and notification still run afterwards.
            runtimeTraceError = exception.ToString();
            runtimeTraceCopy = IssueCopy.Text("Issues.Trace.SaveFailed", "The diagnostic trace could not be saved. Review technical details and retry when the destination is available.");
        }
        RuntimeTraceStatus = runtimeTraceCopy.Canonical;
        Notify();
    }
    public string StartupRestorationStatus => startupDisplayStatus.ToString();
    public AuthoringIssueSeverity StartupRestorationSeverity => startupSeverity;
    public string StartupRestorationSummary => startupDisplaySummary.ToString();
    internal void ReportStartupRestoration(RestorationEvaluation evaluation, ApplicationCommandResult activation)
    {
        dispatcher.VerifyAccess();
        // Severity is Information when no restoration was requested or the activation succeeded.
        // Otherwise it is Warning, including when restoration was requested but activation is
        // null.
        startupSeverity = evaluation.Status == RestorationEligibility.NoIntent || activation?.Disposition is ApplicationCommandDisposition.Success
            ? AuthoringIssueSeverity.Information : AuthoringIssueSeverity.Warning;
        // The three-way summary follows that severity. For example, Status NoIntent with a null
        // activation gives Information and "No saved operating mode was requested."
        startupSummary = evaluation.Status == RestorationEligibility.NoIntent ? "No saved operating mode was requested." :
            startupSeverity == AuthoringIssueSeverity.Information ? "The saved operating mode was restored." :
            "The saved operating mode was not restored. Open Issues and diagnostics before selecting a Profile.";
        startupStatus = "Startup restoration: " + evaluation.Status + (activation is null ? ". No automatic operating state was admitted." : ". Operating state: " + activation.Disposition + " · " + activation.DiagnosticCode + ".") + " Exact saved Profile8 identity is required; historical Profiles are never migrated automatically.";
        // Display summary and status use resource keys that parallel the canonical strings above,
        // with the evaluation and activation values passed as arguments.
        startupDisplaySummary = new(evaluation.Status == RestorationEligibility.NoIntent ? "Settings.Restoration.NoIntent" :
            startupSeverity == AuthoringIssueSeverity.Information ? "Settings.Restoration.Restored" : "Settings.Restoration.NotRestored");
        startupDisplayStatus = activation is null ? new("Settings.Restoration.NoAdmission", evaluation.Status) :
            new("Settings.Restoration.Admission", evaluation.Status, activation.Disposition, activation.DiagnosticCode);
        Notify();
    }
}
