namespace NorreVio.Desktop.Studio;

/// <summary>A Community download would replace a local Profile that may not be overwritten.</summary>
internal sealed class CommunityOverwriteRefused : InvalidOperationException
{
    public CommunityOverwriteRefused()
        : base("The Profile to replace is active, open in Edit or busy; it was kept.")
    {
    }
}
