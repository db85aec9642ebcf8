/*
 * Reports whether desktop shutdown completed, the application result and any error.
 */
using NorreVio.Core.Application;

namespace NorreVio.Desktop.Studio;

public sealed record DesktopExitResult(
    bool Completed,
    ShutdownResult Application,
    string? Error);
