/*
 * Three public enums name catalog filters, studio destinations and a profile's activity state.
 */
namespace NorreVio.Desktop.Studio;

public enum StudioCatalogFilter
{
    All,
    Owned,
    Community
}

public enum StudioDestination
{
    Profiles,
    Microphones,
    Settings,
    Community
}

public enum StudioProfileState
{
    Inactive,
    Editing,
    Gameplay
}
