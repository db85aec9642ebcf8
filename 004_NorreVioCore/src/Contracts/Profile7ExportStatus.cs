/*
 * Names Profile7 export outcomes, with Success as the zero value.
 */
namespace NorreVio.Core.Contracts;

public enum Profile7ExportStatus
{
    Success,
    NotCommitted,
    Uncertain,
    Cancelled,
    CoverOmissionRequired
}
