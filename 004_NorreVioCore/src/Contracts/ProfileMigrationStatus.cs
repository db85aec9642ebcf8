/*
 * Names migration outcomes; Applied is the zero member, so a default value reads as Applied.
 */
namespace NorreVio.Core.Contracts;

public enum ProfileMigrationStatus
{
    Applied,
    AlreadyCurrent,
    Retryable,
    Cancelled,
    Failed,
    WriteUncertain,
    OwnershipConflict,
    InvalidProfile,
    UnsupportedVersion,
    ExactIdentityMissing,
    PreservationOnlyDamaged,
    BlockedConflict,
}
