/*
 * Names migration issue kinds; None is the zero value, so a default value carries no issue.
 */
namespace NorreVio.Core.Contracts;

public enum ProfileMigrationIssue
{
    None,
    Generic,
    Uncertain,
    Corrupt,
    UnsupportedSchema,
    InputMissing,
    MissingRequiredAsset,
    Filesystem,
    Containment,
    Ownership,
    OwnerChanged,
    Receipt,
    InvalidReceipt,
    CurrentConflict,
    DuplicateForbidden
}
