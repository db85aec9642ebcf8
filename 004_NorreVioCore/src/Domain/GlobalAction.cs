/*
 * Names the six global actions, from PushToTalk to PasteAssets.
 */
namespace NorreVio.Core.Domain;

public enum GlobalAction
{
    PushToTalk,
    StopPlayback,
    ToggleInteraction,
    ToggleActiveProfile,
    PasteProfiles,
    PasteAssets
}
