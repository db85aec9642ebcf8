/*
 * Declares two plain enums with no behavior: four numeric workspace fields, and twelve outcome
 * values an authoring step can report.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public enum WorkspaceNumberField
{
	PitchSemitones,
	Speed,
	SlotGain,
	VariantGain
}

public enum WorkspaceAuthoringDisposition
{
	Applied,
	PendingValidation,
	WorkingInvalid,
	NoChange,
	Stale,
	ReadOnly,
	Refused,
	Failed,
	RequiresExplicitReset,
	NoEffectNoRevision,
	PendingCommit,
	OpenedMissing
}
