namespace NorreVio.MicrophoneIntegration;

/// <summary>The Engine's bulk mono48k playback call that <see cref="EnginePcmOutput"/> submits to.</summary>
public interface IEnginePcmPort
{
    Task<V40.EngineSampleResult> PlayForEndpoints(string[] endpoints, float[] pcm, CancellationToken cancellation);
}
