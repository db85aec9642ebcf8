/*
 * Builds and drives a WPF window that runs one portability operation (cover edit, export, import,
 * duplicate or delete) against the Profile the Studio shell model currently shows. The constructor
 * captures an intent snapshot from the shell model, lays out the controls for the requested kind,
 * and subscribes to model and cover-draft change events. Every event and every finished action
 * funnels into Refresh, which rebuilds button states, summary, notice, details and screen-reader
 * announcements from the model's current portability operation. Button clicks run through Queue,
 * which records the task in LastAction and turns thrown exceptions into a reported notice. Export
 * takes several steps: pick a destination, observe it, optionally confirm an overwrite, then
 * optionally confirm export without a cover.
 */
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Localization.Wpf;
using NorreVio.Overlay;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Path = System.IO.Path;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// The kind string fixes the operation at construction. The intent fields record the target
/// Profile, and inspectionExport or inactive is captured only when intent is null. Because those
/// two belong to different kinds, at most one intent field is ever set.
/// </summary>
public sealed class StudioOperationDialog : Window
{
    private readonly StudioShellViewModel model;
    private readonly StudioProfileIntent? intent;
    private readonly StudioInspectionExportIntent? inspectionExport;
    private readonly StudioInactiveProfileIntent? inactive;
    /// <summary>
    /// Called each time an operation is sent to the model, so the draft diagnostics are read at
    /// click time rather than at construction. A null argument becomes an empty list.
    /// </summary>
    private readonly Func<ImmutableArray<ProfileCopyDiagnostic>> draftIssues;
    private readonly StackPanel body = new StackPanel();
    private readonly WrapPanel buttons = new WrapPanel();
    private readonly TextBlock status = new TextBlock();
    private readonly TextBlock durability = new TextBlock();
    private readonly TextBlock summary = new TextBlock();
    private readonly TextBlock notice = new TextBlock();
    private readonly Expander details = new Expander();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly System.Windows.Controls.Image preview = new System.Windows.Controls.Image();
    /// <summary>
    /// Sits behind preview in the same grid cell and is made visible only when there is no preview
    /// image.
    /// </summary>
    private readonly StudioArtwork defaultArt = new StudioArtwork(CoverArtworkSize.Thumbnail);
    private readonly Button cancel;
    private readonly Button confirmOmission;
    private readonly string kind;
    /// <summary>
    /// Created by BuildCover, either for the Cover kind or the first time the Duplicate repair
    /// button is pressed. The Closed handler unsubscribes from it and disposes it.
    /// </summary>
    private StudioCoverDraft? cover;
    private NormalizedProfileCover? appliedCover;
    private Button? choose, apply, remove, recheck, start;
    private TextBlock? exportHelp, exportedFile;
    private Button? showExported;
    /// <summary>
    /// Set by ChooseExportAsync together with overwrite and destinationObservation. All three are
    /// reused by both export calls, so the overwrite confirmation and the without-cover retry send
    /// the same path and observation as the first attempt.
    /// </summary>
    private string? destination;
    private bool overwrite;
    private ProfileExportDestination? destinationObservation;
    private Button? confirmOverwrite;
    private Button? repairCover;
    /// <summary>
    /// Holds the replace-destination warning between choosing a file and confirming the overwrite.
    /// ExportSelectedAsync clears it.
    /// </summary>
    private IssueCopy destinationNotice = "";
    /// <summary>
    /// Non-null while the last export offered to continue without its cover. Its presence shows the
    /// confirmation button and changes the summary.
    /// </summary>
    private ExportWithoutCoverConfirmation? omission;
    /// <summary>
    /// Set by the Closed handler so that late model or cover events no longer touch the controls.
    /// </summary>
    private bool closed;
    /// <summary>
    /// Summary plus notice text from the last announcement, kept so an unchanged message is not
    /// announced again on every Refresh.
    /// </summary>
    private string? announcedStatus;
    /// <summary>
    /// Keyboard focus at construction time, restored when the window closes.
    /// </summary>
    private readonly IInputElement? returnFocus;
    /// <summary>
    /// Task started by the most recent button click, exposed so callers can await the outcome.
    /// </summary>
    public Task? LastAction { get; private set; }

    public StudioCoverDraft? CoverDraft => cover;

