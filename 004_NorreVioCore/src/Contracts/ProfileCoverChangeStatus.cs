/*
 * Names cover change states; an unset value reads as NotStarted.
 */
namespace NorreVio.Core.Contracts;

public enum ProfileCoverChangeStatus
{
    NotStarted,
    Prepared,
    Admitted,
    Committed,
    Conflict,
    Indeterminate,
    OutcomeUnknown,
    Failed
}
