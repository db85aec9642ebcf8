/*
 * Applies immutable edits to one page: TryChangePage finds the page's document in the working or
 * effective map, transforms the matching page and stores the result only if it differs; TryAdd and
 * TryRemoveVariant supply transforms on the working map.
 */
using System.Collections.Immutable;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    private bool TryChangePage(Guid pageId, bool active, Func<PageDocument, PageDocument> change)
    {
        var document = (active ? profiles : effectiveProfiles).GetValueOrDefault(pageId);
        if (document is null) return false;
        var page = document.Pages.FirstOrDefault(p => p.Id == pageId);
        if (page is null) return false;
        var changed = change(page);
        // An equal result means nothing changed, so nothing is replaced and the caller gets false.
        if (changed == page) return false;
        ReplacePageDocument(pageId, changed);
        return true;
    }

    private bool TryAdd(Guid pageId, SlotDocument slot)
        => TryChangePage(pageId, true, page => page with { Slots = page.Slots.Add(slot) });

    private bool TryRemoveVariant(Guid pageId, Guid variantId)
        => TryChangePage(pageId, true, page => page with
        {
            Slots = page.Slots.Select(s => s.Variants.Any(v => v.Id == variantId) ? s with
            { Variants = s.Variants.RemoveAt(ArraySearch.FindIndex(s.Variants, v => v.Id == variantId)) } : s)
                .ToImmutableArray()
        });
}
