/*
 * Five kinds of collection a reorder can target; Pages is the default.
 */
using System.Collections.Immutable;

namespace NorreVio.Core.Application;

public enum ReorderCollectionKind
{
	Pages,
	PageSlots,
	IndependentSlots,
	Variants,
	Loop
}
