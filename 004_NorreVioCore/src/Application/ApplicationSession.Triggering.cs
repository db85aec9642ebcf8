/*
 * Routes key presses and direct calls onto profile slots and global actions, and turns admitted
 * slot triggers into audio operations, all under the session's `gate` lock. `HandleInputDecision`
 * filters raw input, picks one target, applies interaction and radial gating, dispatches by target
 * type and labels the winner. Position and slot triggers run a fixed order of context checks
 * before `CaptureSlot`. With an early keyboard capture, `CaptureSlot` only builds a request and
 * hands `early.Accept` a callback that reruns it without the capture. `StopPlaybackAsync` cancels
 * the tracked operations and waits for their retirement and completion tasks.
 */
using System.Collections.Immutable;
using System.Threading.Channels;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>
    /// `early` selects a restricted path that resolves only position and hide-overlay targets;
    /// every other target reports Unbound there. The nested calls lock `gate` again, which `lock`
    /// allows on the same thread.
    /// </summary>
    private TriggerResult HandleInputDecision(NormalizedInput input, bool interactionOnly, RadialKeyObservation key, EarlyKeyboardCapture? early)
    {
        lock (gate)
        {
            Open();
            // Injected and auto-repeat events never trigger. The observation check differs by
            // path: `AcceptInputObservation` without an early capture, `NewInputObservation` with
            // one.
            if (input.Injected || input.Repeat || (early==null ? !AcceptInputObservation(input) : !NewInputObservation(input))) return new(TriggerDisposition.Unbound);
            if (ReportingCommandsSuspended) return new(TriggerDisposition.InteractionDisabled);
            var target = SelectInput(InputCandidates(), input);
            // A local function, so the winner label below is attached to whichever branch returns.
            TriggerResult Dispatch() {
            if (early!=null && target is not (PositionInputTarget or HideOverlayInputTarget)) return new(TriggerDisposition.Unbound);
            if (target is null) return new(TriggerDisposition.Unbound);
            // While interaction is active or changing, or the caller asks for interaction-only
            // handling, only ToggleInteraction and StopPlayback pass.
            if ((interactionOnly || interactionState || interactionTransition) && target is not GlobalInputTarget { Action: GlobalAction.ToggleInteraction or GlobalAction.StopPlayback })
                return new(TriggerDisposition.InteractionDisabled);
            // The key whose scan code opened the current radial cannot also fire slots or
            // commands; only global, navigation and hide-overlay targets get through.
            if (radial is { } open && input.ScanCode==open.Start.Input.ScanCode && target is not (GlobalInputTarget or NavigationInputTarget or HideOverlayInputTarget))
                return new(TriggerDisposition.Unbound);
            if (RadialBlocksKeyboardSlot && target is (PositionInputTarget or IndependentInputTarget))
                return new(TriggerDisposition.Unbound);
            switch (target)
            {
                case PositionInputTarget position:
                    // Without an early capture the result is traced via `TriggerPositionCore`;
                    // with one, the decision goes straight to the capture.
                    return early==null?TriggerPositionCore(position.Position,input.AcquiredTimestamp):TriggerPositionDecision(position.Position,input.AcquiredTimestamp,early);
                case IndependentInputTarget independent:
                    return early==null?TriggerSlot(independent.Slot):TriggerSlotDecision(independent.Slot,early);
                case GlobalInputTarget { Action: GlobalAction.StopPlayback }:
                    // The returned task is not awaited here; its synchronous part cancels
                    // operations under the same `gate`.
                    StopPlaybackAsync();
                    return new(TriggerDisposition.Command) { PrincipalKeyConsumed = true };
                case GlobalInputTarget { Action: GlobalAction.PushToTalk }:
                    return new(TriggerDisposition.Command);
                case GlobalInputTarget { Action: GlobalAction.ToggleInteraction }:
                    // Toggling interaction or the active profile is never decided on the early
                    // path.
                    return early!=null ? new(TriggerDisposition.Unbound) : new(TriggerDisposition.Command){InteractionCompletion=ToggleOverlayInteractionLocked()};
                case GlobalInputTarget { Action: GlobalAction.ToggleActiveProfile }:
                    return early!=null ? new(TriggerDisposition.Unbound) : new(TriggerDisposition.Command){ProfileToggle=new(InputContext)};
                case GlobalInputTarget:
                    return new(TriggerDisposition.Unbound);
                case HideOverlayInputTarget:
                    return early!=null ? early.AcceptHide() : DismissOnDemandOverlay();
                case TacticalHoldInputTarget when early is not null:
                    return new(TriggerDisposition.Unbound);
                case TacticalHoldInputTarget:
                    // The result reports whether `BeginRadial` could open the radial for this key.
                    return new(BeginRadial(key)?TriggerDisposition.RadialOpened:TriggerDisposition.RadialUnavailable);
                case TacticalNavigationInputTarget when early is not null:
                    return new(TriggerDisposition.Unbound);
                case TacticalNavigationInputTarget:
                    return NavigateTacticalPage(key);
                case NavigationInputTarget when early is not null:
                    return new(TriggerDisposition.Unbound);
                case NavigationInputTarget:
                    return NavigateOrdinaryPage();
                default:
                    return new(TriggerDisposition.Unbound);
            }}
            // `with` copies the result and adds a label such as "Position:3" or "Independent:<slot
            // id>"; a null target gives a null label.
            var result=Dispatch() with{InputWinner=target switch{
                GlobalInputTarget g=>$"Global:{g.Action}",PositionInputTarget p=>$"Position:{p.Position}",
                IndependentInputTarget i=>$"Independent:{i.Slot.SlotId}",NavigationInputTarget=>"PageNavigation",
                HideOverlayInputTarget=>"HideOverlay",TacticalHoldInputTarget=>"TacticalHold",
                TacticalNavigationInputTarget=>"TacticalNavigation",_=>null}};
            return result;
        }
    }

    /// <summary>
    /// A direct call uses the current on-demand clock reading as its acquisition time for the
    /// overlay eligibility check.
    /// </summary>
    public TriggerResult TriggerPosition(int position) => TriggerPositionCore(position,onDemandClock.GetTimestamp());

    private TriggerResult TriggerPositionCore(int position,long? acquired) => TraceTrigger(TriggerPositionDecision(position,acquired),"application.position-result");
    private TriggerResult TriggerPositionDecision(int position,long? acquired,EarlyKeyboardCapture? early=null)
    {
        lock (gate)
        {
            Open();
            // The checks run in this order, so a suspended or interacting session reports
            // InteractionDisabled even when a profile transition is also pending.
            if(ReportingCommandsSuspended || interactionState || interactionTransition) return new(TriggerDisposition.InteractionDisabled);
            if(profileTransitionPending) return new(TriggerDisposition.UnsupportedOverlap);
            if(activeProfile is null || activePage is null) return new(TriggerDisposition.NoActiveContext);
            if(unavailableEffectiveProfiles.Contains(activeProfile.Value)) return new(TriggerDisposition.NoActiveContext);
            if(!PageInputEligible(acquired)) return new(TriggerDisposition.OverlayNotPresented);
            // `Single` needs exactly one page in the effective profile with the active page id.
            var profile=effectiveProfiles[activeProfile.Value];var page=profile.Pages.Single(p=>p.Id==activePage);
            // Positions are 1-based: position 3 maps to `page.Slots[2]`; 0 or a negative value is
            // empty.
            if (position < 1) return new(TriggerDisposition.EmptyPosition);
            // A position past the page's slots still consumes the ordinary selection and publishes
            // when the profile binds that position, but only without an early capture.
            if (position > page.Slots.Length)
            {
                if (early == null && profile.PositionBindings.ContainsKey(position))
                {
                    ConsumeOrdinarySelection(); Publish();
                }
                return new(TriggerDisposition.EmptyPosition);
            }
            return CaptureSlot(profile,new(profile.Id,new PageLocalLocation(page.Id),page.Slots[position-1].Id),page.Slots[position-1],early);
        }
    }

    /// <summary>
    /// Independent slots are addressed on the currently active profile.
    /// </summary>
    public TriggerResult TriggerIndependentSlot(Guid slotId) { lock(gate){Open();return activeProfile==null?new(TriggerDisposition.NoActiveContext):TriggerSlot(new SlotTarget(activeProfile.Value,new IndependentLocation(),slotId));} }
    public TriggerResult TriggerSlot(SlotTarget target) => TraceTrigger(TriggerSlotDecision(target),"application.slot-result");
    private TriggerResult TriggerSlotDecision(SlotTarget target,EarlyKeyboardCapture? early=null)
    {
        lock (gate)
        {
            Open();
            if(ReportingCommandsSuspended || interactionState || interactionTransition) return new(TriggerDisposition.InteractionDisabled);
            if(profileTransitionPending) return new(TriggerDisposition.UnsupportedOverlap);
            // The target must belong to the active profile, and that profile must not be
            // withdrawn.
            if(activeProfile!=target.ProfileId || unavailableEffectiveProfiles.Contains(target.ProfileId)) return new(TriggerDisposition.NoActiveContext);
            // Page-local slots also need their page to be the active one and the overlay to accept
            // input now; independent slots skip both checks.
            if (target.Location is PageLocalLocation page && activePage!=page.PageId) return new(TriggerDisposition.NoActiveContext);
            if (target.Location is PageLocalLocation && !PageInputEligible(onDemandClock.GetTimestamp())) return new(TriggerDisposition.OverlayNotPresented);
            var profile=effectiveProfiles[target.ProfileId]; var slot=SlotOwnership.FindSlot(profile,target);
            return slot is null?new(TriggerDisposition.NoActiveContext):CaptureSlot(profile,target,slot,early);
        }
    }

    /// <summary>
    /// Snapshots the settings, profile policy and current `gameplayGroup` into a request with a
    /// fresh operation id.
    /// </summary>
    private PlaybackRequest CapturePlaybackRequest(ProfileDocument profile,SlotTarget target,SlotDocument slot)=>
        new(Guid.NewGuid(), profile.Id, target.Location,slot,settings.MasterGain,settings.Voice,profile.Policy,settings.Bindings.GetValueOrDefault(GlobalAction.PushToTalk),gameplayGroup)
        { Processing=profile.Processing, ProfileRevision=profile.Revision,RevalidateCandidates=Profile8LifecycleEnabled,
            MonitoringEnabled=settings.MonitoringEnabled, LocalOutput=settings.LocalOutput };

    /// <summary>
    /// Two-phase when `early` is set: the first call only validates and builds the request; the
    /// real capture happens when the capture invokes the callback.
    /// </summary>
    private TriggerResult CaptureSlot(ProfileDocument profile,SlotTarget target,SlotDocument slot,EarlyKeyboardCapture? early=null,PlaybackRequest? acceptedRequest=null)
    {
        if (early!=null)
        {
            if(!KnownSlotForEarlySuppression(profile,target,slot))return new(TriggerDisposition.Unbound);
            var request=CapturePlaybackRequest(profile,target,slot);
            // The callback passes the already built request back in, so the operation id and
            // settings snapshot the capture accepted are the ones played.
            return early.Accept(() =>CaptureSlot(profile,target,slot,null,request),request);
        }
        var captured=acceptedRequest??CapturePlaybackRequest(profile,target,slot);
        PlaybackTrace?.Record(captured.OperationId,"application.gameplay-request",("profile",profile.Id),("revision",profile.Revision),("slot",slot.Id),("page",captured.PageId),("variants",slot.Variants.Length),("mode",slot.Mode),("voice",captured.Voice),("scan",captured.PttBinding?.ScanCode),("modifiers",captured.PttBinding?.Modifiers),("monitoring",captured.MonitoringEnabled),("masterGain",captured.MasterGain),("policy",captured.Policy));
        // The owner is captured and the ordinary selection consumed before creation, so a failed
        // creation has already consumed it.
        var owner=CaptureGameplayOwner(target);ConsumeOrdinarySelection();
        // Starts empty so the catch block can release safely if `HoldAssets` itself throws.
        IDisposable[] holds=Array.Empty<IDisposable>();
        IAudioOperation owned;
        PlaybackObservationSnapshot? facts;string? observationError;
        GameplayAttempt attempt;
        try
        {
            holds = HoldAssets(slot.Variants.Select(v => v.Asset));
            owned=audio.Create(captured,playbackCoordinator);
        }
        catch(Exception ex)
        {
            ReleaseAssets(holds);
            PlaybackTrace?.Record(captured.OperationId,"application.audio-create-error",("type",ex.GetType().Name),("detail",ex.Message));
            var failed=new GameplayAttempt(captured.OperationId,target,owner.Context,profile.Revision,null,null,GameplayAttemptDisposition.Failed,ex.Message);
            // The failure is recorded on the owner and published before the exception is rethrown
            // to the caller.
            owner.Latest=failed;GameplayFailure(owner,failed,ex.Message);Publish();throw;
        }
        facts=ReadGameplayFacts(owned,out observationError);
        PlaybackTrace?.Record(captured.OperationId,"application.audio-created",("stage",owned.Stage),("creation",facts?.Creation),("observationError",observationError));
        // Blocked and Rejected operations keep no asset holds; they are released and the attempt
        // is recorded under the matching disposition.
        if(owned.Stage==PlaybackStage.Blocked)
        {
            ReleaseAssets(holds);
            attempt=RegisterGameplayAttempt(owner,captured,owned,TriggerDisposition.IgnoredWhilePlaying,facts,observationError);
            Publish();return new(TriggerDisposition.IgnoredWhilePlaying){Attempt=attempt};
        }
        if(owned.Stage==PlaybackStage.Rejected)
        {
            ReleaseAssets(holds);
            attempt=RegisterGameplayAttempt(owner,captured,owned,TriggerDisposition.TemporarilyReserved,facts,observationError);
            Publish();return new(TriggerDisposition.TemporarilyReserved){Attempt=attempt};
        }
        // Admitted operations keep their holds and profile id keyed by the operation, for release
        // when it retires.
        playbackAssetHolds.Add(owned,holds);
        playbackProfiles.Add(owned,profile.Id);
        operations.Add(owned);
        attempt=RegisterGameplayAttempt(owner,captured,owned,TriggerDisposition.Admitted,facts,observationError);
        RecoverGameplay(owned,null,false);
        TrackMonitoring(owned);Publish();
        // Retirement runs on the thread pool. The task is tracked so `StopPlaybackAsync` can await
        // it, and a continuation removes it again under `gate`.
        var retiring=Task.Run(() => RetireAsync(owned));
        retirementWork.Add(retiring);
        retiring.ContinueWith(t=>{lock(gate)retirementWork.Remove(t);},TaskScheduler.Default);
        return new(TriggerDisposition.Admitted,owned){Attempt=attempt};
    }

    /// <summary>
    /// Cancels operations and rotates the group inside the lock; the returned task waits for
    /// retirement, then for each operation's completion, outside the lock.
    /// </summary>
    public Task StopPlaybackAsync()
    {
        Task[] retiring;IAudioOperation[] affected;
        lock (gate)
        {
            Open();
            foreach (var operation in operations) operation.Cancel();
            affected=operations.ToArray();
            // A new group id sets requests captured after this call apart from the stopped ones.
            gameplayGroup=Guid.NewGuid();
            // Copies the pending retirement tasks together with the monitoring cancellation task
            // while still holding the lock.
            retiring=retirementWork.Append(CancelMonitoringLocked()).ToArray();
            return TrackInteraction(async () => {
            await Task.WhenAll(retiring).ConfigureAwait(false);
            var results = await Task.WhenAll(affected.Select(o => o.Completion)).ConfigureAwait(false);
            lock (gate)
            {
                // Cleanup errors from the completions are folded into `lifecycleError`, which is
                // published and then raised from the returned task.
                var cleanupErrors=results.Where(r=>r.CleanupError!=null).Select(r=>r.CleanupError!).ToArray();
                lifecycleError=RetirementError(cleanupErrors);Publish();
                if(lifecycleError!=null)throw new InvalidOperationException(lifecycleError);
                return true;
            }});
        }
    }

    public Task SetInteractionStateAsync(bool value)=>SetInteractionStateCoreAsync(value,false);
}
