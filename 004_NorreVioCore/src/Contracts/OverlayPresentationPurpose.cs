/*
 * Names why an overlay is presented; OrdinaryOnDemand is the default value.
 */
namespace NorreVio.Core.Contracts;

public enum OverlayPresentationPurpose
{
    OrdinaryOnDemand,
    ExplicitVisibility,
    AppearanceEditor,
    ContextRetirement
}
