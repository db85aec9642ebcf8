/*
 * Defines a profile as an immutable record of pages, bindings, independent slots and settings,
 * plus helpers that locate its slots. EnumerateSlots yields page slots tagged with their page,
 * then independent slots; FindSlot checks the profile id before searching by location kind, and
 * ResolveSlot turns its null into an exception.
 */
using System.Collections.Immutable;

namespace NorreVio.Core.Domain;

public sealed record ProfileDocument(
    Guid Id,
    long Revision,
    string Name,
    ImmutableArray<PageDocument> Pages,
    ImmutableDictionary<int, Binding> PositionBindings,
    Binding? NextPageBinding = null,
    PlaybackPolicy Policy = PlaybackPolicy.IgnoreWhilePlaying)
{
    public ProfileProcessing Processing { get; init; } = new(0, 1);
    public ImmutableArray<IndependentSlotDocument> IndependentSlots { get; init; } = [];
    public TacticalKeyBindings TacticalKeys { get; init; } = default!;
    public Binding? HideOverlayBinding { get; init; }
}

public static class SlotOwnership
{
    public static IEnumerable<(SlotLocation Location, SlotDocument Slot)> EnumerateSlots(this ProfileDocument profile)
    {
        // Page-local slots come first, in page then slot order, before any independent slot.
        foreach (var page in profile.Pages) foreach (var slot in page.Slots) yield return (new PageLocalLocation(page.Id), slot);
        foreach (var item in profile.IndependentSlots) yield return (new IndependentLocation(), item.Slot);
    }

    public static SlotDocument? FindSlot(ProfileDocument profile, SlotTarget target)
    {
        // A matching slot id under another profile still gives null.
        if (profile.Id != target.ProfileId) return null;
        // A missing page gives null through the null-conditional access, and an unrecognised
        // location kind also gives null.
        return target.Location switch
        {
            PageLocalLocation p => profile.Pages.FirstOrDefault(page => page.Id == p.PageId)?.Slots.FirstOrDefault(s => s.Id == target.SlotId),
            IndependentLocation => profile.IndependentSlots.FirstOrDefault(s => s.Slot.Id == target.SlotId)?.Slot,
            _ => null
        };
    }

    public static SlotDocument ResolveSlot(ProfileDocument profile, SlotTarget target) =>
        FindSlot(profile, target) ?? throw new ArgumentException("Slot is not a member of the specified Profile and owner.", nameof(target));
}
