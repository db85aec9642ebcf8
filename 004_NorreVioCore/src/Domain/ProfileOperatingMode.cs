namespace NorreVio.Core.Domain;

public enum ProfileOperatingMode
{
    Unknown,
    Play,
    Work,
    Interaction,
    Gameplay,
    Authoring,
    Configuring,
    Administration,
    InactiveEditing,
    HotkeyInput,
    VoiceCommand,
    Compatibility6,
    Manual6,
    StandardLegacy,
    RestorationOnly,
    ReadOnlyInspection,
    NorreVioOpeningProfileEntering
}
