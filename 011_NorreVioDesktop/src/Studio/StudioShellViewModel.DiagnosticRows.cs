/*
 * Builds the Studio Issues list and manages intents for duplicating, deleting and exporting
 * Profiles. DiagnosticRows recomputes a fresh list on every read from session, workspace,
 * microphone, overlay and import state. It adds fixed rows each time and conditional rows only
 * when their source exists. The intent methods snapshot the navigation generation and either a
 * Profile revision or a copy source on the dispatcher thread. The matching Is…Current checks
 * compare those snapshots again, and DeleteAsync runs its check inside the portability operation
 * before deleting.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using NorreVio.Audio;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Desktop.Studio;

/// <summary>Explicit user-action view model for localized Studio copy.</summary>
public sealed partial class StudioShellViewModel:INotifyPropertyChanged,IAsyncDisposable
{
/// <summary>
/// Each read rebuilds the whole list, so callers get a snapshot. VerifyAccess throws when the
/// getter is called off the dispatcher thread. The fixed rows below are added unconditionally with
/// whatever detail their source holds, including null.
/// </summary>
public IReadOnlyList<StudioDiagnosticRow> DiagnosticRows{get{
dispatcher.VerifyAccess();
var rows=new List<StudioDiagnosticRow>();
// Only a Failed save makes this row an Error with the failure title; every other SaveState keeps
// the neutral title and Information severity. A null error appends nothing after the newline.
rows.Add(new StudioDiagnosticRow("settings",SettingsDurability.State==SaveState.Failed?"Settings could not be saved":"Settings save status",SettingsSaveSummary+"\n"+SettingsDurability.Error,StudioDestination.Settings){Severity=SettingsDurability.State==SaveState.Failed?AuthoringIssueSeverity.Error:AuthoringIssueSeverity.Information});
rows.Add(new StudioDiagnosticRow("settings-operation","Settings operation",SettingsTechnicalDetails,StudioDestination.Settings));
rows.Add(new StudioDiagnosticRow("trace","Diagnostic trace save",runtimeTraceError,StudioDestination.Settings));
rows.Add(new StudioDiagnosticRow("desktop-lifetime","Studio lifecycle",DesktopDisplayStatus,StudioDestination.Settings));
rows.Add(new StudioDiagnosticRow("appearance","Appearance availability",AppearanceDiagnostic,StudioDestination.Profiles));
rows.Add(new StudioDiagnosticRow("behavior","Profile behavior",BehaviorPublication?.ToString(),StudioDestination.Profiles));
rows.Add(new StudioDiagnosticRow("global-shortcuts","Global shortcut assignments",string.Join("\n",session.Settings.Bindings.Select(b=>b.Key+": "+b.Value))
,StudioDestination.Settings));
rows.Add(new StudioDiagnosticRow("authoring-operation","Authoring operation",AuthoringTechnicalDetails,StudioDestination.Profiles));
// The startup summary serves as the row title, and the severity comes from startupSeverity rather
// than a fixed value.
rows.Add(new StudioDiagnosticRow("restore",StartupRestorationSummary,StartupRestorationStatus+"\n"+session.RestorationDiagnostic,StudioDestination.Settings,null){Severity=startupSeverity});
rows.Add(new StudioDiagnosticRow("engine","Microphone Engine",Microphones.Status,StudioDestination.Microphones));
rows.Add(new StudioDiagnosticRow("recording","Recording input",RecordingInputStatus+"\n"+LocalDeviceDetails+"\n"+Recording,StudioDestination.Microphones));
rows.Add(new StudioDiagnosticRow("preview","Latest Preview observation",Preview?.ToString(),StudioDestination.Microphones));
// The capture row appears only when the latest authoring result carries a recording with capture
// diagnostics and at least one counted phase occurred. For example, two DataDiscontinuity events
// and one TimestampError give counts 2, 0 and 1, which sum to 3, so the row is added; all zeros
// add nothing.
var recordingResult=LastAuthoringResult?.Recording;
if(recordingResult!=null){var capture=recordingResult.CaptureDiagnostics;
if(capture!=null){int interruption=capture.Events.Count(e=>e.Phase=="DataDiscontinuity");
int discontinuity=capture.Events.Count(e=>e.Phase=="DevicePositionDiscontinuity");
int timestampError=capture.Events.Count(e=>e.Phase=="TimestampError");
// An accepted recording reports completion from received PCM; otherwise the stage of its state is
// shown. The row links to the recording target's Profile.
if(interruption+discontinuity+timestampError>0){rows.Add(new StudioDiagnosticRow("recording-capture","Latest recording · technical details",
$"Operation {capture.OperationId}. "+(recordingResult.Accepted?"Recording completed using received PCM. ":"Recording outcome: "+recordingResult.State.Stage.ToString()+". ")
+$"Retained discontinuity indications: {interruption}; position changes: {discontinuity}; uncertain timestamps: {timestampError}. Omitted trace events: {capture.OmittedEvents}. No missing audio was reconstructed. Profile save status is separate.",StudioDestination.Profiles,recordingResult.Target.ProfileId));}}}
rows.Add(new StudioDiagnosticRow("monitoring","Local Monitoring",MonitoringStatus+"\n"+ListeningOutputStatus+"\n"+MonitoringTechnicalDetails,StudioDestination.Microphones));
rows.Add(new StudioDiagnosticRow("devices","Local device observation",DeviceObservationStatus+"\n"+LocalDeviceDetails,StudioDestination.Microphones));
// This row always has Error severity, whether or not InputDiagnostic holds text.
rows.Add(new StudioDiagnosticRow("input","Keyboard input unavailable",InputDiagnostic,StudioDestination.Settings,null){Severity=AuthoringIssueSeverity.Error});
rows.Add(new StudioDiagnosticRow("input-mode","Gameplay input mode",InputModeStatus+". Use Activate, Enter Gameplay or Edit Profile in the selected Profile header.",StudioDestination.Profiles));

// Takes the active Profile and the open workspace Profile. OfType<Guid> drops a missing value, and
// Distinct leaves one entry when both are the same Profile, so that case yields a single
// audio-preparation row. A Profile with no preparation result adds nothing.
foreach(var focusedProfile in new[]{session.View.ActiveProfile,Workspace?.ProfileId}.OfType<Guid>().Distinct()){
var audioPreparation=session.AudioPreparation(focusedProfile);
if(audioPreparation!=null){rows.Add(new StudioDiagnosticRow("audio-preparation-"+focusedProfile,"Profile audio · "+audioPreparation.Status,$"Operation {audioPreparation.OperationId} · Profile r{audioPreparation.ProfileRevision}\nValidated {audioPreparation.Validated}/{audioPreparation.Total}; failed {audioPreparation.Failed}. {audioPreparation.Detail}\nSource health and effective processing do not prove Engine publication or receiver capture.",StudioDestination.Profiles,focusedProfile));}}
var sample=Microphones.SampleResult;
// An Engine error takes precedence over the Engine summary, and missing Engine or Local results
// fall back to "pending" wording.
if(sample!=null)rows.Add(new StudioDiagnosticRow("try-sample","Latest Try Sample · independent outputs",
$"Action {sample.Id}\nEngine dispatch tick {sample.EngineDispatchTick}: {sample.EngineError??sample.Engine?.Summary??"pending"}\nLocal operation {sample.Local?.OperationId}: {sample.Local?.Detail??"pending or unavailable"}\nLocal preference: {sample.Local?.Output}; render retired: {sample.Local?.Render?.Disposed}. Physical receiver and hearing require separate observation.",StudioDestination.Microphones));
rows.Add(new StudioDiagnosticRow("lifecycle","Application lifecycle",LifecycleDetails??LifecycleStatus,StudioDestination.Profiles));
rows.Add(new StudioDiagnosticRow("activation","Gameplay could not start",Projection?.Application.ActivationDiagnostic,StudioDestination.Profiles,null){Severity=AuthoringIssueSeverity.Error});
rows.Add(new StudioDiagnosticRow("message","Latest Studio message",Diagnostic,StudioDestination.Profiles));
// A pending portability operation is prefixed with "Pending · ", and the request id in the row id
// gives each request its own row.
if(PortabilityOperation is{} operation)rows.Add(new StudioDiagnosticRow("operation-"+operation.RequestId,operation.Kind+" · "+operation.Target,(operation.Pending?"Pending · ":"")+operation.Status,StudioDestination.Profiles));
// The workspace row is followed by one row per issue group, but only when the workspace has
// content; each group keeps its own severity and affected issues.
if(Workspace is{}w){rows.Add(new StudioDiagnosticRow("workspace",w.Name+" · "+w.AccessText,w.PublicationText+"\n"+w.Diagnostic,StudioDestination.Profiles,w.ProfileId));
if(w.Content is{}content)foreach(var grouped in StudioDiagnosticProjection.Group(content,AuthoringIssues))rows.Add(new StudioDiagnosticRow("authoring-"+grouped.Id,grouped.Summary,grouped.TechnicalDetails,StudioDestination.Profiles,w.ProfileId)
{Severity=grouped.Severity,AffectedItems=grouped.Issues});}
// Adds one Error row per failed Profile save, pointing the user to the retry action in Settings.
foreach(var save in FailedProfileSaves)rows.Add(new StudioDiagnosticRow("save-"+save.ProfileId,"Profile save "+save.State,"Profile "+save.ProfileId+": "+save.Error+"\nUse Retry failed Profile saves in Settings.",StudioDestination.Settings,null){Severity=AuthoringIssueSeverity.Error});
foreach(var p in Profiles.Where(p=>p.CoverDiagnostic!=null))rows.Add(new StudioDiagnosticRow("cover-"+p.ProfileId,p.Name+" · optional cover",p.CoverDiagnostic,StudioDestination.Profiles,p.ProfileId){Severity=AuthoringIssueSeverity.Warning}
);
// Historical cover observations are added with default severity, apart from the current cover
// diagnostics above.
foreach(var p in Profiles.Where(p=>p.CoverHistoricalObservation!=null))
rows.Add(new StudioDiagnosticRow("cover-history-"+p.ProfileId,"Retained cover operation · not current source health",p.CoverHistoricalObservation,StudioDestination.Profiles,p.ProfileId)
);
// A microphone issue counts as current only when the issue is current and the matching endpoint
// row also reports Current. When no row has that endpoint, endpoint is null, the comparison with
// true fails, and the row is titled as a retained, unverified observation.
foreach(var issue in Microphones.Issues){var endpoint=Microphones.Rows.FirstOrDefault(row=>row.Endpoint==issue.Endpoint)?.State;bool current=issue.Current&&endpoint?.Current==true;
rows.Add(new StudioDiagnosticRow("endpoint-"+issue.Endpoint,current?"Current microphone issue":"Retained microphone observation · current state unverified",
issue.DisplaySummary+"\nEndpoint: "+issue.Endpoint+"\nObserved publication: "+issue.Revision+" (first ownership loss); lost owner run: "+issue.LostOwnerRun+"; generation: "+issue.LostOwnerGeneration+"\nLatest endpoint publication: "+endpoint?.Revision,StudioDestination.Microphones,null){Severity=AuthoringIssueSeverity.Warning});}
// Joins host availability, the overlay diagnostics and one line per owner. Each owner line prefers
// the latest persistent diagnostic detail and falls back to the recent failure episode's reason.
if(Projection?.Overlay is{}overlay){
rows.Add(new StudioDiagnosticRow("overlay","Overlay and playback observations","Host: "+overlay.HostAvailability+"\n"+string.Join("\n",overlay.Diagnostics)+"\n"+
string.Join("\n",overlay.GameplayPresentationByOwner.Select(owner=>$"{owner.Target}: {owner.PersistentDiagnostics?.Latest.Detail??owner.RecentFailureEpisode?.Reason}; unconfirmed ends: {string.Join(',',owner.UncertainTerminalPlaybackIds)}")),StudioDestination.Profiles,null){Severity=AuthoringIssueSeverity.Warning});
// Separate rows are added only for owners whose recent failure episode maps to a presentation; a
// null presentation adds nothing.
foreach(var owner in overlay.GameplayPresentationByOwner)if(owner.RecentFailureEpisode is{} end&&PttResultPresentation.For(end) is{} tel)rows.Add(new(
"ptt-attempt-"+end.AttemptId,tel.Canonical,owner.Target+"\nAttempt: "+end.AttemptId+"\n"+end.Reason,StudioDestination.Profiles,owner.Target.ProfileId){Guidance=tel});}

var application=Projection?.Application;
// Import diagnostics are grouped by code and severity together, so one code seen at two severities
// yields two rows. Blocking maps to Error and every other severity to Warning. For example, three
// entries sharing a code and severity give one row titled "3 import / recovery: …".
if(application is{}presentation)
{foreach(var issue in presentation.ImportDiagnostics.GroupBy(i=>(i.Code,i.Severity)))
rows.Add(new StudioDiagnosticRow("import-"+issue.Key.Code,$"{issue.Count()} import / recovery: {StudioDiagnosticProjection.ImportSummary(issue.Key.Code)}",
string.Join("\n",issue.Select(i=>i.ToString())),StudioDestination.Profiles,null){Severity=issue.Key.Severity==ImportSeverity.Blocking?AuthoringIssueSeverity.Error:AuthoringIssueSeverity.Warning});
if(presentation.ImportCandidates.Length>0)rows.Add(new StudioDiagnosticRow("candidates","Imported Profiles",ContentRepairCandidates.Count+" imported Profiles need content corrections. Choose Review imported Profiles in your library.",StudioDestination.Profiles));
}
return rows;}}
/// <summary>
/// Returns the uppercase hex of the SHA-256 of the value's UTF-8 bytes, always 64 characters,
/// whatever the input length.
/// </summary>
static string DiagnosticKey(string value)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));
    /// <summary>Capture an intent only for an inactive read-only Profile.</summary>
    public StudioInactiveProfileIntent CaptureInactiveProfileIntent(){dispatcher.VerifyAccess();if(disposed||Destination!=StudioDestination.Profiles||Workspace is not {IsReadOnly:true}workspace||workspace.Access is not (ProfileWorkspaceAccess.ReadOnly6 or ProfileWorkspaceAccess.ReadOnly7 or ProfileWorkspaceAccess.ReadOnly8 or ProfileWorkspaceAccess.NeedsDraftResolution or ProfileWorkspaceAccess.Unsupported)||WorkspacePresentation.State!=StudioProfileState.Inactive
    ||IsConvertingAudio(workspace.ProfileId))return null;var state=session.GetProfileState(workspace.ProfileId);return state.Effective==null?null:new(workspace.ProfileId,navigationGeneration,workspace.Name,state.Effective.Content.Revision);}
/// <summary>
/// Re-checks every condition the captured intent relied on: not disposed, same navigation
/// generation, still on Profiles, same read-only workspace Profile, still Inactive, no audio
/// conversion and an unchanged effective content revision. Any navigation or a new effective
/// revision makes the intent stale.
/// </summary>
public bool IsInactiveProfileIntentCurrent(StudioInactiveProfileIntent intent)=>!disposed&&intent.Navigation==navigationGeneration&&Destination==StudioDestination.Profiles&&Workspace is {IsReadOnly:true}workspace&&workspace.ProfileId==intent.ProfileId&&WorkspacePresentation.State==StudioProfileState.Inactive
&&!IsConvertingAudio(intent.ProfileId)&&session.GetProfileState(intent.ProfileId).Effective?.Content.Revision==intent.EffectiveRevision;
/// <summary>Duplicate after an explicit current-intent Preparation capture.</summary>
public async System.Threading.Tasks.Task<StudioPortabilityOperation> DuplicateAsync(StudioInactiveProfileIntent intent){var operation=StartPortability("Duplicate",intent.Name,profileId:intent.ProfileId);await RunPortability(operation,new InactiveProfileDuplicate{owner=this,intent=intent,operation=operation}.RunAsync);return operation;}
/// <summary>Delete a reviewed inactive Profile.</summary>
public async System.Threading.Tasks.Task<StudioPortabilityOperation> DeleteAsync(StudioInactiveProfileIntent intent)
{
// The operation starts before the staleness check, so a stale confirmation is still reported
// through its status text.
var operation=StartPortability("Delete",intent.Name,profileId:intent.ProfileId);
// A stale intent ends here with its status set and no deletion attempted.
await RunPortability(operation,async ()=>{if(!IsInactiveProfileIntentCurrent(intent)){operation.StatusCopy=PortabilityText.C("Status.StaleDelete","Stale deletion confirmation. Reopen Delete from the current Profile.");return;}
// Deleted and the confirmed status are set only after DeleteProfileAsync completes, so an
// exception from it skips them. The Profile's timeout draft is then dropped. The view returns to
// Profiles only when no navigation happened in the meantime and the deleted Profile is still the
// open workspace.
await session.DeleteProfileAsync(intent.ProfileId);operation.Deleted=true;operation.StatusCopy=PortabilityText.C("Status.Deleted","Profile deletion durably confirmed.");timeoutDrafts.Remove(intent.ProfileId);if(!disposed&&intent.Navigation==navigationGeneration&&Workspace?.ProfileId==intent.ProfileId)Navigate(StudioDestination.Profiles);});return operation;
}
/// <summary>Snapshot an explicit sharing operation only while that active workspace identity is current.</summary>
public StudioInspectionExportIntent CaptureInspectionExportIntent()
{dispatcher.VerifyAccess();if(Workspace is not {}workspace||Destination!=StudioDestination.Profiles)return null;
// Returns null when the copy cannot be assessed. Otherwise the intent keeps the assessment and
// navigation generation. IsInspectionExportCurrent compares the assessment's Source by reference,
// so a new source object makes the intent stale even when its content is equal.
var assessment=session.InspectProfileCopy(workspace.ProfileId);return !assessment.CanAssess?null:new(assessment,navigationGeneration,workspace.Name);}
/// <summary>Whether an explicit share or save-preparation read target still describes the current workspace.</summary>
public bool IsInspectionExportCurrent(StudioInspectionExportIntent intent)=>!disposed&&intent.Navigation==navigationGeneration&&Destination==StudioDestination.Profiles&&Workspace?.ProfileId==intent.Source.ProfileId
&&session.InspectProfileCopy(intent.Source.ProfileId) is {CanAssess:true}assessment&&ReferenceEquals(assessment.Source,intent.Source.Source);
/// <summary>Export a copy of the captured Profile to the chosen path.</summary>
public async System.Threading.Tasks.Task<StudioPortabilityOperation> ExportAsync(StudioInspectionExportIntent intent,string path,bool overwrite,ImmutableArray<ProfileCopyDiagnostic> editorIssues=default,ExportWithoutCoverConfirmation omission=null,ProfileExportDestination expectedDestination=null)
{editorIssues=(editorIssues.IsDefault?ImmutableArray<ProfileCopyDiagnostic>.Empty:editorIssues).AddRange(TimeoutCopyIssues());var operation=StartPortability("Export",intent.Name,profileId:intent.Source.ProfileId);await RunPortability(operation,new InspectionExport{owner=this,intent=intent,operation=operation,path=path,overwrite=overwrite,editorIssues=editorIssues,omission=omission,expectedDestination=expectedDestination}.RunAsync);return operation;}
}
