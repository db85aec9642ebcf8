/*
 * Drives capture, review and confirmation of global shortcut assignments and the Windows startup
 * setting, and holds helpers for publication reduction and diagnostics. A capture starts in
 * BeginGlobalBindingCaptureAsync and the key arrives through HandleCapturedBinding.
 * ReviewCapturedGlobalBindingAsync then asks the session for a review and confirms it
 * automatically when no existing assignments would be removed. settingsCaptureGeneration is bumped
 * on every new capture and on ClearSettingsCapture, and each awaited step compares it afterwards
 * to drop stale results. Background session calls are tracked in settingsWork and guarded by
 * pendingSettings entries while they run.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Globalization;
using System.Security.Cryptography;
using System.IO;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;

namespace NorreVio.Desktop.Studio;

public sealed partial class StudioShellViewModel : INotifyPropertyChanged, IAsyncDisposable
{
    public Binding? CapturedGlobalBinding { get; private set; }
    public BindingReview? SettingsBindingReview { get; private set; }
    public BindingConfirmation? SettingsBindingConfirmation { get; private set; }

    /// <summary>
    /// Attention is needed while a review awaits a decision, after a refresh-required or failed
    /// confirmation, or when technical details exist alongside one of the listed status keys.
    /// </summary>
    public bool SettingsBindingNeedsAttention => SettingsBindingReview is not null ||
        SettingsBindingConfirmation is BindingConfirmation.RefreshRequired or BindingConfirmation.Failed ||
        (SettingsTechnicalDetails is not null && settingsBindingStatus.Key is
            "Settings.Binding.Applied" or
            "Settings.Binding.CaptureFailed" or
            "Settings.Binding.InspectFailed" or
            "Settings.Binding.ConfirmFailed");

    /// <summary>
    /// While bindingAppliedStatus is set, the applied text is rebuilt from the current save summary
    /// on each read, so it follows later save-state changes. Otherwise the stored message is shown.
    /// </summary>
    public string SettingsBindingStatus => bindingAppliedStatus
        ? Loc.Text("Settings.Binding.Applied", SettingsSaveSummary)
        : settingsBindingStatus.ToString();

    private LocalizedMessage BindingStatusMessage
    {
        get => settingsBindingStatus;
        // Every assignment through this setter clears bindingAppliedStatus, so any new status
        // replaces the applied text.
        set
        {
            bindingAppliedStatus = false;
            settingsBindingStatus = value;
        }
    }

    /// <summary>
    /// Undefined enum values throw ArgumentOutOfRangeException.
    /// </summary>
    public static string GlobalActionLabel(GlobalAction action) => action switch
    {
        GlobalAction.StopPlayback => "Stop playback",
        GlobalAction.PushToTalk => "Push to talk",
        GlobalAction.ToggleInteraction => "Toggle Interaction",
        GlobalAction.ToggleActiveProfile => "Toggle Active Profile",
        _ => throw new ArgumentOutOfRangeException(nameof(action))
    };

    /// <summary>
    /// PushToTalk resolves to a Settings.Voice key while the other actions use Bindings.Global
    /// keys; undefined values throw.
    /// </summary>
    public static string GlobalActionResourceKey(GlobalAction action) => action switch
    {
        GlobalAction.StopPlayback => "Bindings.Global.StopPlayback",
        GlobalAction.PushToTalk => "Settings.Voice.PushToTalk",
        GlobalAction.ToggleInteraction => "Bindings.Global.ToggleInteraction",
        GlobalAction.ToggleActiveProfile => "Bindings.Global.ToggleActiveProfile",
        _ => throw new ArgumentOutOfRangeException(nameof(action))
    };

    /// <summary>
    /// An action with no binding passes the default value to the formatter.
    /// </summary>
    public string GlobalBindingText(GlobalAction action) =>
        StudioBindingLabel.Format(SettingsSnapshot.Bindings.GetValueOrDefault(action));

    public async Task BeginGlobalBindingCaptureAsync(GlobalAction action)
    {
        dispatcher.VerifyAccess();
        // Undefined action values are ignored without any status change.
        if (disposed || !Enum.IsDefined(action)) return;
        // Any earlier capture is cancelled before this one claims a generation.
        CancelBindingCapture();
        CapturedGlobalAction = action;
        SettingsTechnicalDetails = null;
        // The generation is read after the increment. The awaited capture start compares against
        // it to detect a newer capture or a clear.
        var generation = ++settingsCaptureGeneration;
        BindingStatusMessage = new("Settings.Binding.Preparing", new LocalizedMessage(GlobalActionResourceKey(action)));
        Notify();
        try
        {
            await Keyboard.BeginCapture(false);
            // A newer capture, a clear or a changed action leaves the status untouched here.
            if (disposed || generation != settingsCaptureGeneration || CapturedGlobalAction != action) return;
            // If the keyboard is not capturing once BeginCapture returns, the attempt is reported
            // as cancelled.
            BindingStatusMessage = Keyboard.Capturing
                ? new("Settings.Binding.Press", new LocalizedMessage(GlobalActionResourceKey(action)))
                : new("Settings.Binding.CaptureCancelled");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Failures from a superseded capture are discarded.
            if (!disposed && generation == settingsCaptureGeneration)
            {
                SettingsTechnicalDetails = exception.ToString();
                BindingStatusMessage = new("Settings.Binding.CaptureFailed");
            }
        }
        if (!disposed) Notify();
    }

    private bool TryCaptureSettingsBinding(Binding binding)
    {
        // Without a pending global action the binding belongs to the other capture path, which the
        // caller then follows.
        if (CapturedGlobalAction is not { } action) return false;
        CapturedGlobalBinding = binding;
        BindingStatusMessage = new(
            "Settings.Binding.Validating",
            StudioBindingLabel.Deferred(binding),
            new LocalizedMessage(GlobalActionResourceKey(action)));
        // The review task is stored rather than awaited, so this returns as soon as the review has
        // started.
        BindingAssignmentTask = ReviewCapturedGlobalBindingAsync();
        return true;
    }

    /// <summary>
    /// Routes a captured key to a pending global-action capture first; only when none is pending is
    /// it assigned through the non-global capture path.
    /// </summary>
    private async void HandleCapturedBinding(Binding binding)
    {
        if (TryCaptureSettingsBinding(binding))
        {
            Notify();
            return;
        }
        CapturedBinding = binding;
        CaptureText = $"Validating {StudioBindingLabel.Format(binding)}…";
        Notify();
        var result = await AssignCapturedBindingAsync();
        // A newer capture replaced CapturedBinding during the await and owns the text, so this
        // result is dropped.
        if (CapturedBinding != binding) return;
        // There are three outcomes: accepted; rejected with at least one binding conflict; or any
        // other rejection, including a null result.
        CaptureText = result?.Accepted == true
            ? "Shortcut applied."
            : result is not null && result.Issues.Any(issue => issue.BindingConflict is not null)
                ? "Shortcut was not applied. Review the conflicting assignment in Issues or choose another key."
                : "Shortcut was not applied. Review Issues and the current editing context before trying again.";
        CapturedBinding = null;
        Notify();
    }

    private void ClearSettingsCapture()
    {
        // Bumping the generation makes every in-flight capture and review treat itself as stale.
        ++settingsCaptureGeneration;
        CapturedGlobalAction = null;
        CapturedGlobalBinding = null;
        // The status reflects whether a review is still retained, because clearing the capture
        // leaves SettingsBindingReview as it is.
        BindingStatusMessage = new(SettingsBindingReview is null
            ? "Settings.Binding.CancelledPreserved"
            : "Settings.Binding.ReviewRetained");
    }

    public async Task ReviewCapturedGlobalBindingAsync()
    {
        dispatcher.VerifyAccess();
        // When pendingSettings.Add returns false a review is already running, so a second
        // concurrent review is refused.
        if (disposed || CapturedGlobalAction is not { } action || CapturedGlobalBinding is not { } binding ||
            !pendingSettings.Add("Binding review")) return;
        // The generation is captured before any await so that later checks detect a clear or a new
        // capture.
        var generation = settingsCaptureGeneration;
        var previous = SettingsBindingReview;
        SettingsBindingReview = null;
        // On a thread-pool thread, the previous review is declined before the new one is
        // requested.
        var work = Task.Run(() =>
        {
            if (previous is not null) session.ConfirmGlobalBinding(previous.Id, false);
            return session.ReviewGlobalBinding(action, binding);
        });
        // The task stays in settingsWork while it runs and is removed in the finally block.
        settingsWork.Add(work);
        BindingStatusMessage = new("Settings.Binding.Inspecting");
        Notify();
        try
        {
            var review = await work;
            if (disposed) return;
            // The capture changed while the session was reviewing, so the new review is declined
            // instead of shown.
            if (generation != settingsCaptureGeneration)
            {
                var cleanup = Task.Run(() => session.ConfirmGlobalBinding(review.Id, false));
                settingsWork.Add(cleanup);
                try { await cleanup; } finally { settingsWork.Remove(cleanup); }
                return;
            }
            SettingsBindingReview = review;
            SettingsBindingConfirmation = null;
            BindingStatusMessage = new(
                "Settings.Binding.Review",
                new LocalizedMessage(GlobalActionResourceKey(review.Action)),
                StudioBindingLabel.Deferred(review.Binding),
                review.Assignments.IsEmpty
                    ? new LocalizedMessage("Settings.Binding.NoRemovals")
                    : new LocalizedCountMessage("Settings.Binding.Removals", review.Assignments.Length));
            // With no existing assignments to remove there is nothing to approve, so the review is
            // confirmed immediately.
            if (review.Assignments.IsEmpty)
            {
                BindingStatusMessage = new("Settings.Binding.Applying", StudioBindingLabel.Deferred(review.Binding));
                Notify();
                await ConfirmSettingsBindingAsync(review.Id, true);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (!disposed && generation == settingsCaptureGeneration)
            {
                SettingsTechnicalDetails = exception.ToString();
                BindingStatusMessage = new("Settings.Binding.InspectFailed");
            }
        }
        finally
        {
            settingsWork.Remove(work);
            // The guard entry is released even on failure, so the next review can start.
            pendingSettings.Remove("Binding review");
            if (!disposed) Notify();
        }
    }

    public Task ConfirmSettingsBindingAsync(Guid reviewId, bool accept) => ConfirmBindingReviewAsync(reviewId, accept);

    public async Task ClearSettingsGlobalBindingAsync(GlobalAction action)
    {
        // Any capture in progress is cancelled before the clear is applied.
        CancelBindingCapture();
        await ApplySettingsAsync("Clear " + GlobalActionLabel(action),
            s => s.ClearGlobalBinding(action),
            new LocalizedMessage("Settings.Binding.ClearAction", new LocalizedMessage(GlobalActionResourceKey(action))));
    }

    public Task<AudioWaveform> InspectWaveformAsync(
        SlotTarget target,
        Guid variant,
        AssetReference asset,
        CancellationToken cancellation) => session.InspectWorkspaceWaveformAsync(target, variant, asset, cancellation);

    public Task<StudioWavImportResult> ImportWorkspaceWavsAsync(
        WorkspaceAuthoringContext captured,
        IReadOnlyList<string> paths,
        Func<bool> continueGesture,
        Action<int, int> progress,
        CancellationToken cancellation = default) => ImportFilesAsync(captured, paths, cancellation, continueGesture, progress);

    /// <summary>
    /// Startup controls are available only after ConfigureWindowsStartup has supplied a
    /// registration.
    /// </summary>
    public bool WindowsStartupAvailable => windowsStartup is not null;
    public bool WindowsStartupNeedsAttention { get; private set; }
    public string WindowsStartupStatus => windowsStartupStatus.ToString();

    internal void ConfigureWindowsStartup(IWindowsStartupRegistration registration)
    {
        dispatcher.VerifyAccess();
        windowsStartup = registration;
        // Applies the stored StartWithWindows preference at once, aligning the system registration
        // with saved settings at configuration time.
        var result = registration.Apply(session.Settings.StartWithWindows);
        WindowsStartupNeedsAttention = !result.Success;
        windowsStartupStatus = result.DisplayMessage;
        Notify();
    }

    internal void ReportWindowsStartupUnavailable(Exception error)
    {
        // Unattended startup has no UI dispatcher: record the fault without
        // touching a WPF property or observable-collection change notification.
        WindowsStartupNeedsAttention = true;
        // The status keeps a displayable form of the exception produced by
        // WindowsStartupRegistration.ErrorDisplay.
        windowsStartupStatus = new LocalizedMessage(
            "Settings.Startup.Unavailable",
            WindowsStartupRegistration.ErrorDisplay(error));
        Notify();
    }

    public async Task<bool> SetStartWithWindowsAsync(bool enabled)
    {
        dispatcher.VerifyAccess();
        // Returns false without any change when disposed, when unconfigured, or while another
        // startup change is pending.
        if (disposed || windowsStartup is null || !pendingSettings.Add("Windows startup")) return false;
        Notify();
        try
        {
            // The system registration changes first; if that fails, the preference is not
            // persisted and false is returned.
            var result = windowsStartup.Apply(enabled);
            windowsStartupStatus = result.DisplayMessage;
            WindowsStartupNeedsAttention = !result.Success;
            if (!result.Success) return false;

            // The preference is saved only after registration succeeds, and the method waits for
            // the save's completion task.
            var operation = session.SetStartWithWindows(enabled);
            var work = operation.Completion;
            settingsWork.Add(work);
            try { await work; }
            finally { settingsWork.Remove(work); }

            // An unconfirmed save leaves the applied registration in place while the status
            // reports the preference as not saved. True is returned only when both steps succeed.
            var confirmed = ApplicationSession.IsSettingsMutationConfirmed(operation);
            WindowsStartupNeedsAttention = !confirmed;
            windowsStartupStatus = confirmed ? result.DisplayMessage : new LocalizedMessage("Settings.Startup.PreferenceNotSaved");
            return confirmed;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            WindowsStartupNeedsAttention = true;
            windowsStartupStatus = new LocalizedMessage(
                "Settings.Startup.ConfirmFailed",
                WindowsStartupRegistration.ErrorDisplay(exception));
            return false;
        }
        finally
        {
            pendingSettings.Remove("Windows startup");
            if (!disposed) Notify();
        }
    }

    /// <summary>
    /// Returns the uppercase hex SHA-256 of the Guid's 16-byte array form, always 64 characters.
    /// </summary>
    internal static string Hash(Guid id) => Convert.ToHexString(SHA256.HashData(id.ToByteArray()));

    private bool IsProfilePresentationStale(Guid? id, Guid old)
    {
        if (id is not { } profileId) return false;
        var state = Projection?.ProfilePublication.GetValueOrDefault(profileId);
        var preparation = session.AudioPreparation(profileId);
        // A null id returns false. For a Profile whose validation is not Accepted, whose audio is
        // not Ready and that is not converting, the result is whether the old Profile is
        // converting. Every other case returns true, including a Profile with no publication
        // state.
        if (state is { Validation: not ProfileValidationStatus.Accepted } && preparation is not { Status: ProfileAudioReadiness.Ready } && !IsConvertingAudio(profileId))
            return IsConvertingAudio(old);
        return true;
    }

    // Retain rapid reductions on the UI thread until the out-of-order intent
    // tasks reach their ApplyAsync boundary; then atomically reduce before the
    // first visible notification to avoid stale speaker/status/radial frames.
    // Publications revised before application startup began are already faithful
    // in the application's initial snapshot. Applying them again in bounded
    // batches would trigger repeated faithful radial restore and, for unrelated
    // catalog churn, repeat an unrelated modal-error presentation.
    // Authoring publications are idempotent faithful seeds during this window.
    // Replace, rather than reduce, a seed whose revision is not greater than
    // the held snapshot: during an awaited intent a profile can receive a newer
    // seed, previously reduced at startup, followed by older revisions from
    // the application's pending queue. Those older seeds are superseded.
    private static bool ReducePublication(Publication publication, ref bool present, ref DesktopProjection? reduced)
    {
        // Example: with reduced at revision 5, a non-initial publication at 7 skips 6, so false is
        // returned and nothing changes. A publication at 6 is applied, and one at 5 or lower is
        // ignored but still returns true.
        if (reduced is not null && publication.Initial is null &&
            publication.Application.Revision > reduced.Application.Revision + 1)
            // A missing intermediate publication may have been queued beneath
            // the scope that triggered its synchronous publisher. Keep this
            // already-applied state and wait for the application's full catalog.
            return false;
        // A publication that carries Initial always reseeds, even when its revision is not newer.
        if (publication.Initial is not null) reduced = DesktopProjection.Seed(publication);
        else if (reduced is not null && publication.Application.Revision > reduced.Application.Revision) reduced = reduced.Apply(publication);
        else return true;
        // Radial-motion-only publications update the reduced state without requesting a visible
        // notification.
        if (!publication.RadialMotionOnly) present = true;
        return true;
    }

    /// <summary>
    /// Rows whose detail is empty or whitespace are skipped; severity defaults to Error.
    /// </summary>
    private static void AddDiagnostic(List<StudioDiagnosticRow> diagnosticRows, string id, string summary, string detail, StudioDestination destination, Guid? profile = null, AuthoringIssueSeverity severity = AuthoringIssueSeverity.Error) { if (!string.IsNullOrWhiteSpace(detail)) diagnosticRows.Add(new(id, summary, detail, destination, profile) { Severity = severity }); }
    private sealed record DeviceLines(object[] Values)
    {
        /// <summary>
        /// Renders each value on its own line.
        /// </summary>
        public override string ToString() => string.Join("\n", Values.Select(value => value.ToString()));
    }
    /// <summary>
    /// Formattable values use the invariant culture, so 1.5 renders as "1.5" under any UI culture;
    /// null is recorded as "unavailable".
    /// </summary>
    private static void AddBugObservation(List<BugReportObservation> facts, string area, string key, object? value) => facts.Add(new(area, key, value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "unavailable"));
}
