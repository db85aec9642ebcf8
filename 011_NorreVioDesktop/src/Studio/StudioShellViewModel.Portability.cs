/*
 * Lifecycle and portability commands of the Studio shell view model. Activating and stopping
 * playback call the session and turn outcomes into lifecycleMessage and activationDetail, checking
 * disposal and current context again after each await. Cover change, export, duplicate, delete and
 * import all follow one path. StartPortability archives the previous operation and creates the new
 * one. RunPortability awaits the work, converts cancellation and exceptions into status, and in
 * its finally clears Pending, refreshes recovery observations and posts a studio message. Only one
 * operation can be pending at a time. Intents captured by CaptureProfileIntent are checked again
 * by IsProfileIntentCurrent before the session writes.
 */
using System;
using System.Linq;
using System.ComponentModel;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Cover.Windows;
using System.Collections.Immutable;
using System.Threading;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Domain=NorreVio.Core.Domain;

namespace NorreVio.Desktop.Studio;
public sealed partial class StudioShellViewModel:INotifyPropertyChanged,IAsyncDisposable{
#region 3a6f008bbffab3c049df26844c7a2e69
    /// <summary>
    /// Asks the session to activate a Profile, then, when accepted, hands input back to gameplay.
    /// The three values captured first form the baseline for WorkspaceCurrent and the keyboard
    /// check. If the user navigated, the workspace changed or new input arrived during activation,
    /// focus is not taken away from them.
    /// </summary>
    async System.Threading.Tasks.Task ActivateWorkspaceAsync(Guid profileId,string name,long context){
var requestedWorkspaceVersion=session.WorkspaceRequestVersion;
var requestedNavigation=navigationGeneration;
var inputEpoch=Keyboard.Epoch;
BeginLifecycleObservation(profileId);
// Marks activation as pending for the UI. The finally block clears it on every path unless the
// view model was disposed meanwhile.
activationRequestPending=true;
Notify();
try{
var result=await session.ActivateProfileAsync(profileId,context);
if(result.Disposition==ApplicationCommandDisposition.Accepted){
var acceptedContext=result.Current!.ContextGeneration;
// The same predicate is also passed into ReturnToGameplay, so the handoff can keep checking that
// the workspace is current while it runs.
if(WorkspaceCurrent(profileId)&&Keyboard.Epoch==inputEpoch)await Keyboard.ReturnToGameplay(()=>WorkspaceCurrent(profileId));}
if(disposed)return;
lifecycleMessage=result.Disposition is ApplicationCommandDisposition.Accepted?null:IssueCopy.Text("Lifecycle.NamedGameplayFailed",name+" could not enter Gameplay. Review its current issues before retrying.",WorkspaceText.Name(name));
activationDetail="Activate "+name+": "+result.Disposition+". "+result.DiagnosticCode;
// Accepted, Stale and Busy are normal answers and are not reported as lifecycle problems. Any
// other disposition, and any exception, calls ObserveLifecycleProblem.
var publicBarrier=result.Disposition is ApplicationCommandDisposition.Accepted or ApplicationCommandDisposition.Stale or ApplicationCommandDisposition.Busy;
if(!publicBarrier)ObserveLifecycleProblem();
// When a deactivate intent is recorded, this notification is skipped. The finally block still
// notifies after clearing the pending flag.
if(lastDeactivateIntent is null)Notify();}
catch(Exception ex) when(ex is not OutOfMemoryException) {
// After disposal nothing is written. Otherwise the full exception text becomes the detail and a
// generic gameplay failure becomes the message.
if(!disposed){
ObserveLifecycleProblem();
activationDetail=ex.ToString();
lifecycleMessage=IssueCopy.Text("Lifecycle.GameplayFailed","The Profile could not enter Gameplay. Review its current issues before retrying.");}}finally{
if(!disposed){
activationRequestPending=false;
Notify();}}
// True only while not disposed and while navigation generation, workspace request version and
// workspace Profile id all still equal their values from when the request started.
bool WorkspaceCurrent(Guid id)=>!disposed&&navigationGeneration==requestedNavigation&&session.WorkspaceRequestVersion==requestedWorkspaceVersion&&Workspace?.ProfileId==id;}
    /// <summary>
    /// Stops playback for the active Profile. A failure does not throw to the caller: it is
    /// recorded as a lifecycle problem with a warning that the stop is unconfirmed.
    /// </summary>
    async System.Threading.Tasks.Task StopPlaybackCoreAsync(){
BeginLifecycleObservation(session.View.ActiveProfile);
try{await session.StopPlaybackAsync();}catch(Exception ex) when(ex is not OutOfMemoryException) {
if(!disposed){
ObserveLifecycleProblem();
activationDetail=ex.ToString();
lifecycleMessage=IssueCopy.Text("Lifecycle.StopUnconfirmed","Playback could not be confirmed stopped. Review Issues before starting more audio.");}}finally{
if(!disposed)Notify();}}
#endregion
    public IReadOnlyList<StudioPortabilityOperation> PortabilityHistory=>portabilityHistory;
    public StudioPortabilityOperation? PortabilityOperation{get;private set;}
    public System.Collections.Generic.IReadOnlyList<ImportCandidate> Candidates=>session.ImportCandidates;
    /// <summary>
    /// Pending import candidates that have at least one Blocking diagnostic whose code is
    /// asset-invalid, asset-incomplete, asset-validation-failed or effective-audio-invalid. These
    /// are the candidates whose content needs correction.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<ImportCandidate> ContentRepairCandidates =>
        session.ImportCandidates.Where(c=>c.Phase is ImportCandidatePhase.Pending
            &&c.Diagnostics.Any(d=>d.Severity==ImportSeverity.Blocking&&d.Code is ImportIssue.AssetInvalid or ImportIssue.AssetIncomplete or ImportIssue.AssetValidationFailed or ImportIssue.EffectiveAudioInvalid)).ToArray();
    public long PresentationGeneration=>navigationGeneration;
    public bool CoverProcessingAvailable=>covers is not null;

