/*
 * Runs three dispatcher-thread workflows against the session: confirming or rejecting a pending
 * global binding review, switching the shown workspace into editing, and exporting an inspected
 * profile for the community. Each workflow checks dispatcher access first and then does its
 * session work asynchronously. Before it writes any result, it checks again that the view model is
 * not disposed and that its context is still current. That context is the review id, the
 * navigation generation or the export intent. The confirmation and editing paths set a pending
 * marker for as long as they run, clear it in finally, and then call Notify(null).
 */
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Windows.Automation.Peers;
using System.Windows.Automation;
using System.Windows.Automation.Provider;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using NorreVio.Cover.Windows;
using NorreVio.Overlay;
using NorreVio.Core.Application;
using NorreVio.Core.Domain;
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Localization;
using LocalizedMessage = NorreVio.Localization.LocalizedMessage;

namespace NorreVio.Desktop.Studio;

public sealed partial class StudioShellViewModel : INotifyPropertyChanged, IAsyncDisposable
{

    private async Task ConfirmBindingReviewAsync(Guid reviewId, bool accept)
    {
        dispatcher.VerifyAccess();
        // The guard returns when the view model is disposed, when no review is shown, or when the
        // id belongs to another review. Add returning false means a confirmation is already in
        // flight, so a repeated request is ignored rather than run twice.
        if (this.disposed || this.SettingsBindingReview is not { } active || active.Id != reviewId || !this.pendingSettings.Add("Binding confirmation"))
        {
            return;
        }

        // ConfirmGlobalBinding runs on the thread pool so the dispatcher stays free. The task is
        // recorded in settingsWork until the finally block removes it.
        var confirmation = Task.Run(() => this.session.ConfirmGlobalBinding(reviewId, accept));
        this.settingsWork.Add(confirmation);
        try
        {
            BindingConfirmation result = await confirmation;
            // While the await was pending, the review may have been replaced or the view model
            // disposed. The result is applied only if the same review is still shown.
            if (this.disposed || this.SettingsBindingReview is not { } current || current.Id != reviewId)
            {
                return;
            }

            this.SettingsBindingConfirmation = result;
            this.SettingsBindingReview = null;
            // Any BindingConfirmation value other than the three listed gets the generic Resolved
            // message.
            this.BindingStatusMessage = result switch
            {
                BindingConfirmation.Applied => new LocalizedMessage("Settings.Binding.Applied", this.SettingsSaveSummary),
                BindingConfirmation.Cancelled => new LocalizedMessage("Settings.Binding.AssignmentCancelled"),
                BindingConfirmation.RefreshRequired => new LocalizedMessage("Settings.Binding.Changed"),
                _ => new LocalizedMessage("Settings.Binding.Resolved")
            };
            // Records whether the current status message reports a successful apply.
            this.bindingAppliedStatus = result == BindingConfirmation.Applied;
            this.CapturedGlobalAction = null;
            this.CapturedGlobalBinding = null;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // On failure, the review and the captured binding are cleared only when that same
            // review is still shown. The exception text is kept for the technical details view.
            if (!this.disposed && this.SettingsBindingReview?.Id == reviewId)
            {
                this.SettingsBindingReview = null;
                this.CapturedGlobalAction = null;
                this.CapturedGlobalBinding = null;
                this.SettingsTechnicalDetails = exception.ToString();
                this.BindingStatusMessage = new LocalizedMessage("Settings.Binding.ConfirmFailed");
            }
        }
        finally
        {
            this.settingsWork.Remove(confirmation);
            // Removing the marker in finally lets a later confirmation pass the guard again, even
            // after this one failed.
            this.pendingSettings.Remove("Binding confirmation");
            if (!this.disposed)
            {
                Notify(null);
            }
        }
    }

