/*
 * Immutable record pairing a stage name with confirmed and total byte counts.
 */
namespace NorreVio.Reporting.Client;

public sealed record CommunityPublishProgress(string Stage, long ConfirmedBytes, long TotalBytes);
