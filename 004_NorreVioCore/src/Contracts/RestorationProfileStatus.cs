namespace NorreVio.Core.Contracts;

public enum RestorationProfileStatus
{
    Current,
    CurrentApplication,
    Profile6Current,
    Loaded,
    Missing,
    MissingProfile,
    MissingRegistration,
    Unavailable,
    VanishedBeforeCommit,
    Cancelled,
    Invalid,
    InvalidProfile,
    Corrupt,
    Unsupported,
    Unrecoverable,
    Blocked,
    Ambiguous,
    Inconclusive,
    Conflict,
    ExternalChange,
    RequiresMigration,
    NeedsMigration,
    LegacyRequiresMigration,
    MigrationPending,
    MigrationUnresolved
}
