namespace NorreVio.Core.Contracts;

public enum PcmNativeRetirement
{
    NotAttempted,
    Complete,
    ObservedWithSafe
}
