/*
 * Builds, on every read of CurrentIssues, a fresh list of the Studio's current problems by polling
 * state held across the view model: per-profile authoring issues, save and operation failures,
 * audio device and playback state, microphone integration, overlay, lifecycle and deactivation
 * results. Authoring problems are turned into rows by StudioCurrentIssueProjection. Every other
 * row goes through the local Add helper, which stores the canonical text of each IssueCopy and
 * lets StudioIssuePresentation attach the display copies. The getter must run on the dispatcher
 * thread. A final pass keeps only the first row for each Id, so rows added earlier win over later
 * rows with the same Id.
 */
namespace NorreVio.Desktop.Studio;

using System.Collections.Immutable;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Threading;
using NorreVio.Audio;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Input;
using NorreVio.MicrophoneIntegration;
using NorreVio.Reporting.Client;
using NorreVio.Reporting.Contracts;

public sealed partial class StudioShellViewModel
{
    /// <summary>
    /// Nothing is cached: each read re-evaluates every source below and returns a new array that
    /// reflects their state at that moment.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<StudioCurrentIssue> CurrentIssues
    {
        get
        {
            // VerifyAccess throws InvalidOperationException when called from any thread other than
            // the dispatcher's, which keeps every read of the view model state below on that one
            // thread.
            dispatcher.VerifyAccess();
            var rows = new System.Collections.Generic.List<StudioCurrentIssue>();
            // The profile set is the listed cards plus the workspace profile and the active
            // profile. OfType<Guid> drops whichever of those two is null, and Distinct stops a
            // profile that appears in several places from being projected twice. For example,
            // cards A and B with workspace B and no active profile yield A then B.
            foreach (var id in Profiles.Select(p => p.ProfileId)
                .Concat(new Guid?[] { Workspace?.ProfileId, session.View.ActiveProfile }.OfType<Guid>()).Distinct())
            {
                var doc = session.GetProfileState(id).Working?.Content;
                // A profile without loaded working content contributes no authoring rows at all.
                if (doc is null)
                {
                    continue;
                }

                // ToList copies the session's issues into a new list, so the rejected result's
                // issues can be appended without changing the session's collection.
                var authoring = session.GetWorkspaceAuthoringIssues(id).ToList();
                var result = LastAuthoringResult;
                // The last authoring result is merged only when it was rejected, targeted this
                // profile and was computed against the same working revision. For example, a
                // rejection recorded at revision 4 is ignored once the working document is at
                // revision 5.
                if (result is { Accepted: false } && result.Context.Workspace.ProfileId == id
                    && result.Context.WorkingRevision == doc.Revision)
                {
                    // Issues on the CurrentProfile and Operation fields are filtered out; only
                    // issues on the remaining fields are projected against this document.
                    authoring.AddRange(result.Issues.Where(i => i.Field is
                        not (AuthoringField.CurrentProfile or AuthoringField.Operation)));
                }

                // Authoring rows are added before any Add call, so in the final Id dedupe they
                // take precedence over a later row with the same Id.
                rows.AddRange(StudioCurrentIssueProjection.Authoring(doc, authoring));
            }

            // The Id carries the failed revision, so a failure at a new settings revision produces
            // a different row Id from an earlier failure.
            if (SettingsDurability.State == SaveState.Failed)
            {
                // The technical text joins the save diagnostic and the recorded error with a
                // newline.
                Add(
                    $"Persistence/Settings/{SettingsDurability.ErrorRevision}",
                    IssueCopy.Text("Issues.Persistence.Settings.Category", "Settings save"),
                    AuthoringIssueSeverity.Error,
                    IssueCopy.Text("Issues.Persistence.Settings.Item", "Settings"),
                    IssueCopy.Text("Issues.Persistence.Settings.Problem", "Settings could not be saved or confirmed on disk."),
                    IssueCopy.Text("Issues.Persistence.Settings.Impact", "The latest preferences may not be restored next time."),
                    IssueCopy.Text("Issues.Persistence.Settings.Resolution", "Use Retry Save in Settings and review the result."),
                    SettingsSaveDiagnostic + "\n" + SettingsDurability.Error,
                    StudioDestination.Settings);
            }

            // This Id and the next three ("Settings/Operation", "Diagnostics/Save",
            // "Input/Unavailable") are fixed strings, so each of these kinds yields at most one
            // row per read.
            if (AuthoringFailure is { } authoringDiagnostic)
            {
                Add(
                    "Studio/AuthoringOperation",
                    IssueCopy.Text("Issues.Studio.AuthoringOperation.Category", "Editing operation"),
                    AuthoringIssueSeverity.Error,
                    IssueCopy.Text("Issues.Studio.AuthoringOperation.Item", "Profile editing or key capture"),
                    IssueCopy.Text("Issues.Studio.AuthoringOperation.Problem", "An editing or key-capture operation could not finish."),
                    IssueCopy.Text("Issues.Studio.AuthoringOperation.Impact", "The requested result is not confirmed."),
                    IssueCopy.Text("Issues.Studio.AuthoringOperation.Resolution", "Open the current Profile, check the affected item and retry the operation."),
                    authoringDiagnostic,
                    StudioDestination.Profiles);
            }
            // Any non-null settings technical detail is reported as an Error and routed to the
            // Settings destination.
            if (SettingsTechnicalDetails is { } settingsDiagnostic)
            {
                Add(
                    "Settings/Operation",
                    IssueCopy.Text("Issues.Settings.Operation.Category", "Settings operation"),
                    AuthoringIssueSeverity.Error,
                    IssueCopy.Text("Issues.Settings.Operation.Item", "Settings"),
                    IssueCopy.Text("Issues.Settings.Operation.Problem", "A settings or shortcut operation could not finish."),
                    IssueCopy.Text("Issues.Settings.Operation.Impact", "The requested change is not confirmed by this operation."),
                    IssueCopy.Text("Issues.Settings.Operation.Resolution", "Open the affected setting, check its value and try again."),
                    settingsDiagnostic,
                    StudioDestination.Settings);
            }

            // A recorded runtime trace error becomes the diagnostics-save row; it is also routed
            // to Settings.
            if (runtimeTraceError is { } diagnosticSaveFailure)
            {
                Add(
                    "Diagnostics/Save",
                    IssueCopy.Text("Issues.Diagnostics.Save.Category", "Diagnostics save"),
                    AuthoringIssueSeverity.Error,
                    IssueCopy.Text("Issues.Diagnostics.Save.Item", "Diagnostic trace"),
                    IssueCopy.Text("Issues.Diagnostics.Save.Problem", "The diagnostic trace could not be saved."),
                    IssueCopy.Text("Issues.Diagnostics.Save.Impact", "No saved report is confirmed by this attempt."),
                    IssueCopy.Text("Issues.Diagnostics.Save.Resolution", "Check that the destination folder is available and writable, then retry."),
                    diagnosticSaveFailure,
                    StudioDestination.Settings);
            }

            // A non-null input diagnostic yields the keyboard input row, and its text becomes the
            // technical details.
            if (InputDiagnostic is { } inputFailure)
            {
                Add(
                    "Input/Unavailable",
                    IssueCopy.Text("Issues.Input.Unavailable.Category", "Keyboard input"),
                    AuthoringIssueSeverity.Error,
                    IssueCopy.Text("Issues.Input.Unavailable.Item", "Keyboard shortcuts"),
                    IssueCopy.Text("Issues.Input.Unavailable.Problem", "Keyboard input is unavailable."),
                    IssueCopy.Text("Issues.Input.Unavailable.Impact", "Gameplay shortcuts cannot be used reliably."),
                    IssueCopy.Text("Issues.Input.Unavailable.Resolution", "Open Settings and check the keyboard shortcuts. Send a report if they remain unavailable."),
                    inputFailure,
                    StudioDestination.Settings);
            }

            var selected = session.Settings.RecordingInput;
            // The check runs only after at least one device observation has finished and while
            // none is pending, so the endpoint list is compared only once an observation has
            // completed. A null selection means no input is chosen, and it is never flagged.
            if (selected is not null && !deviceObservationPending && deviceObservationSequence > 0
                && !recordingEndpoints.Any(candidate => candidate.Id == selected))
            {
                // The Id includes the selected input's value, and setting points the row at the
                // RecordingInput setting. The technical text joins the input status and the
                // device-observation status.
                Add(
                    $"Audio/RecordingInput/{selected.Value}",
                    IssueCopy.Text("Issues.Audio.RecordingInput.Category", "Recording input"),
                    AuthoringIssueSeverity.Warning,
                    IssueCopy.Text("Issues.Audio.RecordingInput.Item", "Recording input"),
                    IssueCopy.Text("Issues.Audio.RecordingInput.Problem", "The selected recording input is unavailable or could not be verified."),
                    IssueCopy.Text("Issues.Audio.RecordingInput.Impact", "A new recording may be unavailable; the saved input selection is retained."),
                    IssueCopy.Text("Issues.Audio.RecordingInput.Resolution", "Open Microphones and check Recording input."),
                    RecordingInputStatus + '\n' + DeviceObservationStatus,
                    StudioDestination.Microphones,
                    setting: "RecordingInput");
            }

            // Uses the same observation gate as the recording input check above.
            if (!deviceObservationPending && deviceObservationSequence > 0)
            {
                var output = session.Settings.LocalOutput;
                // Only the SpecificEndpoint mode names an endpoint to look up, so other output
                // modes and a null LocalOutput are never reported here.
                if (output?.Mode == LocalOutputMode.SpecificEndpoint
                    && !outputEndpoints.Any(candidate => candidate.Id == output.Endpoint?.Value))
                {
                    Add(
                        $"Audio/ListeningOutput/{output.Endpoint}",
                        IssueCopy.Text("Issues.Audio.ListeningOutput.Category", "Listening output"),
                        AuthoringIssueSeverity.Warning,
                        IssueCopy.Text("Issues.Audio.ListeningOutput.Item", "Listening output"),
                        IssueCopy.Text("Issues.Audio.ListeningOutput.Problem", "The selected listening output is unavailable or could not be verified."),
                        IssueCopy.Text("Issues.Audio.ListeningOutput.Impact", "Preview and local Monitoring may be unavailable. Microphone transmission is independent."),
                        IssueCopy.Text("Issues.Audio.ListeningOutput.Resolution", "Open Microphones and check Listening output."),
                        LocalDeviceDetails,
                        StudioDestination.Microphones,
                        setting: "LocalOutput");
                }
            }

            // Preview is read once into a local, so all the conditions below see the same value.
            var localPreview = Preview;
            // A failed preview is shown only while its request still matches current state: the
            // profile's working revision, the local output, the master gain, and a slot that still
            // exists and still holds the requested variant. If any of these differs, for example
            // the master gain was changed after the request, no row appears.
            if (localPreview is not null && localPreview.Stage == PreviewStage.Failed
                && session.GetProfileState(localPreview.Request.ProfileId).Working?.Content is { } previewProfile
                && previewProfile.Revision == localPreview.Request.ProfileRevision
                && localPreview.Request.Output == session.Settings.LocalOutput
                && localPreview.Request.MasterGain == session.Settings.MasterGain
                && SlotOwnership.FindSlot(previewProfile, new SlotTarget(
                        previewProfile.Id,
                        localPreview.Request.Location,
                        localPreview.Request.SlotId)) is { } previewSlot
                && previewSlot.Variants.Any(v => v.Id == localPreview.Request.Variant.Id))
            {
                // The failure is expressed as an OwnerUnavailable authoring issue located on the
                // preview's page, slot and variant, with Error severity, Uncertain currentness and
                // Operation origin, so it goes through the same projection as document issues.
                var no = new LocatedAuthoringIssue(
                    AuthoringIssueCode.OwnerUnavailable,
                    $"{localPreview}",
                    previewProfile.Id,
                    previewProfile.Revision,
                    AuthoringField.CurrentTarget,
                    localPreview.Request.PageId,
                    new SlotTarget(previewProfile.Id, localPreview.Request.Location, localPreview.Request.SlotId),
                    localPreview.Request.Variant.Id,
                    AuthoringIssueSeverity.Error,
                    AuthoringIssueCurrentness.Uncertain,
                    localPreview.Request.Id,
                    localPreview.Request.Variant.Asset)
                { Origin = AuthoringIssueOrigin.Operation };
                // Projected straight into rows rather than through Add, so the Ids of these rows
                // come from StudioCurrentIssueProjection.
                var rowsForPreviewTarget = StudioCurrentIssueProjection.Authoring(previewProfile, [no]);
                rows.AddRange(rowsForPreviewTarget);
            }

            var localRecording = Recording;
            // Only a Rejected recording is reported. The explicit Id check skips the add when a
            // row with this recording Id already exists; the final DistinctBy would also keep only
            // the earlier row.
            if (localRecording is not null
                && localRecording.Stage == RecordingStage.Rejected
                && !rows.Any(r => r.Id == $"Audio/Recording/{localRecording.OperationId}"))
            {
                // The row links to the RecordingInput setting, and the recording's ToString text
                // becomes the technical details.
                Add(
                    $"Audio/Recording/{localRecording.OperationId}",
                    IssueCopy.Text("Issues.Audio.Recording.Category", "Recording"),
                    AuthoringIssueSeverity.Warning,
                    IssueCopy.Text("Issues.Audio.Recording.Item", "Recording input"),
                    IssueCopy.Text("Issues.Audio.Recording.Problem", "The latest recording could not be published."),
                    IssueCopy.Text("Issues.Audio.Recording.Impact", "Existing Variants are unchanged. A fresh recording requires current input availability."),
                    IssueCopy.Text("Issues.Audio.Recording.Resolution", "Check Recording input and review the failure details before retrying."),
                    localRecording.ToString(),
                    StudioDestination.Microphones,
                    setting: "RecordingInput");
            }

            // Only issues flagged Current are considered, and each also needs a microphone row for
            // the same endpoint whose State is current.
            foreach (var issue in Microphones.Issues.Where(i => i.Current))
            {
                var state = Microphones.Rows.FirstOrDefault(r => r.Endpoint == issue.Endpoint)?.State;
                // A missing row or state gives null, which also fails the != true test, so such an
                // issue is skipped.
                if (state?.Current != true)
                {
                    continue;
                }

                // One row per endpoint, keyed by the endpoint in the Id and linked through
                // endpointId; the technical text joins the display summary and the issue's
                // ToString.
                Add(
                    $"Engine/Endpoint/{issue.Endpoint}",
                    IssueCopy.Text("Issues.Engine.Endpoint.Category", "Microphone integration"),
                    AuthoringIssueSeverity.Warning,
                    IssueCopy.Text("Issues.Engine.Endpoint.Item", "Microphone integration"),
                    IssueCopy.Text("Issues.Engine.Endpoint.Problem", "A microphone integration needs attention."),
                    IssueCopy.Text("Issues.Engine.Endpoint.Impact", "Transmission depends on the Engine’s current eligibility for this endpoint."),
                    IssueCopy.Text("Issues.Engine.Endpoint.Resolution", "Open Microphones to inspect the current integration before taking action."),
                    issue.DisplaySummary + "\n" + issue,
                    StudioDestination.Microphones,
                    endpointId: issue.Endpoint);
            }

            // Operation issues have no currentness filter, so each one is reported. The Id
            // combines endpoint and operation, so separate operations on one endpoint get separate
            // rows.
            foreach (var issue in Microphones.OperationIssues)
            {
                // The item text uses the matching microphone row's name when one exists, and the
                // generic Microphone wording otherwise.
                Add(
                    $"Engine/MemberOperation/{issue.Endpoint}/{issue.Operation}",
                    IssueCopy.Text("Issues.Engine.MemberOperation.Category", "Microphone setup"),
                    AuthoringIssueSeverity.Warning,
                    Microphones.Rows.FirstOrDefault(r => r.Endpoint == issue.Endpoint)?.Name is { } itemName
                        ? IssueCopy.Name(itemName)
                        : IssueCopy.Text("Issues.Engine.MemberOperation.FallbackItem", "Microphone"),
                    IssueCopy.Text("Issues.Engine.MemberOperation.Problem", "A microphone operation could not finish."),
                    IssueCopy.Text("Issues.Engine.MemberOperation.Impact", "The requested result is not confirmed."),
                    IssueCopy.Text("Issues.Engine.MemberOperation.Resolution", "Refresh microphone status before trying again. Send a report if the issue continues."),
                    issue.ToString(),
                    StudioDestination.Microphones,
                    endpointId: issue.Endpoint);
            }

            // The Id uses Microphones.OperationId, tying the row to the operation whose failure is
            // recorded.
            if (Microphones.CurrentFailure is { } microphoneFailure)
            {
                Add(
                    $"Engine/CurrentOperation/{Microphones.OperationId}",
                    IssueCopy.Text("Issues.Engine.CurrentOperation.Category", "Microphone Engine"),
                    AuthoringIssueSeverity.Error,
                    IssueCopy.Text("Issues.Engine.CurrentOperation.Item", "Microphone Engine"),
                    IssueCopy.Text("Issues.Engine.CurrentOperation.Problem", "The microphone Engine operation could not be completed or verified."),
                    IssueCopy.Text("Issues.Engine.CurrentOperation.Impact", "This does not establish that a microphone is disconnected. Local Preview and recording are separate."),
                    IssueCopy.Text("Issues.Engine.CurrentOperation.Resolution", "Review current microphone state and the operation details before retrying."),
                    microphoneFailure,
                    StudioDestination.Microphones);
            }

            // Requires both DiagnosticProblem and a non-null Diagnostic. The Id carries
            // diagnosticGeneration, and the problem text falls back to a fixed message when
            // DiagnosticSummary is null.
            if (DiagnosticProblem && Diagnostic is { } diagnostic)
            {
                Add(
                    $"Studio/Operation/{diagnosticGeneration}",
                    IssueCopy.Text("Issues.Studio.Operation.Category", "Studio operation"),
                    AuthoringIssueSeverity.Error,
                    IssueCopy.Text("Issues.Studio.Operation.Item", "Studio"),
                    DiagnosticSummary is { } summary
                        ? new IssueCopy(summary, DiagnosticSummaryDisplay)
                        : IssueCopy.Text("Issues.Studio.Operation.FallbackProblem", "The Studio operation could not finish."),
                    IssueCopy.Text("Issues.Studio.Operation.Impact", "The requested result is not confirmed."),
                    IssueCopy.Text("Issues.Studio.Operation.Resolution", "Check the affected item and try again. Send a report if the problem continues."),
                    diagnostic,
                    StudioDestination.Profiles);
            }

            // Only an operation with NeedsAttention set is reported. The resolution is chosen in
            // order: blocking issues in an import candidate point to reviewing imported Profiles;
            // otherwise an uncertain result gets the automatic-check text; otherwise the generic
            // guidance applies. The item joins Kind and Target with a middle dot.
            if (PortabilityOperation is { NeedsAttention: true } portability)
            {
                Add(
                    $"Persistence/Portability/{portability.RequestId}",
                    IssueCopy.Text("Issues.Persistence.Portability.Category", "Profile operations"),
                    AuthoringIssueSeverity.Error,
                    new IssueCopy(portability.Kind + " · " + portability.Target, WorkspaceText.Join(" · ", portability.KindDisplay, WorkspaceText.Name(portability.Target))),
                    portability.SummaryCopy,
                    IssueCopy.Text("Issues.Persistence.Portability.Impact", "A successful durable result has not been confirmed for this operation."),
                    portability.Import?.Candidate?.HasBlockingIssues == true
                        ? IssueCopy.Text("Issues.Persistence.Portability.ReviewImport", "Choose Review imported Profiles in your library to correct the affected content.")
                        : portability.Uncertain
                            ? IssueCopy.Text("Issues.Persistence.Portability.Unconfirmed", "NorreVio checks interrupted operations automatically and keeps existing data. Send a report if the result remains unconfirmed.")
                            : IssueCopy.Text("Issues.Persistence.Portability.Resolution", "Open the affected Profile operation and follow its guidance before retrying."),
                    portability.Status + "\n" + portability.Failure,
                    StudioDestination.Profiles,
                    profileId: portability.ProfileId);
            }

            // One row per card that has a cover diagnostic. The filter guarantees CoverDiagnostic
            // is non-null where the ! operator is applied below.
            foreach (var card in Profiles.Where(p => p.CoverDiagnostic is not null))
            {
                // The item's display text uses DisplayName when NamePresentation is set and the
                // plain card name otherwise.
                Add(
                    $"Profile/Cover/{card.ProfileId}",
                    IssueCopy.Text("Issues.Profile.Cover.Category", "Profile cover"),
                    AuthoringIssueSeverity.Warning,
                    IssueCopy.Text("Issues.Profile.Cover.Item", card.Name + " / Cover", card.NamePresentation is null ? WorkspaceText.Name(card.Name) : card.DisplayName),
                    IssueCopy.Text("Issues.Profile.Cover.Problem", "The Profile cover could not be displayed."),
                    IssueCopy.Text("Issues.Profile.Cover.Impact", "Audio and eligible Gameplay content remain available."),
                    IssueCopy.Text("Issues.Profile.Cover.Resolution", "Open the Profile and inspect its cover. Enter Editing explicitly before replacing it."),
                    card.CoverDiagnostic!,
                    StudioDestination.Profiles,
                    profileId: card.ProfileId);
            }

            // Startup restoration problems are listed only while no profile is active; once a
            // profile becomes active, the next read no longer includes this row.
            if (startupSeverity != AuthoringIssueSeverity.None && session.View.ActiveProfile is null)
            {
                Add(
                    "Application/Startup",
                    IssueCopy.Text("Issues.Application.Startup.Category", "Startup restoration"),
                    AuthoringIssueSeverity.Warning,
                    IssueCopy.Text("Issues.Application.Startup.Item", "Session restoration"),
                    new IssueCopy(startupSummary, startupDisplaySummary),
                    IssueCopy.Text("Issues.Application.Startup.Impact", "The saved operating mode was not automatically entered."),
                    IssueCopy.Text("Issues.Application.Startup.Resolution", "Review restoration details in Settings before choosing a Profile."),
                    startupStatus,
                    StudioDestination.Settings,
                    setting: "Restoration");
            }

            var monitoring = Projection?.Application.LastMonitoring;
            // Failed monitoring is reported only while monitoring is still enabled, the failed
            // attempt used the current local output, and the projection's Monitoring collection is
            // empty. Turning monitoring off or changing the output removes the row. A non-null
            // monitoring value implies Projection was non-null, which is why the ! operator is
            // applied to it.
            if (monitoring?.State?.Stage == MonitoringStage.Failed
                && session.Settings.MonitoringEnabled
                && monitoring.State.Output == session.Settings.LocalOutput
                && Projection!.Application.Monitoring.IsEmpty)
            {
                // The Id carries the playback id of the failed attempt, and the row links to the
                // MonitoringEnabled setting.
                Add(
                    $"Audio/Monitoring/{monitoring.State.PlaybackId}",
                    IssueCopy.Text("Issues.Audio.Monitoring.Category", "Local Monitoring"),
                    AuthoringIssueSeverity.Warning,
                    IssueCopy.Text("Issues.Audio.Monitoring.Item", "Gameplay Monitoring"),
                    IssueCopy.Text("Issues.Audio.Monitoring.Problem", "Local Monitoring could not play."),
                    IssueCopy.Text("Issues.Audio.Monitoring.Impact", "The listening failure does not determine microphone transmission success."),
                    IssueCopy.Text("Issues.Audio.Monitoring.Resolution", "Check Listening output in Microphones before trying local Monitoring again."),
                    monitoring.ToString(),
                    StudioDestination.Microphones,
                    setting: "MonitoringEnabled");
            }

            var overlay = Projection?.Overlay;
            // Both overlay rows require a presentation profile id; without one, neither check runs
            // even when diagnostics are set.
            if (overlay?.PresentationProfileId is { } overlayProfileId)
            {
                // The Id combines the profile and the overlay context generation. The item uses an
                // empty display string when ProfileTitle is null.
                if (overlay.CurrentPresentationDiagnostic is { } appearance)
                {
                    Add(
                        $"Overlay/Presentation/{overlayProfileId}/{overlay.ContextGeneration}",
                        IssueCopy.Text("Issues.Overlay.Presentation.Category", "Overlay appearance"),
                        AuthoringIssueSeverity.Warning,
                        IssueCopy.Text("Issues.Overlay.Presentation.Item", $"{overlay.ProfileTitle} / Appearance", overlay.ProfileTitle is { } title ? WorkspaceText.Name(title) : ""),
                        IssueCopy.Text("Issues.Overlay.Presentation.Problem", "The current Overlay presentation has a display limitation."),
                        IssueCopy.Text("Issues.Overlay.Presentation.Impact", "Text, font fallback or fitting may affect readability; this does not change Gameplay eligibility."),
                        IssueCopy.Text("Issues.Overlay.Presentation.Resolution", "Review Appearance and its display details in Studio. Enter Editing explicitly before changing it."),
                        appearance,
                        StudioDestination.Profiles,
                        profileId: overlayProfileId);
                }

                // The Id uses only the window generation, so this row does not change with the
                // presented profile, although it still links to that profile.
                if (overlay.CurrentHostDiagnostic is { } window)
                {
                    Add(
                        $"Overlay/Host/{overlay.WindowGeneration}",
                        IssueCopy.Text("Issues.Overlay.Host.Category", "Overlay window"),
                        AuthoringIssueSeverity.Error,
                        IssueCopy.Text("Issues.Overlay.Host.Item", "Overlay window"),
                        IssueCopy.Text("Issues.Overlay.Host.Problem", "The Overlay window operation could not be completed or confirmed."),
                        IssueCopy.Text("Issues.Overlay.Host.Impact", "The requested window state is not confirmed by this result."),
                        IssueCopy.Text("Issues.Overlay.Host.Resolution", "Review the current Profile and window details before retrying its visibility controls."),
                        window,
                        StudioDestination.Profiles,
                        profileId: overlayProfileId);
                }
            }

            // Each gameplay operation whose terminal state is uncertain becomes an Error row, and
            // the row stays for as long as the session reports that flag.
            foreach (var output in session.GetGameplayPresentation().Operations
                .Where(o => o.UncertainTerminal))
            {
                var gameplayProfile = session.GetProfileState(output.Target.ProfileId).Working?.Content;
                // The profile or slot may no longer exist. Both lookups tolerate null, and the
                // item text then falls back to the Unavailable Profile or Unavailable Slot
                // wording.
                var gameplaySlot = gameplayProfile is null ? null : SlotOwnership.FindSlot(gameplayProfile, output.Target);
                // The constructor receives Uncertain, but the object initializer runs afterwards
                // and sets Currentness to Stale, so the attached issue ends up Stale. The revision
                // falls back to the captured effective revision when the profile is gone, and
                // PageId is set only for page-local slot locations.
                var located = new LocatedAuthoringIssue(
                    AuthoringIssueCode.OwnerUnavailable,
                    $"{output}",
                    output.Target.ProfileId,
                    gameplayProfile?.Revision ?? output.CapturedEffectiveRevision,
                    PageId: (output.Target.Location as PageLocalLocation)?.PageId,
                    Slot: output.Target,
                    OperationId: output.PlaybackId,
                    Severity: AuthoringIssueSeverity.Error,
                    Currentness: AuthoringIssueCurrentness.Uncertain)
                { Origin = AuthoringIssueOrigin.Operation, Currentness = AuthoringIssueCurrentness.Stale };
                // The Id combines context generation and playback id, so each playback gets its
                // own row. The located issue is passed through Add's issue parameter.
                Add($"Audio/Gameplay/{output.ContextGeneration}/{output.PlaybackId}",
                    IssueCopy.Text("Issues.Audio.Gameplay.Category", "Gameplay transmission"),
                    AuthoringIssueSeverity.Error,
                    IssueCopy.Join(" / ",
                        gameplayProfile?.Name is { } gameplayName ? IssueCopy.Name(gameplayName) : IssueCopy.Text("Issues.Audio.Gameplay.UnavailableProfile", "Unavailable Profile"),
                        gameplaySlot?.Label is { } gameplaySlotLabel ? IssueCopy.Name(gameplaySlotLabel) : IssueCopy.Text("Issues.Audio.Gameplay.UnavailableSlot", "Unavailable Slot")),
                    IssueCopy.Text("Issues.Audio.Gameplay.Problem", "The end of microphone transmission is unconfirmed."),
                    IssueCopy.Text("Issues.Audio.Gameplay.Impact", "This playback operation still has unresolved transmission ownership. Do not assume transmission has stopped."),
                    IssueCopy.Text("Issues.Audio.Gameplay.Resolution", "Use Stop playback when available and review the operation details. The error remains until authoritative retirement is confirmed."),
                    output.ToString(),
                    StudioDestination.Profiles,
                    profileId: output.Target.ProfileId,
                    issue: located);
            }

            // No row appears while the desktop is exiting or closed, even if a status is present.
            if (DesktopStatus is not null
                && DesktopState is not DesktopLifetimeState.Exiting
                and not DesktopLifetimeState.Closed)
            {
                // ExitIssue raises the severity to Error and switches to the exit problem and
                // resolution texts. Any other state is a Warning about visibility or the
                // notification-area icon.
                Add(
                    "Application/DesktopLifetime",
                    IssueCopy.Text("Issues.Application.DesktopLifetime.Category", "Application lifecycle"),
                    DesktopState == DesktopLifetimeState.ExitIssue
                        ? AuthoringIssueSeverity.Error : AuthoringIssueSeverity.Warning,
                    IssueCopy.Text("Issues.Application.DesktopLifetime.Item", "Studio lifecycle"),
                    DesktopState == DesktopLifetimeState.ExitIssue
                        ? IssueCopy.Text("Issues.Application.DesktopLifetime.ExitProblem", "NorreVio could not finish exiting safely.")
                        : IssueCopy.Text("Issues.Application.DesktopLifetime.VisibilityProblem", "Studio visibility or its notification-area icon needs attention."),
                    IssueCopy.Text("Issues.Application.DesktopLifetime.Impact", "Studio remains available to inspect the reported result."),
                    DesktopState == DesktopLifetimeState.ExitIssue
                        ? IssueCopy.Text("Issues.Application.DesktopLifetime.ExitResolution", "Review and copy the error details. Use Exit NorreVio to retry; unresolved failures remain visible.")
                        : IssueCopy.Text("Issues.Application.DesktopLifetime.Resolution", "Try Close or Exit NorreVio again. Send a report if the problem continues."),
                    DesktopStatus,
                    StudioDestination.Settings);
            }

            // A lifecycle problem is shown only while the view's context generation equals the one
            // recorded with the problem; once the generation advances, the row is dropped.
            if (lifecycleProblem && lifecycleProblemContext == session.View.ContextGeneration)
            {
                // A null lifecycleMessage falls back to fixed text, and a null activationDetail
                // becomes empty technical text.
                Add(
                    $"Application/Mode/{lifecycleProblemContext}",
                    IssueCopy.Text("Issues.Application.Mode.Category", "Profile lifecycle"),
                    AuthoringIssueSeverity.Error,
                    IssueCopy.Text("Issues.Application.Mode.Item", "Profile operation"),
                    lifecycleMessage ?? IssueCopy.Text("Issues.Application.Mode.FallbackProblem", "The requested Profile operation could not finish."),
                    IssueCopy.Text("Issues.Application.Mode.Impact", "The requested operating state is not confirmed."),
                    IssueCopy.Text("Issues.Application.Mode.Resolution", "Review the current Profile and operation details before retrying."),
                    activationDetail ?? "",
                    StudioDestination.Profiles,
                    profileId: lifecycleProblemProfile);
            }

            // Matches a deactivation whose disposition failed before retirement or is uncertain,
            // or whose cleanup failed or is uncertain. It applies only while the view's context
            // generation equals either the original or the current generation recorded on the
            // result. The property pattern also establishes that DeactivationResult is non-null
            // for the comparisons that follow.
            if (DeactivationResult is { Disposition: DeactivateDisposition.FailedBeforeRetirement or DeactivateDisposition.Uncertain }
                   or { Cleanup: DeactivateCleanup.FailedOrUncertain }
                && (session.View.ContextGeneration == DeactivationResult.OriginalContextGeneration
                    || session.View.ContextGeneration == DeactivationResult.CurrentContextGeneration))
            {
                var operation = DeactivationResult;
                // The Id carries the request id, and the row links to the profile being
                // deactivated.
                Add(
                    $"Application/Deactivate/{operation.RequestId}",
                    IssueCopy.Text("Issues.Application.Deactivate.Category", "Deactivation"),
                    AuthoringIssueSeverity.Error,
                    IssueCopy.Text("Issues.Application.Deactivate.Item", "Profile deactivation"),
                    IssueCopy.Text("Issues.Application.Deactivate.Problem", "Deactivation or its cleanup could not be confirmed."),
                    IssueCopy.Text("Issues.Application.Deactivate.Impact", "Do not assume that microphone transmission has stopped."),
                    IssueCopy.Text("Issues.Application.Deactivate.Resolution", "Review the current operation details; use Stop playback or Retry Deactivate when available."),
                    operation.ToString(),
                    StudioDestination.Profiles,
                    profileId: operation.TargetProfileId);
            }

            // DistinctBy keeps the first row for each Id in insertion order. For example, if an
            // authoring projection and a later Add produce the same Id, the authoring row
            // survives.
            return rows.DistinctBy(i => i.Id).ToArray();

            // Builds one row: the canonical text of each copy fills the StudioCurrentIssue fields,
            // a null technical string becomes empty, and the copies are then passed to
            // StudioIssuePresentation.Attach with it. The profile, setting, endpoint and
            // located-issue links default to null.
            void Add(string id, IssueCopy category, AuthoringIssueSeverity severity, IssueCopy item, IssueCopy problem,
                IssueCopy impact, IssueCopy resolution, string technical, StudioDestination destination,
                Guid? profileId = null, string? setting = null, string? endpointId = null, LocatedAuthoringIssue? issue = null) =>
                rows.Add(StudioIssuePresentation.Attach(new StudioCurrentIssue(id, category.Canonical, severity, item.Canonical,
                    problem.Canonical, impact.Canonical, resolution.Canonical, technical ?? "", destination, profileId, issue,
                    setting, endpointId), category, item, problem, impact, resolution));
        }
    }
}
