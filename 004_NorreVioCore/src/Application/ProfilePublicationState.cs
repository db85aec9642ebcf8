/*
 * Snapshot of a profile's publication: working revision, optional effective revision, validation
 * status and optional error texts.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;

namespace NorreVio.Core.Application;

public sealed record ProfilePublicationState(
    long WorkingRevision,
    long? EffectiveRevision,
    ProfileValidationStatus Validation,
    string? Detail = null,
    string? PublishedValidationError = null)
{
    /// <summary>
    /// Starts as Empty rather than default(ImmutableArray), so Length and enumeration work when no
    /// issues are set.
    /// </summary>
    public ImmutableArray<LocatedAuthoringIssue> Issues { get; init; } = ImmutableArray<LocatedAuthoringIssue>.Empty;
    public EffectiveAudioValidation? AudioValidation { get; init; }
    public AuthoringField? InvalidField { get; init; }
}
