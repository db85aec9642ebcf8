/*
 * Routes keyboard observations either to a desktop view model or to an application session,
 * through delegates chosen by the constructor, and tracks whether keys drive gameplay, workspace
 * editing or binding capture. Every mode change calls RetirePending, which bumps a shared epoch.
 * Async work snapshots the epoch before awaiting and abandons its result once the epoch has moved.
 * Capture-scope changes are chained through ScopeTransition so that they apply in call order.
 * Deliveries run on the dispatcher and are dropped if any retirement happened after submission.
 */
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Input;
using System.Diagnostics;
using System.Windows.Threading;

namespace NorreVio.Desktop;

public sealed class KeyboardRouting
{
    private readonly Dispatcher dispatcher;
    private readonly Func<Task> enterEditing;
    private readonly Func<Task> leaveInteraction;
    private readonly Func<NormalizedInput, TriggerResult> route;
    private readonly Func<NormalizedInput, TriggerResult> routeInteraction;
    private readonly Func<bool> actualInteraction;
    private readonly ApplicationSession? application;
    /// <summary>
    /// Generation counter bumped by every RetirePending; a snapshot that no longer equals Epoch
    /// marks the holder's pending work as superseded.
    /// </summary>
    private long epoch;
    /// <summary>
    /// Identifies the latest BeginCapture. CancelCapture also bumps it, so an older BeginCapture's
    /// finally block leaves the capture scope alone.
    /// </summary>
    private long captureSequence;
    /// <summary>
    /// True only after the capture scope has been applied. Until then captureRequested alone
    /// swallows key-downs without binding them.
    /// </summary>
    private bool capturing;
    private bool captureRequested;
    private bool disposed;
    private bool gameplay;
    private bool editing;
    /// <summary>
    /// When set, the first non-repeat key-down while capturing is bound with Modifiers.None, ahead
    /// of the modifier filter.
    /// </summary>
    private bool captureHeldKey;

    public Task ScopeTransition { get; private set; } = Task.CompletedTask;

    public KeyboardRouting(DesktopViewModel model, Dispatcher dispatcher)
    {
        this.dispatcher = dispatcher;
        enterEditing = model.EnterEditing;
        leaveInteraction = model.LeaveInteraction;
        route = model.Route;
        routeInteraction = model.RouteInteractionToggle;
        actualInteraction = () => model.ActualInteractionState;
    }

    public KeyboardRouting(ApplicationSession session, Dispatcher dispatcher)
    {
        application = session;
        this.dispatcher = dispatcher;
        enterEditing = () => session.SetInteractionStateAsync(true);
        // The preview context is left before interaction is switched off; the second step runs
        // only if the first completes without throwing.
        leaveInteraction = async () =>
        {
            await session.LeavePreviewContextAsync();
            await session.SetInteractionStateAsync(false);
        };
        route = session.HandleInput;
        routeInteraction = session.HandleInteractionInput;
        actualInteraction = () => session.View.InteractionState;
    }

    public bool Capturing => capturing;
    /// <summary>
    /// Requires both the local gameplay flag and a false interaction state from the routed target.
    /// </summary>
    public bool GameplayEnabled => gameplay && !actualInteraction();
    public bool WorkspaceEditing => editing;
    public bool CaptureScopeRequested => captureRequested;
    public long Epoch => Interlocked.Read(ref epoch);
    public event Action<Binding>? Captured;
    public event Action? CaptureDismissed, Boundary;
    internal Action<KeyboardDeliveryTrace>? QualificationTrace { get; set; }
    public Action<Action>? SerializeInputRetirement { get; set; }
    public Func<bool, Task>? UpdateCaptureScope { get; init; }
    public Func<Task>? SettleGameplayHost { get; set; }
    public Func<ProfileToggleIntent, Task>? ToggleActiveProfile { get; set; }
    public event Action<Exception>? ScopeFailed;
    public event Action<string, Exception>? CommandFailed;

