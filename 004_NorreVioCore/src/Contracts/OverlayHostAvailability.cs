namespace NorreVio.Core.Contracts;

public enum OverlayHostAvailability
{
    Absent,
    Available,
    Ready,
    Attached,
    Unavailable,
    Faulted,
    Failed
}
