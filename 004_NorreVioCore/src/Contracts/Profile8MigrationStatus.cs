namespace NorreVio.Core.Contracts;

public enum Profile8MigrationStatus
{
    Current,
    Verified,
    VerifiedCurrent,
    Migrated,
    TemporarilyUnavailable,
    InvalidSource,
    UnsupportedVersion,
    Ambiguous,
    Conflicted,
    StorageError,
    PersistenceFailed,
    BackupFailed,
    MigrationFailed,
    BlockedConflict,
    BlockedCorrupt,
    BlockedUnresolved,
    BlockedNewerVersion,
    BlockedMigratableCorpus,
    BlockedInvalidLineage
}
