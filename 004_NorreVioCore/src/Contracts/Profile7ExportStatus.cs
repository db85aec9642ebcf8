namespace NorreVio.Core.Contracts;

public enum Profile7ExportStatus
{
    Committed,
    Success,
    Unchanged,
    NotCommitted,
    Uncertain,
    Cancelled,
    CoverOmissionRequired
}
