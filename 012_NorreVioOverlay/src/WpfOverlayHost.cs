/*
 * Hosts the overlay as a borderless, transparent, non-activating WPF window that mirrors the views
 * an ApplicationSession publishes. ReadAsync carries each publication onto the dispatcher, where
 * Present measures a layout, places the HWND, draws the view on the surface and rebuilds the
 * interaction chrome (drag grip, profile selector, edit button, page buttons, shortcut strip and
 * corner resize thumbs). Host requests such as show, hide, open or close editor and retire arrive
 * through ExecuteAsync. Before any request touches native state, it is checked against the highest
 * request sequence recorded so far and against the session's currency checks. Timers and WinEvent
 * hooks re-raise the window to keep it in front. Start must run first, and DisposeAsync cancels
 * the reader and then closes the windows on the dispatcher.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Localization;
using NorreVio.Localization.Wpf;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace NorreVio.Overlay;

/// <summary>
/// Implements the session-facing IOverlayHost contract. Almost all fields are read and written on
/// the dispatcher thread that constructed the host. The exceptions are latestRequest,
/// retirementQueued and languageQueued, which are written from other threads through Interlocked or
/// volatile access.
/// </summary>
public sealed class WpfOverlayHost : IOverlayHost, IAsyncDisposable
{
    /// <summary>
    /// Holds one corner-resize drag: the thumb, the editor and host tokens and starting view that
    /// must stay current, the starting screen pointer, the starting scale, the scale ceiling and
    /// the corner's motion vector. Appearance follows each applied proposal. Pending holds the
    /// latest unapplied scale. Moved flips once the pointer has travelled 3 pixels.
    /// </summary>
    private sealed class ResizeGesture
    {
        internal readonly Thumb Handle;
        internal readonly AppearanceEditToken Editor;
        internal readonly OverlayHostToken Host;
        internal readonly Point Pointer;
        internal readonly double Scale;
        internal readonly double Maximum;
        internal readonly Vector Motion;
        internal readonly OverlayView View;
        internal ProfileAppearance Appearance;
        internal double? Pending;
        internal bool Moved;

        public ResizeGesture(Thumb handle, AppearanceEditToken editor, OverlayHostToken host,
            Point pointer, double scale, double maximum, Vector motion, OverlayView view)
        {
            Handle = handle; Editor = editor; Host = host; Pointer = pointer;
            Scale = scale; Maximum = maximum; Motion = motion; View = view;
            // The null-forgiving read holds because BeginResize only constructs a gesture after
            // matching view.EffectiveAppearance against a non-null pattern.
            Appearance = view.EffectiveAppearance!;
        }
    }
    /// <summary>
    /// These are the standard Win32 message and WinEvent ids. The location-change id is the upper
    /// bound of the show-to-location-change hook range in ConfigureOrder.
    /// </summary>
    private const int WM_SETFOCUS = 0x0007;
    private const uint EVENT_OBJECT_LOCATIONCHANGE = 0x800B;
    /// <summary>
    /// Coalesces resize pointer moves. MoveResize stores a pending scale and starts this timer, and
    /// FlushResize applies at most one proposal per tick.
    /// </summary>
    private readonly DispatcherTimer resizeProposals;
    private readonly Dictionary<OverlayCorner, Thumb> resizeHandles = [];
    private ResizeGesture? resize;
    private readonly ApplicationSession session;
    private readonly Dispatcher dispatcher;
    private readonly IOverlayMonitors monitors;
    /// <summary>
    /// Turns a Binding into display text for slots, navigation and shortcuts. The constructor
    /// defaults it to BindingPresentation.Format.
    /// </summary>
    private readonly Func<Binding, string> bindingLabel;
    /// <summary>
    /// Cancelled by DisposeAsync, which ends the ReadAsync enumeration and any dispatcher
    /// invocation it is still waiting on.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Ticks every 16 ms at render priority while surface feedback is animating, and stops itself
    /// once it is not.
    /// </summary>
    private readonly DispatcherTimer animation;
    /// <summary>
    /// Periodic 2-second re-raise, used for the Compatibility topmost strategies.
    /// </summary>
    private readonly DispatcherTimer compatibility;
    /// <summary>
    /// Debounce timer for event-driven re-raises that QueueOrder starts. Its interval switches
    /// between 50 and 250 ms.
    /// </summary>
    private readonly DispatcherTimer events;
    /// <summary>
    /// Keeps the callback handed to the native hooks reachable for as long as they are registered.
    /// StopHooks clears it only after unhooking.
    /// </summary>
    private NativeWindow.WinEvent? winEvent;
    /// <summary>
    /// Handles of the registered WinEvent hooks. ConfigureOrder treats exactly three as full
    /// observation.
    /// </summary>
    private readonly List<nint> eventHooks = [];
    private StateSubscription? subscription;
    private Task? reader;
    private Window? window;
    private AppearanceEditorWindow? editor;
    private HwndSource? source;
    private Canvas? root;
    private ComboBox? selector;
    private Button? appearanceEntry;
    private Button? previousPage;
    private Button? nextPage;
    private StackPanel? shortcutStrip;
    private Border? grip;
    private nint hwnd;
    private nint externalForeground;
    private OverlayHostToken? token;
    private OverlayView? presented;
    private OverlayLayout? layout;
    private MonitorResolution? monitor;
    /// <summary>
    /// Window lifetime number. PrepareWindow always raises it above both its old value and the
    /// session's recorded window generation.
    /// </summary>
    private long generation;
    /// <summary>
    /// Incremented for every fresh OverlayLayoutEngine.Measure, so each measured layout carries a
    /// distinct number.
    /// </summary>
    private long geometryGeneration;
    /// <summary>
    /// Highest RequestSequence seen by ExecuteAsync. A request whose own sequence differs from it
    /// at execution time is stale.
    /// </summary>
    private long latestRequest;
    /// <summary>
    /// PublicationSequence of the last applied view. Zero means nothing has been presented in this
    /// window lifetime, and ExecuteAsync then presents with seed set.
    /// </summary>
    private long lastPublication;
    private bool disposed;
    /// <summary>
    /// Set while code assigns selector.SelectedValue, so the resulting SelectionChanged does not
    /// start a profile switch.
    /// </summary>
    private bool projecting;
    /// <summary>
    /// True only inside CloseWindows, so the window's Closed handler does not treat an owned close
    /// as an unexpected destruction.
    /// </summary>
    private bool retiring;
    /// <summary>
    /// True between a session lock and unlock notification. While it is set, all order repair is
    /// off.
    /// </summary>
    private bool locked;
    private bool topologyQueued;
    private bool orderQueued;
    /// <summary>
    /// Written by ExecuteAsync on the caller's thread as soon as a Retire for the current token
    /// arrives, before the dispatcher runs it. Present and the order checks then stop at once.
    /// </summary>
    private volatile bool retirementQueued;
    /// <summary>
    /// OverlaySurface.Now value at the last successful raise. The events timer compares it against
    /// 250 to space event-driven raises.
    /// </summary>
    private double lastRaise;
    /// <summary>
    /// Bumped for each hook registration and by StopHooks. A callback captured under an older value
    /// ignores every notification.
    /// </summary>
    private long orderGeneration;
    private string? orderDiagnostic;
    private string? orderObservationDiagnostic;
    /// <summary>
    /// Open position-drag edit from BeginDrag. While it is set, PlaceCurrent will not move the
    /// window.
    /// </summary>
    private AppearanceBase? drag;
    /// <summary>
    /// Screen pointer and window bounds captured at drag start. MoveDrag offsets the bounds by the
    /// pointer delta.
    /// </summary>
    private Point dragPointer;
    private Rect dragBounds;
    private bool editorFitQueued;
    /// <summary>
    /// Set whenever the layout is remeasured. The next Show from hidden cloaks the window until
    /// fresh frames have rendered.
    /// </summary>
    private bool hiddenFrameStale;
    private bool revealCloaked;
    /// <summary>
    /// Each BeginReveal and EndReveal advances this, so a frame or fallback callback from an
    /// earlier reveal does nothing.
    /// </summary>
    private long revealSequence;
    private EventHandler? revealFrame;
    private DispatcherTimer? revealFallback;
    /// <summary>
    /// Zero or one, swapped with Interlocked, so any burst of language notifications queues a
    /// single refresh.
    /// </summary>
    private int languageQueued;
    /// <summary>
    /// LocalizationService revision the current layout labels were produced under.
    /// </summary>
    private long textRevision;
    /// <summary>
    /// Last FormatSizingPages result, keyed by the source array and the localization revision.
    /// </summary>
    private (ImmutableArray<OverlaySizingPage> Source, long Revision, ImmutableArray<OverlaySizingPage> Formatted)? sizingFormat;

    /// <summary>
    /// Returns true when two views differ only in the listed fields. It overwrites those fields in
    /// a copy of before with after's values, then uses record equality. Record equality compares
    /// ImmutableArray members by their underlying array, so each array is then compared
    /// element-wise through SameItems. Slots may change only BindingDisplay and Health, and sizing
    /// pages only their slots' BindingDisplay.
    /// </summary>
    internal static bool SamePresentationFacts(OverlayView before, OverlayView after) =>
        // Revision, localization, settled selection and current monitor only change
        // geometry viewing. Any other Overlay fact invalidates the retained metrics.
        (before with
        {
            PublicationSequence = after.PublicationSequence,
            ContentPublicationSequence = after.ContentPublicationSequence,
            LocalIntentDurabilityStatus = after.LocalIntentDurabilityStatus,
            NavigationBindingDisplay = after.NavigationBindingDisplay,
            InteractionShortcutDisplay = after.InteractionShortcutDisplay,
            ActivationShortcutDisplay = after.ActivationShortcutDisplay,
            OrderedPageLocalSlots = after.OrderedPageLocalSlots,
            SizingPages = after.SizingPages,
            EligibilityReasons = after.EligibilityReasons,
            Diagnostics = after.Diagnostics,
            ProfileChoices = after.ProfileChoices,
            Gameplay = after.Gameplay,
            GameplayPresentationByOwner = after.GameplayPresentationByOwner,
            ProfileSelectionEntry = before.ProfileSelectionEntry is null || after.ProfileSelectionEntry is null ? before.ProfileSelectionEntry : before.ProfileSelectionEntry with
            {
                ApplicationRevision = after.ProfileSelectionEntry.ApplicationRevision
            }
        } == after) &&
        SameItems(before.OrderedPageLocalSlots, after.OrderedPageLocalSlots,
            static (a, b) => a with { BindingDisplay = b.BindingDisplay, Health = b.Health } == b && SameItems(a.Health, b.Health)) &&
        SameItems(before.SizingPages, after.SizingPages,
            static (a, b) => a.Title == b.Title && SameItems(a.Slots, b.Slots, static (x, y) => x with { BindingDisplay = y.BindingDisplay } == y)) &&
        SameItems(before.EligibilityReasons, after.EligibilityReasons) &&
        SameItems(before.Diagnostics, after.Diagnostics) &&
        SameItems(before.ProfileChoices, after.ProfileChoices) &&
        SameGameplay(before.Gameplay, after.Gameplay) &&
        SameItems(before.GameplayPresentationByOwner, after.GameplayPresentationByOwner, SameOwner);

    /// <summary>
    /// Same technique for gameplay: the sequence and both arrays are copied over for record
    /// equality, and the arrays are then compared item by item.
    /// </summary>
    private static bool SameGameplay(GameplayPresentation a, GameplayPresentation b) =>
        (a with
        {
            PublicationSequence = b.PublicationSequence,
            PageOwners = b.PageOwners,
            Operations = b.Operations
        } == b) && SameItems(a.PageOwners, b.PageOwners, SameOwner) &&
        SameItems(a.Operations, b.Operations);

    /// <summary>
    /// Owner presentations match when all non-array fields are equal and each of the four playback
    /// id lists has the same ids in the same order.
    /// </summary>
    private static bool SameOwner(GameplayOwnerPresentation a, GameplayOwnerPresentation b) =>
        (a with
        {
            ActivePlaybackIds = b.ActivePlaybackIds,
            PendingPlaybackIds = b.PendingPlaybackIds,
            StopRequestedPlaybackIds = b.StopRequestedPlaybackIds,
            UncertainTerminalPlaybackIds = b.UncertainTerminalPlaybackIds
        } == b) && SameItems(a.ActivePlaybackIds, b.ActivePlaybackIds) &&
        SameItems(a.PendingPlaybackIds, b.PendingPlaybackIds) &&
        SameItems(a.StopRequestedPlaybackIds, b.StopRequestedPlaybackIds) &&
        SameItems(a.UncertainTerminalPlaybackIds, b.UncertainTerminalPlaybackIds);

    /// <summary>
    /// Element-wise comparison. A default array equals only another default array, so default and
    /// empty differ. Mismatched lengths fail before any element is compared. Example: [1,2] against
    /// [1,2] gives true, and [1,2] against [2,1] gives false at index 0.
    /// </summary>
    private static bool SameItems<T>(ImmutableArray<T> a, ImmutableArray<T> b,
        Func<T, T, bool>? equals = null)
    {
        if (a.IsDefault || b.IsDefault) return a.IsDefault == b.IsDefault;
        if (a.Length != b.Length) return false;
        equals ??= EqualityComparer<T>.Default.Equals;
        for (var i = 0; i < a.Length; i++)
            if (!equals(a[i], b[i])) return false;
        return true;
    }

    /// <summary>
    /// True from BeginResize until CancelResize clears the gesture.
    /// </summary>
    public bool IsResizing => resize is not null;

    /// <summary>
    /// A gesture stays valid only while its host token and visible editor token are unchanged and
    /// the edit, profile, context and page generations still match. Interaction must also be
    /// settled and not in transition. The appearance must equal the one last applied. Monitor
    /// preference, titles, page count and navigation binding must match the starting view.
    /// MoveResize, FlushResize and Present cancel the gesture when this returns false.
    /// </summary>
    private bool ResizeCurrent(OverlayView view)
    {
        if (resize is not { } current || disposed || retirementQueued ||
            token != current.Host ||
            editor is not { IsVisible: true } visibleEditor ||
            visibleEditor.Token != current.Editor ||
            view.EditorGeneration != current.Editor.EditorGeneration ||
            view.PresentationProfileId != current.Editor.PageContext.ProfileId ||
            view.ContextGeneration != current.Editor.PageContext.ContextGeneration ||
            view.PageGeneration != current.Editor.PageContext.PageGeneration ||
            !view.InteractionState || view.InteractionTransition ||
            view.EffectiveAppearance != current.Appearance ||
            view.LocalPreferences.PreferredMonitor != current.View.LocalPreferences.PreferredMonitor ||
            view.ProfileTitle != current.View.ProfileTitle ||
            view.PageTitle != current.View.PageTitle || view.PageCount != current.View.PageCount ||
            view.NavigationBindingIdentity != current.View.NavigationBindingIdentity)
            return false;
        // Only slot id, label and binding identity are compared, in order. A slot's position or
        // health change therefore does not cancel a resize.
        return view.OrderedPageLocalSlots
            .Select(s => (s.SlotId, s.Label, s.BindingIdentity))
            .SequenceEqual(current.View.OrderedPageLocalSlots
                .Select(s => (s.SlotId, s.Label, s.BindingIdentity)));
    }

    private void UpdateResizeHandles(OverlayView view)
    {
        if (root is null || layout is null) return;
        // Handles are created once per corner; Left/Top are the only
        // per-Appearance relation.
        if (editor is not ({ IsVisible: true }) ||
            editor.Token.EditorGeneration != view.EditorGeneration ||
            !view.InteractionState || view.InteractionTransition ||
            layout.Limitation is not null || retirementQueued)
        {
            // Leaving editing, an open limitation or a queued retirement removes every thumb. A
            // later call recreates them.
            CancelResize();
            foreach (var handle in resizeHandles.Values) root.Children.Remove(handle);
            resizeHandles.Clear();
            return;
        }
        // One thumb per OverlayCorner value, created on first need and repositioned on every later
        // call.
        foreach (var corner in Enum.GetValues<OverlayCorner>())
        {
            if (!resizeHandles.TryGetValue(corner, out var handle))
            {
                // The thumb's template is a single bordered box, with no default thumb chrome.
                var face = new FrameworkElementFactory(typeof(Border));
                face.SetValue(Border.BackgroundProperty,
                    OverlayLayoutEngine.Brush("#18232C"));
                face.SetValue(Border.BorderBrushProperty,
                    OverlayLayoutEngine.Brush("#65D9FF"));
                face.SetValue(Border.BorderThicknessProperty,
                    new Thickness(2));
                face.SetValue(Border.CornerRadiusProperty,
                    new CornerRadius(3));
                face.SetValue(FrameworkElement.MarginProperty, new Thickness(2));
                // Top-left and bottom-right share the diagonal cursor; the other two corners use
                // the opposite diagonal.
                handle = new Thumb
                {
                    Width = 16, Height = 16, Focusable = false,
                    Cursor = corner is OverlayCorner.TopLeft or OverlayCorner.BottomRight
                        ? Cursors.SizeNWSE : Cursors.SizeNESW,
                    Template = new ControlTemplate(typeof(Thumb))
                    {
                        VisualTree = face
                    }
                };
                // Name and help text are bound to localization keys, so they follow language
                // changes without a rebuild.
                Loc.Bind(handle, AutomationProperties.NameProperty, "Overlay.Resize." + corner);
                AutomationProperties.SetAutomationId(handle, "OverlayResize" + corner);
                Loc.Bind(handle, AutomationProperties.HelpTextProperty,
                    "Overlay.Resize.Help");
                Loc.Bind(handle, FrameworkElement.ToolTipProperty, "Overlay.Resize.Tooltip");
                // Each closure captures its corner and thumb. WPF's DragCompleted reports a
                // cancelled drag, which FinishResize uses to decide whether to apply.
                handle.DragStarted += (_, _) => BeginResize(corner, handle);
                handle.DragDelta += (_, _) => MoveResize();
                handle.DragCompleted += (_, e) => FinishResize(e.Canceled);
                resizeHandles.Add(corner, handle);
                root.Children.Add(handle);
                // The Z index keeps the thumbs above the grip and other chrome on the same canvas.
                Panel.SetZIndex(handle, 20);
            }
            // Right-hand thumbs sit flush with the root's right edge, clamped at zero. For
            // example, a root 240 wide gives Left 224; a root 10 wide gives 0.
            Canvas.SetLeft(handle, corner is OverlayCorner.TopRight or OverlayCorner.BottomRight
                ? Math.Max(0, root.Width - handle.Width) : 0);
            Canvas.SetTop(handle, corner is OverlayCorner.BottomLeft or OverlayCorner.BottomRight
                ? Math.Max(0, root.Height - handle.Height) : 0);
        }
    }

    /// <summary>
    /// Starts a corner resize from a fresh session snapshot. If any precondition fails, the thumb
    /// drag is cancelled so no gesture exists.
    /// </summary>
    private void BeginResize(OverlayCorner corner, Thumb handle)
    {
        var view = session.GetOverlaySnapshot();
        if (window is null ||
            editor is null || layout is null || monitor is null ||
            token is null ||
            !handle.IsMouseCaptured ||
            editor.Token.EditorGeneration != view.EditorGeneration ||
            !view.InteractionState || view.InteractionTransition ||
            view.EffectiveAppearance is not { } appearance || layout.Limitation is not null ||
            retirementQueued)
        {
            // Cancelling the thumb's own drag stops DragDelta and DragCompleted for this attempt.
            // resize is still null, so FinishResize returns at once.
            handle.CancelDrag();
            return;
        }
        // A position drag and a resize must not run together, so any open position edit is ended
        // first.
        CancelDrag();
        // Records the external foreground before the resize takes input, so leaving interaction
        // can restore it.
        RememberExternalFocus();
        var bounds = NativeWindow.Bounds(hwnd);
        // Largest scale whose layout still fits the monitor's work area in device-independent
        // units. Example: 1920 px at Dpi 144 is 1280 DIP; with a layout width of 400 that gives
        // 3.2, and the smaller of the width and height ratios wins.
        var maximum = Math.Min(
            monitor.Monitor.WorkPixels.Width * 96 / monitor.Monitor.Dpi / layout.Size.Width,
            monitor.Monitor.WorkPixels.Height * 96 / monitor.Monitor.Dpi / layout.Size.Height);
        // layout.Scale is the tolerance-accepted host Proposal, not always the Appearance.
        resize = new ResizeGesture(handle, editor.Token, token, window.PointToScreen(Mouse.GetPosition(window)),
            layout.Scale, Math.Min(editor.MaximumScale, maximum),
            OverlayResizeGeometry.CornerMotion(corner,
                new(bounds.Width / layout.Scale, bounds.Height / layout.Scale),
                appearance.Position), view);
        // The trace records which corner began the gesture.
        Trace("ResizeStarted", detail: corner.ToString());
    }

    /// <summary>
    /// Converts the pointer's screen displacement into a pending scale, clamped by
    /// OverlayResizeGeometry.Scale between the editor minimum and the gesture maximum.
    /// </summary>
    private void MoveResize()
    {
        if (resize is not { } gesture || window is null || editor is null) return;
        if (!this.ResizeCurrent(session.GetOverlaySnapshot()))
        {
            this.CancelResize();
            return;
        }
        var motion = window.PointToScreen(Mouse.GetPosition(window)) - gesture.Pointer;
        // Moves under 3 pixels are ignored until the gesture first counts as moved. After that
        // every delta produces a proposal.
        if (!gesture.Moved && motion.Length < 3) return;
        gesture.Moved = true;
        gesture.Pending = OverlayResizeGeometry.Scale(
            gesture.Scale, motion, gesture.Motion, editor.MinimumScale, gesture.Maximum);
        // Started only when idle, so continuous movement produces periodic flushes instead of one
        // apply per mouse event.
        if (!resizeProposals.IsEnabled) resizeProposals.Start();
    }

    /// <summary>
    /// Applies the pending scale through the editor, at most once per proposal.
    /// </summary>
    private void FlushResize()
    {
        resizeProposals.Stop();
        if (resize is not { } gesture || gesture.Pending is not { } proposal || editor is null) return;
        // The proposal is cleared before any check, so a cancelled or skipped proposal is never
        // retried.
        gesture.Pending = null;
        if (!this.ResizeCurrent(session.GetOverlaySnapshot()))
        {
            this.CancelResize();
            return;
        }
        // Stop retargeting once Appearance and snapped monitor Layout agree.
        if (layout is { } measured && Math.Abs(proposal - measured.Scale) < .005 &&
            gesture.Appearance.Scale > measured.Scale + .005) return;
        // A proposal equal to the current appearance scale would publish nothing new.
        if (Math.Abs(proposal - gesture.Appearance.Scale) < .00001) return;
        // The editor owns the appearance edit. If it refuses, the gesture ends.
        if (!editor.ApplyCornerScale(proposal))
        {
            this.CancelResize();
            return;
        }
        // Re-reads the appearance the session now holds, so ResizeCurrent's equality check matches
        // the next publication instead of cancelling it.
        gesture.Appearance = session.GetOverlaySnapshot().EffectiveAppearance!;
        // Presents at once instead of waiting for the publication, so the window tracks the
        // pointer.
        Present(session.GetOverlaySnapshot(), seed: false);
        Trace("ResizeApplied", detail: proposal.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
    }

    private void FinishResize(bool cancelled)
    {
        if (resize is null)
            return;
        // A coalesced proposal exists before ProposalApplied, but has not
        // changed Appearance. The Gesture owns that transient value: final
        // release applies it once; Cancellation discards it without Publication.
        if (!cancelled)
        {
            // Recomputes the final proposal from the release position, then flushes it, before the
            // gesture is cleared.
            this.MoveResize();
            this.FlushResize();
        }
        this.CancelResize();
        Trace(cancelled ? "ResizeCancelled" : "ResizeReleased");
    }

    /// <summary>
    /// resize is cleared before the thumb's drag is cancelled. The DragCompleted raised by
    /// CancelDrag reaches FinishResize, which then returns because resize is null.
    /// </summary>
    private void CancelResize()
    {
        this.resizeProposals.Stop();
        var gesture = this.resize;
        this.resize = null;
        // Never retarget or dismiss the editor during cancellation; Appearance
        // remains the last explicitly released single coordinate.
        if (gesture is not null && gesture.Handle.IsDragging)
            gesture.Handle.CancelDrag();
    }
    /// <summary>
    /// Native raise and hook registration behind settable delegates. ConfigureOrder and Reassert
    /// call these instead of NativeWindow directly.
    /// </summary>
    internal Action<IntPtr> OrderRaise { get; set; } = NativeWindow.Raise;
    internal Func<uint, uint, NativeWindow.WinEvent, IntPtr> OrderObserve { get; set; } =
        (first, last, callback) => NativeWindow.SetWinEventHook(first, last, 0, callback, 0, 0, 0);
    /// <summary>
    /// The surface does not take mouse input, so clicks reach the grip, selector, buttons and
    /// thumbs on the same canvas.
    /// </summary>
    public OverlaySurface Surface { get; } = new() { IsHitTestVisible = false };
    public Window? Window => window;
    public AppearanceEditorWindow? Editor => editor;
    public OverlayHostToken? Token => token;
    public IntPtr Hwnd => hwnd;
    public OverlayView? Presented => presented;
    public OverlayLayout? Layout => layout;
    public MonitorResolution? Monitor => monitor;
    public string? Diagnostic { get; private set; }
    public long LastPresentedPublicationSequence => lastPublication;
    /// <summary>
    /// Reports the topmost strategy, whether WS_EX_TOPMOST is set on the HWND, the hook count,
    /// whether the compatibility timer runs, and the lock state.
    /// </summary>
    public OverlayOrderStatus OrderStatus => new(
        presented?.LocalPreferences.TopmostStrategy,
        hwnd != 0 && (NativeWindow.GetStyle(hwnd, NativeWindow.GWL_EXSTYLE) & NativeWindow.WS_EX_TOPMOST) != 0,
        eventHooks.Count,
        compatibility.IsEnabled,
        locked);
    public event Action<OverlayHostObservation>? Observed;

    /// <summary>
    /// Joins the raise diagnostic and the observation diagnostic with a space when both exist;
    /// otherwise it returns whichever one is set.
    /// </summary>
    private string? OrderDiagnostic => orderDiagnostic is not null && orderObservationDiagnostic is not null
        ? $"{orderDiagnostic} {orderObservationDiagnostic}" : orderDiagnostic ?? orderObservationDiagnostic;

    /// <summary>
    /// Must be constructed on the dispatcher thread, as VerifyAccess enforces. It creates no
    /// window; Start does that.
    /// </summary>
    public WpfOverlayHost(ApplicationSession session,
        Dispatcher dispatcher, IOverlayMonitors? monitors = null,
        Func<Binding, string>? bindingLabel = null)
    {
        this.session = session; this.dispatcher = dispatcher;
        this.monitors = monitors ?? new WindowsOverlayMonitors();
        this.bindingLabel = bindingLabel ?? BindingPresentation.Format;
        Surface.RadialIndicator.ReadCurrent = session.GetOverlaySnapshot;
        dispatcher.VerifyAccess();
        // The tick repaints the surface and stops the timer as soon as feedback reports no
        // animation at the current time.
        animation = new(TimeSpan.FromMilliseconds(16), DispatcherPriority.Render, (sender, _) =>
        {
            Surface.InvalidateVisual();
            if (!Surface.Feedback.Animating(OverlaySurface.Now)) ((DispatcherTimer)sender!).Stop();
        }, dispatcher);
        compatibility = new(TimeSpan.FromSeconds(2), DispatcherPriority.Background,
            (_,_) => Reassert(false), dispatcher);
        // If a raise happened less than 250 ms ago, the tick requeues itself at a 250 ms interval.
        // Otherwise it raises and resets to 50 ms. A storm of foreign window events therefore
        // cannot raise more than about four times a second.
        events = new(TimeSpan.FromMilliseconds(50), DispatcherPriority.Background,
            (sender,_) =>
            {
                var timer = (DispatcherTimer)sender!;
                timer.Stop(); orderQueued = false;
                if (OverlaySurface.Now - lastRaise < 250)
                { timer.Interval = TimeSpan.FromMilliseconds(250); QueueOrder(); return; }
                timer.Interval = TimeSpan.FromMilliseconds(50); Reassert(true);
            }, dispatcher);
        // The DispatcherTimer constructor that takes a callback starts the timer immediately, so
        // each timer is stopped right after construction and runs only when started later.
        animation.Stop(); compatibility.Stop(); events.Stop();
        resizeProposals = new(TimeSpan.FromMilliseconds(50), DispatcherPriority.Input,
            (_,_) => FlushResize(), dispatcher);
        resizeProposals.Stop();
        // Weak subscription to every property change of the localization service; the empty name
        // means all properties.
        PropertyChangedEventManager.AddHandler(
            LocalizationService.Current, LanguageChanged, string.Empty);
    }

    /// <summary>
    /// Creates the hidden window and then subscribes. A second call after a successful start
    /// throws.
    /// </summary>
    public void Start()
    {
        dispatcher.VerifyAccess();
        if (subscription is not null) throw new InvalidOperationException("Host already started.");
        try
        {
            // If preparation fails, no subscription is created, so subscription stays null and a
            // later Start can retry.
            PrepareWindow();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Retain the owned degraded Composition and let Orchestration
            // retry without terminating Input.
            Diagnostic ??= "Overlay initialization failed: " + exception.Message;
            Trace("InitializationUnavailable", detail: Diagnostic);
            return;
        }
        // The subscription opens only after the window and token exist, so the first publication
        // has a target.
        subscription = session.SubscribeOverlay();
        reader = ReadAsync();
    }

    // Orchestration calls this only after Published. Native settlement becomes the
    // ordered Input admission barrier before any synthetic Gameplay event runs.
    public Task SettleGameplayAsync()
    {
        // Runs on the dispatcher. It throws while interaction is still active or in transition, so
        // gameplay does not proceed over an interacting overlay.
        return dispatcher.InvokeAsync(() =>
        {
            var view = session.GetOverlaySnapshot();
            if (view.InteractionState || view.InteractionTransition)
                throw new InvalidOperationException(
                    "Gameplay transition was superseded before native settlement.");
            // An editor whose generation no longer matches the view is closed before settlement.
            if (editor is not null &&
                editor.Token.EditorGeneration != view.EditorGeneration) CloseEditor();
            // A position drag left open is ended through the session, and capture is released.
            if (drag is { } abandonedDrag)
            {
                session.EndAppearanceEdit(abandonedDrag.EditToken);
                drag = null;
                Mouse.Capture(null);
            }
            // Current Composition first pauses alpha-only native feedback. This
            // strict HWND/Dispatcher barrier then orders every older PostMessage
            // event before the synthetic Gameplay Task observes settlement.
            if (hwnd != IntPtr.Zero)
                NativeWindow.Gameplay(hwnd, true);
            // Redraws the non-interactive view after native gameplay mode has been set.
            Present(view, seed: false);
            Trace("GameplayNativeSettled");
        }).Task;
    }

    /// <summary>
    /// Idempotent while a window exists. After disposal it does nothing.
    /// </summary>
    private void PrepareWindow()
    {
        if (disposed || window is not null) return;
        try
        {
            // The canvas holds the surface first; chrome elements are added after it and stack
            // above.
            root = new() { Children = { Surface } };
            // Transparent, non-activated and off the taskbar. The size and position are
            // placeholders until Present measures a layout.
            window = new()
            {
                WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true, Background = Brushes.Transparent,
                ShowActivated = false, ShowInTaskbar = false, Width = 240, Height = 120,
                WindowStartupLocation = WindowStartupLocation.Manual, Left = 0, Top = 0,
                UseLayoutRounding = true, Content = root
            };
            Loc.Bind(window, Window.TitleProperty, "Overlay.Title");
            Loc.BindLanguage(window, false);
            // Loads the overlay theme from this assembly's resources into the window.
            window.Resources.MergedDictionaries.Add(new()
            {
                Source = new("/NorreVio.Overlay;component/OverlayTheme.xaml", UriKind.Relative)
            });
            // Runs while EnsureHandle below creates the HWND. It installs the message hook, sets
            // gameplay mode and registers for session notifications. A registration failure throws
            // into this method's catch.
            window.SourceInitialized += (_,_) =>
            {
                hwnd = new WindowInteropHelper(window).Handle;
                source = HwndSource.FromHwnd(hwnd);
                source.AddHook(Hook);
                NativeWindow.Gameplay(hwnd, true);
                if (!NativeWindow.WTSRegisterSessionNotification(hwnd,
                    NativeWindow.NOTIFY_FOR_THIS_SESSION))
                    throw new Win32Exception();
            };
            // An unexpected close, while not retiring or disposed, disconnects the current token
            // with a diagnostic.
            window.Closed += (_,_) =>
            {
                if (!retiring && !disposed && token is not null)
                {
                    Diagnostic = "Overlay HWND was destroyed outside its owned retirement.";
                    session.DisconnectOverlayHost(token, Diagnostic, false);
                }
            };
            // Creates the native window without showing it; it stays hidden until a Show request.
            hwnd = new WindowInteropHelper(window).EnsureHandle();
            // Attachments may precede the HWND being prepared, but the HWND itself
            // must never reuse an earlier lifetime. Occupy the saved HWND before
            // connecting the typed token; Authority records the exact published tuple.
            generation = Math.Max(generation, session.GetOverlaySnapshot().WindowGeneration ?? 0) + 1;
            token = session.ConnectOverlayHost(this, generation);
            // Per-lifetime counters restart, so the first Present of the new window is seeded.
            latestRequest = 0; lastPublication = 0; retirementQueued = false;
            Trace("PreparedHidden");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Partial state is torn down and any connected token is disconnected before the
            // exception propagates to Start or Retire.
            CloseWindows();
            Diagnostic = "Overlay initialization failed: " + exception.Message;
            if (token is { } failed) session.DisconnectOverlayHost(failed, Diagnostic, false);
            throw;
        }
    }

    /// <summary>
    /// Enumerates publications until the lifetime token is cancelled and applies each one on the
    /// dispatcher in arrival order.
    /// </summary>
    private async Task ReadAsync()
    {
        var lifetimeToken = lifetime.Token;
        try
        {
            await foreach (var publication in subscription!
                .ReadAllAsync().WithCancellation(lifetimeToken))
            {
                // Timestamp at dequeue, traced so the dispatcher delay is visible.
                double queued = OverlaySurface.Now;
                try { await dispatcher.InvokeAsync(() =>
                {
                    Trace("PublicationDispatch", queued: queued);
                    var view = publication.Overlay!;
                    // Skipped when disposed, retiring or windowless, when the view belongs to
                    // another window generation, or when it is older than the last applied
                    // publication.
                    if (disposed || retirementQueued || window is null ||
                        token?.WindowGeneration != view.WindowGeneration ||
                        view.PublicationSequence < lastPublication) return;
                    // The shared queue intentionally carries a superseded View. Shape
                    // from the Domain's current Presentation only to avoid stale layout.
                    var current = session.GetOverlaySnapshot();
                    // A newer snapshot replaces the queued view, so intermediate publications
                    // collapse into the latest one.
                    if (current.PublicationSequence != view.PublicationSequence)
                        view = current;
                    // After the swap, a view from another generation, or one already applied, is
                    // ignored. The lastPublication > 0 test lets the first view through even at
                    // sequence zero.
                    if (current.WindowGeneration != token?.WindowGeneration ||
                        (lastPublication > 0 &&
                        view.PublicationSequence <= lastPublication))
                        return;
                    try
                    {
                        // The cheaper text-only refresh is tried first. A full Present runs only
                        // when layout facts changed.
                        if (!ConsumeEquivalentPresentation(view, publication.OverlaySeed))
                            Present(view, publication.OverlaySeed);
                    }
                    catch (Exception exception) when (exception is not OutOfMemoryException)
                    { Fault(exception); }
                },
                DispatcherPriority.Send, lifetimeToken); }
                catch (TaskCanceledException) { return; }
            }
        }
        catch (OperationCanceledException) { }
        catch (InvalidOperationException) { }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any other failure in enumeration faults the host on the dispatcher, which
            // disconnects the token.
            await dispatcher.InvokeAsync(() => Fault(exception));
        }
    }

    /// <summary>
    /// Raises latestRequest atomically before dispatching. An older request that reaches the
    /// dispatcher later then finds a higher sequence and reports itself stale.
    /// </summary>
    public Task<OverlayHostResult> ExecuteAsync(OverlayHostRequest request,
        CancellationToken cancellation)
    {
        InterlockedExtensions.Max(ref latestRequest, request.RequestSequence);
        // Marking retirement here, off the dispatcher, stops queued presentation and order work
        // before the Retire itself runs.
        if (request.Operation == OverlayHostOperation.Retire && request.Host == token) retirementQueued = true;
        double queued = OverlaySurface.Now;
        return dispatcher.InvokeAsync(() =>
        {
            Trace("RequestDispatch", request, request.Operation.ToString(), queued);
            // The request executes on the dispatcher at Normal priority.
            return Execute(request, cancellation);
        }, DispatcherPriority.Normal).Task;
    }

    /// <summary>
    /// Runs one host request on the dispatcher and returns a result carrying visibility, the editor
    /// generation and any failure text.
    /// </summary>
    private OverlayHostResult Execute(OverlayHostRequest request, CancellationToken cancellation)
    {
        // exact is false when the request names an earlier or later host token. Such requests get
        // the lifetime-retired result.
        bool exact = request.Host == token;
        // Visibility facts are reported only for the exact host. The presented page fields record
        // what the host shows after this request.
        OverlayHostResult Result(string? failure = null, PresentationText? presentation = null) =>
            OverlayResultPresentation.Attach(new OverlayHostResult(request.RequestId, request.Host, request.ProfileId,
                request.ContextGeneration,
                exact && hwnd != 0 && NativeWindow.IsWindowVisible(hwnd),
                exact && editor is { IsVisible: true }, editor?.Token.EditorGeneration, failure)
            {
                // Terminal Host execution renders this request's resulting Presentation.
                PresentedPageId = presented?.PresentationPageId,
                PresentedPageGeneration = presented?.PageGeneration ?? 0,
                PresentedProfileRevision = presented?.EffectiveProfileRevision
            }, presentation);
        if (!exact || disposed) return OverlayResultPresentation.Attach(
            new OverlayHostResult(request.RequestId, request.Host, request.ProfileId,
                request.ContextGeneration, false, false, null, "Host lifetime retired or replaced."),
            PresentationText.Text("Overlay.Retirement.LifetimeRetired",
                "Host lifetime retired or replaced."));
        try
        {
            // Retire closes the windows first. It only disconnects and rebuilds when the same
            // token instance is still current.
            if (request.Operation == OverlayHostOperation.Retire)
            {
                var retired = token!;
                CloseWindows();
                Trace("Retired", request);
                // An older Retire can outlive its caller's wait. Only the same
                // retained token instance may disconnect and reconnect; otherwise
                // old work must not retire or reconnect a later typed lifetime.
                var current = session.GetOverlaySnapshot();
                // A Retire from an earlier lifetime, or one arriving after the session already
                // marked the host unavailable, closes windows but leaves the session connection
                // alone.
                if (!disposed && token == retired &&
                    current.WindowGeneration == retired.WindowGeneration &&
                    current.OverlayEligibility != OverlayEligibility.HostUnavailable)
                {
                    session.DisconnectOverlayHost(retired,
                        cancellation.IsCancellationRequested
                            ? "Retirement deadline elapsed; late HWND closure observed."
                            : null, true);
                    // The token is dropped before PrepareWindow, which connects a new token for a
                    // fresh window generation.
                    token = null;
                    if (!cancellation.IsCancellationRequested)
                    {
                        // A cancelled Retire does not reconnect. A failed rebuild leaves the host
                        // without a window until a later start or retire attempt.
                        try { PrepareWindow(); }
                        catch { /* Native loss remains degraded; Orchestration retries. */ }
                    }
                }
                return new OverlayHostResult(request.RequestId, request.Host, request.ProfileId,
                    request.ContextGeneration, false, false, null, null);
            }
            if (request.Operation == OverlayHostOperation.CloseEditor)
            {
                if (request.EditorToken is { } target)
                {
                    // HWND mutation remains exact; coordinator teardown is current.
                    if (editor?.Token == target) CloseEditor();
                    else if (editor is not null)
                        return Result("Close names an obsolete editor generation.",
                            PresentationText.Text("Overlay.Retirement.ObsoleteEditor",
                                "Close names an obsolete editor generation."));
                    // Whether to hide and repaint after closing depends on this request still
                    // being the latest, the session agreeing the cleanup is current, and no editor
                    // generation remaining.
                    var remaining = session.GetOverlaySnapshot();
                    bool current = !cancellation.IsCancellationRequested &&
                        !retirementQueued &&
                        request.RequestSequence == Interlocked.Read(ref latestRequest) &&
                        session.IsOverlayEditorCleanupCurrent(request) &&
                        remaining.EditorGeneration is null;
                    // Absence is also current: native close may already have delivered
                    // a typed acknowledgement for Overlay presentation.
                    if (request.HideAfterEditorClose && current)
                        window?.Hide();
                    // The overlay is repainted from the post-close snapshot only when the close is
                    // current.
                    if (window is not null && current) Present(remaining, seed: false);
                    Trace("EditorClosed", request);
                    return Result();
                }
            }
            // Every other operation is rejected if retirement is queued, the call was cancelled, a
            // newer request exists, or the session no longer considers it current.
            if (retirementQueued || cancellation.IsCancellationRequested ||
                request.RequestSequence != Interlocked.Read(ref latestRequest) ||
                !session.IsOverlayHostRequestCurrent(request))
                return Result("Stale at Dispatcher execution.");
            // The window may have been destroyed natively even though the object still exists.
            if (window is null || hwnd == 0 || !NativeWindow.IsWindow(hwnd))
                return Result("No current HWND.");
            // Hide returns before any Present, so hiding never remeasures or places the window.
            if (request.Operation == OverlayHostOperation.Hide)
            {
                CloseEditor();
                animation.Stop(); Surface.RadialIndicator.Clear(); window.Hide();
                EndReveal();
                Trace("AcknowledgedHide", request);
                return Result();
            }
            // Presents the current snapshot before acting. The seed flag is set when nothing has
            // been presented in this lifetime.
            var view = session.GetOverlaySnapshot();
            Present(view, lastPublication == 0);
            // A layout limitation fails the request with its text, and the window is not shown.
            if (layout?.Limitation is { } layoutLimitation) return Result(layoutLimitation);
            if (cancellation.IsCancellationRequested || retirementQueued ||
                !session.IsOverlayHostRequestCurrent(request))
                return Result("Request superseded during layout.");
            switch (request.Operation)
            {
                case OverlayHostOperation.Show:
                    // The reveal cloak is used only when a hidden window is about to show a frame
                    // measured while it was hidden.
                    if (!window.IsVisible && hiddenFrameStale) BeginReveal(request);
                    window.Show(); PlaceCurrent(); break;
                case OverlayHostOperation.Hide:
                    CloseEditor(); window.Hide(); break;
                case OverlayHostOperation.OpenEditor:
                {
                    var editToken = request.EditorToken;
                    // The typed Async token is created before failable shell work and is
                    // the renderer's only edit identity.
                    if (editToken is null)
                        return Result("Missing exact editor token.");
                    // A different editor token replaces the open editor.
                    if (editor is not null && editor.Token != editToken)
                        CloseEditor();
                    // The overlay must be visible and placed before the editor is positioned
                    // beside it.
                    if (!window.IsVisible) { window.Show(); PlaceCurrent(); }
                    // Overlay bounds before the editor opens, checked again below.
                    var bounds = NativeWindow.Bounds(hwnd);
                    if (editor is null)
                    {
                        // Last currency check before the editor window is created. A temporary
                        // display is hidden unless the view confirms visibility.
                        if (cancellation.IsCancellationRequested ||
                            !session.IsOverlayHostRequestCurrent(request))
                        {
                            if (!view.VisibleConfirmed) window.Hide();
                            return Result("Editor superseded before native opening.");
                        }
                        // The editor's close callback goes through the session, and ownership ties
                        // the editor window to the overlay.
                        editor = new AppearanceEditorWindow(session, editToken,
                            () => _ = CloseFromUserAsync(editToken))
                        { Owner = window };
                        // Editor control changes end any resize, and content size changes queue a
                        // re-placement.
                        editor.ControlsChanging += CancelResize;
                        editor.ContentSizeChanged += QueueEditorFit;
                        // No adjacent work area on any monitor means the editor cannot open
                        // without covering the overlay.
                        var placement = EditorPlacement(bounds);
                        if (placement is null)
                        {
                            CloseEditor();
                            // A temporary presentation does not outlive its failed
                            // editor; a display retained by another command stays.
                            if (request.TemporaryPresentation) window.Hide();
                            return Result("EditorPlacementUnavailable: no accessible adjacent work area.");
                        }
                        // Manual sizing leaves the editor's size to the computed placement rect.
                        editor.SizeToContent = SizeToContent.Manual;
                        editor.Show();
                        // Shown first, then moved to the computed rect through the native
                        // placement call.
                        NativeWindow.Place(new WindowInteropHelper(editor).Handle, placement.Value,
                            confirmed: true,
                            modal: ComponentDispatcher.IsThreadModal);
                    }
                    UpdateChrome(view);
                    // Opening the editor must not move the overlay. If it did, the request fails
                    // and the catch closes the editor.
                    if (NativeWindow.Bounds(hwnd) != bounds)
                        throw new InvalidOperationException("Editor opening displaced Overlay bounds.");
                    break;
                }
            }
            // A request superseded during native work hides what it showed and closes the editor.
            if (cancellation.IsCancellationRequested ||
                !session.IsOverlayHostRequestCurrent(request))
            {
                CloseEditor();
                window.Hide();
                return Result("Request superseded during native presentation; owned presentation hidden.");
            }
            // Topmost handling is reconfigured for the new visibility.
            ConfigureOrder(view);
            Trace("Acknowledged" + request.Operation, request);
            return Result();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Failures record a diagnostic. A failed OpenEditor also tears down its own editor.
            Diagnostic = exception.Message;
            if (request.Operation == OverlayHostOperation.OpenEditor)
            {
                if (editor?.Token == request.EditorToken) CloseEditor();
                // A failed InteractionShell admission is not a presented Overlay.
                // A display already retained by a command remains its owner.
                if (request.TemporaryPresentation &&
                    request.RequestSequence == Interlocked.Read(ref latestRequest)) window?.Hide();
            }
            Trace("OperationFailed", request, exception.Message);
            return Result(exception.Message,
                ExceptionPresentation.For(exception));
        }
    }

    /// <summary>
    /// Asks the session to close the edit. The local editor is closed only if the session accepted
    /// and the same editor is still open.
    /// </summary>
    private async Task CloseFromUserAsync(AppearanceEditToken editToken)
    {
        // Suppress this Overlay-owned transaction's matching Dismissal callback.
        if ((await session.CloseEditAppearanceAsync(editToken).ConfigureAwait(true))
            .Disposition == ApplicationCommandDisposition.Accepted &&
            editor?.Token == editToken)
            CloseEditor();
    }

    /// <summary>
    /// Applies a view to the window. Paths, in order: the cursor-only path, a full remeasure and
    /// placement, or a relabel of the retained layout. Afterwards it updates chrome, gameplay mode,
    /// editor projection, order handling, and reports to the session.
    /// </summary>
    private void Present(OverlayView view, bool seed, bool preserveBounds = false)
    {
        if (window is null || hwnd == 0 || retirementQueued) return;
        // A resize whose preconditions this view breaks is cancelled before anything is drawn.
        if (resize is not null && !ResizeCurrent(view)) CancelResize();
        // While the window is visible, a view for another profile or context is not shown and
        // presented keeps the old view. The switch appears after a hide.
        if (presented?.PresentationProfileId is { } shownProfileId && NativeWindow.IsWindowVisible(hwnd) &&
            (view.PresentationProfileId != shownProfileId ||
             view.ContextGeneration != presented.ContextGeneration)) return;
        // Ineligible views, or views without an appearance, are recorded but leave the drawn
        // layout untouched.
        if (view.OverlayEligibility != OverlayEligibility.Eligible ||
            view.EffectiveAppearance is null)
        { presented = view; return; }
        // Cursor-only path: a newer publication with the same non-zero content sequence keeps the
        // retained formatted labels and sizing pages and only moves the surface cursor. No
        // remeasure or chrome rebuild happens.
        if (!seed && !preserveBounds && layout is not null &&
            presented is { } retained &&
            view.PublicationSequence > retained.PublicationSequence &&
            view.ContentPublicationSequence > 0 &&
            view.ContentPublicationSequence == retained.ContentPublicationSequence)
        {
            view = view with
            {
                OrderedPageLocalSlots = retained.OrderedPageLocalSlots,
                NavigationBindingDisplay = retained.NavigationBindingDisplay,
                SizingPages = retained.SizingPages,
                InteractionShortcutDisplay = retained.InteractionShortcutDisplay,
                ActivationShortcutDisplay = retained.ActivationShortcutDisplay
            };
            presented = view;
            Surface.PresentCursor(view, layout);
            lastPublication = view.PublicationSequence;
            Trace("CursorApplied");
            return;
        }
        // Binding labels are formatted here, so all comparisons below use formatted text.
        view = FormatBindings(view);
        // Despite its name, movedMonitor is true whenever the layout must be remeasured. That
        // means no layout or prior view, or any difference in appearance, page, titles, ordinal,
        // count, navigation binding, slots, interaction state, preferred monitor, sizing pages or
        // shortcut presence. Sizing pages compare by array reference, which the FormatSizingPages
        // cache keeps stable while the source and language revision are unchanged.
        bool movedMonitor = layout is null || presented is null ||
            presented.EffectiveAppearance != view.EffectiveAppearance ||
            presented.PresentationPageId != view.PresentationPageId ||
            presented.ProfileTitle != view.ProfileTitle ||
            presented.PageTitle != view.PageTitle || presented.PageOrdinal != view.PageOrdinal ||
            presented.PageCount != view.PageCount ||
            presented.NavigationBindingIdentity != view.NavigationBindingIdentity ||
            presented.PageGeneration != view.PageGeneration ||
            !SameLayoutSlots(presented, view) ||
            presented.InteractionState != view.InteractionState ||
            presented.LocalPreferences.PreferredMonitor != view.LocalPreferences.PreferredMonitor ||
            presented.SizingPages != view.SizingPages ||
            (presented.InteractionPageNavigation is null) != (view.InteractionPageNavigation is null) ||
            (presented.InteractionShortcut is null) != (view.InteractionShortcut is null) ||
            (presented.ActivationShortcut is null) != (view.ActivationShortcut is null);
        if (movedMonitor && !preserveBounds)
        {
            // Work area converted to device-independent units. Example: 2560×1400 px at Dpi 144
            // gives about 1706.7×933.3.
            monitor = OverlayPlacement.Resolve(monitors.Read(), view.LocalPreferences.PreferredMonitor);
            Size size = new(monitor.Monitor.WorkPixels.Width * 96 / monitor.Monitor.Dpi,
                monitor.Monitor.WorkPixels.Height * 96 / monitor.Monitor.Dpi);
            // Equal Appearance moved to a different Monitor. Acceptance is proved
            // for each Layout after Scale resolution; Position belongs to Dpi.
            layout = OverlayLayoutEngine.Measure(view, size, monitor.Monitor.Dpi / 96d,
                ++geometryGeneration);
            // Window and canvas size is the unscaled layout size times the accepted scale, e.g.
            // 300×150 at 1.5 gives 450×225.
            window.Width = layout.Size.Width * layout.Scale;
            window.Height = layout.Size.Height * layout.Scale;
            root!.Width = window.Width;
            root.Height = window.Height;
            // Diagnostic priority: order repair first, then layout limitation, readability,
            // monitor resolution and font.
            Diagnostic = OrderDiagnostic ?? layout.Limitation ?? layout.ReadabilityDiagnostic ??
                monitor.Diagnostic ?? layout.FontDiagnostic;
        }
        if (layout is null) return;
        // Without a remeasure, only labels are refreshed, and only when the language revision or
        // binding texts changed.
        if ((!movedMonitor || preserveBounds) && TextNeedsRefresh(view))
            layout = OverlayLayoutEngine.Relabel(layout, view);
        textRevision = LocalizationService.Current.Revision;
        // Captured before presented is replaced, so leaving interaction can be detected below.
        bool previousEditing = presented?.InteractionState == true;
        if (movedMonitor)
        {
            // The visible Layout can change without a Show/Hide operation. Seal
            // any alpha fade the Acknowledged placement cannot repair behind the
            // topmost Window, then reveal only one renderer-confirmed frame.
            hiddenFrameStale = true;
        }
        presented = view;
        // The seed flag is passed through to the surface unchanged.
        Surface.Present(view, layout, seed: seed);
        UpdateChrome(view);
        // Gameplay owns focus; editing may grant the controls exact focus. Native
        // display work is near-modal and non-activating. Mouse-only use never
        // deactivates the gameplay window.
        NativeWindow.Gameplay(hwnd, !view.InteractionState || view.InteractionTransition);
        // Re-placement happens only on remeasure, so cursor and label updates never move the
        // window.
        if (movedMonitor && !preserveBounds) PlaceCurrent();
        // Segments and Cells carry the same Appearance and measured geometry.
        editor?.Project(view, layout);
        ConfigureOrder(view);
        if (Surface.Feedback.Animating(OverlaySurface.Now)) animation.Start();
        lastPublication = view.PublicationSequence;
        // Publish only the typestate-proven page section. Temporary contexts are
        // intentionally outside page-section admission.
        var measured = layout.MeasuredTacticalGeometry;
        // Tactical geometry goes to the session only for page views, with no temporary appearance
        // or interaction page context, and only when the layout measured it.
        if (view.TemporaryAppearanceContext is null && view.InteractionPageContext is null &&
            token is { } reportingToken && measured is not null)
            session.ReportTacticalGeometry(reportingToken, view.PublicationSequence, measured);
        // Presentation is acknowledged only while the HWND is actually visible and the view names
        // an active profile and page.
        if (token is { } shown && NativeWindow.IsWindowVisible(hwnd) &&
            view.ActiveProfileId is { } activeProfileId && view.ActivePageId is { } activePageId)
            session.ReportOverlayPresented(shown, view.PublicationSequence,
                activeProfileId,
                view.ContextGeneration, activePageId, view.PageGeneration,
                layout.Limitation is null, measured);
        // Leaving interaction hands the foreground back to the window recorded when interaction
        // input began.
        if (previousEditing && !view.InteractionState) RestoreExternalFocus();
        Trace("ViewApplied");
        // The current diagnostic, possibly null, is reported against this publication.
        if (token is { } presentedToken)
            session.ReportOverlayPresentationDiagnostic(presentedToken, view.PublicationSequence, Diagnostic);
    }

    /// <summary>
    /// Slots match when counts agree and each pair has the same id, position, label and binding
    /// identity. Binding display text and health are ignored here.
    /// </summary>
    private static bool SameLayoutSlots(OverlayView before, OverlayView after) =>
        before.OrderedPageLocalSlots.Length == after.OrderedPageLocalSlots.Length &&
        before.OrderedPageLocalSlots.Zip(after.OrderedPageLocalSlots).All(pair =>
            pair.First.SlotId == pair.Second.SlotId &&
            pair.First.Position == pair.Second.Position &&
            pair.First.Label == pair.Second.Label &&
            pair.First.BindingIdentity == pair.Second.BindingIdentity);
    /// <summary>
    /// Rebuilds the interaction chrome from scratch for each view, except while a same-page drag or
    /// an open same-owner selector must survive.
    /// </summary>
    private void UpdateChrome(OverlayView view)
    {
        if (root is null || layout is null) return;
        UpdateResizeHandles(view);
        // A drag on the same context and page generation in settled interaction keeps the current
        // chrome untouched. Anything else cancels the drag and rebuilds.
        if (drag is { } activeDrag)
        {
            if (view.InteractionState && !view.InteractionTransition &&
                activeDrag.EditToken.PageContext.ContextGeneration == view.ContextGeneration &&
                activeDrag.EditToken.PageContext.PageGeneration == view.PageGeneration)
                return;
            // Publications outside the current gesture's Page or generation own
            // discarding the interaction; a same-page orbit may settle meanwhile.
            CancelDrag();
        }
        if (selector?.IsDropDownOpen == true &&
            selector.Tag is InteractionProfileSelection selectionBase &&
            view.ProfileSelectionEntry is { } selectionEntry &&
            selectionBase.Page == selectionEntry.Page &&
            selectionBase.Host == selectionEntry.Host &&
            selectionBase.InteractionIntent == selectionEntry.InteractionIntent)
            // Closing an open native combo box rearranges app list items. Preserve
            // it across a same-owner Interaction settlement revision.
            return;
        // Every chrome element from the previous view is removed and its field cleared before
        // deciding whether to rebuild.
        if (grip is not null) root.Children.Remove(grip);
        if (selector is not null) root.Children.Remove(selector);
        if (appearanceEntry is not null) root.Children.Remove(appearanceEntry);
        foreach (var element in new UIElement?[] { previousPage, nextPage, shortcutStrip })
            if (element is not null) root.Children.Remove(element);
        grip = null; selector = null; appearanceEntry = null;
        previousPage = nextPage = null;
        shortcutStrip = null;
        // Chrome exists only in settled interaction without a layout limitation.
        if (!view.InteractionState || view.InteractionTransition ||
            layout.Limitation is not null) return;
        // The header stacks the grip mark docked right and the wrapping status text, which is
        // keyed to whether an editor generation exists.
        var headerStack = new DockPanel();
        var mark = new TextBlock { Text = "⠿", Foreground = OverlayLayoutEngine.Brush("#65D9FF"),
            FontSize = 16, Margin = new(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(mark, Dock.Right);
        headerStack.Children.Add(mark);
        var text = new TextBlock { Foreground = OverlayLayoutEngine.Brush("#65D9FF"),
            FontSize = 10, VerticalAlignment = VerticalAlignment.Center,
            Margin = new(8, 0, 8, 0), TextWrapping = TextWrapping.Wrap };
        Loc.Bind(text, TextBlock.TextProperty,
            view.EditorGeneration is null ? "Overlay.Interaction" : "Overlay.InteractionEditing");
        Loc.BindLanguage(text, true);
        headerStack.Children.Add(text);
        // The drag grip spans the layout header at scale, 32×scale high, and takes accessible
        // moves through MoveFromAccessibility. It is transparent and borderless when the layout
        // has no geometry.
        grip = new OverlayDragGrip(MoveFromAccessibility)
        {
            Child = headerStack,
            Background = layout.Geometry is null
                ? Brushes.Transparent : OverlayLayoutEngine.Brush("#18232C"),
            BorderBrush = OverlayLayoutEngine.Brush("#65D9FF"),
            BorderThickness = layout.Geometry is null ? new(0) : new(1),
            CornerRadius = new(3), Height = 32 * layout.Scale,
            Width = layout.Header.Width * layout.Scale, Cursor = Cursors.SizeAll
        };
        Canvas.SetLeft(grip, layout.Header.X * layout.Scale); Canvas.SetTop(grip, 0);
        Loc.Bind(grip, AutomationProperties.NameProperty, "Overlay.Move");
        AutomationProperties.SetAutomationId(grip, "OverlayDragGrip");
        // Mouse down begins, move follows and up commits. Losing capture for any reason cancels
        // the drag.
        grip.MouseLeftButtonDown += BeginDrag; grip.MouseMove += MoveDrag;
        grip.MouseLeftButtonUp += EndDrag;
        grip.LostMouseCapture += (_, _) => CancelDrag();
        root.Children.Add(grip);
        // Profile names render left-to-right with European digits whatever the UI language.
        var choiceText = new FrameworkElementFactory(typeof(TextBlock));
        choiceText.SetValue(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight);
        choiceText.SetValue(NumberSubstitution.SubstitutionProperty, NumberSubstitutionMethod.European);
        choiceText.SetBinding(TextBlock.TextProperty,
            new System.Windows.Data.Binding(nameof(OverlayProfileChoice.Name)));
        // The selector is disabled while an editor exists or the view carries an editor
        // generation.
        selector = new() { ItemsSource = view.ProfileChoices,
            ItemTemplate = new DataTemplate
            {
                VisualTree = choiceText
            },
            SelectedValuePath = nameof(OverlayProfileChoice.ProfileId),
            Height = layout.InteractionSelector.Height * layout.Scale,
            Width = layout.InteractionSelector.Width * layout.Scale,
            FontSize = 12 * layout.Scale, IsEnabled = editor is null && view.EditorGeneration is null,
            Background = OverlayLayoutEngine.Brush("#18232C"), Foreground = Brushes.White };
        // The Tag keeps the view's selection entry, so the next UpdateChrome can tell whether an
        // open dropdown belongs to the same owner.
        selector.Tag = view.ProfileSelectionEntry;
        TextSearch.SetTextPath(selector, nameof(OverlayProfileChoice.Name));
        // Setting the value under projecting shows the current profile without triggering a
        // selection.
        projecting = true; selector.SelectedValue = view.PresentationProfileId; projecting = false;
        Canvas.SetLeft(selector, layout.InteractionSelector.X * layout.Scale);
        Canvas.SetTop(selector, layout.InteractionSelector.Y * layout.Scale);
        Loc.Bind(selector,
            AutomationProperties.NameProperty, "Overlay.EditingProfile");
        Loc.BindLanguage(selector, true);
        AutomationProperties.SetAutomationId(selector, "OverlayProfileSelector");
        Loc.Bind(selector, FrameworkElement.ToolTipProperty, "Overlay.SelectionWarning");
        // The foreground is recorded before the combo box takes focus.
        selector.PreviewMouseDown += (_, _) => RememberExternalFocus();
        // These locals belong to this selector instance. Each rebuild creates a new set, and the
        // handlers compare selector against profileSelector to ignore a replaced control.
        var profileSelector = selector;
        bool browsingProfiles = false;
        bool cancelledSelection = false;
        bool committedSelection = false;
        bool selectingProfile = false;
        // Sends a profile switch for the chosen item. It first snaps the selector back to the
        // session's current profile, so the UI only shows a new profile once a publication
        // delivers it.
        async Task SelectProfileAsync()
        {
            if (selector != profileSelector || projecting || selectingProfile ||
                profileSelector.SelectedItem is not OverlayProfileChoice choice ||
                choice.ProfileId == view.PresentationProfileId ||
                view.ProfileSelectionEntry is not { } baseSelection)
                return;
            projecting = true;
            profileSelector.SelectedValue = session.GetOverlaySnapshot().PresentationProfileId;
            projecting = false;
            // A cancelled dropdown still reverts the visible selection but sends nothing.
            if (cancelledSelection)
                return;
            // The selector is disabled during the await, and selectingProfile blocks re-entry from
            // further selection events.
            selectingProfile = true;
            profileSelector.IsEnabled = false;
            try
            {
                var result = await session.SelectInteractionProfileAsync(
                    choice.ProfileId, baseSelection).ConfigureAwait(true);
                // Accepted and Ignored are both success; any other disposition records its
                // diagnostic code.
                if (result.Disposition is not (ApplicationCommandDisposition.Accepted or ApplicationCommandDisposition.Ignored))
                    Diagnostic = result.DiagnosticCode;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                Diagnostic = "Interaction Profile change failed: " + exception.Message;
            }
            finally
            {
                selectingProfile = false;
                profileSelector.IsEnabled = true;
                // A failure diagnostic is reported against the latest publication once the control
                // is re-enabled.
                if (Diagnostic is not null && token is { } diagnosticToken)
                    session.ReportOverlayPresentationDiagnostic(
                        diagnosticToken, session.GetOverlaySnapshot().PublicationSequence,
                        Diagnostic);
            }
        }
        // Each opening starts with no commit and no cancel recorded.
        profileSelector.DropDownOpened += (_, _) =>
        {
            browsingProfiles = true;
            cancelledSelection = false;
            committedSelection = false;
        };
        // Escape cancels. Tab, Enter or Space while open commit the highlighted item.
        profileSelector.PreviewKeyDown += (_, args) =>
        {
            if (args.Key == Key.Escape)
                cancelledSelection = true;
            if (profileSelector.IsDropDownOpen && args.Key is Key.Tab or Key.Enter or Key.Space)
                committedSelection = true;
        };
        // A click that lands inside a ComboBoxItem container counts as a commit.
        profileSelector.PreviewMouseLeftButtonDown += (_, args) =>
        {
            if (args.OriginalSource is DependencyObject source &&
                ItemsControl.ContainerFromElement(profileSelector, source) is ComboBoxItem)
                committedSelection = true;
        };
        // Closing without a recorded commit is a cancel. SelectProfileAsync then reverts, and the
        // cancel flag resets afterwards so later keyboard changes on the closed box can commit.
        profileSelector.DropDownClosed += async (_, _) =>
        {
            browsingProfiles = false;
            if (!committedSelection)
                cancelledSelection = true;
            try { await SelectProfileAsync(); }
            finally { cancelledSelection = false; }
        };
        // Changes while the dropdown is closed, such as arrow keys on the closed combo box, select
        // immediately. Changes during browsing wait for DropDownClosed.
        profileSelector.SelectionChanged += async (_, _) =>
        {
            if (!browsingProfiles && !profileSelector.IsDropDownOpen)
                await SelectProfileAsync();
        };
        root.Children.Add(selector);
        // Item style based on the existing container style. It adds the accessible name, the
        // localized tooltip and a separate tooltip for items with CanActivate false.
        var itemStyle = new Style(typeof(ComboBoxItem), selector.ItemContainerStyle);
        itemStyle.Setters.Add(new Setter(AutomationProperties.NameProperty, new System.Windows.Data.Binding(nameof(OverlayProfileChoice.Name))));
        itemStyle.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding("[Overlay.SelectProfile]") { Source = LocalizationService.Current }));
        var unavailableTip = new DataTrigger { Binding = new System.Windows.Data.Binding(nameof(OverlayProfileChoice.CanActivate)), Value = false };
        unavailableTip.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding("[Overlay.UnavailableProfile]") { Source = LocalizationService.Current }));
        itemStyle.Triggers.Add(unavailableTip);
        // Tooltips stay visible on disabled items, so the unavailable reason can be read.
        itemStyle.Setters.Add(new Setter(ToolTipService.ShowOnDisabledProperty, true));
        selector.ItemContainerStyle = itemStyle;
        // Edit-appearance button sized by the layout, enabled only when the view offers an
        // appearance entry.
        appearanceEntry = new() { Height = layout.InteractionEdit.Height * layout.Scale,
            Width = layout.InteractionEdit.Width * layout.Scale,
            FontSize = 11 * layout.Scale,
            Padding = new(2, 0, 2, 0), Background = OverlayLayoutEngine.Brush("#202D3C"),
            Foreground = Brushes.White, BorderBrush = OverlayLayoutEngine.Brush("#526579"),
            IsEnabled = view.AppearanceEntry is not null
        };
        Loc.Bind(appearanceEntry, ContentControl.ContentProperty, "Overlay.EditAppearance");
        Loc.Bind(appearanceEntry, FrameworkElement.ToolTipProperty,
            view.AppearanceEntry is null ? "Overlay.EditUnavailable" : "Overlay.EditOpen");
        Loc.Bind(appearanceEntry, AutomationProperties.NameProperty, "Overlay.EditAppearance");
        Loc.BindLanguage(appearanceEntry, true);
        AutomationProperties.SetAutomationId(appearanceEntry, "OverlayEditAppearance");
        ToolTipService.SetShowOnDisabled(appearanceEntry, true);
        Canvas.SetLeft(appearanceEntry, layout.InteractionEdit.X * layout.Scale);
        Canvas.SetTop(appearanceEntry, layout.InteractionEdit.Y * layout.Scale);
        appearanceEntry.Click += async (_, _) =>
        {
            // Reject a late click from an Overlay the user had already left.
            if (view.AppearanceEntry is not { } entry || token != entry.Host) return;
            // The foreground is recorded before the editor can take focus.
            RememberExternalFocus();
            var result = await session.OpenAppearanceFromInteractionAsync(entry).ConfigureAwait(true);
            // On success the editor is focused only if the overlay still belongs to the same host,
            // the entry is unchanged, and the open editor matches the returned edit token.
            if (result.Disposition is ApplicationCommandDisposition.Accepted or ApplicationCommandDisposition.Ignored)
            {
                if (token == entry.Host && session.GetOverlaySnapshot().AppearanceEntry == entry &&
                    editor is { } opened && opened.Token == result.AppearanceBase?.EditToken)
                {
                    opened.Activate();
                    opened.Focus();
                }
            }
            else
            {
                Diagnostic = result.DiagnosticCode;
            }
        };
        root.Children.Add(appearanceEntry);
        AddInteractionPageButtons(view);
        AddInteractionShortcuts(view);
    }

    /// <summary>
    /// Adds previous and next page buttons when the view offers interaction page navigation and the
    /// layout reserved space for them.
    /// </summary>
    private void AddInteractionPageButtons(OverlayView view)
    {
        if (root is null || layout is null ||
            view.InteractionPageNavigation is not { } page || layout.InteractionPrevious.IsEmpty)
            return;
        Button Add(System.Windows.Rect bounds, string glyph, string name,
            string id, bool forward)
        {
            var button = new Button
            {
                Content = glyph,
                Width = bounds.Width * layout.Scale,
                Height = bounds.Height * layout.Scale,
                FontSize = 13 * layout.Scale,
                Padding = new(0),
                Background = OverlayLayoutEngine.Brush("#202D3C"),
                Foreground = Brushes.White,
                BorderBrush = OverlayLayoutEngine.Brush("#526579"),
                IsEnabled = editor is null && view.EditorGeneration is null
            };
            Loc.Bind(button, AutomationProperties.NameProperty, name);
            Loc.Bind(button, FrameworkElement.ToolTipProperty, name);
            Loc.BindLanguage(button, true);
            AutomationProperties.SetAutomationId(button, id);
            Canvas.SetLeft(button, bounds.X * layout.Scale);
            Canvas.SetTop(button, bounds.Y * layout.Scale);
            // Each click navigates through the session with the captured navigation entry and
            // direction, and only traces the outcome.
            button.Click += (_, _) =>
            {
                var result = session.NavigateInteractionPage(page, forward);
                Trace("InteractionPage", detail: result.DiagnosticCode);
            };
            root.Children.Add(button);
            return button;
        }
        previousPage = Add(layout.InteractionPrevious, "‹",
            "Overlay.PreviousPage", "OverlayPreviousPage", false);
        nextPage = Add(layout.InteractionNext, "›", "Overlay.NextPageButton",
            "OverlayNextPage", true);
    }

    /// <summary>
    /// Builds a non-hit-testable text strip of the interaction and activation shortcuts inside the
    /// layout's reserved rect.
    /// </summary>
    private void AddInteractionShortcuts(OverlayView view)
    {
        if (root is null || layout is null || layout.InteractionShortcuts.IsEmpty) return;
        var strip = new StackPanel
        {
            Width = layout.InteractionShortcuts.Width * layout.Scale,
            IsHitTestVisible = false
        };
        void Add(Binding? binding, string? display, string action)
        {
            // Shortcuts without a binding get no line.
            if (binding is null) return;
            var line = new TextBlock
            {
                Foreground = OverlayLayoutEngine.Brush("#9FB3C2"),
                FontSize = 11 * layout.Scale,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextAlignment = layout.Geometry is null ? TextAlignment.Left : TextAlignment.Center,
                Height = 15 * layout.Scale
            };
            // Bound to the localization revision, so the converter reruns and the line text
            // follows every language change. The bound value itself is ignored.
            line.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(LocalizationService.Revision))
            {
                Source = LocalizationService.Current,
                Converter = new ShortcutText(display ?? string.Empty, action)
            });
            Loc.BindLanguage(line, true);
            strip.Children.Add(line);
        }
        // At most two lines, interaction toggle first.
        Add(view.InteractionShortcut, view.InteractionShortcutDisplay, "Bindings.Global.ToggleInteraction");
        Add(view.ActivationShortcut, view.ActivationShortcutDisplay, "Bindings.Global.ToggleActiveProfile");
        AutomationProperties.SetAutomationId(strip, "OverlayInteractionShortcuts");
        Canvas.SetLeft(strip, layout.InteractionShortcuts.X * layout.Scale);
        Canvas.SetTop(strip, layout.InteractionShortcuts.Y * layout.Scale);
        root.Children.Add(strip);
        shortcutStrip = strip;
    }
    /// <summary>
    /// Opens a position-drag appearance edit from the presented view. Without a settled interaction
    /// view, a profile or a monitor, the click is not handled.
    /// </summary>
    private void BeginDrag(object sender, MouseButtonEventArgs e)
    {
        var view = presented;
        if (view is not { InteractionState: true, InteractionTransition: false } ||
            view.PresentationProfileId is not { } dragProfileId ||
            monitor is null) return;
        CancelResize();
        RememberExternalFocus();
        // A null edit base means the session refused the edit, and the drag does not start.
        drag = session.BeginAppearanceEdit(dragProfileId,
            view.ContextGeneration, AppearanceEditKind.PositionDrag).Base;
        if (drag is null) return;
        // Screen pointer and native bounds at press time. MoveDrag moves the window relative to
        // these.
        dragPointer = window!.PointToScreen(e.GetPosition(window));
        dragBounds = NativeWindow.Bounds(hwnd);
        ((UIElement)sender).CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Moves the grip to screen point (x, y) for accessibility clients as one complete edit. The
    /// grip's offset inside the window is subtracted to get the window's top-left, clamped to the
    /// work area. Example: the grip is 40 px right of the window edge and x is 500, so left becomes
    /// 460.
    /// </summary>
    private void MoveFromAccessibility(double x, double y)
    {
        var current = session.GetOverlaySnapshot();
        if (window is not { IsVisible: true } || grip is null || monitor is null ||
            !current.InteractionState || current.InteractionTransition ||
            presented?.ContextGeneration != current.ContextGeneration ||
            current.PresentationProfileId is not { } profileId)
            throw new InvalidOperationException("Settled current Interaction is required.");
        var operation = session.BeginAppearanceEdit(profileId,
            current.ContextGeneration, AppearanceEditKind.PositionDrag).Base
            ?? throw new InvalidOperationException("Current position edit is unavailable.");
        try
        {
            var bounds = NativeWindow.Bounds(hwnd);
            var work = monitor.Monitor.WorkPixels;
            var gripLocation = grip.PointToScreen(new Point());
            var left = Math.Clamp(x - (gripLocation.X - bounds.X),
                work.Left, work.Right - bounds.Width);
            var top = Math.Clamp(y - (gripLocation.Y - bounds.Y),
                work.Top, work.Bottom - bounds.Height);
            // The clamped bounds are converted into an appearance position for this monitor, based
            // on the edit's current position.
            var position = OverlayPlacement.FromDrag(
                new(left, top, bounds.Width, bounds.Height), monitor.Monitor,
                operation.Appearance.Position);
            var result = session.ApplyAppearancePatch(new(
                profileId, current.ContextGeneration,
                operation.EditToken, operation.EffectiveRevision,
                operation.BaseToken, operation.NextRequestSequence,
                new SetAppearancePosition(position)));
            // Any disposition besides Accepted or NoChange surfaces as an exception to the caller.
            if (result.Disposition is not (AppearanceDisposition.Accepted or AppearanceDisposition.NoChange))
                throw new InvalidOperationException("Position not applied: " + result.Disposition);
        }
        finally
        {
            // The edit is always ended, whether the patch succeeded or threw.
            session.EndAppearanceEdit(operation.EditToken);
        }
    }

    /// <summary>
    /// Moves the native window directly during a drag, without a publication. Example: bounds start
    /// at (100, 50), the pointer moves by (+30, -80) and the work area top is 0, so the new
    /// position is (130, 0).
    /// </summary>
    private void MoveDrag(object sender, MouseEventArgs e)
    {
        if (drag is null || monitor is null || e.LeftButton != MouseButtonState.Pressed) return;
        var pointer = window!.PointToScreen(e.GetPosition(window));
        var work = monitor.Monitor.WorkPixels;
        // The exact visual (including the fixed 32px edit Header) stays under
        // the pointer. Position is the preceding visual top-left coordinate.
        var bounds = new Rect(
            Math.Clamp(dragBounds.X + pointer.X - dragPointer.X, work.Left, work.Right - dragBounds.Width),
            Math.Clamp(dragBounds.Y + pointer.Y - dragPointer.Y, work.Top, work.Bottom - dragBounds.Height),
            dragBounds.Width, dragBounds.Height);
        NativeWindow.Place(hwnd, bounds, confirmed: true,
            modal: ComponentDispatcher.IsThreadModal);
        // The editor follows the overlay on every drag step.
        PlaceEditor();
    }

    /// <summary>
    /// Commits the dragged bounds as an appearance position. If the session rejects it, the window
    /// snaps back to the presented appearance.
    /// </summary>
    private void EndDrag(object sender, MouseButtonEventArgs e)
    {
        var operation = drag;
        if (operation is null || monitor is null) return;
        drag = null;
        ((UIElement)sender).ReleaseMouseCapture();
        var bounds = NativeWindow.Bounds(hwnd);
        var position = OverlayPlacement.FromDrag(bounds, monitor.Monitor, operation.Appearance.Position);
        var result = session.ApplyAppearancePatch(new AppearancePatchRequest(
            operation.EditToken.PageContext.ProfileId,
            operation.EditToken.PageContext.ContextGeneration,
            operation.EditToken, operation.EffectiveRevision,
            operation.BaseToken, operation.NextRequestSequence,
            new SetAppearancePosition(position)));
        session.EndAppearanceEdit(operation.EditToken);
        Diagnostic = result.Detail;
        if (result.Disposition is not (AppearanceDisposition.Accepted or AppearanceDisposition.NoChange))
            PlaceCurrent();
        e.Handled = true;
    }

    private void CancelDrag()
    {
        // Presentation owns this local transaction: outside AppearanceEdit it has no
        // pointer listener that could invalidate the actual geometry instead.
        if (drag is not { } operation) return;
        // The drag is cleared before PlaceCurrent, which does nothing while a drag is set.
        drag = null;
        session.EndAppearanceEdit(operation.EditToken);
        Mouse.Capture(null);
        PlaceCurrent();
    }

    /// <summary>
    /// Places the window from the presented appearance on the resolved monitor at scaled layout
    /// size, then re-places the editor. It skips while a drag owns the position.
    /// </summary>
    private void PlaceCurrent()
    {
        if (presented?.EffectiveAppearance is not { } appearance || monitor is null ||
            layout is null || hwnd == 0 || drag is not null) return;
        NativeWindow.Place(hwnd, OverlayPlacement.Map(monitor.Monitor, new(
            layout.Size.Width * layout.Scale, layout.Size.Height * layout.Scale),
            appearance.Position), confirmed: true, modal: ComponentDispatcher.IsThreadModal);
        PlaceEditor();
    }

    /// <summary>Independently resolves the adjacent vertical Editor edge.</summary>
    private Rect? EditorPlacement(Rect bounds)
    {
        // Previous editor bounds are passed only while the editor is visible. If the overlay's
        // monitor has no room, other monitors are tried in enumeration order.
        if (monitor is null || editor is null) return null;
        Rect? previous = editor.IsVisible
            ? NativeWindow.Bounds(new WindowInteropHelper(editor).Handle) : null;
        var desired = OverlayPlacement.Editor(bounds, monitor.Monitor,
            editor.MeasureContent, previous);
        // Never cover the active Overlay to preserve an old size.
        return desired ?? monitors.Read().Where(m => m != monitor.Monitor)
            .Select(m => OverlayPlacement.Editor(bounds, m,
                editor.MeasureContent, previous)).FirstOrDefault(p => p is not null);
    }

    /// <summary>Repairs the edge after a WPF measurement/layout pass.</summary>
    private void QueueEditorFit()
    {
        // Coalesces size-change notifications into one placement at Loaded priority. The placement
        // only runs if the same editor is still shown and the host is not disposed or retiring.
        if (editorFitQueued || editor is not { } captured) return;
        editorFitQueued = true;
        dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            editorFitQueued = false;
            if (!disposed && !retirementQueued && editor == captured && captured.IsVisible)
                PlaceEditor();
        });
    }

    private void PlaceEditor()
    {
        // The editor is moved only when its bounds differ from the desired rect. No usable rect
        // closes the edit through the session.
        if (editor is null || hwnd == 0) return;
        if (EditorPlacement(NativeWindow.Bounds(hwnd)) is { } desired)
        {
            var editorHwnd = new WindowInteropHelper(editor).Handle;
            if (NativeWindow.Bounds(editorHwnd) != desired)
                NativeWindow.Place(editorHwnd, desired, confirmed: true,
                    modal: ComponentDispatcher.IsThreadModal);
        }
        else
        {
            Diagnostic = "Editor placement unavailable after topology change.";
            _ = CloseFromUserAsync(editor.Token);
        }
    }

    /// <summary>
    /// Window procedure hook for activation, focus, display topology and session lock messages. It
    /// returns zero and leaves handled alone except when it refuses activation.
    /// </summary>
    private IntPtr Hook(IntPtr handle, int message, IntPtr w, IntPtr l, ref bool handled)
    {
        // Outside settled interaction, clicks do not activate the overlay, so the game keeps the
        // foreground.
        if (message == NativeWindow.WM_MOUSEACTIVATE &&
            (presented?.InteractionState != true || presented.InteractionTransition))
        { handled = true; return NativeWindow.MA_NOACTIVATE; }
        if (message == WM_SETFOCUS && presented?.InteractionState == true)
            RememberExternalFocus();
        // Display, DPI and settings changes end any resize and queue one topology refresh.
        if (message is NativeWindow.WM_DISPLAYCHANGE or NativeWindow.WM_DPICHANGED or
            NativeWindow.WM_SETTINGCHANGE)
        {
            CancelResize();
            QueueTopology();
        }
        // Locking stops the compatibility timer and all hooks. Unlocking requeues topology and
        // reconfigures order for the presented view.
        if (message == NativeWindow.WM_WTSSESSION_CHANGE &&
            w is NativeWindow.WTS_SESSION_LOCK or NativeWindow.WTS_SESSION_UNLOCK)
        {
            locked = w == NativeWindow.WTS_SESSION_LOCK;
            // Secure systems may prohibit even self-repair.
            if (locked)
            {
                compatibility.Stop();
                StopHooks();
            }
            else
            {
                QueueTopology();
                if (presented is not null) ConfigureOrder(presented);
            }
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Queues a single background refresh. Only this lifetime's token may apply it; a refresh
    /// queued before retirement does nothing afterwards.
    /// </summary>
    public void QueueTopology()
    {
        if (disposed || topologyQueued) return;
        topologyQueued = true; var captured = token;
        dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            topologyQueued = false;
            if (disposed || captured != token || window is null) return;
            try
            {
                // Handles, drag callbacks and their captured Layout geometry are
                // recreated together; focus is not transferred by handle ordinal.
                CancelResize();
                if (drag is { } lostCapture)
                {
                    session.EndAppearanceEdit(lostCapture.EditToken);
                    drag = null;
                    Mouse.Capture(null);
                }
                var view = session.GetOverlaySnapshot();
                // The session is told the page's geometry is invalid, so measurements reported
                // before the change are not reused.
                if (view.PresentationProfileId is { } profileId &&
                    view.PresentationPageId is { } pageId)
                    session.InvalidateAppearanceGeometry(new(
                        profileId, pageId,
                        view.ContextGeneration, view.PageGeneration));
                // Clearing the layout forces Present down the remeasure path, which re-resolves
                // the monitor.
                layout = null;
                Present(view, seed: false);
                Trace("TopologyApplied");
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                Trace("TopologyUnavailable", detail: exception.Message);
                Fault(exception);
            }
        });
    }

    /// <summary>
    /// Starts or stops the compatibility timer and the WinEvent hooks from the view's topmost
    /// strategy, the window's visibility and the lock state.
    /// </summary>
    private void ConfigureOrder(OverlayView view)
    {
        var strategy = view.LocalPreferences.TopmostStrategy;
        // The matching Window's retained preference owns repair admission. Another
        // hidden Client cannot disable a desktop's Overlay repair.
        bool visible = hwnd != 0 && NativeWindow.IsWindowVisible(hwnd) && !locked;
        if (visible && strategy is
            TopmostStrategy.Compatibility or TopmostStrategy.EventAndCompatibility)
            compatibility.Start(); else compatibility.Stop();
        var eventDriven = strategy is TopmostStrategy.Event or TopmostStrategy.EventAndCompatibility;
        // Hooks are registered once per visible event-driven period. An existing set is kept as
        // is.
        if (visible && eventDriven && eventHooks.Count == 0)
        {
            // Captured by the callback, together with the token, so notifications after StopHooks
            // or a new lifetime are ignored.
            long registration = ++orderGeneration;
            var registrationToken = token;
            // Every observer is torn down as one transaction. Desktop/task-bar
            // topology changes have their own queued supervised transaction.
            winEvent = (hook, evt, handle, objectId, _, _, _) =>
            {
                if (registration != orderGeneration || registrationToken != token ||
                    !eventHooks.Contains(hook) || !OrderEligible(true)) return;
                // A same-window z-order notification can occur while Windows
                // activates the repaired HWND after an earlier native raise.
                // Repairing that notification publishes SetWindowPos again, which
                // deactivates again and recursively delivers another notification.
                // The Overlay hook receives its own observations (including these).
                // Only another process/root window may begin a repair transaction.
                if (handle == 0 || objectId != 0) return;
                // Events from this process are dropped, including those caused by the overlay's
                // own raises.
                NativeWindow.GetWindowThreadProcessId(handle, out uint processId);
                if (processId == Environment.ProcessId) return;
                // Foreground, minimize, show, hide and location changes of foreign root windows
                // queue one debounced raise.
                if (evt is NativeWindow.EVENT_SYSTEM_FOREGROUND or
                    NativeWindow.EVENT_SYSTEM_MINIMIZESTART or
                    NativeWindow.EVENT_SYSTEM_MINIMIZEEND or
                    NativeWindow.EVENT_OBJECT_SHOW or NativeWindow.EVENT_OBJECT_HIDE or
                    EVENT_OBJECT_LOCATIONCHANGE) QueueOrder();
            };
            // Three ranges: foreground, minimize start through end, and show through location
            // change.
            foreach (var (first, last) in new[] {
                (NativeWindow.EVENT_SYSTEM_FOREGROUND, NativeWindow.EVENT_SYSTEM_FOREGROUND),
                (NativeWindow.EVENT_SYSTEM_MINIMIZESTART, NativeWindow.EVENT_SYSTEM_MINIMIZEEND),
                (NativeWindow.EVENT_OBJECT_SHOW, EVENT_OBJECT_LOCATIONCHANGE) })
            {
                var hook = OrderObserve(first, last, winEvent);
                // If any registration fails, every hook is removed, so there is never a partial
                // set.
                if (hook == 0)
                {
                    StopHooks();
                    SetOrderObservationDiagnostic("Window-order observation unavailable.");
                    break;
                }
                eventHooks.Add(hook);
            }
            // Only a complete set clears the observation diagnostic.
            if (eventHooks.Count == 3) SetOrderObservationDiagnostic(null);
        }
        else if (!visible || !eventDriven) StopHooks();
        // Strategies without event observation never show an observation diagnostic.
        if (!eventDriven) SetOrderObservationDiagnostic(null);
    }

    /// <summary>
    /// Starts the debounce timer once. Further events before it fires are absorbed by orderQueued.
    /// </summary>
    private void QueueOrder()
    {
        if (orderQueued || !OrderEligible(true)) return;
        orderQueued = true;
        events.Start();
    }

    /// <summary>
    /// Repair is allowed only for a visible, unlocked, non-retiring window whose token generation,
    /// host availability, profile and context still match the session. The current strategy must
    /// also include the requested trigger.
    /// </summary>
    private bool OrderEligible(bool eventDriven)
    {
        if (disposed || retiring || retirementQueued || locked ||
            hwnd == 0 || token is not { } attached || presented is not { } shown ||
            !NativeWindow.IsWindowVisible(hwnd))
            return false;
        var current = session.GetOverlaySnapshot();
        if (current.WindowGeneration != attached.WindowGeneration ||
            current.HostAvailability != OverlayHostAvailability.Available ||
            current.PresentationProfileId != shown.PresentationProfileId ||
            current.ContextGeneration != shown.ContextGeneration)
            return false;
        var strategy = current.LocalPreferences.TopmostStrategy;
        return eventDriven
            ? strategy is TopmostStrategy.Event or TopmostStrategy.EventAndCompatibility
            : strategy is TopmostStrategy.Compatibility or TopmostStrategy.EventAndCompatibility;
    }

    /// <summary>
    /// Raises the overlay, then the editor if one exists. It defers during a modal loop or an open
    /// popup or dropdown.
    /// </summary>
    private void Reassert(bool eventDriven)
    {
        if (!OrderEligible(eventDriven)) return;
        // Defer while this thread runs a modal loop.
        if (ComponentDispatcher.IsThreadModal)
        {
            Trace("TopmostDeferredForModal");
            return;
        }
        if (editor?.HasOpenPopup == true || selector?.IsDropDownOpen == true)
        {
            Trace("TopmostDeferredForPopup");
            return;
        }
        try
        {
            Trace("TopmostReassertBegin");
            // AppearanceEditor is intentionally independent Chrome, but its own
            // host/generation cleanup protocol owns its visibility and lifetime.
            OrderRaise(hwnd);
            Trace("OverlayRaised");
            if (editor is not null) OrderRaise(new WindowInteropHelper(editor).Handle);
            // Recording the raise time lets the events timer space the next event-driven raise 250
            // ms away.
            lastRaise = OverlaySurface.Now;
            SetOrderDiagnostic(null);
            Trace("TopmostReasserted");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A transient native Raise race repairs on the next independent
            // foreground/timer trigger; Desktop PresentationEvents remain exact.
            SetOrderDiagnostic("Window-order repair failed: " + exception.Message);
            Trace("TopmostFailed", detail: Diagnostic);
        }
    }

    /// <summary>
    /// Publishes only on change, so repeated successes or identical failures do not spam the
    /// session.
    /// </summary>
    private void SetOrderDiagnostic(string? value)
    {
        if (orderDiagnostic == value) return;
        orderDiagnostic = value;
        PublishOrderDiagnostic();
    }

    /// <summary>
    /// Same change-only rule for the hook observation diagnostic.
    /// </summary>
    private void SetOrderObservationDiagnostic(string? value)
    {
        if (orderObservationDiagnostic == value) return;
        orderObservationDiagnostic = value;
        PublishOrderDiagnostic();
    }

    /// <summary>
    /// Recomputes the combined diagnostic with the same priority as Present. It reports only while
    /// the session still shows the presented profile and context.
    /// </summary>
    private void PublishOrderDiagnostic()
    {
        Diagnostic = OrderDiagnostic ?? layout?.Limitation ?? layout?.ReadabilityDiagnostic ??
            monitor?.Diagnostic ?? layout?.FontDiagnostic;
        // Presentation survives any editor. Do not erase a prior repair diagnostic
        // merely because AppearanceEditor is present over it.
        var result = session.GetOverlaySnapshot();
        if (token is { } transportToken && presented is not null &&
            result.PresentationProfileId == presented.PresentationProfileId &&
            result.ContextGeneration == presented.ContextGeneration)
            session.ReportOverlayPresentationDiagnostic(transportToken, result.PublicationSequence, Diagnostic);
    }

    /// <summary>
    /// Only another process's foreground window is remembered; this process's own windows never
    /// overwrite it.
    /// </summary>
    private void RememberExternalFocus()
    {
        var foreground = NativeWindow.GetForegroundWindow();
        NativeWindow.GetWindowThreadProcessId(foreground, out uint processId);
        if (foreground != 0 && processId != Environment.ProcessId)
            externalForeground = foreground;
    }

    /// <summary>
    /// Restores only if this process currently holds the foreground and the remembered window still
    /// exists. The memory is cleared whether or not Windows allowed the switch.
    /// </summary>
    private void RestoreExternalFocus()
    {
        NativeWindow.GetWindowThreadProcessId(NativeWindow.GetForegroundWindow(), out uint processId);
        if (processId == Environment.ProcessId && externalForeground != 0 &&
            NativeWindow.IsWindow(externalForeground) &&
            !NativeWindow.SetForegroundWindow(externalForeground))
            Diagnostic = "Windows declined restoration of the previous external foreground window.";
        externalForeground = 0;
    }

    /// <summary>
    /// Ends any resize, closes the editor, then removes the thumbs, since UpdateResizeHandles
    /// requires a visible editor.
    /// </summary>
    private void CloseEditor()
    {
        CancelResize();
        editor?.CloseOwned(); editor = null;
        UpdateResizeHandles(session.GetOverlaySnapshot());
    }

    /// <summary>
    /// Bumping orderGeneration first makes any callback still in flight ignore itself. The pending
    /// debounce is dropped too.
    /// </summary>
    private void StopHooks()
    {
        orderGeneration++;
        foreach (var hook in eventHooks) NativeWindow.UnhookWinEvent(hook);
        eventHooks.Clear(); winEvent = null; events.Stop(); orderQueued = false;
    }

    /// <summary>
    /// Tears down timers, hooks, reveal, drag, editor, session notification and message hook, then
    /// closes the window. It throws if the HWND still exists afterwards, before the fields are
    /// cleared.
    /// </summary>
    private void CloseWindows()
    {
        retiring = true;
        try
        {
            animation.Stop(); compatibility.Stop(); StopHooks();
            orderDiagnostic = orderObservationDiagnostic = null;
            EndReveal();
            hiddenFrameStale = false;
            Surface.RadialIndicator.Clear();
            if (drag is { } lostCapture)
            { session.EndAppearanceEdit(lostCapture.EditToken); drag = null; Mouse.Capture(null); }
            CloseEditor();
            if (hwnd != 0) NativeWindow.WTSUnRegisterSessionNotification(hwnd);
            source?.RemoveHook(Hook); source = null;
            var retired = hwnd;
            window?.Close();
            if (retired != 0 && NativeWindow.IsWindow(retired))
                throw ExceptionPresentation.Attach(
                    new InvalidOperationException("Owned Overlay HWND retirement unconfirmed."),
                    PresentationText.Text("Overlay.Retirement.WindowUnconfirmed",
                        "Owned Overlay HWND retirement unconfirmed."));
            // Fields are cleared only after the close is confirmed. PrepareWindow checks window
            // for null, so a fresh window can then be built.
            root?.Children.Clear(); root = null; window = null; hwnd = 0;
            layout = null; presented = null; grip = null; selector = null;
        }
        finally { retiring = false; }
    }

    /// <summary>
    /// Records the failure and disconnects the current token. The window itself is left for a later
    /// retire.
    /// </summary>
    private void Fault(Exception exception)
    {
        Diagnostic = "Overlay presentation failed: " + exception.Message;
        if (token is { } retained) session.DisconnectOverlayHost(retained, Diagnostic, false);
        Trace("Fault", detail: Diagnostic);
    }

    /// <summary>
    /// Cloaks the hidden window before showing it. It uncloaks after the second rendered frame or
    /// after 150 ms, whichever comes first. If cloaking fails, the window simply shows uncloaked.
    /// </summary>
    private void BeginReveal(OverlayHostRequest request)
    {
        EndReveal();
        if (hwnd == 0 || !NativeWindow.Cloak(hwnd, true))
        {
            Trace("RevealCloakUnavailable", request);
            return;
        }
        revealCloaked = true;
        long sequence = ++revealSequence;
        int frames = 0;
        revealFrame = (_, _) =>
        {
            if (++frames >= 2) FinishReveal(sequence);
        };
        CompositionTarget.Rendering += revealFrame;
        revealFallback = new(TimeSpan.FromMilliseconds(150), DispatcherPriority.Normal,
            (_, _) => FinishReveal(sequence), dispatcher);
        revealFallback.Start();
        Trace("RevealCloaked", request);
    }

    /// <summary>
    /// Only the reveal with this sequence can finish. The stale-frame mark clears only if the
    /// window really became visible.
    /// </summary>
    private void FinishReveal(long sequence)
    {
        if (sequence != revealSequence) return;
        if (window?.IsVisible == true && hwnd != 0 && NativeWindow.IsWindowVisible(hwnd))
            hiddenFrameStale = false;
        EndReveal();
        Trace("RevealUncloaked");
    }

    /// <summary>
    /// Detaches the frame handler, stops the fallback, advances the sequence so pending callbacks
    /// do nothing, and uncloaks if cloaked.
    /// </summary>
    private void EndReveal()
    {
        if (revealFrame is not null) CompositionTarget.Rendering -= revealFrame;
        revealFrame = null; revealFallback?.Stop(); revealFallback = null;
        revealSequence++;
        if (revealCloaked && hwnd != 0 && !NativeWindow.Cloak(hwnd, false))
        {
            Diagnostic = "Overlay reveal could not be uncloaked.";
            Trace("RevealUncloakFailed", detail: Diagnostic);
        }
        revealCloaked = false;
    }

    /// <summary>
    /// Observations carry time, generation, last publication, request sequence, HWND and
    /// visibility. They fall back to the current diagnostic when no detail is given.
    /// </summary>
    private void Trace(string evt, OverlayHostRequest? request = null,
        string? detail = null, double? queued = null)
        => Observed?.Invoke(new(evt, OverlaySurface.Now, generation, lastPublication,
            request?.RequestSequence ?? 0, hwnd,
            hwnd != 0 && NativeWindow.IsWindowVisible(hwnd), editor?.IsVisible == true,
            detail ?? Diagnostic) { QueuedMilliseconds = queued });

    /// <summary>
    /// Idempotent. It cancels and disposes the subscription first, closes windows on the
    /// dispatcher, then waits for the reader to finish before disposing the token source.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (disposed) return;
        disposed = true; lifetime.Cancel(); subscription?.Dispose();
        await dispatcher.InvokeAsync(() =>
        {
            PropertyChangedEventManager.RemoveHandler(LocalizationService.Current, LanguageChanged, string.Empty);
            CloseWindows();
        });
        if (reader is not null) await reader.ConfigureAwait(false);
        lifetime.Dispose();
    }

    /// <summary>
    /// Rebuilds every display string from binding identities through bindingLabel. Sizing pages go
    /// through the cache below.
    /// </summary>
    private OverlayView FormatBindings(OverlayView view) =>
        view with
        {
            OrderedPageLocalSlots = [.. view.OrderedPageLocalSlots.Select(slot =>
                slot with { BindingDisplay = bindingLabel(slot.BindingIdentity) })],
            NavigationBindingDisplay = bindingLabel(view.NavigationBindingIdentity),
            InteractionShortcutDisplay = view.InteractionShortcut is null
                ? null : bindingLabel(view.InteractionShortcut),
            ActivationShortcutDisplay = view.ActivationShortcut is null
                ? null : bindingLabel(view.ActivationShortcut),
            SizingPages = FormatSizingPages(view.SizingPages)
        };

    /// <summary>
    /// Formats sizing-page labels. The cached array is returned when the source array and language
    /// revision are unchanged, which keeps Present's reference comparison stable. Within one call,
    /// slots at the same position share one label, e.g. three pages with a slot at position 4
    /// format it once.
    /// </summary>
    private ImmutableArray<OverlaySizingPage> FormatSizingPages(
        ImmutableArray<OverlaySizingPage> pages)
    {
        if (pages.IsDefaultOrEmpty) return pages;
        long revision = LocalizationService.Current.Revision;
        if (sizingFormat is { } cached && cached.Source == pages &&
            cached.Revision == revision) return cached.Formatted;
        var labels = new Dictionary<int, string>();
        var formatted = pages.Select(page => page with
        {
            Slots = [.. page.Slots.Select(slot =>
            {
                if (!labels.TryGetValue(slot.Position, out var label))
                    labels[slot.Position] = label = bindingLabel(slot.BindingIdentity);
                return slot with { BindingDisplay = label };
            })]
        }).ToImmutableArray();
        sizingFormat = (pages, revision, formatted);
        return formatted;
    }

    /// <summary>
    /// Coalesces language notifications into one DataBind-priority refresh. The refresh does
    /// nothing if the token changed, the host is retiring or disposed, or the retained layout no
    /// longer fits the presented view.
    /// </summary>
    private void LanguageChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (Interlocked.Exchange(ref languageQueued, 1) != 0) return;
        var expected = token;
        dispatcher.BeginInvoke(DispatcherPriority.DataBind, () =>
        {
            Interlocked.Exchange(ref languageQueued, 0);
            // Language protocols require Native-free mutation. The Runtime
            // retains the Revision and redelivers after Retirement.
            if (disposed || retirementQueued || window is null || expected != token ||
                presented is null || layout is null || !RetainedLayoutCurrent(presented)) return;
            RefreshPresentationText(presented);
        });
    }

    /// <summary>
    /// Reformats bindings and relabels the layout only when text actually changed. It redraws
    /// surface text without remeasuring or moving the window.
    /// </summary>
    private void RefreshPresentationText(OverlayView view)
    {
        if (layout is null) return;
        view = FormatBindings(view);
        if (TextNeedsRefresh(view))
            layout = OverlayLayoutEngine.Relabel(layout, view);
        presented = view;
        textRevision = LocalizationService.Current.Revision;
        Surface.RefreshText(presented, layout);
    }

    /// <summary>
    /// True on a new language revision, no prior view, a changed navigation label, a different slot
    /// count, or any slot whose binding text differs.
    /// </summary>
    private bool TextNeedsRefresh(OverlayView view) =>
        textRevision != LocalizationService.Current.Revision ||
        presented is null || presented.NavigationBindingDisplay != view.NavigationBindingDisplay ||
        presented.OrderedPageLocalSlots.Length != view.OrderedPageLocalSlots.Length ||
        !presented.OrderedPageLocalSlots.Zip(view.OrderedPageLocalSlots)
            .All(pair => pair.First.BindingDisplay == pair.Second.BindingDisplay);

    /// <summary>
    /// The retained layout fits a view when the view is eligible, has an appearance, and has one
    /// layout cell per ordered slot.
    /// </summary>
    private bool RetainedLayoutCurrent(OverlayView view) =>
        layout is not null &&
        view.OverlayEligibility == OverlayEligibility.Eligible &&
        view.EffectiveAppearance is not null &&
        layout.Cells.Length == view.OrderedPageLocalSlots.Length;

    /// <summary>Applies only same-fingerprint Layout and Cell mutations.</summary>
    private bool ConsumeEquivalentPresentation(OverlayView view, bool seed)
    {
        // Seeded views, a missing layout or a mismatched slot count always take the full Present
        // path.
        if (seed || layout is null || presented is not { } previous ||
            !RetainedLayoutCurrent(previous) || !RetainedLayoutCurrent(view) ||
            !SamePresentationFacts(previous, view)) return false;
        // New generation, localization, shortcut labels, settled selector,
        // acknowledgement time and current monitor Dpi still require neither
        // remeasurement nor a seed. This boundary deliberately excludes move,
        // Appearance, Host ownership, monitor geometry change and a first frame.
        RefreshPresentationText(view);
        // The publication counts as applied, so the reader skips it if it reappears.
        lastPublication = view.PublicationSequence;
        Trace("EquivalentPresentationApplied");
        return true;
    }
    /// <summary>
    /// Binding converter that ignores the bound revision and formats the shortcut line from the key
    /// text and the localized action name. It is one-way only.
    /// </summary>
    private sealed class ShortcutText(string key, string action) : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => LocalizationService.Current.Text("Overlay.ShortcutLine", key,
                LocalizationService.Current.Text(action));
        public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }
    private static class InterlockedExtensions
    {
        /// <summary>
        /// Lock-free maximum: it retries the compare-exchange until it stores a larger value or
        /// finds one at least as large. Example: the target is 7, so a value of 5 returns at once,
        /// while 9 replaces 7 unless another thread raised it first.
        /// </summary>
        public static void Max(ref long target, long value)
        {
            long observed;
            do
            {
                observed = Interlocked.Read(ref target);
                if (value <= observed) return;
            }
            while (Interlocked.CompareExchange(ref target, value, observed) != observed);
        }
    }
}
