/*
 * Names preview stages; an unset value reads as Preparing, the first member.
 */
namespace NorreVio.Core.Contracts;

public enum PreviewStage
{
    Preparing,
    Rendering,
    Playing,
    Stopped,
    Completed,
    Cancelling,
    Cancelled,
    Replaced,
    Failed
}
