/*
 * Immutable records carrying profile publication results, automatic portability recovery progress
 * and reviewed assignments; each compares by value.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed record ProfileBehaviorPublication(
    Guid ProfileId,
    ProfileBehavior Working,
    ProfileBehavior Effective,
    ProfileBehavior Durable,
    Profile8Diagnostic WorkingDiagnostic,
    TacticalMouseConfiguration Configuration,
    ProfilePublicationState Validation,
    Durability Save)
{
    /// <summary>
    /// Set by initializer, not constructor, so Deconstruct omits it while record equality still
    /// includes it.
    /// </summary>
    public TacticalMouseConfiguration? WorkingConfiguration { get; init; }
}

public sealed record AutomaticPortabilityObservation(PortabilityRecoveryEntry Entry,
    PortabilityRecoveryResult Result, DocumentWrite Evidence);

/// <summary>
/// ImmutableArray compares by underlying array, so states with equal contents in separate arrays
/// are unequal.
/// </summary>
public sealed record AutomaticPortabilityRecoveryState(bool Running,
    ImmutableArray<AutomaticPortabilityObservation> Operations,
    ImmutableArray<string> Diagnostics);

public sealed record ReviewedAssignment(Guid ProfileId, string ProfileName,
    ReviewedAssignmentKind Kind, int? Position, Guid? SlotId, Binding? Binding)
{
    public string? TargetLabel { get; init; }
}
