/*
 * Names profile operating modes; an unset mode reads as Unknown.
 */
namespace NorreVio.Core.Domain;

public enum ProfileOperatingMode
{
    Unknown,
    Interaction,
    Gameplay,
    Administration,
    InactiveEditing,
    NorreVioOpeningProfileEntering
}
