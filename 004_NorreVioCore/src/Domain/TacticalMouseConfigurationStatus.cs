namespace NorreVio.Core.Domain;

public enum TacticalMouseConfigurationStatus
{
    ConfigurationEligible,
    Verified,
    PreferenceOff,
    Disabled,
    DefaultMapping,
    InvalidProfile,
    BindingConflict,
    KeyConflict,
    IncompleteKeys,
    MissingPageSize,
    DormantStyle,
    DormantVisibility,
    DormantNoPages,
    DormantNoPageBinding,
    UnsupportedStyle,
    UnsupportedVisibility
}
