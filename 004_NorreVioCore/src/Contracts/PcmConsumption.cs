namespace NorreVio.Core.Contracts;

public enum PcmConsumption
{
    Indeterminate,
    NotStarted,
    NotAccepted,
    Consumed,
    ExactConsume,
    Ambiguous
}
