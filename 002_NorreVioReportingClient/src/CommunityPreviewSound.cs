namespace NorreVio.Reporting.Client;

/// <summary>
/// Sound clip for a preview slot that carries one.
/// </summary>
public sealed record CommunityPreviewSound(
    string File,
    string Sha256,
    long Length,
    string Location,
    Guid? PageId,
    Guid SlotId,
    Guid VariantId,
    double Seconds);