    /// <summary>One portability operation (Cover, Export, Import, Duplicate, Delete) on the Profile the Studio shows.</summary>
    public StudioOperationDialog(StudioShellViewModel model, Window owner, string kind,
        Func<ImmutableArray<ProfileCopyDiagnostic>>? draftIssues)
    {
        this.model = model;
        this.kind = kind;
        this.draftIssues = draftIssues ?? (() => ImmutableArray<ProfileCopyDiagnostic>.Empty);
        // Read before the window is shown, so it still refers to the element that had focus in the
        // owner window.
        returnFocus = Keyboard.FocusedElement;
        Owner = owner;
        // Import targets no existing Profile, so no intent is captured and Refresh treats it as
        // current by kind alone. Other kinds prefer the active Profile intent. Export falls back
        // to an inspection intent, and Duplicate or Delete fall back to an inactive Profile
        // intent, only when no active intent was captured.
        if (kind != "Import")
        {
            intent = model.CaptureProfileIntent();
            if (intent is null && kind == "Export") inspectionExport = model.CaptureInspectionExportIntent();
            if (intent is null && kind is "Duplicate" or "Delete") inactive = model.CaptureInactiveProfileIntent();
        }
        this.BindValue(TitleProperty, PortabilityText.Title(kind).Display);
        Width = 560;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        SetResourceReference(BackgroundProperty, "Studio.Background");
        body.Margin = new Thickness(20);
        summary.TextWrapping = notice.TextWrapping = status.TextWrapping = durability.TextWrapping = TextWrapping.Wrap;
        summary.Margin = notice.Margin = new Thickness(0, 0, 0, 10);
        body.Children.Add(summary);
        body.Children.Add(notice);
        // The bar shows no measurable progress; Refresh only toggles its visibility while work is
        // pending.
        progress.IsIndeterminate = true;
        progress.Height = 4;
        progress.Margin = new Thickness(0, 0, 0, 10);
        body.Children.Add(progress);
        // Each kind adds its own controls before the shared buttons, so the operation's own action
        // comes first in the button row.
        switch (kind)
        {
            case "Cover":
                BuildCover();
                break;
            case "Export":
                exportHelp = Label(PortabilityText.T("Help.Export"));
                start = Button(buttons, "SelectExportDestination", PortabilityText.T("Action.Export"), () => Queue(ChooseExportAsync));
                // Hidden until ChooseExportAsync finds an existing file at the chosen path.
                confirmOverwrite = Button(buttons, "ConfirmOverwriteExport", PortabilityText.T("Action.ConfirmOverwrite"), () => Queue(ExportSelectedAsync));
                confirmOverwrite.Visibility = Visibility.Collapsed;
                exportedFile = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
                body.Children.Add(exportedFile);
                showExported = Button(buttons, "ShowExportedProfile", PortabilityText.T("Action.ShowExported"), ShowExportedFile);
                break;
            case "Duplicate":
                start = Button(buttons, "ConfirmDuplicateProfile", PortabilityText.T("Action.Duplicate"), () => Queue(DuplicateAsync));
                // Refresh shows this only for an active-intent duplicate whose diagnostics say the
                // cover blocks copying. The first press builds the cover editor in place inside
                // this window.
                repairCover = Button(buttons, "RepairDuplicateCover", PortabilityText.T("Action.ReplaceCover"), () =>
                {
                    if (cover is null) BuildCover();
                    Refresh();
                });
                break;
            case "Delete":
                start = Button(buttons, "ConfirmDeleteProfile", PortabilityText.T("Action.Delete"), () => Queue(DeleteAsync));
                break;
            case "Import":
                start = Button(buttons, "SelectImportSource", PortabilityText.T("Action.Import"), () => Queue(ChooseImportAsync));
                break;
        }
        // Created for every kind, but Refresh keeps it collapsed unless an export offered to omit
        // the cover.
        confirmOmission = Button(buttons, "ConfirmExportWithoutCover", PortabilityText.T("Action.ExportWithoutCover"), () => Queue(ConfirmOmissionAsync));
        // Stops both the model's portability work and any cover selection in progress. Refresh
        // shows the button only while one of them is pending.
        cancel = Button(buttons, "CancelPortabilityOperation", PortabilityText.T("Action.Cancel"), () =>
        {
            model.CancelPortability();
            cover?.CancelSelection();
        });
        Button(buttons, "ClosePortabilityDialog", PortabilityText.T("Action.Close"), Close);
        body.Children.Add(buttons);
        details.BindValue(HeaderedContentControl.HeaderProperty, PortabilityText.T("Details.Heading"));
        details.Content = new StackPanel { Children = { status, durability } };
        details.Margin = new Thickness(0, 10, 0, 0);
        body.Children.Add(details);
        Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Every model change triggers Refresh. The Closed handler removes this subscription so the
        // model stops calling into a closed window.
        model.Changed += Changed;
        // Sets closed first, so any Refresh raised during cleanup returns at once. It then
        // unsubscribes, disposes the cover draft and hands focus back.
        Closed += (_, _) =>
        {
            closed = true;
            model.Changed -= Changed;
            if (cover is not null)
            {
                cover.PropertyChanged -= CoverChanged;
                cover.Dispose();
            }
            returnFocus?.Focus();
        };
        // Sets enabled states and texts before the window is first displayed.
        Refresh();
    }


