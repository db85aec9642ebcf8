namespace NorreVio.MicrophoneIntegration;

/// <summary>Whether an endpoint still publishes the Recovery that a preparation review was shown.</summary>
internal static class RecoveryPublication
{
    internal static bool Same(V40.EngineEndpointState expected, V40.EngineEndpointState? current) =>
        current is not null
        && current.Endpoint == expected.Endpoint
        && current.Run == expected.Run
        && current.Generation == expected.Generation
        && current.Recovery == expected.Recovery
        && Equals(current.RecoveryDetails, expected.RecoveryDetails);
}
