/*
 * Result records and the configuration contract for microphone endpoints: callers read a snapshot,
 * listen for Changed, run reviewed actions on exact targets, switch use and sample. Batch and
 * sample results wrap per-endpoint member results, and structural details travel as an optional
 * property.
 */
using System.Collections.Immutable;

namespace NorreVio.Core.Contracts;

public sealed record MicrophoneMemberResult(
    string Endpoint,
    string Operation,
    string Outcome,
    string Reason,
    bool IntegrationSucceeded = false,
    bool? UseActivated = null)
{
    /// <summary>
    /// Set only through an object initializer, so it stays null unless the producer supplies it.
    /// </summary>
    public MicrophoneStructuralResult? Structural { get; init; }
    public bool SampleHasNoConsumer { get; init; }
}

public sealed record MicrophoneStructuralResult(
    MicrophoneAction Action,
    string? ReviewId,
    string? OperationId,
    long BeforeRevision,
    string? BeforeRun,
    string? BeforeGeneration,
    bool DirectEffect,
    bool Usable);

public sealed record MicrophoneBatchResult(IReadOnlyList<MicrophoneMemberResult> Members);

public sealed record MicrophoneUseResult(
    string Endpoint,
    bool RequestedUse,
    bool Succeeded,
    string Reason);

public sealed record MicrophoneSampleResult(IReadOnlyList<MicrophoneMemberResult> Members, string Summary);

public interface IMicrophoneConfiguration
{
    IReadOnlyList<MicrophoneEndpoint> Snapshot();
    event Action Changed;
    /// <summary>
    /// The default completes at once and does nothing, so implementations without refresh support
    /// still satisfy callers that await it.
    /// </summary>
    Task RefreshAsync(IReadOnlyList<string> endpoints, CancellationToken cancellation = default)
    {
        return Task.CompletedTask;
    }
    Task<MicrophoneBatchResult> ExecuteAsync(
        MicrophoneAction action,
        IReadOnlyList<string> exactTargets,
        Func<MicrophoneReview, CancellationToken, Task<MicrophoneReviewConsent>> review,
        CancellationToken cancellation = default);
    /// <summary>
    /// The default throws NotSupportedException, so callers must handle that unless the
    /// implementation overrides it.
    /// </summary>
    Task<MicrophoneMemberResult> RecoverAsync(string endpoint, bool authorizeReenable, bool authorizeResourceRetirement, Func<MicrophoneReview, CancellationToken, Task<MicrophoneReviewConsent>> review, CancellationToken cancellation = default)
    {
        throw new NotSupportedException("Recovery execution is not provided by this composition.");
    }
    Task<MicrophoneUseResult> SetUseAsync(string endpoint, bool use, CancellationToken cancellation = default);
    Task<MicrophoneSampleResult> TrySampleAsync(CancellationToken cancellation = default);
    string RecoveryDetails(string endpoint);
}
