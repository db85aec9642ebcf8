namespace NorreVio.Core.Contracts;

public enum RecordingCaptureStage
{
    Starting,
    Recording,
    Capturing,
    Stopping,
    Captured,
    Completed,
    Cancelled,
    Failed
}
