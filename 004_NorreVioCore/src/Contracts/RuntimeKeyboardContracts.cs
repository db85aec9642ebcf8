/*
 * Immutable results for key operations, including the requested count, inserted count and error
 * code from a native key call, and a value pair for PTT demand.
 */
namespace NorreVio.Core.Contracts;

public sealed record NativeKeyResult(
    uint Requested,
    uint Inserted,
    int Error);

/// <summary>
/// Unless set, a result defaults to simulated satisfaction, not physically held, with an empty
/// stamp.
/// </summary>
public sealed record KeyOperationResult(
    bool Success,
    bool OwnedDown,
    bool PhysicalHeld = false,
    string? Error = null,
    KeySatisfaction Satisfaction = KeySatisfaction.Simulated,
    NativeKeyResult? Native = null,
    Guid PhysicalStamp = default,
    long PhysicalReleaseSequence = 0)
{
    public bool WindowsBootstrap { get; init; }
    public long WindowsRevision { get; init; }
}

public readonly record struct PttDemandAuthority(
    bool Required,
    bool PreserveExisting = false);
