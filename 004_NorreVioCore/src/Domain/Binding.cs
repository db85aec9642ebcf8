/*
 * Key bindings as a scan code plus modifiers, defaulting to none.
 */
namespace NorreVio.Core.Domain;

public sealed record Binding(int ScanCode, Modifiers Modifiers = Modifiers.None);

public sealed record TacticalKeyBindings(Binding Hold, Binding Navigation);
