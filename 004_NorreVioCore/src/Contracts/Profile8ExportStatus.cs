/*
 * Names Profile8 export outcomes; Exported is the zero and default member.
 */
namespace NorreVio.Core.Contracts;

public enum Profile8ExportStatus
{
    Exported,
    NotCommitted,
    Uncertain,
    Unsupported,
    Cancelled,
    CoverOmissionRequired
}
