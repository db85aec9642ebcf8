/*
 * Declares the foundation enums and decides how an integration's endpoint may be uninstalled.
 * UninstallModel.Evaluate validates the authority and the observation, collects integration
 * dependencies and borrowed resources from the collection, then picks one of three
 * UninstallDisposition values. It returns that choice in an UninstallReadiness record together
 * with its reason and flags.
 */
using System.Collections.Immutable;
namespace NorreVio.V38.Foundation;
public enum Batchability{Batchable,BatchableWithWarning,RequiresSeparatePrivilegedOperation,Blocked}
public enum CleanupKind{Retain,DeleteCreated,RestoreReplaced,Blocked}
public enum DeliveryOutcome{Pending,Pass,Fail,Unavailable,Deferred,Stale,Cancelled,TimedOut}
public enum DependencyKind{Integration,Reservation,Recovery,ForeignChild}
public enum EffectiveState{Pending,On,Off}
public enum EndpointField{Attachment,Configuration,PrivateAuthority,ForeignMembership}
public enum EndpointProgress{Reserved,Mutated,CommitCandidate,ContainmentRequired,Restored,Recovery,LocalRecoveryContained,ReproofRequired,Committed,Cancelled}
public enum ExposedSystemState{OwnedStatePresent,EndpointAndOwnedStateAbsent,Ambiguous}
public enum ForeignState{None,Known,Unknown,Superseded,Conflict}
public enum OwnershipKind{None,Reservation,MutationCleanup,Operational,OfflineRetained,Handoff,ExternallySuperseded,Ambiguous,CreatedEndpoint,AttachedExisting}
public enum Reconstruction{None,AudioService,Reboot}
public enum RecoveryKind{None,ReservationClosure,OwnedMutation,ForeignRollback,RemovalContinuation,HandoffContinuation,OperationalVerification,Ambiguous}
public enum ResourceCondition{Absent,VerifiedCompatible,Incompatible,Ambiguous}
public enum ResourceDisposition{Created,Borrowed,Replaced,PreExistingIncompatible}
public enum SharedDeltaKind{InstallMissing,DeleteCreatedIfUnneeded,RestoreReplacedIfUnneeded}
public enum SharedFailureKind{ResourceAuthorityInvalidated,ServiceEpochInvalidated}
public enum StructuralAction{Integrate,ReAdapt,Remove,Replace}
public enum TransactionKind{Reserved,Preparing,MutatedUncommitted,OperationallyCommitted,Removing,RollingBack,Terminal,Ambiguous}
public enum UninstallDisposition{CleanExposedStateThenRetire,RetireAbsentAuthority,BlockUnsafeMutation}
public enum ValidationStatus{Pending,Pass,Fail,Stale}
/// <summary>
/// Borrowed resource IDs are carried in every outcome; dependencies are listed only in the two
/// outcomes that retire the authority.
/// </summary>
public sealed record UninstallReadiness(UninstallDisposition Disposition,string Reason,Evidence? NormalRemoveAuthority,bool EndpointAvailabilityRequired,bool EndpointSystemWriteRequired,bool CanRetireAuthorityImmediately,ImmutableArray<ResourceDependency> DependenciesReleasedOnlyAfterRetirement,ImmutableArray<string> BorrowedResourcesToPreserve);
public static class UninstallModel
{
 public static UninstallReadiness Evaluate(EndpointAuthority authority,UninstallObservation system,IntegrationCollection collection)
 {
  authority.Validate(); system.Observation.Validate();
  // The observation must concern the same endpoint and hold a declared ExposedSystemState, or
  // FoundationException is thrown.
  Integrity.Require(system.EndpointId==authority.EndpointId&&Enum.IsDefined(system.State),"Uninstall observation identity/state mismatch");
  // Gathers dependencies from every resource in the collection that name this integration and
  // generation with Kind Integration, without duplicates.
  var deps=collection.Resources.Values.SelectMany(r=>r.Dependencies).Where(d=>d.IntegrationId==authority.IntegrationId&&d.Generation==authority.Generation&&d.Kind==DependencyKind.Integration).Distinct().ToImmutableArray();
  // Keeps those of the authority's resources whose disposition is Borrowed.
  var borrowed=authority.ResourceIds.Where(id=>collection.Resources[id].Disposition==ResourceDisposition.Borrowed).ToImmutableArray();
  // Checked first: ambiguity or any pending recovery blocks whatever else holds, and no
  // dependencies are released.
  if(system.State==ExposedSystemState.Ambiguous||authority.Ownership==OwnershipKind.Ambiguous||authority.Recovery!=RecoveryKind.None)return new(UninstallDisposition.BlockUnsafeMutation,"Ownership/provenance or unfinished operation needs exact resolution; availability is not the blocker",null,false,false,false,[],borrowed);
  // Comes before the Integrated check, so proven absence retires the authority at once even for a
  // non-integrated endpoint.
  if(system.State==ExposedSystemState.EndpointAndOwnedStateAbsent)return new(UninstallDisposition.RetireAbsentAuthority,"Independent observation proves no endpoint-specific state remains; retire private authority without reconnect",null,false,false,true,deps,borrowed);
  if(!authority.Integrated)return new(UninstallDisposition.BlockUnsafeMutation,"Exposed state lacks current NorreVio ownership; preserve foreign/OEM state",null,false,false,false,[],borrowed);
  // Cleaning needs a system write and the restoration's NormalRemove evidence, and retirement
  // waits until it is done. EndpointAvailabilityRequired is false in every branch.
  return new(UninstallDisposition.CleanExposedStateThenRetire,"Clean known exposed state using retained native/current authority; then retire owned private state",authority.Restoration.NormalRemove,false,true,false,deps,borrowed);
 }
}
