/*
 * Names list orientations; Vertical is the zero and default value.
 */
namespace NorreVio.Core.Domain;

public enum ListOrientation
{
    Vertical,
    Horizontal
}
