/*
 * Defines the data a playback engine shares with its callers: per-connection and shutdown
 * diagnostics, an operation handle, a clock abstraction, and lease and publication records.
 * EnginePlaybackOperation holds no logic of its own. It forwards authorization, cancellation and
 * diagnostic requests to the engine it was built with, and that engine completes its two task
 * sources.
 */
using System.Collections.Immutable;

namespace V40;

public sealed record EnginePlaybackConnectionDiagnostic(
    Guid Instance,
    Guid Session,
    Guid Consumer,
    ulong Epoch,
    bool RetirementRequested,
    bool Detached,
    string Cause);

public sealed record EnginePlaybackShutdown(
    bool ManagedWorkJoined,
    EnginePlaybackRetirement NativeRetirement,
    ulong UnresolvedCount)
{
    /// <summary>
    /// The collection expression yields an empty array rather than a default ImmutableArray, so
    /// readers can enumerate Connections even when no initializer sets it.
    /// </summary>
    public ImmutableArray<EnginePlaybackConnectionDiagnostic> Connections { get; init; } = [];
}

public sealed class EnginePlaybackOperation
{
    internal readonly NorreVioEngine Engine;
    /// <summary>
    /// Asynchronous continuations stop awaiting code from running inline on whichever thread
    /// completes First or Last.
    /// </summary>
    internal readonly TaskCompletionSource<FirstPublicationResult> First = new(TaskCreationOptions.RunContinuationsAsynchronously);
    internal readonly TaskCompletionSource<LogicalPlaybackResult> Last = new(TaskCreationOptions.RunContinuationsAsynchronously);
    internal EnginePlaybackDiagnostic Diagnostic;
    internal ImmutableArray<Guid> FenceRoots = ImmutableArray<Guid>.Empty;
    public Guid OperationId { get; } = Guid.NewGuid();
    public Guid PlaybackId { get; }
    public Task<FirstPublicationResult> FirstPublication => First.Task;
    public Task<LogicalPlaybackResult> Completion => Last.Task;
    internal EnginePlaybackOperation(NorreVioEngine engine, Guid playback)
    {
        Engine = engine; PlaybackId = playback;
        // Until it is replaced, the diagnostic carries only this operation's id, with empty
        // contribution, exclusion and id lists.
        Diagnostic = new EnginePlaybackDiagnostic(OperationId, ImmutableArray<EnginePlaybackContribution>.Empty, ImmutableArray<EnginePlaybackExclusion>.Empty, ImmutableArray<Guid>.Empty);
    }
    public AuthorizationResult AuthorizePublication(ImmutableArray<EnginePlaybackOperation> finalReplacePredecessors)
        => Engine.AuthorizeManaged(this, finalReplacePredecessors);
    public AuthorizationResult AuthorizePublication(
        ImmutableArray<EnginePlaybackOperation> finalReplacePredecessors,
        ImmutableArray<EnginePlaybackPublicationCondition> publicationConditions)
        => Engine.AuthorizeManaged(
            this,
            finalReplacePredecessors,
            publicationConditions);
    public void Cancel() => Engine.CancelManaged(this, EndReason.CallerCancelled);
    public EnginePlaybackDiagnostic GetDiagnostic() => Engine.ManagedDiagnostic(this);
}
internal interface IManagedPlaybackClock
{
    long Tick { get; }
    long Frequency { get; }
    /// <summary>
    /// The evidence values fall back to Tick and Frequency unless an implementation overrides them.
    /// </summary>
    long EvidenceTick => Tick;
    long EvidenceFrequency => Frequency;
    IDisposable Subscribe(Action pulse);
}
internal readonly record struct ManagedLease(Guid Operation, Guid Instance, Guid Session, Guid Consumer, ulong Epoch, int Slot, long Wire);
internal sealed record ManagedPublication(
    ManagedLease Lease,
    PublicationEffect Effect,
    long Qpc,
    string? Cause = null,
    long QpcFrequency = 0);
