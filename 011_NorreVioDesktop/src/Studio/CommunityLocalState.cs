namespace NorreVio.Desktop.Studio;

/// <summary>The downloaded local copies of one Community item and whether an update of it waits for review.</summary>
internal sealed record CommunityLocalState(IReadOnlyList<CommunityLocalCopy> Copies, bool PendingReview)
{
    /// <summary>The copy of the highest downloaded version, or null when none has a card.</summary>
    public CommunityLocalCopy? Newest => Copies.OrderByDescending(c => c.Origin.Version).FirstOrDefault();
}
