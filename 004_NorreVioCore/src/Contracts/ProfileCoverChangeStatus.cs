namespace NorreVio.Core.Contracts;

public enum ProfileCoverChangeStatus
{
    NotStarted,
    Prepared,
    Admitted,
    Committed,
    CommittedUnconfirmed,
    AlreadyCommitted,
    MetadataFailedAfterCommit,
    Conflict,
    Indeterminate,
    OutcomeUnknown,
    Failed
}
