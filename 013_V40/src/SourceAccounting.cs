/*
 * Records endpoint notices with a global sequence, a per-endpoint sequence and a continuity
 * string, and classifies them against a target endpoint and phase. SourceAccounting guards its
 * notice list, counter and phase with one lock, and Ingress raises Observed only after releasing
 * it. An exclusive file-open helper retries while another handle holds the file. A coalescer keeps
 * only the latest notice per endpoint and kind.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace V40;
/// <summary>
/// Qpc is left out of JSON when zero. SourceInstance and ActivationPhase are left out when null.
/// </summary>
internal record Notice(string Endpoint,
NoticeKind Kind,
int? State,
string? Property,
long SourceSequence,
DateTime Utc,
string Continuity,
[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]
long Qpc = 0,
[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
string? SourceInstance = null,
[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]
string? ActivationPhase = null);
internal sealed class SourceAccounting(Applicability applicability, string defaultEndpoint) {
 long sequence;
 readonly object gate = new(); readonly List<Notice> notices = []; readonly string sourceInstance = Guid.NewGuid().ToString("N");
 string phase = "Observation";
 readonly ConcurrentDictionary<string, long> endpointSequences = new(StringComparer.Ordinal);
 internal void Phase(string value) { lock (gate) phase = value; }
 /// <summary>
 /// Pre-increments the shared counter, so the first notice gets sequence 1. Callers must hold gate.
 /// </summary>
 Notice NewNotice(string id, NoticeKind kind, int? state, string? property) => new(id, kind, state, property, ++sequence, DateTime.UtcNow, ContinuityFor(id), Stopwatch.GetTimestamp(), sourceInstance, phase);
 /// <summary>
 /// Returns 0 for an endpoint with no recorded Ingress sequence.
 /// </summary>
 internal long SequenceFor(string endpoint) => endpointSequences.GetValueOrDefault(endpoint);
 internal Notice[] Notices { get { lock (gate) return notices.ToArray(); } }
 internal event Action<Notice>? Observed;
 internal string Endpoint => defaultEndpoint;
 /// <summary>
 /// Appends a notice with no retirement, no per-endpoint sequence and no Observed event.
 /// </summary>
 internal Notice ObserveUnowned(string id, NoticeKind kind, int? state = null, string? property = null) { lock (gate) { var n = NewNotice(id, kind, state, property); notices.Add(n); return n; } }
 internal string Continuity => ContinuityFor(defaultEndpoint);
 internal string ContinuityFor(string endpoint) => endpoint + "/applicability/" + applicability.Current(endpoint);
 internal Notice Ingress(string id, NoticeKind kind, int? state = null, string? property = null) {
  Notice notice;
  lock (gate) {
   if (kind is NoticeKind.Property)
    applicability.Retire(id, "Source " + kind + " " + state + " " + property);
   if (kind == NoticeKind.SourceRecovered) applicability.Retire(id, "Source continuity recovered; fresh truth required");
   // Built after any Retire call, so its continuity comes from applicability.Current after that
   // retirement.
   notice = NewNotice(id, kind, state, property);
   // Unavailable notices never advance the endpoint's sequence.
   if (kind != NoticeKind.Unavailable) endpointSequences[id] = notice.SourceSequence;
   notices.Add(notice);
  }
  // Handlers run on the caller's thread after the lock is released.
  Observed?.Invoke(notice);
  return notice;
 }
 /// <summary>
 /// The comparison is strict: Since(0) returns every notice, and Since(Sequence) returns none.
 /// </summary>
 internal Notice[] Since(long n) { lock (gate) return notices.Where(x=>x.SourceSequence>n).ToArray(); }
 internal long Sequence { get { lock (gate) return sequence; } }
 /// <summary>
 /// A State notice with state 2 during DisableRequested is EXPECTED_DISABLED_OBSERVATION. State 1
 /// in that phase falls through to UNEXPLAINED_LIFECYCLE.
 /// </summary>
 internal static string Classify(Notice n,string target,string phase)=>n.Endpoint!=target?"UNRELATED_ENDPOINT":n.Kind!=NoticeKind.State?"INDEPENDENT_NOTICE":n.State==2&&(phase=="DisableRequested"||phase=="DisabledObserved")?"EXPECTED_DISABLED_OBSERVATION":n.State==1&&(phase=="EnableRequested"||phase=="ActiveObserved")?"EXPECTED_ACTIVE_OBSERVATION":"UNEXPLAINED_LIFECYCLE";
}
internal static class LocalPublicationLock {
 internal static FileStream Open(string path) {
  var started = Stopwatch.StartNew();
  // Low word 32 is the Windows sharing-violation code. The helper retries about every millisecond
  // for up to 3 seconds, then the exception propagates.
  while (true) {try {return new FileStream(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);} catch(IOException ex) when((ex.HResult&0xffff)==32&&started.Elapsed<TimeSpan.FromSeconds(3)) {Thread.Sleep(1);}}
 }
}
internal sealed class NoticeCoalescer {
 /// <summary>
 /// A later Enqueue replaces the earlier notice for the same endpoint and kind.
 /// </summary>
 readonly Dictionary<(string Endpoint, NoticeKind Kind),Notice> latest = [];
 internal void Enqueue(Notice n) => latest[(n.Endpoint,n.Kind)] = n;
 /// <summary>
 /// Returns the survivors in global sequence order, then empties the buffer.
 /// </summary>
 internal Notice[] Drain() { var p = latest.Values.OrderBy(x=>x.SourceSequence).ToArray(); latest.Clear(); return p; }
}
internal record ProcessIdentity(int Pid,long CreationFileTime);
internal record ProofTicket(string Endpoint,string Run,string Generation,ProcessIdentity Process,long Applicability,string SourceContinuity);
internal record NegativeEvidence(string PositiveControlHash,string ExactSourceHash,long FreshSequence,long ObservedAck,bool ProcessingUnchanged,bool SignalAbsent,double HealthyCaptureSeconds);
