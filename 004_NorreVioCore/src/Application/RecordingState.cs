using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

/// <summary>
/// Explicit recording permission.  The core has no default microphone or endpoint choice.
/// </summary>
public sealed record RecordingAvailability(
    bool Available,
    string Detail,
    double MaximumSeconds,
    EndpointIdentity? Endpoint = null)
{
    public string? EndpointName { get; init; }
}

/// <summary>
/// The owned bounded capture/finalization status.
/// VariantId is populated only by the recorder shell after a durable save commits.
/// </summary>
public sealed record RecordingState(
    Guid OperationId,
    SlotTarget Target,
    EndpointIdentity? Endpoint,
    long ProfileRevision,
    ProfileProcessing? Processing,
    RecordingStage Stage,
    double MaximumSeconds,
    double ElapsedSeconds,
    string? Detail = null,
    Guid? VariantId = null)
{
    public double RemainingSeconds => Math.Max(0, MaximumSeconds - ElapsedSeconds);
    public bool IsActive => Stage is RecordingStage.Ready or RecordingStage.Starting or RecordingStage.Capturing or RecordingStage.Finalizing or RecordingStage.Validating;
    public string? EndpointName { get; init; }
    public RecordingSignal? Signal { get; init; }
}
