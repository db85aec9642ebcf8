/*
 * Names capture stages used by RecordingCaptureState; Starting is the default.
 */
namespace NorreVio.Core.Contracts;

public enum RecordingCaptureStage
{
    Starting,
    Capturing,
    Stopping,
    Captured,
    Cancelled,
    Failed
}
