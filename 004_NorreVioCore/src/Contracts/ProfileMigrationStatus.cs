namespace NorreVio.Core.Contracts;

public enum ProfileMigrationStatus
{
    Completed,
    Applied,
    AlreadyCurrent,
    Valid,
    Missing,
    Unavailable,
    Retryable,
    Cancelled,
    Failed,
    WriteUncertain,
    Conflicted,
    OwnershipConflict,
    InvalidProfile,
    UnsupportedVersion,
    ExactIdentityMissing,
    PreservationOnlyDamaged,
    BlockedConflict,
    BlockedUnresolved,
    BlockedNewerVersion,
    BlockedMigratableCorpus,
    BlockedInvalidLineage
}
