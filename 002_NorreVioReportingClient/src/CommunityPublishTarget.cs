/*
 * Immutable record pairing an item ID with an integer base version.
 */
namespace NorreVio.Reporting.Client;

public sealed record CommunityPublishTarget(Guid ItemId, int BaseVersion);
