/*
 * Immutable records holding community access flags and whether a preview was recorded.
 */
namespace NorreVio.Reporting.Client;

public sealed record CommunityAccess(bool Downloaded, bool Previewed, bool Sounds);

public sealed record CommunityPreviewRecord(bool Recorded);
