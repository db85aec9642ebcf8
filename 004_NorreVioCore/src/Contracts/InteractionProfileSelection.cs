/*
 * Defines immutable records that tie a page context and overlay host to an interaction intent
 * value.
 */
using NorreVio.Core.Application;

namespace NorreVio.Core.Contracts;

public sealed record InteractionAppearanceEntry(
    PageContextToken Page,
    OverlayHostToken Host,
    long InteractionIntent);

/// <summary>
/// Adds an application revision, which is 0 when a caller omits it.
/// </summary>
public sealed record InteractionProfileSelection(
    PageContextToken Page,
    OverlayHostToken Host,
    long InteractionIntent,
    long ApplicationRevision = 0);