    /// <summary>
    /// Disables gameplay and retires pending input, then waits for queued scope changes and host
    /// settlement. If any retirement, capture or context change happens in between, it throws. The
    /// final retirement discards observations submitted during settlement before gameplay is
    /// enabled.
    /// </summary>
    internal async Task InitializeGameplayDeliveryAsync()
    {
        dispatcher.VerifyAccess();
        gameplay = false;
        RetirePending();
        var request = Epoch;
        var context = application?.InputContext;
        bool Current() => !disposed && request == Epoch && !capturing && !captureRequested &&
            !actualInteraction() && application?.InputContext == context;
        await ScopeTransition;
        if (!Current())
            throw new InvalidOperationException("Startup Input context changed before native settlement.");
        if (SettleGameplayHost is { } settle)
            await settle();
        if (!Current())
            throw new InvalidOperationException("Startup Input context changed during native settlement.");
        RetirePending();
        gameplay = true;
    }

    /// <summary>Serializes host-delivery scope changes.</summary>
    private Task SetCaptureScope(bool active)
    {
        // The previous transition is read before ScopeTransition is replaced, so each change
        // awaits the one queued before it.
        var prior = ScopeTransition;
        return ScopeTransition = ApplyAsync();
        async Task ApplyAsync()
        {
            // Quiesce swallows the earlier change's failure, so one failed change does not block
            // later ones.
            await Quiesce(prior);
            try
            {
                if (UpdateCaptureScope is { } update)
                    await update(active);
            }
            catch (Exception error)
            {
                // The failure is reported and then rethrown, so ScopeTransition faults and
                // awaiting callers see it.
                ScopeFailed?.Invoke(error);
                throw;
            }
        }
    }

    private void RetirePending()
    {
        void Retire() => Interlocked.Increment(ref epoch);
        // The increment runs through the supplied serializer when one is set. Boundary is raised
        // after every retirement either way.
        if (SerializeInputRetirement is { } retire)
            retire(Retire);
        else
            Retire();
        Boundary?.Invoke();
    }

    public void RetireGameplayObservations() => RetirePending();

    /// <summary>
    /// Trace: the request flag is set and the epoch retired, then editing is entered, then the
    /// scope is applied. After each await the epoch is rechecked, and capturing turns on only if
    /// nothing retired meanwhile.
    /// </summary>
    public async Task BeginCapture(bool heldKey = false)
    {
        captureHeldKey = heldKey;
        editing = true;
        var capture = ++captureSequence;
        captureRequested = true;
        RetirePending();
        var request = Epoch;
        capturing = false;
        gameplay = false;
        try
        {
            await enterEditing();
            if (!disposed && request == Epoch)
            {
                await SetCaptureScope(true);
                if (!disposed && request == Epoch)
                {
                    // Retiring again once the scope is active discards keys that were submitted
                    // before capture started.
                    RetirePending();
                    capturing = true;
                }
            }
        }
        finally
        {
            // Runs when this call is still the latest capture but never activated, for example
            // because enterEditing threw or the epoch moved. It clears the request and queues the
            // scope back off.
            if (capture == captureSequence && !capturing)
            {
                captureRequested = false;
                await SetCaptureScope(false);
            }
        }
    }

    /// <summary>
    /// Fire-and-forget. The scope-off change is queued behind any pending one, and its failure is
    /// swallowed here after ScopeFailed has been raised.
    /// </summary>
    public void CancelCapture()
    {
        captureSequence++;
        capturing = false;
        captureRequested = false;
        RetirePending();
        _ = Quiesce(SetCaptureScope(false));
    }

