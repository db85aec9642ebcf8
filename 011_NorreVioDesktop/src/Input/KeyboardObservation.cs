using System.Collections.Immutable;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Input;

/// One key event as the observer saw it: the normalized key, its direction, whether it is a
/// modifier, the press cycle of that key and the observer epoch it was taken in.
public sealed record KeyboardObservation(NormalizedInput Input, bool Down, bool Modifier, long Cycle, long Epoch)
{
    /// The event's Windows time (KBDLLHOOKSTRUCT.time).
    public uint NativeTime { get; init; }

    /// The application input context current when the event was taken.
    public InputContextToken? Context { get; init; }

    /// The modifier keys held at the event, each with its press cycle.
    public ImmutableArray<PhysicalModifierCycle> Modifiers { get; init; } = [];

    /// A command the application admitted already in the hook callback; delivery completes it.
    public KeyboardCommandAdmission? AdmittedCommand { get; init; }

    /// Open for a key press the observer may still hold back; acknowledging it marks the press consumed.
    public ConsumptionReceipt? ConsumptionReceipt { get; init; }

    public RadialKeyObservation ToApplication() =>
        new(Input, Down, Modifier, Cycle, Epoch, NativeTime, Context!, Modifiers);
}

/// The answer for one observed press: consumed by NorreVio (its repeats are then kept from the
/// foreground program) or not. Closed when the key is released.
public sealed class ConsumptionReceipt
{
    private int state;

    public bool IsOpen => Volatile.Read(ref state) == 0;
    public bool Consumed => Volatile.Read(ref state) == 1;

    public void AcknowledgeConsumed() => Interlocked.CompareExchange(ref state, 1, 0);

    internal void Close() => Interlocked.CompareExchange(ref state, 2, 0);
}
