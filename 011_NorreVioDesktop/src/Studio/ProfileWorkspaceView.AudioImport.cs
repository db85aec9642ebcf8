using NorreVio.Core.Application;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView
{
    private (WorkspaceAuthoringContext Context, string Label)? fileDropTarget;

    /// <summary>Where dropped audio goes: the Slot row or Variant pane it was dropped on, captured at the drop.</summary>
    private (WorkspaceAuthoringContext? Context, string Target) AudioImportTarget() =>
        fileDropTarget is { } dropped ? (dropped.Context, dropped.Label) : (null, "");
}
