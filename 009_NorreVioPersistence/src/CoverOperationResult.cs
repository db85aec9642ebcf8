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

/// <summary>What a cover change step did: its status, the receipt it stands on and the profile it published.</summary>
public sealed record CoverOperationResult(CoverOperationStatus Status, CoverOperationReceipt? Receipt,
    CompleteApplicationProfile? Target, string? Detail);

/// <summary>The in-process request a cover change was admitted under; a newer request supersedes it.</summary>
public sealed record CoverRequestToken(Guid ProfileId, long Generation, long WorkingRevision, long EffectiveRevision);
