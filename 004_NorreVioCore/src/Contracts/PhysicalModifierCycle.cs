/*
 * Immutable record of one physical modifier key's scan code, category, cycle and down state.
 */
using System;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public sealed record PhysicalModifierCycle(
    int ScanCode,
    Modifiers Category,
    long Cycle,
    bool ObservedDown,
    Guid PhysicalStamp);
