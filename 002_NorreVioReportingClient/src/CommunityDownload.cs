/*
 * Immutable records for community downloads: byte progress, result length with optional SHA-256,
 * recorded download count, a withdrawal's state, version and replay flag, and the caller's own
 * report state.
 */
namespace NorreVio.Reporting.Client;

public sealed record CommunityDownloadProgress(long ReceivedBytes, long TotalBytes);

public sealed record CommunityDownloadResult(long Length, string? PackageSha256);

public sealed record CommunityDownloadRecord(bool Recorded, long DownloadCount);

public sealed record CommunityWithdrawResult(
    Guid ItemId,
    string State,
    int Version,
    bool Replay);

public sealed record CommunityMyReport(
    string State,
    Guid? ReportId,
    string? Reference,
    DateTimeOffset? AcceptedUtc,
    int? Version,
    Guid? ClientDraftId);
