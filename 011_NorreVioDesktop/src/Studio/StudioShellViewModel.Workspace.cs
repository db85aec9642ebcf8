using NorreVio.Core.Application;

namespace NorreVio.Desktop.Studio;

/// <summary>The session calls the profile workspace view makes through the view model.</summary>
public sealed partial class StudioShellViewModel
{
    /// <summary>Stops the local Preview and completes when its playback has ended.</summary>
    public Task StopPreviewAsync() => session.StopPreviewAsync();

    /// <summary>Stops capturing the current recording take; the session finalizes what was captured.</summary>
    public void StopRecordingTake()
    {
        if (Recording is { } recording) session.StopRecording(recording.OperationId);
    }

    /// <summary>Cancels the current recording take; nothing of it is published.</summary>
    public Task CancelRecordingTakeAsync() =>
        Recording is { } recording ? session.CancelRecordingAsync(recording.OperationId) : Task.CompletedTask;

    /// <summary>Whether the recording input can record into the Slot of the context.</summary>
    public Task<RecordingAvailability> InspectRecordingAsync(WorkspaceAuthoringContext context) =>
        session.InspectWorkspaceRecordingAsync(context);

    /// <summary>Changes with each observation of the recording and listening devices.</summary>
    public long RecordingDeviceObservationRevision => deviceObservationSequence;

    /// <summary>Keeps the session's editing Page on the Page shown in the workspace.</summary>
    public void SynchronizeWorkspacePage(Guid pageId)
    {
        if (CaptureAuthoringContext(pageId) is { } context) session.SelectWorkspacePage(context);
    }

    /// <summary>Tells that a field's invalid text, never applied, was dropped when the field was shown anew.</summary>
    internal void ReportDraftLoss()
    {
        ReportStudioMessage(IssueCopy.Text("Studio.Notice.DraftDiscarded",
            "A value that was not applied was discarded. The last valid value is kept."));
        // The view reports this while it projects; it hears of it once that has finished.
        _ = dispatcher.InvokeAsync(() => { if (!disposed) Notify(null); });
    }

    /// <summary>What Edit takes over: another Profile open in Edit leaves Edit.</summary>
    internal IssueCopy? EditTransferCopy =>
        Workspace is { } selected && session.WorkspaceEditingProfile is { } editing && editing != selected.ProfileId
            ? IssueCopy.Text("Workspace.EditTransfer", $"{EditingName(editing)} leaves Edit.", WorkspaceText.Name(EditingName(editing)))
            : null;

    private string EditingName(Guid profileId) => cards.TryGetValue(profileId, out var card) ? card.Name : "Profile";
}
