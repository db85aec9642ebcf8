/*
 * Turns successive overlay views into per-slot visual state. Accept records each owner's sequence
 * counters and sets pulse, failure and fade deadlines in milliseconds, and For reads those
 * deadlines against the current time. For uses the last accepted view, so Accept must run first;
 * unknown slots get an all-off visual. A change of context generation, profile or page clears all
 * entries and treats the view as a seed, so old counters don't fire animations.
 */
using NorreVio.Core.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
namespace NorreVio.Overlay;
public sealed record SlotVisual(bool Active,bool Pending,bool Stopping,bool Uncertain,bool CleanupPending,double ActivityOpacity,bool Impulse,bool Failure,string? Diagnostic)
{public bool RetainedLastKnownActivity{get;init;}}
public sealed class GameplayVisuals
{
 sealed class Entry{public long Impulse,Failure,Terminal;public double PulseUntil,FailureUntil;public bool WasEmphasized;public double FadeStart=double.NegativeInfinity;}
 readonly Dictionary<Guid,Entry> entries=[];
 long context=-1;
 Guid? profile,page;
 OverlayView? current;
 public void Accept(OverlayView view,double nowMilliseconds,bool seed)
 {
  if(context!=view.ContextGeneration||profile!=view.ActiveProfileId||page!=view.ActivePageId){entries.Clear();context=view.ContextGeneration;profile=view.ActiveProfileId;page=view.ActivePageId;seed=true;}
  current=view;
  foreach(var owner in view.GameplayPresentationByOwner)
  {
   if(!entries.TryGetValue(owner.Target.SlotId,out var entry))entries[owner.Target.SlotId]=entry=new();
   // Seeding cancels running pulses, and the sequence checks below are skipped, so only the
   // counters are recorded.
   if(seed)entry.PulseUntil=entry.FailureUntil=0;
   bool activity=!owner.ActivePlaybackIds.IsEmpty;
   bool retained=Retained(view,owner);
   long failure=owner.RecentFailureEpisode?.Sequence??0;
   long terminal=owner.LatestTransmissionTerminal?.Sequence??0;
   // A higher impulse sequence starts a 180 ms pulse; a newer failure extends the failure flash to
   // at least 480 ms from now.
   if(!seed&&owner.LatestAcceptedImpulseSequence>entry.Impulse)entry.PulseUntil=nowMilliseconds+180;
   if(!seed&&failure>entry.Failure)entry.FailureUntil=Math.Max(entry.FailureUntil,nowMilliseconds+480);
   // Fade-out starts only when a slot that was shown ends with a certain Finished terminal and
   // nothing is still playing or uncertain.
   if(!seed&&terminal>entry.Terminal&&entry.WasEmphasized&&!activity&&owner.UncertainTerminalPlaybackIds.IsEmpty&&owner.LatestTransmissionTerminal?.Certainty==PcmTransmissionEnd.Finished)entry.FadeStart=nowMilliseconds;
   if(activity||!owner.UncertainTerminalPlaybackIds.IsEmpty||seed)entry.FadeStart=double.NegativeInfinity;
   entry.Impulse=owner.LatestAcceptedImpulseSequence;entry.Failure=failure;entry.Terminal=terminal;entry.WasEmphasized=activity||retained;
  }
 }
 public SlotVisual For(Guid slot,double nowMilliseconds,bool reducedMotion)
 {
  var owner=current?.GameplayPresentationByOwner.FirstOrDefault(o=>o.Target.SlotId==slot);
  if(owner is null||!entries.TryGetValue(slot,out var e))return new(false,false,false,false,false,0,false,false,null);
  bool activity=!owner.ActivePlaybackIds.IsEmpty,retained=Retained(current!,owner);
  // Quadratic ease-out over 150 ms, or 50 ms with reduced motion: 75 ms after FadeStart at 150 ms
  // gives (1-0.5)^2=0.25; a FadeStart of negative infinity yields 0.
  double fade=activity||retained?1:Math.Pow(1-Math.Clamp((nowMilliseconds-e.FadeStart)/(reducedMotion?50:150),0,1),2);
  bool pending=!owner.PendingPlaybackIds.IsEmpty,stopping=!owner.StopRequestedPlaybackIds.IsEmpty,uncertain=!owner.UncertainTerminalPlaybackIds.IsEmpty;
  bool cleanup=current!.Gameplay.Operations.Any(o=>o.Target.SlotId==slot&&o.CleanupPending);
  double opacity=fade;
  return new(activity,pending,stopping,uncertain,cleanup,opacity,nowMilliseconds<e.PulseUntil,nowMilliseconds<e.FailureUntil,owner.PersistentDiagnostics?.Latest.Detail??owner.RecentFailureEpisode?.Reason)
  {RetainedLastKnownActivity=retained};
 }
 static bool Retained(OverlayView view,GameplayOwnerPresentation owner)=>view.Gameplay.Operations.Any(operation=>operation.Target==owner.Target&&operation.ContextGeneration==view.ContextGeneration&&operation.UncertainTerminal&&!operation.TransmissionConfirmedEnded&&operation.HadCurrentPositivePublication&&owner.UncertainTerminalPlaybackIds.Contains(operation.PlaybackId));
 public bool Animating(double nowMilliseconds)=>entries.Values.Any(e=>nowMilliseconds<e.PulseUntil||nowMilliseconds<e.FailureUntil||nowMilliseconds<e.FadeStart+150);
}
