/*
 * Validates the audio of every slot variant in a profile for portability import, then adds slot
 * and variant editing commands and the entry point for inactive Appearance editing. Audio
 * validation measures each managed source asset first. It asks for effective processed-audio proof
 * only when every source is Good, and it requires that proof to reuse the same health objects.
 * Editing commands take the gate lock and commit new immutable profile copies, through EditSlot,
 * EditVariant, EditPage or Commit. The overlay profile and page are derived from the inactive
 * Appearance context first, then the active profile, then the editing workspace.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
 internal static async Task<ImmutableArray<ImportDiagnostic>> ValidatePortabilityAudioAsync(ProfileDocument profile,IAudioService audio,CancellationToken cancellation,Action<EffectiveAudioValidation>? observe=null)
 {
  ImmutableArray<ImportDiagnostic>.Builder issues=ImmutableArray.CreateBuilder<ImportDiagnostic>();
  // Flattens every slot's variants into (location, slot id, variant) triples across all slot
  // locations.
  var members=SlotOwnership.EnumerateSlots(profile).SelectMany(s=>s.Slot.Variants.Select(v=>(s.Location,s.Slot.Id,v))).ToArray();
  Dictionary<Guid,AssetHealth> measured=[];
  foreach (var (Location,SlotId,v) in members)
  {
   cancellation.ThrowIfCancellationRequested();
   // A variant without a valid managed reference is skipped and never measured. measured.Count
   // then stays below members.Length, which blocks the effective check.
   if (!v.Asset.IsValidManagedReference(profile.Id)) continue;
   AssetHealth h=await audio.ValidateAsync(audio.CaptureValidation(profile.Id,v.Id,v.Asset),cancellation).ConfigureAwait(false);measured[v.Id]=h;
   // A missing file maps to AssetMissing and any other failure to AssetInvalid. A fixed message is
   // used when the health has no detail.
   if (h.Status!=HealthStatus.Good) issues.Add(new ImportDiagnostic(h.Reason==AssetFailure.FileMissing?ImportIssue.AssetMissing:ImportIssue.AssetInvalid,h.Detail??"The required audio has no valid original evidence; replace it manually.",ImportSeverity.Blocking,Location,SlotId,v.Id,v.Asset.AssetId));
  }
  // Effective validation runs only when processing settings are valid, every variant was measured,
  // and all measurements are Good.
  if (ConfigurationValidation.ProcessingError(profile.Processing)==null&&measured.Count==members.Length&&measured.Values.All(h=>h.Status==HealthStatus.Good))
  {
   var effective=await audio.ValidateEffectiveAsync(profile,cancellation).ConfigureAwait(false);observe?.Invoke(effective);
   // The whole effective result is rejected if it is incomplete, no longer current, or for another
   // profile or revision, or if its variant count differs from the members counted here.
   if (!effective.Complete||!audio.IsCurrentEffectiveValidation(effective)||effective.ProfileId!=profile.Id||effective.ProfileRevision!=profile.Revision||effective.Variants.Length!=members.Length)
    issues.Add(new ImportDiagnostic(ImportIssue.Changed,"Current complete Audio proof changed; recheck the candidate.",ImportSeverity.Blocking));
   else foreach (var member in members)
   {
    var proof=effective.Variants.FirstOrDefault(v=>v.Location==member.Location&&v.SlotId==member.Id&&v.VariantId==member.v.Id&&v.Asset==member.v.Asset);
    // ReferenceEquals requires the proof to carry the very health object measured above. A proof
    // built from a different check therefore counts as changed even when its values are equal.
    if (!ReferenceEquals(proof?.SourceHealth,measured[member.v.Id]))
      issues.Add(new ImportDiagnostic(ImportIssue.Changed,"Effective Audio proof does not match the freshly checked original.",ImportSeverity.Blocking,member.Location,member.Id,member.v.Id,member.v.Asset.AssetId));
    else if (proof.Error!=null||proof.OutputFrames is not >0) issues.Add(new ImportDiagnostic(ImportIssue.EffectiveAudioInvalid,proof.Error??"No valid processed audio frames are available.",ImportSeverity.Blocking,member.Location,member.Id,member.v.Id,member.v.Asset.AssetId));
   }
  }
  // Distinct drops diagnostics that compare equal, so repeated findings are reported once.
  return issues.Distinct().ToImmutableArray();
 }
/// <summary>
/// Null while closing, while a profile is active, during a profile transition, or when the editing
/// profile has no available effective document. If the editing page is not found, the first page is
/// used; with no pages, the result is null.
/// </summary>
private PageContextToken? InteractionWorkspacePage
 {get{
  if(closing||activeProfile is not null||profileTransitionPending)return null;
  if(WorkspaceEditingProfile is not Guid profileId||unavailableEffectiveProfiles.Contains(profileId)||!effectiveProfiles.TryGetValue(profileId,out ProfileDocument? profile)||profile is null)return null;
  PageDocument? page=profile.Pages.FirstOrDefault(p=>p.Id==editingPage)??profile.Pages.FirstOrDefault();
  return page is null?null:new PageContextToken(profileId,page.Id,GameplayContext,pageContextGeneration);
 }}
 private Guid? OverlayProfile=>inactiveAppearance?.Page.ProfileId??activeProfile??WorkspaceEditingProfile;
 private Guid? OverlayPage=>inactiveAppearance?.Page.PageId??activePage??InteractionWorkspacePage?.PageId;
 /// <summary>
 /// Every condition must hold, so any change to the workspace, the editing selection, a generation,
 /// or the profile's availability makes the stored context stale.
 /// </summary>
 private bool InactiveAppearanceCurrent(InactiveAppearance context)
  =>!closing&&activeProfile is null&&!profileTransitionPending&&interactionState&&!interactionTransition&&IsWorkspaceCurrent(context.Workspace)&&editingProfile==context.Page.ProfileId&&editingPage==context.Page.PageId
   &&GameplayContext==context.Page.ContextGeneration&&pageContextGeneration==context.Page.PageGeneration&&!deletedProfiles.Contains(context.Page.ProfileId)
   &&!unavailableEffectiveProfiles.Contains(context.Page.ProfileId)&&effectiveProfiles.TryGetValue(context.Page.ProfileId,out var profile)&&profile is not null&&profile.Pages.Any(p=>p.Id==context.Page.PageId);
 /// <summary>
 /// A page counts as current if it matches the gameplay page context, the workspace Interaction
 /// page, or a still-current inactive Appearance context.
 /// </summary>
 private bool AppearancePageCurrent(PageContextToken page)=>PageContextCurrent(page)||InteractionWorkspacePage==page||inactiveAppearance is {} context&&context.Page==page&&InactiveAppearanceCurrent(context);
 private Task<ApplicationCommandResult> OpenInactiveAppearanceLocked(Guid profileId,long contextGeneration)
 {
  // Local helper that stamps every refusal with this profile id and context generation.
  ApplicationCommandResult Refused(ApplicationCommandDisposition disposition,string detail)=>CommandResult(disposition,profileId,contextGeneration,detail);
  if (closing||contextGeneration!=GameplayContext) return Task.FromResult(Refused(ApplicationCommandDisposition.Stale,"StaleContext"));
  if (activeProfile is not null) return Task.FromResult(Refused(ApplicationCommandDisposition.Refused,"Another Profile is active. Inactive Appearance editing cannot replace its presentation."));
  // Proceeds only for a current, edit-capable workspace whose profile is also the one being
  // edited; all other cases fall through to the final refusal.
  if (Profile8LifecycleEnabled&&workspaceResult?.Capability is {} workspace&&workspace.ProfileId==profileId&&IsWorkspaceCurrent(workspace)&&editingProfile==profileId)
  {
 if (editingPage is not {} selectedPage) return Task.FromResult(Refused(ApplicationCommandDisposition.Refused,"The selected Profile requires a valid effective Page."));
   else if (!effectiveProfiles.TryGetValue(profileId,out ProfileDocument? workspaceProfile)||workspaceProfile is null||!workspaceProfile.Pages.Any(p=>p.Id==selectedPage)) return Task.FromResult(Refused(ApplicationCommandDisposition.Refused,"The selected Profile requires a valid effective Page."));
   else if (overlayHostAvailability!=OverlayHostAvailability.Available||overlayHost is null||overlayHostToken is null) return Task.FromResult(Refused(ApplicationCommandDisposition.Unavailable,"Overlay appearance editor is not available in this version."));
   else if (profileTransitionPending||!interactionState||interactionTransition) return Task.FromResult(Refused(ApplicationCommandDisposition.Refused,"Appearance editing requires settled Interaction."));
   else
   {
    var page=new PageContextToken(profileId,selectedPage,contextGeneration,pageContextGeneration);
    inactiveAppearance=new InactiveAppearance(workspace,page);
    // The inactive context is published before BeginAppearanceEdit runs. If the edit returns no
    // base, the context is cleared and published again.
    Publish(null,null,null,null,default,false);AppearanceEditResult edit=BeginAppearanceEdit(profileId,contextGeneration,AppearanceEditKind.Editor);
    if (edit.Base is null){inactiveAppearance=null;Publish(null,null,null,null,default,false);return Task.FromResult(Refused(ApplicationCommandDisposition.Refused,edit.Detail??edit.Disposition.ToString()));}
    // When the host already confirmed an editor with this edit token, AlreadyCurrent is returned
    // and nothing is dispatched.
    if (editorOpenConfirmed&&hostEditorToken==edit.Base.EditToken) return Task.FromResult(CommandResult(ApplicationCommandDisposition.AlreadyCurrent,profileId,contextGeneration,"EditorAlreadyOpen",null,edit.Base));
    // The checked increment throws OverflowException instead of wrapping the request sequence.
    hostEditorToken=edit.Base.EditToken;var request=new OverlayHostRequest(Guid.NewGuid(),overlayHostToken,profileId,contextGeneration,OverlayHostOperation.OpenEditor,hostEditorToken){RequestSequence=checked(++hostRequestSequence),Purpose=OverlayPresentationPurpose.AppearanceEditor,TemporaryPresentation=true};
    // Any pending visibility request is dropped, and the editor request is recorded as pending and
    // published before dispatch.
    pendingVisibility=null;pendingEditor=request;Publish(null,null,null,null,default,false);return DispatchHostLocked(request,overlayHost);
   }
  }
  return Task.FromResult(Refused(ApplicationCommandDisposition.Refused,"A current selected edit-capable Profile8 workspace is required."));
 }
/// <summary>
/// A new slot starts with Random selection, gain 1, no variants and no direct binding, and is
/// appended at the end.
/// </summary>
public Guid AddIndependentSlot(Guid profileId,string label){lock(gate){var p=profiles[profileId];var s=new SlotDocument(Guid.NewGuid(),label,SelectionMode.Random,new GainSettings(1f),[]);Commit(p with {IndependentSlots=p.IndependentSlots.Add(new IndependentSlotDocument(s,null))});return s.Id;}}
 /// <summary>
 /// Commit runs only when the binding actually differs, so setting the same binding creates no new
 /// revision.
 /// </summary>
 public void SetIndependentBinding(Guid profileId,Guid slotId,Binding? binding){lock(gate){var p=profiles[profileId];var target=new SlotTarget(profileId,new IndependentLocation(),slotId);SlotOwnership.ResolveSlot(p,target);int index=ArraySearch.FindIndex(p.IndependentSlots,s=>s.Slot.Id==slotId);var current=p.IndependentSlots[index];if(current.DirectBinding!=binding)Commit(p with {IndependentSlots=p.IndependentSlots.SetItem(index,current with {DirectBinding=binding})});}}
 /// <summary>
 /// Page-local slots are moved inside their page through EditPage; independent slots are moved in
 /// the profile's list and committed.
 /// </summary>
 public void MoveSlot(SlotTarget target,int position){lock(gate){var p=profiles[target.ProfileId];SlotOwnership.ResolveSlot(p,target);if(target.Location is PageLocalLocation pl)EditPage(target.ProfileId,pl.PageId,x=>x with {Slots=Move(x.Slots,ArraySearch.FindIndex(x.Slots,s=>s.Id==target.SlotId),position)});else Commit(p with {IndependentSlots=Move(p.IndependentSlots,ArraySearch.FindIndex(p.IndependentSlots,s=>s.Slot.Id==target.SlotId),position)});}}
 public void DeleteSlot(SlotTarget target){lock(gate){var p=profiles[target.ProfileId];SlotOwnership.ResolveSlot(p,target);if(target.Location is PageLocalLocation pl)EditPage(target.ProfileId,pl.PageId,x=>x with {Slots=x.Slots.RemoveAt(ArraySearch.FindIndex(x.Slots,s=>s.Id==target.SlotId))});else Commit(p with {IndependentSlots=p.IndependentSlots.RemoveAt(ArraySearch.FindIndex(p.IndependentSlots,s=>s.Slot.Id==target.SlotId))});}}
 public void DeleteIndependentSlot(Guid profileId,Guid slotId)=>DeleteSlot(new SlotTarget(profileId,new IndependentLocation(),slotId));
 public void MoveIndependentSlot(Guid profileId,Guid slotId,int position)=>MoveSlot(new SlotTarget(profileId,new IndependentLocation(),slotId),position);
public void ConfigureSlot(SlotTarget target,string label,SelectionMode mode,GainSettings defaults){lock(gate)EditSlot(target,s=>s with {Label=label,Mode=mode,Defaults=defaults});}
public void RenameSlot(SlotTarget target,string label){lock(gate)EditSlot(target,s=>s with {Label=label});}public void SetSelectionMode(SlotTarget target,SelectionMode mode){lock(gate)EditSlot(target,s=>s with {Mode=mode});}public void SetSlotGain(SlotTarget target,float value){lock(gate)EditSlot(target,s=>s with {Defaults=new GainSettings(value)});}
public VariantEdit AddVariant(SlotTarget target,string label,string path,VariantSettings? variantSettings=null,CancellationToken cancellation=default)
 {
  lock(gate)
  {
   // With managed assets, the add is delegated entirely. Otherwise the path becomes an unmanaged
   // reference at revision 1 and is validated at once.
   if(ManagedAssets is not null)return AddManagedVariant(target,label,path,variantSettings??new VariantSettings(null),null,cancellation);
   var v=new VariantDocument(Guid.NewGuid(),label,new AssetReference(path,1),variantSettings??new VariantSettings(null));
   EditSlot(target,s=>s with {Variants=s.Variants.Add(v)});
   return new VariantEdit(v.Id,ValidateLocked(target.ProfileId,v));
  }
 }
public Task<AssetHealth> ReplaceAsset(SlotTarget target,Guid variantId,string path,CancellationToken cancellation=default)
 {lock(gate){if(ManagedAssets is not null)return ReplaceManagedAsset(target,variantId,path,cancellation);VariantDocument? changed=null;EditVariant(target,variantId,v=>changed=v with {Asset=new AssetReference(path,v.Asset.Revision+1)});return ValidateLocked(target.ProfileId,changed!);}}
public void ConfigureVariant(SlotTarget target,Guid variantId,string label,VariantSettings value){lock(gate)EditVariant(target,variantId,v=>v with {Label=label,Settings=value});}
public void RenameVariant(SlotTarget target,Guid variantId,string label){lock(gate)EditVariant(target,variantId,v=>v with {Label=label});}
public void SetVariantGain(SlotTarget target,Guid variantId,float? value){lock(gate)EditVariant(target,variantId,v=>v with {Settings=v.Settings with {Gain=value}});}
public void MoveVariant(SlotTarget target,Guid variantId,int position){lock(gate)EditSlot(target,s=>s with {Variants=Move(s.Variants,ArraySearch.FindIndex(s.Variants,v=>v.Id==variantId),position)});}
/// <summary>
/// Throws ArgumentException when the variant id is not in this slot.
/// </summary>
public void DeleteVariant(SlotTarget target,Guid variantId){lock(gate)EditSlot(target,s=>{var i=ArraySearch.FindIndex(s.Variants,v=>v.Id==variantId);if(i<0)throw new ArgumentException("Variant not in specified Slot.");return s with {Variants=s.Variants.RemoveAt(i)};});}
}
