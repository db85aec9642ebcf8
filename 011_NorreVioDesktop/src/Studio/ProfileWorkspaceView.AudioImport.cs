using System.Windows.Controls;
using NorreVio.Core.Application;
using NorreVio.Localization.Wpf;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView
{
    private (WorkspaceAuthoringContext Context, string Label)? fileDropTarget;

    /// <summary>Where dropped audio goes: the Slot row or Variant pane it was dropped on, captured at the drop.</summary>
    private (WorkspaceAuthoringContext? Context, string Target) AudioImportTarget() =>
        fileDropTarget is { } dropped ? (dropped.Context, dropped.Label) : (null, "");

    async Task ImportVariants(IReadOnlyList<string> paths)
    {
        var target = AudioImportTarget();
        // Nothing starts when there is no target context or the cancel flag is already set.
        // ToArray gives the import its own array, so later changes to the caller's list do not
        // affect it.
        if (target.Context is null || cancelWavs) return;
        var sources = paths.ToArray();
        // The token from BeginAudioImport is passed to the model, and the finally block pairs it
        // with EndAudioImport on every exit from here, including a failure.
        var cancellation = BeginAudioImport();
        try
        {
            // The predicate lets the model stop once the import is cancelled or the view is
            // unloaded or hidden. The progress callback turns done and count into an announcement
            // that names the target.
            var result = await model.ImportWorkspaceWavsAsync(
                target.Context, sources,
                () => !cancelWavs && IsLoaded && IsVisible,
                (done, count) => AnnounceReorder(WorkspaceText.Count(
                    "AudioImport.Progress", count, Studio.WorkspaceText.Name(target.Target), done)),
                cancellation);
            // The same check is repeated after the await because the view may have been hidden or
            // unloaded while the import ran. In that case the result is dropped instead of being
            // bound.
            if (!cancelWavs && IsLoaded && IsVisible)
            {
                LastWavImport = result;
                wavImportDetails.BindValue(TextBox.TextProperty,
                    StudioWavImportPresentation.Details(LastWavImport));
                AnnounceReorder(StudioWavImportPresentation.Summary(LastWavImport));
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Every exception except OutOfMemoryException is reported as a notice instead of
            // escaping this async method.
            model.ReportPresentationFailure(
                IssueCopy.Text("Studio.Notice.AudioImportStopped", "Audio import stopped. Inspect the accepted Variants before retrying."),
                exception);
        }
        finally { EndAudioImport(); }
    }
}
