using System.IO;
using System.Security;
using Microsoft.Win32;
using NorreVio.Localization;

namespace NorreVio.Desktop.Studio;

public sealed record StartupRegistrationResult(bool Success, object DisplayMessage);

/// The per-user Run entry that starts NorreVio hidden at sign-in:
/// "exe" --startup [--configuration "path"].
public sealed class WindowsStartupRegistration : IWindowsStartupRegistration
{
    internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal const string ValueName = "NorreVio";

    public WindowsStartupRegistration(string executable, string? configuration)
    {
        if (!Path.IsPathFullyQualified(executable))
            throw new ArgumentException("The NorreVio executable path must be absolute.", nameof(executable));
        Command = $"\"{executable}\" --startup"
            + (configuration is null ? "" : $" --configuration \"{Path.GetFullPath(configuration)}\"");
    }

    public string Command { get; }

    public StartupRegistrationResult Inspect(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, false);
            var current = key?.GetValue(ValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
            return (enabled ? string.Equals(current, Command, StringComparison.OrdinalIgnoreCase) : current is null)
                ? new(true, new LocalizedMessage("Settings.Startup.AvailableInstalled"))
                : new(false, new LocalizedMessage("Settings.Startup.Unavailable",
                    enabled ? "the Windows startup entry is missing or points elsewhere." : "a Windows startup entry remains."));
        }
        catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException)
        {
            return new(false, new LocalizedMessage("Settings.Startup.Unavailable", ErrorDisplay(exception)));
        }
    }

    public StartupRegistrationResult Apply(bool enabled)
    {
        try
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey, true))
            {
                if (enabled) key.SetValue(ValueName, Command, RegistryValueKind.String);
                else key.DeleteValue(ValueName, false);
            }
            return Inspect(enabled);
        }
        catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException)
        {
            return new(false, new LocalizedMessage("Settings.Startup.Unavailable", ErrorDisplay(exception)));
        }
    }

    /// The reason shown to the user: the message only, on one line.
    public static string ErrorDisplay(Exception error) =>
        string.Join(' ', error.Message.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)).Trim();
}
