/*
 * Declares six workspace binding fields and five confirmation outcomes; neither sets explicit
 * values, so reordering members changes their underlying numbers.
 */
using System.Collections.Immutable;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public enum WorkspaceBindingField
{
	Position,
	PageNavigation,
	IndependentSlot,
	TacticalHold,
	TacticalNavigation,
	HideOverlay
}

public enum BindingConfirmation
{
	Applied,
	Cancelled,
	RefreshRequired,
	AlreadyResolved,
	Failed
}
