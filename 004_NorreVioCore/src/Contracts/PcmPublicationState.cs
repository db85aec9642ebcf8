namespace NorreVio.Core.Contracts;

public enum PcmPublicationState
{
    Unknown,
    Pending,
    Established,
    Fired,
    Absent,
    CancelledBeforeCommit,
    Failed
}
