/*
 * Names save acknowledgement results, with Completed as the default.
 */
namespace NorreVio.Core.Contracts;

public enum SaveAcknowledgementStatus
{
    Completed,
    Superseded,
    Rejected
}
