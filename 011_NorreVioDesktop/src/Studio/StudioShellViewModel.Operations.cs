/*
 * Nested helper classes of the Studio shell view model, each holding the inputs of one
 * asynchronous job as fields and running that job against the owner's session. The duplicate and
 * export jobs first check that their captured intent is still current. They then call the matching
 * session method with the operation's cancellation token and a Progress built around their own
 * ReportProgress. Finally they turn the result into the operation's StatusCopy, or hand any
 * exception to the owner's Failure. The import job has no catch, so its exceptions reach whichever
 * caller awaits it. Device observation lists devices off the UI thread and drops its result once a
 * newer observation has started. The two matcher classes each hold one captured value for use as a
 * predicate.
 */
using System;
using System.Buffers;
using System.Collections.Immutable;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.MicrophoneIntegration;
namespace NorreVio.Desktop.Studio;

public sealed partial class StudioShellViewModel : INotifyPropertyChanged, IAsyncDisposable
{
    private sealed partial class DeviceObservation
    {
        public StudioShellViewModel owner;
        /// <summary>
        /// Observation number taken when this run was started. The run compares it with the owner's
        /// deviceObservationSequence, so a run that a later one has overtaken writes no endpoints.
        /// </summary>
        public long sequence;
        /// <summary>
        /// Publishes a "checking" message, lists inputs and outputs on the thread pool, then stores
        /// the endpoints with a success message, or empty endpoints with a failure message. A
        /// missing device source yields an empty array rather than an error. If both sources are
        /// missing, the message says devices cannot be checked.
        /// </summary>
        internal async Task ObserveDevicesAsync()
        {
            // Clears the previous failure text before the wait, so an old exception is not shown
            // next to the new "checking" state.
            owner.DeviceObservationDetails = null;
            owner.deviceObservationCopy = IssueCopy.Text(
                "Microphones.Device.Checking",
                "Checking local recording and listening device availability…");
            owner.Notify(null);
            try
            {
                // Enumeration can block, so it runs on the thread pool. Both lists are copied into
                // arrays there, so the UI thread never enumerates a live device source.
                var observation = await Task.Run(() =>
                {
                    var inputs = owner.recordingDevices?.EnumerateInputs().ToArray() ??
                        Array.Empty<RecordingEndpoint>();
                    var outputs = owner.outputDevices?.Invoke().ToArray() ??
                        Array.Empty<LocalRenderEndpoint>();
                    return (inputs, outputs);
                });
                // Returns without touching the endpoints when the owner is disposed or another
                // observation began meanwhile. The finally block still clears the pending flag in
                // that case.
                if (owner.disposed || sequence != owner.deviceObservationSequence)
                {
                    return;
                }

                owner.recordingEndpoints = observation.inputs;
                owner.outputEndpoints = observation.outputs;
                owner.deviceObservationCopy = owner.recordingDevices is null && owner.outputDevices is null
                    ? IssueCopy.Text(
                        "Microphones.Device.CannotCheck",
                        "Local devices cannot be checked right now. Your saved choices are retained.")
                    : IssueCopy.Text(
                        "Microphones.Device.Checked",
                        "Device availability checked. Devices are checked again when recording or playback starts.");
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // Any failure other than out-of-memory leaves no stale endpoints behind: both
                // lists become empty and the full exception text is kept as the details.
                owner.recordingEndpoints = Array.Empty<RecordingEndpoint>();
                owner.outputEndpoints = Array.Empty<LocalRenderEndpoint>();
                owner.DeviceObservationDetails = error.ToString();
                owner.deviceObservationCopy = IssueCopy.Text(
                    "Microphones.Device.Failed",
                    "Recording and listening devices could not be checked. Reconnect your device if needed, then try Check devices again.");
            }
            finally
            {
                // Runs on every path, including the stale return, so the pending flag is always
                // cleared. Notify is skipped after disposal.
                owner.deviceObservationPending = false;
                if (!owner.disposed)
                {
                    owner.Notify();
                }
            }
        }
    }
    /// <summary>
    /// Holds one endpoint issue so that rows can be filtered by equality of their endpoint with the
    /// issue's endpoint.
    /// </summary>
    private sealed class EndpointIssueMatch
    {
        public StudioEndpointIssue issue;
        internal bool Matches(StudioEndpointRow row) => row.Endpoint == issue.Endpoint;
    }
    /// <summary>
    /// Duplicates a Profile that is not active, identified only by its id. Its editor issues are
    /// the owner's TimeoutCopyIssues at run time, not a list supplied by the caller.
    /// </summary>
    private sealed class InactiveProfileDuplicate
    {
        public StudioShellViewModel owner;
        public StudioInactiveProfileIntent intent;
        public StudioPortabilityOperation operation;
        public Action<ProfileCopyProgress> progressHandler;
        internal async Task RunAsync()
        {
            try
            {
                // A stale intent ends the job with a stale-duplicate status and no session call.
                // The job returns normally, so no failure is recorded.
                if (!owner.IsInactiveProfileIntentCurrent(intent)) { operation.StatusCopy = PortabilityText.C("Status.StaleDuplicate", "Stale duplicate intent. Re-evaluate the current Profile."); return; }
                // The progress delegate is created on first use and cached in progressHandler.
                // Reports are delivered through a Progress instance, which posts to the context
                // captured when it is built.
                operation.Duplicate = await owner.session.DuplicateProfileAsync(
                    intent.ProfileId,
                    ImmutableArray.ToImmutableArray(owner.TimeoutCopyIssues()),
                    new Progress<ProfileCopyProgress>(progressHandler ?? (progressHandler = new Action<ProfileCopyProgress>(this.ReportProgress))),
                    operation.Cancellation.Token);
                StudioShellViewModel.SetDuplicateStatus(operation, operation.Duplicate);
            }
            catch (Exception e) { owner.Failure(operation, e); }
        }
        internal void ReportProgress(ProfileCopyProgress p)
        {
            owner.Progress(operation, p);
        }
    }
    /// <summary>
    /// Export of a Profile seen through inspection. It uses intent.Source instead of a workspace
    /// copy and passes the destination captured beforehand through to the session.
    /// </summary>
    private sealed class InspectionExport
    {
        public StudioShellViewModel owner;
        public StudioInspectionExportIntent intent;
        public StudioPortabilityOperation operation;
        public string path;
        public bool overwrite;
        public ImmutableArray<ProfileCopyDiagnostic> editorIssues;
        public ExportWithoutCoverConfirmation omission;
        public ProfileExportDestination expectedDestination;
        public Action<ProfilePortabilityProgress> progressHandler;
        internal async Task RunAsync()
        {
            try
            {
                // The intent is rechecked just before the write, so an export confirmed against an
                // older Profile or destination never starts.
                if (!owner.IsInspectionExportCurrent(intent)) { operation.StatusCopy = PortabilityText.C("Status.StaleExport", "Stale export intent. Re-evaluate the current Profile and destination."); return; }
                operation.Export = await owner.session.ExportInspectedProfileAsync(
                    intent.Source,
                    path,
                    overwrite,
                    editorIssues,
                    new Progress<ProfilePortabilityProgress>(
                        progressHandler ?? (progressHandler = new Action<ProfilePortabilityProgress>(this.ReportProgress))),
                    operation.Cancellation.Token,
                    omission,
                    expectedDestination);
                StudioShellViewModel.SetExportStatus(operation, operation.Export);
            }
            catch (Exception error)
            {
                owner.Failure(operation, error);
            }
        }
        internal void ReportProgress(ProfilePortabilityProgress p)
        {
            owner.Progress(operation, p);
        }
    }
    /// <summary>
    /// Snapshot of the navigation generation, workspace request version, active Profile and
    /// accepted context generation. IsCurrent is true only while the owner is not disposed and all
    /// four still match.
    /// </summary>
    private sealed class ContextGuard
    {
        public StudioShellViewModel owner;
        public long navigation;
        public long workspaceVersion;
        public Guid profileId;
        public long acceptedContext;
        internal bool IsCurrent() => !owner.disposed && navigation == owner.navigationGeneration &&
            owner.session.WorkspaceRequestVersion == workspaceVersion &&
            owner.session.View.ActiveProfile == profileId &&
            owner.session.View.ContextGeneration == acceptedContext;
    }
    /// <summary>
    /// Matches recovery observations by kind and operation id. A null id matches only entries whose
    /// id is also null.
    /// </summary>
    private sealed class RecoveryMatch
    {
        public PortabilityRecoveryKind kind;
        public Guid? id;
        internal bool Matches(AutomaticPortabilityObservation o) =>
            o.Entry.Kind == kind && o.Entry.OperationId == id;
    }
    /// <summary>
    /// Export of the current workspace Profile from a captured intent, passing path, overwrite,
    /// editor issues, cover-omission confirmation and expected destination to the session
    /// unchanged.
    /// </summary>
    private sealed class ProfileExport
    {
        public StudioShellViewModel owner;
        public StudioProfileIntent intent;
        public StudioPortabilityOperation operation;
        public string path;
        public bool overwrite;
        public ImmutableArray<ProfileCopyDiagnostic> editorIssues;
        public ExportWithoutCoverConfirmation omission;
        public ProfileExportDestination expectedDestination;
        public Action<ProfilePortabilityProgress> progressHandler;
        internal async Task RunAsync()
        {
            try
            {
                // Same stale check as the other jobs. It compares workspace, navigation,
                // destination and both revisions through IsProfileIntentCurrent.
                if (!owner.IsProfileIntentCurrent(intent)) { operation.StatusCopy = PortabilityText.C("Status.StaleExport", "Stale export intent. Re-evaluate the current Profile and destination."); return; }
                operation.Export = await owner.session.ExportProfileAsync(intent.Copy, path, overwrite, editorIssues, new Progress<ProfilePortabilityProgress>(progressHandler ?? (progressHandler = new Action<ProfilePortabilityProgress>(this.ReportProgress))), operation.Cancellation.Token, omission, expectedDestination);
                StudioShellViewModel.SetExportStatus(operation, operation.Export);
            }
            catch (Exception error)
            {
                owner.Failure(operation, error);
            }
        }
        internal void ReportProgress(ProfilePortabilityProgress p)
        {
            owner.Progress(operation, p);
        }
    }
    /// <summary>
    /// Duplicate of the current workspace Profile. Unlike the inactive-Profile job, it uses the
    /// editor issues passed in with the intent copy.
    /// </summary>
    private sealed class ProfileDuplicate
    {
        public StudioShellViewModel owner;
        public StudioProfileIntent intent;
        public StudioPortabilityOperation operation;
        public ImmutableArray<ProfileCopyDiagnostic> editorIssues;
        public Action<ProfileCopyProgress> progressHandler;
        internal async Task RunAsync()
        {
            try
            {
                if (!owner.IsProfileIntentCurrent(intent)) { operation.StatusCopy = PortabilityText.C("Status.StaleDuplicate", "Stale duplicate intent. Re-evaluate the current Profile."); return; }
                operation.Duplicate = await owner.session.DuplicateProfileAsync(intent.Copy, editorIssues, new Progress<ProfileCopyProgress>(progressHandler ?? (progressHandler = new Action<ProfileCopyProgress>(this.ReportProgress))), operation.Cancellation.Token);
                StudioShellViewModel.SetDuplicateStatus(operation, operation.Duplicate);
            }
            catch (Exception e) { owner.Failure(operation, e); }
        }
        internal void ReportProgress(ProfileCopyProgress p)
        {
            owner.Progress(operation, p);
        }
    }
    private sealed partial class ProfileImport
    {
        public StudioPortabilityOperation operation;
        public StudioShellViewModel owner;
        public string path;
        public Action<ProfilePortabilityProgress> progressHandler;
        /// <summary>
        /// Imports a package file. This method has no catch: cancellation and errors propagate to
        /// RunPortability, which turns them into the cancelled or failed status.
        /// </summary>
        internal async Task RunAsync()
        {
            var result = await owner.session.ImportProfileAsync(path, new Progress<ProfilePortabilityProgress>(
                progressHandler ?? (progressHandler = new Action<ProfilePortabilityProgress>(this.ReportProgress))), operation.Cancellation.Token);
            operation.Import = result;
            var r = operation.Import;
            // The status is the commit outcome joined by ": " to one of four parts. It shows the
            // registered Profile's name, or the failure detail when there is neither a profile nor
            // a candidate, or "Package rejected." when there is no detail either, or a repair hint
            // when a candidate exists.
            operation.StatusCopy = IssueCopy.Join(
                ": ",
                new IssueCopy(r.Outcome.ToString(), PortabilityText.Commit(r.Outcome)),
                r.Profile is { } imported
                    ? PortabilityText.C("Status.Imported", imported.Content.Name + " registered. No activation requested.", imported.Content.Name)
                    : r.Candidate is null
                        ? r.Detail is { } d
                            ? new IssueCopy(d, new PresentationTextDisplay(PortabilityResultPresentation.For(r)))
                            : PortabilityText.C("Status.PackageRejected", "Package rejected.")
                        : PortabilityText.C("Status.RepairImport", "Content needs correction; choose Review imported Profiles in your library."));
            // An omitted optional cover does not fail the import. Its reason and detail are
            // appended on a new line.
            if (r.OmittedCover is { } omitted)
            {
                operation.StatusCopy = IssueCopy.Join(
                    "\n",
                    operation.StatusCopy,
                    PortabilityText.C(
                        "Status.OmittedCover",
                        "Optional cover omitted: " + omitted.Reason + ". " + omitted.Detail,
                        omitted.Reason.ToString(),
                        new PresentationTextDisplay(PortabilityResultPresentation.For(omitted))));
            }
            // Each diagnostic adds one "Code: Detail" line after the status.
            if (!r.Diagnostics.IsDefaultOrEmpty)
            {
                operation.StatusCopy = IssueCopy.Join(
                    "\n",
                    operation.StatusCopy,
                    new IssueCopy(
                        string.Join("\n", r.Diagnostics.Select(d => d.Code + ": " + d.Detail)),
                        PortabilityText.ImportDiagnostics(r.Diagnostics)));
            }
        }
        internal void ReportProgress(ProfilePortabilityProgress p)
        {
            owner.Progress(operation, p);
        }
    }
}
