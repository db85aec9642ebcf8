/*
 * Two operations, each taking a desired enabled flag and returning a StartupRegistrationResult.
 */
namespace NorreVio.Desktop.Studio;

public interface IWindowsStartupRegistration
{
    StartupRegistrationResult Inspect(bool enabled);
    StartupRegistrationResult Apply(bool enabled);
}
