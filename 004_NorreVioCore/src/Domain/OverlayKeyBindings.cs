/*
 * Derives and compares held-key bindings for the Tactical overlay. Tactical returns the stored
 * pair, or else derives one from the Next Page chord. The other helpers group scan codes into
 * modifier categories, two codes per category. Either code of a category counts as the same held
 * key when checking conflicts and when listing the physical keys to watch.
 */
namespace NorreVio.Core.Domain;

public static class OverlayKeyBindings
{
    // When no Tactical override is recorded, the plain Next Page chord is
    // mirrored as a held modifier key plus its key.
    public static TacticalKeyBindings Tactical(ProfileDocument profile)
    {
        var stored = profile.TacticalKeys;
        if (stored is not null) return stored;
        var chord = profile.NextPageBinding;
        // A missing or ineligible chord yields a pair with both bindings null.
        if (chord is null || !Profile8Validation.EligiblePageChord(chord))
            return new TacticalKeyBindings(null, null);
        // Any Modifiers value other than these four single values, including None or a
        // combination, throws.
        var trigger = chord.Modifiers switch
        {
            Modifiers.Shift => 42,
            Modifiers.Control => 29,
            Modifiers.Alt => 56,
            Modifiers.Windows => 57435,
            _ => throw new InvalidOperationException(),
        };
        // For a Control chord on scan 49 this gives (29, None) then (49, None).
        return new TacticalKeyBindings(new Binding(trigger, Modifiers.None), new Binding(chord.ScanCode, Modifiers.None));
    }

    public static Modifiers Category(int scan) => scan switch
    {
        42 or 54 => Modifiers.Shift,
        29 or 57373 => Modifiers.Control,
        56 or 57400 => Modifiers.Alt,
        57435 or 57436 => Modifiers.Windows,
        _ => Modifiers.None,
    };
    /// <summary>
    /// The binding needs no modifiers and a key that is ordinary or one of the eight category scan
    /// codes.
    /// </summary>
    public static bool HeldKey(Binding key)
        => key.Modifiers == Modifiers.None && (Profile8Validation.OrdinaryKey(key) || Category(key.ScanCode) != Modifiers.None);
    public static bool SameHeldKey(Binding hold, Binding other)
    {
        var category = Category(hold.ScanCode);
        // A category key matches either code of its category, so 54 matches 42. Any other key
        // matches only by exact scan code.
        return category == Modifiers.None ? hold.ScanCode == other.ScanCode : category == Category(other.ScanCode);
    }
    public static bool ConflictsWithGlobal(Binding hold, Binding global)
        => global.Modifiers == Modifiers.None && SameHeldKey(hold, global);
    /// <summary>
    /// A category hold expands to both of its scan codes; any other hold is returned alone.
    /// </summary>
    public static IEnumerable<Binding> PhysicalHolds(Binding hold) => Category(hold.ScanCode) switch
    {
        Modifiers.Shift => [new(42, Modifiers.None), new(54, Modifiers.None)],
        Modifiers.Control => [new(29, Modifiers.None), new(57373, Modifiers.None)],
        Modifiers.Alt => [new(56, Modifiers.None), new(57400, Modifiers.None)],
        Modifiers.Windows => [new(57435, Modifiers.None), new(57436, Modifiers.None)],
        _ => [hold],
    };
}
