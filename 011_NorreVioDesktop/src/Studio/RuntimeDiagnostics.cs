/*
 * Records a bounded, time-stamped event log of keyboard delivery, overlay host observations,
 * application publications and appearance editor window activity, and writes it to a JSON file on
 * demand. Start subscribes to the product's events and Stop or Dispose removes every subscription.
 * WatchEditor re-attaches its editor, window-message and combo box hooks whenever the overlay's
 * editor instance changes, keeping detach actions in a list. Save writes the log together with a
 * fresh state snapshot to a per-process file, then stops recording, so a new Start is needed to
 * capture again.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using NorreVio.Overlay;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Input;

namespace NorreVio.Desktop.Studio;

public sealed class RuntimeDiagnostics : IDisposable
{
    /// <summary>
    /// Anonymous event objects in arrival order, capped at 8192 entries by Add.
    /// </summary>
    private readonly Queue<object> events = new();
    private readonly StudioProductComposition product;
    /// <summary>
    /// Undo actions for every handler attached to the current editor; each runs once and the list
    /// is cleared before the next editor is wired.
    /// </summary>
    private readonly List<Action> detachEditor = [];
    private readonly Stopwatch clock = new();
    private AppearanceEditorWindow? editor;
    private PopupDiagnostics? popupDiagnostics;
    /// <summary>
    /// lastPublication starts at -1 so the first projection revision is always recorded.
    /// </summary>
    private long discarded, lastPublication = -1;
    public bool Enabled { get; private set; }
    public string? LastSavedPath { get; private set; }
    public RuntimeDiagnostics(StudioProductComposition product) => this.product = product;
    public void Start()
    {
        // Repeated Start calls while enabled do nothing, which prevents duplicate subscriptions.
        if (Enabled) return;
        // Each session starts from an empty log, a zero discard count and a restarted clock.
        events.Clear(); discarded = 0; lastPublication = -1;
        clock.Restart(); Enabled = true;
        product.ViewModel.Keyboard.QualificationTrace += Keyboard;
        product.Overlay.Observed += Host;
        product.ViewModel.Changed += Publication;
        WatchEditor();
        Add("Started", Snapshot());
    }
    /// <summary>
    /// Events arriving while disabled are ignored, which also drops late callbacks that fire after
    /// Stop.
    /// </summary>
    private void Add(string stage, object detail)
    {
        if (!Enabled) return;
        // At capacity the oldest event is removed and counted, so a log of 8193 adds keeps the
        // newest 8192 and reports 1 discarded.
        if (events.Count == 8192) { events.Dequeue(); discarded++; }
        // Both the raw Stopwatch tick and elapsed milliseconds since Start are stored; the tick
        // frequency saved with the capture converts ticks to time.
        events.Enqueue(new { timestamp = Stopwatch.GetTimestamp(), monotonicMilliseconds = clock.Elapsed.TotalMilliseconds,
            stage, detail });
    }
    private void Keyboard(KeyboardDeliveryTrace value) => Add("Input",
        new { value.Stage, value.Diagnostic, value.Disposition, value.InputWinner, value.Attempt,
            value.Observation, value.CurrentContext, value.Before, value.Radial,
            value.Submitted, value.DispatcherEntered, value.Finished,
            value.ModifierSampleStarted, value.ModifierSampleFinished });
    /// <summary>
    /// Host observations can replace the editor window, so the editor hooks are rechecked before
    /// popup state is sampled.
    /// </summary>
    private void Host(OverlayHostObservation value)
    {
        Add("OverlayHost", value); WatchEditor(); popupDiagnostics?.Observe("Host");
    }

    private void Publication(object? sender, EventArgs args)
    {
        var current = product.ViewModel.Projection;
        // Change notifications that repeat an already logged revision are skipped, so each
        // application revision appears at most once.
        if (current is null || current.Application.Revision == lastPublication) return;
        lastPublication = current.Application.Revision;
        Add("Application", new { current.Application.Revision,
            current.Application.ActiveProfile,
            current.Application.EditingProfile,
            current.Application.InteractionState,
            current.Application.ContextGeneration,
            current.Application.Playbacks,
            current.Application.Monitoring,
            current.Application.LastMonitoring,
            current.Overlay?.Gameplay });
        WatchEditor();
        popupDiagnostics?.Observe("Application");
    }
    /// <summary>
    /// Returns early while the same editor instance is still shown; when it changes, every hook on
    /// the old one is removed before the new one is wired, and a null editor leaves nothing
    /// attached.
    /// </summary>
    private void WatchEditor()
    {
        var current = product.Overlay.Editor;
        if (ReferenceEquals(editor, current)) return;
        popupDiagnostics?.Dispose();
        popupDiagnostics = null;
        foreach (var detach in detachEditor) detach();
        detachEditor.Clear(); editor = current; if (current is null) return;
        popupDiagnostics = new PopupDiagnostics(
            current, Tree(current).OfType<ComboBox>().ToArray(),
            (stage, detail) => Add(stage, detail));
        // Activation and deactivation share one handler that logs the editor's active flag next to
        // the system foreground window handle.
        void EditorFocus(object? sender, EventArgs args) => Add("EditorFocus",
            new { Active = current.IsActive, Foreground = NativeWindow.GetForegroundWindow().ToInt64() });
        current.Activated += EditorFocus;
        current.Deactivated += EditorFocus;
        detachEditor.Add(() => { current.Activated -= EditorFocus;
            current.Deactivated -= EditorFocus; });
        // The message hook needs the editor's HwndSource; if none exists yet, only the event-based
        // hooks are attached.
        var source = HwndSource.FromHwnd(new WindowInteropHelper(current).Handle);
        IntPtr WindowMessage(IntPtr hwnd, int message, IntPtr w, IntPtr l, ref bool handled)
        {
            // Only this fixed set of message ids is logged; the hook returns 0 and never sets
            // handled, so every message still reaches normal processing.
            if (message is >= 0x0006 and <= 0x0008 or 0x0046 or 0x0047 or 0x0215)
                Add("EditorWindow", new { message, Hwnd = hwnd.ToInt64(),
                    Foreground = NativeWindow.GetForegroundWindow().ToInt64() });
            return 0;
        }
        if (source is not null)
        {
            source.AddHook(WindowMessage);
            // Removal is skipped once the source is disposed.
            detachEditor.Add(() => { if (!source.IsDisposed) source.RemoveHook(WindowMessage); });
        }
        // Combo boxes are found in the editor's visual tree as it exists now; each logs its open
        // state, mouse capture owner and keyboard focus type on every open and close.
        foreach (var box in Tree(current).OfType<ComboBox>())
        {
            void Changed(object? sender, EventArgs args) => Add("AppearancePopup",
                new { AutomationId = AutomationProperties.GetAutomationId(box),
                    IsOpen = box.IsDropDownOpen, MouseCapture = Mouse.Captured?.GetType().Name,
                    Focus = System.Windows.Input.Keyboard.FocusedElement?.GetType().Name,
                    Foreground = NativeWindow.GetForegroundWindow().ToInt64() });
            box.DropDownOpened += Changed; box.DropDownClosed += Changed;
            detachEditor.Add(() => { box.DropDownOpened -= Changed; box.DropDownClosed -= Changed; });
        }
    }
    /// <summary>
    /// Depth-first, pre-order walk that yields the root first and then each child subtree in index
    /// order.
    /// </summary>
    private static IEnumerable<DependencyObject> Tree(DependencyObject value)
    {
        yield return value;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(value); i++)
            foreach (var child in Tree(VisualTreeHelper.GetChild(value, i))) yield return child;
    }
    private object Snapshot()
    {
        // Profile details are gathered only when an active profile exists; otherwise those fields
        // serialize as null.
        var session = product.Session; var view = session.View; var overlay = session.GetOverlaySnapshot();
        var profile = view.ActiveProfile is { } activeProfile
            ? session.EffectiveProfile8(activeProfile)
            : null;
        return new { view.ActiveProfile, view.EditingProfile, view.ActivePage, view.ContextGeneration,
            view.InteractionState, view.Profiles,
            Step = profile?.Content.Revision, PageBinding = profile?.Content.NextPageBinding,
            Style = profile?.Appearance.SelectedStyle, profile?.Behavior,
            PhysicalObserver = product.Input.PhysicalObserverRunning, HookFault = product.Input.Fault,
            HostAvailability = overlay.HostAvailability,
            overlay.WindowGeneration, overlay.VisibleConfirmed, overlay.PageLocalInputEligible,
            overlay.VisibilityRequested, overlay.EditorGeneration, overlay.InteractionTransition,
            overlay.PublicationSequence,
            GameplayRadial = session.GetRadialSession(),
            Hwnd = product.Overlay.Hwnd.ToInt64(),
            WindowVisible = product.Overlay.Hwnd != 0 && NativeWindow.IsWindowVisible(product.Overlay.Hwnd),
            product.Overlay.Monitor, OverlayLayout = product.Overlay.Layout?.Size.ToString(),
            GameplayDisplay = session.GetGameplayPresentation(),
            view.Monitoring, view.LastMonitoring,
            session.Settings.MonitoringEnabled, session.Settings.LocalOutput.Mode,
            Endpoint = session.Settings.LocalOutput.Endpoint is { } endpoint
                ? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(endpoint.Value)))
                : null,
            product.ViewModel.Microphones.Status,
            Receiver = "No receiver or acoustic proof. Input is the existing observed source; injected input remains rejected." };
    }
    /// <summary>
    /// Logs a Capture snapshot, overwrites the per-process file under local application data,
    /// records its path and then stops, so events after saving are not recorded.
    /// </summary>
    public string Save()
    {
        Add("Capture", Snapshot());
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NorreVio", "Logs", $"runtime-{Environment.ProcessId}.json");
        // Creates the Logs folder if it is missing so the write cannot fail on a fresh profile.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, CaptureJson());
        LastSavedPath = path; Stop(); return path;
    }
    internal string CaptureJson()
    {
        popupDiagnostics?.Observe("Capture");
        // Events are copied to an array at this moment, and a second snapshot is taken for the
        // file body; enums serialize as names.
        return JsonSerializer.Serialize(new { CapturedUtc = DateTimeOffset.UtcNow, Environment.ProcessId,
            TimestampFrequency = Stopwatch.Frequency, DiscardedEvents = discarded,
            Events = events.ToArray(), StateSnapshot = Snapshot() },
            new JsonSerializerOptions { WriteIndented = true, Converters = { new JsonStringEnumConverter() } });
    }
    /// <summary>
    /// Reverses every subscription made by Start and WatchEditor and clears the editor reference,
    /// so a later Start re-wires the current editor.
    /// </summary>
    private void Stop()
    {
        if (!Enabled) return;
        Enabled = false;
        product.ViewModel.Keyboard.QualificationTrace -= Keyboard;
        product.Overlay.Observed -= Host;
        product.ViewModel.Changed -= Publication;
        popupDiagnostics?.Dispose(); popupDiagnostics = null;
        foreach (var detach in detachEditor) detach();
        detachEditor.Clear(); editor = null; clock.Stop();
    }
    public void Dispose() => Stop();
}
