/*
 * Names restoration eligibility results: NoIntent as the default, exact matches for profiles 6, 7
 * and 8, then further named cases through MigrationUnresolved.
 */
namespace NorreVio.Core.Contracts;

public enum RestorationEligibility
{
    NoIntent,
    ExactProfile6,
    ExactProfile7,
    ExactProfile8,
    IndependentOnly,
    AdoptionRequired,
    EmptyProfile,
    Unavailable,
    HostUnavailable,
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
