/*
 * Records describing a profile copy: whether a source is ready, progress counts, effective and
 * reserved names, and the result of a duplicate write. Readiness derives its status from a present
 * source, an empty diagnostics list and an assessment flag.
 */
namespace NorreVio.Core.Contracts;

using System.Collections.Immutable;
using NorreVio.Core.Domain;

public sealed record ProfileCopyReadiness(
    Guid ProfileId,
    ProfileDocument? Source,
    Durability SourceDurability,
    ImmutableArray<ProfileCopyDiagnostic> Diagnostics)
{
    public Profile6Document? Source6 { get; init; }
    public Profile7Document? Source7 { get; init; }
    public Profile8Document? Source8 { get; init; }

    public bool Assessed { get; init; }

    public long? SourceRevision => Source?.Revision;
    /// <summary>
    /// Testing IsDefault first keeps IsEmpty off an uninitialized array, where it would throw; such
    /// an array blocks the copy.
    /// </summary>
    public bool CanAssess => Source is not null && !Diagnostics.IsDefault && Diagnostics.IsEmpty;
    public bool Ready => Assessed && CanAssess;
    /// <summary>
    /// Blocked outranks pending: Assessed with one diagnostic gives Blocked, while no diagnostics
    /// and not Assessed gives ValidationPending.
    /// </summary>
    public ProfileCopyStatus Status => !CanAssess
        ? ProfileCopyStatus.Blocked
        : !Assessed ? ProfileCopyStatus.ValidationPending : ProfileCopyStatus.Ready;
}

public sealed record ProfileCopyProgress(string Stage, int CompletedAssets, int TotalAssets);

public sealed record ProfileCopyNames(
    ImmutableDictionary<Guid, string> EffectiveNames,
    ImmutableArray<string> ReservedNames);

public sealed record ProfileDuplicateWrite(
    CommitOutcome Outcome,
    ProfileDocument? Profile = null,
    string? Detail = null)
{
    public Guid? DestinationProfileId { get; init; }
    public Profile7Document? Profile7 { get; init; }
    public Profile8Document? Profile8 { get; init; }
    public Profile6Document? Profile6 { get; init; }

    /// <summary>
    /// Starts as Empty, not default, so a write built without diagnostics still has an enumerable
    /// array.
    /// </summary>
    public ImmutableArray<ProfileCopyDiagnostic> Diagnostics { get; init; } =
        ImmutableArray<ProfileCopyDiagnostic>.Empty;
}
