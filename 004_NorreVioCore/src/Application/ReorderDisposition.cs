/*
 * Sixteen reorder outcomes; SlotTransferResult.Accepted treats only NoChange, PendingValidation
 * and Applied, the first three members, as accepted.
 */
using System.Collections.Immutable;
using NorreVio.Core.Application;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public enum ReorderDisposition
{
	NoChange,
	PendingValidation,
	Applied,
	Stale,
	Refused,
	ReadOnly,
	Failed,
	ReResolutionRequired,
	UnsupportedObject,
	BlockingIssue,
	InvalidArgument,
	StateUnavailable,
	RevisionError,
	Recovered,
	IntegrityRejected,
	Contradiction
}
