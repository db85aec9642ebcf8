/*
 * Carries a reorder's outcome: its disposition and reason, the requested and effective member
 * orders, the resulting profile state and durability, plus a derived acceptance flag.
 */
using System;
using System.Collections.Immutable;

namespace NorreVio.Core.Application;

/// <summary>Outcome of an atomic reorder, preserving the destination insertion intent.</summary>
public sealed record ReorderResult(
    Guid OperationId,
    ReorderDisposition Disposition,
    string Reason,
    ReorderCollection Collection,
    ImmutableArray<Guid> OrderedMembers,
    ImmutableArray<Guid> EffectiveOrder,
    ProfileApplicationState State,
    ReorderDurability Durability)
{
    /// <summary>
    /// Applied, NoChange and Recovered count as accepted, so an unchanged order still reports
    /// success; any other disposition yields false.
    /// </summary>
    public bool Accepted => Disposition is ReorderDisposition.Applied or ReorderDisposition.NoChange or ReorderDisposition.Recovered;
}
