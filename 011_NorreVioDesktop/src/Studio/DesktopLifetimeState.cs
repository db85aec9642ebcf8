/*
 * Declares five named lifetime states; no transitions between them appear here.
 */
namespace NorreVio.Desktop.Studio;

public enum DesktopLifetimeState
{
    Visible,
    Hidden,
    Exiting,
    ExitIssue,
    Closed
}
