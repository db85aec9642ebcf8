namespace NorreVio.Core.Application;

using System.Collections.Immutable;
using NorreVio.Core.Contracts;

/// <summary>
/// The result of the graceful-shutdown completion-or-disposal barrier. Saved
/// reports whether every document reached durable Ok; non-Ok durabilities and
/// the operation errors of audio requests that did not complete cleanly are
/// carried deterministically in input order.
/// </summary>
public sealed record ShutdownResult(
    bool Saved,
    ImmutableArray<Durability> Documents,
    ImmutableArray<string> OperationErrors)
{
    /// <summary>
    /// Per-tick extend-and-disable results from the bounded output-retirement
    /// grace: the barrier waits up to its bound only while a retiring tone is
    /// still audibly active at the backend, then disposes. Empty whenever no
    /// pre-audio operation was admitted.
    /// </summary>
    public ImmutableArray<string> OutputRetirementErrors { get; init; } = [];
    public string? PttRetirementError { get; init; }
}
