using NorreVio.Core.Domain;

namespace NorreVio.Desktop;

/// <summary>
/// The current Editor selection: the Profile, the selected Page, and the selected
/// Slot. <see cref="Location"/> disambiguates a Slot's owner; when <see langword="null"/>
/// it defaults to the selected <see cref="Page"/>.
/// </summary>
public sealed record EditorTarget(
    Guid Profile,
    Guid? Page = null,
    Guid? Slot = null,
    Guid? Variant = null)
{
    public SlotLocation? Location { get; init; }

    /// <summary>
    /// Resolves the addressed Slot. Throws <see cref="InvalidOperationException"/>
    /// when no Slot is selected.
    /// </summary>
    public SlotTarget RequireSlot()
    {
        var location = Location ??
            (Page is { } page
                ? new PageLocalLocation(page)
                : throw new InvalidOperationException("No Slot owner selected."));
        return new SlotTarget(
            Profile,
            location,
            Slot ?? throw new InvalidOperationException("No Slot selected."));
    }
}
