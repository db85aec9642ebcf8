/*
 * Names save states; an unset state reads as Clean, the zero member.
 */
namespace NorreVio.Core.Contracts;

public enum SaveState
{
    Clean,
    Saving,
    Failed,
    Deleted,
    NoProfile
}
