using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

/// <summary>
/// What an edit session is doing about durability, surfaced to the user and to route gating.
/// </summary>
/// <param name="ProfileId">Null while no target document is known yet.</param>
/// <param name="CurrentRevision">The in-memory edit count.</param>
/// <param name="PersistedRevision">The last revision known to be persisted.</param>
/// <param name="RunningRevision">The revision in flight, unbacked until its write returns <c>Committed</c>.</param>
/// <param name="PendingRevision">A coalesced revision waiting for the running write to settle.</param>
/// <param name="ErrorRevision">The revision whose settlement raised an error.</param>
/// <param name="Error">Error message, when there is one; null otherwise.</param>
/// <param name="State">What writes are currently allowed.</param>
/// <param name="LastOutcome">
/// Structured result of the most recent settled write, if the port reported one — null when
/// nothing has settled yet.
/// </param>
/// <param name="CleanupDetail">
/// Transient observation of the most recent cleanup failure, not persisted and never gating any
/// write. Null when there is nothing to report.
/// </param>
public sealed record Durability(
    Guid? ProfileId,
    long CurrentRevision,
    long PersistedRevision,
    long? RunningRevision,
    long? PendingRevision,
    long? ErrorRevision,
    string? Error,
    SaveState State,
    CommitOutcome? LastOutcome = null)
{
    public string? CleanupDetail { get; init; }
}