    /// <summary>
    /// Must run on the UI thread. It returns null unless an authoring context, an effective state
    /// and a workspace all exist. Otherwise it records workspace, working revision, effective
    /// revision, navigation generation, name and effective cover for later checks by
    /// IsProfileIntentCurrent.
    /// </summary>
    public StudioProfileIntent?CaptureProfileIntent(){
        dispatcher.VerifyAccess();
        var auth=CaptureAuthoringContext();
        var state=AuthoringState;
        var effective=state?.Effective;
        var workspace=Workspace;
        return auth is not null&&effective is not null&&workspace is not null?new(new(auth.Workspace,
            auth.WorkingRevision,effective.Content.Revision),navigationGeneration,workspace.Name,effective.Cover):null;}
    /// <summary>
    /// The intent is current only if the view model is not disposed and the navigation generation
    /// is unchanged. The Profiles destination must be shown, and the same workspace must be open
    /// and still current in the session.
    /// </summary>
    public bool IsProfileIntentCurrent(StudioProfileIntent intent){
        if(disposed||intent.Navigation!=navigationGeneration||Destination!=StudioDestination.Profiles||Workspace?.ProfileId!=intent.Copy.Workspace.ProfileId||
            !session.IsWorkspaceCurrent(intent.Copy.Workspace))return false;
        // Both revisions and the effective cover must also equal those captured. Any edit after
        // capture makes the intent stale.
        var state=session.GetProfileState(intent.Copy.Workspace.ProfileId);
        return state is not null&&state.Working?.Content.Revision==intent.Copy.WorkingRevision&&state.Effective?.Content.Revision==intent.Copy.EffectiveRevision&&
            state.Effective?.Cover==intent.Cover;}
    public StudioCoverDraft?BeginCoverEdit(){var intent=CaptureProfileIntent();return intent is null?null:new(this,intent,covers);}
    internal ProfileApplicationState?ProfileState(Guid id)=>session.GetProfileState(id);
    /// <summary>
    /// With a codec, the session observation runs on the thread pool. Without one, a Profile whose
    /// effective state is missing or has a cover reports Unavailable, because its cover cannot be
    /// processed. A Profile with an effective state and no cover reports Absent.
    /// </summary>
    internal System.Threading.Tasks.Task<CoverObservation> ObserveCoverAsync(Guid id,System.Threading.CancellationToken token)
        =>covers is not null?System.Threading.Tasks.Task.Run(()=>session.ObserveProfileCoverAsync(id,covers.Codec,token),token)
            :System.Threading.Tasks.Task.FromResult(session.GetProfileState(id).Effective is null||session.GetProfileState(id).Effective?.Cover is not null
                ?CoverResultPresentation.Observation(new(CoverHealth.Unavailable,"CoverCodecUnavailable","Image processing is unavailable in this session."),PresentationText.Text("Cover.Edit.CodecUnavailable","Image processing is unavailable in this session."))
                :new(CoverHealth.Absent,null,null));
    /// <summary>
    /// Opens a new portability operation on the UI thread. It throws when disposed, or when the
    /// current operation is still pending.
    /// </summary>
    StudioPortabilityOperation StartPortability(string kind,string target,Guid? recoverCandidate=null,Guid? profileId=null){
        dispatcher.VerifyAccess();
        System.ObjectDisposedException.ThrowIf(disposed,this);
        var current=PortabilityOperation;
        if(current?.Pending==true)throw ExceptionPresentation.Attach(new InvalidOperationException("Wait for the current operation to finish."),PresentationText.Text("Portability.Status.Wait","Wait for the current operation to finish."));
        // Recovery results are refreshed before the current operation is archived, so the history
        // keeps its latest observed outcome.
        RefreshAutomaticPortability();
        current=PortabilityOperation;
        // The previous operation is carried as UnresolvedPrior only when it is Uncertain and its
        // unresolved candidate equals a non-null recoverCandidate. For example, retrying candidate
        // A after an uncertain import of A links the two, while retrying B does not.
        var prior=current?.Uncertain==true&&current.UnresolvedCandidateId==recoverCandidate&&recoverCandidate is not null?current:null;
        if(PortabilityOperation is {} finished)portabilityHistory.Add(finished);
        // The finished operation's cancellation source is disposed once it is archived. The
        // finished operation can no longer be cancelled, because only a pending operation is.
        PortabilityOperation?.Cancellation.Dispose();
        var operation=new StudioPortabilityOperation(kind,target){UnresolvedPrior=prior,ProfileId=profileId};
        PortabilityOperation=operation;
        Notify();
        return operation;}
    /// <summary>
    /// Looks up recovery results for every finished operation without a committed recovery, in
    /// history and current alike.
    /// </summary>
    void RefreshAutomaticPortability(){
        foreach(var operation in portabilityHistory.Concat(PortabilityOperation is null?[]:[PortabilityOperation]))if(!operation.Pending&&operation.Recovery?.Outcome!=CommitOutcome.Committed){
            // The id is the duplicate's destination Profile id, otherwise the Profile8 export
            // operation id, otherwise the Profile7 one. Any operation without a duplicate result
            // is looked up as a Profile7Export.
            var operationId=operation.Duplicate?.DestinationProfileId??operation.Export?.Profile8?.OperationId??operation.Export?.Profile7?.OperationId;
            var kind=operation.Duplicate is null?PortabilityRecoveryKind.Profile7Export:PortabilityRecoveryKind.ProfileDuplicate;
            // Only an explicit NotCommitted outcome triggers the lookup. A matching observation
            // replaces Recovery and skips the import check below.
            var confirmation=operation.Export is { Write.Outcome: CommitOutcome.NotCommitted }||operation.Duplicate is { Outcome: CommitOutcome.NotCommitted };
            if(confirmation&&operationId is not null){
                var observed=session.AutomaticPortabilityRecovery.Operations.FirstOrDefault(o=>o.Entry.Kind==kind&&o.Entry.OperationId==operationId);
                if(observed is not null){operation.Recovery=observed.Result;continue;}}
            // An import candidate that the session no longer lists, whose Profile now has a
            // durable Profile8, is recorded as a committed recovery.
            if(operation.Import?.Candidate is {} candidate&&session.ImportCandidate(candidate.Id) is null&&session.GetProfileState(candidate.Profile.Id).Durable?.Profile8 is {} imported)
                operation.Recovery=new(CommitOutcome.Committed,"Official imported Profile registration confirmed.",null,
                    null,null,null){Profile8=imported};}}

