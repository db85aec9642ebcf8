/*
 * Names playback creation dispositions, defaulting to Unknown, the zero member.
 */
namespace NorreVio.Core.Contracts;

public enum PlaybackCreationDisposition
{
    Unknown,
    Pending,
    CancelledBeforeCreation,
    FailedToCreate
}
