namespace NorreVio.Desktop.Studio;

/// <summary>A local Profile that came from, or was published as, one Community item.</summary>
internal sealed record CommunityLocalCopy(Guid ProfileId, string Name, CommunityOrigin Origin);
