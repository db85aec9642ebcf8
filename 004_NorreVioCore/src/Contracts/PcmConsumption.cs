/*
 * Names how PCM input was consumed, with NotAccepted as the default.
 */
namespace NorreVio.Core.Contracts;

public enum PcmConsumption
{
    NotAccepted,
    Consumed,
    ExactConsume,
}
