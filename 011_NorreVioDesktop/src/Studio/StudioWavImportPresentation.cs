/*
 * Attaches localizable presentation text to import result records and turns those records into
 * display objects for the import summary and the per-file details. ConditionalWeakTable matches
 * keys by instance, not by record equality, and keeps the text only while that instance lives. A
 * record with no attached text falls back to its plain UserDetail or StopReason.
 */
using System.IO;
using System.Runtime.CompilerServices;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Input;
using NorreVio.Localization;

namespace NorreVio.Desktop.Studio;
internal static class StudioWavImportPresentation
{
    private static readonly ConditionalWeakTable<StudioWavImportFile, PresentationText> files = [];
    private static readonly ConditionalWeakTable<StudioWavImportResult, PresentationText> stops = [];

    internal static StudioWavImportFile Attach(StudioWavImportFile file, string key)
    {
        // Attaching the same instance twice throws, because ConditionalWeakTable.Add rejects an
        // existing key.
        files.Add(file, PresentationText.Text(key, file.UserDetail));
        return file;
    }

    internal static StudioWavImportResult Attach(StudioWavImportResult result, string? key)
    {
        // With no key or no stop reason nothing is stored, so Stop returns the raw StopReason,
        // which may be null and which Summary then replaces with the save hint.
        if (key is not null && result.StopReason is { } reason)
        {
            stops.Add(result, PresentationText.Text(key, reason));
        }

        return result;
    }

    internal static object? FileDetail(StudioWavImportFile file) =>
        files.TryGetValue(file, out var text) ? new PresentationTextDisplay(text) : file.UserDetail;

    internal static object? Stop(StudioWavImportResult result) =>
        stops.TryGetValue(result, out var text) ? new PresentationTextDisplay(text) : result.StopReason;

    internal static object Details(StudioWavImportResult result) => new ResultDetails(result);

    internal static object Summary(StudioWavImportResult result) =>
        WorkspaceText.T("AudioImport.Summary", result.Added, result.Rejected, result.NotAttempted,
            Stop(result) ?? WorkspaceText.T("AudioImport.SaveHint"));

    private sealed record ResultDetails(StudioWavImportResult Value)
    {
        public override string ToString() =>
            string.Join("\n\n", Value.Files.Select(file => WorkspaceText.T("AudioImport.FileResult",
                WorkspaceText.Name(System.IO.Path.GetFileName(file.Source)),
                WorkspaceText.T(file.Added ? "AudioImport.Added" : "AudioImport.NotAdded"),
                FileDetail(file))))
            + "\n" + Stop(Value);
    }
}
