/*
 * Coordinates work that this view model starts on the dispatcher thread and hands to the
 * application session: reconciling portability recovery, toggling the active profile, restarting
 * keyboard input and reporting its faults, re-checking retirement, moving slots between or within
 * collections, refreshing reporting status and capturing bug reports. Most entry points first call
 * dispatcher.VerifyAccess and snapshot navigationGeneration, and in places diagnosticGeneration or
 * Keyboard.Epoch, before an await. They publish a result only when the model is not disposed and
 * those snapshots still match, so a late completion cannot overwrite state for a view the user has
 * left. Input restart and retirement re-check keep their running Task in a field, so repeated
 * calls share one run. Reorders and transfers are done in two steps: a Capture method validates
 * revisions and returns an intent or null, and the matching Execute method runs that intent on the
 * thread pool while the task sits in authoringWork.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Desktop.Studio;
using NorreVio.Input;
using NorreVio.Localization;

namespace NorreVio.Desktop.Studio;

public sealed partial class StudioShellViewModel : INotifyPropertyChanged, IAsyncDisposable
{
    /// <summary>
    /// Refuses while a portability operation is pending, returning a PreCommitFailure result
    /// without calling the session. Otherwise it awaits the session's reconciliation and returns
    /// that same result to the caller, even when the dispatcher-side state is not updated.
    /// </summary>
    public async Task<PortabilityRecoveryResult> ReconcileRecoveryAsync(PortabilityRecoveryEntry entry)
    {
        dispatcher.VerifyAccess();
        if (PortabilityOperation is { Pending: true })
        {
            return new PortabilityRecoveryResult(CommitOutcome.PreCommitFailure, "Wait for the current operation's result before recovery.", null, null, null, null);
        }
        // Both counters are captured before the await so the result can tell whether navigation or
        // another diagnostic happened while reconciliation ran.
        var navigation = navigationGeneration;
        var message = diagnosticGeneration;
        var result = await session.ReconcilePortabilityAsync(entry);
        // After disposal the result still goes back to the caller, but no diagnostic, operation
        // state or notification is touched.
        if (disposed)
        {
            return result;
        }
        // The raw form reads "<Kind> recovery · <Outcome>: <Detail>" and is stored as Diagnostic,
        // while the localized issue built next is what gets displayed.
        var rawSummary = entry.Kind + " recovery · " + result.Outcome + ": " + result.Detail;
        var issue = PortabilityText.C("Status.Recovery", rawSummary,
            PortabilityText.Operation(entry.Kind.ToString()),
            PortabilityText.Commit(result.Outcome),
            new PresentationTextDisplay(PortabilityResultPresentation.For(result)));
        // The Export8 omitted cover is preferred over the Export one. When either is present, a
        // second display line is appended, and it falls back to the raw reason text if no
        // presentation exists for the omission.
        if ((result.Export8?.OmittedCover ?? result.Export?.OmittedCover) is { } omitted)
        {
            issue = new IssueCopy(issue.Canonical, WorkspaceText.Join("\n", issue.Display,
                PortabilityText.T("Status.RecoveredCoverOmitted", new PresentationTextDisplay(
                    PortabilityResultPresentation.For(omitted) ?? PresentationText.Raw(omitted.Reason.ToString())))));
        }
        // Diagnostic is overwritten only if neither navigation nor a newer diagnostic happened
        // during the await; otherwise the newer message is kept.
        if (navigation == navigationGeneration && message == diagnosticGeneration)
        {
            Diagnostic = rawSummary;
            diagnosticSummaryPresentation = issue.Display;
        }
        // The result is attached to the active operation only when it really committed something
        // and its OperationId matches the duplicate's destination profile or either export
        // profile.
        if (PortabilityOperation is { } active && result.Outcome != CommitOutcome.PreCommitFailure && (
            active.Duplicate?.DestinationProfileId == entry.OperationId
            || active.Export?.Profile7?.OperationId == entry.OperationId
            || active.Export?.Profile8?.OperationId == entry.OperationId))
        {
            active.StatusCopy = issue;
            active.Recovery = result;
        }
        // Notify runs even when the diagnostic was not replaced, so derived properties reflect the
        // reconciled session state.
        Notify();
        return result;
    }

    /// <summary>
    /// The operation is named from the candidate snapshot's profile and is returned only after
    /// RunPortability has finished running the candidate action.
    /// </summary>
    public async Task<StudioPortabilityOperation> CandidateActionAsync(
        ImportCandidateContext context,
        Func<ApplicationSession, Task> action,
        string label)
    {
        var operation = StartPortability(label, context.Snapshot.Profile.Name, context.Snapshot.Id,
            context.Snapshot.Profile.Id);
        await RunPortability(operation, () => RunCandidateActionAsync(context, operation, action));
        return operation;
    }

    /// <summary>
    /// The currently selected profile is passed as the expected profile, so the session can act
    /// against the profile the user saw.
    /// </summary>
    private async Task ToggleActiveProfileAsync(ProfileToggleIntent intent)
    {
        dispatcher.VerifyAccess();
        if (disposed)
        {
            return;
        }
        var expectedProfile = SelectedProfile?.ProfileId;
        var navigation = navigationGeneration;
        // The keyboard epoch is captured so a keyboard state change during the await prevents
        // handing focus back to gameplay.
        var epoch = Keyboard.Epoch;
        var result = await session.ToggleActiveProfileAsync(intent, expectedProfile);
        if (disposed)
        {
            return;
        }
        // Gameplay is resumed only when activation succeeded and neither navigation nor the
        // keyboard epoch moved. In every other case, gameplay observations are retired instead.
        if (result.Activated && navigation == navigationGeneration && epoch == Keyboard.Epoch)
        {
            // The predicate given to ReturnToGameplay is evaluated later. It re-checks disposal,
            // navigation, the activated profile and this context generation, so a context change
            // after activation cancels the return.
            var activationContext = session.View.ContextGeneration;
            await Keyboard.ReturnToGameplay(() => !disposed
                && navigation == navigationGeneration
                && session.View.ActiveProfile == result.ProfileId
                && session.View.ContextGeneration == activationContext);
        }
        else
        {
            Keyboard.RetireGameplayObservations();
        }
        // The third argument marks the message as an error exactly when the toggle did not
        // succeed.
        ReportStudioMessage(new(result.Message, new PresentationTextDisplay(ProfileTogglePresentation.For(result))), null, !result.Succeeded);
        Notify();
    }

    internal string? InputRestartFailure { get; private set; }

    /// <summary>
    /// Stays false until ConfigureInputRecovery supplies a restartable delegate, and while a
    /// restart task is still running.
    /// </summary>
    public bool InputRestartAvailable => InputDiagnostic is not null
        && (inputRestart is null || inputRestart.IsCompleted)
        && (inputRestartable?.Invoke() ?? false);

    /// <summary>
    /// Both delegates are replaced on each call. Without a restart delegate,
    /// RestartKeyboardInputCoreAsync reports recovery as unavailable.
    /// </summary>
    internal void ConfigureInputRecovery(
        Func<Task<string?>> restart,
        Func<bool> restartable)
    {
        dispatcher.VerifyAccess();
        restartInput = restart;
        inputRestartable = restartable;
    }

    /// <summary>
    /// A null failure means the automatic attempt restarted input. Success leaves any earlier
    /// InputRestartFailure in place until ClearInputFault or a manual restart clears it.
    /// </summary>
    internal void ReportAutomaticInputRecovery(int attempt, string? failure)
    {
        dispatcher.VerifyAccess();
        // Goes through WriteBounded, so a loop of automatic attempts logs only its first five and
        // then every 100th.
        WriteBounded("InputAutoRestart", _ => new { Attempt = attempt, Restarted = failure is null, Failure = failure });
        if (failure is not null)
        {
            InputRestartFailure = failure;
            Notify();
        }
    }

    internal void ReportStrandedPttRelease(object released) => new ProductStartupLog().Write("StrandedPttRelease", released);

    internal void ReportInputRetirementNote(string note) => new ProductStartupLog().Write("InputRetirementNote", note);

    /// <summary>
    /// Clears both the diagnostic and the last restart failure together, which also makes
    /// InputRestartAvailable false.
    /// </summary>
    internal void ClearInputFault()
    {
        dispatcher.VerifyAccess();
        InputDiagnostic = null;
        InputRestartFailure = null;
        new ProductStartupLog().Write("InputRecovered");
        Notify();
    }

    /// <summary>Single-flight: concurrent retries share one run, so the recovery
    /// delegate is never entered concurrently and a repeated click cannot
    /// re-replay gameplay state.</summary>
    public Task<string?> RestartKeyboardInputAsync()
    {
        dispatcher.VerifyAccess();
        // Returns the unfinished task when one exists; otherwise it starts a new run and stores
        // it, and that stored task is what InputRestartAvailable inspects.
        return inputRestart is { IsCompleted: false } running
            ? running
            : inputRestart = RestartKeyboardInputCoreAsync();
    }

    /// <summary>
    /// Returns null on success and failure text otherwise. Any exception other than
    /// OutOfMemoryException is turned into its text, so callers always get a string instead of a
    /// throw.
    /// </summary>
    private async Task<string?> RestartKeyboardInputCoreAsync()
    {
        string? result;
        try
        {
            result = restartInput is null
                ? "Keyboard input recovery is unavailable."
                : await restartInput();
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            result = error.ToString();
        }
        new ProductStartupLog().Write("InputRestart", new { Restarted = result is null, Failure = result });
        // Assigned in both cases, so a successful restart clears a previously shown failure.
        InputRestartFailure = result;
        if (result is not null)
        {
            // The full failure text is passed as detail for Issues, while the user sees only the
            // short localized message.
            ReportStudioMessage(IssueCopy.Text(
                "Studio.InputRestartFailed",
                "Keyboard input could not restart. Review Issues for the reason."), result, true);
        }
        else
        {
            ReportStudioMessage(IssueCopy.Text(
                "Studio.InputRestarted",
                "Keyboard input was restarted."));
        }
        Notify();
        return result;
    }

    /// <summary>True while output retirement is unresolved or a gameplay
    /// operation ended without a confirmed transmission end.</summary>
    public bool TransmissionEndUnconfirmed => session.OutputRetirement is not null
        || session.GetGameplayPresentation().Operations.Any(o => o.UncertainTerminal);

    /// <summary>True while a push-to-talk release is unconfirmed.</summary>
    public bool PttReleaseUnconfirmed => session.CurrentPttRetirement is not null;

    /// <summary>True when a foreground re-check is currently worth pressing:
    /// some ceiling is held, nothing is being observed, and no re-check is in
    /// flight. Derived, so it cannot go stale against the session's state.</summary>
    public bool RetirementRecheckAvailable =>
        retirementRecheck is not { IsCompleted: false }
        && (TransmissionEndUnconfirmed || PttReleaseUnconfirmed)
        && DesktopState is not DesktopLifetimeState.Exiting;

    /// <summary>Visible, user-invoked bounded re-check of retained retirement
    /// evidence; single-flight, so a repeated click cannot double-probe.</summary>
    public Task<object?> RecheckRetirementAsync()
    {
        dispatcher.VerifyAccess();
        return retirementRecheck is { IsCompleted: false } running
            ? running
            : retirementRecheck = RecheckRetirementCoreAsync();
    }

    /// <summary>
    /// Every path ends in a LocalizedMessage key: failed, resolved or unresolved. Notify runs on
    /// both the failure and success paths so RetirementRecheckAvailable and the unconfirmed flags
    /// are re-read from the session.
    /// </summary>
    private async Task<object?> RecheckRetirementCoreAsync()
    {
        RetirementRecheck outcome;
        try
        {
            outcome = await session.RecheckRetirementAsync();
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            new ProductStartupLog().Write("RetirementRecheck", new { Failure = error.ToString() });
            Notify();
            return new LocalizedMessage("Issues.Recovery.CheckAgainFailed");
        }
        new ProductStartupLog().Write("RetirementRecheck", outcome);
        Notify();
        return outcome.Resolved
            ? new LocalizedMessage("Issues.Recovery.CheckAgainResolved")
            : new LocalizedMessage("Issues.Recovery.CheckAgainUnresolved");
    }

    /// <summary>
    /// Logs transitions, not states. For output, the key is (FirstPlaybackId, UnresolvedCount), so
    /// going from (A, 2) to (A, 3) logs again, repeating (A, 3) logs nothing, and a null output
    /// after a logged key logs one resolution.
    /// </summary>
    private void ObserveRetirementDiagnostics()
    {
        var log = new ProductStartupLog();
        if (session.OutputRetirement is { } output)
        {
            var key = (output.FirstPlaybackId, output.UnresolvedCount);
            if (loggedOutput != key)
            {
                loggedOutput = key;
                log.Write("OutputRetirementUnresolved", output);
            }
        }
        else if (loggedOutput is not null)
        {
            loggedOutput = null;
            log.Write("OutputRetirementResolved");
        }
        var ptt = session.CurrentPttRetirement;
        // Compared with the last logged value, so both a new unresolved release and its resolution
        // are written once.
        if (ptt != loggedPtt)
        {
            loggedPtt = ptt;
            log.Write(ptt is null ? "PttRetirementResolved" : "PttRetirementUnresolved", ptt);
        }
        foreach (var operation in session.GetGameplayPresentation().Operations.Where(o => o.UncertainTerminal))
        {
            // Each uncertain playback id is logged once. The set is never cleared here, so an id
            // that becomes uncertain again is not logged a second time.
            if (loggedUncertainPlaybacks.Add(operation.PlaybackId))
            {
                log.Write("GameplayTransmissionUnconfirmed", new
                {
                    operation.PlaybackId,
                    operation.AttemptId,
                    operation.ContextGeneration,
                    operation.Active,
                    operation.Pending,
                    operation.StopRequested,
                    operation.UncertainTerminal,
                    operation.TransmissionConfirmedEnded,
                    operation.LogicalRetired,
                    operation.CleanupPending,
                    operation.HadCurrentPositivePublication,
                    operation.Diagnostic
                });
            }
        }
    }

    /// <summary>Distinct faults are all logged; a repeating fault logs its first
    /// five occurrences and then every 100th, so a rapidly repeating failure
    /// cannot grow the log without limit.</summary>
    private void WriteBounded(string stage, Func<long, object> detail)
    {
        // The count per stage is never reset here. Counts 1 to 5 log, 6 to 99 are skipped, then
        // 100, 200 and so on log, and detail receives the count that triggered the write.
        var count = failureCounts[stage] = failureCounts.GetValueOrDefault(stage) + 1;
        if (count <= 5 || count % 100 == 0)
        {
            new ProductStartupLog().Write(stage, detail(count));
        }
    }

    internal void ReportKeyboardCommandFailure(string command, Exception error)
    {
        dispatcher.VerifyAccess();
        // The user message matches ReportInputDeliveryFailure, but the log stage differs, so
        // command and delivery failures are counted separately.
        WriteBounded("KeyboardCommandFailure", count => new { Command = command, Count = count, Error = error.ToString() });
        ReportStudioMessage(IssueCopy.Text(
            "Studio.KeyboardCommandFailed",
            "A keyboard shortcut could not finish. Keyboard input is still available; review Issues for details."),
            command + ": " + error, true);
        Notify();
    }

    internal void ReportInputDeliveryFailure(Exception error)
    {
        dispatcher.VerifyAccess();
        // Delivery failures have their own bounded stage, so a flood of them cannot suppress the
        // first logs of command failures.
        WriteBounded("KeyboardDeliveryFailure", count => new { Count = count, Error = error.ToString() });
        ReportStudioMessage(IssueCopy.Text(
            "Studio.KeyboardCommandFailed",
            "A keyboard shortcut could not finish. Keyboard input is still available; review Issues for details."),
            "Keyboard delivery: " + error, true);
        Notify();
    }

    public SlotTransferResult? LastSlotTransferResult { get; private set; }

    /// <summary>Explicit visual Move to another collection. The source insertion
    /// is not identity removal: the Effective source, Custom Loop and selected
    /// playback continue until Study or All accepts the bounded transfer.</summary>
    public SlotTransferIntent? CaptureSlotTransfer(
        ReorderIntent source,
        ReorderCollection destination,
        ReorderDestination position)
    {
        dispatcher.VerifyAccess();
        // The source intent must still belong to the current workspace, and its working and
        // effective revisions must match the session.
        if (!IsReorderCurrent(source))
        {
            return null;
        }
        var state = session.GetProfileState(source.Collection.ProfileId);
        // Requires a validation result that is not Invalid, and requires the effective content
        // revision to equal the working revision bound in the source intent. Otherwise no transfer
        // is offered.
        if (state.Validation is not { Validation: not ProfileValidationStatus.Invalid }
            || state.Effective?.Content.Revision != source.WorkingRevision)
        {
            return null;
        }
        try
        {
            var intent = session.CaptureWorkspaceSlotTransfer(source, destination, position);
            // Only transfers into a different Loop collection are checked. For example, 11
            // destination members with the CustomGif style selected pass, while 12 or more return
            // null.
            if (source.Collection != destination
                && destination.Kind == ReorderCollectionKind.Loop
                && state.Working is { Appearance.SelectedStyle: OverlayStyle.CustomGif } working
                && intent.DestinationMembers.Length >= 12)
            {
                // The session re-checks authoritatively; this UI guard only
                // prevents staging a transfer that cannot fit so the user gets
                // an early, specific explanation (only reachable when the GIF
                // style is already selected, e.g. via a retained intent).
                return null;
            }
            return intent;
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException)
        {
            // Stale/invalid capture: report intent as unavailable. The authoritative
            // Execute still re-checks the bound revisions, so this cannot weaken safety.
            return null;
        }
    }

    /// <summary>One Move to another collection. A rejected transfer changes no
    /// profile, custom-loop or schedule state (enforced in the session), so there
    /// is nothing to "retry" here: the user re-captures from the fresh, committed
    /// order and tries again.</summary>
    public async Task<SlotTransferResult> ExecuteSlotTransferAsync(SlotTransferIntent intent)
    {
        // The transfer runs on the thread pool and stays in authoringWork until it ends, including
        // when it throws, because removal happens in finally.
        dispatcher.VerifyAccess();
        var navigation = navigationGeneration;
        var work = Task.Run(() => session.TransferWorkspaceSlot(intent));
        authoringWork.Add(work);
        try
        {
            var result = await work;
            // Results are published only if the model is alive, navigation is unchanged and the
            // workspace capability is still the one the intent was captured against. The result is
            // returned to the caller either way.
            if (!disposed && navigation == navigationGeneration && workspaceEvidence?.Capability == intent.Context.Workspace)
            {
                LastSlotTransferResult = result;
                // AuthoringStatus keeps the raw disposition and reason, and AuthoringStatusDisplay
                // holds the localized form of the same result.
                AuthoringStatus = "Last action · Move Slot: " + result.Disposition + " · " + result.Reason;
                AuthoringStatusDisplay = WorkspaceText.T("Move.Status.Transfer",
                    WorkspaceText.MoveDisposition(result.Disposition),
                    WorkspaceText.MoveReason(result));
                Notify();
            }
            return result;
        }
        finally
        {
            authoringWork.Remove(work);
        }
    }

    public ReorderResult? LastReorderResult { get; private set; }

    /// <summary>Moves the focused entry to the start of its collection in one
    /// explicit atomic save. Moving the first entry is a truthful no-op and no
    /// automatic reorder is accepted.</summary>
    public ReorderIntent? CaptureReorder(ReorderCollection collection, Guid moving)
    {
        // Always targets the start of the collection; returns null when there is no authoring
        // context or the collection's revisions no longer line up.
        dispatcher.VerifyAccess();
        if (CaptureAuthoringContext() is not { } context)
        {
            return null;
        }
        var state = session.GetProfileState(collection.ProfileId);
        // Same gate as slot transfer, but it is checked against the working revision from the
        // freshly captured authoring context.
        if (state.Validation is not { Validation: not ProfileValidationStatus.Invalid }
            || state.Effective?.Content.Revision != context.WorkingRevision)
        {
            return null;
        }
        try
        {
            return session.CaptureWorkspaceReorder(context, collection, moving, new ReorderDestination.AtStart());
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException)
        {
            // A collection revision changed while navigation remained current.
            return null;
        }
    }

    /// <summary>
    /// Owner checks come first. Both the working and effective revisions must still equal those
    /// bound in the intent, so any save since capture invalidates it.
    /// </summary>
    public bool IsReorderCurrent(ReorderIntent intent)
    {
        dispatcher.VerifyAccess();
        return IsReorderOwnerCurrent(intent) && CaptureAuthoringContext() is not null
            && session.GetProfileState(intent.Collection.ProfileId) is var current
            && current.Working?.Content.Revision == intent.WorkingRevision
            && current.Effective?.Content.Revision == intent.EffectiveRevision;
    }

    /// <summary>
    /// Requires a live model whose workspace shows the intent's profile, holds the intent's
    /// capability, and is still considered current by the session.
    /// </summary>
    public bool IsReorderOwnerCurrent(ReorderIntent intent)
    {
        dispatcher.VerifyAccess();
        return !disposed
            && Workspace?.ProfileId == intent.Collection.ProfileId
            && workspaceEvidence?.Capability == intent.Workspace
            && session.IsWorkspaceCurrent(intent.Workspace);
    }

    public async Task<ReorderResult> ExecuteReorderAsync(ReorderIntent intent)
    {
        dispatcher.VerifyAccess();
        var navigation = navigationGeneration;
        // Like a slot transfer, the reorder runs off the dispatcher and is tracked in
        // authoringWork until it completes or throws.
        var work = Task.Run(() => session.ReorderWorkspace(intent));
        authoringWork.Add(work);
        try
        {
            var result = await work;
            if (!disposed && navigation == navigationGeneration && workspaceEvidence?.Capability == intent.Workspace)
            {
                LastReorderResult = result;
                // The reason is appended only for a rejected reorder; for example, an accepted
                // move shows just its disposition.
                AuthoringStatus = "Last action · Move: " + result.Disposition + (result.Accepted ? "" : " · " + result.Reason);
                AuthoringStatusDisplay = result.Accepted
                    ? WorkspaceText.T("Move.Status.Move", WorkspaceText.MoveDisposition(result.Disposition))
                    : WorkspaceText.T("Move.Status.Failed", WorkspaceText.MoveDisposition(result.Disposition),
                        WorkspaceText.MoveReason(result));
                Notify();
            }
            return result;
        }
        finally
        {
            authoringWork.Remove(work);
        }
    }

    /// <summary>
    /// Null means no count is known, because reporting is unconfigured, not enrolled or
    /// unavailable; ReportingUnreadAvailability carries which case applies.
    /// </summary>
    internal int? ReportingUnreadCount { get; private set; }

    /// <summary>
    /// Holds -1 when spool discovery failed, which separates a failure from zero pending reports.
    /// </summary>
    internal int PendingReportingCount { get; private set; }

    private void StartReportingDiscovery()
    {
        if (IsIsolatedReview)
        {
            return;
        }
        // The ??= assignments start each background task at most once per instance; isolated
        // review never starts them.
        reportingDiscovery ??= DiscoverReportingAsync();
        reportingUnread ??= PeriodicallyRefreshReportingUnreadAsync();
    }

    internal async Task RefreshReportingUnreadAsync()
    {
        if (disposed || IsIsolatedReview)
        {
            return;
        }
        // Each call takes a new epoch, so when refreshes overlap only the latest one may publish
        // its count.
        var generation = ++reportingUnreadEpoch;
        try
        {
            // Linking to lifetime.Token lets shutdown cancel the read, and CancelAfter bounds it
            // to ten seconds.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            deadline.CancelAfter(TimeSpan.FromSeconds(10));
            var observed = await Task.Run(async () =>
            {
                await ReportDeliveryConfiguration.EnsureLegacyCopyAsync();
                var delivery = ReportDeliveryConfiguration.Load(null);
                // With no protocol configured, pending storage is reported as Unavailable and
                // anything else as NotConfigured.
                if (delivery.Protocol is null)
                {
                    return ((int? Unread, string Availability))(null, delivery.StoragePending ? "Unavailable" : "NotConfigured");
                }
                using var client = new StudioReportDelivery();
                // Without a protected credential no network read is attempted and the state is
                // NotEnrolled.
                if (!client.HasProtectedCredential(delivery))
                {
                    return ((int? Unread, string Availability))(null, "NotEnrolled");
                }
                var support = client.Support(delivery);
                var unread = await support.ReadUnreadForSettledIdentityAsync(deadline.Token);
                return ((int? Unread, string Availability))(unread.Tickets, "Current");
            }, deadline.Token);
            if (!disposed && generation == reportingUnreadEpoch)
            {
                ReportingUnreadCount = observed.Unread;
                ReportingUnreadAvailability = observed.Availability;
                Notify();
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Any failure, including cancellation at the ten-second deadline, clears the count and
            // marks it Unavailable for the newest epoch only.
            if (!disposed && generation == reportingUnreadEpoch)
            {
                ReportingUnreadCount = null;
                ReportingUnreadAvailability = "Unavailable";
                Notify();
            }
        }
    }

    private async Task DiscoverReportingAsync()
    {
        try
        {
            await ReportDeliveryConfiguration.EnsureLegacyCopyAsync();
            var pending = await Task.Run(() => new NorreVio.Reporting.Client.ProtectedSpool().Discover());
            if (!disposed)
            {
                // Counts spool entries not in a finished state; for example, entries in Accepted,
                // Cancelled and one other state give a count of 1.
                PendingReportingCount = pending.Count(p => p.State is not ("Accepted" or "Cancelled" or "Expired" or "DiscardedLocally"));
                Notify();
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            if (!disposed)
            {
                // A discovery failure is shown as -1 instead of leaving a stale count.
                PendingReportingCount = -1;
                Notify();
            }
        }
    }

    internal StudioBugReport CaptureBugReport(System.Windows.Media.Visual? owner = null)
    {
        // Each attempt reads View.Revision before and after capturing, and a report is accepted
        // only if the revision did not move between the two reads.
        dispatcher.VerifyAccess();
        // The visible Studio map and session snapshot are separate surfaces. A
        // deterministic two-sample read refuses mixed capability/active/operation
        // evidence instead of packaging a different path than Stop acted on.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var first = session.View.Revision;
            var report = CaptureBugReportOnce(owner);
            if (session.View.Revision == first)
            {
                return report;
            }
        }
        // Reached after three captures in a row each saw the revision change. No report is
        // returned, and the caller must retry later.
        throw new InvalidOperationException("The application is changing too quickly to capture a coherent report. Try Send report again after the current operation settles.");
    }
}
