/*
 * Record reporting one slot transfer: its disposition and reason, the intent, source and
 * destination member ids, resulting state and durability.
 */
using System;
using System.Collections.Immutable;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed record SlotTransferResult(
	Guid OperationId,
	ReorderDisposition Disposition,
	string Reason,
	SlotTransferIntent Intent,
	ImmutableArray<Guid> SourceMembers,
	ImmutableArray<Guid> DestinationMembers,
	ProfileApplicationState State,
	ReorderDurability Durability)
{
	/// <summary>
	/// Recovered and every disposition other than these three yield false.
	/// </summary>
	public bool Accepted => Disposition is
		ReorderDisposition.NoChange or
		ReorderDisposition.PendingValidation or
		ReorderDisposition.Applied;
}
