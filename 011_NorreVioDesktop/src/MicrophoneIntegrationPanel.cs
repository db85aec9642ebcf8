/*
 * Mirrors a microphone configuration service into a list of rows and drives its Integrate, Remove,
 * Use, reference-sample and Recovery operations from WPF controls. Project rebuilds the rows from
 * the service's Snapshot. It runs on the dispatcher for each Changed event and again after every
 * tracked operation. Structural actions pass ReviewAsync as a callback, so the service waits on a
 * TaskCompletionSource until the user confirms or cancels. Each operation is started through
 * Track, so Attach can refuse to swap sessions mid-operation and JoinAsync can cancel and await
 * them all.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using NorreVio.Core.Contracts;

namespace NorreVio.Desktop;

public partial class MicrophoneIntegrationPanel : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Null means no service is connected; ConfigurationStatus reports that case and the action
    /// handlers return early.
    /// </summary>
    private NorreVio.Core.Contracts.IMicrophoneConfiguration? configuration;
    /// <summary>
    /// The subscribed handler is kept so that Attach and JoinAsync can unsubscribe exactly the
    /// delegate that was added.
    /// </summary>
    private Action? changed;

    /// <summary>
    /// Non-null only while a review is waiting for the user's decision; ReviewPending is derived
    /// from it.
    /// </summary>
    private TaskCompletionSource<MicrophoneReviewConsent>? reviewCompletion;
    private MicrophoneReview? review;
    private bool structuralPending;
    private bool samplePending;
    /// <summary>
    /// Set by JoinAsync and cleared by Attach; while set, Project does nothing and CanIntegrate,
    /// CanRemove, CanTrySample and CanRecover are all false.
    /// </summary>
    private bool retired;
    /// <summary>
    /// Its token is passed to every service call; JoinAsync cancels it and Attach replaces it.
    /// </summary>
    private CancellationTokenSource closing = new();
    /// <summary>
    /// Tasks started by Track that are not yet removed; removal happens on the dispatcher after
    /// each task completes.
    /// </summary>
    private readonly HashSet<Task> operations = [];
    /// <summary>
    /// Endpoints with a SetUseAsync call in flight; Project uses it to mark those rows pending.
    /// </summary>
    private readonly HashSet<string> pendingUse = new(StringComparer.Ordinal);
    private string feedback = "";
    private string endpointDetails = "Choose a row to inspect its exact Engine publication and available management information.";

    public ObservableCollection<MicrophoneRow> Rows { get; } = [];
    public Task LastOperation { get; private set; } = Task.CompletedTask;
    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? ConfigurationChanged;

    public bool IsEmpty => Rows.Count == 0;
    /// <summary>
    /// Rows that are Integrated with Use on; only these receive the reference sample.
    /// </summary>
    public bool HasCandidates => Rows.Any(r => r.State.Integrated && r.State.Use);
    // Configured means Integration and the requested Use preference are in effect.
    public bool HasConfiguredCandidate => Rows.Any(r => r.State.Integrated && r.State.Use && r.State.Current && r.State.StructuralReady);
    /// <summary>
    /// Enabled only if at least one selected row is allowed to integrate and its disposition is not
    /// "Unchanged".
    /// </summary>
    public bool CanIntegrate => !retired && !structuralPending && Rows.Any(r => r.Selected) && Rows.Where(r => r.Selected).Any(r => r.State.Integrate.Allowed && r.State.IntegrationDisposition != "Unchanged");
    public bool CanRemove => !retired && !structuralPending && Rows.Any(r => r.Selected) && Rows.Where(r => r.Selected).Any(r => r.State.Remove.Allowed);
    public bool CanTrySample => !retired && !samplePending && !structuralPending && HasCandidates;
    public string SelectionSummary => $"{Rows.Count(r => r.Selected)} selected · {Rows.Count(r => r.State.Integrated && r.State.Use)} with Use on";
    public string ConfigurationStatus => configuration is null ? "Microphone configuration is not connected. Profile editing and local Preview remain available." : HasConfiguredCandidate ? "Use is a participation preference. Availability and delivery are determined by the engine when audio starts." : "Microphone configuration is incomplete. Integrate an available microphone and turn Use on to enable transmission.";
    public string Feedback => feedback;
    public string EndpointDetails => endpointDetails;
    public bool ReviewPending => reviewCompletion is not null;
    public bool NeedsDisplacement => review?.RequiresDisplacementConsent == true;
    public bool NeedsReenable => review?.RequiresReenableConsent == true;
    public bool NeedsResourceRetirement => review?.RequiresResourceRetirementConsent == true;
    /// <summary>
    /// Each consent checkbox is required only when the current review asks for it, and any blocked
    /// reason disables confirmation.
    /// </summary>
    public bool CanConfirm => ReviewPending
        && review?.ExecutionBlockedReason is null
        && (!NeedsDisplacement || DisplacementConsent.IsChecked == true)
        && (!NeedsReenable || RecoveryReenableConsent.IsChecked == true)
        && (!NeedsResourceRetirement || RecoveryResourceConsent.IsChecked == true);
    /// <summary>
    /// Puts the blocked reason first, then one block per member, then the unchanged and
    /// non-executing sections, each only when non-empty.
    /// </summary>
    public string ReviewText => review is null ? "" : ((review.ExecutionBlockedReason is null) ? "" : $"Cannot execute: {review.ExecutionBlockedReason}\n\n") + string.Join("\n\n", review.Members.Select(m => $"{m.Name} — {m.Kind}\n{m.Endpoint}\n{m.Change}\nPreserve: {m.Preservation}\nResources: {m.Resources}\nActivation: {m.Activation}\nRestoration: {m.Restoration}\nDisplacement: {m.Displacement}\nRecovery: {m.RecoveryConsequence}")) + (review.UnchangedEndpoints.Count == 0 ? "" : "\n\nUnchanged (Use preserved):\n" + string.Join("\n", review.UnchangedEndpoints)) + (review.NonExecutingMembers.Count == 0 ? "" : "\n\nOther selected members:\n" + string.Join("\n", review.NonExecutingMembers.Select(m => $"{m.Endpoint}: {m.Outcome} — {m.Reason}")));
    private MicrophoneRow? DetailedRow => DeviceTable.SelectedItem as MicrophoneRow;
    /// <summary>
    /// False when no row is selected or the recovery value is null, empty or "None".
    /// </summary>
    public bool HasRecovery => DetailedRow?.State.Recovery is not (null or "" or "None");
    public bool CanRecover => !retired && !structuralPending && (DetailedRow?.State.Recover.Allowed == true);
    public bool SelectedRecoveryReenable => DetailedRow?.State.RecoveryRequiresReenable == true;
    public bool SelectedRecoveryResources => DetailedRow?.State.RecoveryRequiresResourceRetirement == true;

    public MicrophoneIntegrationPanel()
    {
        InitializeComponent();
        // Bindings in the markup read this panel's own properties.
        DataContext = this;
    }

    internal void Attach(NorreVio.Core.Contracts.IMicrophoneConfiguration? value)
    {
        // Swapping sessions while an operation runs would leave it reporting into the new session,
        // so it throws instead.
        if (operations.Any(t => !t.IsCompleted)) throw new InvalidOperationException("Microphone operations must finish before changing the session.");
        if (configuration is not null && changed is not null) configuration.Changed -= changed;
        // A fresh source is needed because JoinAsync may have cancelled the old one.
        closing.Dispose(); closing = new();
        retired = false; feedback = ""; configuration = value; Rows.Clear();
        if (value is not null)
        {
            // Changed may fire on any thread, so projection is marshalled to the dispatcher; the
            // reference check drops late events from a configuration that was since replaced.
            changed = () => Dispatcher.BeginInvoke(() => { if (!retired && ReferenceEquals(configuration, value)) Project(); });
            value.Changed += changed;
        }
        // With a null value the snapshot is empty, so this just raises notifications and
        // ConfigurationChanged for the cleared state.
        Project();
    }

    private void Project()
    {
        if (retired) return;
        try
        {
            var states = configuration?.Snapshot() ?? [];
            // A selected row stays listed even after the engine stops publishing it as visible, so
            // the selection does not vanish under the user.
            foreach (var state in states.Where(s => s.Visible || s.RequiresManagement || Rows.Any(r => r.State.Endpoint == s.Endpoint && r.Selected)))
            {
                var row = Rows.FirstOrDefault(r => r.State.Endpoint == state.Endpoint);
                if (row is null) { row = new(state, SelectionChanged); Rows.Add(row); }
                else if (state.Revision >= row.State.Revision) row.Update(state);
                row.SetPending(structuralPending, pendingUse.Contains(state.Endpoint));
            }
            // ToArray copies the matches first because Rows is modified inside the loop; selected
            // rows are never removed here.
            foreach (var row in Rows.Where(r => !r.Selected && !states.Any(s => s.Endpoint == r.State.Endpoint && (s.Visible || s.RequiresManagement))).ToArray()) Rows.Remove(row);
            // Refreshes the details text so it reflects the newly projected state.
            if (DeviceTable.SelectedItem is MicrophoneRow selected) ShowDetails(selected);
        }
        catch (Exception error) { feedback = $"Microphone publication unavailable: {error.Message}"; }
        // Notifications are raised even when the snapshot failed, so the error feedback appears.
        ChangedAll();
        ConfigurationChanged?.Invoke();
    }

    private void SelectionChanged() => ChangedAll();
    /// <summary>
    /// A null property name makes WPF refresh every binding on this object.
    /// </summary>
    private void ChangedAll() => PropertyChanged?.Invoke(this, new(null));

    private void Track(Func<Task> work)
    {
        // Run executes synchronously up to its first await, so it has started before it is
        // recorded.
        var task = Run();
        LastOperation = task;
        operations.Add(task);
        // The continuation runs on the thread pool, but the set is only touched on the dispatcher
        // because HashSet is not thread-safe.
        task.ContinueWith(_ => Dispatcher.BeginInvoke(() => operations.Remove(task)), TaskScheduler.Default);
        async Task Run()
        {
            // Failures and cancellation become feedback text rather than escaping, and the finally
            // block re-projects so rows show the engine's current state.
            try { await work(); }
            catch (OperationCanceledException) { feedback = "Operation cancelled. Current Engine state is shown."; }
            catch (Exception error) { feedback = $"Microphone operation failed: {error.Message}"; }
            finally { if (!retired) Project(); }
        }
    }

    /// <summary>
    /// The guard is rechecked here so a click that arrives after the state changed does nothing.
    /// </summary>
    private void Integrate_Click(object sender, RoutedEventArgs e) { if (CanIntegrate) BeginStructural(MicrophoneAction.Integrate); }
    private void Remove_Click(object sender, RoutedEventArgs e) { if (CanRemove) BeginStructural(MicrophoneAction.Remove); }

    private void BeginStructural(MicrophoneAction action)
    {
        // The service and endpoint list are captured now, so later selection changes do not alter
        // this request.
        var service = configuration; var targets = Rows.Where(r => r.Selected).Select(r => r.State.Endpoint).ToArray();
        if (targets.Length == 0) return;
        // Projecting before the work starts shows the rows as pending and disables the structural
        // buttons at once.
        structuralPending = true; feedback = "Preparing the exact selected microphones for review…"; Project();
        Track(async () =>
        {
            try
            {
                // ReviewAsync is the service's way to pause for user consent before making any
                // change.
                var result = await service!.ExecuteAsync(action, targets, ReviewAsync, closing.Token);
                // The extra note appears only when UseActivated is explicitly false, not when it
                // is null.
                feedback = string.Join("\n", result.Members.Select(m => $"{EndpointName(m.Endpoint)}: {m.Operation} — {m.Outcome}. {m.Reason}{(m.IntegrationSucceeded && m.UseActivated == false ? " Integration succeeded; Use activation did not succeed." : "")}"));
            }
            finally { structuralPending = false; }
        });
    }

    private async Task<MicrophoneReviewConsent> ReviewAsync(MicrophoneReview value, CancellationToken cancellation)
    {
        // When called off the UI thread it re-enters on the dispatcher; the double await unwraps
        // the Task<Task<T>> that InvokeAsync returns.
        if (!Dispatcher.CheckAccess()) return await await Dispatcher.InvokeAsync(() => ReviewAsync(value, cancellation)).Task;
        // Consent checkboxes are cleared so a previous review's consent never carries over.
        review = value; DisplacementConsent.IsChecked = RecoveryReenableConsent.IsChecked = RecoveryResourceConsent.IsChecked = false;
        // Asynchronous continuations keep the service from resuming inline inside the confirm or
        // cancel click handler.
        TaskCompletionSource<MicrophoneReviewConsent> pending = reviewCompletion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Cancellation resolves the review as a decline with all flags false; the registration is
        // disposed when the method returns.
        using var _ = cancellation.Register(() => pending.TrySetResult(new(false, false, false, false)));
        try
        {
            feedback = "Review the exact changes below. No structural change occurs before confirmation.";
            ChangedAll();
            // Loaded priority defers the scroll until layout has shown the review controls.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => ConfirmReviewButton.BringIntoView());
            return await pending.Task;
        }
        finally { reviewCompletion = null; review = null; ChangedAll(); }
    }

    private void ConfirmReview_Click(object sender, RoutedEventArgs e)
    {
        if (!CanConfirm) return;
        feedback = "Executing reviewed changes. If Windows requests consent, approve only the reviewed scope. Waiting for each Engine result…";
        // The decision holds the confirm flag, then the displacement, re-enable and
        // resource-retirement consents.
        reviewCompletion?.TrySetResult(new(true, DisplacementConsent.IsChecked == true, RecoveryReenableConsent.IsChecked == true, RecoveryResourceConsent.IsChecked == true));
        ChangedAll();
    }

    /// <summary>
    /// Cancelling gives the same all-false answer as token cancellation.
    /// </summary>
    private void CancelReview_Click(object sender, RoutedEventArgs e) => reviewCompletion?.TrySetResult(new(false, false, false, false));
    private void DisplacementConsent_Click(object sender, RoutedEventArgs e) => ChangedAll();

    private void Use_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { DataContext: MicrophoneRow row } check) return;
        var requested = check.IsChecked == true;
        // The requested value is read first, then the checkbox is reset to its bound value so it
        // shows engine state until the engine confirms the change.
        check.GetBindingExpression(ToggleButton.IsCheckedProperty)?.UpdateTarget();
        if (!row.CanSetUse || configuration is null) return;
        var endpoint = row.State.Endpoint; var service = configuration;
        // Adding to pendingUse before Project marks this row pending straight away.
        pendingUse.Add(endpoint); row.Message = "Changing Use…"; Project();
        Track(async () =>
        {
            try { var result = await service.SetUseAsync(endpoint, requested, closing.Token); row.Message = result.Succeeded ? "Use updated by Engine." : $"Use did not change: {result.Reason}"; feedback = $"{EndpointName(endpoint)}: {row.Message}"; }
            finally { pendingUse.Remove(endpoint); }
        });
    }

    private void TrySample_Click(object sender, RoutedEventArgs e)
    {
        // samplePending disables further sample requests until this one finishes.
        if (!CanTrySample || configuration is null) return; var service = configuration; samplePending = true; feedback = "Sending the reference sample to Integrated microphones with Use on…"; Project();
        Track(async () =>
        {
            try
            {
                var result = await service.TrySampleAsync(closing.Token);
                feedback = $"{result.Summary}\n" + string.Join("\n", result.Members.Select(m => $"{EndpointName(m.Endpoint)}: {m.Outcome}. {m.Reason}"));
            }
            finally { samplePending = false; }
        });
    }

    /// <summary>
    /// Falls back to the raw endpoint string when no row matches.
    /// </summary>
    private string EndpointName(string endpoint) => Rows.FirstOrDefault(r => r.State.Endpoint == endpoint)?.State.Name ?? endpoint;

    private void DeviceTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Recovery preparation choices are reset on every selection change so they never apply to
        // a different row.
        PrepareRecoveryReenable.IsChecked = PrepareRecoveryResource.IsChecked = false;
        if (DeviceTable.SelectedItem is MicrophoneRow row) ShowDetails(row);
        ChangedAll();
    }

    private void ReviewRecovery_Click(object sender, RoutedEventArgs e)
    {
        // DetailedRow is read once here so the endpoint and row stay consistent.
        if (!CanRecover || configuration is null || DetailedRow is not MicrophoneRow row) return;
        var service = configuration; var endpoint = row.State.Endpoint; var reenable = PrepareRecoveryReenable.IsChecked == true; var resources = PrepareRecoveryResource.IsChecked == true;
        structuralPending = true; feedback = "Preparing the exact Engine Recovery continuation…"; Project();
        Track(async () =>
        {
            // Recovery also goes through ReviewAsync, so nothing changes before the user confirms.
            try { var result = await service.RecoverAsync(endpoint, reenable, resources, ReviewAsync, closing.Token); feedback = $"{EndpointName(endpoint)}: Recovery — {result.Outcome}. {result.Reason}"; }
            finally { structuralPending = false; }
        });
    }

    /// <summary>
    /// When no configuration is connected, the recovery part is empty.
    /// </summary>
    private void ShowDetails(MicrophoneRow row) => endpointDetails = $"{row.State.Details}\n\n{configuration?.RecoveryDetails(row.State.Endpoint)}";

    internal async Task JoinAsync()
    {
        // Repeated calls return immediately, so retiring happens only once.
        if (retired) return;
        retired = true;
        if (configuration is not null && changed is not null) configuration.Changed -= changed;
        // An open review is declined so the service awaiting it can finish.
        reviewCompletion?.TrySetResult(new(false, false, false, false));
        closing.Cancel();
        ChangedAll();
        // ToArray snapshots the set because completions remove tasks from it on the dispatcher.
        await Task.WhenAll(operations.ToArray());
    }
}
