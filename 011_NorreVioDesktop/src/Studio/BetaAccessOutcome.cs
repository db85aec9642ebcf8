/*
 * Records the outcome of a startup access check: the grant, a result text, the dialog count, the
 * elapsed time and the splash.
 */
namespace NorreVio.Desktop.Studio;

internal sealed record BetaAccessOutcome(bool Granted,string Result,int Dialogs,long ElapsedMilliseconds,StartupSplash Splash,string? Detail=null);
