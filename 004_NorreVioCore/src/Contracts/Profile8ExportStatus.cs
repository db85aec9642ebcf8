namespace NorreVio.Core.Contracts;

public enum Profile8ExportStatus
{
    Committed,
    Exported,
    Written,
    NotCommitted,
    Uncertain,
    Unknown,
    Unsupported,
    Cancelled,
    CoverOmissionRequired
}
