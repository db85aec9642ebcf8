/*
 * Immutable records describe a microphone review: one member per endpoint with its planned change,
 * the review with its members, the endpoints it leaves alone and its gating flags, and the consent
 * answers given for it.
 */
namespace NorreVio.Core.Contracts;

public sealed record MicrophoneReviewMember(
    string Endpoint,
    string Name,
    string Operation,
    string Kind,
    string Change,
    string Preservation,
    string Resources,
    string Activation,
    string Restoration,
    string Displacement,
    string RecoveryConsequence,
    bool RequiresPrivilege)
{
    /// <summary>
    /// Starts as an empty list, so readers need not null-check unless an initializer sets null.
    /// </summary>
    public IReadOnlyList<MicrophoneDisplacedProvider> DisplacedProviders { get; init; } = [];
}

public sealed record MicrophoneReview(
    string Id,
    IReadOnlyList<MicrophoneReviewMember> Members,
    IReadOnlyList<string> UnchangedEndpoints)
{
    /// <summary>
    /// Computed on each read; a case-sensitive match on Kind "Replace" in any member makes it true,
    /// and no members gives false.
    /// </summary>
    public bool RequiresDisplacementConsent => Members.Any(m => m.Kind == "Replace");
    public IReadOnlyList<string> SelectedEndpoints { get; init; } = [];
    public IReadOnlyList<MicrophoneMemberResult> NonExecutingMembers { get; init; } = [];
    public bool RequiresReenableConsent { get; init; }
    public bool RequiresResourceRetirementConsent { get; init; }
    public string? ExecutionBlockedReason { get; init; }
    public MicrophoneReviewStage Stage { get; init; }
    public long? EndpointRevision { get; init; }
    public string? RecoveryOperation { get; init; }
}

/// <summary>
/// Only Accepted must be passed; the other answers default to false.
/// </summary>
public sealed record MicrophoneReviewConsent(
    bool Accepted,
    bool DisplacementAccepted = false,
    bool ReenableAccepted = false,
    bool ResourceRetirementAccepted = false);
