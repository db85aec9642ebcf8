/*
 * Names Profile8 migration outcomes; Current is zero, and six Blocked members close the list.
 */
namespace NorreVio.Core.Contracts;

public enum Profile8MigrationStatus
{
    Current,
    Migrated,
    InvalidSource,
    Ambiguous,
    Conflicted,
    StorageError,
    MigrationFailed,
    BlockedConflict,
    BlockedCorrupt,
    BlockedUnresolved,
    BlockedNewerVersion,
    BlockedMigratableCorpus,
    BlockedInvalidLineage
}
