namespace NorreVio.Core.Contracts;

public enum RadialSessionPhase
{
    Inactive,
    Armed,
    Starting,
    Opening,
    Active,
    Tracking,
    Navigating,
    Selecting,
    SelectionReleased,
    ReleaseConfirming,
    Releasing,
    Cancelled
}