    private void BuildCover()
    {
        // BeginCoverEdit may return null. The controls are still built: Summary then reports that
        // cover editing is unavailable, Apply stays disabled and Recheck does nothing.
        cover = model.BeginCoverEdit();
        if (cover is not null)
        {
            cover.PropertyChanged += CoverChanged;
        }

        // The default artwork and the preview share one grid cell, so a preview image covers the
        // default artwork.
        var art = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        art.Children.Add(defaultArt);
        art.Children.Add(preview);
        body.Children.Add(art);
        var row = new WrapPanel();
        body.Children.Add(row);
        // The label reads Replace when the captured Profile already has a cover, otherwise Choose.
        choose = Button(row, "ChooseProfileCover", PortabilityText.T(intent?.Cover is null ? "Action.ChooseCover" : "Action.ReplaceCover"), () => Queue(ChooseCoverAsync));
        apply = Button(row, "ApplyProfileCover", PortabilityText.T("Action.ApplyCover"), () => Queue(ApplyCoverAsync));
        remove = Button(row, "RemoveProfileCover", PortabilityText.T("Action.RemoveCover"), () => Queue(RemoveCoverAsync));
        recheck = Button(row, "RecheckProfileCover", PortabilityText.T("Action.Recheck"), () => { if (cover is not null) Queue(cover.InspectAsync); });
        Label(PortabilityText.T("Help.Cover"));
    }

    private void CoverChanged(object? sender, PropertyChangedEventArgs e) => Refresh();
    private void Changed(object? sender, EventArgs e) => Refresh();

    /// <summary>
    /// Each click replaces LastAction. Earlier tasks keep running and are not awaited here.
    /// </summary>
    private void Queue(Func<Task> action) => LastAction = Observe(action);

