/*
 * Declares an internal validity result for an effective profile and a public profile-transition
 * claim record.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

/// <summary>
/// Detail defaults to null, so a result can be built from Valid alone.
/// </summary>
internal sealed record EffectiveProfileValidation(bool Valid, string? Detail = null);

public sealed record ProfileTransitionClaim(
    long IntentSequence,
    Guid OperationId,
    ProfileTransitionReason Reason,
    Guid? TargetProfileId,
    long ContextGeneration);
