/*
 * Names two PCM native retirement results: Complete, the default, and ObservedWithSafe.
 */
namespace NorreVio.Core.Contracts;

public enum PcmNativeRetirement
{
    Complete,
    ObservedWithSafe
}
