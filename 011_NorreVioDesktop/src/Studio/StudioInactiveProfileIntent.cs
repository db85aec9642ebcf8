namespace NorreVio.Desktop.Studio;

/// <summary>
/// A snapshot of a remembered inactive Profile, stamped with the navigation
/// instance that supplied it and its effective revision, if any.
/// </summary>
public sealed record StudioInactiveProfileIntent(
    Guid ProfileId,
    long Navigation,
    string Name,
    long? EffectiveRevision);
