namespace NorreVio.Desktop.Studio;

/// <summary>The outcome of exporting the current Profile as a Community package.</summary>
internal sealed record StudioCommunityExport(bool Success, string? Path, long Length, IssueCopy? Failure, bool Cancelled);
