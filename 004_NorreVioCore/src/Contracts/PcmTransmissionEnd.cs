namespace NorreVio.Core.Contracts;

public enum PcmTransmissionEnd
{
    Uncertain,
    Finished
}
