/*
 * Manages the recording lifecycle, reporting suspension, Settings3 overlay preferences and
 * restoration settings writes, with shared state kept under `gate`. A recording is prepared
 * (Ready), started (which creates the capture and a finishing task), then stopped or cancelled,
 * and its `Completion` task carries the final result. Restoration operations are tied to
 * `restorationContext` and `profileIntentSequence`: an intent or protective clear enqueues a
 * settings save, and `CanContinueRestorationRetirement` checks that write was committed and read
 * back. Retained output failures are capped at 64 entries plus a saturating overflow count.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>
    /// Authoring and mutation rights are checked, then availability is inspected outside the lock.
    /// Everything is checked again after relocking because state can change in between.
    /// </summary>
    private RecordingState PrepareRecordingCore(SlotTarget target, WorkspaceAuthoringContext? authoring)
    {
        lock (gate)
        {
            if (authoring is not null) RequireWorkspaceAuthoring(authoring);
            RequireProfileMutation(target.ProfileId);
        }
        var availability=InspectRecording(target);
        if(!availability.Available) throw new InvalidOperationException(availability.Detail);
        lock(gate)
        {
            if(authoring is not null) RequireWorkspaceAuthoring(authoring);
            RequireProfileMutation(target.ProfileId);
            if(ownedRecording is not null) throw new InvalidOperationException("A recording is already capturing or finishing.");
            // If the configured microphone changed between inspection and relock, the request is
            // refused rather than recording from a different endpoint.
            if(settings.RecordingInput!=availability.Endpoint) throw new InvalidOperationException("Recording microphone selection changed during observation. Start again with the intended microphone.");
            var failure=RecordingTargetError(target,null);
            if(failure!=null) throw new InvalidOperationException(failure);
            var document=profiles[target.ProfileId];
            // The maximum duration is derived from the profile's playback speed, and the state
            // records the profile revision and processing that the recording was made under.
            var state=new RecordingState(Guid.NewGuid(),target,settings.RecordingInput,document.Revision,document.Processing,RecordingStage.Ready,RecordingDuration.MaximumSeconds(document.Processing.Speed),0,"Ready to record"){EndpointName=availability.EndpointName};
            // Linked to the profile's asset token, so cancelling asset work for the profile also
            // cancels the recording.
            var owned=new OwnedRecording(state,CancellationTokenSource.CreateLinkedTokenSource(AssetToken(target.ProfileId)));
            ownedRecording=owned;recordingState=state;owned.Trace("Ready",state.ProfileRevision);
            // `recordingJoin` is the value `CancelRecordingAsync` returns for callers to await.
            recordingJoin=owned.Completion.Task;TrackAssetWork(recordingJoin,target.ProfileId);
            Publish();return state;
        }
    }

    /// <summary>
    /// Starts only the recording that is still Ready under the same operation id. A context error
    /// cancels the recording and returns the completion it already set.
    /// </summary>
    private Task<RecordingResult> StartPreparedRecordingCore(Guid operationId, WorkspaceAuthoringContext? authoring)
    {
        OwnedRecording owned;
        string? failure;
        RecordingState state;
        lock (gate)
        {
            if (authoring is not null) RequireWorkspaceAuthoring(authoring);
            owned=ownedRecording??throw new InvalidOperationException("This recording is no longer ready to start.");
            if (owned.State.OperationId != operationId||owned.State.Stage!=RecordingStage.Ready) throw new InvalidOperationException("This recording is no longer ready to start.");
            if (authoring is not null && authoring.Slot != owned.State.Target) throw new InvalidOperationException("The recording belongs to a different Slot.");
            RequireProfileMutation(owned.State.Target.ProfileId);
            failure=RecordingContextError(owned);
            if(failure!=null)
            {
                CancelRecordingLocked(failure);
                return owned.Completion.Task;
            }
            owned.State=owned.State with{Stage=RecordingStage.Starting,Detail="Opening recording microphone."};
            state=owned.State;recordingState=state;owned.Trace("StartRequest",state.ProfileRevision);
            try
            {
                // `CaptureChanged` receives capture updates. `FinishRecordingAsync` runs on the
                // thread pool and completes `Completion`.
                owned.Capture=recordingService.CreateRecording(new RecordingCaptureRequest(state.OperationId,state.Endpoint,state.Processing.Speed),CaptureChanged);
                _ = Task.Run(async () =>
                {
                    var result=await FinishRecordingAsync(owned).ConfigureAwait(false);
                    return owned.Completion.TrySetResult(result);
                });
                Publish();
                return owned.Completion.Task;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // If `CreateRecording` throws, `Capture` stays null. Ownership is released, and
                // the completion is set to Rejected with no revision.
                ownedRecording=null;owned.Cancellation.Dispose();
                recordingState=state with{Stage=RecordingStage.Rejected,Detail="Recording could not start: "+ex.Message};
                owned.Trace("StartRejectedRetired");
                Publish();owned.Completion.TrySetResult(new RecordingResult(recordingState,null){Lifecycle=owned.Lifecycle.ToArray()});
                return owned.Completion.Task;
            }
        }
    }

    /// <summary>
    /// Mirrors capture progress into the recording state. Updates are ignored for another
    /// operation, for a cancelled recording, or once validation has begun.
    /// </summary>
    private void CaptureChanged(RecordingCaptureState state)
    {
        lock(gate)
        {
            var owned=ownedRecording;
            if(owned==null||owned.State.OperationId!=state.Request.Id||owned.Cancellation.IsCancellationRequested||owned.State.Stage==RecordingStage.Validating) return;
            // Capturing and Starting map directly; every other capture stage counts as Finalizing.
            var next=state.Stage switch{RecordingCaptureStage.Capturing=>RecordingStage.Capturing,RecordingCaptureStage.Starting=>RecordingStage.Starting,_=>RecordingStage.Finalizing};
            var changed=owned.State.Stage!=next;if(changed)owned.Trace(next.ToString());
            // Elapsed seconds is frames divided by sample rate: 96000 frames at 48000 Hz give 2.0,
            // and a zero rate gives 0.
            owned.State=owned.State with{Stage=next,ElapsedSeconds=state.SampleRate>0?(double)state.CapturedFrames/state.SampleRate:0,Detail=state.Detail,Signal=state.Signal};
            recordingState=owned.State;
            // Publishes only when the stage changes; elapsed time and signal updates are only
            // stored.
            if(!closing&&changed)Publish();
        }
    }

    public void StopRecording(Guid operationId)
    {
        lock(gate)
        {
            var owned=ownedRecording;
            // Stop applies only while Starting or Capturing; the final result still comes from
            // `FinishRecordingAsync`.
            if(owned!=null&&owned.State.OperationId==operationId&&(owned.State.Stage is RecordingStage.Starting or RecordingStage.Capturing))
            {
                owned.State=owned.State with{Stage=RecordingStage.Finalizing,Detail="Stopping and finalizing captured audio."};
                recordingState=owned.State;owned.Capture?.Stop();
                if(!closing)Publish();
                owned.Trace("FinishRequest");
            }
        }
    }

    /// <summary>
    /// Returns the prepared recording's completion task, so the caller can await the final result;
    /// an unknown id completes at once.
    /// </summary>
    public Task CancelRecordingAsync(Guid operationId)
    {
        lock(gate)
        {
            var owned=ownedRecording;
            if(owned==null||owned.State.OperationId!=operationId)return Task.CompletedTask;
            CancelRecordingLocked(null);
            return recordingJoin??Task.CompletedTask;
        }
    }

    private void CancelRecordingLocked(string? invalidated = null)
    {
        // Durable publication reconciliation owns a recording after its revision exists.
        if(ownedRecording is not{PublishedRevision:null}owned)return;
        // The first invalidation reason wins over later ones.
        if(owned.Invalidated==null)owned.Invalidated=invalidated;
        owned.Trace(invalidated==null?"CancelRequest":"ContextInvalidated");
        // Before capture exists nothing can finish on its own, so the recording is retired and
        // completed here: Cancelled for a user request, Rejected for an invalidation.
        if(owned.Capture==null)
        {
            owned.State=owned.State with{Stage=invalidated==null?RecordingStage.Cancelled:RecordingStage.Rejected,Detail=invalidated??"Recording cancelled before capture. No audio was recorded."};
            recordingState=owned.State;ownedRecording=null;owned.Cancellation.Cancel();owned.Cancellation.Dispose();
            owned.Trace("ReadyRetired");
            owned.Completion.TrySetResult(new RecordingResult(owned.State,null){Lifecycle=owned.Lifecycle.ToArray()});
            if(!closing)Publish();
            return;
        }
        // With a live capture, only cancellation is requested here; `FinishRecordingAsync` later
        // sets the final stage and completes the task.
        owned.Capture?.Cancel();owned.Cancellation.Cancel();
        owned.State=owned.State with{Stage=RecordingStage.Finalizing,Detail=invalidated??"Cancelling recording and discarding temporary audio."};
        recordingState=owned.State;
        if(!closing)Publish();
    }

    // Reapply every lifetime gate after a state-changing persistence acknowledgement/reconciliation.
    private void RetireChangedRecording(ProfileDocument changed)
    {
        var owned=ownedRecording;
        // Ignores recordings for other profiles and recordings whose revision is already
        // published.
        if(owned==null||owned.State.Target.ProfileId!=changed.Id||owned.PublishedRevision!=null)return;
        if(SlotOwnership.FindSlot(changed,owned.State.Target)==null)
        {
            CancelRecordingLocked("The recording Slot was removed from its original owner.");
            return;
        }
        // Any Pitch or Playback Speed change rejects the recording, since the audio was captured
        // under the old processing.
        if(changed.Processing!=owned.State.Processing)
            CancelRecordingLocked("Profile Pitch or Playback Speed changed during recording. Start a new recording.");
    }

    private string? RecordingContextError(OwnedRecording owned)
    {
        // A replaced or cancelled recording reports its stored reason, or a generic cancellation
        // message when none was stored.
        if(!ReferenceEquals(ownedRecording,owned)||owned.Cancellation.IsCancellationRequested)return owned.Invalidated??"Recording was cancelled.";
        // The chosen machine resource is the only live endpoint input. Never fall back to the
        // computer's default while the guarded source is still open.
        if(settings.RecordingInput!=owned.State.Endpoint)return "The configured recording microphone changed during recording.";
        // Returns null when the target is still valid for the original processing.
        return RecordingTargetError(owned.State.Target,owned.State.Processing);
    }

    private bool ReportingCommandsSuspended => reportingPanels!=0;

    /// <summary>
    /// The counter allows nested panels; only the first one cancels the radial. The input context
    /// is republished on every call.
    /// </summary>
    public IDisposable SuspendCommandsForReporting()
    {
        lock(gate)
        {
            Open();
            reportingPanels++;
            if(reportingPanels==1)CancelRadial("Reporting panel opened.");
            PublishInputContext(true);
            return new ReportingCommandScope(this);
        }
    }

    /// <summary>
    /// True only for a store that implements `ISettings3Store` with the flag set.
    /// </summary>
    public bool Settings3Enabled => settingsStore is ISettings3Store { Settings3Enabled: true };

    private void RequireSettings3()
    {
        Open();
        if(!Settings3Enabled)throw new InvalidOperationException("Settings3 successor composition is not enabled.");
    }

    public void SetOverlayLocal(OverlayLocalPreferences value)
    {
        lock(gate)
        {
            RequireSettings3();
            CommitSettings(settings with{OverlayLocal=value});
        }
    }

    public void SetOverlayLocal(OverlayLocalPreferences value,OverlayLocalField field)
    {
        lock(gate)
        {
            // Only the named field is copied from `value` onto the current preferences, so other
            // fields keep their stored values; an unlisted field throws.
            var displayed=field switch
            {
                OverlayLocalField.PreferredMonitor=>settings.OverlayLocal with{PreferredMonitor=value.PreferredMonitor},
                OverlayLocalField.TopmostStrategy=>settings.OverlayLocal with{TopmostStrategy=value.TopmostStrategy},
                _=>throw new ArgumentOutOfRangeException(nameof(field))};
            SetOverlayLocal(displayed);
        }
    }

    internal RestorationContextToken AcceptRestorationContext(Guid? profileId)
    {
        lock(gate)
        {
            RequireSettings3();
            // Checked arithmetic throws on overflow before `restorationContext` is replaced. The
            // `RestoreGeneration` increment below is discarded and serves only as that check.
            var generation=checked(restorationContext.ContextGeneration+1);
            NextRevision(settings.Revision,"Settings");
            _=checked(settings.RestoreGeneration+1);
            restorationContext=new(generation,profileId);
            // A new context drops any protective clear bound to the previous context.
            protectiveClear=null;
            // An Application-requested first-run context has no selected Profile to freeze. Ordinary
            // activations keep the frozen selected value until the authoritative clearing response.
            if(!profileId.HasValue&&Settings4Enabled&&!operatingStateExitFrozen&&!restoringOperatingState)
                settledProfileOperation=new(null,ProfileOperatingMode.Unknown,restorationContext);
            return restorationContext;
        }
    }

    /// <summary>
    /// Works in three steps: reserve a sequence under the lock, read the profile outside it, then
    /// recheck under the lock and queue. It returns null whenever context, sequence, generation or
    /// profile state no longer match.
    /// </summary>
    internal async Task<RestorationOperation?> RecordRestorationIntentAsync(RestorationContextToken context,bool overlayVisible,bool visibilityAccepted,CancellationToken cancellation=default,Func<bool>? currentTransition=null,SettledProfileOperation? operatingState=null,bool joinedExit=false)
    {
        CompleteApplicationProfile? profile=null;RestorationIntent? intent=null;long generation;long sequence;
        lock(gate)
        {
            if(!joinedExit)
                RequireSettings3();
            if(context!=restorationContext||protectiveClear!=null||!visibilityAccepted||currentTransition?.Invoke()==false)return null;
            NextRevision(settings.Revision,"Settings");_=checked(settings.RestoreGeneration+1);
            sequence=checked(restorationIntentSequence+1);restorationIntentSequence=sequence;generation=settings.RestoreGeneration;
        }
        // A supplied operating state decides the profile, even when its ProfileId is null;
        // otherwise the context's profile is used. With no id, the intent stays null and a
        // clearing write is queued.
        if((operatingState?.ProfileId??(operatingState==null?context.ProfileId:null)) is Guid id)
        {
            if(store is not IRestorationProfileStore restorationStore)return null;
            var read=await restorationStore.ReadRestorationProfileAsync(id,cancellation).ConfigureAwait(false);
            // The read must be Loaded or Profile6Current, match the requested id, carry a valid
            // hash, validate, and use a format the settings schema supports.
            var rejected=read.Status is not (RestorationProfileStatus.Loaded or RestorationProfileStatus.Profile6Current)||read.Complete==null||read.Complete.Content.Id!=id||!Settings3Validation.ValidHash(read.Sha256)||read.Complete.ValidationError()!=null||settingsStore is not ISettings3Store settings3||!Settings3Capabilities.SupportsProfile(settings3.SettingsSchemaRevision,read.Complete.FormatVersion);
            // A profile with no pages and no independent Slots is rejected unless the mode is
            // Interaction or InactiveEditing.
            if(!rejected)rejected=operatingState?.Mode is not (ProfileOperatingMode.Interaction or ProfileOperatingMode.InactiveEditing)&&read.Complete!.Content.Pages.Length==0&&read.Complete.Content.IndependentSlots.Length==0;
            if(rejected||operatingState==null&&overlayVisible&&read.Complete!.Content.Pages.Length==0)return null;
            profile=read.Complete!;
            // Overlay visibility is stored only for a profile that has pages.
            intent=new(id,profile.FormatVersion,profile.Content.Revision,read.Sha256,overlayVisible&&profile.Content.Pages.Length>0,operatingState?.Mode??ProfileOperatingMode.Unknown);
        }
        lock(gate)
        {
            if(!joinedExit)
                RequireSettings3();
            // A newer call bumps `restorationIntentSequence`, so this older call returns null
            // instead of queueing.
            if(cancellation.IsCancellationRequested||context!=restorationContext||sequence!=restorationIntentSequence||generation!=settings.RestoreGeneration||protectiveClear!=null||currentTransition?.Invoke()==false)return null;
            // Under the successor lifecycle, the read profile must equal the confirmed durable
            // copy, revision included, with a matching hash when one is known and a Clean save
            // state.
            if(SuccessorLifecycleEnabled&&profile is not null&&(!profile6Persistence.TryGetValue(profile.Content.Id,out var persistence)||persistence.Uncertain!=null||!persistence.CurrentConfirmed||!SameCompleteProfile(profile,persistence.Durable,includeRevision:true)||(persistence.DurableSha256!=null&&persistence.DurableSha256!=intent!.ProfileSha256)||saves[profile.Content.Id].State.State!=SaveState.Clean))return null;
            if(SuccessorLifecycleEnabled&&profile is not null&&(!effectiveProfiles.TryGetValue(profile.Content.Id,out var effective)||CompleteProfile(effective)==null||!SameCompleteProfile(profile,CompleteProfile(effective)!,includeRevision:true)||unavailableEffectiveProfiles.Contains(profile.Content.Id)))return null;
            return QueueRestoration(context,intent,barrier:false,cancellation);
        }
    }

    /// <summary>
    /// Callers hold `gate`. This bumps the revision and generation, validates, hashes and enqueues
    /// the save, and `settings` changes immediately rather than on acknowledgement.
    /// </summary>
    private RestorationOperation QueueRestoration(RestorationContextToken context,RestorationIntent? intent,bool barrier,CancellationToken cancellation)
    {
        var revision=NextRevision(settings.Revision,"Settings");var generation=checked(settings.RestoreGeneration+1);
        var next=ForSettingsMutation(settings with{Revision=revision,RestoreGeneration=generation,RestoreIntent=intent});
        var failure=ConfigurationValidation.Error(next);if(failure!=null)throw new ArgumentException(failure);
        var hash=SettingsTargetHash(next);
        var operation=new RestorationOperation(context,generation,revision,settingsSave.EnqueueAcknowledged(revision,next,barrier,()=>SaveSettingsSnapshotAsync(next,cancellation)),cancellation){Snapshot=next,ExpectedSha256=hash,IntentSequence=profileIntentSequence};
        settings=next;Publish(null,settings,null,settingsSave.State);return operation;
    }

    // Immediate retirement fences bind to their exact context. The orchestrator replaces a
    // cancelled attempt with a new record but uses one shared expected-hash target throughout.
    internal RestorationOperation BeginRestorationClear(RestorationContextToken context,CancellationToken cancellation=default)
    {
        lock(gate)
        {
            RequireSettings3();cancellation.ThrowIfCancellationRequested();
            // A clear needs a profile-bearing current context and no protective clear already in
            // flight.
            if(context!=restorationContext||context.ProfileId==null||protectiveClear!=null)throw new InvalidOperationException("Retirement requires the current context and a single current clear.");
            protectiveClear=QueueRestoration(context,null,barrier:true,cancellation);return protectiveClear;
        }
    }

    internal RestorationOperation BeginInactiveRestorationClear(RestorationContextToken context,CancellationToken cancellation=default)
    {
        lock(gate)
        {
            RequireSettings3();cancellation.ThrowIfCancellationRequested();
            // An inactive clear needs no active profile, a null-profile context, and a
            // deactivation transition to no target with the same context generation.
            if(activeProfile!=null||context!=restorationContext||context.ProfileId!=null||currentProfileTransition is not{Reason:ProfileTransitionReason.Deactivation}transition||transition.TargetProfileId!=null||transition.ContextGeneration!=context.ContextGeneration)
                throw new InvalidOperationException("Inactive reconciliation requires its exact inactive context and accepted claim.");
            if(protectiveClear!=null)return BeginOrRenewRestorationClear(context,cancellation);
            protectiveClear=QueueRestoration(context,null,barrier:true,cancellation);return protectiveClear;
        }
    }

    /// <summary>
    /// With no clear in flight this begins one. Otherwise it re-enqueues the current settings
    /// unchanged (no new revision or generation) as a barrier save, and only after the previous
    /// clear completed with no intent stored.
    /// </summary>
    internal RestorationOperation BeginOrRenewRestorationClear(RestorationContextToken context,CancellationToken cancellation=default)
    {
        lock(gate)
        {
            if(protectiveClear==null)return BeginRestorationClear(context,cancellation);
            RequireSettings3();cancellation.ThrowIfCancellationRequested();
            // Only the still-current, already-written projection may be renewed.
            if(context!=restorationContext||protectiveClear.Context!=context||!protectiveClear.Completion.IsCompleted||settings.RestoreIntent!=null||settings.RestoreGeneration!=protectiveClear.RestoreGeneration||currentProfileTransition is not{} transition||transition.ContextGeneration!=context.ContextGeneration||transition.TargetProfileId!=context.ProfileId)
                throw new InvalidOperationException("A renewed clear requires the current claim and a completed protective operation in the same exact context.");
            var snapshot=settings;var hash=SettingsTargetHash(snapshot);
            protectiveClear=new(context,snapshot.RestoreGeneration,snapshot.Revision,settingsSave.EnqueueAcknowledged(snapshot.Revision,snapshot,barrier:true,()=>SaveSettingsSnapshotAsync(snapshot,cancellation)),cancellation){Snapshot=snapshot,ExpectedSha256=hash,IntentSequence=profileIntentSequence};
            return protectiveClear;
        }
    }

    internal RestorationOperation RetryRestorationClear(RestorationOperation operation,CancellationToken cancellation=default)
    {
        lock(gate)
        {
            RequireSettings3();cancellation.ThrowIfCancellationRequested();
            // A retry keeps the operation's restore generation but uses the current settings
            // revision, and it requires a completed, current clear with no stored intent.
            if(protectiveClear!=operation||restorationContext!=operation.Context||operation.IntentSequence!=profileIntentSequence||settings.RestoreGeneration!=operation.RestoreGeneration||settings.RestoreIntent!=null||!operation.Completion.IsCompleted)throw new InvalidOperationException("Only a completed current protective clear may be reconciled/retried.");
            var snapshot=settings;var hash=SettingsTargetHash(snapshot);
            protectiveClear=new(operation.Context,operation.RestoreGeneration,snapshot.Revision,settingsSave.EnqueueAcknowledged(snapshot.Revision,snapshot,barrier:true,()=>SaveSettingsSnapshotAsync(snapshot,cancellation)),cancellation){Snapshot=snapshot,ExpectedSha256=hash,IntentSequence=profileIntentSequence};return protectiveClear;
        }
    }

    internal async Task JoinRestorationSettingsAsync(RestorationOperation operation)
    {
        Task queueJoin;
        lock(gate)
        {
            // A superseded operation returns without waiting on the settings queue.
            if(protectiveClear!=operation||operation.Context!=restorationContext||operation.IntentSequence!=profileIntentSequence||settings.RestoreGeneration!=operation.RestoreGeneration)return;queueJoin=settingsSave.Join();
        }
        await queueJoin.ConfigureAwait(false);
    }

    internal bool CanContinueRestorationRetirement(RestorationOperation operation)
    {
        lock(gate)
        {
            // Retirement continues only for the current, uncancelled and successfully completed
            // clear, and only while `CurrentNullSettingsConfirmed` holds.
            if(closing||operation.Cancellation.IsCancellationRequested||protectiveClear!=operation||operation.Context!=restorationContext||operation.IntentSequence!=profileIntentSequence||operation.RestoreGeneration!=settings.RestoreGeneration||!CurrentNullSettingsConfirmed()||!operation.Completion.IsCompletedSuccessfully)return false;
            var acknowledgement=operation.Completion.Result;
            var verification=acknowledgement?.Write?.SettingsVerification;
            // The write must be committed and read back as current. Requested and observed
            // generation and revision must equal the operation's, and the hashes must be valid and
            // equal; an operation with no expected hash passes only while versioned settings are
            // disabled.
            return acknowledgement is {Status:SaveAcknowledgementStatus.Completed}&&acknowledgement.Write?.Outcome==CommitOutcome.Committed&&verification is
            {
                Status:SettingsVerificationStatus.ConfirmedCurrent,
                RequestedGeneration:var generation,RequestedRevision:var revision,ObservedGeneration:var observedGeneration,ObservedRevision:var observedRevision,
                ExpectedSha256:var expected,ObservedSha256:var observed
            }&&generation==operation.RestoreGeneration&&revision==operation.SettingsRevision&&observedGeneration==operation.RestoreGeneration&&observedRevision==operation.SettingsRevision
              &&Settings3Validation.ValidHash(expected)&&expected==observed&&(operation.ExpectedSha256==null?!VersionedSettingsEnabled:operation.ExpectedSha256==expected);
        }
    }

    private void RetainRecheckableOutput(IAudioOperation operation,OutputCleanupFailure failure)
    {
        // Duplicates by operation id are ignored. After 64 retained entries, further failures only
        // increment a counter that saturates at `ulong.MaxValue`.
        if(recheckableOutputs.Any(o=>o.Operation.Id==operation.Id))return;
        if(recheckableOutputs.Count<64)recheckableOutputs.Add((operation,failure));
        else unrecheckableOutputs=unrecheckableOutputs==ulong.MaxValue?ulong.MaxValue:unrecheckableOutputs+1;
    }

    private void RebuildRetainedOutputsLocked()
    {
        // Nothing is rebuilt when the summary is absent or its count already overflowed.
        if(unresolvedOutputs is not{CountOverflowed:false}locked)return;
        // Checked addition throws if 64 entries plus a saturated counter overflow. For example, 3
        // retained plus 5 counted gives 8, reported with the first retained entry.
        var unresolved=checked((ulong)recheckableOutputs.Count+unrecheckableOutputs);
        if(unresolved==0)unresolvedOutputs=null;
        else unresolvedOutputs=recheckableOutputs.Count>0
            ?new(recheckableOutputs[0].Operation.Id,recheckableOutputs[0].Failure,unresolved,false)
            :locked with{UnresolvedCount=unresolved};
    }
}
