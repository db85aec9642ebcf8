namespace NorreVio.Core.Contracts;

public enum PlaybackCreationDisposition
{
    Unknown,
    Pending,
    Ignored,
    Refused,
    CancelledBeforeCreation,
    FailedToCreate
}
