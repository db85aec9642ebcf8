namespace NorreVio.Core.Contracts;

public enum Profile7ExportStatus
{
    Committed,
    Written,
    Success,
    Unchanged,
    NotCommitted,
    Uncertain,
    Unknown,
    Cancelled,
    CoverOmissionRequired
}
