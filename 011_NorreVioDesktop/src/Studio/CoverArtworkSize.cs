namespace NorreVio.Desktop.Studio;

/// <summary>The size at which the default Profile artwork stands in for a cover.</summary>
public enum CoverArtworkSize
{
    Thumbnail
}
