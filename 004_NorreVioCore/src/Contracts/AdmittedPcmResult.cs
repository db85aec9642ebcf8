/*
 * Describes a playback operation that has been admitted. It exposes its IDs, a task for its first
 * publication and one for its completion, and ways to authorize publication and to cancel.
 * AdmittedPcmResult gathers the outcome of one attempt, with any earlier attempts attached.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;

namespace NorreVio.Core.Contracts;

public interface IAdmittedPcmOperation
{
    Guid PlaybackId { get; }
    Guid OperationId { get; }
    Task<PcmFirstPublication> FirstPublication { get; }
    Task<PcmPlaybackCompletion> Completion { get; }

    PcmAuthorizationResult AuthorizePublication(
        ImmutableArray<IAdmittedPcmOperation> finalReplacePredecessors);

    /// <summary>
    /// This default accepts only an initialized, empty conditions array and then hands off to the
    /// one-argument overload. A default or non-empty array yields InvalidReplacementSet.
    /// </summary>
    PcmAuthorizationResult AuthorizePublication(
        ImmutableArray<IAdmittedPcmOperation> finalReplacePredecessors,
        ImmutableArray<PcmPublicationCondition> conditions) =>
        conditions.IsDefault || !conditions.IsEmpty
            ? PcmAuthorizationResult.InvalidReplacementSet
            : AuthorizePublication(finalReplacePredecessors);

    void Cancel();

    /// <summary>
    /// This calls Cancel and then awaits Completion. It succeeds only if completion was observed,
    /// managed work was joined, nothing is unresolved and no count overflowed. Otherwise the
    /// diagnostic is the reason followed by FirstCause.
    /// </summary>
    async Task<CleanupResult> CancelAsync(string reason)
    {
        Cancel();
        var cleanup = (await Completion.ConfigureAwait(false)).Cleanup;
        return cleanup is { CompletionObserved: true, ManagedWorkJoined: true, UnresolvedCount: 0, CountOverflowed: false }
            ? new CleanupResult(true, null)
            : new CleanupResult(false, $"{reason} {cleanup.FirstCause}");
    }
}

public sealed record CleanupResult(bool Success, string? Diagnostic);

public sealed record AdmittedPcmResult(
    PcmAdmission Admission,
    PcmAuthorizationResult? Authorization,
    PcmFirstPublication FirstPublication,
    PcmPlaybackCompletion Completion,
    PcmConsumption Consumption,
    string? Failure = null,
    string? CancellationFailure = null,
    StartActivation? Activation = null)
{
    /// <summary>
    /// This starts as an empty array rather than a default one, so it can be enumerated safely.
    /// </summary>
    public ImmutableArray<AdmittedPcmResult> PreviousAttempts { get; init; } =
        ImmutableArray<AdmittedPcmResult>.Empty;
}
