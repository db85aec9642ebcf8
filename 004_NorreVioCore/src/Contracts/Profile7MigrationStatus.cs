/*
 * Names seventeen Profile7 migration outcomes from Current to BlockedNewerVersion; Current is
 * zero, so an unset status reads as Current.
 */
namespace NorreVio.Core.Contracts;

public enum Profile7MigrationStatus
{
    Current,
    Migrated,
    MigrationRequired,
    Unavailable,
    Cancelled,
    Corrupt,
    Unsupported,
    SourceInvalid,
    ConflictingSource,
    Conflicted,
    OwnershipChanged,
    TargetRejected,
    AmbiguousRejected,
    RecoveryRequired,
    RecoveryPending,
    BlockedConflict,
    BlockedNewerVersion,
}
