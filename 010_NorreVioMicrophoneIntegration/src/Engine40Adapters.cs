/*
 * Plays a mono 48 kHz float clip to one endpoint through an Engine 40 port and turns the engine
 * result into a PcmOutputResult. DispatchAsync validates with Check, then returns either a
 * completed Terminal or an Operation wrapping the result. Operation reads timing events once, at
 * construction, to decide on a producer publication, and Join later combines that with the initial
 * and final member outcomes.
 */
using System.Collections.Immutable;
using NorreVio.Core;
using NorreVio.Core.Contracts;

namespace NorreVio.MicrophoneIntegration;

internal sealed class ManagedPlaybackLedger
{
    private readonly object gate = new();
    private readonly List<(Task Completion, Func<V40.EnginePlaybackDiagnostic> Read)> live = [];
    internal void Add(Task completion, Func<V40.EnginePlaybackDiagnostic> read){
        var entry=(completion,read);
        lock(gate)this.live.Add(entry);
        // The continuation runs however the task ends, faulted or cancelled included, and removes
        // by tuple value equality, so each finished add removes one matching pair.
        _=completion.ContinueWith(_=>{lock(gate)this.live.Remove(entry);},CancellationToken.None,TaskContinuationOptions.ExecuteSynchronously,TaskScheduler.Default);
    }
    /// <summary>
    /// Returns a copied array so callers can invoke the readers outside the lock.
    /// </summary>
    internal Func<V40.EnginePlaybackDiagnostic>[] Live(){lock(gate)return live.Select(e=>e.Read).ToArray();}
    internal int Count { get { lock(gate)return this.live.Count; } }
}

/// <summary>Formal mono48k adapter. It submits one copied all-or-none Engine bulk call and exposes Engine 40's native terminal handle directly.</summary>
public sealed class EnginePcmOutput : IPcmOutput {
 private IEnginePcmPort? engine;
 private readonly string endpoint;
 public EnginePcmOutput(IEnginePcmPort engine, string endpoint) { this.engine=engine; this.endpoint=endpoint; }
 public EnginePcmOutput(V40.NorreVioEngine engine, string endpoint): this(new PublicPort(engine), endpoint){}
 /// <summary>
 /// Finiteness excludes NaN and infinities; the 480000-sample cap is ten seconds at 48 kHz mono.
 /// </summary>
 public OutputCapability Check(PcmClip clip){ if(!(clip.SampleRate==48_000 && clip.Channels==1 && !clip.Samples.IsDefaultOrEmpty && !clip.Samples.Any(s=>!float.IsFinite(s)))) return new(false,"Output requires nonempty finite mono48k float PCM."); return clip.Samples.Length<=480_000 ? new(true,null) : new(false,"Engine09 output capacity is 480000 frames; asset validity is unchanged."); }
 /// <summary>
 /// Cancellation seen before the call yields NoEffect with zero submitted, while any exception from
 /// the engine, cancellation included, becomes SafeCollapse still counting every sample as
 /// submitted.
 /// </summary>
 public async Task<IPcmOutputOperation> DispatchAsync(PcmClip clip, CancellationToken cancellation){ var c=Check(clip); if(!c.Supported)throw new ArgumentException(c.Reason,nameof(clip)); if(cancellation.IsCancellationRequested)return new Terminal(new PcmOutputResult(endpoint,OutputEffect.NoEffect,0,null,[],[],"Cancelled before Engine invocation.",true,true,false)); try{var result=await engine!.PlayForEndpoints([endpoint],[..clip.Samples],cancellation).ConfigureAwait(false);return new Operation(endpoint,clip.Samples.Length,result);}catch(Exception ex){return new Terminal(new PcmOutputResult(endpoint,OutputEffect.SafeCollapse,clip.Samples.Length,null,[],[],ex.ToString(),false,false,false));}
 }
 private sealed class PublicPort(V40.NorreVioEngine engine):IEnginePcmPort{ public Task<V40.EngineSampleResult> PlayForEndpoints(string[] endpoints,float[] pcm,CancellationToken cancellation)=>engine.PlayForEndpoints(endpoints,pcm,cancellation); }
 private sealed class Terminal(PcmOutputResult result):IPcmOutputOperation{public ProducerPublication? Publication=>null;public Task<PcmOutputResult> Completion{get;}=Task.FromResult(result);public void Cancel(){}}
 private sealed class Operation:IPcmOutputOperation{
  private readonly V40.EnginePreviewOperation? handle; private readonly string endpoint; private readonly int submitted; private readonly V40.EngineSampleResult initial;
  public ProducerPublication? Publication{get;}
  public Task<PcmOutputResult> Completion{get;}
  /// <summary>
  /// Publishing needs a FirstProducerPcm event for this endpoint with a non-empty instance, a Qpc
  /// inside the ApiInvocation to ApiReturn window, and a positive frequency; with invocation 100
  /// and return 250, first PCM at 180 publishes but 300 does not.
  /// </summary>
  public Operation(string endpoint,int submitted,V40.EngineSampleResult initial){ this.endpoint=endpoint;this.submitted=submitted;this.initial=initial;handle=initial.Operation; var events=handle?.Timing; var invocation=events?.FirstOrDefault(e=>e.Phase=="ApiInvocation"); var returned=events?.FirstOrDefault(e=>e.Phase=="ApiReturn"); var mapping=events?.FirstOrDefault(e=>e.Phase=="FirstProducerPcm" && e.Endpoint==endpoint && e.Instance is {} id && id!=Guid.Empty && e.Qpc>0 && invocation is not null && returned is not null && e.Qpc>=invocation.Qpc && e.Qpc<=returned.Qpc); if(mapping is not null && handle!.QpcFrequency>0) Publication=new ProducerPublication(endpoint,mapping.Instance!.Value,mapping.Qpc,handle.QpcFrequency);
  Completion=Join();
 }
 public void Cancel()=>handle?.Cancel();
 private async Task<PcmOutputResult> Join(){
  var final=handle is null?initial:await handle.Completion.ConfigureAwait(false);
  var init=initial.Members.Select(Map).ToImmutableArray(); var fin=final.Members.Select(Map).ToImmutableArray();
  // All is true on empty member lists, so no members, no publication and no failure still count as
  // NoEffect.
  bool validPreInvocation=Publication is null && init.All(m=>m.Outcome is "NotReady" or "Unavailable") && fin.All(m=>m.Outcome is "NotReady" or "Unavailable") && handle?.Failure is null;
  var effect=Publication is not null?OutputEffect.Producer:validPreInvocation?OutputEffect.NoEffect:OutputEffect.SafeCollapse;
  // Normal completion needs a publication and exactly one final member, for this endpoint, marked
  // Sent.
  bool normal=effect==OutputEffect.Producer && fin.Length==1 && fin[0].Endpoint==endpoint && fin[0].Outcome=="Sent" && handle?.Failure is null;
  // Retirement is taken as given when nothing was invoked; otherwise a retirement phase must
  // appear in the timing, and without a handle it is false.
  bool retirement=validPreInvocation || handle?.Timing.Any(e=>e.Phase is "ContributionRetiredByNativeTerminal" or "MapRetirementObserved")==true;
  return new PcmOutputResult(endpoint,effect,submitted,null,init,fin,handle?.Failure,handle is not null,retirement,normal && retirement);
 }
 private static OutputMember Map(V40.EngineSampleMember m) => new(m.Endpoint,m.Outcome,m.Reason);
}
}
