/*
 * Enumerations naming the kinds of reviewed input assignment and every outcome a trigger can be
 * given.
 */
using System.Collections.Immutable;
using NorreVio.Core.Application;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public enum ReviewedAssignmentKind
{
	Position,
	PageNavigation,
	IndependentSlot,
	TacticalHold,
	TacticalNavigation,
	HideOverlay
}

public enum TriggerDisposition
{
	Admitted,
	Unbound,
	NoActiveContext,
	EmptyPosition,
	IgnoredWhilePlaying,
	UnsupportedOverlap,
	UnsupportedPolicy,
	TemporarilyReserved,
	InteractionDisabled,
	Command,
	OverlayNotPresented,
	RadialOpened,
	RadialUnavailable
}
