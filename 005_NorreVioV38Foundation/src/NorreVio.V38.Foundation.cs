/*
 * Records one playback fanned out to every integrated endpoint and checks each delivery against
 * the endpoint's current authority. Integrity supplies SHA-256 hashing and guards that throw
 * AuthorityException. Evidence and TechnicalContract use these guards to re-verify stored hashes.
 * Snapshot creates the slots first. RecordDelivery then completes Pending slots one at a time,
 * each call returning a new record. IndividualTestSample applies the same authority match before
 * it accepts an existing result.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NorreVio.V38.Foundation;

public sealed class AuthorityException(string message) : Exception(message);
public static class Integrity
{
 /// <summary>
 /// Produces 64 uppercase hex characters, so a stored hash checked by Evidence.Validate must match
 /// that case exactly.
 /// </summary>
 public static string Hash(string value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
 public static void Require(bool condition,string message){if(!condition)throw new AuthorityException(message);}
 public static void Text(string value,string name)=>Require(!string.IsNullOrWhiteSpace(value),name+" is required");
 /// <summary>
 /// Uri.IsHexDigit accepts either case, so a lowercase hash passes here even though Hash never
 /// produces one.
 /// </summary>
 public static void HashValue(string value,string name)=>Require(value.Length==64&&value.All(Uri.IsHexDigit),name+" must be SHA256");
}
public sealed record Evidence(string Name,string Content,string Sha256)
{
 public static Evidence Capture(string name,string content)=>new(name,content,Integrity.Hash(content));
 /// <summary>
 /// Recomputes the hash of Content and compares it ordinally, so any change to Content or Sha256
 /// after Capture throws.
 /// </summary>
 public void Validate(){Integrity.Text(Name,"Name");Integrity.Require(Sha256==Integrity.Hash(Content),"Corrupt artifact: "+Name);}
}
public sealed record TechnicalContract(string Fingerprint,Evidence Definition,Evidence Provenance,string ResolutionSource)
{public void Validate(){Integrity.HashValue(Fingerprint,"Fingerprint");Definition.Validate();Provenance.Validate();Integrity.Text(ResolutionSource,"ResolutionSource");}}
public sealed record DiagnosticSlot(string IntegrationId,string EndpointId,string Generation,string ContractFingerprint,DeliveryOutcome Outcome,string Reason);
public sealed record SimultaneousDiagnostic(string LogicalPlaybackId,ImmutableArray<DiagnosticSlot> Slots)
{
 public string DeliveryContract=>"OneLogicalPlaybackSimultaneousFanOut";public ImmutableArray<DiagnosticSlot> Targets=>Slots.Where(s=>s.Outcome==DeliveryOutcome.Pending).ToImmutableArray();
 public static SimultaneousDiagnostic Snapshot(string playbackId,IntegrationCollection collection,IReadOnlyDictionary<string,EndpointObservation> observations)
 {
  Integrity.Text(playbackId,"playbackId");var builder=ImmutableArray.CreateBuilder<DiagnosticSlot>();
  foreach(var endpoint in collection.Endpoints.Values.Where(a=>a.Integrated))
  {
   // An endpoint with no observation is evaluated as EndpointObservation.Unknown.
   var observation=observations.GetValueOrDefault(endpoint.IntegrationId,EndpointObservation.Unknown);
   var participation=UseModel.Evaluate(endpoint,new UserIntent(endpoint.IntegrationId,true,0,"Diagnostic lease",null),observation);
   // A refused endpoint becomes Unavailable only when its observation says so, and any other
   // refusal is recorded as Fail.
   var outcome=participation.EffectiveUse?DeliveryOutcome.Pending:observation.Availability==Availability.Unavailable?DeliveryOutcome.Unavailable:DeliveryOutcome.Fail;
   builder.Add(new(endpoint.IntegrationId,endpoint.EndpointId,endpoint.Generation,endpoint.Contract.Fingerprint,outcome,string.Join("; ",participation.Reasons)));
  }
  return new(playbackId,builder.ToImmutable());
 }
 public SimultaneousDiagnostic RecordDelivery(string id,string generation,DeliveryOutcome outcome,string reason,EndpointAuthority current)
 {
  // Pending and Unavailable are rejected here, so a slot can only move from Pending to a
  // completion outcome.
  Integrity.Require(outcome is DeliveryOutcome.Pass or DeliveryOutcome.TimedOut or DeliveryOutcome.Fail or DeliveryOutcome.Cancelled,"Invalid delivery completion");
  // Single throws if the id is absent or appears in more than one slot.
  var slot=Slots.Single(s=>s.IntegrationId==id);
  Integrity.Require(slot.Outcome==DeliveryOutcome.Pending,"Diagnostic slot was not admitted or already completed");
  // If the generation, endpoint, fingerprint, integration or recovery state has changed since the
  // snapshot, the slot becomes Cancelled instead of throwing.
  bool exact=id==current.IntegrationId&&generation==slot.Generation&&current.Generation==slot.Generation&&current.EndpointId==slot.EndpointId&&current.Contract.Fingerprint==slot.ContractFingerprint&&current.Integrated&&current.Recovery==RecoveryKind.None;
  var updated=slot with{Outcome=exact?outcome:DeliveryOutcome.Cancelled,Reason=exact?reason:"Snapshot authority changed"};
  // Replace swaps the first slot equal by value, and the original record is left unchanged.
  return this with{Slots=Slots.Replace(slot,updated)};
 }
}
public sealed record IndividualTestSample(string IntegrationId,string EndpointId,string Generation,string ContractFingerprint)
{
 public FormalValidation AcceptExistingV37Result(EndpointAuthority current,FormalValidation result)
 {
  // This is the same authority match as RecordDelivery, but a mismatch throws instead of
  // cancelling.
  Integrity.Require(current.IntegrationId==IntegrationId&&current.EndpointId==EndpointId&&current.Generation==Generation&&current.Contract.Fingerprint==ContractFingerprint&&current.Integrated&&current.Recovery==RecoveryKind.None,"Individual Test Sample target/generation changed");
  Integrity.Require(result.Status is ValidationStatus.Pass or ValidationStatus.Fail,"Individual test result must be actual PASS/FAIL");
  result.Validate(current);return result;
 }
}
