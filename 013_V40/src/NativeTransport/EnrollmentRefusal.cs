/*
 * Declares an immutable positional record holding one refusal's sequence, timing, stage, reason,
 * peer and claimed identity, endpoint, format, binding and error text.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using NAudio.Wave;

namespace V40.NativeTransport;

/// <summary>
/// Nullable members let peer, claimed, endpoint and format values be absent, and as a record its
/// instances compare equal by value across all eighteen members.
/// </summary>
public sealed record EnrollmentRefusal(
    long Sequence,
    DateTime Utc,
    long Tick,
    string Lifecycle,
    string Stage,
    string ReasonClass,
    uint? PeerPid,
    long? PeerBirth,
    int? PeerObservationError,
    bool IdentityVerified,
    Guid? Endpoint,
    Guid? Instance,
    uint? ClaimedPid,
    long? ClaimedBirth,
    double? Rate,
    uint? Channels,
    EndpointBinding Binding,
    string Error);
