/*
 * Runs a WPF window where a tester writes a report, checks the exact serialized bytes, sends it
 * through StudioReportDelivery, or picks up an interrupted submission from the delivery store. A
 * report has a classification, a description, reproduction steps, a contact and up to eight
 * attachments. Any edit calls Invalidate, which drops the composed report, the reviewed bytes and
 * the submission, so the next review or send rebuilds them in ComposeAsync. Long operations all
 * follow one pattern: SetBusy(true), a CancellationTokenSource linked to the window lifetime
 * stored in operation, and a finally block that disposes it and calls SetBusy(false). The current
 * task is kept in activeTask so the Closed handler can await it before disposing anything. The
 * flags busy, sent, unresolved and frozen decide which controls are enabled, and epoch counters
 * discard results from superseded asynchronous work.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using NorreVio.Core.Contracts;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;
using NorreVio.Overlay;
using NorreVio.Reporting.Client;
using NorreVio.Reporting.Contracts;
using Microsoft.Win32;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// A window owned by a Studio window. It closes itself when its owner is hidden or minimized. Its
/// static ReturnForegroundFromClosingOwner lets a closing owner hand the foreground back up its own
/// owner chain.
/// </summary>
internal sealed class StudioReportWindow : Window
{
    /// <summary>
    /// FullNotice compares this value with the protocol's notice version. On an exact match the
    /// window shows the private laboratory notice instead of the general privacy notice.
    /// </summary>
    private const string PrivateLaboratoryNoticeId = "f16-private-owner-lab-2026-10-v1";
    private readonly StudioShellViewModel model;
    /// <summary>
    /// Diagnostic capture taken once, at construction, from the owner window. ComposeAsync builds
    /// every new report from it, so environment data describes the moment the window opened, not
    /// the moment of sending.
    /// </summary>
    private readonly StudioBugReport snapshot;
    private readonly StudioReportDelivery delivery;
    private readonly ReportDeliveryConfiguration configuration;
    private readonly CommunityReportSubject defaultSubject;
    /// <summary>
    /// Client draft id that should be reopened after loading. ResumeSubjectDraftAsync matches it
    /// against the ClientDraftId of interrupted pending reports.
    /// </summary>
    private readonly Guid? resumeDraft;
    private readonly StudioCommunityReports communityReports;
    /// <summary>
    /// Community item being reported, or null for a report about the application itself.
    /// ApplySubject sets it, and recovery can replace it with a loaded report's subject.
    /// defaultSubject keeps the constructor's value, which NewDraft restores.
    /// </summary>
    private CommunityReportSubject? currentSubject;
    /// <summary>
    /// Cancelled in the Closed handler. Every operation token is linked to this source, so closing
    /// the window also cancels running work.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Prepared attachments owned by this window. Wherever the code drops one from this list it
    /// also disposes it: the remove button, NewDraft, ClearEditorContext, recovery, acceptance and
    /// Closed.
    /// </summary>
    private readonly List<StudioReportAttachment> attachments = [];
    /// <summary>
    /// Description and steps accept 6000 characters and contact accepts 254. A height of 0 makes
    /// contact a single-line box (see Input). The steps text goes into the report only when there
    /// is no community subject.
    /// </summary>
    private readonly TextBox description = Input("ReportDescription", 6000, 90), steps = Input("ReportReproduction", 6000, 65), contact = Input("ReportContact", 254, 0);
    private readonly Grid inputs = new();
    private readonly StackPanel attachmentList = new() { Orientation = Orientation.Horizontal };
    private readonly TextBlock attachmentSummary = new();
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly ProgressBar progress = new() { Height = 5, Minimum = 0, Maximum = 100, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 4) };
    private readonly TextBlock transfer = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Assigned in BuildLayout. The null! initializer only covers the time before that.
    /// </summary>
    private TextBlock sendNotice = null!;
    private readonly Button send = Button(T("Reporting.Send.Send"), "ReportSend"), cancel = Button(T("Reporting.Send.Cancel"), "ReportCancel"), review = Button(T("Reporting.Send.Review"), "ReportReview");
    /// <summary>
    /// Holds the invitation proof. ConnectAsync reads it and clears the box before the first await,
    /// and passes a blank value as null.
    /// </summary>
    private readonly PasswordBox invitation = new() { MaxLength = 43, Padding = new Thickness(10, 6, 10, 6) };
    /// <summary>
    /// One status line shared between the account window and connection updates. Each ShowAccount
    /// call reparents it into a fresh panel.
    /// </summary>
    private readonly TextBlock account = WithText(new TextBlock { TextWrapping = TextWrapping.Wrap }, T("Reporting.Send.ConnectBeforeReview"));
    /// <summary>
    /// Lists interrupted reports as PendingChoice items. The same instance is moved into each
    /// recovery window that ShowRecovery opens.
    /// </summary>
    private readonly ComboBox pending = new() { MinHeight = 32, MaxDropDownHeight = 220 };
    private readonly Button inspectPending = Button(T("Reporting.Send.InspectPending"), "ReportInspectPending"), discardPending = Button(T("Reporting.Send.DiscardPending"), "ReportDiscard"),
        removeExpired = Button(T("Reporting.Send.RemoveExpired"), "ReportRemoveExpired"), fresh = Button(T("Reporting.Send.New"), "ReportNew");
    private Button addAttachments = null!;
    /// <summary>
    /// restoring stops Invalidate from firing while the code itself rewrites the fields. It also
    /// lets FillReasons list reasons before an area is chosen. frozen makes text, attachments,
    /// category and type cards read-only after a submission is loaded or accepted.
    /// </summary>
    private bool restoring, frozen;
    /// <summary>
    /// report is the composed model, reviewed holds its exact serialized bytes, and submission is
    /// the package that gets sent. Invalidate and ClearEditorContext clear all three together.
    /// ComposeAsync or recovery sets them together.
    /// </summary>
    private ReportSubmission? submission;
    private byte[]? reviewed;
    private BugReport? report;
    /// <summary>
    /// busy marks a running operation. sent switches the Send button to New. closed stops UI
    /// updates once the window has closed. closeWhenIdle holds a close that was requested while
    /// busy until SetBusy(false).
    /// </summary>
    private bool busy, sent, closed, closeWhenIdle;
    /// <summary>
    /// revision counts content changes. progressEpoch tags each send so progress callbacks from an
    /// earlier send are ignored.
    /// </summary>
    private int revision, progressEpoch;
    /// <summary>
    /// Linked token source of the running operation, or null when idle. The cancel button, Closing
    /// and Closed cancel it.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// Last started task. Closed awaits it before disposing attachments and delivery, so no task
    /// still uses them.
    /// </summary>
    private Task? activeTask;
    /// <summary>
    /// Inspection window currently open, if any. Invalidate closes it so a stale review never stays
    /// visible after an edit.
    /// </summary>
    private Window? inspector;
    /// <summary>
    /// Category list filled by FillReasons. Each item's Tag holds a ReportReason, which
    /// SelectedClassification reads.
    /// </summary>
    private readonly ComboBox category = new() { MinHeight = 36, MaxDropDownHeight = 300, HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly List<RadioButton> typeCards = [];
    private readonly TextBlock categoryHint = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock subjectLine = new() { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed };
    private Grid compositionBody = null!;
    private FrameworkElement stepsField = null!;
    private WrapPanel diagnosticGroups = null!;
    private TextBlock? diagnosticHint;
    private readonly TextBlock deviceSummary = new(), quotaSummary = new();
    private readonly Button accountAccess = Button("", "ReportAccountAccess"), recoveryAccess = Button("", "ReportRecoveryAccess");
    private Grid composition = null!, evidence = null!;
    private ScrollViewer bodyViewport = null!;
    /// <summary>
    /// Only one secondary window is tracked: privacy, account, recovery or my reports. Opening a
    /// new one closes the previous one first.
    /// </summary>
    private Window? secondary;
    /// <summary>
    /// selectedType is the tag of the checked type card (technical, suggestion or content).
    /// selectedArea is the listing or sounds tag chosen for a community subject, or null.
    /// </summary>
    private string? selectedType, selectedArea;
    /// <summary>
    /// Set while RefreshWhere syncs the area radio buttons. Their Checked events then return early
    /// in SelectArea instead of re-entering it.
    /// </summary>
    private bool updatingArea;
    private readonly StackPanel wherePanel = new() { Margin = new Thickness(0, 0, 0, 10), Visibility = Visibility.Collapsed };
    private readonly RadioButton whereListing = new() { GroupName = "ReportArea", Tag = "listing", Margin = new Thickness(0, 4, 0, 2) },
        whereSounds = new() { GroupName = "ReportArea", Tag = "sounds", Margin = new Thickness(0, 2, 0, 2) };
    private readonly TextBlock whereHint = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(22, 0, 0, 0) };
    /// <summary>
    /// Multiplier that F applies to font and card sizes. BuildLayout derives it from the owner's
    /// Studio.BodySize relative to 14 and never sets it below 1.
    /// </summary>
    private double reportTextScale = 1;
    private DeviceConnection connectionState = DeviceConnection.NoCredential;
    /// <summary>
    /// unresolved blocks new drafts, New and fresh reviews while an interrupted submission has no
    /// final state. Only a loaded submission can then be reviewed or sent.
    /// </summary>
    private bool hasCredential, unresolved;
    /// <summary>
    /// selectionEpoch lets a newer recovery or draft abandon results from an older recovery.
    /// supportUnreadEpoch keeps only the newest unread-count request's result.
    /// </summary>
    private int selectionEpoch, supportUnreadEpoch;
    /// <summary>
    /// Receipt of the report accepted in this window. It is cleared whenever the editor returns to
    /// a draft.
    /// </summary>
    private AcceptanceReceipt? acceptedReceipt;
    /// <summary>
    /// Full pending list from the last refresh, including reports that are not interrupted.
    /// Recovery, reconciliation and resume read this list rather than the combo's items.
    /// </summary>
    private IReadOnlyList<PendingReport> knownReports = [];
    private readonly Button retryConnection = Button(T("Reporting.Send.RetryConnection"), "ReportRetryConnection");
    private readonly Button submittedAccess = Button(T("Reporting.MyReports.Title"), "ReportSubmittedAccess");

    /// <summary>
    /// Returns a copy, so callers cannot alter the bytes the user reviewed. It is null until a
    /// review or send has composed the report, or recovery has loaded one.
    /// </summary>
    internal byte[]? ReviewedBytes => reviewed?.ToArray();

    /// <summary>
    /// Construction order matters. The snapshot is captured and the layout built before
    /// ApplySubject runs, because ApplySubject uses stepsField, compositionBody and the type cards
    /// that BuildLayout creates.
    /// </summary>
    internal StudioReportWindow(StudioShellViewModel model, Window owner, StudioReportDelivery? delivery = null,
        ReportDeliveryConfiguration? configuration = null, CommunityReportSubject? subject = null, Guid? resumeDraft = null,
        StudioCommunityReports? communityReports = null)
    {
        this.model = model;
        defaultSubject = currentSubject = subject;
        this.resumeDraft = resumeDraft;
        // Services that are not injected are created here: community records open at the report
        // profile root, delivery is constructed with a null argument, and configuration is loaded.
        this.communityReports = communityReports ?? StudioCommunityReports.Open(StudioReportProfile.RecordRoot);
        snapshot = model.CaptureBugReport(owner);
        this.delivery = delivery ?? new(null);
        this.configuration = configuration ?? ReportDeliveryConfiguration.Load();
        BuildLayout(owner);
        ApplySubject(defaultSubject);
        // Any edit to these boxes discards the composed report. Invalidate itself ignores the
        // changes made while restoring.
        foreach (var text in new[] { description, steps, contact })
            text.TextChanged += (_, _) => Invalidate();
        addAttachments.Click += async (_, _) =>
        {
            // Multiple selection is allowed. The filter's arguments are the combined pattern
            // followed by the per-kind patterns that the localized string places into its filter
            // entries.
            var picker = new OpenFileDialog
            {
                Title = T("Reporting.Send.PickAttachments").ToString(),
                Filter = T("Reporting.Send.AttachmentFilter", "*.png;*.jpg;*.jpeg;*.wav;*.cvo", "*.png;*.jpg;*.jpeg", "*.wav", "*.cvo").ToString(),
                Multiselect = true,
                CheckFileExists = true,
            };
            // Nothing happens if the dialog is dismissed.
            if (picker.ShowDialog(this) != true)
                return;
            // Stored so the Closed handler can await the preparation before disposing the
            // attachments it may still add.
            activeTask = AddAsync(picker.FileNames);
            await activeTask;
        };
        review.Click += async (_, _) =>
        {
            activeTask = ReviewAsync();
            await activeTask;
        };
        send.Click += async (_, _) =>
        {
            // After acceptance the button reads New, so a click starts a fresh draft instead of
            // sending again.
            if (sent)
            {
                NewDraft();
                return;
            }
            activeTask = SendAsync();
            await activeTask;
        };
        cancel.Click += (_, _) =>
        {
            // While busy the button only cancels. The operation's own finally block clears busy.
            // When idle the button closes the window.
            if (busy)
            {
                operation?.Cancel();
                SetText(status, T("Reporting.Send.Stopping"));
            }
            else
            {
                Close();
            }
        };
        // A close during an operation is postponed. It cancels the operation and sets
        // closeWhenIdle, and SetBusy(false) later queues the actual close.
        Closing += (_, e) =>
        {
            if (!busy)
                return;
            e.Cancel = true;
            closeWhenIdle = true;
            operation?.Cancel();
            SetText(status, T("Reporting.Send.StoppingClose"));
        };
        // Owners are reactivated only if the close goes ahead and this window really holds the
        // foreground. That keeps focus from moving to an unrelated application.
        Closing += (_, e) =>
        {
            if (!e.Cancel && IsActive && GetForegroundWindow() == new WindowInteropHelper(this).Handle)
                ActivateOwners(owner);
        };
        // Teardown order: mark closed so continuations stop touching the UI, cancel lifetime and
        // the operation, close the inspector and unhook the owner events. Then await the last
        // task, ignoring its exceptions, and only after that dispose attachments, delivery and the
        // lifetime source.
        Closed += async (_, _) =>
        {
            closed = true;
            lifetime.Cancel();
            operation?.Cancel();
            inspector?.Close();
            owner.IsVisibleChanged -= OwnerVisible;
            owner.StateChanged -= OwnerState;
            // The awaited task may still be adding or loading attachments. Waiting first means the
            // disposal loop below sees the final list.
            if (activeTask is { } active)
            {
                try
                {
                    await active;
                }
                catch (Exception e) when (e is not OutOfMemoryException) { }
            }
            foreach (var attachment in attachments)
                attachment.Dispose();
            attachments.Clear();
            this.delivery.Dispose();
            lifetime.Dispose();
        };
        // These handlers close the report window when its owner is hidden or minimized. Closed
        // removes them again.
        owner.IsVisibleChanged += OwnerVisible;
        owner.StateChanged += OwnerState;
        KeyDown += (_, e) =>
        {
            // Escape closes the window only when it is idle. During an operation the cancel button
            // is the way to stop.
            if (e.Key != Key.Escape || busy)
                return;
            Close();
            e.Handled = true;
        };
        // Initialization refreshes pending reports and connects when a stored credential exists. A
        // requested draft is resumed only after that, because resuming relies on knownReports.
        // Focus then goes to the first type card for an application report, or to the category
        // list when a subject is set.
        Loaded += async (_, _) =>
        {
            activeTask = InitializeReportingAsync();
            await activeTask;
            if (!closed && resumeDraft != null)
            {
                activeTask = ResumeSubjectDraftAsync();
                await activeTask;
            }
            if (!closed)
                (currentSubject == null ? (UIElement)typeCards[0] : category).Focus();
        };

        // Without an endpoint the status shows the configuration's explanation, and UpdateActions
        // keeps Send disabled.
        SetText(status, this.configuration.Endpoint == null ? ReportingText.Display(this.configuration, this.configuration.Explanation) : T("Reporting.Send.DescribeStart"));
        RefreshAttachments();
        UpdateActions();
    }

    /// <summary>
    /// Collects this owner and its ancestors, then activates them from the outermost ancestor down,
    /// so the direct owner ends up in front. If any window in the chain is hidden, disabled or
    /// minimized, nothing is activated at all.
    /// </summary>
    private static void ActivateOwners(Window owner)
    {
        var chain = new Stack<Window>();
        for (Window? item = owner; item != null; item = item.Owner)
        {
            if (!item.IsVisible || !item.IsEnabled || item.WindowState == WindowState.Minimized)
                return;
            // A stack reverses the upward walk. The last window pushed, the top-level ancestor, is
            // the first one activated.
            chain.Push(item);
        }
        foreach (var item in chain)
            item.Activate();
    }

    /// <summary>
    /// Win32 call used to check which top-level window actually holds the foreground.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    /// <summary>
    /// Called for an owner that is closing. If that owner is the foreground window, or the
    /// foreground window's owner chain contains a report window owned by it, the closing owner's
    /// own owner chain is activated. In those cases closingOwner.Owner must not be null.
    /// </summary>
    internal static void ReturnForegroundFromClosingOwner(Window closingOwner)
    {
        var foreground = GetForegroundWindow();
        // Finds the application's WPF window whose handle matches the foreground handle. The
        // result is null when the foreground belongs to another process.
        var front = Application.Current.Windows.Cast<Window>().FirstOrDefault(candidate => new WindowInteropHelper(candidate).Handle == foreground);
        if (front == closingOwner)
        {
            ActivateOwners(closingOwner.Owner!);
            return;
        }
        for (Window? item = front; item != null; item = item.Owner)
        {
            if (item is not StudioReportWindow || item.Owner != closingOwner)
                continue;
            ActivateOwners(closingOwner.Owner!);
            return;
        }
    }

    /// <summary>
    /// Reloads the pending list into knownReports and shows only interrupted reports in the combo.
    /// The selection is kept by id, falling back to the current submission's local id and then to
    /// the first entry. On failure only the status changes and knownReports keeps its old value.
    /// </summary>
    private async Task RefreshPendingAsync()
    {
        try
        {
            var reports = await delivery.PendingAsync();
            if (closed)
                return;
            var selected = (pending.SelectedItem as PendingChoice)?.Id ?? submission?.LocalId;
            knownReports = reports;
            // Each label shows the client draft id, or the local id in "D" form, then the state,
            // then suffixes for a requested discard and for missing local content.
            pending.ItemsSource = reports.Where(IsInterrupted).Select(p => new PendingChoice(p.LocalId,
                T("Reporting.Send.PendingLabel", p.ClientDraftId ?? p.LocalId.ToString("D"), ReportingText.Display(p, p.State),
                p.DiscardRequested ? T("Reporting.Send.DiscardPendingSuffix") : "", p.ContentAvailable ? "" : T("Reporting.Send.NoLocalContentSuffix")))).ToArray();
            pending.SelectedItem = pending.Items.Cast<PendingChoice>().FirstOrDefault(p => p.Id == selected) ?? pending.Items.Cast<PendingChoice>().FirstOrDefault();
            UpdateRecoveryActions();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            if (!closed)
                SetText(status, T("Reporting.Send.PendingUnavailable"));
        }
    }

    /// <summary>
    /// Connects with the stored credential or a typed invitation and updates the connection state,
    /// status and identity. On success it refreshes pending reports and checks for an unresolved
    /// original. On failure it classifies the exception for the connection text. Returns
    /// immediately if another operation is running.
    /// </summary>
    private async Task ConnectAsync()
    {
        if (busy)
            return;
        connectionState = DeviceConnection.Checking;
        SetBusy(true);
        operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // The proof is read and the box cleared before any await, so the secret does not stay in
        // the control during or after the attempt.
        var proof = invitation.Password;
        invitation.Clear();
        SetText(status, ConnectionText);
        SetText(account, ConnectionText);
        // Increasing the epoch discards any unread-count request still running from before the
        // connection changed.
        supportUnreadEpoch++;
        ClearSupportUnread();
        inspector?.Close();
        try
        {
            await delivery.ConnectAsync(configuration, string.IsNullOrWhiteSpace(proof) ? null : proof, operation.Token);
            if (closed)
                return;
            connectionState = DeviceConnection.Connected;
            hasCredential = true;
            SetText(account, ConnectionText);
            SetText(status, currentSubject == null ?
                T("Reporting.Send.ReadyWithQuota", ReportingText.Quota(delivery.Quota)) : T("Reporting.Send.DescribeStart"));
            // The pending list is refreshed first, because RequireOriginalReconciliation searches
            // knownReports for an unresolved original.
            await RefreshPendingAsync();
            RequireOriginalReconciliation();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            if (!closed)
            {
                connectionState = ClassifyConnection(e);
                SetText(account, ConnectionText);
                // A 401 or 403 with no invitation typed is reported as an invalid stored
                // credential, and with one typed as an invalid invitation. Other failures show the
                // classified connection text.
                SetText(status, e is ReportingApiException { Status: 401 or 403 }
                    ? T(string.IsNullOrWhiteSpace(proof) ? "Reporting.Send.InvalidCredential" : "Reporting.Send.InvalidInvitation")
                    : T("Reporting.Send.NoTransfer", ConnectionText));
            }
        }
        finally
        {
            operation.Dispose();
            operation = null;
            SetBusy(false);
            // Started without being awaited. Its own epoch check ignores results that arrive after
            // a newer request.
            RefreshSupportUnreadAsync();
        }
    }

    /// <summary>
    /// Inspects one pending submission, or asks to discard it. If the submission is still in
    /// progress and its content is stored locally, it is loaded into a frozen editor so it can be
    /// resumed. The editor is cleared first. unresolved stays true until the outcome shows the
    /// submission has ended.
    /// </summary>
    private async Task RecoverAsync(bool discard)
    {
        if (busy || pending.SelectedItem is not PendingChoice selected)
            return;
        SetBusy(true);
        operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        inspector?.Close();
        ClearEditorContext();
        // Any later recovery or new draft increases selectionEpoch, so this call's results are
        // dropped when they come back.
        var epoch = ++selectionEpoch;
        frozen = true;
        unresolved = true;
        try
        {
            // Runs on the thread pool so a long inspection does not block the UI thread.
            var outcome = await Task.Run(() => delivery.InspectAsync(configuration, selected.Id, discard, operation.Token));
            if (!closed)
                SyncConnection();
            if (closed || epoch != selectionEpoch)
                return;
            SetText(status, Joined("\n", selected.Label, ReportingText.Display(outcome, outcome.Message)));
            // An accepted outcome with a receipt switches straight to the success view. sent
            // follows Accepted even without a receipt.
            sent = outcome.Accepted;
            if (outcome.Accepted && outcome.Receipt is { } accepted)
            {
                await RefreshPendingAsync();
                ShowAccepted(accepted);
                return;
            }
            // Only Cancelled, Expired and DiscardedLocally end the obligation. Any other state
            // keeps new drafts blocked.
            unresolved = outcome.State is not "Cancelled" and not "Expired" and not "DiscardedLocally";
            if (delivery.Tester.HasValue)
                SetText(account, T("Reporting.Send.OriginalIdentity"));
            // Content is reloaded only for an inspection, not a discard, in the Ready, Receiving
            // or Finalizing state, and only when the pending entry still has local content.
            if (!discard && outcome.State is "Ready" or "Receiving" or "Finalizing" &&
                (knownReports.FirstOrDefault(p => p.LocalId == selected.Id)?.ContentAvailable == true))
            {
                var loaded = await Task.Run(() => delivery.LoadAsync(selected.Id, operation.Token));
                // If the window closed or a newer selection began during loading, the loaded
                // attachments are never adopted, so they are disposed here.
                if (closed || epoch != selectionEpoch)
                {
                    foreach (var attachment in loaded.Attachments)
                        attachment.Dispose();
                    return;
                }
                // restoring suppresses Invalidate for each field assignment and lets FillReasons
                // list reasons before an area is set, so RestoreClassification can find the saved
                // reason. RestoreClassification uses Single, which throws if the saved type or
                // reason is missing from the catalog; the catch below then reports a failure.
                restoring = true;
                try
                {
                    foreach (var attachment in attachments)
                        attachment.Dispose();
                    attachments.Clear();
                    attachments.AddRange(loaded.Attachments);
                    description.Text = loaded.Report.Description;
                    steps.Text = loaded.Report.Reproduction;
                    contact.Text = loaded.Report.Contact;
                    RestoreClassification(loaded.Report.Classification, loaded.Report.Subject?.Area);
                    ApplySubject(SubjectOf(loaded.Report));
                    report = loaded.Report;
                    // The stored bytes become the reviewed bytes unchanged, so resuming sends
                    // exactly what was composed before. revision is increased here because
                    // Invalidate was suppressed.
                    reviewed = loaded.Bytes;
                    submission = loaded;
                    frozen = true;
                    revision++;
                    SetContent(send, T("Reporting.Send.Resume"));
                }
                finally
                {
                    restoring = false;
                }
                // The status asks the user to confirm consent again before the loaded submission
                // is resumed.
                SetText(status, T("Reporting.Send.RenewConsent", ReportingText.Display(outcome, outcome.Message)));
            }
            await RefreshPendingAsync();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            if (!closed)
                SetText(status, ReportingText.Outcome(ReportTransfer.Failure(e, discard)));
        }
        finally
        {
            operation.Dispose();
            operation = null;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Deletes the locally stored bytes of the selected submission and starts a new draft.
    /// SetBusy(false) runs before NewDraft because NewDraft does nothing while busy. The finally
    /// block runs it again for the failure path.
    /// </summary>
    private async Task RemoveExpiredAsync()
    {
        if (busy || pending.SelectedItem is not PendingChoice selected)
            return;
        SetBusy(true);
        try
        {
            await Task.Run(() => delivery.RemoveExpiredBytes(selected.Id));
            if (!closed)
            {
                SetBusy(false);
                NewDraft();
                SetText(status, T("Reporting.Send.ExpiredRemoved"));
                await RefreshPendingAsync();
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            if (!closed)
                SetText(status, T("Reporting.Send.RemovalUnconfirmed"));
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Resets the editor to an empty draft for the default subject. It is refused while busy or
    /// while an interrupted original is unresolved. It also restores the form view after a success
    /// panel has replaced it.
    /// </summary>
    private void NewDraft()
    {
        if (busy || unresolved)
            return;
        // Increasing selectionEpoch marks any earlier recovery result as stale.
        selectionEpoch++;
        acceptedReceipt = null;
        bodyViewport.Content = inputs;
        sendNotice.Visibility = Visibility.Visible;
        review.Visibility = Visibility.Visible;
        // Fields are cleared with restoring set, so Invalidate runs once afterwards instead of for
        // every change.
        restoring = true;
        try
        {
            foreach (var attachment in attachments)
                attachment.Dispose();
            attachments.Clear();
            description.Clear();
            steps.Clear();
            contact.Clear();
            frozen = false;
            ClearClassification();
        }
        finally
        {
            restoring = false;
        }
        Invalidate();
        SetContent(send, T("Reporting.Send.Send"));
        RefreshAttachments();
        // Recovery or acceptance may have left the boxes read-only. frozen was cleared above, so
        // editing is unlocked again.
        foreach (var box in new[] { description, steps, contact })
            box.IsReadOnly = false;
        if (addAttachments != null) addAttachments.IsEnabled = true;
        category.IsEnabled = true;
        send.Visibility = Visibility.Visible;
        // Recovery may have replaced currentSubject with a loaded report's subject. The new draft
        // goes back to the one the window was opened for.
        ApplySubject(defaultSubject);
        SetName(send, T("Reporting.Send.Send"));
        SetText(status, T("Reporting.Send.NewStarted"));
        UpdateActions();
        description.Focus();
    }

    /// <summary>
    /// Prepares the chosen files one at a time and stops at eight attachments or on cancellation.
    /// Unreadable or invalid files are skipped, and their messages are collected for the status
    /// line.
    /// </summary>
    private async Task AddAsync(string[] paths)
    {
        SetBusy(true);
        operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        SetText(status, T("Reporting.Send.PreparingAttachments"));
        var failures = new List<object>();
        try
        {
            foreach (var path in paths)
            {
                // The eight-attachment limit counts attachments already in the list. Example: with
                // 6 attached and 4 files picked, two are added and the third pick stops the loop.
                if (attachments.Count >= 8)
                {
                    failures.Add(T("Reporting.Send.AttachmentLimit"));
                    break;
                }
                try
                {
                    var attachment = await StudioReportAttachment.PrepareAsync(
                        path, model.NormalizeReportScreenshotAsync, operation.Token);
                    // Combined manifest lengths are capped at 200,000,000 bytes. Example: with
                    // 150,000,000 bytes attached, a 60,000,000-byte file gives 210,000,000, so it
                    // is disposed and rejected. The rejection is caught as InvalidDataException
                    // and its localized message is added to the failures.
                    if (attachments.Sum(a => a.Manifest.Length) + attachment.Manifest.Length > 200_000_000)
                    {
                        attachment.Dispose();
                        throw Invalid(T("Reporting.Send.AttachmentTotalLimit"),
                            "Attachments exceed the 200,000,000-byte complete report ceiling. Metadata also counts.");
                    }
                    // A window closed during preparation must not take ownership of a new
                    // attachment, so it is disposed here.
                    if (closed)
                    {
                        attachment.Dispose();
                        break;
                    }
                    attachments.Add(attachment);
                    Invalidate();
                    RefreshAttachments();
                }
                catch (OperationCanceledException)
                {
                    failures.Add(T("Reporting.Send.PreparationCancelled"));
                    break;
                }
                catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                {
                    failures.Add(e is InvalidDataException ? ErrorDisplay(e) : T("Reporting.Send.FileUnreadable"));
                }
            }
            if (!closed)
                SetText(status, failures.Count == 0 ? T("Reporting.Send.AttachmentsReady") : Joined("\n", failures.Distinct().ToArray()));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            if (!closed)
                SetText(status, T("Reporting.Send.PreparationFailed"));
        }
        finally
        {
            operation.Dispose();
            operation = null;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Builds the report, its serialized bytes and the submission only when none are cached.
    /// Otherwise it reuses the existing ones, whether fresh or loaded by recovery. Checks run in
    /// order: an unresolved original blocks new compositions, each attachment is re-verified, a
    /// connected tester and a protocol are required, and a loaded submission must belong to the
    /// current tester.
    /// </summary>
    private async Task ComposeAsync(CancellationToken token, bool forSend)
    {
        if (unresolved && submission == null)
            throw Invalid(T("Reporting.Send.OriginalReconcileRequired"), "Reconcile the original interrupted report before reviewing a new submission.");
        // Attachments are re-verified on every review and send, even when the composed report is
        // reused.
        foreach (var attachment in attachments)
            await attachment.VerifyAsync(token);
        // forSend only chooses the wording. Both review and send need a connected tester and a
        // loaded protocol.
        if (delivery.Tester is not { } tester || configuration.Protocol == null) throw forSend
            ? Invalid(T("Reporting.Send.ConnectBeforeReview"), "Connect your authorized tester device before sending.")
            : Invalid(T("Reporting.Send.ConnectBeforeInspection"), "Connect your authorized tester device before reviewing this report.");
        if (submission != null && submission.Tester != tester)
            throw Invalid(T("Reporting.Send.OriginalTesterRequired"), "Resume requires the original tester identity. No content can be transferred under another tester.");
        if (report == null || reviewed == null)
        {
            ValidateNewClassification();
            // A subject report leaves out the reproduction steps, and the manifests of the current
            // attachments become part of the report.
            report = snapshot.Compose(description.Text, currentSubject == null ? steps.Text : "", contact.Text,
                    attachments.Select(a => a.Manifest).ToArray()) with
            {
                Classification = SelectedClassification,
            };
            // Reports about a community item carry the item id, version and chosen area, and drop
            // issues and diagnostics. This matches the single Application Build group that
            // RefreshDiagnostics shows for them.
            if (currentSubject is { } subject)
                report = report with
                {
                    Subject = new("community_item", subject.ItemId, subject.Version, selectedArea),
                    Issues = [], Diagnostics = [],
                };
            submission = new(report, StudioBugReport.Serialize(report), attachments.ToArray(), configuration.Protocol.NoticeVersion, tester, false);
            // The report id doubles as the draft id in the community records. SubjectOf and
            // ShowAccepted look entries up by that id later.
            if (currentSubject is { } recorded)
                communityReports.RecordDraft(recorded, tester, Guid.Parse(report.ReportId), report.Classification?.ReasonId);
            reviewed = submission.Bytes;
        }
    }

    /// <summary>
    /// Composes the report if needed and opens the inspection window. Because ShowInspection uses
    /// ShowDialog, the window stays busy until the inspector closes, and only then is the ready
    /// status set.
    /// </summary>
    private async Task ReviewAsync()
    {
        if (busy)
            return;
        SetBusy(true);
        operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        SetText(status, T("Reporting.Send.PreparingReview"));
        try
        {
            await ComposeAsync(operation.Token, false);
            ShowInspection();
            SetText(status, T("Reporting.Send.ReviewReady"));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Validation failures show their own localized message. Any other error shows a
            // generic review failure.
            SetText(status, e is InvalidDataException ? ErrorDisplay(e) : T("Reporting.Send.ReviewFailed"));
        }
        finally
        {
            operation.Dispose();
            operation = null;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Opens a modal window listing each part of the composed report, followed by the exact UTF-8
    /// text of the reviewed bytes. It reads report and reviewed with null-forgiving access, so it
    /// must follow a successful ComposeAsync.
    /// </summary>
    private void ShowInspection()
    {
        inspector?.Close();
        var snapshot = report!;
        var bytes = reviewed!;
        // The viewer is at most 750 by 760 pixels and never larger than this window's current
        // size.
        var viewer = inspector = new Window { Owner = this, Width = Math.Min(750, ActualWidth), Height = Math.Min(760, ActualHeight), WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
        Loc.Bind(viewer, Window.TitleProperty, "Reporting.Send.InspectionTitle");
        Loc.BindLanguage(viewer);
        // Sharing this window's resources gives the viewer the same Studio styles that its
        // resource references use.
        viewer.Resources.MergedDictionaries.Add(Resources);
        viewer.SetResourceReference(Control.FontSizeProperty, "Studio.BodySize");
        viewer.SetResourceReference(Control.BackgroundProperty, "Studio.Window");
        viewer.SetResourceReference(Control.ForegroundProperty, "Studio.Text");
        AutomationProperties.SetAutomationId(viewer, "ReportInspection");
        StudioSecondaryWindow.Apply(viewer, maximizable: true);
        var dock = new DockPanel { Margin = new Thickness(18) };
        viewer.Content = dock;
        var close = Button(T("Window.Close"), "ReportReviewComplete");
        DockPanel.SetDock(close, Dock.Bottom);
        dock.Children.Add(close);
        close.Click += (_, _) => { viewer.Close(); UpdateActions(); };
        var body = new StackPanel();
        dock.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        void Add(object text) => body.Children.Add(WithText(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 6),
        }, text));
        // Only the endpoint's scheme, host and port are shown as the destination.
        Add(T("Reporting.Send.ReviewDestination", configuration.Endpoint?.GetLeftPart(UriPartial.Authority), snapshot.Product.Version, snapshot.CreatedUtc));
        Add(T("Reporting.Send.ReviewIdentity", configuration.Protocol?.NoticeVersion, submission?.Candidate.MetadataHash));
        Add(T("Reporting.Send.ReviewHandling"));
        Add(FullNotice);
        Add(ClassificationDescription(snapshot.Classification));
        if (snapshot.Subject is { } subject)
            Add(T("Reporting.Send.ReviewSubject", WorkspaceText.Name(currentSubject?.Title ?? ""), subject.Version, subject.ItemId));
        Add(T("Reporting.Send.DescriptionTitle", snapshot.Description));
        Add(T("Reporting.Send.StepsTitle", snapshot.Reproduction.Length == 0 ? T("Reporting.Send.NotSupplied") : snapshot.Reproduction));
        Add(T("Reporting.Send.ContactPrefix", snapshot.Contact.Length == 0 ? T("Reporting.Send.NotSupplied") : snapshot.Contact));
        Add(T("Reporting.Send.ReviewIssueCount", snapshot.Issues.Length));
        foreach (var issue in snapshot.Issues)
            Add(T("Reporting.Send.ReviewIssue", issue.Severity, issue.Category, issue.AffectedAlias, issue.Description, issue.Impact, issue.Resolution, issue.TechnicalDetails));
        // Diagnostics are grouped by area, with one key and value pair per line under each area
        // name.
        foreach (var area in snapshot.Diagnostics.GroupBy(d => d.Area))
            Add(area.Key + "\n" + string.Join("\n", area.Select(d => d.Key + ": " + d.Value)));
        foreach (var attachment in attachments)
        {
            var manifest = attachment.Manifest;
            Add(T("Reporting.Send.ReviewAttachment", manifest.Name, ReportingText.AttachmentKind(manifest.Kind), DisplaySize(manifest.Length), manifest.Sha256));
            // Screenshots get an inline thumbnail when one exists, plus a button that loads the
            // full image on demand.
            if (manifest.Kind == "screenshot")
            {
                if (attachment.Thumbnail is { } thumb)
                    body.Children.Add(new Image { Source = thumb, MaxHeight = 280, MaxWidth = 640, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 0, 10) });
                var inspectImage = Button(T("Reporting.Send.InspectScreenshot"), "ReportInspectScreenshot");
                body.Children.Add(inspectImage);
                inspectImage.Click += async (_, _) =>
                {
                    // The button stays disabled while the image loads and while the preview is
                    // open. It is enabled again when the preview closes or loading fails.
                    inspectImage.IsEnabled = false;
                    try
                    {
                        var full = await attachment.FullPreviewAsync(lifetime.Token);
                        // Skips the preview if the report window closed or the viewer was
                        // dismissed while the image was loading.
                        if (closed || !viewer.IsVisible)
                            return;
                        var preview = new Window
                        {
                            Owner = viewer,
                            Width = 900,
                            Height = 650,
                            MaxWidth = SystemParameters.WorkArea.Width,
                            MaxHeight = SystemParameters.WorkArea.Height,
                            ShowInTaskbar = false,
                            WindowStartupLocation = WindowStartupLocation.CenterOwner,
                            Content = new ScrollViewer
                            {
                                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                Content = new Image { Source = full, Stretch = Stretch.None, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top },
                            },
                        };
                        Loc.BindValue(preview, Window.TitleProperty, T("Reporting.Send.FullResolution", manifest.Name));
                        Loc.BindLanguage(preview, false);
                        preview.Resources.MergedDictionaries.Add(viewer.Resources);
                        StudioSecondaryWindow.Apply(preview, maximizable: true);
                        preview.KeyDown += (_, e) => { if (e.Key == Key.Escape) preview.Close(); };
                        preview.Closed += (_, _) => inspectImage.IsEnabled = true;
                        preview.ShowDialog();
                    }
                    catch (Exception e) when (e is not OutOfMemoryException)
                    {
                        inspectImage.IsEnabled = true;
                        SetText(status, T("Reporting.Send.ScreenshotUnavailable"));
                    }
                };
            }
        }
        Add(T("Reporting.Send.ReviewCompleteBytes", submission?.Candidate.LogicalBytes));
        // The exact bytes are decoded as UTF-8 into a read-only, left-to-right, unwrapped box, so
        // the serialized form is shown as it will be sent.
        var exactBox = new TextBox
        {
            IsReadOnly = true,
            FlowDirection = FlowDirection.LeftToRight,
            Text = Encoding.UTF8.GetString(bytes),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            Height = 250,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        AutomationProperties.SetAutomationId(exactBox, "ReportExactPayload");
        SetName(exactBox, T("Reporting.Send.ExactPayloadAccessible"));
        body.Children.Add(Section(T("Reporting.Send.ExactPayloadTitle"), exactBox));
        var diagnostic = configuration.Diagnostic;
        if (diagnostic != null)
            Add(T("Reporting.Send.ConfigDiagnostic", diagnostic));
        viewer.KeyDown += (_, e) => { if (e.Key == Key.Escape) viewer.Close(); };
        // inspector is cleared only if it still points at this viewer. An older viewer closing
        // must not clear the reference to a newer one.
        viewer.Closed += (_, _) =>
        {
            if (inspector == viewer)
                inspector = null;
            review.Focus();
        };
        viewer.ShowDialog();
    }

    /// <summary>
    /// Composes the report if needed and submits it with progress reporting. An acceptance receipt
    /// switches to the success view. Any other outcome updates unresolved, shows the outcome and
    /// refreshes the pending list.
    /// </summary>
    private async Task SendAsync()
    {
        // Each send gets a new epoch. Progress callbacks that still arrive from an earlier send
        // fail the comparison and are dropped.
        progressEpoch++;
        var epoch = progressEpoch;
        SetBusy(true);
        operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        try
        {
            await ComposeAsync(operation.Token, true);
            UpdateProgress(new(ReportProgressStage.Uploading));
            // Progress<T> runs its callback on the UI context captured here. Reports arriving
            // after busy clears are also ignored.
            var progress = new Progress<ReportUploadProgress>(value =>
            {
                if (busy && epoch == progressEpoch)
                    UpdateProgress(value);
            });
            var result = await delivery.SubmitAsync(configuration, submission!, progress, operation.Token);
            if (result.Outcome.Receipt is { } accepted)
            {
                await RefreshPendingAsync();
                ShowAccepted(accepted);
            }
            else
            {
                // Without a receipt, only Cancelled, Expired and DiscardedLocally free the editor
                // for a new draft. Any other state leaves the submission to be recovered.
                unresolved = result.Outcome.State is not "Cancelled" and not "Expired" and not "DiscardedLocally";
                if (!closed)
                    SetText(status, ReportingText.Outcome(result.Outcome));
                if (!closed)
                    await RefreshPendingAsync();
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            if (!closed)
                SetText(status, ReportingText.Display(e, e.Message));
        }
        finally
        {
            operation.Dispose();
            operation = null;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Shows determinate progress only when the total is positive and marked measurable. Example:
    /// 30 of 120 confirmed bytes gives 25, and the value is clamped to 0–100. The transfer line
    /// shows per-file figures when FileIndex is positive, otherwise only totals, plus the request
    /// size when that is positive.
    /// </summary>
    private void UpdateProgress(ReportUploadProgress value)
    {
        if (closed)
            return;
        progress.Visibility = Visibility.Visible;
        SetText(status, ReportingText.Display(value, value.Stage));
        progress.IsIndeterminate = value.TotalBytes <= 0 || !value.Measurable;
        if (!progress.IsIndeterminate)
            progress.Value = Math.Clamp(100.0 * value.ConfirmedBytes / value.TotalBytes, 0, 100);
        SetText(transfer, value.TotalBytes > 0
            ? Joined("",
                value.FileIndex > 0
                    ? T("Reporting.Send.ProgressFileAcknowledged", value.FileName, value.FileIndex, value.FileCount,
                        DisplaySize(value.FileConfirmedBytes), DisplaySize(value.FileBytes),
                        DisplaySize(value.ConfirmedBytes), DisplaySize(value.TotalBytes))
                    : T("Reporting.Send.ProgressTotalAcknowledged", DisplaySize(value.ConfirmedBytes), DisplaySize(value.TotalBytes)),
                value.RequestBytes > 0
                    ? T("Reporting.Send.ProgressRequest", DisplaySize(value.RequestBytes))
                    : "")
            : "");
    }

    /// <summary>
    /// Rebuilds every card from the current list. Remove buttons are disabled while frozen, and
    /// when the list is empty a placeholder label is shown instead.
    /// </summary>
    private void RefreshAttachments()
    {
        attachmentList.Children.Clear();
        SetText(attachmentSummary, T("Reporting.Send.AttachmentSummary", attachments.Count, DisplaySize(attachments.Sum(a => a.Manifest.Length))));
        if (attachments.Count == 0)
        {
            var empty = IconLabel("image", T("Reporting.Send.EmptyAttachments"), 12, false);
            empty.Width = 330;
            empty.Margin = new Thickness(0, 16, 0, 0);
            attachmentList.Children.Add(empty);
        }
        foreach (var attachment in attachments)
        {
            var card = new Border
            {
                Width = F(244.0),
                Height = F(58.0),
                Margin = new Thickness(0, 4, 9, 0),
                Padding = new Thickness(7),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                VerticalAlignment = VerticalAlignment.Top,
            };
            card.SetResourceReference(Border.BackgroundProperty, "Studio.Surface");
            card.SetResourceReference(Border.BorderBrushProperty, "Studio.Border");
            AutomationProperties.SetAutomationId(card, "ReportAttachmentCard");
            SetName(card, T("Reporting.Send.SelectedPrefix", attachment.Manifest.Name, DisplaySize(attachment.Manifest.Length)));
            var dock = new DockPanel();
            card.Child = dock;
            var remove = Button("", "ReportRemoveAttachment");
            remove.Content = ReportingIcons.Create("close", 14);
            SetTip(remove, T("Reporting.Send.RemovePrefix", attachment.Manifest.Name));
            remove.IsEnabled = !frozen;
            remove.Margin = new Thickness(5, 0, 0, 0);
            remove.Padding = new Thickness(4);
            remove.MinHeight = 26;
            remove.VerticalAlignment = VerticalAlignment.Top;
            SetName(remove, T("Reporting.Send.RemovePrefix", attachment.Manifest.Name));
            DockPanel.SetDock(remove, Dock.Right);
            dock.Children.Add(remove);
            // Screenshots show their thumbnail. Other kinds show a waveform icon for audio and a
            // package icon for everything else.
            FrameworkElement icon = attachment.Thumbnail is { } thumb
                ? new Image { Source = thumb, Width = 40, Height = 40, Stretch = Stretch.Uniform }
                : ReportingIcons.Create(attachment.Manifest.Kind == "audio" ? "waveform" : "package", 28);
            icon.Margin = new Thickness(0, 0, 9, 0);
            DockPanel.SetDock(icon, Dock.Left);
            dock.Children.Add(icon);
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            dock.Children.Add(text);
            text.Children.Add(new TextBlock { Text = attachment.Manifest.Name, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = attachment.Manifest.Name, FontSize = F(12.0) });
            var details = IconLabel("check", T("Reporting.Send.AttachmentDetails", DisplaySize(attachment.Manifest.Length),
                ReportingText.AttachmentKind(attachment.Manifest.Kind)), 11, false);
            SetTip(details, T("Reporting.Send.Selected"));
            details.Margin = new Thickness(0, 4, 0, 0);
            text.Children.Add(details);
            // Removing a card disposes its attachment and invalidates the composed report, because
            // the manifests in it no longer match.
            remove.Click += (_, _) =>
            {
                attachments.Remove(attachment);
                attachment.Dispose();
                Invalidate();
                RefreshAttachments();
            };
            attachmentList.Children.Add(card);
        }
    }

    /// <summary>
    /// Any content change discards the composed report, bytes and submission and clears sent, so
    /// the next review or send recomposes from the current fields. It is skipped while restoring,
    /// when callers manage these fields themselves.
    /// </summary>
    private void Invalidate()
    {
        if (restoring)
            return;
        revision++;
        report = null;
        reviewed = null;
        submission = null;
        sent = false;
        inspector?.Close();
        UpdateActions();
    }

    /// <summary>
    /// Applies busy and frozen to every dependent control in one place. busy is stored even after
    /// closing, so later checks still see the right value. When busy clears with a close pending,
    /// the close is queued on the dispatcher and runs after the current handler has finished.
    /// </summary>
    private void SetBusy(bool value)
    {
        busy = value;
        if (closed)
            return;
        inputs.IsEnabled = !value;
        progress.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        progress.IsIndeterminate = value;
        SetContent(cancel, value ? T("Reporting.Send.CancelTransfer") : T("Window.Close"));
        foreach (var box in new[] { description, steps, contact })
            box.IsReadOnly = frozen || value;
        invitation.IsEnabled = !value;
        if (addAttachments != null) addAttachments.IsEnabled = !frozen;
        category.IsEnabled = !frozen;
        foreach (var card in typeCards)
            card.IsEnabled = !frozen && currentSubject == null;
        RefreshWhere();
        RefreshAttachments();
        RefreshIdentity();
        UpdateActions();
        if (!value && closeWhenIdle)
            Dispatcher.BeginInvoke(() =>
            {
                if (!closed && !busy)
                    Close();
            });
    }

    /// <summary>
    /// Sending or reviewing a new draft needs an idle window and no prior acceptance. While an
    /// original is unresolved, only a loaded submission qualifies.
    /// </summary>
    private bool Sendable() => !busy && !sent && (!unresolved || submission != null);

    /// <summary>
    /// In the sent state, Send means New and needs only an idle, resolved window. Otherwise it also
    /// needs a configured endpoint.
    /// </summary>
    private void UpdateActions()
    {
        if (closed)
            return;
        send.IsEnabled = sent ? !busy && !unresolved : Sendable() && configuration.Endpoint != null;
        fresh.IsEnabled = !busy && !unresolved;
        review.IsEnabled = !busy && !sent && (!unresolved || submission != null);
        UpdateRecoveryActions();
    }

    /// <summary>
    /// Closing follows the owner. A hidden owner closes this window too.
    /// </summary>
    private void OwnerVisible(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (!Owner!.IsVisible)
            Close();
    }

    private void OwnerState(object? sender, EventArgs e)
    {
        if (Owner!.WindowState == WindowState.Minimized)
            Close();
    }

    /// <summary>
    /// A positive height gives a fixed-height, wrapping multi-line box. Zero gives a single-line
    /// box at least 42 high with horizontal scrolling. AddWriting later removes the fixed height
    /// from description and steps.
    /// </summary>
    private static TextBox Input(string id, int maximum, double height)
    {
        var multiline = height > 0;
        var box = new TextBox
        {
            MaxLength = maximum,
            MinHeight = multiline ? height : 42,
            Height = multiline ? height : double.NaN,
            Padding = new Thickness(10, 6, 10, 6),
            VerticalContentAlignment = multiline ? VerticalAlignment.Top : VerticalAlignment.Center,
            AcceptsReturn = multiline,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            VerticalScrollBarVisibility = multiline ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled,
            HorizontalScrollBarVisibility = multiline ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto,
        };
        AutomationProperties.SetAutomationId(box, id);
        return box;
    }

    /// <summary>
    /// Creates a button with the shared Report.Button style and an automation id, with its content
    /// bound through SetContent.
    /// </summary>
    private static Button Button(object title, string id)
    {
        var button = new Button
        {
            Padding = new Thickness(12, 7, 12, 7),
            Margin = new Thickness(0, 3, 8, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        SetContent(button, title);
        button.SetResourceReference(FrameworkElement.StyleProperty, "Report.Button");
        AutomationProperties.SetAutomationId(button, id);
        return button;
    }

    /// <summary>
    /// Below 1024 the size is shown in bytes, below 1048576 in KiB, otherwise in MiB. Example: 1536
    /// bytes gives the KiB message with 1.5.
    /// </summary>
    private static object DisplaySize(long bytes) =>
        bytes < 1024 ? T("Reporting.Send.Bytes", bytes) :
        bytes < 1048576 ? T("Reporting.Send.KiB", bytes / 1024.0) : T("Reporting.Send.MiB", bytes / 1048576.0);

    /// <summary>
    /// Same thresholds as DisplaySize, formatted directly with the current culture. Example:
    /// 5242880 bytes gives "5.00 MiB" and 1536 gives "1.5 KiB".
    /// </summary>
    internal static string Size(long bytes) => bytes < 1024 ? $"{bytes} B" :
        bytes < 1048576 ? $"{bytes / 1024.0:0.0} KiB" : $"{bytes / 1048576.0:0.00} MiB";

    /// <summary>
    /// Scales a design size by the owner's body text size. Example: a scale of 1.25 turns 12 into
    /// 15.
    /// </summary>
    private double F(double size) => size * reportTextScale;

    /// <summary>
    /// Wraps a key and arguments in a LocalizedMessage. The Set helpers below pass such values to
    /// Loc.BindValue instead of assigning plain strings.
    /// </summary>
    private static LocalizedMessage T(string key, params object?[] args) => new(key, args);
    private static void SetText(TextBlock target, object value) => Loc.BindValue(target, TextBlock.TextProperty, value);
    private static TextBlock WithText(TextBlock target, object value) { SetText(target, value); return target; }
    private static void SetName(DependencyObject target, object value) => Loc.BindValue(target, AutomationProperties.NameProperty, value);
    private static void SetContent(ContentControl target, object value) => Loc.BindValue(target, ContentControl.ContentProperty, value);
    private static void SetTip(FrameworkElement target, object? value) => Loc.BindValue(target, ToolTipProperty, value);
    private static TElement WithContent<TElement>(TElement target, object value) where TElement : ContentControl { SetContent(target, value); return target; }

    private static Expander Section(object title, UIElement body)
    {
        var expander = new Expander { Content = body, Margin = new Thickness(0, 8, 0, 8) };
        Loc.BindValue(expander, HeaderedContentControl.HeaderProperty, title);
        return expander;
    }

    /// <summary>
    /// The parts are joined only when ToString is called, so each part's text is read at display
    /// time.
    /// </summary>
    private static object Joined(string separator, params object?[] parts)
        => new DisplayJoin(separator, parts);

    /// <summary>
    /// Combo item carrying the pending report's local id. ToString returns the label's text for
    /// default display and lookups.
    /// </summary>
    private sealed record PendingChoice(Guid Id, object Label)
    {
        public override string ToString() => Label.ToString()!;
    }

    private sealed record DisplayJoin(string Separator, object?[] Parts)
    {
        public override string ToString() => string.Join(Separator, Parts.Select(p => p?.ToString()));
    }

    /// <summary>
    /// Used for automation names taken from label text. It removes every underscore, the WPF
    /// access-key marker, when converted to a string.
    /// </summary>
    private static object WithoutAccessKey(object value) => new AccessibleLabel(value);

    private sealed record AccessibleLabel(object Value)
    {
        public override string ToString() => Value.ToString()!.Replace("_", "");
    }

    /// <summary>
    /// The first value is the label. The second binding, to the localization Revision, is not used
    /// in the result; it only makes the MultiBinding convert again when that property changes.
    /// </summary>
    private sealed class PendingLabelConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type target, object parameter, CultureInfo culture)
            => values[0]?.ToString() ?? "";

        public object[] ConvertBack(object value, Type[] types, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Builds an InvalidDataException with a canonical English message and attaches the localized
    /// key and arguments to it. ReviewAsync and AddAsync show such exceptions through ErrorDisplay.
    /// </summary>
    private static InvalidDataException Invalid(LocalizedMessage display, string canonical)
        => ReportingPresentation.Attach(new InvalidDataException(canonical),
            new ReportingPresentationToken(display.Key, display.Arguments));

    private static object ErrorDisplay(Exception error)
        => ReportingText.Display(error, error.Message);

    /// <summary>
    /// Null until a category is chosen. Otherwise it pairs the fixed classification catalog id with
    /// the selected reason's type and id.
    /// </summary>
    private NorreVio.Reporting.Contracts.ReportClassification? SelectedClassification
    {
        get
        {
            if (category.SelectedItem is not ComboBoxItem { Tag: ReportReason reason })
                return null;
            return new("norrevio.report-classification/1", reason.TypeId, reason.Id);
        }
    }

    private object FullNotice => configuration.Protocol?.NoticeVersion == PrivateLaboratoryNoticeId
        ? T("Reporting.Send.PrivateLaboratoryNotice")
        : T("Reporting.Send.PrivacyNotice", configuration.Protocol?.NoticeVersion);

    /// <summary>
    /// Must run before anything uses the fields it assigns: sendNotice, addAttachments,
    /// compositionBody, stepsField, diagnosticGroups, bodyViewport, composition and evidence. The
    /// window is a three-row grid with a scrolling header, the editor body, and a footer holding
    /// consent text, status, buttons and progress.
    /// </summary>
    private void BuildLayout(Window owner)
    {
        Owner = owner;
        // Example: a body size of 17.5 gives a scale of 1.25. A smaller size, or a missing
        // resource, leaves the scale at 1.
        reportTextScale = owner.TryFindResource("Studio.BodySize") is double bodySize ? Math.Max(1, bodySize / 14.0) : 1;
        Loc.Bind(this, Window.TitleProperty, "Reporting.Send.WindowTitle");
        Loc.BindLanguage(this);
        // The pending list uses a template that binds both the label and the localization
        // revision, so labels are converted again when the revision changes.
        var pendingTemplate = new FrameworkElementFactory(typeof(TextBlock));
        var pendingText = new MultiBinding { Converter = new PendingLabelConverter() };
        pendingText.Bindings.Add(new Binding(nameof(PendingChoice.Label)));
        pendingText.Bindings.Add(new Binding(nameof(LocalizationService.Revision)) { Source = LocalizationService.Current });
        pendingTemplate.SetBinding(TextBlock.TextProperty, pendingText);
        pending.ItemTemplate = new DataTemplate { VisualTree = pendingTemplate };
        StudioReportingPanel.ApplyAppearance(this, owner);
        FontFamily = NorreVioFonts.Ui;
        AutomationProperties.SetAutomationId(this, "StudioReportWindow");

        var root = new Grid { Margin = new Thickness(20, 12, 20, 10) };
        Content = root;
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var heading = new Grid
        {
            Margin = new Thickness(0, 0, 0, 10),
        };
        var headerViewport = new ScrollViewer
        {
            Content = heading,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };
        root.Children.Add(headerViewport);
        heading.ColumnDefinitions.Add(new());
        heading.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var title = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left };
        heading.Children.Add(title);
        title.Children.Add(WithText(new TextBlock { FontSize = F(11), FontWeight = FontWeights.SemiBold, Foreground = Blue, Margin = new Thickness(0, 0, 0, 4) }, T("Reporting.Eyebrow")));
        title.Children.Add(IconLabel("report", T("Reporting.Send.Send"), 27, true));
        title.Children.Add(Copy(defaultSubject == null ? T("Reporting.Send.Intro") : T("Reporting.Send.SubjectIntro"), true));
        var identity = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 0, 0),
        };
        heading.Children.Add(identity);
        Grid.SetColumn(identity, 1);
        deviceSummary.TextWrapping = quotaSummary.TextWrapping = TextWrapping.Wrap;
        deviceSummary.FontSize = quotaSummary.FontSize = F(12.0);
        identity.Children.Add(deviceSummary);
        identity.Children.Add(quotaSummary);
        var identityActions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        identity.Children.Add(identityActions);
        accountAccess.Content = IconLabel("device", T("Reporting.Send.Account"), 12, false);
        recoveryAccess.Content = IconLabel("history", T("Reporting.Send.Interrupted"), 12, false);
        accountAccess.Margin = new Thickness(0, 4, 4, 0);
        accountAccess.Padding = new Thickness(8, 4, 8, 4);
        recoveryAccess.Margin = new Thickness(0, 4, 0, 0);
        recoveryAccess.Padding = new Thickness(8, 4, 8, 4);
        identityActions.Children.Add(accountAccess);
        identityActions.Children.Add(recoveryAccess);
        identityActions.Children.Add(submittedAccess);
        identityActions.Children.Add(retryConnection);
        accountAccess.Click += (_, _) => ShowAccount();
        recoveryAccess.Click += (_, _) => ShowRecovery();
        submittedAccess.Click += (_, _) => ShowSubmitted();
        // The retry button is disabled during the attempt and enabled again afterwards only if a
        // protocol is configured.
        retryConnection.Click += async (_, _) =>
        {
            retryConnection.IsEnabled = false;
            activeTask = ConnectAsync();
            await activeTask;
            retryConnection.IsEnabled = configuration.Protocol != null;
        };
        pending.SelectionChanged += (_, _) => UpdateRecoveryActions();
        AutomationProperties.SetLiveSetting(deviceSummary, AutomationLiveSetting.Polite);
        AutomationProperties.SetAutomationId(deviceSummary, "ReportDeviceSummary");
        AutomationProperties.SetAutomationId(quotaSummary, "ReportQuotaSummary");

        // The first column holds composition and the second holds evidence, in a 1.1 to 1 ratio.
        // Reflow collapses the second column in narrow windows.
        inputs.ColumnDefinitions.Add(new() { Width = new GridLength(1.1, GridUnitType.Star) });
        inputs.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        inputs.RowDefinitions.Add(new());
        inputs.RowDefinitions.Add(new() { Height = GridLength.Auto });
        // Scrolling starts disabled. Reflow turns vertical scrolling on when the body is too short
        // or the layout is narrow.
        bodyViewport = new ScrollViewer
        {
            Content = inputs,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };
        AutomationProperties.SetAutomationId(bodyViewport, "ReportBodyViewport");
        Grid.SetRow(bodyViewport, 1);
        root.Children.Add(bodyViewport);
        composition = BuildComposition();
        evidence = BuildEvidence();
        inputs.Children.Add(composition);
        inputs.Children.Add(evidence);
        Grid.SetColumn(evidence, 1);
        composition.Margin = new Thickness(0, 0, 12, 0);
        var footer = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);
        footer.RowDefinitions.Add(new() { Height = GridLength.Auto });
        footer.RowDefinitions.Add(new() { Height = GridLength.Auto });
        footer.RowDefinitions.Add(new() { Height = GridLength.Auto });
        // Consent text shown above the buttons. The success view hides it and NewDraft shows it
        // again.
        sendNotice = Copy(T("Reporting.Send.Consent"), true);
        sendNotice.FontSize = F(12.0);
        sendNotice.Margin = new Thickness(2, 0, 0, 8);
        AutomationProperties.SetAutomationId(sendNotice, "ReportSendNotice");
        var consentViewport = new ScrollViewer
        {
            Content = sendNotice,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };
        footer.Children.Add(consentViewport);
        var actions = new Grid();
        actions.ColumnDefinitions.Add(new());
        actions.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        Grid.SetRow(actions, 1);
        footer.Children.Add(actions);
        status.Margin = new Thickness(0, 0, 14, 0);
        status.VerticalAlignment = VerticalAlignment.Center;
        status.SetResourceReference(Control.ForegroundProperty, "Report.Muted");
        status.FontSize = F(12.0);
        var statusViewport = new ScrollViewer
        {
            Content = status,
            MaxHeight = 54,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };
        actions.Children.Add(statusViewport);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(buttons, 1);
        actions.Children.Add(buttons);
        SetContent(cancel, T("Reporting.Send.Cancel"));
        SetContent(send, T("Reporting.Send.Send"));
        // Send gets the primary button style and a fixed minimum size, so it stands out beside
        // cancel.
        send.Style = (Style)FindResource("Report.PrimaryButton");
        send.MinWidth = 140;
        send.MinHeight = 42;
        send.Margin = new Thickness(0);
        cancel.MinHeight = 42;
        buttons.Children.Add(cancel);
        buttons.Children.Add(send);
        SetTip(send, T("Reporting.Send.SendHint"));
        SetName(send, T("Reporting.Send.Send"));

        var progressPanel = new StackPanel();
        Grid.SetRow(progressPanel, 2);
        footer.Children.Add(progressPanel);
        progressPanel.Children.Add(progress);
        progressPanel.Children.Add(transfer);
        transfer.MaxHeight = 44;
        AutomationProperties.SetAutomationId(status, "ReportStatus");
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        AutomationProperties.SetAutomationId(progress, "ReportProgress");
        AutomationProperties.SetAutomationId(transfer, "ReportTransferProgress");

        // Header height is 26% of the window clamped to 88–160, and the consent area 22% clamped
        // to 48–130. Example: a 500-pixel window gives 130 and 110.
        void Layout()
        {
            headerViewport.MaxHeight = Math.Max(88, Math.Min(160, ActualHeight * 0.26));
            consentViewport.MaxHeight = Math.Max(48, Math.Min(130, ActualHeight * 0.22));
            Reflow(heading, identity, title);
        }
        SizeChanged += (_, _) => Layout();
        Loaded += (_, _) => Layout();
        // A secondary window left open is closed together with the report window.
        Closed += (_, _) => secondary?.Close();
        RefreshIdentity();
    }

    /// <summary>
    /// Returns a new brush on each access instead of a shared instance.
    /// </summary>
    private static Brush Blue => new SolidColorBrush(Color.FromRgb(88, 166, 255));
    private TextBlock Copy(object text, bool muted = false)
    {
        var value = WithText(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3) }, text);
        if (muted)
            value.SetResourceReference(TextBlock.ForegroundProperty, "Report.Muted");
        return value;
    }

    /// <summary>
    /// Icons are 28 pixels for label sizes of 24 or more and 19 otherwise. The text is scaled by F
    /// and can wrap.
    /// </summary>
    private FrameworkElement IconLabel(string icon, object text, double size = 14, bool bold = false)
    {
        var panel = new DockPanel { LastChildFill = true };
        var image = ReportingIcons.Create(icon, size >= 24 ? 28 : 19);
        image.Margin = new Thickness(0, 0, 9, 0);
        DockPanel.SetDock(image, Dock.Left);
        panel.Children.Add(image);
        panel.Children.Add(WithText(new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = F(size), FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center }, text));
        return panel;
    }

    /// <summary>
    /// Card colors are fixed values, not theme resource references.
    /// </summary>
    private static Border Card(UIElement child) => new()
    {
        Child = child,
        Padding = new Thickness(12),
        CornerRadius = new CornerRadius(9),
        BorderThickness = new Thickness(1),
        BorderBrush = new SolidColorBrush(Color.FromRgb(48, 61, 76)),
        Background = new LinearGradientBrush(Color.FromRgb(26, 34, 44), Color.FromRgb(19, 26, 34), 90),
    };

    /// <summary>
    /// Rows hold the classification, the reason, the description (1.6 star) and the steps (1 star).
    /// ApplySubject shrinks the steps row to zero for subject reports.
    /// </summary>
    private Grid BuildComposition()
    {
        var grid = compositionBody = new();
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, new(1.6, GridUnitType.Star), new(1, GridUnitType.Star) })
            grid.RowDefinitions.Add(new() { Height = height });
        AutomationProperties.SetAutomationId(subjectLine, "ReportSubject");
        var classification = new StackPanel();
        classification.Children.Add(subjectLine);
        classification.Children.Add(BuildWhere());
        classification.Children.Add(Copy(T("Reporting.Send.TypeTitle")));
        var choices = new Grid { Margin = new Thickness(0, 5, 0, 12) };
        classification.Children.Add(choices);
        // The tag of each card is the type id. FillReasons uses it to filter reasons, and
        // ApplySubject and RestoreClassification use it to find a card.
        foreach (var item in new[]
        {
            ("technical", "bug", T("Reporting.Send.TypeTechnical"), T("Reporting.Send.TypeTechnicalHint")),
            ("suggestion", "bulb", T("Reporting.Send.TypeSuggestion"), T("Reporting.Send.TypeSuggestionHint")),
            ("content", "shield", T("Reporting.Send.TypeContent"), T("Reporting.Send.TypeContentHint")),
        })
        {
            choices.ColumnDefinitions.Add(new());
            var stack = new StackPanel();
            stack.Children.Add(IconLabel(item.Item2, item.Item3, 13, true));
            var hint = Copy(item.Item4, true);
            hint.FontSize = F(11.0);
            stack.Children.Add(hint);
            var card = new RadioButton
            {
                Content = stack,
                GroupName = "ReportType",
                Style = (Style)FindResource("Report.Type"),
                Margin = new Thickness(0, 0, item.Item1 == "content" ? 0 : 7, 0),
                Tag = item.Item1,
                MinHeight = 76,
            };
            AutomationProperties.SetAutomationId(card, "ReportType_" + item.Item1);
            SetName(card, T("Reporting.Send.TypeAccessible", item.Item3, item.Item4));
            // Each card takes the next column, so the three cards sit side by side.
            Grid.SetColumn(card, typeCards.Count);
            choices.Children.Add(card);
            typeCards.Add(card);
            card.Checked += (_, _) => SelectType(item.Item1);
        }
        grid.Children.Add(classification);
        var reason = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        Grid.SetRow(reason, 1);
        grid.Children.Add(reason);
        reason.Children.Add(WithContent(new Label { Target = category, Padding = new Thickness(0, 0, 0, 5) }, T("Reporting.Send.CategoryLabel")));
        reason.Children.Add(category);
        AutomationProperties.SetAutomationId(category, "ReportCategory");
        SetName(category, T("Reporting.Send.CategoryAccessible"));
        categoryHint.FontSize = F(12.0);
        categoryHint.Margin = new Thickness(0, 5, 0, 3);
        categoryHint.SetResourceReference(TextBlock.ForegroundProperty, "Report.Muted");
        reason.Children.Add(categoryHint);
        SetText(categoryHint, T("Reporting.Send.CategoryHint"));
        // Changing the category invalidates the composed report, because its classification is
        // part of the serialized bytes.
        category.SelectionChanged += (_, _) => Invalidate();
        AddWriting(grid, 2, T("Reporting.Send.DescriptionLabel"), description, 100);
        // stepsField is kept so ApplySubject can hide the steps for subject reports.
        stepsField = AddWriting(grid, 3, T("Reporting.Send.StepsLabel"), steps, 60);
        return new Grid { Children = { Card(grid) } };
    }

    /// <summary>
    /// Builds the area choice for a community subject: title, description and author, or the
    /// sounds. RefreshWhere controls its visibility and which buttons are enabled.
    /// </summary>
    private StackPanel BuildWhere()
    {
        wherePanel.Children.Add(Copy(T("Community.Report.WhereTitle")));
        SetContent(whereListing, T("Community.Report.WhereListing"));
        SetContent(whereSounds, T("Community.Report.WhereSounds"));
        AutomationProperties.SetAutomationId(whereListing, "ReportArea_listing");
        AutomationProperties.SetAutomationId(whereSounds, "ReportArea_sounds");
        AutomationProperties.SetAutomationId(whereHint, "ReportAreaHint");
        whereHint.FontSize = F(11.0);
        whereHint.SetResourceReference(TextBlock.ForegroundProperty, "Report.Muted");
        SetText(whereHint, T("Community.Report.WhereSoundsLocked"));
        foreach (var radio in new[] { whereListing, whereSounds })
        {
            radio.SetResourceReference(Control.ForegroundProperty, "Studio.Text");
            // The radio's tag, listing or sounds, becomes the selected area.
            radio.Checked += (_, _) => SelectArea((string)radio.Tag!);
        }
        wherePanel.Children.Add(whereListing);
        wherePanel.Children.Add(whereSounds);
        wherePanel.Children.Add(whereHint);
        return wherePanel;
    }

    /// <summary>
    /// Ignored during programmatic syncing or when the area has not changed. For content reports
    /// the reasons are refilled, keeping the current reason if it is still listed. Choosing listing
    /// removes sound-specific reasons, which can clear the selection.
    /// </summary>
    private void SelectArea(string area)
    {
        if (updatingArea || selectedArea == area)
            return;
        selectedArea = area;
        if (selectedType == "content")
            FillReasons("content", SelectedClassification?.ReasonId);
        RefreshWhere();
        Invalidate();
    }

    /// <summary>
    /// Shows the area panel only for subject reports. The sounds option is enabled only when the
    /// subject allows it. The locked hint is hidden when sounds are reportable or already selected,
    /// as after restoring a report.
    /// </summary>
    private void RefreshWhere()
    {
        wherePanel.Visibility = currentSubject == null ? Visibility.Collapsed : Visibility.Visible;
        var soundsReportable = currentSubject?.SoundsReportable ?? false;
        // Setting IsChecked raises Checked, so updatingArea stops SelectArea from handling these
        // changes.
        updatingArea = true;
        try
        {
            whereListing.IsChecked = selectedArea == "listing";
            whereSounds.IsChecked = selectedArea == "sounds";
        }
        finally
        {
            updatingArea = false;
        }
        whereListing.IsEnabled = !frozen && !busy;
        whereSounds.IsEnabled = !frozen && !busy && soundsReportable;
        whereHint.Visibility = soundsReportable || selectedArea == "sounds" ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Places a label, the input and a live character counter in the given row. It clears the fixed
    /// height Input set, so the box stretches with its star row above the given minimum.
    /// </summary>
    private Grid AddWriting(Grid parent, int row, object label, TextBox input, double minimum)
    {
        var grid = new Grid { Margin = new Thickness(0, 5, 0, 0) };
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var text = WithContent(new Label { Target = input, Padding = new Thickness(0, 0, 0, 5) }, label);
        grid.Children.Add(text);
        Grid.SetRow(input, 1);
        input.Height = double.NaN;
        input.MinHeight = minimum;
        grid.Children.Add(input);
        SetName(input, WithoutAccessKey(label));
        var counter = Copy(T("Reporting.Send.CharacterCount", 0), true);
        counter.FontSize = F(11.0);
        counter.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetRow(counter, 2);
        grid.Children.Add(counter);
        input.TextChanged += (_, _) => SetText(counter, T("Reporting.Send.CharacterCount", input.Text.Length));
        Grid.SetRow(grid, row);
        parent.Children.Add(grid);
        return grid;
    }

    /// <summary>
    /// Right-hand column with three cards: attachments with the add button, the list of included
    /// diagnostics with the review button, and the privacy summary with a link to the full notice.
    /// </summary>
    private Grid BuildEvidence()
    {
        var grid = new Grid { VerticalAlignment = VerticalAlignment.Top };
        for (var i = 0; i < 3; i++) grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var attachmentsPanel = new StackPanel();
        var row = new DockPanel();
        attachmentsPanel.Children.Add(row);
        addAttachments = Button(T("Reporting.Send.AddFiles"), "ReportAddAttachments");
        addAttachments.Content = IconLabel("plus", T("Reporting.Send.AddFiles"), 12, false);
        addAttachments.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(addAttachments, Dock.Right);
        row.Children.Add(addAttachments);
        row.Children.Add(IconLabel("image", T("Reporting.Send.Attachments"), 15, true));
        attachmentSummary.FontSize = F(12.0);
        attachmentSummary.TextWrapping = TextWrapping.Wrap;
        attachmentSummary.Margin = new Thickness(0, 5, 0, 2);
        AutomationProperties.SetAutomationId(attachmentSummary, "ReportAttachmentSummary");
        attachmentsPanel.Children.Add(attachmentSummary);
        // The attachment strip scrolls horizontally inside a fixed, scaled 80-pixel height.
        attachmentsPanel.Children.Add(new ScrollViewer { Content = attachmentList, Height = F(80.0), HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false });
        var attachmentsCard = Card(attachmentsPanel);
        attachmentsCard.Margin = new Thickness(0, 0, 0, 10);
        grid.Children.Add(attachmentsCard);
        var diagnosticsPanel = new StackPanel();
        diagnosticsPanel.Children.Add(IconLabel("activity", T("Reporting.Send.Diagnostics"), 15, true));
        diagnosticGroups = new WrapPanel { Margin = new Thickness(0, 5, 0, 3) };
        diagnosticsPanel.Children.Add(diagnosticGroups);
        AutomationProperties.SetAutomationId(diagnosticGroups, "ReportIncludedDiagnostics");
        var hint = diagnosticHint = Copy(T("Reporting.Send.SnapshotHint"), true);
        hint.FontSize = F(11.0);
        diagnosticsPanel.Children.Add(hint);
        RefreshDiagnostics();
        review.Content = IconLabel("eye", T("Reporting.Send.Review"), 13);
        review.Margin = new Thickness(0, 6, 0, 0);
        diagnosticsPanel.Children.Add(review);
        var diagnostics = Card(diagnosticsPanel);
        diagnostics.Margin = new Thickness(0, 0, 0, 10);
        Grid.SetRow(diagnostics, 1);
        grid.Children.Add(diagnostics);
        var privacyPanel = new StackPanel();
        privacyPanel.Children.Add(IconLabel("shield", T("Reporting.Send.PrivacyTitle"), 15, true));
        var privacy = Copy(T("Reporting.Send.PrivacySummary"));
        privacy.FontSize = F(12.0);
        privacyPanel.Children.Add(privacy);
        var recoveryPrivacy = IconLabel("lock", T("Reporting.Send.RecoveryPrivacy"), 11);
        recoveryPrivacy.Margin = new Thickness(0, 5, 0, 3);
        privacyPanel.Children.Add(recoveryPrivacy);
        var full = Button(T("Reporting.Send.FullPrivacy"), "ReportFullPrivacyNotice");
        full.Foreground = Blue;
        full.Background = Brushes.Transparent;
        full.BorderThickness = new Thickness(0);
        full.Padding = new Thickness(0, 3, 0, 3);
        full.MinHeight = 26;
        full.Margin = new Thickness(0, 2, 0, 0);
        full.Click += (_, _) => ShowPrivacy();
        privacyPanel.Children.Add(full);
        var privacyCard = Card(privacyPanel);
        Grid.SetRow(privacyCard, 2);
        grid.Children.Add(privacyCard);
        return grid;
    }

    /// <summary>
    /// Application reports list five included groups, including the current issue count. Subject
    /// reports list only the application build, matching the empty issues and diagnostics that
    /// ComposeAsync sets for them.
    /// </summary>
    private void RefreshDiagnostics()
    {
        diagnosticGroups.Children.Clear();
        foreach (var group in currentSubject == null ? new object[]
        {
            T("Reporting.Send.ApplicationBuild"), new LocalizedCountMessage("Reporting.Send.CurrentIssues", snapshot.IssueCount),
            T("Reporting.Send.ProfileSettings"), T("Reporting.Send.MicrophonesEngine"), T("Reporting.Send.WindowsDisplay"),
        } : [T("Reporting.Send.ApplicationBuild")])
        {
            var item = IconLabel("check", group, 12);
            item.Margin = new Thickness(0, 3, 15, 3);
            diagnosticGroups.Children.Add(item);
        }
        SetText(diagnosticHint!, currentSubject == null ? T("Reporting.Send.SnapshotHint") : T("Reporting.Send.ContentDiagnosticsHint"));
    }

    /// <summary>
    /// Switches the form between application mode and community-item mode. With a subject, the
    /// steps row shrinks to zero, the content card is checked (which runs SelectType), type cards
    /// are disabled and the quota is hidden. Clearing the subject also clears the area.
    /// </summary>
    private void ApplySubject(CommunityReportSubject? value)
    {
        currentSubject = value;
        if (value == null) selectedArea = null;
        RefreshWhere();
        if (value == null)
        {
            subjectLine.Visibility = Visibility.Collapsed;
        }
        else
        {
            SetText(subjectLine, T("Reporting.Send.SubjectLine", WorkspaceText.Name(value.Title), value.Version,
                value.Author != null ? WorkspaceText.Name(value.Author) : "—"));
            subjectLine.Visibility = Visibility.Visible;
        }
        stepsField.Visibility = value == null ? Visibility.Visible : Visibility.Collapsed;
        compositionBody.RowDefinitions[3].Height = value == null ? new(1, GridUnitType.Star) : new(0);
        RefreshDiagnostics();
        // With a subject already on the content type, no card change happens, so only the hint is
        // updated here.
        if (value != null && selectedType != "content")
            typeCards.Single(c => (string)c.Tag == "content").IsChecked = true;
        else if (selectedType == "content")
            SetText(categoryHint, value == null ? T("Reporting.Send.CommunityUnavailable") : T("Reporting.Send.ContentHint"));
        foreach (var card in typeCards) card.IsEnabled = !frozen && value == null;
        quotaSummary.Visibility = value == null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Rebuilds a subject from a loaded report. It prefers the community record found by draft id
    /// when the item matches, then the window's default subject with the stored version, and
    /// otherwise uses an unknown-title placeholder.
    /// </summary>
    private CommunityReportSubject? SubjectOf(BugReport value)
    {
        if (value.Subject is not { } subject)
            return null;
        var entry = Guid.TryParse(value.ReportId, out var draftId) ? communityReports.FindByDraft(draftId) : null;
        if (entry?.ItemId == subject.ItemId)
            return new(subject.ItemId, subject.Version, entry.Title, entry.Author);
        if (defaultSubject?.ItemId == subject.ItemId)
            return defaultSubject with { Version = subject.Version };
        return new(subject.ItemId, subject.Version, Loc.Text("Reporting.Send.SubjectUnknownTitle"), null);
    }

    /// <summary>
    /// Switches between two columns and a stacked layout at 880 times the text scale. Example: a
    /// scale of 1.25 moves the threshold to 1100 pixels. The body scrolls when it is narrow or
    /// shorter than the larger of 440 times the scale and the evidence height.
    /// </summary>
    private void Reflow(Grid heading, StackPanel identity, StackPanel title)
    {
        var scale = reportTextScale;
        var narrow = ActualWidth < 880 * scale;
        Grid.SetColumn(evidence, narrow ? 0 : 1);
        Grid.SetRow(evidence, narrow ? 1 : 0);
        inputs.ColumnDefinitions[1].Width = narrow ? new(0) : new(1, GridUnitType.Star);
        inputs.ColumnDefinitions[0].Width = new(narrow ? 1 : 1.1, GridUnitType.Star);
        // Evidence is measured at its expected width to get its height. Example: a 1000-pixel wide
        // window gives 454, and widths below 250 are raised to 250.
        evidence.Measure(new(Math.Max(250, ActualWidth / (narrow ? 1 : 2) - 46), double.PositiveInfinity));
        var evidenceHeight = evidence.DesiredSize.Height;
        var resizable = narrow || bodyViewport.ActualHeight < Math.Max(440 * scale, evidenceHeight);
        inputs.RowDefinitions[0].Height = narrow ? GridLength.Auto : new(1, GridUnitType.Star);
        composition.MinHeight = resizable ? 440 * scale : 0;
        evidence.MinHeight = 0;
        composition.Margin = narrow ? new(0, 0, 0, 10) : new(0, 0, 12, 0);
        bodyViewport.VerticalScrollBarVisibility = resizable ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
        // Rows for the stacked header are added once, on the first call.
        if (heading.RowDefinitions.Count == 0)
        {
            heading.RowDefinitions.Add(new() { Height = GridLength.Auto });
            heading.RowDefinitions.Add(new() { Height = GridLength.Auto });
        }
        Grid.SetColumn(identity, narrow ? 0 : 1);
        Grid.SetRow(identity, narrow ? 1 : 0);
        identity.HorizontalAlignment = narrow ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        identity.Margin = narrow ? new Thickness(0, 8, 0, 0) : new Thickness(14, 0, 0, 0);
        // In the wide layout the title leaves 550 pixels for the identity panel, and never goes
        // below 200.
        title.MaxWidth = narrow ? double.PositiveInfinity : Math.Max(200, ActualWidth - 550);
    }

    /// <summary>
    /// A type change refills reasons with nothing kept and invalidates the report.
    /// </summary>
    private void SelectType(string id)
    {
        selectedType = id;
        FillReasons(id, null);
        Invalidate();
    }

    /// <summary>
    /// Lists catalog reasons for the type. Content reports about an item show nothing until an area
    /// is chosen, unless restoring. Choosing listing excludes sound reasons. keep reselects a
    /// reason by id if it is still listed.
    /// </summary>
    private void FillReasons(string id, string? keep)
    {
        category.Items.Clear();
        var subject = id == "content" && currentSubject != null;
        var subjectListing = subject && selectedArea == null && !restoring;
        if (!subjectListing)
            foreach (var reason in ReportCatalog.Reasons.Where(r => r.TypeId == id &&
                         (!subject || selectedArea != "listing" || !ReportCatalog.SoundReason(r.Id))))
                category.Items.Add(new ComboBoxItem { Content = IconLabel(reason.Icon, ReportingText.Category(new("norrevio.report-classification/1", reason.TypeId, reason.Id)), 13), Tag = reason });
        category.SelectedItem = keep == null ? null : category.Items.Cast<ComboBoxItem>().FirstOrDefault(i => ((ReportReason)i.Tag).Id == keep);
        // The selected index is set explicitly to -1 so the combo shows no selection.
        if (category.SelectedItem == null)
            category.SelectedIndex = -1;
        // Hint order for content: no subject means community reports are unavailable here, a
        // missing area asks for it first, otherwise the content hint is shown. Other types get the
        // routing hint.
        SetText(categoryHint, id == "content"
            ? currentSubject == null ? T("Reporting.Send.CommunityUnavailable")
                : subjectListing ? T("Community.Report.WhereFirst") : T("Reporting.Send.ContentHint")
            : T("Reporting.Send.RoutingHint"));
    }

    /// <summary>
    /// Unchecking the type cards does not raise Checked, so the items are cleared here directly.
    /// </summary>
    private void ClearClassification()
    {
        selectedType = null;
        selectedArea = null;
        foreach (var card in typeCards)
            card.IsChecked = false;
        category.Items.Clear();
        RefreshWhere();
    }

    /// <summary>
    /// Checking the saved type card runs SelectType and FillReasons, then Single selects the saved
    /// reason. A null classification leaves the choice empty and shows the legacy hint.
    /// </summary>
    private void RestoreClassification(NorreVio.Reporting.Contracts.ReportClassification? value, string? area = null)
    {
        ClearClassification();
        selectedArea = area;
        if (value == null)
        {
            SetText(categoryHint, T("Reporting.Send.LegacyUnchanged"));
            return;
        }
        typeCards.Single(c => (string)c.Tag == value.TypeId).IsChecked = true;
        category.SelectedItem = category.Items.Cast<ComboBoxItem>().Single(i => ((ReportReason)i.Tag).Id == value.ReasonId);
    }

    /// <summary>
    /// Checks run in order and the first failure is thrown as a localized InvalidDataException:
    /// type, no content type without a subject, area, sounds availability, category, description,
    /// then service support for subjects or classifications.
    /// </summary>
    private void ValidateNewClassification()
    {
        if (selectedType == null)
            throw Invalid(T("Reporting.Send.TypeRequired"), "Choose a report type.");
        if (selectedType == "content" && currentSubject == null)
            throw Invalid(T("Reporting.Send.CommunitySubmissionUnavailable"),
                "To report a Community Profile, use Report Profile on its Community page or in Profile Actions. Local playback problems belong under Technical problem.");
        if (currentSubject != null && selectedArea == null)
            throw Invalid(T("Community.Report.WhereRequired"),
                "Choose where the problem is: in the title, description or author, or in the sounds.");
        if (currentSubject is { SoundsReportable: false } && selectedArea == "sounds")
            throw Invalid(T("Community.Report.WhereSoundsLocked"),
                "To report its sounds, preview or download it first.");
        // Without a subject the classification must be submittable. With one it must be a content
        // classification.
        if (currentSubject == null ? !ReportCatalog.IsSubmittable(SelectedClassification) : !ReportCatalog.IsContent(SelectedClassification))
            throw Invalid(T("Reporting.Send.CategoryRequired"), "Choose a category for your report.");
        if (string.IsNullOrWhiteSpace(description.Text))
            throw Invalid(T("Reporting.Send.DescriptionRequired"), "Describe what happened or what you would like to improve.");
        if (currentSubject != null && !delivery.SubjectsSupported)
            throw Invalid(T("Reporting.Send.SubjectsUnavailable"),
                "Reports about Community Profiles could not be confirmed. Reconnect to check; the service may need an update first.");
        if (currentSubject == null && !delivery.ClassificationSupported)
            throw Invalid(T("Reporting.Send.ClassificationUnavailable"),
                "Classification support could not be confirmed. Reconnect to check; the service may need an update before it can accept new reports. Existing interrupted reports remain recoverable.");
    }

    private static object ClassificationDescription(NorreVio.Reporting.Contracts.ReportClassification? value) => value != null
        ? T("Reporting.Send.Classification", ReportingText.Category(value), value.TypeId, value.ReasonId, value.CatalogVersion)
        : T("Reporting.Send.LegacyClassification");

    /// <summary>
    /// Updates the device and quota summary and enables the header buttons when idle. Retry appears
    /// only when a credential exists and the state is neither checking nor connected.
    /// </summary>
    private void RefreshIdentity()
    {
        SetText(deviceSummary, ConnectionText);
        deviceSummary.MaxWidth = 430;
        // Green marks a connected device. Every other state uses a muted blue-grey.
        deviceSummary.Foreground = connectionState == DeviceConnection.Connected
            ? new SolidColorBrush(Color.FromRgb(87, 220, 157))
            : new SolidColorBrush(Color.FromRgb(182, 197, 217));
        SetText(quotaSummary, delivery.Quota is { } quota
            ? T("Reporting.Send.QuotaShort", quota.Available, quota.Accepted, quota.Reserved)
            : T("Reporting.Send.QuotaUnavailable"));
        SetTip(quotaSummary, ReportingText.Quota(delivery.Quota));
        accountAccess.IsEnabled = recoveryAccess.IsEnabled = submittedAccess.IsEnabled = !busy;
        retryConnection.Visibility = hasCredential && connectionState is not (DeviceConnection.Checking or DeviceConnection.Connected)
            ? Visibility.Visible : Visibility.Collapsed;
        retryConnection.IsEnabled = !busy;
    }

    /// <summary>
    /// Creates a modal-ready child window and tracks it as the single secondary window, closing any
    /// earlier one. Its size is capped by the work area. Closing it clears its dock, so shared
    /// controls such as pending, account and contact are released for the next window, since a WPF
    /// element can have only one logical parent.
    /// </summary>
    private Window Secondary(object title, string id, UIElement content, FrameworkElement returnFocus, double width = 660, double height = 560)
    {
        secondary?.Close();
        var window = new Window
        {
            Owner = this,
            Width = Math.Min(width, SystemParameters.WorkArea.Width),
            Height = Math.Min(height, SystemParameters.WorkArea.Height),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
        Loc.BindValue(window, Window.TitleProperty, title);
        Loc.BindLanguage(window);
        secondary = window;
        window.Resources.MergedDictionaries.Add(Resources);
        window.SetResourceReference(Control.BackgroundProperty, "Studio.Window");
        window.SetResourceReference(Control.ForegroundProperty, "Studio.Text");
        window.SetResourceReference(Control.FontSizeProperty, "Studio.BodySize");
        AutomationProperties.SetAutomationId(window, id);
        StudioSecondaryWindow.Apply(window, maximizable: true);
        var dock = new DockPanel { Margin = new Thickness(20) };
        window.Content = dock;
        var close = Button(T("Window.Close"), id + "Close");
        close.IsCancel = true;
        close.Click += (_, _) => window.Close();
        DockPanel.SetDock(close, Dock.Bottom);
        dock.Children.Add(close);
        dock.Children.Add(new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });
        window.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape)
                return;
            window.Close();
            e.Handled = true;
        };
        window.Closed += (_, _) =>
        {
            dock.Children.Clear();
            if (ReferenceEquals(secondary, window))
                secondary = null;
            // Focus returns to the button or control that opened the window.
            returnFocus.Focus();
        };
        return window;
    }

    /// <summary>
    /// Shows the full notice in a borderless read-only box, with focus returning to the review
    /// button.
    /// </summary>
    private void ShowPrivacy()
    {
        var text = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        Loc.BindValue(text, TextBox.TextProperty, FullNotice);
        SetName(text, T("Reporting.Send.NoticeAccessible"));
        AutomationProperties.SetAutomationId(text, "ReportPrivacyNoticeText");
        Secondary(T("Reporting.Send.NoticeTitle"), "ReportPrivacyNotice", text, review, 740, 660).ShowDialog();
    }

    /// <summary>
    /// The invitation section starts expanded only when there is no stored credential and no
    /// connection attempt has changed the state.
    /// </summary>
    private Expander InvitationSection(UIElement content)
    {
        var expander = Section(T("Reporting.Send.InvitationTitle"), content);
        expander.IsExpanded = !hasCredential && connectionState == DeviceConnection.NoCredential;
        return expander;
    }

    /// <summary>
    /// Opens the account window with the connection status, the invitation box and the contact
    /// field, all reparented from this window's fields. On close the panels are cleared to release
    /// them, and the invitation is cleared again.
    /// </summary>
    private void ShowAccount()
    {
        secondary?.Close();
        var panel = new StackPanel();
        panel.Children.Add(IconLabel("device", T("Reporting.Send.AccountTitle"), 20, true));
        panel.Children.Add(Copy(ReportingText.Display(configuration, configuration.Explanation)));
        panel.Children.Add(account);
        AutomationProperties.SetAutomationId(account, "ReportAccountStatus");
        var enrollment = new StackPanel();
        var invitationHint = Copy(T("Reporting.Send.InvitationHint"));
        enrollment.Children.Add(invitationHint);
        invitation.MinHeight = 36;
        invitation.SetResourceReference(Control.BackgroundProperty, "Studio.Surface");
        invitation.SetResourceReference(Control.ForegroundProperty, "Studio.Text");
        AutomationProperties.SetAutomationId(invitation, "ReportInvitation");
        SetName(invitation, T("Reporting.Send.InvitationAccessible"));
        enrollment.Children.Add(invitation);
        panel.Children.Add(InvitationSection(enrollment));
        var action = Button(T("Reporting.Send.Connect"), "ReportConnect");
        action.IsEnabled = configuration.Protocol != null;
        action.Click += async (_, _) =>
        {
            action.IsEnabled = false;
            activeTask = ConnectAsync();
            await activeTask;
            action.IsEnabled = configuration.Protocol != null;
        };
        panel.Children.Add(action);
        panel.Children.Add(Copy(ReportingText.Quota(delivery.Quota)));
        panel.Children.Add(WithContent(new Label { Target = contact }, T("Reporting.Send.ContactLabel")));
        panel.Children.Add(contact);
        SetName(contact, T("Reporting.Send.ContactAccessible"));
        // Contact is editable here only while the report is not frozen.
        contact.IsReadOnly = frozen;
        var window = Secondary(T("Reporting.Send.AccountTitle"), "ReportAccount", panel, accountAccess);
        window.Closed += (_, _) =>
        {
            panel.Children.Clear();
            enrollment.Children.Clear();
            invitation.Clear();
        };
        window.ShowDialog();
    }

    /// <summary>
    /// Opens the recovery window with the pending list and its actions. The shared buttons' click
    /// handlers are attached only on the first opening, using inspectPending.Tag as the marker, so
    /// repeated openings do not stack handlers.
    /// </summary>
    private void ShowRecovery()
    {
        secondary?.Close();
        var panel = new StackPanel();
        panel.Children.Add(IconLabel("history", T("Reporting.Send.Interrupted"), 20, true));
        panel.Children.Add(Copy(T("Reporting.Send.RecoveryHint")));
        panel.Children.Add(pending);
        AutomationProperties.SetAutomationId(pending, "ReportPendingList");
        SetName(pending, T("Reporting.Send.PendingAccessible"));
        var actions = new WrapPanel();
        foreach (var item in new[] { inspectPending, discardPending, removeExpired, fresh })
            actions.Children.Add(item);
        panel.Children.Add(actions);
        if (pending.Items.Count == 0)
            panel.Children.Add(Copy(T("Reporting.Send.NoInterrupted")));
        if (inspectPending.Tag == null)
        {
            inspectPending.Tag = true;
            // Each action closes the recovery window before starting, so its result appears in the
            // main status.
            inspectPending.Click += async (_, _) => { secondary?.Close(); activeTask = RecoverAsync(false); await activeTask; };
            discardPending.Click += async (_, _) => { secondary?.Close(); activeTask = RecoverAsync(true); await activeTask; };
            removeExpired.Click += async (_, _) => { secondary?.Close(); activeTask = RemoveExpiredAsync(); await activeTask; };
            fresh.Click += (_, _) => { secondary?.Close(); NewDraft(); };
        }
        var window = Secondary(T("Reporting.Send.Interrupted"), "ReportRecovery", panel, recoveryAccess);
        window.Closed += (_, _) =>
        {
            panel.Children.Clear();
            actions.Children.Clear();
        };
        window.ShowDialog();
    }

    private enum DeviceConnection { NoCredential, Checking, Connected, Unreachable, TlsFailure, InvalidCredential, Unknown }

    /// <summary>
    /// Maps each connection state to its localized text. Any state without its own case shows the
    /// unknown text.
    /// </summary>
    private object ConnectionText => connectionState switch
    {
        DeviceConnection.Checking => T("Reporting.Send.ConnectionChecking"),
        DeviceConnection.Connected => T("Reporting.Send.ConnectionConnected"),
        DeviceConnection.NoCredential => T("Reporting.Send.ConnectionNoCredential"),
        DeviceConnection.Unreachable => T("Reporting.Send.ConnectionUnreachable"),
        DeviceConnection.TlsFailure => T("Reporting.Send.ConnectionTls"),
        DeviceConnection.InvalidCredential => T("Reporting.Send.ConnectionInvalid"),
        _ => T("Reporting.Send.ConnectionUnknown"),
    };

    /// <summary>
    /// Patterns are checked top to bottom. Example: a 503 is unreachable, a 404 is unknown, and a
    /// secure connection error is a TLS failure. Other HTTP failures and cancellation count as
    /// unreachable.
    /// </summary>
    private static DeviceConnection ClassifyConnection(Exception e) => e switch
    {
        ReportingApiException { Status: 401 or 403 } => DeviceConnection.InvalidCredential,
        ReportingApiException { Status: >= 500 } => DeviceConnection.Unreachable,
        ReportingApiException => DeviceConnection.Unknown,
        HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError } => DeviceConnection.TlsFailure,
        AuthenticationException => DeviceConnection.TlsFailure,
        OperationCanceledException or HttpRequestException => DeviceConnection.Unreachable,
        _ => DeviceConnection.Unknown,
    };

    /// <summary>
    /// Takes the connection state from delivery's last failure, or from whether a tester is
    /// present, then updates the account text, the identity and the unread count.
    /// </summary>
    private void SyncConnection()
    {
        connectionState = delivery.LastConnectionFailure is { } failure
            ? ClassifyConnection(failure)
            : delivery.Tester == null ? DeviceConnection.Unknown : DeviceConnection.Connected;
        SetText(account, ConnectionText);
        RefreshIdentity();
        RefreshSupportUnreadAsync();
    }

    /// <summary>
    /// Fetches the unread support ticket count for the header button, cancelled after 10 seconds or
    /// on close. Only the newest request may update the button. Without a protocol or tester, or
    /// after a failure, the default label is restored.
    /// </summary>
    private async Task RefreshSupportUnreadAsync()
    {
        var epoch = ++supportUnreadEpoch;
        if (closed)
            return;
        if (configuration.Protocol == null || delivery.Tester == null)
        {
            ClearSupportUnread();
            return;
        }
        try
        {
            using var bound = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            bound.CancelAfter(TimeSpan.FromSeconds(10));
            var unread = await delivery.Support(configuration).UnreadAsync(bound.Token);
            if (closed || epoch != supportUnreadEpoch)
                return;
            submittedAccess.Content = IconLabel(
                unread.Tickets > 0 ? "report" : "history",
                unread.Tickets > 0 ? T("Reporting.Send.UnreadReports", unread.Tickets) : T("Reporting.MyReports.Title"),
                12,
                false);
            // A positive count turns the button blue and gives it a count-aware accessible name.
            submittedAccess.Foreground = unread.Tickets > 0 ? Blue :
                (Brush)FindResource("Studio.Text");
            SetName(submittedAccess, unread.Tickets > 0
                ? new LocalizedCountMessage("Reporting.Send.UnreadReportsAccessible", unread.Tickets)
                : T("Reporting.MyReports.Title"));
            SetTip(submittedAccess, null);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            if (!closed && epoch == supportUnreadEpoch)
                ClearSupportUnread();
        }
    }

    /// <summary>
    /// Restores the plain My Reports label and adds a tooltip saying updates are unavailable.
    /// </summary>
    private void ClearSupportUnread()
    {
        submittedAccess.Content = IconLabel("history", T("Reporting.MyReports.Title"), 12, false);
        submittedAccess.Foreground = (Brush)FindResource("Studio.Text");
        SetName(submittedAccess, T("Reporting.MyReports.Title"));
        SetTip(submittedAccess, T("Reporting.Send.UpdatesUnavailable"));
    }

    /// <summary>
    /// After connecting, this looks for an earlier submission from this binding and tester that has
    /// no receipt and is in OutcomeUnknown, Finalizing or DiscardPending. If one exists, new
    /// reports are blocked and it is preselected for recovery. Nothing happens when a submission is
    /// already loaded or sent.
    /// </summary>
    private void RequireOriginalReconciliation()
    {
        if (submission != null || sent || delivery.Tester is not { } tester || configuration.Protocol is not { } config)
            return;
        var original = knownReports.FirstOrDefault(p => p.Binding == config.Binding && p.TesterId == tester && p.Receipt == null &&
            p.State is "OutcomeUnknown" or "Finalizing" or "DiscardPending");
        if (original == null)
            return;
        unresolved = true;
        pending.SelectedItem = pending.Items.Cast<PendingChoice>().FirstOrDefault(p => p.Id == original.LocalId);
        SetText(status, T("Reporting.Send.OriginalPending", original.ClientDraftId));
    }

    /// <summary>
    /// Refreshes the pending list first. Then, with a protocol configured, it connects if a
    /// protected credential is stored, or shows the no-credential state. A failure while checking
    /// the credential leaves the state unknown.
    /// </summary>
    private async Task InitializeReportingAsync()
    {
        await RefreshPendingAsync();
        if (closed || configuration.Protocol == null)
            return;
        try
        {
            hasCredential = delivery.HasProtectedCredential(configuration);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            connectionState = DeviceConnection.Unknown;
            SetText(account, ConnectionText);
            RefreshIdentity();
            return;
        }
        if (hasCredential)
            await ConnectAsync();
        else
        {
            connectionState = DeviceConnection.NoCredential;
            SetText(account, ConnectionText);
            RefreshIdentity();
        }
    }

    /// <summary>
    /// Reopens the draft the window was asked to resume by finding the interrupted pending report
    /// with that client draft id and running a recovery inspection. It does nothing if the draft is
    /// not found or not listed.
    /// </summary>
    private async Task ResumeSubjectDraftAsync()
    {
        if (resumeDraft is not { } draft || busy)
            return;
        var match = knownReports.FirstOrDefault(report => IsInterrupted(report) &&
            Guid.TryParse(report.ClientDraftId, out var id) && id == draft);
        if (match == null)
            return;
        pending.SelectedItem = pending.Items.Cast<PendingChoice>().FirstOrDefault(choice => choice.Id == match.LocalId);
        if (pending.SelectedItem == null)
            return;
        await RecoverAsync(false);
    }

    /// <summary>
    /// Interrupted means no receipt, and either recovery is required or the state is not one of the
    /// three terminal states.
    /// </summary>
    private static bool IsInterrupted(PendingReport report)
        => report.Receipt == null && (report.RecoveryRequired ||
            report.State is not ("Cancelled" or "Expired" or "DiscardedLocally"));

    /// <summary>
    /// Inspect needs a known selection. Discard also needs no receipt. Remove expired needs local
    /// content whose expiry time has passed. Every action needs an idle window.
    /// </summary>
    private void UpdateRecoveryActions()
    {
        var selected = (pending.SelectedItem as PendingChoice)?.Id;
        var document = selected == null ? null : knownReports.FirstOrDefault(p => p.LocalId == selected);
        inspectPending.IsEnabled = !busy && document != null;
        discardPending.IsEnabled = !busy && document is { Receipt: null };
        removeExpired.IsEnabled = !busy && document is { ContentAvailable: true, ExpiresAt: { } expires } && expires <= DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Empties the editor and all composed state before a recovery loads a different submission. It
    /// differs from NewDraft by keeping the subject and frozen unchanged and by running even while
    /// busy.
    /// </summary>
    private void ClearEditorContext()
    {
        restoring = true;
        try
        {
            foreach (var attachment in attachments)
                attachment.Dispose();
            attachments.Clear();
            description.Clear();
            steps.Clear();
            contact.Clear();
            ClearClassification();
            send.Visibility = Visibility.Visible;
        }
        finally
        {
            restoring = false;
        }
        submission = null;
        reviewed = null;
        report = null;
        acceptedReceipt = null;
        sent = false;
        revision++;
        bodyViewport.Content = inputs;
        sendNotice.Visibility = Visibility.Visible;
        review.Visibility = Visibility.Visible;
        RefreshAttachments();
    }

    /// <summary>
    /// Marks the report accepted, records the acceptance against its draft id, frees the
    /// attachments and replaces the editor with a success panel. Send becomes New, and is hidden
    /// when the draft id is found in the community records.
    /// </summary>
    private void ShowAccepted(AcceptanceReceipt receipt)
    {
        acceptedReceipt = receipt;
        sent = true;
        unresolved = false;
        frozen = true;
        if (Guid.TryParse(receipt.ClientDraftId, out var id))
            communityReports.RecordAccepted(id, receipt.ReportId);
        foreach (var attachment in attachments)
            attachment.Dispose();
        attachments.Clear();
        RefreshAttachments();
        var success = new StackPanel { Margin = new(24), VerticalAlignment = VerticalAlignment.Center };
        success.Children.Add(IconLabel("check", T("Reporting.Send.Success"), 27, true));
        var detail = Copy(T("Reporting.Send.SuccessDetails", receipt.AcceptedAtUtc.ToLocalTime()));
        detail.Margin = new(0, 20, 0, 16);
        AutomationProperties.SetAutomationId(detail, "ReportSuccessReceipt");
        success.Children.Add(detail);
        var history = Button(T("Reporting.MyReports.Title"), "ReportSuccessHistory");
        history.Click += (_, _) => ShowSubmitted();
        success.Children.Add(history);
        AutomationProperties.SetAutomationId(success, "ReportSuccess");
        bodyViewport.Content = success;
        bodyViewport.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        sendNotice.Visibility = Visibility.Collapsed;
        review.Visibility = Visibility.Collapsed;
        SetText(transfer, "");
        SetContent(send, T("Reporting.Send.New"));
        SetName(send, T("Reporting.Send.New"));
        if (Guid.TryParse(receipt.ClientDraftId, out var completed) && communityReports.FindByDraft(completed) != null)
            send.Visibility = Visibility.Collapsed;
        SetText(status, T("Reporting.Send.SuccessConfirmed"));
        // Focus is queued, then applied only if the window is still open and still in the sent
        // state.
        Dispatcher.BeginInvoke(() => { if (!closed && sent) send.Focus(); });
    }

    /// <summary>
    /// Shows the submitted-reports panel through the shared reporting panel, which builds and
    /// tracks a StudioMyReportsWindow as the secondary window. A returned message goes to the
    /// status line. Afterwards both this window's and the model's unread counts are refreshed.
    /// </summary>
    private async void ShowSubmitted()
    {
        secondary?.Close();
        try
        {
            if (await StudioReportingPanel.ShowAsync(model, this, true,
                    () => { var window = new StudioMyReportsWindow(this, delivery.Support(configuration));
                        secondary = window;
                        window.Closed += (_, _) => { if (ReferenceEquals(secondary, window)) secondary = null;
                            if (!closed) submittedAccess.Focus(); };
                        return window; }) is { } message
                && !closed)
                SetText(status, message);
            if (!closed)
            {
                RefreshSupportUnreadAsync();
                model.RefreshReportingUnreadAsync();
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Any failure appears in the status line with its message instead of escaping this
            // async void method.
            if (!closed)
                SetText(status, T("Reporting.Send.MyReportsFailed", e.Message));
        }
    }
}
