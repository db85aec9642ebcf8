/*
 * Defines immutable records for a nine-field 64-bit connection identity and a transport
 * diagnostics snapshot made of lists and counters.
 */
using System;
using System.Collections.Generic;

namespace V40;

public record EngineConnectionIdentity(
    ulong Session0,
    ulong Session1,
    ulong Consumer0,
    ulong Consumer1,
    ulong Epoch,
    ulong Binding0,
    ulong Binding1,
    ulong Binding2,
    ulong Binding3);

public record EngineTransportDiagnostics(
    IReadOnlyList<NativeTransport.EnrollmentRefusal> Refusals,
    IReadOnlyList<EngineNativeConsumer> Consumers,
    IReadOnlyList<string> Failures)
{
    /// <summary>
    /// Defaults to an empty array, so it can be enumerated without a null check when an initializer
    /// leaves it unset.
    /// </summary>
    public IReadOnlyList<NativeTransport.ReleasedConnection> Released { get; init; } =
        Array.Empty<NativeTransport.ReleasedConnection>();
    public int PendingRequests { get; init; }
    public long ReservedBytes { get; init; }
}
