/*
 * Names the three microphone actions: Integrate, Remove and Forget.
 */
namespace NorreVio.Core.Contracts;

public enum MicrophoneAction
{
    Integrate,
    Remove,
    Forget
}
