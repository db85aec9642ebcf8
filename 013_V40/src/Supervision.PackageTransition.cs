/*
 * Immutable records carry a package transition's data: a review comparing old and new package
 * specs, facts and state against pinned files, a proof grouping pinned receipts and intents, a
 * recovery record, and a directory scope.
 */
#nullable enable
using System.Text.Json;
using System.Text.Json.Serialization;
namespace V40 {
 internal sealed record PackageTransitionReview(string Operation, PackageSpec Previous, PackageSpec Package,
  FilePin PreviousWitness, PackageFacts OldFacts, PackageFacts NewFacts, CurrentState Before, FilePin[] Authority,
  string StateDirectory, string ExecutionDirectory, string EvidenceClass, string Seal) {
  /// <summary>
  /// These three properties sit outside the primary constructor, so each stays null at runtime
  /// unless set in an object initializer; null! only silences the nullable warning.
  /// </summary>
  public FilePin RetainedFile { get; init; } = null!;
  public FilePin WindowsInputs { get; init; } = null!;
  public CandidatePackageScope WindowsScope { get; init; } = null!;
 }
 internal sealed record PackageTransitionProof(FilePin Review, FilePin FileReceipt, FilePin RegistrationReceipt,
  FilePin Start, FilePin RegistrationIntent, FilePin[] CreationAuthority);
 internal sealed record PackageTransitionRecovery(FilePin Original, string Attempt, string Mode, PackageFacts Old,
  PackageFacts New, string CurrentScope, FilePin[] Evidence, string Seal);
 internal sealed record CandidatePackageScope(string[] StateDirectories, string[] NativeTransportDirectories);
}
