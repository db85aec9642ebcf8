namespace NorreVio.Audio;

/// <summary>Pitch/Speed processing that could not produce its output.</summary>
public sealed class PcmProcessingException(PcmProcessingFailure failure, string message) : Exception(message)
{
    public PcmProcessingFailure Failure { get; } = failure;
}
