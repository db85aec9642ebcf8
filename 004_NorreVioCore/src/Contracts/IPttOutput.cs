namespace NorreVio.Core.Contracts;

/// <summary>Presses or releases the configured push-to-talk key.</summary>
public interface IPttOutput
{
    Task<KeyOperationResult> SetKeyAsync(int scanCode, bool down);
}
