namespace NorreVio.Core.Contracts;

public enum Profile7MigrationStatus
{
    Current,
    Migrated,
    MigrationRequired,
    Missing,
    Unavailable,
    TemporarilyUnavailable,
    Cancelled,
    Invalid,
    Corrupt,
    Unsupported,
    UnsupportedVersion,
    SourceInvalid,
    SourceStale,
    ConflictingSource,
    Conflicted,
    OwnershipChanged,
    TargetRejected,
    TargetFilesystemUnsupported,
    AmbiguousRejected,
    StorageError,
    PersistenceFailed,
    BackupFailed,
    RecoveryRequired,
    RecoveryPending,
    BlockedConflict,
    BlockedUnresolved,
    BlockedNewerVersion,
    BlockedMigratableCorpus,
    BlockedInvalidLineage
}
