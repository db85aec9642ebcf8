/*
 * Describes facts observed about a playback as records derived from one abstract base: admission,
 * first output publication, transmission end and logical retirement.
 */
namespace NorreVio.Core.Contracts;

public abstract record PlaybackObservationFact;

/// <summary>
/// The first three facts carry the native attempt number and an optional native operation id;
/// LogicalRetired carries neither.
/// </summary>
public sealed record AdmissionObserved(
    int NativeAttempt,
    Guid? NativeOperationId,
    PcmAdmissionDisposition Disposition) : PlaybackObservationFact;

/// <summary>
/// SourceTimestamp may be null, while TimestampFrequency is always supplied alongside it.
/// </summary>
public sealed record FirstPublicationObserved(
    int NativeAttempt,
    Guid? NativeOperationId,
    OutputEffect Effect,
    long? SourceTimestamp,
    long TimestampFrequency,
    bool CurrentPublication,
    string Detail) : PlaybackObservationFact;

public sealed record TransmissionTerminalObserved(
    int NativeAttempt,
    Guid? NativeOperationId,
    PcmEndReason EndReason,
    PcmFunctionalOutcome FunctionalOutcome,
    PcmTransmissionEnd Certainty,
    bool CancellationRequested,
    string Diagnostic) : PlaybackObservationFact;

/// <summary>
/// CleanupDiagnostic is optional, unlike Detail.
/// </summary>
public sealed record LogicalRetired(
    PlaybackStage Outcome,
    bool RetirementPending,
    string Detail,
    string? CleanupDiagnostic) : PlaybackObservationFact;
