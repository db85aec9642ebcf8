/*
 * Names PCM publication states; Unknown is zero, so an unset value reads as Unknown.
 */
namespace NorreVio.Core.Contracts;

public enum PcmPublicationState
{
    Unknown,
    Pending,
    Established,
    CancelledBeforeCommit,
}
