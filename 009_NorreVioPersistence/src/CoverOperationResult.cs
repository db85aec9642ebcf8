using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

public enum CoverOperationStatus
{
    Prepared,
    Admitted,
    Completed,
    CleanupPending,
    Conflict,
    Failed,
    Cancelled,
    Unresolved,
}

internal static class CoverOperationStatuses
{
    /// <summary>The application-facing status of a cover change step.</summary>
    internal static ProfileCoverChangeStatus ChangeStatus(this CoverOperationStatus status) => status switch
    {
        CoverOperationStatus.Prepared => ProfileCoverChangeStatus.Prepared,
        CoverOperationStatus.Admitted => ProfileCoverChangeStatus.Admitted,
        CoverOperationStatus.Completed or CoverOperationStatus.CleanupPending => ProfileCoverChangeStatus.Committed,
        CoverOperationStatus.Conflict => ProfileCoverChangeStatus.Conflict,
        CoverOperationStatus.Failed => ProfileCoverChangeStatus.Failed,
        CoverOperationStatus.Cancelled => ProfileCoverChangeStatus.NotStarted,
        CoverOperationStatus.Unresolved => ProfileCoverChangeStatus.OutcomeUnknown,
        _ => ProfileCoverChangeStatus.Indeterminate,
    };
}

/// <summary>What a cover change step did: its status, the receipt it stands on and the profile it published.</summary>
public sealed record CoverOperationResult(CoverOperationStatus Status, CoverOperationReceipt? Receipt,
    CompleteApplicationProfile? Target, string? Detail);

/// <summary>The in-process request a cover change was admitted under; a newer request supersedes it.</summary>
public sealed record CoverRequestToken(Guid ProfileId, long Generation, long WorkingRevision, long EffectiveRevision);
