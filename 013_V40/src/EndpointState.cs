namespace V40;

/// <summary>MMDevice DEVICE_STATE_* values the engine compares against.</summary>
internal static class EndpointState
{
    internal const int Active = 1;
    internal const int Disabled = 2;
}
