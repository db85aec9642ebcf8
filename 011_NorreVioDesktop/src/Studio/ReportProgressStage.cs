namespace NorreVio.Desktop.Studio;

/// <summary>The stages a report passes while it is sent; the value is the canonical English display.</summary>
internal static class ReportProgressStage
{
    internal const string Staging = "Protecting the reviewed report";
    internal const string Admitting = "Opening the upload";
    internal const string Uploading = "Uploading";
    internal const string Finalizing = "Verifying and finalizing";
}
