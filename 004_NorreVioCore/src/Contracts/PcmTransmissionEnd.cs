namespace NorreVio.Core.Contracts;

public enum PcmTransmissionEnd
{
    NotTransmitted,
    Uncertain,
    Certain,
    ConfirmedEnded,
    Finished,
    Completed,
    RetirementPending,
    Cancelled
}
