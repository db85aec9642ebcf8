/*
 * Names restoration profile read results; Profile6Current is the zero member, so an unset status
 * reads as that value.
 */
namespace NorreVio.Core.Contracts;

public enum RestorationProfileStatus
{
    Profile6Current,
    Loaded,
    Missing,
    MissingProfile,
    Unavailable,
    VanishedBeforeCommit,
    Cancelled,
    Invalid,
    Corrupt,
    Unsupported,
    Unrecoverable,
    Blocked,
    Ambiguous,
    Inconclusive,
    Conflict,
    NeedsMigration,
    LegacyRequiresMigration,
    MigrationPending,
}
