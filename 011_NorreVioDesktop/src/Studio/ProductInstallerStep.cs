/*
 * Runs one installer command step and returns its exit code. "--install-package" installs the
 * package, and any other step removes all integrations. Each run writes a timestamped log under
 * the logs root. The install step must be able to create its log, while other steps continue with
 * a null writer if the log cannot be opened. The recorder's retained records, the log path and any
 * exception feed the failure detail. On a nonzero code, unless the run is silent, a diagnostic
 * dialog is shown with keys chosen by step and code.
 */
using System.IO;
using NorreVio.Core.Contracts;
using NorreVio.MicrophoneIntegration;

namespace NorreVio.Desktop.Studio;

internal static class ProductInstallerStep
{
    internal static async Task<int> RunAsync(
        string step,
        bool silent,
        string[] arguments)
    {
        var root = ProductInstallation.LogsRoot;
        Exception? initialization = null;
        var logCreated = false;
        RecordCapturingWriter? recorder = null;
        // Leading dashes are stripped, so "--install-package" produces a name starting
        // "install-package-" followed by a UTC timestamp with milliseconds.
        var logPath = Path.Combine(
            root,
            step.TrimStart('-') + "-" + DateTime.UtcNow.ToString(
                "yyyyMMdd'T'HHmmssfff'Z'") + ".log");
        StreamWriter? file = null;
        int code;
        try
        {
            string? fileUnavailable = null;
            // For installation, securing the machine layout and opening the log are mandatory. Any
            // failure here reaches the outer catch and yields code 6. CreateNew throws if the file
            // already exists.
            if (step == "--install-package")
            {
                ProductInstallation.SecureMachineLayout(
                    ProductInstallation.MachineRoot);
                Directory.CreateDirectory(root);
                file = new(
                    new FileStream(
                        logPath,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.Read));
                file.AutoFlush = true;
            }
            else
            {
                try
                {
                    // For other steps, an existing root is checked for reparse points before use.
                    // Failures in this block only cost the log file and are recorded as text.
                    if (Directory.Exists(root))
                    {
                        ProductInstallation.RequireNoReparse(
                            root,
                            Path.GetDirectoryName(ProductInstallation.MachineRoot));
                    }
                    Directory.CreateDirectory(root);
                    file = new(
                        new FileStream(
                            logPath,
                            FileMode.CreateNew,
                            FileAccess.Write,
                            FileShare.Read))
                    {
                        AutoFlush = true,
                    };
                }
                catch (Exception error) when (
                    error is not OutOfMemoryException)
                {
                    file?.Dispose();
                    file = null;
                    fileUnavailable = DiagnosticDetail.Describe(error);
                }
            }
            // Records whether a real log file exists, so the failure detail can report it.
            logCreated = file is not null;
            recorder = new(
                file ?? TextWriter.Null,
                24,
                4000);
            if (fileUnavailable is not null)
            {
                recorder.WriteLine(
                    "LOG unavailable, continuing without a log file: "
                    + fileUnavailable);
            }
            recorder.WriteLine(
                "NorreVio " + step + " " + DateTime.UtcNow.ToString("O")
                + " from " + AppContext.BaseDirectory);
            if (step == "--install-package")
            {
                // Installation is synchronous, so it runs on the thread pool. Removal is awaited
                // directly.
                code = await Task.Run(() => ProductInstallation.InstallPackage(
                    AppContext.BaseDirectory,
                    recorder));
            }
            else
            {
                code = await ProductInstallation.RemoveAllIntegrationsAsync(
                    recorder);
            }
            recorder.WriteLine("EXIT " + code);
        }
        catch (Exception error) when (
            error is not OutOfMemoryException)
        {
            new ProductStartupLog().Write(
                "InstallerStepFailure",
                step + " " + error);
            // Code 6 covers setup and step exceptions alike. The recorder may still be null here,
            // which the detail step tolerates.
            code = 6;
            initialization = error;
        }
        finally
        {
            // The log is closed before any dialog is shown.
            file?.Dispose();
        }

        // The install step always uses the microphone-support messages. Removal chooses by code: 3
        // and 2 have their own messages, and any other nonzero code uses the generic check-failed
        // pair.
        var message = step == "--install-package"
            ? (
                "Installer.MicrophoneSupportFailed.Title",
                "Installer.MicrophoneSupportFailed.Explanation")
            : code switch
            {
                3 => (
                    "Uninstall.CloseNorreVio.Title",
                    "Uninstall.CloseNorreVio.Explanation"),
                2 => (
                    "Uninstall.MicrophonesRemain.Title",
                    "Uninstall.MicrophonesRemain.Explanation"),
                _ => (
                    "Uninstall.CheckFailed.Title",
                    "Uninstall.CheckFailed.Explanation"),
            };
        // Code 3 shows no detail text.
        var detail = code == 3
            ? ""
            : DiagnosticDetail.InstallerStep(
                logPath,
                logCreated,
                recorder?.Records ?? Array.Empty<string>(),
                initialization,
                8,
                3);
        // Dialog failures are only logged and never change the returned code.
        if (code != 0 && !silent)
        {
            try
            {
                await StudioDiagnosticDialog.ShowStartupAsync(
                    message.Item1,
                    message.Item2,
                    detail,
                    arguments);
            }
            catch (Exception error) when (
                error is not OutOfMemoryException)
            {
                new ProductStartupLog().Write(
                    "InstallerStepDialog",
                    error.ToString());
            }
        }
        return code;
    }
}
