namespace V40;

/// <summary>The kind of one reviewed endpoint operation (plans, journals and recovery).</summary>
public enum OperationKind { Integrate, ReAdapt, Replace, Remove, Forget, PackageTransition }

/// <summary>The structural action a batch member carries.</summary>
public enum EngineStructuralKind { Integrate, Remove, ReAdapt, Replace, Forget }

/// <summary>What one source notice tells. Existence..PropertyChange are the structural endpoint notices.</summary>
public enum NoticeKind { Added, Removed, State, Default, Property, Unavailable, Transport, NamespaceChanged, SourceFailure, SourceRecovered, RegistryEvent, SessionEvent }

/// <summary>The family of facts an endpoint's truth is pending on.</summary>
public enum FactKind { Structural, Runtime, Ownership, Intent, Operational, Recovery }

/// <summary>How a resource came to be owned.</summary>
public enum ProvenanceKind { Created, Borrowed, Registered, Unattributed }

/// <summary>What a contract dependency is used for.</summary>
public enum DependencyUse { Identity, Contract, Observation, Intent, Owned, Shared }

/// <summary>State of the formal test-sample validation of an endpoint.</summary>
public enum ValidationState { NotValidated, Missing, Stale, Pass, Fail }

/// <summary>State of one functional diagnostic.</summary>
public enum DiagnosticState { NotChecked, Unknown, Stale, NotProven, NativeOpen, Verified, Failed }

/// <summary>The evidence class a diagnostic stands on.</summary>
public enum DiagnosticClass { None, Structural, ExactMetadata, TechnicalTransport, FunctionalCapture, BenignTrap }

/// <summary>Why a functional request runs.</summary>
public enum FunctionalPurpose { VerifyProcessing, FormalTestSample, OperationalQualification }

/// <summary>Whether resolution may read learned recipes.</summary>
public enum EngineResolutionPolicy { RecipeAssisted, BypassRecipeReadsForResearch }

/// <summary>Result of the capture-open check after commit.</summary>
public enum CaptureOpenOutcome { Opened, Failed, NotVerifiable }

/// <summary>The effective processing state derived for an owned endpoint.</summary>
public enum Effective { NotApplicable, Pending, On, Off }

/// <summary>Native terminal reason of one transport lane.</summary>
public enum TerminalReason : long { EndpointEnded = 1 }

/// <summary>Which dispatch path the transport preconditions allow.</summary>
public enum TransportPreconditionFacts { NotReady, OrdinaryDispatch, PostOrderDispatchIsReady }