    private async Task EnterWorkspaceEditingAsync()
    {
        this.dispatcher.VerifyAccess();
        if (!this.CanEditWorkspace || this.Workspace is not { } presentation)
        {
            return;
        }

        // The navigation generation is taken as a snapshot here. If navigation moves on during any
        // await, the counters differ and the late results are discarded.
        long generation = this.navigationGeneration;
        // Without a workspace-specific cancellation source, the view model lifetime token is used.
        CancellationToken cancellation = (this.workspaceCancellation?.Token ?? this.lifetime.Token);
        // The pending flag is raised and published before the first await so the UI can reflect
        // it. It is cleared in finally on every path.
        this.inputModeRequestPending = true;
        this.Notify(null);
        try
        {
            ProfileWorkspaceObservation observation = await this.session.InspectProfileWorkspaceAsync(presentation.ProfileId, cancellation);
            if (this.disposed || generation != this.navigationGeneration || cancellation.IsCancellationRequested)
            {
                return;
            }

            // Opening is tied to the token from the inspection just made, and each attempt uses a
            // new Guid.
            var result = await this.session
                .OpenProfileWorkspaceAsync(presentation.ProfileId, observation.Token, Guid.NewGuid(), cancellation);
            if (this.disposed || generation != this.navigationGeneration || cancellation.IsCancellationRequested)
            {
                return;
            }

            this.workspaceEvidence = result;
            // The keyboard enters editing only when a capability was granted and the session still
            // reports it as current.
            if (result.Capability is { } capability && this.session.IsWorkspaceCurrent(capability))
            {
                await this.Keyboard.EnterWorkspaceEditing(capability);
            }
            // After the keyboard await, only disposal and navigation are checked again, not
            // cancellation.
            if (this.disposed || generation != this.navigationGeneration)
            {
                return;
            }

            // AuthoringAvailable is evaluated again after the keyboard await, so it reflects
            // whether the capability is still current at this point.
            this.Workspace = StudioWorkspacePresentation.From(result, presentation.Name, this.session.GetProfileState(presentation.ProfileId)) with
            {
                AuthoringAvailable = result.Capability is { } late && this.session.IsWorkspaceCurrent(late)
            };
            this.lifecycleMessage = this.Workspace.IsReadOnly
                ? IssueCopy.Text("Lifecycle.EditingUnavailable", "Editing is unavailable in the current context. Review Issues and check the selected Profile.")
                : null;
            this.activationDetail = result.ToString();
            // Managed audio conversion starts only for a workspace that can actually be authored.
            if (this.Workspace.AuthoringAvailable)
            {
                StartManagedAudioConversion(presentation.ProfileId);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Cancellation through the active token ends silently. Any other failure except
            // OutOfMemoryException keeps its text as activation detail and shows a retry message.
            this.activationDetail = exception.ToString();
            this.lifecycleMessage = IssueCopy.Text("Lifecycle.EditingStartFailed", "Editing could not start. Review Issues before retrying.");
        }
        finally
        {
            this.inputModeRequestPending = false;
            if (!this.disposed)
            {
                Notify(null);
            }
        }
    }

    internal async Task<StudioCommunityExport> ExportCommunityAsync(StudioInspectionExportIntent? intent, string? path, IProgress<ProfilePortabilityProgress> progress, CancellationToken ct)
    {
        dispatcher.VerifyAccess();
        StudioCommunityExport result;
        // A stale intent fails without touching the session or the file system. The result carries
        // no path, a length of 0 and a stale-export message.
        if (!IsInspectionExportCurrent(intent))
        {
            result = new StudioCommunityExport(false, null, 0, PortabilityText.C("Status.StaleExport", "Stale export intent. Re-evaluate the current Profile and destination."), false);
        }
        else
        {
            ProfileExportResult export = await session
                .ExportInspectedProfileAsync(intent.Source, path!, false, TimeoutCopyIssues().ToImmutableArray(), progress, ct)
                ;
            // If either format reports cancellation, the result is unsuccessful with no message
            // and the cancelled flag set.
            if (export.Profile8?.Status == Profile8ExportStatus.Cancelled
                || export.Profile7?.Status == Profile7ExportStatus.Cancelled)
            {
                result = new StudioCommunityExport(false, null, 0, null, true);
            }
            else if (!export.Success || !File.Exists(path))
            {
                // Failure also covers a reported success where no file exists at the path. The
                // diagnostics become the message when there are any. With two diagnostics, the
                // plain text joins their details with a space, while the display form puts each
                // presentation on its own line.
                ProfileCopyDiagnostic[] issues = export.Readiness.Diagnostics.IsDefaultOrEmpty
                    ? Array.Empty<ProfileCopyDiagnostic>()
                    : export.Readiness.Diagnostics.ToArray();
                result = new StudioCommunityExport(
                    false,
                    null,
                    0,
                    issues.Length == 0
                        ? (export.Write.Detail is { } detail
                            ? new IssueCopy(detail, detail)
                            : IssueCopy.Text("Publish.Result.Failed", "The publication could not be completed. Nothing was published."))
                        : new IssueCopy(
                            string.Join(" ", issues.Select(d => d.Detail)),
                            WorkspaceText.Join(Environment.NewLine, issues.Select<ProfileCopyDiagnostic, object>(d => new PresentationTextDisplay(ProfileCopyPresentation.For(d))).ToArray())),
                    false);
            }
            else
            {
                // On success, the result carries the path and the written file's length in bytes.
                result = new StudioCommunityExport(true, path, new FileInfo(path!).Length, null, false);
            }
        }

        return result;
    }
}
