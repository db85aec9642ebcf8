/*
 * Checks runtime proofs against an endpoint owner's current identity, derives an effective state
 * from them, and builds display rows for endpoints. RuntimeAdmission.Begin issues a ProofTicket
 * that records the endpoint, run, generation, process, current applicability and continuity. A
 * proof is admitted only if all of those still match and the capture is either a complete positive
 * or a fully evidenced exact negative. PublishCurrent hands admission plus the publish callback to
 * applicability.WithPublicationBoundary, and the callback runs only if admission succeeds.
 */
using System.Runtime.CompilerServices; using System.Text.Json; using System.Text.Json.Serialization;
namespace V40;
record RuntimeProof(ProofTicket Ticket,long EndApplicability,string EndContinuity,bool Positive,bool ExactNegative,bool CaptureHealthy,bool FreshRequest,bool MatchingAcknowledgement,bool ProcessingAdvanced,bool SignalMatched,string ArtifactHash,DateTime CaptureEndedUtc,NegativeEvidence? Negative=null);
record FormalValidation(string Endpoint,string Run,string Generation,string SourceHash,string ReceiptHash,bool Passed);
sealed class RuntimeAdmission {
 readonly Applicability applicability;
 internal RuntimeAdmission(Applicability a)=>applicability=a;
 internal ProofTicket Begin(EndpointOwner owner,ProcessIdentity process,string continuity)=>new(owner.Endpoint,owner.Run,owner.Generation,process,applicability.Current(owner.Endpoint),continuity);
 /// <summary>
 /// Checks identity and continuity only; unlike Admit it ignores capture health, the artifact hash
 /// and positive or negative evidence.
 /// </summary>
 internal bool Current(RuntimeProof p,EndpointOwner owner,ProcessIdentity current,string continuity)=>p.Ticket.Endpoint==owner.Endpoint&&p.Ticket.Run==owner.Run&&p.Ticket.Generation==owner.Generation&&p.Ticket.Process==current&&p.Ticket.Applicability==applicability.Current(owner.Endpoint)&&p.EndApplicability==p.Ticket.Applicability&&p.Ticket.SourceContinuity==continuity&&p.EndContinuity==continuity;
 internal bool PublishCurrent(RuntimeProof proof,EndpointOwner owner,ProcessIdentity current,string continuity,Func<bool> publish)=>
  applicability.WithPublicationBoundary(owner.Endpoint,()=>Admit(proof,owner,current,continuity)&&publish());
 internal bool Admit(RuntimeProof p,EndpointOwner owner,ProcessIdentity current,string continuity){
  var n=p.Negative;
  // Negative evidence needs both hashes to be 64 characters, at least 6 healthy capture seconds
  // and a positive fresh sequence that the observed acknowledgement does not equal, and the proof
  // itself must show no acknowledgement, processing or signal.
  bool negative=n!=null&&n.PositiveControlHash?.Length==64&&n.ExactSourceHash?.Length==64&&n.ProcessingUnchanged&&n.SignalAbsent&&n.HealthyCaptureSeconds>=6&&n.FreshSequence>0&&n.ObservedAck!=n.FreshSequence&&!p.MatchingAcknowledgement&&!p.ProcessingAdvanced&&!p.SignalMatched;
  return p.Ticket.Endpoint==owner.Endpoint&&p.Ticket.Run==owner.Run&&p.Ticket.Generation==owner.Generation
  &&p.Ticket.Process==current&&p.Ticket.Applicability==applicability.Current(owner.Endpoint)&&p.EndApplicability==p.Ticket.Applicability&&p.Ticket.SourceContinuity==continuity&&p.EndContinuity==continuity
  &&p.CaptureHealthy&&p.ArtifactHash.Length==64&&(p.Positive&&p.FreshRequest&&p.MatchingAcknowledgement&&p.ProcessingAdvanced&&p.SignalMatched&&!p.ExactNegative||!p.Positive&&p.ExactNegative&&p.FreshRequest&&negative);}
 /// <summary>
 /// Checks run in order: a null owner gives NotApplicable, then unavailable gives Off before any
 /// proof is looked at, then a missing or unadmitted proof gives Pending, then an admitted negative
 /// gives Off and an admitted positive gives On.
 /// </summary>
 internal Effective Derive(EndpointOwner owner,bool available,RuntimeProof? p,ProcessIdentity current,string continuity)=>owner==null?Effective.NotApplicable:!available?Effective.Off:p==null||!Admit(p,owner,current,continuity)?Effective.Pending:!p.Positive?Effective.Off:Effective.On;
}
/// <summary>
/// Runtime is left out of JSON output, while Validation and DiagnosticAcquisition are computed
/// properties that are still serialized.
/// </summary>
record Row(string Endpoint,bool Integrated,string? Generation,bool Use,string Availability,bool Visible,[property:JsonIgnore]string Runtime,string Recovery,bool FormalPassed){
 public string Validation=>FormalPassed?"Pass":"NotValidated";public string DiagnosticAcquisition=>"Explicit request only";}
static class Presentation{
 /// <summary>
 /// For example, state 1 gives Active, visible, with Runtime Pending; state 2 with no owned
 /// activation and no recovery gives Disabled, hidden, with Runtime Off. A null owner gives Runtime
 /// NotApplicable whatever the state.
 /// </summary>
 internal static Row Project(string id,EndpointOwner? owner,int state,bool ownedActivation,bool recovery,bool formalPassed=false)=>
  new(id,owner!=null,owner?.Generation,owner?.Use==true,state==1?"Active":ownedActivation?"Activating":state==2?"Disabled":"Unavailable",
   state==1||ownedActivation||recovery,owner==null?"NotApplicable":state!=1&&!ownedActivation&&!recovery?"Off":"Pending",recovery?"Required":"None",formalPassed);}
