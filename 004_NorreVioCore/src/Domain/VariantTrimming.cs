/*
 * Helpers over the variants of a profile: HasTrims reports whether any slot enumerated by
 * SlotOwnership has a trimmed variant, and Map applies an edit to every variant in pages and
 * independent slots.
 */
using System;
using System.Collections.Immutable;
using System.Linq;

namespace NorreVio.Core.Domain
{
	public static class VariantTrimming
	{
		public static bool HasTrims(ProfileDocument profile)=>SlotOwnership.EnumerateSlots(profile).Any(s=>s.Item2.Variants.Any(v=>v.Settings.Trim is not null));
		/// <summary>
		/// Built from record with-copies and new immutable arrays, so the input profile instance
		/// stays unmodified and only the variants change.
		/// </summary>
		public static ProfileDocument Map(ProfileDocument profile,Func<VariantDocument,VariantDocument> edit)
		{
			IndependentSlotDocument edit_i(IndependentSlotDocument i)=>i with{Slot=edit_s(i.Slot)};
			SlotDocument edit_s(SlotDocument s)=>s with{Variants=s.Variants.Select(edit).ToImmutableArray()};
			PageDocument edit_p(PageDocument p)=>p with{Slots=p.Slots.Select(edit_s).ToImmutableArray()};
			return profile with{Pages=profile.Pages.Select(edit_p).ToImmutableArray(),IndependentSlots=profile.IndependentSlots.Select(edit_i).ToImmutableArray()};
		}
	}
}
