namespace NorreVio.Core.Contracts;

public enum RestorationEligibility
{
    NoIntent,
    Eligible,
    EligibleVersioned,
    EligibleVersioned7,
    ExactProfile6,
    ExactProfile7,
    ExactProfile8,
    IndependentOnly,
    AdoptionRequired,
    EmptyProfile,
    Unavailable,
    HostUnavailable,
    OverlayHostPending,
    SettingsPendingOrUncertain,
    UnknownOperatingMode,
    MissingRegisteredProfile,
    IneligibleEffectiveProfile,
    InvalidProfile,
    FormatMismatch,
    HashMismatch,
    StaleRevision,
    ExternalChange,
    RequiresMigration,
    MigrationUnresolved
}
