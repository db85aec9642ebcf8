namespace NorreVio.Core.Contracts;

public enum Profile8ExportStatus
{
    Committed,
    Exported,
    NotCommitted,
    Uncertain,
    Unsupported,
    Cancelled,
    CoverOmissionRequired
}
