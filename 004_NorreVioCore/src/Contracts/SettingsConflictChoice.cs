/*
 * Selects the side passed when resolving a settings conflict: Local, the default, or Remote.
 */
namespace NorreVio.Core.Contracts;

public enum SettingsConflictChoice
{
    Local,
    Remote
}