    /// <summary>
    /// Awaits the action. Any failure except out-of-memory is shown as the summary, and the full
    /// exception text goes into the details status line. The model records the failure and the
    /// summary is announced to screen readers.
    /// </summary>
    private async Task Observe(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            var issue = IssueCopy.Text("Studio.Notice.OperationStartFailed", "The operation could not start. Check the selected Profile or file and try again. If it continues, use Send Report.");
            summary.BindValue(TextBlock.TextProperty, issue.Display);
            status.Text = error.ToString();
            model.ReportPresentationFailure(issue, error);
            StudioAccessibility.Announce(summary);
        }
    }

    /// <summary>
    /// Does nothing without a cover draft or when the draft is no longer current. Otherwise shows a
    /// single-file picker and hands the chosen path to the draft, whose change events then drive
    /// Refresh.
    /// </summary>
    public async Task ChooseCoverAsync()
    {
        if (cover is null || !cover.Current)
        {
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = PortabilityText.T("Picker.Cover").ToString(),
            Filter = PortabilityText.CoverFilter,
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        await cover.ChooseAsync(dialog.FileName);
    }

    /// <summary>
    /// Sends the proposed normalized cover for the captured Profile. appliedCover is set only when
    /// the model reports the cover accepted.
    /// </summary>
    public async Task ApplyCoverAsync()
    {
        if (cover?.Proposed is not { } proposed || intent is null)
        {
            return;
        }

        var result = await model.ChangeCoverAsync(intent, proposed, draftIssues());
        if (result.Cover?.Accepted is true)
        {
            appliedCover = proposed;
        }
        Refresh();
    }

    /// <summary>
    /// Removal passes a null cover to the same model call used for applying one.
    /// </summary>
    public async Task RemoveCoverAsync()
    {
        if (intent is null)
        {
            return;
        }

        await model.ChangeCoverAsync(intent, null, draftIssues());
        Refresh();
    }

    /// <summary>
    /// Proceeds when either the active intent or the inspection intent is still current. With
    /// neither, the picker is not shown.
    /// </summary>
    public async Task ChooseExportAsync()
    {
        if ((intent is null || !model.IsProfileIntentCurrent(intent))
            && (inspectionExport is null || !model.IsInspectionExportCurrent(inspectionExport)))
        {
            return;
        }

        // The suggested name is the active intent's name, or the inspection intent's when there is
        // no active intent; the check above guarantees one of them exists. The system picker's own
        // overwrite prompt comes before the window's confirmation step.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = PortabilityText.T("Title.Export").ToString(),
            Filter = PortabilityText.ProfileFilter,
            DefaultExt = ".cvo",
            AddExtension = true,
            FileName = StudioExportFilename.Suggest(intent?.Name ?? inspectionExport!.Name),
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        destination = dialog.FileName;
        // A new destination discards any without-cover confirmation left from an earlier attempt.
        omission = null;
        destinationObservation = await model.CaptureExportDestinationAsync(destination);
        // A previous hash in the observation means a file already exists there. In that case the
        // export waits for ConfirmOverwriteExport instead of starting, and the same observation is
        // later sent as expectedDestination.
        overwrite = destinationObservation.PreviousSha256 is not null;
        if (overwrite)
        {
            destinationNotice = PortabilityText.C("Notice.ReplaceDestination", "An existing file will be replaced at:\n" + destination + "\nConfirm replacement of this exact observed file. A later change will refuse publication.", destination);
            confirmOverwrite!.Visibility = Visibility.Visible;
            Refresh();
        }
        else
        {
            await ExportSelectedAsync();
        }
    }

    /// <summary>
    /// Needs the destination and observation captured by ChooseExportAsync. Hides the overwrite
    /// confirmation and clears its notice, then exports with the active intent or, when there is
    /// none, the inspection intent.
    /// </summary>
    public async Task ExportSelectedAsync()
    {
        if ((intent is null && inspectionExport is null) || destination is null || destinationObservation is null)
        {
            return;
        }

        confirmOverwrite!.Visibility = Visibility.Collapsed;
        destinationNotice = "";
        var operation = intent is not null
            ? await model.ExportAsync(intent, destination, overwrite, draftIssues(), expectedDestination: destinationObservation)
            : await model.ExportAsync(inspectionExport!, destination, overwrite, draftIssues(), expectedDestination: destinationObservation);
        // The Profile8 result is checked first and Profile7 only when Profile8 offers nothing. A
        // non-null value makes Refresh show the without-cover confirmation.
        omission = operation.Export?.Profile8?.OmissionAvailable ?? operation.Export?.Profile7?.OmissionAvailable;
        Refresh();
    }

    public async Task ConfirmOmissionAsync()
    {
        if ((intent is null && inspectionExport is null) || destination is null || omission is null)
        {
            return;
        }

        // The confirmation is taken and cleared before awaiting, which hides its button so it
        // cannot be sent twice. It is then passed with the original destination and observation.
        var selected = omission;
        omission = null;
        Refresh();
        if (intent is not null)
        {
            await model.ExportAsync(intent, destination, overwrite, draftIssues(), selected, destinationObservation);
        }
        else
        {
            await model.ExportAsync(inspectionExport!, destination, overwrite, draftIssues(), selected, destinationObservation);
        }

        Refresh();
    }

    /// <summary>
    /// The active-intent path sends draft diagnostics and the inactive-Profile path does not. With
    /// neither intent, nothing happens.
    /// </summary>
    public async Task DuplicateAsync()
    {
        if (intent is not null)
        {
            await model.DuplicateAsync(intent, draftIssues());
            Refresh();
        }
        else if (inactive is not null)
        {
            await model.DuplicateAsync(inactive);
            Refresh();
        }
    }

    /// <summary>
    /// Follows the same order as DuplicateAsync: the active intent first, then the inactive-Profile
    /// intent, otherwise nothing.
    /// </summary>
    public async Task DeleteAsync()
    {
        if (intent is not null)
        {
            await model.DeleteAsync(intent);
            Refresh();
        }
        else if (inactive is not null)
        {
            await model.DeleteAsync(inactive);
            Refresh();
        }
    }

    /// <summary>
    /// Import needs no captured intent. Cancelling the picker leaves the window unchanged.
    /// </summary>
    public async Task ChooseImportAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = PortabilityText.T("Title.Import").ToString(),
            Filter = PortabilityText.ProfileFilter,
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) == true)
        {
            await model.ImportAsync(dialog.FileName);
            Refresh();
        }
    }

    /// <summary>
    /// Rebuilds every text, visibility and enabled state from the model, the cover draft and the
    /// window's own export fields. It runs after each action and on every change event, so each
    /// call starts from scratch and relies on no earlier result.
    /// </summary>
    private void Refresh()
    {
        if (closed)
        {
            return;
        }

        var working = model.PortabilityOperation?.Pending == true;
        // The request is current while the captured intent still matches the model; with no
        // intent, only Import counts as current. A request that is not current disables the
        // operation buttons and adds the stale notice below.
        var current = inspectionExport is not null ? model.IsInspectionExportCurrent(inspectionExport)
            : intent is not null ? model.IsProfileIntentCurrent(intent)
            : inactive is not null ? model.IsInactiveProfileIntentCurrent(inactive)
            : kind == "Import";
        var startBlocked = working;
        if (start is not null)
        {
            start.IsEnabled = current && !startBlocked;
        }

        if (repairCover is not null)
        {
            // Visible only for an active intent whose duplicate readiness diagnostics include
            // CoverBlocksCopy.
            repairCover.Visibility = intent is not null && model.PortabilityOperation?.Duplicate?.Readiness.Diagnostics.Any(d => d.Code == ProfileCopyIssue.CoverBlocksCopy) == true ? Visibility.Visible : Visibility.Collapsed;
            repairCover.IsEnabled = current && !working;
        }

        if (confirmOverwrite is not null)
        {
            confirmOverwrite.IsEnabled = current && !working;
        }

        if (kind == "Export" && start is not null)
        {
            // While an overwrite or without-cover confirmation is waiting, the first export button
            // takes the compact style, so the confirmation is the single primary action.
            start.SetResourceReference(StyleProperty, confirmOverwrite?.Visibility == Visibility.Visible || omission is not null ? "Studio.CompactButton" : "Studio.Primary");
        }
        if (choose is not null) choose.IsEnabled = current && !working && model.CoverProcessingAvailable;
        if (apply is not null) apply.IsEnabled = current && !working && cover is not null && !cover.Pending && cover.Proposed is not null;
        if (remove is not null) remove.IsEnabled = current && !working && intent?.Cover is not null;
        if (recheck is not null) recheck.IsEnabled = current && !working && cover?.Pending != true;
        // Cancel is enabled and visible only while model work or cover checking is pending.
        cancel.IsEnabled = working || cover?.Pending == true;
        cancel.Visibility = cancel.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
        progress.Visibility = working || cover?.Pending == true ? Visibility.Visible : Visibility.Collapsed;
        preview.Source = cover?.Preview;
        defaultArt.Visibility = preview.Source is null ? Visibility.Visible : Visibility.Collapsed;
        var profileId = intent?.Copy.Workspace.ProfileId ?? inspectionExport?.Source.ProfileId ?? inactive?.ProfileId;
        var rawOperation = model.PortabilityOperation;
        // Only an operation that matches this window is used. It must have the same kind, or for
        // Cover any replace or remove operation or one carrying a cover result. It must also have
        // no Profile id or this Profile's id. For example, a Cover window shows a Remove cover
        // operation on its own Profile, while an Export window ignores an Import operation.
        var portability = rawOperation is not null && ((rawOperation.Kind == kind || (kind == "Cover" && (rawOperation.Kind is "Replace cover" or "Remove cover" || rawOperation.Cover is not null))) && (rawOperation.ProfileId is null || rawOperation.ProfileId == profileId)) ? rawOperation : null;
        var state = intent is not null ? model.ProfileState(intent.Copy.Workspace.ProfileId)
            : inspectionExport is not null ? model.ProfileState(inspectionExport.Source.ProfileId)
            : inactive is not null ? model.ProfileState(inactive.ProfileId) : null;
        var summaryValue = Summary(portability, state);
        var noticeValue = destinationNotice;
        // For cover edits, a failed save replaces the destination notice, using the uncertain
        // wording when the last commit outcome is uncertain.
        if (kind == "Cover" && state?.Save is { } health && health.State == SaveState.Failed)
        {
            noticeValue = health.LastOutcome == CommitOutcome.Uncertain
                ? PortabilityText.C("Notice.SaveUncertain", "Saving could not be confirmed. Review this Profile's save warning before closing.")
                : PortabilityText.C("Notice.SaveFailed", "The current Profile change is not saved. Use Retry Save in its workspace.");
        }
        // Details combine the cover draft's status with the matching operation's kind, target and
        // status, followed by any destination warning.
        var statusValue = IssueCopy.Join("",
            cover is null ? "" : IssueCopy.Join("", cover.StatusCopy, "\n\n"),
            portability is null ? "" : PortabilityText.C("Details.Operation", portability.Kind + " · " + portability.Target + "\n" + portability.Status, portability.KindDisplay, portability.Target, portability.StatusCopy.Display));
        if (destinationNotice.Canonical.Length > 0)
        {
            statusValue = IssueCopy.Join("\n", statusValue, destinationNotice);
        }

        // Applies to a finished export that failed, is not waiting for a without-cover
        // confirmation, and was caused neither by a source change nor by a write failure. The
        // notice then lists each readiness diagnostic's detail.
        if (kind == "Export" && portability is { Pending: false, Export: { } exported } && !exported.Success && omission is null && !ProfileChanged(exported) && !WriteFailure(exported))
        {
            var difference = new IssueCopy(string.Join("\n", exported.Readiness.Diagnostics.Select(d => d.Detail)), WorkspaceText.Join("\n", exported.Readiness.Diagnostics.Select(d => (object)new PresentationTextDisplay(ProfileCopyPresentation.For(d))).ToArray()));
            noticeValue = IssueCopy.Join(noticeValue.Canonical.Length > 0 ? "\n\n" : "", noticeValue, difference);
        }

        if (!current)
        {
            var stale = PortabilityText.C("Notice.Stale", "This request is no longer current. Close and reopen it from the current Profile.");
            statusValue = IssueCopy.Join("\n", statusValue, stale);
            noticeValue = IssueCopy.Join(noticeValue.Canonical.Length > 0 ? "\n\n" : "", noticeValue, stale);
        }

        if (state is not null)
        {
            // Shows the working, effective and durable revisions together with save state, error
            // and cleanup detail. Revisions are formatted invariantly so they do not depend on the
            // UI culture.
            var detail = PortabilityText.C("Details.Durability", $"Working r{state.Working?.Content.Revision} · Effective r{state.Effective?.Content.Revision} · Durable r{state.Durable?.Content.Revision}\nSave: {state.Save?.State} · {state.Save?.Error}\n{state.Save?.CleanupDetail}", state.Working?.Content.Revision.ToString(CultureInfo.InvariantCulture), state.Effective?.Content.Revision.ToString(CultureInfo.InvariantCulture), state.Durable?.Content.Revision.ToString(CultureInfo.InvariantCulture), PortabilityText.Save(state.Save?.State), PortabilityText.CoverDetail(DurabilityPresentation.Error(state.Save)), PortabilityText.CoverDetail(DurabilityPresentation.Cleanup(state.Save)));
            durability.BindValue(TextBlock.TextProperty, detail.Display);
        }
        confirmOmission.Visibility = omission is null ? Visibility.Collapsed : Visibility.Visible;
        confirmOmission.IsEnabled = current && !working;
        if (omission is { } pending)
        {
            // The name comes from the active intent, or else the inspection intent; omission is
            // only set by the export methods, which need one of them.
            var profile = intent?.Name ?? inspectionExport?.Name!;
            statusValue = IssueCopy.Join("\n\n", statusValue, PortabilityText.C("Details.Omission", $"Export without cover · {profile}\nDestination: {pending.Destination}\nCover problem: {pending.Failure.Reason} · {pending.Failure.Detail}\nThe exported copy will omit its cover. The original Profile remains unchanged.", profile, pending.Destination, pending.Failure.Reason.ToString(), new PresentationTextDisplay(PortabilityResultPresentation.For(pending.Failure))));
            noticeValue = IssueCopy.Join(noticeValue.Canonical.Length > 0 ? "\n\n" : "", noticeValue, PortabilityText.C("Notice.Omission", "The cover for " + profile + " is unavailable or could not be read. You can export without it or choose another destination.", profile));
        }

        // The exported-file link appears only after a finished, successful export with no omission
        // pending. It then replaces the help text and the export button.
        var canShowExported = kind == "Export" && portability is { Pending: false, Export: { Success: true } } && omission is null;
        if (exportHelp is not null) exportHelp.Visibility = canShowExported ? Visibility.Collapsed : Visibility.Visible;
        if (kind == "Export" && start is not null) start.Visibility = canShowExported ? Visibility.Collapsed : Visibility.Visible;
        if (exportedFile is not null && showExported is not null)
        {
            var path = canShowExported ? portability!.Export!.Write!.Path : null;
            exportedFile.Text = path is null ? "" : Path.GetFileName(path);
            exportedFile.ToolTip = path;
            exportedFile.Visibility = showExported.Visibility = path is null ? Visibility.Collapsed : Visibility.Visible;
            // The Tag carries the full path to ShowExportedFile, while the text shows only the
            // file name and the tooltip shows the full path.
            showExported.Tag = path;
        }

        summary.BindValue(TextBlock.TextProperty, summaryValue.Display);
        notice.BindValue(TextBlock.TextProperty, noticeValue.Display);
        status.BindValue(TextBlock.TextProperty, statusValue.Display);
        notice.Visibility = noticeValue.Canonical.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Details are shown whenever there is an active intent or a matching operation.
        details.Visibility = intent is not null || portability is not null ? Visibility.Visible : Visibility.Collapsed;
        status.BindValue(AutomationProperties.NameProperty, statusValue.Display);
        summary.BindValue(AutomationProperties.NameProperty, summaryValue.Display);
        summary.BindValue(AutomationProperties.HelpTextProperty, summaryValue.Display);
        // Screen readers hear the summary only when the summary or notice text differs from the
        // last announcement, so repeated change events do not repeat it.
        var announcement = summaryValue.Canonical + "\n" + noticeValue.Canonical;
        if (announcedStatus != announcement)
        {
            announcedStatus = announcement;
            StudioAccessibility.Announce(summary);
        }
    }

    /// <summary>
    /// ProfileChanged is true when any readiness diagnostic is SourceChanged. WriteFailure treats
    /// an export with no diagnostics at all as a write failure rather than a readiness refusal.
    /// </summary>
    private static bool ProfileChanged(ProfileExportResult result) => !result.Readiness.Diagnostics.IsDefaultOrEmpty && result.Readiness.Diagnostics.Any(d => d.Code is ProfileCopyIssue.SourceChanged);
    private static bool WriteFailure(ProfileExportResult result) => result.Readiness.Diagnostics.IsDefaultOrEmpty;

    /// <summary>
    /// Picks one summary line by a fixed order: cover save failure or saving, cover check in
    /// progress, pending operation, pending omission, uncertain result, recovery outcome, failure,
    /// deletion, then results specific to the kind. The first match wins, so a pending operation,
    /// for instance, hides any finished result checked after it.
    /// </summary>
    private IssueCopy Summary(StudioPortabilityOperation? operation, NorreVio.Core.Application.ProfileApplicationState? state)
    {
        if (kind == "Cover" && state?.Save is { } saveHealth)
        {
            if (saveHealth.State == SaveState.Failed)
            {
                return saveHealth.LastOutcome == CommitOutcome.Uncertain
                    ? PortabilityText.C("Summary.SaveUncertain", "The Profile save result is not confirmed. Review its save warning before making another change.")
                    : PortabilityText.C("Summary.SaveFailed", "The Profile could not be saved. Use Retry Save in its workspace.");
            }
            if (saveHealth.State == SaveState.Saving)
            {
                return PortabilityText.C("Summary.Saving", "Saving this Profile…");
            }
        }

        if (cover?.Pending == true) return PortabilityText.C("Summary.CheckingCover", "Checking your cover…");
        if (operation?.Pending == true) return PortabilityText.C("Summary.Pending", operation.Kind + " in progress…", operation.KindDisplay);
        if (kind == "Export" && omission is not null) return PortabilityText.C("Summary.Omission", "Your confirmation is required to export without the cover.");
        if (operation?.Uncertain == true) return kind == "Export" ? PortabilityText.C("Summary.ExportUncertain", "The selected file cannot be safely confirmed or replaced. Choose another destination, or close this window. Existing data is kept.") : PortabilityText.C("Summary.EarlierUncertain", "The earlier result could not be confirmed. NorreVio checks automatically. Check your library before starting another import or copy; existing data is kept.");
        // A recovery record that did not commit is reported as an earlier failure. One that
        // committed gets the success message for the kind.
        if (operation?.Recovery is { Outcome: not CommitOutcome.Committed })
        {
            return PortabilityText.C("Summary.EarlierFailed", "The earlier operation did not complete. Check this Profile or choose another file before trying again.");
        }
        if (operation?.Recovery is not null) return PortabilityText.C(kind == "Export" ? "Summary.Exported" : kind == "Duplicate" ? "Summary.Duplicated" : "Summary.Imported", kind == "Export" ? "Profile exported." : kind == "Duplicate" ? "Independent copy created. It has not been activated." : "Profile imported. It has not been activated.");
        if (operation?.Failure is not null) return PortabilityText.C("Summary.Failed", "The operation could not finish. Check the selected file or Profile and try again. Send a report if it continues.");
        if (kind == "Delete" && operation?.Deleted == true) return PortabilityText.C("Summary.Deleted", "Profile deleted.");
        if (kind == "Cover")
        {
            var coverResult = operation?.Cover;
            if (coverResult is not null)
            {
                // Saved is reported only when the save state is clean and the accepted revision
                // equals the current, persisted, working, effective and durable revisions. For
                // example, accepted revision 5 with durable revision 4 yields the
                // applied-but-not-confirmed text.
                return coverResult.Accepted
                    ? state?.Save?.State == SaveState.Clean
                        && coverResult.Revision is { } revision
                        && state.Save.CurrentRevision == revision
                        && state.Save.PersistedRevision == revision
                        && state.Working?.Content.Revision == revision
                        && state.Effective?.Content.Revision == revision
                        && state.Durable?.Content.Revision == revision
                        ? PortabilityText.C("Summary.CoverSaved", "Cover change applied and saved.")
                        : PortabilityText.C("Summary.CoverApplied", "Cover change applied in this session. Saving is not yet confirmed.")
                    : PortabilityText.C("Summary.CoverFailed", "The cover could not be changed. Choose another image and try again.");
            }
            // Without an operation result, the draft decides, in this order: no draft, a ready
            // proposal, a rejected image (a normalization with no image), then the current cover
            // health.
            return cover is null ? PortabilityText.C("Summary.CoverUnavailable", "Cover editing is unavailable for this Profile.")
                : cover.Proposed is not null ? PortabilityText.C("Summary.PreviewReady", "Preview ready. Apply cover to save this choice.")
                : cover.Normalization is { Image: null } ? PortabilityText.C("Summary.ImageRejected", "This image could not be used. Choose another image.")
                : cover.Health.Health switch
                {
                    CoverHealth.Absent => PortabilityText.C("Summary.CoverAbsent", "No cover. Studio default artwork is used."),
                    CoverHealth.Valid => PortabilityText.C("Summary.CoverAvailable", "Current cover is available. Choose another image to replace it."),
                    _ => PortabilityText.C("Summary.CoverRetry", "Cover unavailable. Replace it or retry the check.")
                };
        }
        if (kind == "Export" && operation?.Export is { } result)
        {
            if (omission is not null) return PortabilityText.C("Summary.Omission", "Your confirmation is required to export without the cover.");
            if (!result.Success)
            {
                // A source change is checked before a write failure, so an export refused because
                // the Profile changed never gets the folder-permission advice.
                return ProfileChanged(result)
                    ? PortabilityText.C("Summary.ExportStale", "The Profile changed while this window was open, so it was not exported.")
                    : WriteFailure(result)
                        ? PortabilityText.C("Summary.ExportFailed", "The Profile was not exported. Check that you can save to the selected folder, or choose another destination.")
                        : PortabilityText.C("Summary.ExportRefused", "The Profile was not exported. The details below explain why.");
            }
            return PortabilityText.C("Summary.Exported", "Profile exported.");
        }
        if (kind == "Duplicate" && operation?.Duplicate is { } duplicate)
        {
            return duplicate.Success ? PortabilityText.C("Summary.Duplicated", "Independent copy created. It has not been activated.")
                : PortabilityText.C("Summary.DuplicateFailed", "The copy could not be created. Review this Profile's warnings and check that its audio files are available.");
        }
        if (kind == "Import" && operation?.Import is { } import)
        {
            if (import.Profile is not null)
            {
                return import.OmittedCover is not null
                    ? PortabilityText.C("Summary.ImportedWithoutCover", "Profile imported. Its optional cover was unavailable, so default artwork is shown.")
                    : PortabilityText.C("Summary.Imported", "Profile imported. It has not been activated.");
            }
            if (import.Candidate is not null)
            {
                return PortabilityText.C("Summary.RepairImport", "Some content needs correction. Choose Review imported Profiles in your library to continue.");
            }
            // Diagnostics are grouped by their import summary key, giving one sentence per group
            // taken from the group's first diagnostic. Several diagnostics of the same kind
            // therefore appear once.
            var imported = import.Diagnostics.GroupBy(d => StudioDiagnosticProjection.ImportSummary(d.Code)).Select(g => new IssueCopy(g.Key, StudioDiagnosticProjection.ImportSummaryDisplay(g.First().Code))).ToArray();
            return PortabilityText.C("Summary.ImportFailed", "The file was not imported. " + string.Join(" ", imported.Select(x => x.Canonical)), WorkspaceText.Join(" ", imported.Select(x => (object)x.Display).ToArray()));
        }
        return "";
    }
    /// <summary>
    /// Appends a wrapping text block to the end of the body, so its position depends on when it is
    /// called during construction.
    /// </summary>
    private TextBlock Label(object value)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 12) };
        text.BindValue(TextBlock.TextProperty, value);
        body.Children.Add(text);
        return text;
    }
    /// <summary>
    /// Opens Explorer with the exported file selected, using the path Refresh stored in the
    /// button's Tag. Nothing happens if the file no longer exists, and launch failures are reported
    /// to the model instead of being thrown.
    /// </summary>
    private void ShowExportedFile()
    {
        if (showExported?.Tag is not string destination || !File.Exists(destination))
        {
            return;
        }
        // Explorer is resolved from the Windows folder and started without the shell, with the
        // path quoted inside the /select argument.
        var explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
        try
        {
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(explorer, "/select,\"" + destination + "\"") { UseShellExecute = false });
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            model.ReportPresentationFailure(IssueCopy.Text("Studio.Notice.OperationStartFailed", "The operation could not start. Check the selected Profile or file and try again. If it continues, use Send Report."), error);
        }
    }
    /// <summary>
    /// Builds a left-aligned button whose wrapping text follows the button's foreground. It gets
    /// the compact style, or the primary style for the listed ids. Its automation id is set, and
    /// its automation name is bound to the same label.
    /// </summary>
    internal static Button Button(Panel parent, string id, object label, Action action)
    {
        var button = new Button { Content = new TextBlock { TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0, 4, 8, 4), Padding = new Thickness(11, 7, 11, 7), MinHeight = 32, HorizontalAlignment = HorizontalAlignment.Left };
        ((TextBlock)button.Content).BindValue(TextBlock.TextProperty, label);
        ((TextBlock)button.Content).SetBinding(TextBlock.ForegroundProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1) });
        button.SetResourceReference(StyleProperty, "Studio.CompactButton");
        if (id is "ApplyProfileCover" or "SelectExportDestination" or "ConfirmDuplicateProfile" or "SelectImportSource" or "ConfirmOverwriteExport" or "ConfirmExportWithoutCover" or "ApplyCandidateRepair")
        {
            button.SetResourceReference(StyleProperty, "Studio.Primary");
        }

        AutomationProperties.SetAutomationId(button, id);
        button.BindValue(AutomationProperties.NameProperty, label);
        // The handler ignores the event arguments and calls the action directly; asynchronous work
        // goes through Queue in the action itself.
        button.Click += (_, _) => action();
        parent.Children.Add(button);
        return button;
    }
}
