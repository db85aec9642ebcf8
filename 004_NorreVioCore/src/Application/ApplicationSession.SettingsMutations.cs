/*
 * Builds and queues Settings changes, checks whether a write was confirmed by the store, evaluates
 * restoration eligibility, plays a local audio sample and captures workspace reorder intents. Each
 * mutation runs under gate. It derives the next snapshot with a new revision, stamps the store's
 * schema revision when versioned Settings are on, computes the expected target hash, and enqueues
 * the save through settingsSave before replacing settings and publishing.
 * SaveSettingsSnapshotAsync records the last snapshot and write result, which
 * CurrentNullSettingsConfirmed compares against the live settings by reference.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>
    /// True only when the store implements ISettings3Store, has Settings3Enabled set, and its
    /// schema revision counts as versioned under Settings3Capabilities.
    /// </summary>
    public bool VersionedSettingsEnabled{get{var value=settingsStore as ISettings3Store;return value is not null&&value.Settings3Enabled&&Settings3Capabilities.Versioned(value.SettingsSchemaRevision);}}
    private ApplicationSettings ForSettingsMutation(ApplicationSettings next)=>VersionedSettingsEnabled
        ?next with{SettingsSchemaRevision=((ISettings3Store)settingsStore).SettingsSchemaRevision}:next;
    private string?SettingsTargetHash(ApplicationSettings snapshot)
    {
        // Yields null for a store without ISettings3Store. In versioned mode, a hash that fails
        // ValidHash throws instead of being returned.
        var expected=(settingsStore as ISettings3Store)?.SettingsTargetSha256(snapshot);
        if(VersionedSettingsEnabled&&!Settings3Validation.ValidHash(expected))throw new InvalidOperationException("Versioned Settings requires an exact immutable target hash.");
        return expected;
    }
    private async Task<DocumentWrite>SaveSettingsSnapshotAsync(ApplicationSettings snapshot,CancellationToken cancellation=default)
    {
        // A failed save, including a cancelled one, becomes an Uncertain outcome carrying the
        // exception message, so the returned task completes with a result. The snapshot and write
        // are then recorded under the lock for later confirmation checks.
        DocumentWrite write;try{write=await settingsStore.SaveAsync(snapshot,cancellation).ConfigureAwait(false);}catch(Exception operation) when(operation is not OutOfMemoryException)
        {write=new(CommitOutcome.Uncertain,operation.Message);}
        lock(gate){lastSettingsWriteSnapshot=snapshot;lastSettingsWrite=write;}
        return write;
    }
    private bool CurrentNullSettingsConfirmed()
    {
        // Requires no restore intent and a clean save queue with nothing running or pending. The
        // last written snapshot must be this exact settings object, with a committed write whose
        // verification matches the current revision and restore generation on both the requested
        // and observed sides and whose valid hashes agree. In versioned mode, the hash computed
        // now must also equal the expected one.
        if(settings.RestoreIntent is null&&settingsSave.State is{State:SaveState.Clean,RunningRevision:null,PendingRevision:null}&&
           ReferenceEquals(lastSettingsWriteSnapshot,settings)&&lastSettingsWrite is{Outcome:CommitOutcome.Committed,SettingsVerification:{Status:SettingsVerificationStatus.ConfirmedCurrent}v} &&v.RequestedRevision==settings.Revision&&v.ObservedRevision==settings.Revision&&v.RequestedGeneration==settings.RestoreGeneration&&v.ObservedGeneration==settings.RestoreGeneration&&Settings3Validation.ValidHash(v.ExpectedSha256)&&v.ExpectedSha256==v.ObservedSha256)
            return !VersionedSettingsEnabled||SettingsTargetHash(settings)==v.ExpectedSha256;
        return false;
    }

    public SettingsMutationOperation MarkTrayHideNoticeAttempted(CancellationToken cancellation = default)
    {
        ApplicationSettings next;
        lock(gate)
        {
            Open(); cancellation.ThrowIfCancellationRequested();
            if(!VersionedSettingsEnabled) throw new InvalidOperationException("Versioned Settings composition is not enabled.");
            // When the notice is already marked and the schema revision is current, the existing
            // snapshot is reused without a new revision. It is still validated, hashed and
            // enqueued, so the caller always gets an operation to await.
            next=(settings.TrayHideNoticeAttempted && settings.SettingsSchemaRevision==((ISettings3Store)settingsStore).SettingsSchemaRevision)
                ?settings:ForSettingsMutation(settings with{Revision=NextRevision(settings.Revision,"Settings"),TrayHideNoticeAttempted=true});
            if(ConfigurationValidation.Error(next)is{}error)throw new ArgumentException(error);
            var expected=SettingsTargetHash(next);
            var token=Guid.NewGuid();
            // The caller's token is handed to the store's SaveAsync. settings is replaced and
            // published only after the save has been enqueued.
            var operation=new SettingsMutationOperation(token,next,settingsSave.EnqueueAcknowledged(next.Revision,next,false,()=>SaveSettingsSnapshotAsync(next,cancellation))){ExpectedSha256=expected};
            settings=next;Publish(null,settings,null,settingsSave.State,default,false);
            return operation;
        }
    }
    public SettingsMutationOperation SetStartWithWindows(bool enabled)
    {
        ApplicationSettings next;
        lock(gate)
        {
            Open();
            // Accepts only a Settings3 store at schema revision 5, 6 or 7. Unlike
            // MarkTrayHideNoticeAttempted, this does not require Settings3Enabled.
            if(settingsStore is not ISettings3Store{SettingsSchemaRevision:5 or 6 or 7})throw new InvalidOperationException("Windows startup requires the current Settings composition.");
            // An unchanged value with a current schema revision reuses the snapshot but still
            // enqueues a save. No cancellation token reaches this write.
            next=(settings.StartWithWindows==enabled&&settings.SettingsSchemaRevision==((ISettings3Store)settingsStore).SettingsSchemaRevision)
                ?settings:ForSettingsMutation(settings with{Revision=NextRevision(settings.Revision,"Settings"),StartWithWindows=enabled});
            var expected=SettingsTargetHash(next);var operation=new SettingsMutationOperation(Guid.NewGuid(),next,settingsSave.EnqueueAcknowledged(next.Revision,next,false,()=>SaveSettingsSnapshotAsync(next))){ExpectedSha256=expected};
            settings=next;Publish(null,settings,null,settingsSave.State,default,false);return operation;
        }
    }
    /// <summary>
    /// Confirmed only when the save task finished without fault or cancellation and the
    /// acknowledgement is Completed with a Committed write. Requested and observed revision and
    /// generation must equal the snapshot's, and both hashes must equal the valid hash captured at
    /// enqueue time. A task that is still pending gives false rather than being awaited.
    /// </summary>
    public static bool IsSettingsMutationConfirmed(SettingsMutationOperation operation)=>operation.Completion.IsCompletedSuccessfully
        && operation.Completion.Result is{Status:SaveAcknowledgementStatus.Completed,Write:{Outcome:CommitOutcome.Committed,SettingsVerification:{Status:SettingsVerificationStatus.ConfirmedCurrent}verification}}
        && verification.RequestedRevision==operation.Snapshot.Revision && verification.ObservedRevision==operation.Snapshot.Revision
        && verification.RequestedGeneration==operation.Snapshot.RestoreGeneration && verification.ObservedGeneration==operation.Snapshot.RestoreGeneration
        && Settings3Validation.ValidHash(operation.ExpectedSha256) && verification.ExpectedSha256==operation.ExpectedSha256 && verification.ObservedSha256==operation.ExpectedSha256;


    public async Task<RestorationEvaluation> EvaluateRestorationIntentAsync(CancellationToken cancellation=default)
    {
        ApplicationSettings captured;RestorationContextToken context;long intent;bool settingsSettled;
        lock(gate)
        {
            Open();
            // Returns Unavailable without evaluating when versioned Settings are off or the store
            // lacks IRestorationProfileStore. Otherwise state is captured here, and the evaluator
            // runs outside the lock.
            if(!VersionedSettingsEnabled||store is not IRestorationProfileStore)return new(RestorationEligibility.Unavailable,null);
            captured=settings;context=restorationContext;intent=profileIntentSequence;settingsSettled=settingsSave.State.State==SaveState.Clean;
        }
        return await RestorationEvaluator.EvaluateVersionedAsync(captured,settingsSettled,(IRestorationProfileStore)store,
            overlayHostAvailability==OverlayHostAvailability.Available,full=>{
                lock(gate)return Task.FromResult(effectiveProfiles.TryGetValue(full.Content.Id,out var current)
                    &&CompleteProfile(current)is{}currentComplete&&SameCompleteProfile(currentComplete,full,true)
                    &&profile6Persistence.GetValueOrDefault(full.Content.Id) is{Uncertain:null,CurrentConfirmed:true}conflict
                    &&SameCompleteProfile(conflict.Durable,full,true)
                    &&saves[full.Content.Id].State.State==SaveState.Clean
                    &&!unavailableEffectiveProfiles.Contains(full.Content.Id)
                    &&ConfigurationValidation.Error(current,settings)is null
                    &&SuccessorEligibilityError(current) is null);
            },()=>{lock(gate)return !closing&&!cancellation.IsCancellationRequested&&ReferenceEquals(settings,captured)&&context==restorationContext&&intent==profileIntentSequence&&protectiveClear is null;},cancellation).ConfigureAwait(false);
    }

    public Task<SampleListeningResult> ListenToTrySampleAsync(CancellationToken cancellation=default)
    {
        CancellationTokenSource owned;IAudioSampleListening renderer;Guid id;LocalOutputPreference output;long scheduled;Task<SampleListeningResult> immediate;
        lock(gate)
        {
            id=Guid.NewGuid();output=settings.LocalOutput;scheduled=Stopwatch.GetTimestamp();
            // A render is refused while closing, while an earlier sample runs or is retained,
            // after a cleanup failure, or without a listening-capable renderer. The message
            // follows that order, and the requested timestamp is zero.
            if(closing||sampleListening?.IsCompleted==false||retainedSampleListening is not null||sampleListeningCleanupError is not null||audio is not IAudioSampleListening named)
            {
                var error=closing?PresentationText.Text("Microphones.Sample.Local.Closing","Application is closing."):sampleListeningCleanupError is not null?sampleListeningCleanupText ?? PresentationText.Raw(sampleListeningCleanupError):sampleListening?.IsCompleted==false||retainedSampleListening is not null?PresentationText.Text("Microphones.Sample.Local.Retiring","Earlier local sample is still retiring; no additional render started."):PresentationText.Text("Microphones.Sample.Local.Unavailable","Local listening renderer is unavailable.");
                immediate=Task.FromResult(SampleResult(id,output,null,error,scheduled,0,Stopwatch.GetTimestamp()));return immediate;
            }
            renderer=named;
            // The linked source ends rendering on session shutdown or on caller cancellation. The
            // finally below clears the field only if it still holds this source.
            owned=sampleListeningCancellation=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token,cancellation);
            sampleListening=Task.Run(async()=>{
                long requested=0;PresentationText? cancelError=null;var enteredRender=false;
                try{
                    owned.Token.ThrowIfCancellationRequested();requested=Stopwatch.GetTimestamp();var render=renderer.StartSampleListening(id,output);enteredRender=true;
                    lock(gate)retainedSampleListening=render;
                    using var registration=owned.Token.Register(()=>{try{render.Cancel();}catch(Exception operation) when(operation is not OutOfMemoryException){cancelError=PresentationText.Text("Microphones.Sample.Local.CancellationFailed","Local cancellation failed: "+operation.Message,operation.Message);}});
                    var result=await render.Completion.ConfigureAwait(false);
                    // A render that reports no disposal sets a cleanup error that blocks further
                    // samples for the session. A disposed render releases the retained slot only
                    // if the slot still holds this render.
                    lock(gate){if(!result.Disposed)SetSampleListeningCleanup(PresentationText.Text("Microphones.Sample.Local.RetirementUnconfirmed","Local Try Sample resource retirement is unconfirmed; no additional local sample will start in this session."));else if(ReferenceEquals(retainedSampleListening,render))retainedSampleListening=null;}
                    // Status precedence is a cancellation failure, then a render error, then
                    // completed, then cancelled, and last incomplete.
                    var status=cancelError??(result.Error is not null?LocalRenderPresentation.For(result):result.Completed?PresentationText.Text("Microphones.Sample.Local.Completed","Local listening completed; physical hearing is unverified."):result.Cancelled?PresentationText.Text("Microphones.Sample.Local.Cancelled","Local listening cancelled."):PresentationText.Text("Microphones.Sample.Local.Incomplete","Local listening did not complete."));
                    return SampleResult(id,output,result,status,scheduled,requested,Stopwatch.GetTimestamp());
                }
                catch(OperationCanceledException) when(owned.IsCancellationRequested){
                    // Cancellation after StartSampleListening returned leaves retirement
                    // unconfirmed and blocks later samples. Earlier cancellation only reports that
                    // rendering never began, and requested stays zero if it came before the first
                    // timestamp.
                    var cancelled=enteredRender?PresentationText.Text("Microphones.Sample.Local.InterruptedAfterEntry","Entered local sample was interrupted without a disposal result; resource retirement is unconfirmed."):PresentationText.Text("Microphones.Sample.Local.CancelledBeforeRendering","Local listening cancelled before rendering.");
                    if(enteredRender)lock(gate)SetSampleListeningCleanup(cancelled);
                    return SampleResult(id,output,null,cancelled,scheduled,requested,Stopwatch.GetTimestamp());
                }
                catch(Exception operation) when(operation is not OutOfMemoryException){
                    if(enteredRender)lock(gate)SetSampleListeningCleanup(PresentationText.Text("Microphones.Sample.Local.CompletionFailed","Local Try Sample completion failed; resource retirement is unconfirmed: "+operation.Message,operation.Message));
                    return SampleResult(id,output,null,PresentationText.Text("Microphones.Sample.Local.Failed","Local listening failed: "+operation.Message,ExceptionPresentation.For(operation)),scheduled,requested,Stopwatch.GetTimestamp());
                }
                finally{lock(gate){if(ReferenceEquals(sampleListeningCancellation,owned))sampleListeningCancellation=null;owned.Dispose();}}
            });
            TrackValidation(sampleListening);immediate=sampleListening;
        }
        return immediate;
    }

    /// <summary>
    /// Texts use the key Workspace.Move plus the suffix, so MoveArgument("OtherProfile", …) carries
    /// the key Workspace.Move.OtherProfile together with its canonical message.
    /// </summary>
    private static PresentationText MoveText(string suffix,string canonical)=>PresentationText.Text("Workspace.Move."+suffix,canonical);
    private static ArgumentException MoveArgument(string suffix,string canonical)=>ExceptionPresentation.Attach(new ArgumentException(canonical),MoveText(suffix,canonical));
    private static InvalidOperationException MoveInvalidOperation(string suffix,string canonical)=>ExceptionPresentation.Attach(new InvalidOperationException(canonical),MoveText(suffix,canonical));
    public ReorderIntent CaptureWorkspaceReorder(WorkspaceAuthoringContext context,ReorderCollection collection,Guid movingId,ReorderDestination destination)
    {
        lock(gate)
        {
            // An admission refusal becomes an exception that carries the first issue's detail.
            var admission=WorkspaceAdmission(context);if(admission is not null)throw new InvalidOperationException(admission.Issues[0].Detail);
            if(collection.ProfileId!=context.Workspace.ProfileId)throw MoveArgument("OtherProfile","The collection belongs to another Profile.");
            // Members are read from the stored profile. The intent records them with the context's
            // working revision and the effective profile's revision, which is null when there is
            // no effective profile.
            var members=ReorderMembers(profiles[collection.ProfileId],collection);
            if(!members.Contains(movingId))throw MoveArgument("ItemNotMember","The moving item is not in this collection.");
            return new(Guid.NewGuid(),context.Workspace,context.WorkingRevision,effectiveProfiles.GetValueOrDefault(collection.ProfileId)?.Revision,
                collection,movingId,destination,members);
        }
    }
}
