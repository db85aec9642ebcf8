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
    Denied,
    Failed,
    Cancelled,
    Unresolved,
    ReceiptOnly,
    RecoveryNeeded,
    PublicationInvalidated,
    RetentionFailed,
}

internal static class CoverOperationStatuses
{
    /// <summary>The application-facing status of a cover change step.</summary>
    internal static ProfileCoverChangeStatus ChangeStatus(this CoverOperationStatus status) => status switch
    {
        CoverOperationStatus.Prepared => ProfileCoverChangeStatus.Prepared,
        CoverOperationStatus.Admitted => ProfileCoverChangeStatus.Admitted,
        CoverOperationStatus.Completed or CoverOperationStatus.CleanupPending => ProfileCoverChangeStatus.Committed,
        CoverOperationStatus.Conflict or CoverOperationStatus.Denied or CoverOperationStatus.PublicationInvalidated => ProfileCoverChangeStatus.Conflict,
        CoverOperationStatus.Failed => ProfileCoverChangeStatus.Failed,
        CoverOperationStatus.Cancelled or CoverOperationStatus.ReceiptOnly => ProfileCoverChangeStatus.NotStarted,
        CoverOperationStatus.RecoveryNeeded => ProfileCoverChangeStatus.OutcomeUnknown,
        CoverOperationStatus.RetentionFailed => ProfileCoverChangeStatus.MetadataFailedAfterCommit,
        _ => ProfileCoverChangeStatus.Indeterminate,
    };
}

/// <summary>What a cover change step did: its status, the receipt it stands on and the profile it published.</summary>
public sealed record CoverOperationResult(CoverOperationStatus Status, CoverOperationReceipt? Receipt,
    CompleteApplicationProfile? Target, string? Detail);

/// <summary>The in-process request a cover change was admitted under; a newer request supersedes it.</summary>
public sealed record CoverRequestToken(Guid ProfileId, long Generation, long WorkingRevision, long EffectiveRevision);
