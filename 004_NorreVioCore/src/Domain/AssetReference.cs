/*
 * Path-and-revision asset reference: either id marks it managed, and its format comes from
 * checking the path against the asset id.
 */
namespace NorreVio.Core.Domain;

public sealed partial record AssetReference(string Path, long Revision)
{
    public Guid? OwnerProfileId { get; init; }

    public Guid? AssetId { get; init; }

    public bool IsManaged => OwnerProfileId is not null || AssetId is not null;

    public ManagedAudioFormat? Format => GetManagedFormat();

    public bool IsValidManagedReference(Guid profileId)
    {
        // Stricter than IsManaged: it needs matching, non-empty owner and asset ids plus a path
        // that TryFormat accepts.
        return OwnerProfileId == profileId && profileId != Guid.Empty && AssetId is { } assetId && assetId != Guid.Empty &&
            ManagedAudioPath.TryFormat(Path, assetId, out _);
    }

    public ManagedAudioFormat? GetManagedFormat()
    {
        return AssetId is { } assetId && ManagedAudioPath.TryFormat(Path, assetId, out var format)
            ? format
            : null;
    }
}
