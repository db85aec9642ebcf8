namespace NorreVio.Core.Contracts;

public enum RecordingCaptureStage
{
    Starting,
    Recording,
    Capturing,
    Stopping,
    Captured,
    Cancelled,
    Failed
}
