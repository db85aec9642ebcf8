/*
 * Names monitoring stages; an unset value is Pending, the zero member.
 */
namespace NorreVio.Core.Contracts;

public enum MonitoringStage
{
    Pending,
    Starting,
    Playing,
    Completed,
    Retired,
    Cancelling,
    Cancelled,
    Failed
}
