/*
 * Names three copy readiness states; the default is ValidationPending, not Ready.
 */
namespace NorreVio.Core.Contracts;

public enum ProfileCopyStatus
{
    ValidationPending,
    Ready,
    Blocked
}
