/*
 * Names radial session phases; Inactive is the zero and default phase.
 */
namespace NorreVio.Core.Contracts;

public enum RadialSessionPhase
{
    Inactive,
    Opening,
    Selecting,
    SelectionReleased,
    Releasing,
    Cancelled
}
