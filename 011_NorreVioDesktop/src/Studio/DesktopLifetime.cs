/*
 * Keeps the Studio window alive behind a notification-area icon and decides between hiding,
 * restoring and exiting. Window closing, tray open, exit and icon-loss events, and explicit exit
 * requests all lead into HideAsync, RestoreAsync or ExitAsync. Each of these first moves onto the
 * window's dispatcher. A visibilityRequest counter goes up on each hide, restore, exit and tray
 * loss, so async hide and notice work can tell when a later request has replaced it. Exit runs the
 * shutdown delegate and may settle a settings conflict through a dialog; it then either tears down
 * the tray, window and application, or enters ExitIssue, from which ExitAnyway can force
 * termination.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Localization;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// Must be built on the window's dispatcher thread, and only one instance may attach to a given
/// window through its Lifetime property.
/// </summary>
public sealed class DesktopLifetime
{
    private readonly StudioWindow window;
    private readonly ApplicationSession session;
    private readonly ITrayIconAdapter tray;
    private readonly Func<Task<ShutdownResult>> shutdown;
    private readonly Action shutdownApplication;
    /// <summary>
    /// Optional; when null, exit never opens the settings conflict dialog.
    /// </summary>
    private readonly Func<ExitSettingsConflict, SettingsConflictChoice, Task<ShutdownResult>>? resolveSettings;
    /// <summary>
    /// A null predicate counts as permission to resolve settings conflicts.
    /// </summary>
    private readonly Func<bool>? canResolveSettings;
    private readonly System.Windows.Threading.Dispatcher dispatcher;
    /// <summary>
    /// The in-flight hide, so that overlapping HideAsync calls share one task instead of starting a
    /// second hide.
    /// </summary>
    private Task? hide;
    /// <summary>
    /// The current or most recent exit attempt; callers share it while it is incomplete.
    /// </summary>
    private Task<DesktopExitResult>? exit;
    /// <summary>
    /// Async steps capture this value and compare it after awaiting; a mismatch means a restore,
    /// exit, tray loss or newer hide came in meanwhile.
    /// </summary>
    private long visibilityRequest;
    /// <summary>
    /// Set just before the window is closed on purpose, so the Closing handler lets that close go
    /// through instead of cancelling it.
    /// </summary>
    private bool terminalClose;
    private LocalizedMessage? issuePresentation;
    /// <summary>
    /// True only while the Exit anyway confirmation callback runs; it blocks reentrant offers and
    /// makes ExitAsync decline during that time.
    /// </summary>
    private bool offeringExitAnyway;
    public DesktopLifetimeState State { get; private set; }
    /// <summary>
    /// An in-memory latch that allows at most one first-hide notice attempt per instance, even
    /// before the persisted settings flag is confirmed.
    /// </summary>
    public bool NoticeAttemptLatched { get; private set; }
    /// <summary>
    /// Starts completed so exit can await it whether or not a notice was ever started.
    /// </summary>
    public Task NoticeCompletion { get; private set; } = Task.CompletedTask;
    public SettingsMutationOperation? NoticeOperation { get; private set; }
    public DesktopExitResult? ExitResult { get; private set; }
    public string? Issue { get; private set; }
    public event Action<DesktopExitResult>? ExitAttemptFailed;

    public DesktopLifetime(StudioWindow window, ApplicationSession session, ITrayIconAdapter tray,
        Func<Task<ShutdownResult>> shutdown, Action shutdownApplication,
        Func<ExitSettingsConflict, SettingsConflictChoice, Task<ShutdownResult>>? resolveSettings = null,
        Func<bool>? canResolveSettings = null)
    {
        this.window = window;
        this.session = session;
        this.tray = tray;
        this.shutdown = shutdown;
        this.shutdownApplication = shutdownApplication;
        this.resolveSettings = resolveSettings;
        this.canResolveSettings = canResolveSettings;
        dispatcher = window.Dispatcher;
        // Throws off the UI thread; the handlers subscribed below assume dispatcher affinity for
        // window and state access.
        dispatcher.VerifyAccess();
        // Checked before any event subscription, so a rejected second owner leaves the window's
        // handlers untouched.
        if (window.Lifetime is not null) throw new InvalidOperationException("Studio already has its retained lifetime owner.");
        window.Lifetime = this;
        window.Closing += Closing;
        tray.OpenRequested += OpenRequested;
        tray.ExitRequested += ExitRequested;
        tray.AvailabilityLost += TrayLost;
        window.ExplicitExitRequested += ExitRequested;
        try
        {
            // A missing or failing icon does not stop construction; only an issue is recorded, and
            // hiding will try the icon again later.
            if (!tray.EnsureAvailable())
                SetIssue("The notification-area icon is unavailable. Studio will remain visible; Exit NorreVio is still available. Close can retry the icon.",
                    new LocalizedMessage("Lifetime.TrayUnavailable"));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            SetIssue("The notification-area icon could not initialize. Studio remains accessible. " + exception, new LocalizedMessage("Lifetime.TrayInitialization", exception.ToString()));
        }
    }

    private void Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Once exit has committed, the close proceeds; otherwise every user close is cancelled and
        // turned into a hide or an exit, depending on the KeepRunningInTray setting.
        if (terminalClose) return;
        e.Cancel = true;
        if (session.Settings.KeepRunningInTray) _ = HideAsync();
        else _ = ExitAsync();
    }
    private void OpenRequested() => _ = RestoreAsync();
    private void ExitRequested() => _ = ExitAsync();
    private void SetIssue(string issue, LocalizedMessage? presentation = null)
    {
        Issue = issue;
        issuePresentation = presentation;
        window.PresentDesktopLifetime(State, issue, presentation);
    }
    /// <summary>
    /// Prefers the adapter's own presentation object and falls back to the raw detail string.
    /// </summary>
    private void TrayLost(string detail) => TrayLostCore(detail, tray.AvailabilityPresentation ?? (object)detail);
    private void TrayLostCore(string detail, object presentation)
    {
        // Icon loss may be reported from another thread, so the call is posted back to the
        // dispatcher without waiting.
        if (!dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(() => TrayLostCore(detail, presentation)));
            return;
        }
        if (State == DesktopLifetimeState.Closed) return;
        // Bumping the counter makes any pending hide or notice abandon its work.
        visibilityRequest++;
        if (State == DesktopLifetimeState.Hidden) State = DesktopLifetimeState.Visible;
        // Activates only when Visible or ExitIssue; during Exiting the window is revealed without
        // activation.
        window.RevealRetainedStudio(State is DesktopLifetimeState.Visible or DesktopLifetimeState.ExitIssue);
        SetIssue("The notification-area icon could not be restored. Studio has been revealed. " + detail, new LocalizedMessage("Lifetime.TrayLost", presentation));
    }
    public Task HideAsync()
    {
        // InvokeAsync yields a task of a task here; Unwrap hands the caller the inner hide task.
        if (!dispatcher.CheckAccess()) return dispatcher.InvokeAsync(HideAsync).Task.Unwrap();
        // An open owned dialog blocks hiding; the call brings that dialog forward.
        if (window.RevealOwnedDialog())
        {
            SetIssue("Close the open dialog before hiding Studio.", new LocalizedMessage("Lifetime.CloseDialog"));
            return Task.CompletedTask;
        }
        if (State is DesktopLifetimeState.Hidden or DesktopLifetimeState.Exiting or DesktopLifetimeState.Closed or DesktopLifetimeState.ExitIssue) return Task.CompletedTask;
        var current = hide;
        // Joins an unfinished hide rather than starting another.
        if (current is not null && !current.IsCompleted) return hide!;
        return hide = HideCoreAsync(++visibilityRequest);
    }
    /// <summary>
    /// Unlike HideAsync, this skips the dialog and state guards, does not record the task in hide,
    /// and never shows the first-hide notice.
    /// </summary>
    public Task StartHiddenAsync()
    {
        dispatcher.VerifyAccess();
        ++visibilityRequest;
        return HideCoreAsync(visibilityRequest, showNotice: false);
    }
    private async Task HideCoreAsync(long request, bool showNotice = true)
    {
        try
        {
            if (!tray.EnsureAvailable())
            {
                window.RevealRetainedStudio(activate: false);
                SetIssue("Studio could not hide because the notification-area icon is unavailable. Close can retry; Exit NorreVio remains available.",
                    new LocalizedMessage("Lifetime.HideUnavailable"));
                return;
            }
            // Focus is saved before the await; after it, state and counter are checked again
            // because the user may have restored, exited or lost the icon in between.
            window.RememberRetainedFocus();
            await window.CancelTransientGesturesAsync().ConfigureAwait(true);
            if (request != visibilityRequest || State != DesktopLifetimeState.Visible) return;
            if (window.RevealOwnedDialog())
            {
                SetIssue("Close the open dialog before hiding Studio.", new LocalizedMessage("Lifetime.CloseDialog"));
                return;
            }
            // The icon can disappear while gestures are being cancelled, so availability is
            // checked a second time just before hiding.
            if (!tray.IsAvailable)
            {
                window.RevealRetainedStudio(activate: false);
                SetIssue("Studio remains visible because its notification-area icon was lost.", new LocalizedMessage("Lifetime.TrayIconLost"));
                return;
            }
            State = DesktopLifetimeState.Hidden;
            window.HideRetainedStudio();
            window.PresentDesktopLifetime(State, Issue, issuePresentation);
            // The tray generation is captured so the notice can be dropped if the icon is
            // recreated before the save completes.
            if (showNotice) StartFirstNotice(request, tray.Generation);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A failure during Exiting, ExitIssue or Closed leaves the state alone, because the
            // exit path controls the window then.
            if (State is DesktopLifetimeState.Visible or DesktopLifetimeState.Hidden)
            {
                State = DesktopLifetimeState.Visible;
                window.RevealRetainedStudio(activate: false);
                SetIssue("Studio could not safely hide: " + exception, new LocalizedMessage("Lifetime.HideFailed", exception.ToString()));
            }
        }
    }

    private void StartFirstNotice(long request, long trayGeneration)
    {
        // The persisted flag covers earlier runs; the latch covers this run before the save is
        // confirmed.
        if (NoticeAttemptLatched || session.Settings.TrayHideNoticeAttempted) return;
        NoticeAttemptLatched = true;
        try
        {
            // The attempt is recorded before any notification is requested, so a failed save means
            // no notification at all.
            NoticeOperation = session.MarkTrayHideNoticeAttempted();
            NoticeCompletion = CompleteNoticeAsync(NoticeOperation, request, trayGeneration);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            SetIssue("The tray notice attempt could not be saved. No notification was requested. " + exception, new LocalizedMessage("Lifetime.NoticeSaveFailed", exception.ToString()));
        }
    }

    private async Task CompleteNoticeAsync(SettingsMutationOperation operation, long request, long trayGeneration)
    {
        try
        {
            // Resuming on the captured context keeps the state checks and SetIssue calls below on
            // the UI thread.
            var acknowledgement = await operation.Completion.ConfigureAwait(true);
            if (State == DesktopLifetimeState.Closed) return;
            if (!ApplicationSession.IsSettingsMutationConfirmed(operation))
            {
                SetIssue("The tray notice attempt is not durably confirmed; no notification was requested. " +
                    acknowledgement.Status + ": " + acknowledgement.Write?.Outcome + " " + acknowledgement.Write?.Detail,
                    new LocalizedMessage("Lifetime.NoticeUnconfirmed", acknowledgement.Status, acknowledgement.Write?.Outcome, acknowledgement.Write?.Detail));
                return;
            }
            // Example: hide captures request 5; the user restores (6) and hides again (7); when
            // the save completes, 7 differs from 5, so the notice is dropped.
            if (State != DesktopLifetimeState.Hidden || request != visibilityRequest || trayGeneration != tray.Generation || !tray.IsAvailable) return;
            // A rejected notification is reported once and not retried, since the attempt is
            // already persisted.
            if (!tray.TryShowHideNotice()) SetIssue("The tray notice attempt was saved, but Windows did not accept the notification request. It will not be repeated.", new LocalizedMessage("Lifetime.NoticeRejected"));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (State != DesktopLifetimeState.Closed) SetIssue("Tray notice completion failed or is uncertain; no repeat will be requested. " + exception, new LocalizedMessage("Lifetime.NoticeCompletionFailed", exception.ToString()));
        }
    }
    public Task RestoreAsync()
    {
        if (!dispatcher.CheckAccess()) return dispatcher.InvokeAsync(RestoreAsync).Task.Unwrap();
        if (State is DesktopLifetimeState.Exiting or DesktopLifetimeState.Closed) return Task.CompletedTask;
        ++visibilityRequest;
        // ExitIssue is not changed here; only Hidden becomes Visible.
        if (State == DesktopLifetimeState.Hidden) State = DesktopLifetimeState.Visible;
        window.RevealRetainedStudio(activate: true);
        // Brings any owned dialog in front after the window is revealed.
        window.RevealOwnedDialog();
        window.PresentDesktopLifetime(State, Issue, issuePresentation);
        return Task.CompletedTask;
    }
    public Task<DesktopExitResult> ExitAsync()
    {
        if (!dispatcher.CheckAccess()) return dispatcher.InvokeAsync(ExitAsync).Task.Unwrap();
        var current = exit;
        // Concurrent exit callers receive the same task; after Closed, the stored exit task is
        // returned.
        if ((current is not null && !current.IsCompleted) || State == DesktopLifetimeState.Closed) return exit!;
        if (window.RevealOwnedDialog())
        {
            // While the Exit anyway confirmation is open, the request is refused with the earlier
            // application result and Issue is left unchanged.
            if (offeringExitAnyway) return Task.FromResult(new DesktopExitResult(false, ExitResult?.Application, Issue));
            SetIssue("Close the open dialog before exiting NorreVio. Its pending work is preserved.", new LocalizedMessage("Lifetime.CloseBeforeExit"));
            return Task.FromResult(new DesktopExitResult(false, null, Issue));
        }
        // Asynchronous continuations stop awaiting code from running inline inside the
        // TrySetResult call in the finally block.
        var completion = new TaskCompletionSource<DesktopExitResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        exit = completion.Task;
        State = DesktopLifetimeState.Exiting;
        // Invalidates any pending hide or notice, because the window must not be hidden during
        // exit.
        ++visibilityRequest;
        window.PresentDesktopLifetime(State, "Exit pending: joining Application operations and saves…", new LocalizedMessage("Lifetime.Exit.Pending"));
        // Failures are caught inside ExitCoreAsync; callers see them only through the returned
        // task's result.
        _ = ExitCoreAsync(completion);
        return exit;
    }
    private async Task ExitCoreAsync(TaskCompletionSource<DesktopExitResult> completion)
    {
        ShutdownResult? result = null;
        try
        {
            string? transientCleanupFailure = null;
            try
            {
                await window.CancelTransientGesturesAsync().ConfigureAwait(true);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // A cleanup failure does not stop shutdown; it is folded into the result as
                // unsaved, and it also rules out conflict resolution below.
                transientCleanupFailure = "Transient input retirement failed or is uncertain: " + exception;
            }
            result = await shutdown().ConfigureAwait(true);
            if (transientCleanupFailure is not null)
                result = result with { Saved = false, OperationErrors = result.OperationErrors.Add(transientCleanupFailure) };
            // Lets any pending notice settings write settle before the shutdown result is judged.
            await NoticeCompletion.ConfigureAwait(true);

            // Conflict resolution needs an unsaved result, a resolver, permission (a null
            // predicate allows it), and clean transient cleanup.
            if (!result.Saved && resolveSettings is not null &&
                (canResolveSettings?.Invoke() ?? true) && transientCleanupFailure is null)
            {
                if (await session.InspectExitSettingsConflictAsync().ConfigureAwait(true) is { } conflict)
                {
                    // The interim failure is reported before the modal dialog blocks this path.
                    ExitAttemptFailed?.Invoke(new DesktopExitResult(false, result, "Settings changed outside the current writer; explicit user choice is required."));
                    var dialog = new StudioSettingsConflictDialog { Owner = window };
                    dialog.ShowDialog();
                    // If the dialog closes without a choice, the unsaved result stays and is
                    // judged below.
                    if (dialog.Choice is { } choice) result = await resolveSettings(conflict, choice).ConfigureAwait(true);
                }
            }
            // An unsaved result whose documents are all Clean or Deleted still exits; ExitForced
            // then reports the leftover operation errors.
            if (!result.Saved && ExitNeedsUserDecision(result))
            {
                // One line per unsettled document (profile id or Settings, state, current and
                // persisted revisions, error), followed by the operation errors.
                var detail = string.Join("\n", result.Documents
                    .Where(d => d.State is not (SaveState.Clean or SaveState.Deleted))
                    .Select(d => (d.ProfileId?.ToString() ?? "Settings") + ": " + d.State + "; current " + d.CurrentRevision + ", persisted " + d.PersistedRevision + "; " + d.Error)) +
                    "\n" + string.Join("\n", result.OperationErrors);
                FailExit(result, "Exit requires recovery. The Application has stopped admission; unresolved saves or resource retirement remain recorded. " + detail, new LocalizedMessage("Lifetime.Exit.Recovery", detail));
            }
            else
            {
                if (!result.Saved) ExitForced?.Invoke(new DesktopExitResult(true, result, "Exit completed with unconfirmed technical cleanup (D48): " + string.Join("\n", result.OperationErrors)));
                // The tray is disposed first; a reported disposal issue throws into the catch
                // below, which turns the exit into ExitIssue before the window is closed.
                tray.Dispose();
                if (tray.DisposalIssue is { } trayIssue) throw new InvalidOperationException(trayIssue);
                tray.OpenRequested -= OpenRequested;
                tray.ExitRequested -= ExitRequested;
                tray.AvailabilityLost -= TrayLost;
                window.ExplicitExitRequested -= ExitRequested;
                // Must precede Close so the Closing handler does not cancel this close.
                terminalClose = true;
                window.Close();
                State = DesktopLifetimeState.Closed;
                ExitResult = new DesktopExitResult(true, result, null);
                shutdownApplication();
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // result is still null here if the shutdown delegate itself threw.
            FailExit(result, "Exit failed or is uncertain. Owned operation evidence is retained. " + exception, new LocalizedMessage("Lifetime.Exit.Failed", exception.ToString()));
        }
        finally
        {
            // Each path sets ExitResult before this point, either on success or through FailExit,
            // so awaiting callers always get an outcome.
            completion.TrySetResult(ExitResult!);
            if (State == DesktopLifetimeState.ExitIssue)
            {
                window.PresentDesktopLifetime(State, Issue, issuePresentation);
                // Posted at Background priority so the confirmation comes after the current
                // dispatcher work, including presenting the issue.
                if (ConfirmExitAnyway is not null) dispatcher.InvokeAsync(OfferExitAnyway, System.Windows.Threading.DispatcherPriority.Background);
            }
        }
    }
    /// <summary>
    /// A default or empty document array also counts as needing a decision, because
    /// IsDefaultOrEmpty covers both.
    /// </summary>
    internal static bool ExitNeedsUserDecision(ShutdownResult result) =>
        result.Documents.IsDefaultOrEmpty || result.Documents.Any(d => d.State is not (SaveState.Clean or SaveState.Deleted));
    /// <summary>
    /// Available only once the failed exit attempt has fully completed.
    /// </summary>
    public bool ExitAnywayAvailable => State == DesktopLifetimeState.ExitIssue && exit?.IsCompleted == true;
    public Func<bool>? ConfirmExitAnyway { get; set; }
    public event Action<DesktopExitResult>? ExitForced;
    private void OfferExitAnyway()
    {
        if (offeringExitAnyway || !ExitAnywayAvailable || ConfirmExitAnyway is not { } confirm) return;
        bool confirmed;
        offeringExitAnyway = true;
        try { confirmed = confirm(); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            ExitAttemptFailed?.Invoke(new DesktopExitResult(false, ExitResult?.Application, "The Exit anyway confirmation could not be shown: " + exception));
            confirmed = false;
        }
        finally { offeringExitAnyway = false; }
        // Checked again after the confirmation, since state may change while that callback ran.
        if (confirmed && ExitAnywayAvailable) ExitAnyway();
    }
    /// <summary>
    /// Forces termination from ExitIssue; a tray disposal failure does not stop it and is appended
    /// to the recorded error instead.
    /// </summary>
    public void ExitAnyway()
    {
        dispatcher.VerifyAccess();
        if (!ExitAnywayAvailable) return;
        var earlier = ExitResult;
        string? trayIssue = null;
        try
        {
            tray.Dispose();
            trayIssue = tray.DisposalIssue;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { trayIssue = exception.ToString(); }
        tray.OpenRequested -= OpenRequested;
        tray.ExitRequested -= ExitRequested;
        tray.AvailabilityLost -= TrayLost;
        window.ExplicitExitRequested -= ExitRequested;
        terminalClose = true;
        window.Close();
        State = DesktopLifetimeState.Closed;
        ExitResult = new DesktopExitResult(true, earlier?.Application, "Exit anyway after: " + earlier?.Error + (trayIssue is null ? "" : "\nNotification-area icon: " + trayIssue));
        // The application shuts down even if an ExitForced handler throws.
        try { ExitForced?.Invoke(ExitResult); }
        finally { shutdownApplication(); }
    }
    private void FailExit(ShutdownResult? result, string detail, LocalizedMessage presentation)
    {
        // Moves into ExitIssue, reports the attempt, reveals Studio without activation, and
        // publishes the detail as the current issue.
        State = DesktopLifetimeState.ExitIssue;
        ExitResult = new DesktopExitResult(false, result, detail);
        ExitAttemptFailed?.Invoke(ExitResult);
        window.RevealRetainedStudio(activate: false);
        SetIssue(detail, presentation);
    }
}
