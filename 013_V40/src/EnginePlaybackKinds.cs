namespace V40;

/// <summary>What became of the first publication of a playback.</summary>
public enum PublicationEffect { Unknown, NotPublished, Published }

/// <summary>The first-publication state a replacement is conditioned on.</summary>
public enum FirstPublicationState { Pending, NoEffect, Published, Unknown }

/// <summary>Answer to a publication authorization.</summary>
public enum AuthorizationResult { Accepted, AlreadyAuthorized, AlreadyTerminal, InvalidReplacementSet, PublicationConditionChanged, RejectedNoViableMember }

/// <summary>Why a logical playback ended.</summary>
public enum EndReason { Natural, CallerCancelled, UserStop, SessionClosing, AuthorizationExpired, LifecycleFault, MembersFailed, Replaced }

/// <summary>The functional outcome of a logical playback.</summary>
public enum FunctionalOutcome { NaturalEnd, Cancelled, NotPublished, Failed }

/// <summary>Whether every published frame was carried to its end.</summary>
public enum TransmissionEnd { Complete, Indeterminate }

/// <summary>Whether native resources of a playback are retired.</summary>
public enum EnginePlaybackRetirement { Confirmed, Retaining }

/// <summary>What became of a playback admission.</summary>
public enum AdmissionDisposition { Admitted, Queued, SkippedNoIntent, SkippedCapability, DispatchFailure, Cancelled, AllUnavailable }
