/*
 * Sets overlay visibility: AlwaysVisible, the default, or OnDemand.
 */
namespace NorreVio.Core.Domain;

public enum OverlayVisibility
{
    AlwaysVisible,
    OnDemand
}
