/*
 * Immutable records describing PCM operation outcomes: admission decisions with exclusions and
 * superseded reservations, first-publication timing, cleanup evidence, and playback completion.
 * Records are composed by value, so a playback completion carries its cleanup evidence inline.
 */
using System.Collections.Immutable;

namespace NorreVio.Core.Contracts;

public sealed record PcmExclusion(
    string Endpoint,
    Guid? Consumer,
    string Reason);

public sealed record PcmAdmission(
    PcmAdmissionDisposition Disposition,
    IAdmittedPcmOperation? Operation,
    string DiagnosticReference,
    ImmutableArray<IAdmittedPcmOperation> SupersededReservations)
{
    /// <summary>
    /// Defaults to an empty array rather than a default ImmutableArray, which would throw when
    /// enumerated by callers reading an admission built without exclusions.
    /// </summary>
    public ImmutableArray<PcmExclusion> Exclusions { get; init; } = ImmutableArray<PcmExclusion>.Empty;
}

public sealed record PcmFirstPublication(
    OutputEffect Effect,
    Guid OperationId,
    long? Qpc,
    long QpcFrequency,
    string Cause);

/// <summary>
/// CountOverflowed travels beside UnresolvedCount because the count alone cannot show whether it
/// wrapped.
/// </summary>
public sealed record PcmCleanupEvidence(
    bool CompletionObserved,
    bool ManagedWorkJoined,
    PcmNativeRetirement NativeRetirement,
    string FirstCause,
    ulong UnresolvedCount,
    bool CountOverflowed);

public sealed record PcmPlaybackCompletion(
    Guid OperationId,
    Guid PlaybackId,
    OutputEffect Effect,
    PcmFunctionalOutcome Functional,
    PcmEndReason Reason,
    PcmTransmissionEnd Transmission,
    bool CancellationRequested,
    bool ReplacementCommitted,
    PcmCleanupEvidence Cleanup,
    string DiagnosticReference);
