/*
 * Names three portability recovery kinds; Profile7Export is the default.
 */
namespace NorreVio.Core.Contracts;

public enum PortabilityRecoveryKind
{
    Profile7Export,
    ProfileDuplicate,
    ProfileCover1,
}