    /// <summary>
    /// A null stillCurrent counts as current. Steps: cancel capture, wait for scope changes, enter
    /// editing if interaction is active, leave interaction, settle the host. Each await is followed
    /// by an epoch and stillCurrent check, and gameplay is re-enabled only if all of them pass.
    /// </summary>
    public async Task ReturnToGameplay(Func<bool>? stillCurrent = null)
    {
        if (stillCurrent?.Invoke() == false) return;
        gameplay = false;
        CancelCapture();
        var request = Epoch;
        await ScopeTransition;
        if (disposed || request != Epoch || stillCurrent?.Invoke() == false) return;
        if (actualInteraction()) await enterEditing();
        if (disposed || request != Epoch || stillCurrent?.Invoke() == false) return;
        await leaveInteraction();
        if (disposed || request != Epoch || stillCurrent?.Invoke() == false) return;
        if (SettleGameplayHost is { } settle)
            await settle();
        if (!disposed && request == Epoch && stillCurrent?.Invoke() != false)
        {
            RetirePending();
            gameplay = true;
            editing = false;
            if (application?.InputContext is { } context)
                application.ConfirmGameplayAdmission(context);
        }
    }

    public Task EnterEditing() => EnterEditingCore(enterEditing);

    public Task EnterWorkspaceEditing(ProfileWorkspaceToken token) =>
        EnterEditingCore(() => (application ??
            throw new InvalidOperationException("Application workspace routing is unavailable."))
            .ResumeWorkspaceInteractionAsync(token));

    /// <summary>
    /// Gameplay is switched off before the await. On failure the prior gameplay and editing state
    /// is restored only if nothing else changed: same epoch, interaction off, same input context,
    /// no capture.
    /// </summary>
    private async Task EnterEditingCore(Func<Task> enter)
    {
        var priorGameplay = gameplay;
        var priorEditing = editing;
        var priorContext = application?.InputContext;
        gameplay = false;
        editing = true;
        CancelCapture();
        var request = Epoch;
        try
        {
            await enter();
            if (!disposed && request == Epoch) RetirePending();
        }
        catch
        {
            if (!disposed && request == Epoch && priorGameplay && !actualInteraction() &&
                application?.InputContext == priorContext && !capturing && !captureRequested)
            {
                RetirePending();
                gameplay = true;
                editing = priorEditing;
            }
            throw;
        }
    }

    public Task Deliver(KeyboardObservation observation, Func<bool>? originCurrent = null) =>
        DeliverCore(observation, originCurrent, null);

    public Task DeliverObserved(KeyboardObservation observation, PassiveKeyboardObserver source,
        Func<bool>? originCurrent = null) => DeliverCore(observation, originCurrent, source);

    /// <summary>
    /// Reads the flags with Volatile and never checks dispatcher access. It admits a key only when
    /// gameplay is open and the session reports relevance and refreshes modifiers at callback time.
    /// The condition passed to the session rechecks the epoch, the open state and the modifiers.
    /// </summary>
    internal bool TryEarlyAdmission(KeyboardObservation key, PassiveKeyboardObserver source,
        Func<KeyboardCommandAdmission, bool> publish, Func<bool> scopeCurrent)
    {
        bool Open() => !Volatile.Read(ref disposed) && Volatile.Read(ref gameplay) && !Volatile.Read(ref editing) &&
            !Volatile.Read(ref capturing) && !Volatile.Read(ref captureRequested) && scopeCurrent();
        if (application is null || !Open())
            return false;
        var submitted = Epoch;
        var relevance = application.TryInspectEarlyKeyboard(key.ToApplication());
        if (relevance is null || !source.RefreshModifiersAtCallback(key, relevance, application))
            return false;
        return application.TryAdmitKeyboardCommand(key.ToApplication(), () =>
            submitted == Epoch && Open() &&
            source.AdmissionCurrent(key, relevance.Modifiers), publish);
    }

