using System.Collections.Immutable;

namespace V40;

/// <summary>One logical playback asked of the engine: the caller's playback, the endpoints it intends and the operations it replaces.</summary>
public sealed record EnginePlaybackRequest(Guid PlaybackId, ImmutableArray<string> Endpoints,
    ImmutableArray<EnginePlaybackOperation> ReplacePredecessors);

/// <summary>An intended endpoint (or one of its consumers) that takes no part in a playback, and why.</summary>
public sealed record EnginePlaybackExclusion(string Endpoint, Guid? Consumer, string Reason);

/// <summary>What the engine made of a playback request.</summary>
public sealed record EnginePlaybackAdmission(AdmissionDisposition Disposition, EnginePlaybackOperation? Operation,
    string DiagnosticReference, ImmutableArray<EnginePlaybackOperation> SupersededReservations,
    ImmutableArray<EnginePlaybackExclusion> Exclusions);

/// <summary>The first-publication state another operation must still be in for an authorization to hold.</summary>
public sealed record EnginePlaybackPublicationCondition(EnginePlaybackOperation Operation, FirstPublicationState Expected);

/// <summary>The first publication of a logical playback.</summary>
public sealed record FirstPublicationResult(PublicationEffect Effect, Guid OperationId, long? Qpc, long QpcFrequency, string? Cause);

/// <summary>What the engine saw of the cleanup of a logical playback.</summary>
public sealed record CleanupEvidence(bool CompletionObserved, bool ManagedWorkJoined,
    EnginePlaybackRetirement NativeRetirement, string? FirstCause, ulong UnresolvedCount, bool CountOverflowed);
