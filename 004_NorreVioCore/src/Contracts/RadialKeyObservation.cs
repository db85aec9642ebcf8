/*
 * Immutable key-event record combining normalized input, down and modifier flags, cycle, epoch,
 * native time, context and physical modifier cycles.
 */
using System.Collections.Immutable;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public sealed record RadialKeyObservation(
    NormalizedInput Input,
    bool Down,
    bool Modifier,
    long Cycle,
    long Epoch,
    uint NativeTime,
    InputContextToken Context,
    ImmutableArray<PhysicalModifierCycle> Modifiers);
