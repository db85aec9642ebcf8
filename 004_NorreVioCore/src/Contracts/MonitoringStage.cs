namespace NorreVio.Core.Contracts;

public enum MonitoringStage
{
    Pending,
    Accepted,
    Preparing,
    Starting,
    Playing,
    Stopping,
    Stopped,
    Completed,
    Retired,
    Skipped,
    Cancelling,
    Cancelled,
    Faulted,
    Failed
}
