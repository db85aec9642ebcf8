/*
 * Immutable records describe a profile's layout: pages hold slots, and each slot holds variants.
 * An independent slot sits outside any page and may carry a direct binding. A SlotTarget addresses
 * one slot by profile id, location and slot id.
 */
using System;
using System.Collections.Immutable;

namespace NorreVio.Core.Domain;

public sealed record VariantDocument(
    Guid        Id,
    string      Label,
    AssetReference Asset,
    VariantSettings Settings);

public sealed record SlotDocument(
    Guid                        Id,
    string                      Label,
    SelectionMode               Mode,
    GainSettings                Defaults,
    ImmutableArray<VariantDocument> Variants);

public sealed record PageDocument(
    Guid                    Id,
    string                  Name,
    ImmutableArray<SlotDocument> Slots);

/// <summary>
/// When DirectBinding is omitted it defaults to null.
/// </summary>
public sealed record IndependentSlotDocument(
    SlotDocument   Slot,
    Binding?       DirectBinding = null);

// ── SlotLocation ──────────────────────────────────────────────────────────────

/// <summary>
/// Locates a slot inside its profile.
/// A slot either lives in a named page or is independent.
/// </summary>
public abstract record SlotLocation;

public sealed record PageLocalLocation(Guid PageId) : SlotLocation;

/// <summary>
/// This has no members, so record value equality makes any two instances equal.
/// </summary>
public sealed record IndependentLocation() : SlotLocation;

// ── SlotTarget ────────────────────────────────────────────────────────────────

public sealed record SlotTarget(
    Guid         ProfileId,
    SlotLocation Location,
    Guid         SlotId);
