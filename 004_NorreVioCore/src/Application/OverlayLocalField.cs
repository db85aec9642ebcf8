namespace NorreVio.Core.Application;

/// <summary>The one machine-local Overlay preference a <see cref="ApplicationSession.SetOverlayLocal(NorreVio.Core.Domain.OverlayLocalPreferences, OverlayLocalField)"/> call changes.</summary>
public enum OverlayLocalField
{
    PreferredMonitor,
    TopmostStrategy
}
