/*
 * Tracks an engine post-action from its request until its completion task finishes. Callers
 * release it once the GUI has published, and can cancel it through a token linked to a
 * caller-supplied stop token. Each step is logged as a named phase with a high-resolution
 * timestamp and UTC time. Subclasses expose their typed completion task as the retirement task.
 */
using System.Diagnostics;
namespace V40;
public record EngineIntegrationTiming(string Phase,long Qpc,DateTime Utc);
public abstract class EnginePostAction
{private readonly TaskCompletionSource released=new(TaskCreationOptions.RunContinuationsAsynchronously);private readonly CancellationTokenSource cancellation;private readonly object gate=new();private readonly List<EngineIntegrationTiming> timing=[];private int releasedOnce;
 /// <summary>
 /// The linked source cancels when either the stop token or Cancel fires, and the first phase is
 /// recorded at construction.
 /// </summary>
 internal EnginePostAction(string endpoint,string operation,CancellationToken stop){Endpoint=endpoint;Operation=operation;cancellation=CancellationTokenSource.CreateLinkedTokenSource(stop);Mark("OperationalRequestedWaitingForGuiSettlement");}
 public string Endpoint{get;}public string Operation{get;}public long QpcFrequency=>Stopwatch.Frequency;
 /// <summary>
 /// Returns a snapshot copy taken under the lock, so callers can enumerate while Mark keeps
 /// appending.
 /// </summary>
 public IReadOnlyList<EngineIntegrationTiming> Timing{get{lock(gate)return timing.ToArray();}}
 internal abstract Task Retirement{get;}
 /// <summary>
 /// Interlocked.Exchange lets only the first call log the phase and complete the release; repeated
 /// calls do nothing.
 /// </summary>
 public void ReleaseAfterPublication(){if(Interlocked.Exchange(ref releasedOnce,1)==0){Mark("GuiUsablePostActionReleased");released.TrySetResult();}}
 /// <summary>
 /// An already retired action is left alone, and a source disposed by DisposeCancellation is
 /// tolerated.
 /// </summary>
 public void Cancel(){if(Retirement.IsCompleted)return;try{cancellation.Cancel();}catch(ObjectDisposedException){}}
 internal CancellationToken Token=>cancellation.Token;internal Task WaitForPublication()=>released.Task.WaitAsync(Token);
 internal void Mark(string phase){lock(gate)timing.Add(new(phase,Stopwatch.GetTimestamp(),DateTime.UtcNow));}
 internal void DisposeCancellation()=>cancellation.Dispose();
 /// <summary>
 /// Requires a matching endpoint and a non-null owner, and checks the observation's SourceCurrent
 /// only when sourceCurrent is true.
 /// </summary>
 internal bool ContractMatches(EngineObservation o,bool sourceCurrent)=>o.State.Contract.Snapshot.Endpoint==Endpoint&&o.State.Owner is not null&&(!sourceCurrent||o.SourceCurrent);
}
public sealed class EngineIntegrationPostAction:EnginePostAction{internal EngineIntegrationPostAction(string endpoint,string operation,CancellationToken stop):base(endpoint,operation,stop){}public Task<EngineCandidateQualification> Completion{get;internal set;}internal override Task Retirement=>Completion;}
public sealed class EngineOperationalPostAction:EnginePostAction{internal EngineOperationalPostAction(string endpoint,string operation,CancellationToken stop):base(endpoint,operation,stop){}public Task<EngineOperationalResult> Completion{get;internal set;}internal override Task Retirement=>Completion;}
