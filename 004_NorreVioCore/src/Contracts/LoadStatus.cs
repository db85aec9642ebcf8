/*
 * Names load outcomes, from NotLoaded through many failure and pending states; NotLoaded is the
 * zero value, so an unset status reads as not loaded.
 */
namespace NorreVio.Core.Contracts;

public enum LoadStatus
{
    NotLoaded,
    Loaded,
    Current,
    Readable,
    Missing,
    AbsentOrIncomplete,
    AbsentSafeDefaults,
    Unavailable,
    UnavailableStorage,
    UnavailableConflict,
    Locked,
    Closed,
    Cancelled,
    Conflict,
    Failed,
    StorageFailure,
    PersistenceFailed,
    ValidationFailed,
    InvalidConfiguration,
    Invalid,
    Malformed,
    Corrupt,
    CorruptData,
    Incompatible,
    Unsupported,
    UnsupportedVersion,
    ProfileIdentityMismatch,
    MigrationPending,
    CommittedCleanupPendingOrRepair
}
