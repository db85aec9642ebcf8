/*
 * Names tactical mouse configuration results: eligible, preference off, invalid profile, binding
 * conflict, or one of four dormant reasons.
 */
namespace NorreVio.Core.Domain;

public enum TacticalMouseConfigurationStatus
{
    ConfigurationEligible,
    PreferenceOff,
    InvalidProfile,
    BindingConflict,
    DormantStyle,
    DormantVisibility,
    DormantNoPages,
    DormantNoPageBinding,
}
