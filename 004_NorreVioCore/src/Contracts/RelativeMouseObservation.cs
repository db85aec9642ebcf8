/*
 * Immutable records for a relative mouse delta and its admission, both keyed by source, session
 * and configuration generation.
 */
using System;

namespace NorreVio.Core.Contracts;

public sealed record RelativeMouseObservation(
    Guid Source,
    Guid Session,
    long Sequence,
    long AcquiredTimestamp,
    uint NativeTime,
    long ConfigurationGeneration,
    long Device,
    double DeltaX,
    double DeltaY);

public sealed record RadialMouseAdmission(
    Guid Source,
    Guid Session,
    long BarrierTimestamp,
    uint BarrierNativeTime,
    long ConfigurationGeneration,
    string ResponseDiagnostic)
{
    /// <summary>
    /// Defaults to 96 unless set in an object initializer.
    /// </summary>
    public uint DisplayDpi { get; init; } = 96;
}
