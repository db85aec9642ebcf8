/*
 * Immutable records carrying PCM audio and the results of sending it to an output endpoint,
 * including per-member outcomes and cleanup failures.
 */
using System;
using System.Collections.Immutable;

namespace NorreVio.Core.Contracts;

/// <summary>
/// Nothing here checks Samples' length against Channels or SampleRate.
/// </summary>
public sealed record PcmClip(Guid PlaybackId, int SampleRate, int Channels, ImmutableArray<float> Samples);
/// <summary>
/// Reason defaults to null, so a capability can be built from the flag alone.
/// </summary>
public sealed record OutputCapability(bool Supported, string? Reason = null);
public sealed record OutputMember(string Endpoint, string Outcome, string Reason);
public sealed record ProducerPublication(string Endpoint, Guid Instance, long Qpc, long Frequency);
/// <summary>
/// Success is stored separately, not derived from Failure or the other flags.
/// </summary>
public sealed record PcmOutputResult(
    string Endpoint,
    OutputEffect Effect,
    long FramesSubmitted,
    long? NativeFramesConsumed,
    ImmutableArray<OutputMember> InitialMembers,
    ImmutableArray<OutputMember> FinalMembers,
    string? Failure,
    bool Joined,
    bool RetirementConfirmed,
    bool Success);
public sealed record OutputCleanupFailure(
    string Endpoint,
    string Detail,
    string Cause,
    bool CompletionObserved,
    bool WorkJoined,
    bool RetirementConfirmed);
