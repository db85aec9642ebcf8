namespace NorreVio.Core.Contracts;

public enum PcmTransmissionEnd
{
    NotTransmitted,
    Uncertain,
    Certain,
    Finished,
    RetirementPending,
}
