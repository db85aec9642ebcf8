/*
 * Commits application settings, runs the local Preview lifecycle, issues and checks page-context
 * tokens, and handles retirement requests for protected empty edits of an active profile. Members
 * run under the gate lock or are called with it held. Preview creation holds its assets, and
 * ObservePreview releases them when the operation completes. ObservePreview records any
 * unconfirmed output retirement, which blocks later Previews. Retirement requests are tied to
 * exact profile, effective-document and context instances, and any mismatch makes them stale.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using D=NorreVio.Core.Domain;
namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>
    /// The settings are normalized and validated first. If every compared field equals the current
    /// value, the method returns without a new revision, save or publish.
    /// </summary>
    void CommitSettings(ApplicationSettings next){Open();next=ForSettingsMutation(next);
        string? error=ConfigurationValidation.Error(next);if(error!=null)throw new ArgumentException(error);
        if(next.MasterGain==settings.MasterGain&&next.Voice==settings.Voice&&next.Bindings.Count==settings.Bindings.Count&&next.Bindings.All(b=>settings.Bindings.GetValueOrDefault(b.Key)==b.Value)&&next.MonitoringEnabled==settings.MonitoringEnabled&&next.LocalOutput==settings.LocalOutput&&next.TransmissionEndpoints.SequenceEqual(settings.TransmissionEndpoints)&&next.RecordingInput==settings.RecordingInput&&next.OverlayLocal==settings.OverlayLocal&&next.RestoreGeneration==settings.RestoreGeneration&&next.RestoreIntent==settings.RestoreIntent&&next.LastActiveProfileId==settings.LastActiveProfileId&&next.KeepRunningInTray==settings.KeepRunningInTray&&next.StartWithWindows==settings.StartWithWindows&&next.TrayHideNoticeAttempted==settings.TrayHideNoticeAttempted&&settings.LanguagePreference==next.LanguagePreference&&settings.PreventCommandKeyDelivery==next.PreventCommandKeyDelivery)return;
        // An owned recording is cancelled when the selected recording input no longer matches its
        // endpoint.
        long rev=NextRevision(settings.Revision,"Settings");var owned=ownedRecording;if(owned!=null&&next.RecordingInput!=owned.State.Endpoint)CancelRecordingLocked("The recording microphone selection changed. Start a new recording.");
        // Bindings count as changed when their count differs or any existing key maps to a
        // different value. In that case import candidates are rechecked after publishing.
        bool importChanged=settings.Bindings.Count!=next.Bindings.Count||settings.Bindings.Any(b=>next.Bindings.GetValueOrDefault(b.Key)!=b.Value);
        // The settings are normalized again with the new revision. Monitoring is cancelled when it
        // is turned off, and the save is queued under that revision.
        settings=ForSettingsMutation(next with{Revision=rev});if(!settings.MonitoringEnabled)CancelMonitoringLocked();settingsSave.Enqueue(settings.Revision,settings);
        Publish(applicationSettings:settings,durability:settingsSave.State);if(importChanged)RecheckImportCandidatesLocked();
    }

    public PreviewState Preview { get { lock (gate) return previewState; } }
    /// <summary>
    /// Independent slots need only the editing profile to match; page-local slots also need the
    /// editing page.
    /// </summary>
    bool PreviewContextCurrent(SlotTarget target)=>editingProfile==target.ProfileId&&(target.Location is not D.PageLocalLocation p||editingPage==p.PageId);
    public IPreviewOperation TogglePreview(Guid profileId,Guid pageId,Guid slotId,Guid variantId)=>
        TogglePreview(new(profileId,new D.PageLocalLocation(pageId),slotId),variantId,false);
    public IPreviewOperation TogglePreview(SlotTarget target,Guid variantId,bool useOriginal=false)
    {
        lock(gate){Open();if(deletedProfiles.Contains(target.ProfileId))throw new InvalidOperationException("Profile deletion is in progress.");ThrowIfPreviewRetirementUnconfirmed();if(!PreviewContextCurrent(target))throw new InvalidOperationException("Select the owning Profile and Page context in the editor before Preview.");return TogglePreviewLocked(target,profiles[target.ProfileId],variantId,useOriginal);}
    }
    public IPreviewOperation ToggleReadOnlyPreview(SlotTarget target,long revision,Guid variantId)
    {
        // A second request for the same running Preview cancels it and returns the same operation.
        // This check comes before every other check, so stopping still works when the state has
        // changed.
        lock(gate){Open();if(preview is {}p&&!p.Completion.IsCompleted&&p.Request.ProfileId==target.ProfileId&&p.Request.Location==target.Location&&p.Request.SlotId==target.SlotId&&p.Request.Variant.Id==variantId){CancelPreviewLocked();return p;}
        if(deletedProfiles.Contains(target.ProfileId))throw new InvalidOperationException("Profile deletion is in progress.");ThrowIfPreviewRetirementUnconfirmed();if(WorkspaceEditingProfile==target.ProfileId)throw new InvalidOperationException("This Profile is open for editing. Use its editor Preview.");if(activeProfile==target.ProfileId&&!interactionState)throw new InvalidOperationException("Preview is unavailable while this Profile is in Gameplay.");
        if(profileTransitionPending)throw new InvalidOperationException("A Profile is being activated or deactivated. Try Preview again when it finishes.");
        // The profile must still be at the revision the caller showed; otherwise the Variant must
        // be selected again.
        if(!profiles.TryGetValue(target.ProfileId,out var profile)||profile.Revision!=revision)throw new InvalidOperationException("The Profile changed after it was shown. Select the Variant again before Preview.");
        return TogglePreviewLocked(target,profile,variantId,false);}
    }
    void ThrowIfPreviewRetirementUnconfirmed(){if(previewRetirementError is {} error)throw new InvalidOperationException("Previous local Preview retirement is unconfirmed. Resolve the reported output failure and close the application before retrying. "+error);}
    IPreviewOperation TogglePreviewLocked(SlotTarget target,ProfileDocument profile,Guid variantId,bool useOriginal)
    {
        lock(gate){var slot=SlotOwnership.ResolveSlot(profile,target);
        var variant=slot.Variants.FirstOrDefault(v=>v.Id==variantId)??throw new ArgumentException("Variant not in specified Slot.");
        // The same toggle rule applies to editor Preview: a matching running Preview is cancelled
        // instead of restarted.
        if(preview is {}current&&!current.Completion.IsCompleted&&current.Request.ProfileId==target.ProfileId&&current.Request.Location==target.Location&&current.Request.SlotId==target.SlotId&&current.Request.Variant.Id==variantId){CancelPreviewLocked();return current;}
        if(audio is not IAudioPreview backend)throw new InvalidOperationException("Local Preview is unavailable in this composition.");
        // Any other running Preview is cancelled as Replaced without publishing; the publish
        // happens once after the new operation is stored.
        CancelPreviewLocked(PreviewStage.Replaced,false);
        var request=new PreviewRequest(Guid.NewGuid(),target.ProfileId,profile.Revision,target.Location,target.SlotId,variant,settings.MasterGain,variant.Settings.Resolve(slot.Defaults,profile.Processing),settings.LocalOutput){UseOriginal=useOriginal};
        previewState=new(request,PreviewStage.Preparing);
        // Assets are held before the backend call and released if creation throws. After that,
        // ObservePreview's finally block releases them.
        var held=HoldAssets([variant.Asset]);IPreviewOperation operation;try{operation=backend.CreatePreview(request,previewJoin, PreviewChanged);}catch{ReleaseAssets(held);throw;}
        preview=operation;previewJoin=ObservePreview(operation,held);Publish();return operation;}
    }
    /// <summary>
    /// State updates from an operation that is no longer current, or that no longer match that
    /// operation's own state, are ignored.
    /// </summary>
    void PreviewChanged(PreviewState state){lock(gate){if(preview?.Request.Id!=state.Request.Id||preview.State!=state)return;previewState=state;if(!closing)Publish();}}

    async Task ObservePreview(IPreviewOperation operation,IDisposable[] held)
    {
        // The first undisposed render error is kept in previewRetirementError, which makes later
        // Preview requests throw. The shared state changes only if this operation is still
        // current.
        try{var result=await operation.Completion.ConfigureAwait(false);lock(gate){if(result.Render is {} render&&!render.Disposed&&render.Error is {} error&&previewRetirementError==null)previewRetirementError=error;if(ReferenceEquals(preview,operation)){previewState=result.State;if(!closing)Publish();}}
        // The throw leaves previewJoin faulted, and the finally block still releases the held
        // assets.
        if(result.Render is {} unresolved&&!unresolved.Disposed)throw new InvalidOperationException("Previous Preview output retirement is unconfirmed: "+result.Render.Error);}finally{ReleaseAssets(held);}
    }
    /// <summary>
    /// Does nothing unless a Preview exists and has not completed.
    /// </summary>
    void CancelPreviewLocked(PreviewStage outcome=PreviewStage.Stopped,bool publish=true)
    {if(preview is not {Completion.IsCompleted:false})return;preview.Cancel(outcome);previewState=preview.State;if(publish&&!closing)Publish();}
    public Task StopPreviewAsync(){lock(gate){CancelPreviewLocked();return previewJoin??Task.CompletedTask;}}
    public void StopPreview(Guid operationId){lock(gate)if(preview?.Request.Id==operationId)CancelPreviewLocked();}
    public Task LeavePreviewContextAsync(){lock(gate){CancelPreviewLocked();return JoinPreviewForContext(previewJoin);}}
    /// <summary>
    /// A faulted join is recorded as text only when no retirement error is stored yet, and it is
    /// not rethrown.
    /// </summary>
    async Task JoinPreviewForContext(Task? join){try{if(join!=null)await join.ConfigureAwait(false);}catch(Exception e){lock(gate){previewRetirementError??=e.ToString();return;}}}
    void RetireChangedPreview(ProfileDocument changed)
    {if(preview==null||preview.Request.ProfileId!=changed.Id)return;var r=preview.Request;
        // Cancels the Preview when the changed profile no longer has the slot or variant, or when
        // that variant's asset reference changed.
        if(SlotOwnership.FindSlot(changed,new(r.ProfileId,r.Location,r.SlotId))?.Variants.FirstOrDefault(v=>v.Id==r.Variant.Id)?.Asset!=r.Variant.Asset)CancelPreviewLocked();
    }

    internal Action<RestorationOperation>? RetirementAcknowledged{get;set;}
    public long ContextGeneration{get{lock(gate)return restorationContext.ContextGeneration;}}
    public string? ActivationDiagnostic{get{lock(gate)return activationDiagnostic;}}
    public string? RestorationDiagnostic{get{lock(gate)return restorationDiagnostic;}}
    public EffectiveRetirementState? EffectiveRetirement(Guid profileId){lock(gate)return effectiveRetirements.GetValueOrDefault(profileId)?.State;}
    public Task<EffectiveRetirementState>? EffectiveRetirementCompletion(Guid profileId){lock(gate)return effectiveRetirements.GetValueOrDefault(profileId)?.Finished.Task;}
    /// <summary>
    /// Returns null unless a profile and page are active, no transition is pending, and the
    /// profile's effective document is available.
    /// </summary>
    public PageContextToken? CapturePageContext(){lock(gate)return activeProfile is {}profile&&activePage is {}page&&!profileTransitionPending&&!unavailableEffectiveProfiles.Contains(profile)?new(profile,page,restorationContext.ContextGeneration,pageContextGeneration):null;}
    bool PageContextCurrent(PageContextToken token)=>!closing&&!profileTransitionPending&&activeProfile==token.ProfileId&&activePage==token.PageId
        &&restorationContext.ContextGeneration==token.ContextGeneration&&pageContextGeneration==token.PageGeneration
        &&effectiveProfiles.TryGetValue(token.ProfileId,out var profile)&&profile.Pages.Any(p=>p.Id==token.PageId)&&!unavailableEffectiveProfiles.Contains(token.ProfileId);
    public bool IsCurrentPageContext(PageContextToken token){lock(gate)return PageContextCurrent(token);}
    /// <summary>
    /// Returns false when the token is stale or the page is missing from the working profile.
    /// </summary>
    public bool RenamePage(PageContextToken token,string name){lock(gate){if(!PageContextCurrent(token)||!profiles[token.ProfileId].Pages.Any(p=>p.Id==token.PageId))return false;RenamePage(token.ProfileId,token.PageId,name);return true;}}

    /// <summary>
    /// An edit is protected only when the active profile's candidate is completely empty while its
    /// effective document still has pages or independent slots.
    /// </summary>
    bool IsProtectedEmptyEdit(ProfileDocument candidate)=>SuccessorLifecycleEnabled&&activeProfile==candidate.Id&&candidate.Pages.IsEmpty&&candidate.IndependentSlots.IsEmpty&&effectiveProfiles.TryGetValue(candidate.Id,out var effective)&&(!effective.Pages.IsEmpty||!effective.IndependentSlots.IsEmpty);
    /// <summary>
    /// TrySetResult keeps a second completion from throwing, and a held transition claim is
    /// released first.
    /// </summary>
    void CompleteRetirement(RetirementRequest request,EffectiveRetirementStatus status,string detail){request.Status=status;request.Detail=detail;if(request.Claim is {} claim)ReleaseProfileTransition(claim);request.Finished.TrySetResult(request.State);}
    /// <summary>
    /// Accepted retirements are left alone. Other retirements are marked Stale, and their
    /// cancellation is tracked as a validation task.
    /// </summary>
    void InvalidateWorkingRetirement(Guid id){if(!effectiveRetirements.TryGetValue(id,out var request)||request.Status==EffectiveRetirementStatus.Accepted)return;CompleteRetirement(request,EffectiveRetirementStatus.Stale,"A newer working edit superseded this deletion.");TrackValidation(request.Cancellation.CancelAsync(),id);}
    /// <summary>
    /// Records the ids of pages and independent slots that are in the previous working profile but
    /// absent from the candidate. For example, going from pages {A,B} to none records [A,B].
    /// </summary>
    void PrepareWorkingRetirement(ProfileDocument candidate,ProfileDocument previousWorking){InvalidateWorkingRetirement(candidate.Id);if(!IsProtectedEmptyEdit(candidate))return;
        effectiveRetirements[candidate.Id]=new(candidate,effectiveProfiles[candidate.Id],restorationContext,profileIntentSequence,
            previousWorking.Pages.Where(p=>!candidate.Pages.Any(n=>n.Id==p.Id)).Select(p=>p.Id).ToImmutableArray(),
            previousWorking.IndependentSlots.Where(s=>!candidate.IndependentSlots.Any(n=>n.Slot.Id==s.Slot.Id)).Select(s=>s.Slot.Id).ToImmutableArray());
    }
    /// <summary>
    /// Every condition must still hold: the same request instance, active profile, restoration
    /// context, intent or claim, the same working and effective objects, and the same validation
    /// generation.
    /// </summary>
    bool RetirementCurrent(RetirementRequest request)=>!closing&&!request.Cancellation.IsCancellationRequested&&ReferenceEquals(effectiveRetirements.GetValueOrDefault(request.Working.Id),request)
        &&activeProfile==request.Working.Id&&request.Context==restorationContext
        &&(request.Claim is {} claim?OwnsProfileTransition(claim)&&claim.IntentSequence==profileIntentSequence:request.ProfileIntent==profileIntentSequence&&!profileTransitionPending)
        &&ReferenceEquals(profiles.GetValueOrDefault(request.Working.Id),request.Working)
        &&ReferenceEquals(effectiveProfiles.GetValueOrDefault(request.Working.Id),request.Effective)
        &&effectiveValidationGeneration.GetValueOrDefault(request.Working.Id)==request.ValidationGeneration;
    /// <summary>
    /// Marks a request Invalid only when it was created for this exact candidate instance.
    /// </summary>
    void InvalidRetirementCandidate(ProfileDocument candidate,string detail){if(effectiveRetirements.TryGetValue(candidate.Id,out var request)&&ReferenceEquals(request.Working,candidate))CompleteRetirement(request,EffectiveRetirementStatus.Invalid,detail);}
}
