namespace NorreVio.Core.Contracts;

public enum PcmNativeRetirement
{
    NotAttempted,
    Retired,
    Complete,
    ObservedWithSafe
}
