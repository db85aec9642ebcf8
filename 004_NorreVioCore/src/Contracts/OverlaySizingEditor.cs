/*
 * Immutable records describe an overlay sizing page as a titled list of slots, each carrying
 * binding and health data, plus profile choices.
 */
using System;
using System.Collections.Immutable;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

/// <summary>
/// Record equality compares Health through ImmutableArray's own equality, which checks the
/// underlying array reference, so two slots with equal contents in separate arrays are unequal.
/// </summary>
public sealed record OverlaySlot(
    Guid SlotId,
    string Label,
    int Position,
    string BindingDisplay,
    Binding BindingIdentity,
    ImmutableArray<AssetHealth> Health);

public sealed record OverlaySizingPage(string Title, ImmutableArray<OverlaySlot> Slots);

public sealed record OverlayProfileChoice(Guid ProfileId, string Name, bool CanActivate, string Reason);
