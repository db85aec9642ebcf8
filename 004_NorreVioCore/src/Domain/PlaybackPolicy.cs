/*
 * Names seven playback policies; IgnoreWhilePlaying is the zero and default policy.
 */
namespace NorreVio.Core.Domain;

public enum PlaybackPolicy
{
    IgnoreWhilePlaying,
    Replace,
    Concurrent,
    RestartIfDifferentOtherwiseIgnore,
    InterruptGroup,
    InterruptBoth,
    FollowOutput
}
