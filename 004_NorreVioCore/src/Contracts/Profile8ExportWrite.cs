/*
 * Carries the result of a profile export; Success additionally requires a written path, not only
 * an Exported status.
 */
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public sealed record Profile8ExportWrite(
    Profile8ExportStatus Status,
    string? Path = null,
    ExportWithoutCoverConfirmation? OmissionAvailable = null,
    CoverOmission? OmittedCover = null,
    string? Detail = null)
{
    public bool Success => Status == Profile8ExportStatus.Exported && Path is not null;
    public Guid? OperationId { get; init; }
}
