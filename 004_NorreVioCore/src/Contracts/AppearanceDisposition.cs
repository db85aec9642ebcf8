/*
 * Eleven appearance edit outcomes; staleness is split three ways, by context, base and sequence.
 */
using System.Collections.Immutable;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public enum AppearanceDisposition
{
	Accepted,
	NoChange,
	Ineligible,
	StaleContext,
	StaleBase,
	StaleSequence,
	Conflict,
	Invalid,
	Cancelled,
	RevisionExhausted,
	RetirementPending
}
