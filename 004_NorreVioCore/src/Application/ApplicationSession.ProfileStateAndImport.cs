/*
 * Builds snapshots of one profile's state, observes and tracks cover health, keeps retained cover
 * handles in step with the profile documents, registers imported portable profiles, and reports
 * audio preparation progress. Every read and write of the shared dictionaries happens inside
 * `gate`. The async methods capture a document and its context generation under the lock and call
 * storage outside it. They lock again afterwards and keep the result only if that context is still
 * current. Newly registered imports go into the registered, effective, save and publication maps
 * in one step, and then `Publish` runs.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
namespace NorreVio.Core.Application;
public sealed partial class ApplicationSession
{
 public ProfileApplicationState GetProfileState(Guid id)
 {
  lock(gate)
  {
   var registered=CompleteProfile(profiles.GetValueOrDefault(id));
   var effective=CompleteProfile(effectiveProfiles.GetValueOrDefault(id));
   var persistence=profile6Persistence.GetValueOrDefault(id);
   var observed=coverObservations.GetValueOrDefault(id);
   // With no declared cover the health is Absent. A stored observation counts only if it was
   // recorded for the same cover value that is declared now. If the cover changed after it was
   // observed, or nothing was recorded, the health is Unknown.
   var cover=effective?.Cover is null?new(CoverHealth.Absent)
    :observed.Declared==effective.Cover?observed.Observation??new(CoverHealth.Unknown):new(CoverHealth.Unknown);
   return new(id,editingProfile,activeProfile,registered,effective,persistence?.Durable,
    persistence?.DurableSha256,profilePublication.GetValueOrDefault(id),
    saves.GetValueOrDefault(id)?.State,cover,ProfileContextGeneration(id),workspaceResult);
  }
 }
 public Profile7ApplicationState GetProfile7State(Guid id)
 {
  // Takes one locked snapshot so every projected field comes from the same moment; the Profile7
  // members are null where that form of the document is absent.
  var state=GetProfileState(id);
  return new(id,state.SelectedProfileId,state.ActiveProfileId,state.Working?.Profile7,state.Effective?.Profile7,
   state.Durable?.Profile7,state.DurableSha256,state.Validation,state.Save,state.Cover,
   state.ProfileGeneration,state.Workspace);
 }

 public Profile8ApplicationState GetProfile8State(Guid id)
 {
  // Same projection as the Profile7 variant, selecting the Profile8 members instead.
  var state=GetProfileState(id);
  return new(id,state.SelectedProfileId,state.ActiveProfileId,state.Working?.Profile8,state.Effective?.Profile8,
   state.Durable?.Profile8,state.DurableSha256,state.Validation,state.Save,state.Cover,
   state.ProfileGeneration,state.Workspace);
 }

 public async Task<CoverObservation> ObserveProfileCoverAsync(Guid id,IProfileCoverCodec codec,
  CancellationToken cancellation=default)
 {
  CoverObservation observation;CompleteApplicationProfile? document;long generation;
  lock(gate)
  {
   // Throws once the session is closing, so no observation starts during shutdown.
   Open();
   document=CompleteProfile(effectiveProfiles.GetValueOrDefault(id))??throw ExceptionPresentation.Attach(
    new InvalidOperationException("No complete Profile context."),PresentationText.Text("Cover.Edit.NoContext","No complete Profile context."));
   // Captured so the result can be discarded if the profile context moves on while the store call
   // is awaited.
   generation=ProfileContextGeneration(id);
  }
  // A document carrying a Profile8 form goes to the Profile8 store; only documents without one use
  // the Profile7 store.
  observation=document.Profile8 is not null
   ? await ApplicationStore8!.ObserveCoverAsync(document.Profile8,codec,cancellation).ConfigureAwait(false)
   : await ApplicationStore7!.ObserveCoverAsync(document.Profile7,codec,cancellation).ConfigureAwait(false);
  // The observation is stored and published only if the session is not closing, the generation is
  // unchanged and the same effective document instance is still in place. Otherwise it is still
  // returned to the caller but not recorded.
  lock(gate)
   if(!closing&&generation==ProfileContextGeneration(id)
    &&ReferenceEquals(document,CompleteProfile(effectiveProfiles.GetValueOrDefault(id))))
   {
    // Stored together with the cover it was taken for; `GetProfileState` compares that cover with
    // the current one.
    coverObservations[id]=(document.Cover,observation);
    Publish();
   }
  return observation;
 }

 /// <summary>
 /// Keeps exactly one retained handle per distinct cover referenced by the registered or effective
 /// complete profile. Example: both use cover A, then the effective profile switches to B. B is
 /// retained first, and only then is A's hold disposed, so a wanted cover is never left unheld in
 /// between.
 /// </summary>
 void RefreshApplicationCoverHolds(Guid id)
 {
  if(ApplicationStore8 is null&&ApplicationStore7 is null)return;
  var documents=new[]{CompleteProfile(profiles.GetValueOrDefault(id)),
   CompleteProfile(effectiveProfiles.GetValueOrDefault(id))}.OfType<CompleteApplicationProfile>()
   .Where(p=>p.Cover is not null).DistinctBy(p=>p.Cover!).ToArray();
  if(!applicationCoverHolds.TryGetValue(id,out var holds))applicationCoverHolds[id]=holds=[];
  foreach(var document in documents)
   if(!holds.ContainsKey(document.Cover!))holds.Add(document.Cover!,document.Profile8 is null
    ?ApplicationStore7!.RetainProfileCover(document.Profile7)
    :ApplicationStore8!.RetainProfileCover(document.Profile8));
  // Keys are copied with `ToArray` because entries are removed while iterating.
  foreach(var key in holds.Keys.Where(k=>!documents.Any(d=>d.Cover==k)).ToArray()){holds[key].Dispose();holds.Remove(key);}
 }

 void ReleaseApplicationCoverHolds(Guid? id=null)
 {
  // A null id releases the holds of every profile; keys are copied because the dictionary is
  // modified in the loop.
  foreach(var key in applicationCoverHolds.Keys.Where(k=>id is null||k==id).ToArray())
  {
   ReleaseAssets(applicationCoverHolds[key].Values);
   applicationCoverHolds.Remove(key);
  }
 }
 void PublishPortability7(Profile7Document full,bool select)
 {
  // Rejects a missing store, a document that fails validation, or an id that is already
  // registered, before anything is changed.
  if(ApplicationStore7 is null||Profile7Validation.Error(full)is not null||profiles.ContainsKey(full.Content.Id))throw new InvalidOperationException("A complete newly registered Profile7 is required.");
  var profile=full.Content;Remember7(full);SeedProfile7Persistence(full,null);
  // The same instance becomes both registered and effective, and the publication marks both
  // revisions as accepted, so the profile starts with no pending edit.
  profiles.Add(profile.Id,profile);effectiveProfiles.Add(profile.Id,profile);
  saves.Add(profile.Id,NewQueue(profile.Id));saves[profile.Id].Loaded(profile.Revision,null);
  profilePublication.Add(profile.Id,new(profile.Revision,profile.Revision,ProfileValidationStatus.Accepted,null,null));
  // Holds and audio are set up before `Publish`, so subscribers see a configured profile;
  // selection comes last.
  RefreshAssetHolds(profile.Id);Configure(profile);Publish(profile);if(select)SelectForEditing(profile.Id);
 }
 public Task<Profile7ImportWrite> ImportProfile7Async(string packagePath,IProgress<ProfilePortabilityProgress>? progress=null,CancellationToken cancellation=default)
 {
  lock(gate)
  {
   Open();
   var storage=ApplicationStore7??throw ExceptionPresentation.Attach(new InvalidOperationException("Complete Profile7 import is unavailable."),PresentationText.Text("Portability.Import.Profile7Unavailable","Complete Profile7 import is unavailable."));
   // The current workspace request generation is handed to the run as its navigation marker.
   var navigation=workspaceRequestGeneration;
   var run=new ImportWriteScope{storage=storage,navigation=navigation,
    owner=new ImportScope{session=this,cancellation=cancellation,packagePath=packagePath,progress=progress}};
   var task=Task.Run(run.WriteAsync);
   // Tracked under `Guid.Empty` because the import is not yet tied to a registered profile.
   TrackAssetWork(task, Guid.Empty);
   return task;
  }
 }
 async Task<bool> RecognizeRegisteredImport8Async(ImportCandidate captured,long generation,long navigation,CancellationToken cancellation)
 {
  var storage=ApplicationStore8!;
  // Rediscovers candidates and looks for the one that matches the captured candidate id and
  // profile id, is in the Registered phase and carries a Profile8.
  var fresh=(await storage.DiscoverImportCandidatesAsync(cancellation).ConfigureAwait(false)).Candidates.FirstOrDefault(c=>
   c.Id==captured.Id&&c.Profile.Id==captured.Profile.Id&&c.Phase==ImportCandidatePhase.Registered&&c.Profile8 is not null);
  if(fresh is null)return false;
  // The name provider callback takes `gate` itself, because it runs from the store outside this
  // method's lock.
  var result=await storage.PromoteImportCandidate8Async(fresh,()=>{lock(gate)return PortabilityNamesLocked();},_=>false,cancellation).ConfigureAwait(false);
  lock(gate)
  {
   // A superseded import is reported as handled (true) without touching any state.
   if(!ImportCurrent(captured.Id,generation,captured.Profile))return true;
   // A profile is published only when promotion succeeded and the registration was recovered;
   // anything else is recorded as an uncertain storage failure.
   var published=result.Success&&result.RecoveredRegistration?result.Profile8:null;
   if(published is null){AddImportFailureLocked(captured.Id,result.Detail??"Original registration remains unresolved.",CommitOutcome.Uncertain,ImportIssue.StorageFailure,PortabilityResultPresentation.For(result)??PresentationText.Text("Portability.Import.OriginalRegistrationUnresolved","Original registration remains unresolved."));return true;}
   // Clears all bookkeeping for the candidate and frees its approved name from the duplicate-name
   // set.
   importCandidates.Remove(captured.Id);importDurableRevisions.Remove(captured.Id);importGenerations.Remove(captured.Id);importPublicationApproved.Remove(captured.Id);
   if(importApprovedProfiles.Remove(captured.Profile.Id,out var approved))duplicateNames.Remove(approved.Name);
   // Selection happens only if the user was editing this candidate and no workspace navigation has
   // happened since the run started.
   var select=editingImportCandidate==captured.Id&&navigation==workspaceRequestGeneration;
   if(editingImportCandidate==captured.Id)editingImportCandidate=editingImportPage=null;
   // If the profile is already registered, only a plain publication is issued.
   if(!profiles.ContainsKey(published.Content.Id))PublishPortability8(published,select);else Publish();
   return true;
  }
 }
 void PublishPortability8(Profile8Document full,bool select)
 {
  if(ApplicationStore8 is null||Profile8Validation.Error(full)is not null||profiles.ContainsKey(full.Content.Id))throw new InvalidOperationException("A complete newly registered Profile8 is required.");
  var profile=full.Content;Remember8(full);SeedProfile8Persistence(full,null);
  profiles.Add(profile.Id,profile);effectiveProfiles.Add(profile.Id,profile);
  saves.Add(profile.Id,NewQueue(profile.Id));saves[profile.Id].Loaded(profile.Revision,null);
  profilePublication.Add(profile.Id,new(profile.Revision,profile.Revision,ProfileValidationStatus.Accepted,null,null));
  // Unlike the Profile7 path, selection also requires that no profile is currently open in the
  // workspace editor.
  RefreshAssetHolds(profile.Id);Configure(profile);Publish(profile);if(select&&WorkspaceEditingProfile is null)SelectForEditing(profile.Id);
 }

 public Task<Profile8ImportWrite> ImportProfile8Async(string packagePath,
  IProgress<ProfilePortabilityProgress>? progress=null,CancellationToken cancellation=default)
 {
  lock(gate)
  {
   Open();
   var storage=ApplicationStore8??throw ExceptionPresentation.Attach(new InvalidOperationException("Current complete Profile8 import is unavailable."),PresentationText.Text("Portability.Import.Profile8Unavailable","Current complete Profile8 import is unavailable."));
   // Recovery is scheduled before the new import run starts.
   ScheduleAutomaticPortabilityRecovery();
   var navigation=workspaceRequestGeneration;
   var run=new PortabilityImportRun{storage=storage,navigation=navigation,
    request=new PortabilityImport{session=this,cancellation=cancellation,packagePath=packagePath,progress=progress!}};
   var task=Task.Run(run.RunAsync);
   TrackAssetWork(task, Guid.Empty);
   return task;
  }
 }
 public void PrepareProfileInspectionAudio(Guid id)
 { lock(gate)
  {
  Open();
  var document=profiles.GetValueOrDefault(id);
  // Preparation runs only when the registered and effective documents are the same instance, and
  // the publication is Accepted with no audio validation recorded yet.
  if(document is null||!ReferenceEquals(document,effectiveProfiles.GetValueOrDefault(id))||
  profilePublication.GetValueOrDefault(id) is not {Validation:ProfileValidationStatus.Accepted,AudioValidation:null})return;
  PrepareProfileAudio(id,false);Publish(document);
  }}
 /// <summary>
 /// Two documents are equal here when their processing matches and their variants match in slot
 /// enumeration order. Each variant is compared by id, asset and trim, so a reordering counts as a
 /// difference.
 /// </summary>
 static bool SameAudioPreparation(ProfileDocument a,ProfileDocument b)
  =>a.Processing==b.Processing&&SlotOwnership.EnumerateSlots(a).SelectMany(s=>s.Slot.Variants)
  .Select(v=>(v.Id,v.Asset,v.Settings.Trim)).SequenceEqual(SlotOwnership.EnumerateSlots(b).SelectMany(s=>s.Slot.Variants).Select(v=>(v.Id,v.Asset,v.Settings.Trim)));

 public ProfileAudioPreparation AudioPreparation(Guid id)
 {
  lock(gate)
   if(!preparingProfiles.TryGetValue(id,out var preparing)||effectiveProfiles.GetValueOrDefault(id) is not {} document)return null!;
   else
   {
    var variants=SlotOwnership.EnumerateSlots(document).SelectMany(s=>s.Slot.Variants).ToArray();
    // Only health entries that the audio service still considers current are counted; stale
    // results count as neither valid nor invalid.
    var healths=variants.Select(v=>health.GetValueOrDefault((id,v.Id))).Where(h=>h is not null&&audio.IsCurrentHealth(h)).ToArray();
    var valid=healths.Count(h=>h!.Status==HealthStatus.Good);
    var invalid=healths.Count(h=>h!.Status==HealthStatus.Fail);
    var publication=profilePublication.GetValueOrDefault(id);
    var pending=preparing.Pending||publication?.Validation==ProfileValidationStatus.Pending;
    // The preparation's own error applies only while some variant lacks a current result;
    // otherwise the publication's validation error or detail is used. Example: with 4 variants, 3
    // Good and 1 Fail, not pending and Accepted, the result is NeedsAttention (3 ≠ 4). The message
    // then mentions the excluded invalid variants.
    var error=valid+invalid<variants.Length?preparing.Error:null;error??=publication?.PublishedValidationError??publication?.Detail;
    var ready=!pending&&error is null&&publication is{Validation:ProfileValidationStatus.Accepted}&&valid==variants.Length;
    return new(preparing.Id,id,document.Revision,pending?ProfileAudioReadiness.Preparing:ready?ProfileAudioReadiness.Ready:ProfileAudioReadiness.NeedsAttention,
     valid,invalid,variants.Length,error??(invalid>0?"Invalid Variants are excluded; inspect their audio health details.":
      valid<variants.Length?"Current audio validation is incomplete.":null));
   }
 }
 /// <summary>
 /// Removes the preparation first, then tracks its cancellation as validation work for that
 /// profile.
 /// </summary>
 void CancelProfilePreparation(Guid id){if(preparingProfiles.Remove(id,out var preparation))TrackValidation(CancelValidation(preparation.Cancellation),id);}
}