    /// <summary>
    /// The navigation and diagnostic generations are captured before the work starts. The work
    /// delegate runs up to its first await right here, and its task is tracked in portabilityWork
    /// until it ends.
    /// </summary>
    async System.Threading.Tasks.Task RunPortability(StudioPortabilityOperation operation,Func<System.Threading.Tasks.Task> work){
var navigation=navigationGeneration;var message=diagnosticGeneration;var task=work();portabilityWork.Add(task);try{await task;}
catch(OperationCanceledException) {operation.Cancelled=true;operation.StatusCopy=PortabilityText.C("Status.Cancelled","Cancelled before admission; any entered receipt remains authoritative.");}
catch(Exception ex) when(ex is not OutOfMemoryException) {operation.Failure=ex;operation.StatusCopy=PortabilityText.C("Status.Failed","Failed: "+ex.Message,PortabilityText.Exception(ex));}
        finally{
// Runs on every outcome, so Pending always ends false, and progress reports that arrive later are
// ignored.
_=portabilityWork.Remove(task);
            operation.Pending=false;
            // A studio message is posted only if this operation is still the one presented and
            // neither navigation nor diagnostics moved on while it ran.
            if(!disposed){RefreshAutomaticPortability();if(ReferenceEquals(PortabilityOperation,operation)&&navigation==navigationGeneration&&message==diagnosticGeneration)
                ReportStudioMessage(operation.SummaryCopy,operation.Kind+" · "+operation.Target+" · "+operation.Status,false);
Notify();}}}
    void Progress(StudioPortabilityOperation operation,ProfileCopyProgress progress)=>Progress(operation,new IssueCopy(progress.Stage,new PresentationTextDisplay(ProfileOperationProgressPresentation.For(progress))));
    void Progress(StudioPortabilityOperation operation,ProfilePortabilityProgress progress)=>Progress(operation,new IssueCopy(progress.Stage,new PresentationTextDisplay(ProfileOperationProgressPresentation.For(progress))));
    /// <summary>
    /// Only the presented, still pending operation takes progress. Late reports and reports for a
    /// replaced operation change nothing.
    /// </summary>
    void Progress(StudioPortabilityOperation operation,IssueCopy stage){if(!disposed&&ReferenceEquals(PortabilityOperation,operation)&&operation.Pending){operation.StatusCopy=stage;Notify();}}
    /// <summary>
    /// Requests cancellation but leaves Pending set. The operation stays pending until
    /// RunPortability records the final result.
    /// </summary>
    public void CancelPortability(){
dispatcher.VerifyAccess();
        var operation=PortabilityOperation;
        if(operation is not null&&operation.Pending){
operation.Cancellation.Cancel();
            operation.StatusCopy=PortabilityText.C("Status.Cancelling","Cancellation requested; waiting for the authoritative result.");
            Notify();}}

#region 6d0e0c08fc995d244aef92da294c9b36
    public async System.Threading.Tasks.Task<StudioPortabilityOperation>ChangeCoverAsync(StudioProfileIntent intent,NormalizedProfileCover? proposed,ImmutableArray<ProfileCopyDiagnostic> editorIssues=default){
// A default array is treated as empty, and timeout copy issues are always appended. The cover
// change is then refused if either source reports anything.
editorIssues=(editorIssues.IsDefault?ImmutableArray<ProfileCopyDiagnostic>.Empty:editorIssues).AddRange(TimeoutCopyIssues());
        var operation=StartPortability(proposed is null?"Remove cover":"Replace cover",intent.Name,profileId:intent.Copy.Workspace.ProfileId);
        await RunPortability(operation,async() => {
if(!IsProfileIntentCurrent(intent)){operation.StatusCopy=PortabilityText.C("Status.StaleCover","Stale workspace; reopen Edit cover for the current Profile.");return;}
            // Editor issues stop the change before any session call. Their details, one per line,
            // become the status.
            if(!editorIssues.IsDefaultOrEmpty){operation.StatusCopy=new(String.Join("\n",editorIssues.Select(i=>i.Detail)),WorkspaceText.Join("\n",editorIssues.Select<ProfileCopyDiagnostic,object>(i=>new PresentationTextDisplay(ProfileCopyPresentation.For(i))).ToArray()));return;}
            // Replacing a cover needs the cover worker. Removing one does not.
            if(proposed is not null&&covers is null){operation.StatusCopy=PortabilityText.C("Status.CoverWorkerUnavailable","Cover worker unavailable.");return;}
            // The status changes while the work is still running, so Notify is called here rather
            // than waiting for RunPortability.
            operation.StatusCopy=PortabilityText.C("Status.CoverAdmission","Processing · awaiting cover admission");Notify();
            // A null proposal removes the cover, otherwise the PNG bytes are set through the
            // codec. Both calls pass the captured working and effective revisions.
            if(proposed is null)
                operation.Cover=await session.RemoveProfileCoverAsync(intent.Copy.Workspace,intent.Copy.WorkingRevision,intent.Copy.EffectiveRevision,operation.Cancellation.Token);
            else
                operation.Cover=await session.SetProfileCoverAsync(intent.Copy.Workspace,intent.Copy.WorkingRevision,intent.Copy.EffectiveRevision,proposed.Png.ToArray(),covers!.Codec,operation.Cancellation.Token);
var applied=operation.Cover;
// On success the status reports the new revision. Otherwise it shows the failure kind and detail
// joined by ": ".
operation.StatusCopy=applied.Accepted?PortabilityText.C("Status.CoverApplied","Applied r"+applied.Revision+"; observe the Profile's Durable/save state below.",applied.Revision):
new(applied.Failure+": "+applied.Detail,WorkspaceText.Join(": ",new PresentationTextDisplay(CoverResultPresentation.Failure(applied.Failure)),PortabilityText.CoverDetail(CoverResultPresentation.For(applied))));});
        return operation;}
    public async System.Threading.Tasks.Task<StudioPortabilityOperation>ExportAsync(StudioProfileIntent intent,string path,bool overwrite,
        ImmutableArray<ProfileCopyDiagnostic> editorIssues=default,ExportWithoutCoverConfirmation? omission=null,ProfileExportDestination? expectedDestination=null){
editorIssues=(editorIssues.IsDefault?ImmutableArray<ProfileCopyDiagnostic>.Empty:editorIssues).AddRange(TimeoutCopyIssues());
var operation=StartPortability("Export",intent.Name,profileId:intent.Copy.Workspace.ProfileId);
        await RunPortability(operation,new ProfileExport{owner=this,intent=intent,operation=operation,path=path,overwrite=overwrite,editorIssues=editorIssues,omission=omission,expectedDestination=expectedDestination}.RunAsync);
        return operation;}
    /// <summary>
    /// The detail part is the write detail when present, otherwise "verified" on success or "not
    /// committed". A required cover omission for either format replaces the whole status. Readiness
    /// diagnostics are appended one per line.
    /// </summary>
    static void SetExportStatus(StudioPortabilityOperation operation,ProfileExportResult result){IssueCopy value=result.Write.Detail is not null?new(result.Write.Detail,new PresentationTextDisplay(PortabilityResultPresentation.For(result.Write))):result.Success?PortabilityText.C("Status.ExportVerified","Complete .cvo destination verified."):PortabilityText.C("Status.ExportNotCommitted","Export was not committed.");operation.StatusCopy=result.Profile8?.Status==Profile8ExportStatus.CoverOmissionRequired||result.Profile7?.Status==Profile7ExportStatus.CoverOmissionRequired?PortabilityText.C("Status.CoverOmission","The optional cover is unavailable. Explicit Export without cover confirmation is required."):IssueCopy.Join(": ",new IssueCopy(result.Write.Outcome.ToString(),PortabilityText.Commit(result.Write.Outcome)),value);if(!result.Readiness.Diagnostics.IsDefaultOrEmpty)operation.StatusCopy=IssueCopy.Join("\n",operation.StatusCopy,new IssueCopy(String.Join("\n",result.Readiness.Diagnostics.Select(i=>i.Code+": "+i.Detail)),PortabilityText.CopyDiagnostics(result.Readiness.Diagnostics)));}
    public async System.Threading.Tasks.Task<StudioPortabilityOperation>DuplicateAsync(StudioProfileIntent intent,ImmutableArray<ProfileCopyDiagnostic> editorIssues=default){
editorIssues=(editorIssues.IsDefault?ImmutableArray<ProfileCopyDiagnostic>.Empty:editorIssues).AddRange(TimeoutCopyIssues());
var operation=StartPortability("Duplicate",intent.Name,profileId:intent.Copy.Workspace.ProfileId);
        await RunPortability(operation,new ProfileDuplicate{owner=this,intent=intent,operation=operation,editorIssues=editorIssues}.RunAsync);
        return operation;}
    /// <summary>
    /// On failure with no detail, the second part is an empty string, so only the outcome appears.
    /// Readiness diagnostics are appended as for export.
    /// </summary>
    static void SetDuplicateStatus(StudioPortabilityOperation operation,ProfileDuplicateResult result){operation.StatusCopy=IssueCopy.Join(": ",new IssueCopy(result.Outcome.ToString(),PortabilityText.Commit(result.Outcome)),result.Success?PortabilityText.C("Status.Duplicated",result.Profile.Name+" registered independently. No activation requested.",result.Profile.Name):result.Detail is not null?new IssueCopy(result.Detail,new PresentationTextDisplay(ProfileCopyPresentation.For(result))):"");if(!result.Readiness.Diagnostics.IsDefaultOrEmpty)operation.StatusCopy=IssueCopy.Join("\n",operation.StatusCopy,new IssueCopy(String.Join("\n",result.Readiness.Diagnostics.Select(i=>i.Code+": "+i.Detail)),PortabilityText.CopyDiagnostics(result.Readiness.Diagnostics)));}
    public async System.Threading.Tasks.Task<StudioPortabilityOperation>DeleteAsync(StudioProfileIntent intent){
var operation=StartPortability("Delete",intent.Name,profileId:intent.Copy.Workspace.ProfileId);
        await RunPortability(operation,async() => {
            if(!IsProfileIntentCurrent(intent)){operation.StatusCopy=PortabilityText.C("Status.StaleDelete","Stale deletion confirmation. Reopen Delete from the current Profile.");return;}
            // After the session confirms deletion, the Profile's timeout draft is dropped. The
            // view returns to the Profiles list only if the user is still on that Profile from the
            // same navigation.
            await session.DeleteWorkspaceProfileAsync(intent.Copy);operation.Deleted=true;operation.StatusCopy=PortabilityText.C("Status.Deleted","Profile deletion durably confirmed.");timeoutDrafts.Remove(intent.Copy.Workspace.ProfileId);if(!disposed&&intent.Navigation==navigationGeneration&&Workspace?.ProfileId==intent.Copy.Workspace.ProfileId)Navigate(StudioDestination.Profiles);});
        return operation;}

    /// <summary>
    /// The target is only the file name. No Profile id is attached, because none exists before
    /// import.
    /// </summary>
    public async System.Threading.Tasks.Task<StudioPortabilityOperation>ImportAsync(string path){
var operation=StartPortability("Import",Path.GetFileName(path));
        await RunPortability(operation,new ProfileImport{owner=this,operation=operation,path=path}.RunAsync);
        return operation;}
    /// <summary>
    /// The candidate is remembered with the current navigation generation only when the session
    /// finds it. A missing candidate leaves the previous one in place.
    /// </summary>
    public ImportCandidateContext?CaptureCandidate(Guid id){var value=session.CaptureImportCandidate(id);if(value is not null)candidatePresentation=(value,navigationGeneration);return value;}
    public System.Threading.Tasks.Task EnterCandidateRecoveryAsync()=>session.EnterImportRepairAsync();
    public System.Threading.Tasks.Task<ProfileExportDestination>CaptureExportDestinationAsync(string path)=>session.CaptureProfileExportDestinationAsync(path);
    public System.Threading.Tasks.Task<PortabilityRecoveryCatalog>DiscoverRecoveryAsync()=>session.DiscoverPortabilityRecoveryAsync();
#endregion
}
