namespace NorreVio.Core.Domain;

public enum PlaybackPolicy
{
    IgnoreWhilePlaying,
    Replace,
    Concurrent,
    Flood,
    RestartIfDifferentOtherwiseIgnore,
    InterruptGroup,
    InterruptBoth,
    FollowOutput
}
