/*
 * Names the five operations an overlay host can be asked to perform.
 */
namespace NorreVio.Core.Contracts;

public enum OverlayHostOperation
{
    Show,
    Hide,
    OpenEditor,
    CloseEditor,
    Retire
}
