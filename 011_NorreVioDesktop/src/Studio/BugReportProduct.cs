namespace NorreVio.Desktop.Studio;

/// The build a bug report describes.
internal sealed record BugReportProduct(string Name, string Version, string SourceDigest, string DesktopSha256, string CoreSha256);
