/*
 * Names overlay host availability states; the default value is Absent.
 */
namespace NorreVio.Core.Contracts;

public enum OverlayHostAvailability
{
    Absent,
    Available,
    Unavailable,
    Faulted,
    Failed
}
