/*
 * Immutable records carry a session's identifiers, state, package size and SHA-256 hash, confirmed
 * byte count, expiry and issues.
 */
namespace NorreVio.Reporting.Client;

public sealed record CommunityIssue(string Code, string Field, string Detail);

public sealed record CommunitySession(
    Guid SessionId,
    Guid ClientRequestId,
    string State,
    long PackageBytes,
    string PackageSha256,
    long ConfirmedBytes,
    DateTimeOffset ExpiresAtUtc,
    CommunityIssue[] Issues,
    Guid? ItemId,
    int? Version);
