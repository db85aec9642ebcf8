/*
 * Shows the microphone endpoints published by an optional configuration provider as observable
 * rows, and runs structural operations, Use changes and a combined Engine and local listening
 * sample against them. A provider change event queues ObserveAsync on the dispatcher. Each
 * observation takes a snapshot on a worker thread and keeps only the highest revision per
 * endpoint. From those states it updates rows, ownership warnings, retained operation failures and
 * pending removal expectations, then raises change notifications. ExecuteAsync, SetUseAsync and
 * TrySampleAsync set their pending state, call the provider off the UI thread through Track, and
 * observe again when they finish unless the view is disposed. Structural operations may call back
 * into ReviewAsync, which waits on a consent source until ConfirmReview or cancellation answers
 * it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Threading;

using NorreVio.Core.Contracts;

using NorreVio.Localization;

using NorreVio.MicrophoneIntegration;

namespace NorreVio.Desktop.Studio;

public sealed class StudioMicrophonesPresenter : INotifyPropertyChanged, IAsyncDisposable
{
    /// <summary>
    /// Cancelled by DisposeAsync and passed to every provider, refresh and listening call, so
    /// disposal interrupts work that is still running.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    /// <summary>
    /// latest holds the highest-revision state seen for each endpoint. lastCurrent holds the last
    /// state that was reported as Current. ObserveAsync compares against it to detect that a
    /// previously owned integration was lost.
    /// </summary>
    private readonly Dictionary<string, MicrophoneEndpoint> latest = new(StringComparer.Ordinal), lastCurrent = new(StringComparer.Ordinal);
    /// <summary>
    /// Warnings keyed by endpoint. RetireIssue moves a warning into issueHistory together with the
    /// revision and reason that retired it.
    /// </summary>
    private readonly Dictionary<string, StudioEndpointIssue> issues = new(StringComparer.Ordinal);
    private readonly List<StudioEndpointIssueResolution> issueHistory = [];
    /// <summary>
    /// Validated Remove or Forget results waiting for a published observation that shows the
    /// endpoint settled as unowned. ReconcileExpectedRemoval consumes them.
    /// </summary>
    private readonly Dictionary<string, MicrophoneStructuralResult> expectedRemovals = new(StringComparer.Ordinal);
    /// <summary>
    /// Failed or refused operation results keyed by endpoint and operation name, stored with the
    /// endpoint's revision when they were retained. An entry clears only when a newer current
    /// observation satisfies that operation's completion rule.
    /// </summary>
    private readonly Dictionary<(string Endpoint, string Operation), (MicrophoneMemberResult Result, long Revision)> operationIssues = [];
    /// <summary>
    /// Endpoints of review members the user declined. Their results are not retained as operation
    /// issues.
    /// </summary>
    private readonly HashSet<string> declinedReviews = new(StringComparer.Ordinal);
    /// <summary>
    /// Review id, endpoint and operation of every Remove or Forget member the user accepted. A
    /// structural result becomes an expected removal only if it matches one of these triples.
    /// </summary>
    private readonly HashSet<(string Review, string Endpoint, string Operation)> acceptedRemoves = [];
    /// <summary>
    /// Endpoints that showed foreign processing or an unaccepted recovery while an accepted Remove
    /// was running. Their Remove results are not turned into expected removals.
    /// </summary>
    private readonly HashSet<string> interruptedRemoveAttribution = new(StringComparer.Ordinal);
    /// <summary>
    /// Endpoints with a Use request in flight. SetUseAsync uses the Add result to reject a second
    /// request for the same endpoint.
    /// </summary>
    private readonly HashSet<string> usePending = new(StringComparer.Ordinal);
    /// <summary>
    /// Tasks started through Track and not yet completed. DisposeAsync waits for all of them.
    /// </summary>
    private readonly HashSet<Task> work = [];
    private readonly IMicrophoneConfiguration? provider;
    private readonly Dispatcher dispatcher;
    /// <summary>
    /// When true, ReviewBlock does not add its privileged-qualification block.
    /// </summary>
    private readonly bool controlledExecution;
    /// <summary>
    /// Optional local listening callback. When it is present, Try Sample is offered even without an
    /// Engine provider.
    /// </summary>
    private readonly Func<CancellationToken, Task<SampleListeningResult>>? listenSample;
    public ObservableCollection<StudioEndpointRow> Rows { get; } = [];
    /// <summary>
    /// A new array sorted ordinally by endpoint is built on each read, so callers never see later
    /// changes.
    /// </summary>
    public IReadOnlyList<StudioEndpointIssue> Issues => [.. issues.Values.OrderBy(i => i.Endpoint, StringComparer.Ordinal)];
    public IReadOnlyList<StudioEndpointIssueResolution> IssueHistory => issueHistory.ToArray();
    /// <summary>
    /// With one issue the summary uses "observation requires"; with two it uses "observations
    /// require". With no issues it is empty.
    /// </summary>
    public string IssueSummary => issues.Count == 0 ? "" : $"Warning: {issues.Count} microphone integration {(issues.Count == 1 ? "observation requires" : "observations require")} attention. Open Issues and diagnostics for current status and details.";
    public IReadOnlyList<MicrophoneMemberResult> OperationIssues => [.. operationIssues.Values.Select(x=>x.Result)];
    public IReadOnlyList<MicrophoneMemberResult> Results { get; private set; } = [];
    public IReadOnlyList<string> OperationTargets { get; private set; } = [];
    public Guid? OperationId { get; private set; }
    public MicrophoneReview? Review { get; private set; }
    public bool ReviewPending => consent is not null;
    public bool StructuralPending => structuralPending;
    public bool SamplePending => samplePending;
    public bool Connected => provider is not null;
    /// <summary>
    /// Idle means connected, not disposed, no structural or sample work pending, and no selected
    /// row with a Use request still in flight.
    /// </summary>
    private bool StructuralSelectionIdle => Connected && !disposed && !structuralPending && !samplePending && !Rows.Any(r => r.Selected && usePending.Contains(r.Endpoint));
    /// <summary>
    /// A selected row qualifies if Recover is allowed, or if Integrate is allowed and its
    /// disposition is not "Unchanged".
    /// </summary>
    public bool CanIntegrate => StructuralSelectionIdle && Rows.Any(r => r.Selected && (r.State.Recover.Allowed || r.State.Integrate.Allowed && r.State.IntegrationDisposition != "Unchanged"));
    public bool CanRemove => StructuralSelectionIdle && Rows.Any(r => r.Selected && r.State.Remove.Allowed);
    public bool CanForget => StructuralSelectionIdle && Rows.Any(r => r.Selected && r.State.Forget.Allowed);
    public bool ShowsForget => Rows.Any(r => r.State.Forget.Allowed);
    public string IntegrateStatus => SelectedActionStatus(true);
    public string RemoveStatus => SelectedActionStatus(false);
    /// <summary>
    /// Returns the first global blocker as a single line. Otherwise it returns one line per
    /// selected row. For Integrate, an allowed Recover replaces the row's permission and labels it
    /// "Recovery review". Example: a row "Mic A" with Integrate allowed and disposition "Unchanged"
    /// gives "Integrate · Mic A: Already integrated (Unchanged) — No changes required."
    /// </summary>
    private string SelectedActionStatus(bool integrate)
    {
        var action = integrate ? "Integrate" : "Remove";
        if (!Connected) return action + ": Engine configuration is unavailable.";
        if (disposed) return action + ": this view is closing.";
        if (structuralPending || samplePending) return action + ": wait for the current operation to finish.";
        var selected = Rows.Where(r => r.Selected).ToArray();
        if (selected.Length == 0) return action + ": check Select beside a microphone to review its available actions.";
        if (selected.Any(r => usePending.Contains(r.Endpoint))) return action + ": wait for the selected microphone's Use request to finish.";
        return string.Join("\n", selected.Select(row =>
        {
            var permission = integrate ? row.State.Integrate : row.State.Remove;
            var disposition = integrate ? row.State.IntegrationDisposition : "Remove";
            if (integrate && row.State.Recover.Allowed) { permission = row.State.Recover; disposition = "Recovery review"; }
            if (integrate && permission.Allowed && disposition == "Unchanged") return action + " · " + row.Name + ": Already integrated (Unchanged) — No changes required.";
            return action + " · " + row.Name + ": " + (permission.Allowed ? "Available" + (integrate ? " (" + disposition + ")" : "") : "Unavailable") + " — " + permission.Reason;
        }));
    }
    /// <summary>
    /// Not gated on Connected when a local listener exists. Otherwise it needs at least one
    /// integrated row with Use on.
    /// </summary>
    public bool CanTrySample => !disposed && !structuralPending && !samplePending && (listenSample is not null || (Connected && Rows.Any(r => r.State.Integrated && r.Use)));
    public StudioSampleResult? SampleResult { get; private set; }
    /// <summary>
    /// The getter puts any connection diagnostic first. The setter stores the same raw string as
    /// both the canonical status and the displayed status.
    /// </summary>
    public string Status { get => connectionDiagnostic is null ? status : $"{connectionDiagnostic}\n{status}"; private set { status = value; statusDisplay = value; } }
    /// <summary>
    /// Failures are checked in priority order: connection, observation, operation, then the Engine
    /// error of the sample that is still the current operation.
    /// </summary>
    public string? CurrentFailure => connectionDiagnostic ?? observationFailure ?? operationFailure ??
        (SampleResult is { } sample && OperationId == sample.Id ? sample.EngineError : null);
    /// <summary>
    /// Uses the same priority as CurrentFailure. The sample lines appear only while OperationId
    /// still equals the sample's Id, so a later Use change or structural operation replaces them
    /// with the plain status.
    /// </summary>
    public string? UserStatus => connectionDiagnostic is not null
        ? "NorreVio microphone processing is unavailable. Check the NorreVio installation; use Send Report if the problem continues. Local Preview and recording remain separate."
        : observationFailure is not null ? "Microphone setup could not be checked. Reconnect your microphone if needed, then try Check again."
        : operationFailure is not null ? "The microphone change could not be confirmed. Use Check again to see its current setup before retrying."
        : SampleResult is { } sample && OperationId == sample.Id
            ? (sample.EngineError is not null ? "The Engine sample could not complete; this does not establish a disconnected microphone." : sample.Engine is null ? "The Engine sample is pending or unavailable." : "The Engine sample returned a result. Review the individual microphone results.") + "\n" +
                (sample.Local?.Render is { Completed: true } ? "Local listening completed. Hearing is not verified by this result." : sample.Local is not null ? "Local listening did not complete. Check Listening output." : samplePending ? "Local listening is pending." : "Local listening is unavailable.")
            : status;
    /// <summary>
    /// The second count uses integrated rows with Use on, the same set TrySampleAsync samples, not
    /// the setup selection.
    /// </summary>
    public string SelectionStatus => $"{Rows.Count(r => r.Selected)} selected for setup · {Rows.Count(r => r.State.Integrated && r.Use)} microphones enabled for Try Sample";
    /// <summary>
    /// The review's own blocked reason comes first. Otherwise a review with any privileged member
    /// is blocked unless controlled execution or product review is enabled.
    /// </summary>
    public string? ReviewBlock =>
        Review?.ExecutionBlockedReason ?? (!controlledExecution && !productReviewEnabled && Review?.Members.Any(m => m.RequiresPrivilege) == true ? "This operation requires a separately authorized privileged qualification. No live execution is enabled by this Studio composition." : null);
    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? Changed;
    private string status = "Engine configuration is unavailable. Local recording and Preview are independent.";
    public Task LastOperation { get; private set; } = Task.CompletedTask;
    public Task LastObservation { get; private set; } = Task.CompletedTask;
    internal const string DeviceUnavailableReason = "Exact endpoint unavailable";
    // Test hook: when assigned, privilege refusal details are delivered here instead of showing the dialog.
    internal static Action<string>? PrivilegeRefusalShownForTests;
    // Localized failure of the latest Engine sample.
    private PresentationText? sampleEngineErrorText;
    /// <summary>
    /// Localized or presentation object shown to the user. SetStatus and SampleStatus replace it;
    /// the Status setter replaces it with a raw string.
    /// </summary>
    private object statusDisplay = MicrophoneText.T("Status.EngineUnavailable");

    /// <summary>
    /// Joins the two localized sample lines with a newline whenever it is rendered as text.
    /// </summary>
    private sealed record StatusLines(object[] Values)
    {
        public override string ToString() => string.Join("\n", Values.Select(v => v.ToString()));
    }

    /// <summary>
    /// Localized counterpart of UserStatus that follows the same priority order, returning display
    /// objects instead of English strings.
    /// </summary>
    internal object UserStatusDisplay
    {
        get
        {
            if (connectionDiagnostic is not null)
                return MicrophoneText.T("Status.ConnectionFailure");
            if (observationFailure is not null)
                return MicrophoneText.T("Status.ObservationFailure");
            if (operationFailure is not null)
                return MicrophoneText.T("Status.OperationFailure");
            return SampleResult is { } sample && OperationId == sample.Id
                ? new StatusLines([
                    MicrophoneText.T(sample.EngineError is not null ? "Status.SampleEngineFailure"
                        : sample.Engine is null ? "Status.SampleEnginePending" : "Status.SampleEngineResult"),
                    MicrophoneText.T(sample.Local?.Render is { Completed: true } ? "Status.SampleLocalCompleted"
                        : sample.Local is not null ? "Status.SampleLocalIncomplete" : samplePending ? "Status.SampleLocalPending" : "Status.SampleLocalUnavailable")
                ])
                : statusDisplay;
        }
    }

    /// <summary>
    /// Subscribes to provider changes, then calls Published once so an initial observation is
    /// queued even when no change has been raised yet. With a null provider, that observation sees
    /// an empty snapshot.
    /// </summary>
    public StudioMicrophonesPresenter(IMicrophoneConfiguration? provider, Dispatcher dispatcher, bool controlledExecution=false, Func<CancellationToken, Task<SampleListeningResult>>? listenSample = null)
    {
        this.provider = provider; this.dispatcher = dispatcher; this.controlledExecution = controlledExecution; this.listenSample = listenSample;
        if (provider is not null) provider.Changed += Published;
        Published();
    }
    /// <summary>
    /// Once enabled, privileged review members no longer produce a ReviewBlock.
    /// </summary>
    internal void EnableProductReview()
    {
        dispatcher.VerifyAccess();
        productReviewEnabled = true;
    }
    // Pass null to clear the connection diagnostic.
    internal void ReportConnection(string? detail)
    {
        dispatcher.VerifyAccess();
        if (disposed) return;
        connectionDiagnostic = detail;
        Notify();
    }
    /// <summary>
    /// Recomputes each row's Pending flag before notifying. A structural operation marks every row
    /// as pending; a Use request marks only its own row. A null property name signals that all
    /// properties changed.
    /// </summary>
    private void Notify()
    {
        dispatcher.VerifyAccess();
        foreach (var row in Rows)
        {
            row.Pending = structuralPending || usePending.Contains(row.Endpoint);
            row.Notify();
        }
        PropertyChanged?.Invoke(this, new(null));
        Changed?.Invoke();
    }
    /// <summary>
    /// May be raised on any thread. It marshals to the dispatcher and records the observation as
    /// LastObservation so callers and DisposeAsync can await it.
    /// </summary>
    private void Published()
    {
        if (dispatcher.HasShutdownStarted) return;
        _ = dispatcher.InvokeAsync(() => { if (!disposed) LastObservation = ObserveAsync(); });
    }
    /// <summary>
    /// Endpoints whose latest state is not Current are refreshed through the provider before
    /// observing. With no provider, or nothing to refresh, it only observes.
    /// </summary>
    public Task RecheckAsync()
    {
        dispatcher.VerifyAccess();
        var stale = latest.Values.Where(s => !s.Current).Select(s => s.Endpoint).ToArray();
        var source = provider;
        if (source is null || stale.Length == 0) return LastObservation = ObserveAsync();
        return LastObservation = RefreshThenObserveAsync(source, stale);
    }
    /// <summary>
    /// A refresh failure is stored only after the follow-up observation. Storing it earlier would
    /// be undone, because an accepted snapshot clears observationFailure. Cancellation is not
    /// caught, so no observation follows it.
    /// </summary>
    private async Task RefreshThenObserveAsync(IMicrophoneConfiguration source, string[] stale)
    {
        string? failure = null;
        try { await Task.Run(() => source.RefreshAsync(stale, closing.Token)); }
        catch (Exception exception) when (exception is not OperationCanceledException) { failure = exception.Message; }
        await ObserveAsync();
        if (failure is not null && !disposed)
        {
            observationFailure = failure;
            Notify();
        }
    }
    private async Task ObserveAsync()
    {
        if (disposed) return;
        // Each call takes a sequence number, and a snapshot is applied only if no later one was
        // accepted first. Example: calls 1 and 2 start, call 2 finishes and sets
        // acceptedObservation to 2, then call 1 returns without changes because 1 < 2.
        var sequence = ++observationSequence;
        try
        {
            var snapshot = await Task.Run(() => provider?.Snapshot().ToArray() ?? []);
            if (disposed || sequence < acceptedObservation) return;
            acceptedObservation = sequence;
            observationFailure = null;
            // A microphone disappears only when the exact Engine observation omits it.
            var present = snapshot.Select(item => item.Endpoint).ToHashSet(StringComparer.Ordinal);
            foreach (var state in snapshot)
            {
                // Only a strictly newer revision is processed, so an equal or older state leaves
                // rows, issues and expectations untouched.
                if (!latest.TryGetValue(state.Endpoint, out var previous) || state.Revision > previous.Revision)
                {
                    latest[state.Endpoint] = state;
                    // A retained failure clears when this state is current, newer than the
                    // revision recorded with it, has no recovery, and matches the operation's
                    // outcome. Example: "Use ON" retained at revision 4 clears on a current
                    // revision 5 with Use on.
                    foreach (var pending in operationIssues.Where(p => p.Key.Endpoint == state.Endpoint).ToArray())
                    {
                        if (state.Current && state.Revision > pending.Value.Revision && state.Recovery == "None"
                            && (pending.Value.Result.Operation switch
                            {
                                "Integrate" or "Replace" or "ReAdapt" or "Recovery" =>
                                    state.Integrated && state.Ownership == "Current" && state.StructuralReady &&
                                    (pending.Value.Result.UseActivated is not false || state.Use),
                                "Remove" => !state.Integrated && state.Ownership == "None" && !state.RequiresManagement,
                                "Forget" => !state.Integrated && state.Ownership == "None",
                                "Use ON" => state.Use,
                                "Use OFF" => !state.Use,
                                _ => false
                            }))
                            operationIssues.Remove(pending.Key);
                    }
                    if (state.Current)
                    {
                        // Foreign processing, or a recovery whose operation was not accepted,
                        // during a structural run with an accepted Remove on this endpoint marks
                        // the Remove as interrupted.
                        if (state.ForeignProcessing || (state.Recovery != "None" && state.RecoveryOperation is not null && !acceptedRemoves.Any(a => a.Endpoint == state.Endpoint && a.Operation == state.RecoveryOperation)))
                        {
                            if (structuralPending && acceptedRemoves.Any(a => a.Endpoint == state.Endpoint))
                                interruptedRemoveAttribution.Add(state.Endpoint);
                        }
                        // When the previous current state was owned and integrated but this one is
                        // not, an issue is raised that records the lost owner's revision, run and
                        // generation. When ownership is current again, the issue is retired.
                        lastCurrent.TryGetValue(state.Endpoint, out var owned);
                        var loseProof = state.Ownership == "Current" && state.Integrated;
                        // A disappearance warning only proves an owner disappeared when the product
                        // previously knew that this endpoint was current and integrated.
                        if (owned is { Ownership: "Current", Integrated: true } && !loseProof)
                            issues[state.Endpoint] = new StudioEndpointIssue(state.Endpoint, state.Revision, state.Run, state.Generation, state.Name + (state.ForeignProcessing ? ": Engine reports current foreign processing after owned integration." : ": Engine no longer reports the previous current owned integration.")) { LostOwnerRevision = owned.Revision, LostOwnerRun = owned.Run, LostOwnerGeneration = owned.Generation };
                        else if (loseProof) RetireIssue(state, null, "Engine published current owned integration again.");
                        else if (issues.TryGetValue(state.Endpoint, out var retained)) issues[state.Endpoint] = retained with { Current = true, Summary = state.Name + (state.ForeignProcessing ? ": Engine reports current foreign processing after owned integration." : ": Engine no longer reports the previous current owned integration.") };
                        // Reconciliation runs before lastCurrent is overwritten, and only for
                        // current states.
                        ReconcileExpectedRemoval(state);
                        lastCurrent[state.Endpoint] = state;
                    }
                    else if (issues.TryGetValue(state.Endpoint, out var retained)) issues[state.Endpoint] = retained with { Current = false };
                    var row = Rows.FirstOrDefault(r => r.Endpoint == state.Endpoint);
                    // A state that is neither visible nor requires management removes its row. If
                    // that row was selected, the user is told the selection was cleared.
                    if (!state.Visible && !state.RequiresManagement)
                    {
                        // A hidden, unmanaged endpoint leaves the list and its selection is cleared.
                        if (row is not null)
                        {
                            if (row.Selected)
                                SetStatus(IssueCopy.Text("Microphones.Status.SelectionLostInProgress", "A selected microphone is no longer available. Its selection was cleared; changes already in progress keep their original microphones."));
                            Rows.Remove(row);
                        }
                    }
                    else if (row is null && (state.Visible || state.RequiresManagement)) Rows.Add(new(state, Notify));
                    else
                    {
                        // A selected row whose state is no longer current is deselected, so a
                        // later operation cannot target it.
                        if (row?.Selected == true && !state.Current)
                        {
                            row.Selected = false;
                            SetStatus(IssueCopy.Text("Microphones.Status.SelectionNeedsCheck", "A selected microphone needs checking. Select it again after Check again finishes; an open review keeps its original microphones."));
                        }
                        row?.Update(state);
                    }
                }
            }
            // Rows for endpoints missing from this snapshot are removed even when their revision
            // did not change.
            foreach (var absent in Rows.Where(r => !present.Contains(r.Endpoint)).ToArray())
            {
                if (absent.Selected)
                    SetStatus(IssueCopy.Text("Microphones.Status.SelectionLost", "A selected microphone is no longer available. Its selection was cleared."));
                Rows.Remove(absent);
            }
            // Issues for missing endpoints are kept but marked not current.
            foreach (var id in issues.Keys.Where(id => !present.Contains(id)).ToArray()) issues[id] = issues[id] with { Current = false };
            // The default status is written only when no operation has set OperationId and the
            // current status does not start with "A ". This lets the selection-lost messages set
            // above survive this observation.
            if (provider is not null && OperationId is null && !status.StartsWith("A ", StringComparison.Ordinal)) SetStatus(Rows.Count == 0 ? IssueCopy.Text("Microphones.Status.NoMicrophones", "No microphones are available for NorreVio setup.") : IssueCopy.Text("Microphones.Status.SelectMicrophones", "Select microphones to change their setup. Use controls whether NorreVio processes each integrated microphone."));
            Notify();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (!disposed && sequence >= acceptedObservation)
            {
                observationFailure = exception.ToString();
                Status = "Engine publication unavailable: " + exception;
                Notify();
            }
        }
    }
    /// <summary>
    /// Decides whether a pending expected removal is confirmed, abandoned or still waiting, using
    /// only current states. Foreign processing, or a recovery for a different operation, drops it.
    /// A recovery for the same operation keeps it waiting.
    /// </summary>
    private void ReconcileExpectedRemoval(MicrophoneEndpoint state)
    {
        if (!state.Current || !expectedRemovals.TryGetValue(state.Endpoint, out var removal)) return;
        if (state.ForeignProcessing)
        {
            expectedRemovals.Remove(state.Endpoint);
            return;
        }
        if (state.Recovery != "None")
        {
            if (state.RecoveryOperation is not null && state.RecoveryOperation != removal.OperationId) expectedRemovals.Remove(state.Endpoint);
            return;
        }
        if (state.Ownership == "Current" && state.Integrated)
        {
            // Ownership is current again at a newer revision with a different run or generation,
            // which means a new integration, so the expectation is dropped. With the same run and
            // generation it keeps waiting.
            if (state.Revision > removal.BeforeRevision && (state.Run != removal.BeforeRun || state.Generation != removal.BeforeGeneration)) expectedRemovals.Remove(state.Endpoint);
            return;
        }
        // States that are not newer than the pre-removal revision, or not yet fully unowned and
        // NotIntegrated, leave the expectation waiting.
        if (state.Revision <= removal.BeforeRevision) return;
        if (state.Integrated || state.Use || state.Ownership != "None" || state.RequiresManagement || state.Contract != "NotIntegrated" || state.Run is not null || state.Generation is not null) return;
        // An exact reviewed Remove that reports direct effect + usable and exact settled unowned
        // identity retires the structural warning raised for that same owner.
        if (issues.TryGetValue(state.Endpoint, out var issue) && issue.Revision > removal.BeforeRevision && issue.LostOwnerRun is not null && issue.LostOwnerGeneration is not null && issue.LostOwnerRun == removal.BeforeRun && issue.LostOwnerGeneration == removal.BeforeGeneration)
            RetireIssue(state, removal, "The exact reviewed Remove reported DirectEffect and Usable, and Engine now reports settled unowned NotIntegrated state.");
        // A settled state consumes the expectation whether or not an issue was retired.
        expectedRemovals.Remove(state.Endpoint);
    }
    /// <summary>
    /// Does nothing when the endpoint has no open issue, so repeated retirement adds no history
    /// entries.
    /// </summary>
    private void RetireIssue(MicrophoneEndpoint state, MicrophoneStructuralResult? removal, string reason)
    {
        if (issues.Remove(state.Endpoint, out var issue))
            issueHistory.Add(new(issue, state.Revision, removal, reason));
    }
    /// <summary>
    /// Matches the exact unavailable reason with an ordinal comparison, for either spelling of the
    /// sample operation.
    /// </summary>
    internal static bool SampleDeviceUnavailable(MicrophoneMemberResult result) =>
        result.Operation is "Try Sample" or "TrySample" &&
        result.Outcome is "Unavailable" or "NotReady" &&
        string.Equals(result.Reason, DeviceUnavailableReason, StringComparison.Ordinal);
    /// <summary>
    /// Returns the details of the first result whose reason carries a privilege refusal, or null if
    /// none does.
    /// </summary>
    internal static string? PrivilegeRefusalDetails(IEnumerable<MicrophoneMemberResult> results) =>
        results.Select(r => ProductPrivileges.Extract(r.Reason)).FirstOrDefault(d => d is not null);
    /// <summary>
    /// The dialog is queued with BeginInvoke instead of shown inline, so the calling operation
    /// finishes before the modal window blocks the thread.
    /// </summary>
    private void ShowPrivilegeRefusal(IEnumerable<MicrophoneMemberResult> results)
    {
        if (PrivilegeRefusalDetails(results) is not { } details) return;
        // Test hook: the automated suite must never block on a modal window.
        if (PrivilegeRefusalShownForTests is { } hook) { hook(details); return; }
        _ = dispatcher.BeginInvoke(() => ShowPrivilegeRefusalDialog(details));
    }
    internal static void ShowPrivilegeRefusalDialog(string details)
    {
        // The main window is used as the dialog owner only while it is visible.
        var owner = System.Windows.Application.Current?.MainWindow;
        StudioDiagnosticDialog.Show(new LocalizedMessage("Microphones.PrivilegesUnavailable.Title"),
            new LocalizedMessage("Microphones.PrivilegesUnavailable.Explanation"), details,
            owner is not null && owner.IsVisible ? owner : null);
    }
    /// <summary>
    /// Declined and cancelled results are never retained. A blocked or refused result is stored
    /// under its endpoint and operation pair, replacing any earlier entry for that pair.
    /// </summary>
    private void RetainOperationIssue(MicrophoneMemberResult result, bool declined = false)
    {
        if (declined || result.Outcome == "Cancelled") return;
        var pair = (result.Endpoint, result.Operation);
        // Retain blocked/refused outcomes until a compatible published Engine observation
        // proves that exact member's completion contract.
        var blockedOrRefused = result.UseActivated is false || result.Structural?.Usable is false ||
            result.Outcome is "Failed" or "Rejected" or "Deferred" or "Refused" or "Refused / unconfirmed" or "Uncertain" or "StoppedAfterFailure" ||
            (result.Operation is "Try Sample" or "TrySample" && !SampleDeviceUnavailable(result) &&
             (result.Outcome is "Unavailable" or "NotAdmitted" || result.Outcome == "NotReady" && !result.SampleHasNoConsumer));
        if (blockedOrRefused)
        {
            // With no observation yet, revision -1 is recorded, so any later current observation
            // at revision 0 or above can clear the entry.
            operationIssues[pair] = (result, latest.GetValueOrDefault(result.Endpoint)?.Revision ?? -1);
            return;
        }
        // A completed result, or a sample outcome showing no device or no consumer, clears an
        // existing entry for the same pair without waiting for an observation.
        var completed = result.IntegrationSucceeded || result.Structural?.DirectEffect == true && result.Structural.Usable ||
            result.Outcome is "Confirmed by adapter" or "Completed" or "Sent";
        var sample = SampleDeviceUnavailable(result) ||
            (result.Operation is "Try Sample" or "TrySample" && (result.Outcome == "NotCaptured" ||
                result.Outcome == "NotReady" && result.SampleHasNoConsumer));
        if ((completed || sample) && operationIssues.ContainsKey(pair)) operationIssues.Remove(pair);
    }
    public Task ExecuteAsync(MicrophoneAction action)
    {
        dispatcher.VerifyAccess();
        // Silently returns a completed task when disposed, disconnected, or while structural or
        // sample work is running. Integrate and Forget also require CanIntegrate and CanForget.
        if (disposed || provider is null || structuralPending || samplePending) return Task.CompletedTask;
        if (action == MicrophoneAction.Integrate && !CanIntegrate || action == MicrophoneAction.Forget && !CanForget) return Task.CompletedTask;
        // Targets are captured now, so later selection changes do not alter this operation.
        var targets = Rows.Where(r => r.Selected).Select(r => r.Endpoint).ToArray();
        if (targets.Length == 0 || targets.Any(usePending.Contains)) return Task.CompletedTask;
        OperationTargets = System.Array.AsReadOnly(targets); OperationId = Guid.NewGuid(); Results = [];
        // Per-operation review state is cleared before the provider can call ReviewAsync for this
        // run.
        Review = null; operationFailure = null; declinedReviews.Clear(); acceptedRemoves.Clear(); interruptedRemoveAttribution.Clear(); structuralPending = true;
        SetStatus(IssueCopy.Text("Microphones.Status.PreparingChanges", "Preparing changes for the selected microphones…")); Notify();
        return Track(async () =>
        {
            try
            {
                // The provider runs on the thread pool and receives ReviewAsync as its consent
                // callback, together with the closing token.
                var result = await Task.Run(() => provider.ExecuteAsync(action, targets, ReviewAsync, closing.Token));
                Results = [.. result.Members];
                SetStatus(IssueCopy.Text("Microphones.Status.OperationFinished", "The microphone operation finished. Check each microphone's result and current setup."));
                // Results for declined endpoints are passed as declined, so they are not retained
                // as failures.
                foreach (var item in Results) RetainOperationIssue(item, declinedReviews.Contains(item.Endpoint));
                ShowPrivilegeRefusal(Results);
                // A Remove or Forget becomes an expected removal only if it has direct effect and
                // is usable, matches an accepted review triple, and was not interrupted. It is
                // then reconciled immediately against the latest observed state.
                foreach (var item in Results)
                    if (item.Structural is { Action: MicrophoneAction.Remove or MicrophoneAction.Forget, DirectEffect: true, Usable: true } validated && acceptedRemoves.Contains((validated.ReviewId, item.Endpoint, validated.OperationId)) && !interruptedRemoveAttribution.Contains(item.Endpoint))
                    {
                        expectedRemovals[item.Endpoint] = validated;
                        if (latest.TryGetValue(item.Endpoint, out var observed)) ReconcileExpectedRemoval(observed);
                    }
            }
            finally { structuralPending = false; }
        }, targets, action.ToString());
    }
    /// <summary>
    /// Provider threads call this. The call re-enters on the dispatcher, and the double await
    /// unwraps the nested task. While disposed, or while another review is open, it answers with an
    /// all-false consent.
    /// </summary>
    private async Task<MicrophoneReviewConsent> ReviewAsync(MicrophoneReview value, CancellationToken cancellation)
    {
        if (!dispatcher.CheckAccess())
            return await await dispatcher.InvokeAsync(() => ReviewAsync(value, cancellation)).Task;
        if (disposed || consent is not null) return new(false, false, false, false);
        // List-valued members are copied into new collections before the review is stored and
        // shown.
        var review = value with {
        Members = [.. value.Members.Select(m => NorreVio.Core.Contracts.MicrophoneReviewPresentation.Carry(m, m with { DisplacedProviders = [.. m.DisplacedProviders] }))],
        SelectedEndpoints = [.. value.SelectedEndpoints],
        UnchangedEndpoints = [.. value.UnchangedEndpoints],
        NonExecutingMembers = [.. value.NonExecutingMembers] };
        // The reviewed set is SelectedEndpoints when it is non-empty. Otherwise it is the distinct
        // union of member, unchanged and non-executing endpoints.
        var reviewed = review.SelectedEndpoints.Count == 0
            ? review.Members.Select(m => m.Endpoint).Concat(review.UnchangedEndpoints).Concat(review.NonExecutingMembers.Select(m => m.Endpoint)).Distinct(StringComparer.Ordinal).ToArray()
            : review.SelectedEndpoints.ToArray();
        // Refuses reviews with duplicate endpoints, endpoints outside the targets, missing
        // targets, or members outside the targets. Example: with targets {A, B}, a review
        // selecting only {A} is missing B and is refused.
        if (reviewed.Distinct(StringComparer.Ordinal).Count() != reviewed.Length ||
            reviewed.Except(OperationTargets, StringComparer.Ordinal).Any() ||
            OperationTargets.Except(reviewed, StringComparer.Ordinal).Any() ||
            review.Members.Any(m => !OperationTargets.Contains(m.Endpoint, StringComparer.Ordinal)))
        {
            // Full operation cancellation is the safe disposition: no permission was granted for
            // a mismatched or ambiguous members/targets boundary.
            SetStatus(IssueCopy.Text("Microphones.Status.ReviewMismatch", "The review did not match the selected microphones. No permission was given. Check your selection and try again."));
            Notify();
            return new(false, false, false, false);
        }
        Review = review;
        // Continuations run asynchronously, so ConfirmReview's TrySetResult does not resume the
        // provider inline on the dispatcher.
        var pending = consent = new TaskCompletionSource<MicrophoneReviewConsent>(TaskCreationOptions.RunContinuationsAsynchronously);
        SetStatus(IssueCopy.Text("Microphones.Status.ReviewPending", "Microphone changes need your review. No permission has been given yet."));
        Notify();
        // Cancellation answers the review as declined, so the awaiting provider call is not left
        // waiting.
        using var registration = cancellation.Register(() => pending.TrySetResult(new(false, false, false, false)));
        try
        {
            var answer = await pending.Task;
            if (!answer.Accepted) foreach (var member in review.Members) declinedReviews.Add(member.Endpoint);
            return answer;
        }
        finally { if (ReferenceEquals(consent, pending)) consent = null; if (!disposed) Notify(); }
    }
    /// <summary>
    /// Returns false and leaves the review open when the id is stale, no review is waiting, or an
    /// acceptance is blocked or lacks a required displacement, re-enable or resource retirement
    /// consent.
    /// </summary>
    public bool ConfirmReview(string exactReviewId, MicrophoneReviewConsent answer)
    {
        dispatcher.VerifyAccess();
        // A delayed answer from a prior/revised review cannot accept the current one.
        if (consent is null || Review is null || Review.Id != exactReviewId) return false;
        if (answer.Accepted && (ReviewBlock is not null || Review.RequiresDisplacementConsent && !answer.DisplacementAccepted ||
            Review.RequiresReenableConsent && !answer.ReenableAccepted ||
            Review.RequiresResourceRetirementConsent && !answer.ResourceRetirementAccepted)) return false;
        SetStatus(answer.Accepted ? IssueCopy.Text("Microphones.Status.Applying", "Applying the changes you approved…") : IssueCopy.Text("Microphones.Status.Cancelling", "Canceling the reviewed changes…"));
        // Accepted Remove and Forget members are recorded before the consent is released, so
        // results arriving afterwards can match them.
        if (answer.Accepted) foreach (var member in Review.Members.Where(m => m.Kind is "Remove" or "Forget")) acceptedRemoves.Add((Review.Id, member.Endpoint, member.Operation));
        return consent.TrySetResult(answer);
    }
    public Task SetUseAsync(string endpoint, bool requested)
    {
        dispatcher.VerifyAccess();
        var row = Rows.FirstOrDefault(r => r.Endpoint == endpoint);
        // Requires the row to allow Use changes and no structural work to be running. The Add
        // result rejects a second request for the same endpoint.
        if (disposed || provider is null || structuralPending || row?.CanSetUse != true || !usePending.Add(endpoint)) return Task.CompletedTask;
        operationFailure = null; OperationId = Guid.NewGuid(); SetStatus(IssueCopy.Text("Microphones.Status.ChangingUse", "Changing Use for " + row.Name + ". Wait for confirmation.", row.Name)); Notify();
        return Track(async () =>
        {
            try
            {
                var result = await Task.Run(() => provider.SetUseAsync(endpoint, requested, closing.Token));
                // Named "Use ON" or "Use OFF", matching the operation names that ObserveAsync uses
                // to clear retained failures.
                Results = [new(result.Endpoint, "Use " + (requested ? "ON" : "OFF"), result.Succeeded ? "Confirmed by adapter" : "Refused / unconfirmed", result.Reason, false, null)];
                RetainOperationIssue(Results[0]);
                SetStatus(result.Succeeded ? IssueCopy.Text("Microphones.Status.UseConfirmed", "The requested Use setting was confirmed. Review the current microphone state.") : IssueCopy.Text("Microphones.Status.UseUnconfirmed", "The requested Use setting was not confirmed. Review the microphone result before retrying."));
            }
            finally { usePending.Remove(endpoint); }
        }, [endpoint], "Use " + (requested ? "ON" : "OFF"));
    }
    public Task TrySampleAsync()
    {
        dispatcher.VerifyAccess();
        if (!CanTrySample) return Task.CompletedTask;
        samplePending = true;
        operationFailure = null;
        sampleEngineErrorText = null;
        // A placeholder result with a new Id becomes the current operation, so UserStatus shows
        // the sample lines.
        SampleResult = new(Guid.NewGuid(), Stopwatch.GetTimestamp(), 0, null, null, null);
        OperationId = SampleResult.Id;
        Results = [];
        // Sample targets are integrated rows with Use on, independent of the setup selection.
        var sampleTargets = Rows.Where(r => r.State.Integrated && r.Use).Select(r => r.Endpoint).ToArray();
        SetStatus(IssueCopy.Text("Microphones.Status.StartingSample", "Starting the microphone sample and local listening. The setup selection does not change which microphones use the sample."));
        Notify();
        return Track(async () =>
        {
            // The dispatch tick is taken before the provider call. Exceptions are converted into
            // error text here, so this task does not fault.
            var engineTask = Task.Run<(long Tick, MicrophoneSampleResult? Sample, PresentationText? Error)>(async () =>
            {
                var tick = Stopwatch.GetTimestamp();
                try { return (tick, provider is null ? null : await provider.TrySampleAsync(closing.Token), provider is null ? PresentationText.Text("Microphones.Sample.Engine.Unavailable", "Engine configuration is unavailable.") as PresentationText : null); }
                catch (Exception exception) when (exception is not OutOfMemoryException) { return (tick, (MicrophoneSampleResult?)null, PresentationText.Text("Microphones.Sample.Engine.Failed", "Engine sample failed or was interrupted: " + exception, exception.ToString())); }
            });
            // Exceptions from local listening surface in LocalCompletionAsync when it awaits this
            // task.
            var localTask = Task.Run(async () => listenSample is null ? null : await listenSample(closing.Token));
            try
            {
                // The Engine and local parts run concurrently. samplePending clears only after
                // both have finished.
                await Task.WhenAll(EngineCompletionAsync(), LocalCompletionAsync());
            }
            finally { samplePending = false; }

            async Task EngineCompletionAsync()
            {
                var result = await engineTask;
                Results = [.. result.Sample?.Members ?? []];
                // A current published Engine observation proves completion; an incomplete member must
                // remain a distinct product failure until that happens.
                foreach (var m in Results) RetainOperationIssue(m);
                // On an Engine error, each sample target gets a failed Try Sample issue. With no
                // targets, a single issue is recorded under an empty endpoint.
                if (result.Error is not null)
                    foreach (var target in sampleTargets.DefaultIfEmpty(""))
                        RetainOperationIssue(new(target, "Try Sample", "Failed", result.Error.Canonical, false, null));
                sampleEngineErrorText = result.Error;
                // Both completions update SampleResult with a with-expression on its latest value,
                // so neither discards the other's fields.
                SampleResult = SampleResult! with { EngineDispatchTick = result.Tick, Engine = result.Sample, EngineError = result.Error?.Canonical };
                SampleStatus();
            }

            async Task LocalCompletionAsync()
            {
                try
                {
                    var result = await localTask;
                    SampleResult = SampleResult! with { Local = result };
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    // A local failure is stored as a listening result with an empty id and the
                    // failure text as its detail.
                    SampleResult = SampleResult! with { Local = SamplePresentation.Attach(new SampleListeningResult(Guid.Empty, null, null, "Local listening failed: " + exception, 0, 0, Stopwatch.GetTimestamp()), PresentationText.Text("Microphones.Sample.Local.Failed", "Local listening failed: " + exception, exception.ToString())) };
                }
                SampleStatus();
            }
        }, targets: null, operationName: null);
    }
    /// <summary>
    /// Writes the raw status through the Status setter, then replaces the display with a localized
    /// aggregate. Missing parts show as pending, or as unavailable when there is no listener.
    /// </summary>
    private void SampleStatus()
    {
        var sample = SampleResult!;
        Status = "Engine: " + (sample.EngineError ?? sample.Engine?.Summary ?? "pending") + "\nLocal listening: " + (sample.Local?.Detail ?? (listenSample is null ? "unavailable" : "pending"));
        var engine = sampleEngineErrorText ?? (sample.EngineError is not null ? PresentationText.Raw(sample.EngineError) : sample.Engine is not null ? SamplePresentation.For(sample.Engine) : PresentationText.Text("Microphones.Sample.Pending", "pending"));
        var local = sample.Local is not null ? SamplePresentation.For(sample.Local) : listenSample is null ? PresentationText.Text("Microphones.Sample.Unavailable", "unavailable") : PresentationText.Text("Microphones.Sample.Pending", "pending");
        statusDisplay = new PresentationTextDisplay(PresentationText.Text("Microphones.Sample.Aggregate", status, engine, local));
        if (!disposed) Notify();
    }
    /// <summary>
    /// Registers the task in work and LastOperation before it can complete. Its removal from work
    /// is queued back to the dispatcher once it finishes.
    /// </summary>
    private Task Track(Func<Task> operation, string[]? targets = null, string? operationName = null)
    {
        var task = RunAsync();
        work.Add(task);
        LastOperation = task;
        _ = task.ContinueWith(_ => { if (!dispatcher.HasShutdownStarted) dispatcher.BeginInvoke(() => work.Remove(task)); }, TaskScheduler.Default);
        return task;

        async Task RunAsync()
        {
            try
            {
                try
                {
                    await operation();
                }
                catch (OperationCanceledException) { SetStatus(IssueCopy.Text("Microphones.Status.Interrupted", "The operation was canceled or interrupted. Use Check again before retrying; some changes may already have completed.")); }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    // An attributable operation fails only its own microphones; no whole-row error.
                    var failure = exception.ToString();
                    SetStatus(IssueCopy.Text("Microphones.Status.OperationException", "Engine operation failed or is unresolved: " + exception, failure));
                    // Named operations attribute a failure to each target as a retained issue. The
                    // sample passes no name, so its failure goes to operationFailure instead.
                    if (operationName is not null)
                        foreach (var endpoint in targets ?? [])
                            RetainOperationIssue(new(endpoint, operationName, "Failed", failure, false, null));
                    else operationFailure = failure;
                }
            }
            finally
            {
                // Every tracked operation ends with a fresh observation and notification unless
                // the view was disposed.
                if (!disposed) { await ObserveAsync(); Notify(); }
            }
        }
    }
    /// <summary>
    /// Disposal order matters. Unsubscribing stops new observations, answering any open review
    /// releases a waiting provider call, and cancellation stops work. The token source is disposed
    /// only after the tracked tasks and the last observation have finished.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        dispatcher.VerifyAccess();
        if (disposed) return;
        disposed = true;
        if (provider is not null) provider.Changed -= Published;
        consent?.TrySetResult(new(false, false, false, false));
        closing.Cancel();
        await Task.WhenAll([.. work]);
        await LastObservation;
        closing.Dispose();
    }
    /// <summary>
    /// Stores the canonical text for Status and the localized display for UserStatusDisplay.
    /// </summary>
    private void SetStatus(IssueCopy copy) { status = copy.Canonical; statusDisplay = copy.Display; }
    private bool disposed, structuralPending, samplePending, productReviewEnabled;
    private string? connectionDiagnostic, observationFailure, operationFailure;
    private TaskCompletionSource<MicrophoneReviewConsent>? consent;
    /// <summary>
    /// observationSequence counts started observations. acceptedObservation is the highest sequence
    /// whose snapshot was applied.
    /// </summary>
    private long observationSequence, acceptedObservation;
}
