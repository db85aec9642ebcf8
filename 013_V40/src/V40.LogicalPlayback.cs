namespace V40;

/// <summary>The final engine-owned logical playback result record.</summary>
public sealed record LogicalPlaybackResult(
    Guid OperationId,
    Guid PlaybackId,
    PublicationEffect Effect, FunctionalOutcome Functional, EndReason Reason,
    TransmissionEnd Transmission, bool CancellationRequested, bool ReplacementCommitted,
    CleanupEvidence Cleanup, string DiagnosticReference);
