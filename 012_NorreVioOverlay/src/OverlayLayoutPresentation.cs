/*
 * Keeps presentation text for overlay layouts in a weak side table, so entries disappear with
 * their layout; lookups without an entry wrap the layout's raw limitation, or return null.
 */
using System.Runtime.CompilerServices;
using NorreVio.Core.Contracts;
namespace NorreVio.Overlay;

internal static class OverlayLayoutPresentation
{
    private static readonly ConditionalWeakTable<OverlayLayout, PresentationText> values = new();
    internal static OverlayLayout Attach(OverlayLayout layout, PresentationText? text)
    {
        // Attaching twice to one layout throws, since Add rejects duplicate keys.
        if (text is not null) values.Add(layout, text);
        return layout;
    }
    internal static PresentationText? For(OverlayLayout layout) => values.TryGetValue(layout, out var text) ? text : layout.Limitation is null ? null : PresentationText.Raw(layout.Limitation);
    internal static string? Limitation(OverlayLayout layout) => AppearancePatchDisplay.Render(For(layout));
}
