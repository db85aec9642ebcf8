namespace NorreVio.Core.Contracts;

public enum PreviewStage
{
    Pending,
    Preparing,
    Rendering,
    Ready,
    Available,
    Starting,
    Playing,
    Sounding,
    Stopping,
    Finalizing,
    Stopped,
    Completed,
    Cancelling,
    Cancelled,
    Interrupted,
    Superseded,
    Replaced,
    Rejected,
    Failed
}
