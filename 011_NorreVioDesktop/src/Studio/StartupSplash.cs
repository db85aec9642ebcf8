/*
 * Shows a small splash window on its own background STA thread with its own dispatcher, so it can
 * paint while the main thread builds the studio. The main thread starts it, may later supply a
 * language preference, and asks it to close. Those calls and the splash thread coordinate through
 * fields guarded by one lock, and cross-thread work is posted with BeginInvoke on the splash
 * dispatcher. Only the first Close takes effect, and the splash thread checks for an early close
 * at each step before showing. Faults are recorded as text rather than thrown.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using NorreVio.Localization;
using PixelRect = NorreVio.Desktop.Studio.StudioWindowPlacement.PixelRect;

namespace NorreVio.Desktop.Studio;

// Own apartment that first paints immediately and exits before studio readiness or after a cap.
internal sealed class StartupSplash
{
    internal const int MessageCount = 30;
    internal static readonly TimeSpan MessageInterval = TimeSpan.FromSeconds(1);
    internal static readonly TimeSpan FadeOut = TimeSpan.FromMilliseconds(150);
    private readonly object gate = new();
    private readonly PixelRect? target;
    private readonly bool reducedMotion;
    private readonly long started = Environment.TickCount64;
    /// <summary>
    /// Stays -1 until the window is shown; it is written and read with Interlocked because other
    /// threads query it.
    /// </summary>
    private long shownAt = -1;
    private readonly Thread thread;
    private Dispatcher dispatcher;
    private StartupSplashWindow window;
    private bool closeRequested;
    private bool closeFade;
    private bool languageKnown;
    private IntPtr handoff;
    private string language;
    private string failure;
    internal static Action<StartupSplashWindow> FaultForTests;

    /// <summary>
    /// Formats the one-based index with two digits, so index 0 gives "Startup.Splash.Message01" and
    /// index 29 gives "Startup.Splash.Message30".
    /// </summary>
    internal static string MessageKey(int index)
    {
        return $"Startup.Splash.Message{index + 1:00}";
    }

    private StartupSplash(PixelRect? target, bool reducedMotion)
    {
        this.target = target;
        this.reducedMotion = reducedMotion;
        // A background thread, so a splash that is still running does not keep the process alive.
        thread = new Thread(Run) { IsBackground = true, Name = "NorreVio startup splash" };
        thread.SetApartmentState(ApartmentState.STA);
    }

    internal static StartupSplash Start(PixelRect? target, bool? reducedMotion = null)
    {
        // When no value is passed, motion is reduced whenever client-area animation is turned off
        // in the system settings.
        var splash = new StartupSplash(target, reducedMotion ?? !SystemParameters.ClientAreaAnimation);
        splash.thread.Start();
        return splash;
    }

    internal static StartupSplash TryStart(string placementPath)
    {
        try
        {
            return Start(TargetFor(placementPath));
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Any startup failure yields null, so callers must treat the splash as optional.
            return null;
        }
    }

    // Uses main's last committed work area; never opens or configures the studio shell.
    internal static PixelRect? TargetFor(string placementPath)
    {
        try
        {
            string ignored;
            var plan = StudioWindowPlacement.Compute(StudioWindowPlacement.Load(placementPath, out ignored), StudioWindowPlacement.Monitors());
            if (plan == null) return null;
            // Centers on the monitor work area when the plan is maximized, otherwise on the normal
            // bounds; with a scaled width of 600 and a 1920-wide area at left 0, Left is (1920 -
            // 600) / 2 = 660.
            var screen = plan.Maximized ? plan.Monitor.Work : plan.Normal;
            var width = StudioWindowPlacement.Scale(300, plan.Monitor.Dpi);
            var height = StudioWindowPlacement.Scale(340, plan.Monitor.Dpi);
            return new PixelRect(screen.Left + (screen.Width - width) / 2, screen.Top + (screen.Height - height) / 2, width, height);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            return null;
        }
    }

    internal void SetLanguage(string preference)
    {
        Dispatcher owner;
        lock (gate)
        {
            // Only the first preference counts; later calls are ignored.
            if (languageKnown) return;
            language = preference;
            languageKnown = true;
            // If the window is not yet published, Run reads language under the same lock, so
            // messages start exactly once on one path or the other.
            owner = window == null ? null : dispatcher;
        }
        owner?.BeginInvoke(new Action(() => window?.StartMessages(Localization(preference))));
    }

    internal void Close(bool fade, IntPtr foregroundTo = default(IntPtr))
    {
        Dispatcher owner;
        lock (gate)
        {
            // Repeated calls are ignored, so the fade choice and handoff handle of the first call
            // stand.
            if (closeRequested) return;
            closeRequested = true;
            closeFade = fade;
            handoff = foregroundTo;
            // A null dispatcher means Run has not started; it will see closeRequested and exit
            // without creating a window.
            owner = dispatcher;
        }
        owner?.BeginInvoke(new Action(Dismiss));
    }

    internal void CloseWhenRendered(Window studio, TimeSpan fallback)
    {
        EventHandler rendered = null;
        // The timer is the fallback for when ContentRendered never fires; whichever handler runs
        // first detaches the other.
        var timer = new DispatcherTimer(DispatcherPriority.Background, studio.Dispatcher) { Interval = fallback };
        rendered = (_, _) =>
        {
            studio.ContentRendered -= rendered;
            timer.Stop();
            Close(true, new WindowInteropHelper(studio).Handle);
        };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            studio.ContentRendered -= rendered;
            Close(true, new WindowInteropHelper(studio).Handle);
        };
        studio.ContentRendered += rendered;
        timer.Start();
    }

    // WPF exposes no global pre-render hook; cap is an inert dispatcher timer.
    internal void CloseWhenAnotherWindowShows(Dispatcher dispatcher, TimeSpan cap)
    {
        var watch = Stopwatch.StartNew();
        // Polls every 50 ms for any visible application window.
        var timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromMilliseconds(50) };
        timer.Tick += (_, _) =>
        {
            var application = Application.Current;
            var visible = application?.Windows.OfType<Window>().FirstOrDefault(w => w.IsVisible);
            // Keeps waiting until a window is visible or the cap elapses; on timeout, foreground
            // is handed to no window.
            if (visible == null && watch.Elapsed < cap) return;
            timer.Stop();
            Close(false, visible == null ? IntPtr.Zero : new WindowInteropHelper(visible).Handle);
        };
        timer.Start();
    }

    internal long? ShownAfterMilliseconds
    {
        get
        {
            var shown = Interlocked.Read(ref shownAt);
            return shown < 0 ? null : shown - started;
        }
    }
    internal string Failure { get { return Volatile.Read(ref failure); } }
    internal bool IsAlive { get { return thread.IsAlive; } }
    internal bool Join(TimeSpan timeout) { return thread.Join(timeout); }
    internal StartupSplashWindow WindowForTests { get { return window; } }
    internal Dispatcher DispatcherForTests { get { return dispatcher; } }

    private static LocalizationService Localization(string preference)
    {
        var localization = new LocalizationService();
        localization.ApplyPreference(preference);
        return localization;
    }

    private void Run()
    {
        var owner = Dispatcher.CurrentDispatcher;
        // Exceptions on the splash dispatcher are swallowed, recorded, and end the loop at Send
        // priority so the thread exits.
        owner.UnhandledException += (_, e) =>
        {
            e.Handled = true;
            Fail(e.Exception);
            owner.BeginInvokeShutdown(DispatcherPriority.Send);
        };
        try
        {
            lock (gate)
            {
                if (closeRequested) return;
                dispatcher = owner;
            }
            var splash = new StartupSplashWindow(reducedMotion);
            // Closing the window ends Dispatcher.Run, which lets the thread finish.
            splash.Closed += (_, _) => owner.BeginInvokeShutdown(DispatcherPriority.Background);
            string startLanguage;
            bool startLanguageKnown;
            lock (gate)
            {
                // A close that arrived while the window was being built discards it before it is
                // ever shown.
                if (closeRequested) { splash.Close(); return; }
                window = splash;
                startLanguage = language;
                startLanguageKnown = languageKnown;
            }
            FaultForTests?.Invoke(splash);
            splash.Place(target);
            splash.StartAnimation();
            if (startLanguageKnown) splash.StartMessages(Localization(startLanguage));
            // Last check before Show; any later Close finds both dispatcher and window set and
            // posts Dismiss.
            lock (gate) if (closeRequested) { splash.Close(); return; }
            splash.Show();
            Interlocked.Exchange(ref shownAt, Environment.TickCount64);
            Dispatcher.Run();
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Fail(error);
        }
    }

    private void Dismiss()
    {
        // With no window to fade, the dispatcher is shut down directly.
        if (window == null)
        {
            dispatcher?.BeginInvokeShutdown(DispatcherPriority.Background);
            return;
        }
        // The fade is used only when requested and motion is not reduced; otherwise the window is
        // dismissed at once.
        window.Dismiss(closeFade && !reducedMotion ? FadeOut : TimeSpan.Zero, handoff);
    }

    private void Fail(Exception error)
    {
        // CompareExchange against null keeps only the first failure message.
        Interlocked.CompareExchange(ref failure, error.GetType().Name + ": " + error.Message, null);
        // Errors while closing are ignored so that reporting a failure cannot throw in turn.
        try { window?.Close(); } catch (Exception closeError) when (closeError is not OutOfMemoryException) { }
    }
}
