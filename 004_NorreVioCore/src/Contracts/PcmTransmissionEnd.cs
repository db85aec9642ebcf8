/*
 * Names how a PCM transmission ended; Uncertain is the default value.
 */
namespace NorreVio.Core.Contracts;

public enum PcmTransmissionEnd
{
    Uncertain,
    NotTransmitted,
    Finished
}
