namespace NorreVio.Core.Application;

/// <summary>
/// Summary of a managed recovery-audio conversion pass.
/// </summary>
public sealed record ManagedAudioConversionResult(int Converted, int RemainingWav, int Failed, bool Stopped, string? Detail = null);
