/*
 * Defines the records an engine uses to hold observed and published endpoint state, and the
 * environment interface it relies on for discovery, observation, platforms, recipes, testing and
 * verification. EngineObservation carries one endpoint's observed state, and its formal status,
 * diagnostic and transport readiness can change after it is built. A snapshot bundles saved
 * endpoints with a schema number and a hash. The interface gives defaults for several members, so
 * an implementer overrides only what it supports.
 */
using System.Text.Json.Serialization;

namespace V40;

public record EngineOperationalResult(string Endpoint, string Outcome, string EvidencePath, string KnowledgeStatus, string RecipeId, string RecipeHash, string LearningError)
{
 /// <summary>
 /// When Reason is null it is left out of the JSON, while the positional properties are always
 /// written.
 /// </summary>
 [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string Reason { get; init; }
}
internal record EngineObservation(CurrentState State, bool SourceCurrent, bool SharedCurrent, string Recovery, long Applicability, string Continuity, FormalStatus Formal, DiagnosticResult Diagnostic = null, bool TransportReady = false)
{
 /// <summary>
 /// These three properties are redeclared with setters and start from the positional values, so
 /// they can be updated after construction while the other parameters stay init-only.
 /// </summary>
 public FormalStatus Formal { get; set; } = Formal;
 public DiagnosticResult Diagnostic { get; set; } = Diagnostic;
 public bool TransportReady { get; set; } = TransportReady;
 public EngineInputCapabilities InputCapabilities { get; init; }
 public EngineRecoveryState RecoveryPresentation { get; init; }
 // An endpoint without an owner is always current.  An owned endpoint is
 // current only when no recovery is pending, the device is active, no
 // foreign processing is present and the owner's contract is still active.
 internal static bool OwnerContractCurrent(CurrentState state, string recovery)
 {
  if (state.Owner is null) return true;
  // If the device's "state" value is null, the null-conditional yields null, which never equals 1,
  // so the endpoint counts as not current.
  return recovery == "None"
   && state.Contract.Device["state"]?.GetValue<int>() == 1
   && !ForeignProcessing.Observe(state.Contract).Present
   && ContractSemantics.SameActive(state.Owner.Contract, state.Contract);
 }
}
 internal record EngineSavedEndpoint(EngineObservation Observation, EngineEndpointState Published);
 internal record EngineSnapshot(int Schema, EngineSavedEndpoint[] Endpoints, string Hash);
 internal interface IEngineEnvironment : IDisposable
 {
  string StateDirectory { get; }
event Action<Notice> Changed;
  IEnumerable<string> Discover();
  EngineObservation Observe(string id);
  /// <summary>
  /// Cancellation is checked only once before delegating, so a cancel during the observation itself
  /// goes unnoticed unless an implementation overrides this.
  /// </summary>
  EngineObservation Observe(string id, CancellationToken cancellation) { cancellation.ThrowIfCancellationRequested(); return Observe(id); }
  void Accept(EngineObservation observation);
  ParticipationFacts Current(string id);
  IPlaybackPort[] Consumers(string id);
  long Tick { get; }
  long Frame { get; }
  void Pump();
  void Retire(string id, string reason);
  IEndpointPlatform ActionPlatform(string id);
  FilePin[] Pins(string id);
  FilePin Payload(string id);
  ActivationStrategy Activation(string id, OperationKind kind);
  RecipeEnvelope[] Recipes(string id);
  IEndpointPlatform RecoveryPlatform(string id, OperationRecoveryAuthority? authority = null);
  ContractState NativeBaseline(string id);
  ForeignProviderEndpointState PrivateEviction(CurrentState current, ContractState native);
  Task<EngineValidationMember> Test(FunctionalRequest request, bool quietConfirmed, CancellationToken cancel);
  Task<DiagnosticResult> Verify(FunctionalRequest request, CancellationToken cancel);
  string ReferencePath(string endpoint) => Path.Combine(Structural.Data(endpoint), "reference.pcm");
  string ReviewEvidenceClass => "ENGINE_REVIEW";
  FilePin ClassMigrationInstallation(string id) { return null; }
  /// <summary>
  /// By default consumeRecipes is ignored and the pins are the same as from Pins.
  /// </summary>
  FilePin[] ResolutionPins(string id, bool consumeRecipes) => Pins(id);
  /// <summary>
  /// A prior provider takes precedence over an owner or foreign history. With none of these there
  /// is no baseline, so null is returned.
  /// </summary>
  ContractState NativeBaseline(CurrentState current)
  {
   if (current.PriorProvider is { }) return V40.PriorGeneration.Native(current);
   if (current.Owner is not null || current.ForeignHistory is not null) return ForeignOwnership.NativeBaseline(current);
   return null;
  }
  (ContractState Contract, FilePin[] Pins) NativeRestoration(CurrentState current) => (NativeBaseline(current), []);
  /// <summary>
  /// Environments that do not override this throw, so callers must expect NotSupportedException.
  /// </summary>
  Task<EngineOperationalResult> Qualify(FunctionalRequest request, CancellationToken cancel) => throw new NotSupportedException("Operational qualification adapter unavailable");
  EngineTransportDiagnostics TransportDiagnostics() => new([], [], []);
  /// <summary>
  /// The default lease does nothing when disposed.
  /// </summary>
  Task<IDisposable> SuspendTransport(string endpoint, CancellationToken cancellation) => Task.FromResult<IDisposable>(new EngineEmptyLease());
  /// <summary>
  /// The empty accessors drop every subscription, so handlers are never called unless an
  /// implementation overrides them.
  /// </summary>
  event Action<EngineFormalReference> FormalReference { add { } remove { } }
  event Action<EngineFormalReference> FormalSourceReference { add { } remove { } }
 }
 internal sealed class EngineEmptyLease : IDisposable { public void Dispose() { } }