    private Task DeliverCore(KeyboardObservation observation, Func<bool>? originCurrent,
        PassiveKeyboardObserver? source)
    {
        // Timestamps stay 0 unless a trace sink is attached.
        var submittedAt = QualificationTrace is null ? 0L : Stopwatch.GetTimestamp();
        // Snapshotted on the calling thread before dispatch, so a retirement between submission
        // and execution drops this observation.
        var submitted = Epoch;
        return dispatcher.InvokeAsync(async () =>
        {
            var enteredAt = QualificationTrace is null ? 0L : Stopwatch.GetTimestamp();
            void Trace(string stage, string? diagnostic = null, TriggerDisposition? disposition = null,
                long sampleStarted = 0, long sampleFinished = 0,
                RadialSessionView? before = null, TriggerResult? result = null) =>
                QualificationTrace?.Invoke(new KeyboardDeliveryTrace(observation, submittedAt, enteredAt,
                    Stopwatch.GetTimestamp(), stage, diagnostic, disposition, sampleStarted, sampleFinished,
                    application?.RadialInputView, application?.InputContext, before) with
                { InputWinner = result?.InputWinner, Attempt = result?.Attempt });
            bool Current() => !disposed && submitted == Epoch && (originCurrent?.Invoke() ?? true);
            // A command already admitted early is completed directly, bypassing the capture and
            // modifier filters below.
            if (observation.AdmittedCommand is { } admitted && application is not null)
            {
                var early = application.CompleteKeyboardCommand(admitted, Current);
                Trace(early.CancelledAfterAdmission ? "Application-early-cancelled" : "Application-early-execution",
                    disposition: early.Disposition, result: early);
                return;
            }
            if (!Current() || observation.Input.Injected)
            { Trace("retired-or-injected"); return; }
            // Scan code 1 dismisses the capture instead of binding a key.
            if (capturing && captureHeldKey && observation.Down && !observation.Input.Repeat)
            {
                CancelCapture();
                if (observation.Input.ScanCode == 1) CaptureDismissed?.Invoke();
                else
                    Captured?.Invoke(new(observation.Input.ScanCode, Modifiers.None));
                return;
            }
            // Key-ups, and modifier presses while capture is pending or active, never bind.
            // Outside capture, the observed path passes key-ups to the session as control input.
            if (!observation.Down || observation.Modifier && (capturing || captureRequested))
            {
                if (source is not null && application is not null && !capturing && !captureRequested)
                {
                    var inputBefore = QualificationTrace is null ? null : application.RadialInputView;
                    var control = application.HandleObservedKey(
                        observation.ToApplication(), !gameplay, Current);
                    Trace("control", disposition: control.Disposition, before: inputBefore);
                }
                return;
            }
            if (observation.Input.Repeat) { Trace("repeat"); return; }
            // Ordinary capture binds the scan code together with the modifiers observed with it.
            if (capturing)
            { CancelCapture(); if (observation.Input.ScanCode == 1) CaptureDismissed?.Invoke(); else Captured?.Invoke(new(observation.Input.ScanCode, observation.Input.Modifiers)); return; }
            // Capture was requested but its scope is not yet applied; the key is swallowed.
            if (captureRequested) return;
            TriggerResult result;
            if (source is not null && application is not null)
            {
                var radialBefore = QualificationTrace is null ? null : application.RadialInputView;
                // The shortcut's own result stands unless its global part is admitted after a
                // modifier refresh that is still current.
                if (application.HandleRadialShortcut(observation.ToApplication(), Current) is {} shortcut)
                {
                    var shortcutResult = shortcut.Result;
                    Trace("Application-shortcut", "Observed Alt+Tab cancellation",
                        disposition: shortcutResult.Disposition, before: radialBefore);
                    if (shortcut.Global is { } global)
                    {
                        var admission = await KeyboardObserverFault.Wrap(
                            () => source.RefreshModifiersAsync(observation, global.Relevance, application));
                        if (admission.Admitted && Current() &&
                            source.AdmissionCurrent(observation, global.Relevance.Modifiers))
                            shortcutResult = application.CompleteRadialShortcutGlobal(
                                global, () => Current() &&
                                     source.AdmissionCurrent(observation, global.Relevance.Modifiers));
                        Trace("shortcut-Global-admission", admission.Diagnostic,
                            shortcutResult.Disposition, admission.SampleStarted,
                            admission.SampleFinished);
                    }
                    result = shortcutResult;
                }
                else
                {
                    var relevance = application.InspectInputRelevance(
                        observation.Context, observation.Input.ScanCode, !gameplay);
                    // A null relevance means the input context was retired before modifiers could
                    // be refreshed.
                    if (relevance is null) { Trace("context-retired-before-refresh"); return; }
                    var admission = await KeyboardObserverFault.Wrap(
                        () => source.RefreshModifiersAsync(observation, relevance, application));
                    // The tactical input is cancelled only if the invalidated session is still the
                    // active radial session.
                    if (admission.InvalidatedSession is { } sessionId &&
                        application.GetRadialSession().SessionId == sessionId)
                        application.CancelTacticalInput(source.Source, admission.Diagnostic);
                    // Refused if the refresh was not admitted, the delivery went stale, or the
                    // modifiers changed during the await.
                    if (!admission.Admitted || !Current() ||
                        !source.AdmissionCurrent(observation, relevance.Modifiers))
                    { Trace("refresh-or-cycle-refused", admission.Diagnostic,
                        sampleStarted: admission.SampleStarted, sampleFinished: admission.SampleFinished); return; }
                    var before = QualificationTrace is null ? null : application.RadialInputView;
                    var decision = application.HandleObservedKey(
                        observation.ToApplication(), !gameplay, () =>
                            Current() && source.AdmissionCurrent(observation, relevance.Modifiers));
                    Trace("Application-decision", admission.Diagnostic, decision.Disposition,
                        admission.SampleStarted, admission.SampleFinished, before, decision);
                    result = decision;
                }
            }
            else
            {
                // Without an observer source, gameplay keys use route and all other keys use the
                // interaction router.
                var controlledResult = gameplay ? route(observation.Input) : routeInteraction(observation.Input);
                result = controlledResult;
                Trace("controlled-Application-decision", disposition: result.Disposition, result: result);
            }
            // Consume only a pending accepted control.
            if (observation.ConsumptionReceipt is { IsOpen: true } receipt &&
                (result.PrincipalKeyConsumed ||
                    (result.Disposition == TriggerDisposition.Admitted &&
                     result.Operation?.Observation is { FirstPublication.Effect: OutputEffect.Published,
                         FirstPublication.CurrentPublication: true, Terminal: null, StopRequested: false }))) receipt.AcknowledgeConsumed();
            // A profile toggle ends the delivery. Its failure is reported through CommandFailed,
            // while OutOfMemoryException propagates.
            if (result.ProfileToggle is { } toggleIntent && ToggleActiveProfile is { } toggleActive)
            {
                try { await toggleActive(toggleIntent); } catch (Exception error) when (error is not OutOfMemoryException)
                { CommandFailed?.Invoke(nameof(ToggleActiveProfile), error); }
                return;
            }
            if (result.InteractionCompletion is not { } interaction) return;
            // Gameplay is disabled and the epoch retired before the interaction task is awaited,
            // so keys arriving meanwhile are dropped.
            editing = false;
            gameplay = false;
            RetirePending();
            var interactionRequest = Epoch;
            var changed = false;
            try
            {
                await interaction;
                // The host is settled only when interaction ended up off. A throw here leaves
                // changed false, so gameplay stays disabled.
                if (!actualInteraction() && SettleGameplayHost is { } settle)
                    await settle();
                changed = true;
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            { CommandFailed?.Invoke("ToggleInteraction", error); }
            finally { if (!disposed && interactionRequest == Epoch && !captureRequested) { RetirePending(); gameplay = !actualInteraction() && interaction.IsCompletedSuccessfully && changed; if (gameplay && application?.InputContext is { } context) application.ConfirmGameplayAdmission(context); } }
        }).Task.Unwrap();
    }

    /// <summary>
    /// The disposed flag is set before cancelling, so the retirement inside CancelCapture stops
    /// every in-flight operation.
    /// </summary>
    public void Dispose() { disposed = true; CancelCapture(); }

    /// <summary>
    /// Awaits on the captured context and discards any exception, including cancellation.
    /// </summary>
    internal static async Task Quiesce(Task work)
    {
        try { await work.ConfigureAwait(true); }
        catch { }
    }
}
