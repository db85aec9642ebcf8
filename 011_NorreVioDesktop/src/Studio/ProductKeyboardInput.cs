/*
 * Connects a native keyboard and mouse observer to the application session and keeps it working
 * through scope changes, faults and restarts. StartAsync creates and configures the observer,
 * registers it as tactical input, attaches push-to-talk output and applies the capture scope. It
 * then runs three loops: the pump delivers observed batches, the publications loop reacts to
 * session changes, and the continuity check runs every 100 ms. Failures in those loops reach
 * ReportFaultAsync, which retires the source and starts back-off recovery through RestartAsync. A
 * routing must be bound before keyboard observations arrive, because the pump and early admission
 * dereference it.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Windows.Threading;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Input;
using NorreVio.MicrophoneIntegration;

namespace NorreVio.Desktop.Studio;

public sealed partial class ProductKeyboardInput : IAsyncDisposable
{
    private readonly ApplicationSession session;
    private readonly Dispatcher dispatcher;
    /// <summary>
    /// When false, StartAsync and RestartAsync do nothing and Restartable stays false.
    /// </summary>
    private readonly bool physical;
    private readonly WindowsPttOutput? ptt;
    private readonly Func<PassiveKeyboardObserver> createObserver;
    /// <summary>
    /// Linked to lifetime and cancelled on restart, so only the retired observer's continuity loop
    /// stops.
    /// </summary>
    private CancellationTokenSource? observerLifetime;
    private PassiveKeyboardObserver? observer;
    private KeyboardRouting? routing;
    private StateSubscription? subscription;
    /// <summary>
    /// Id of the radial session that already has a mouse session, so each id is armed at most once;
    /// cleared on restart.
    /// </summary>
    private Guid? armedMouse;
    private bool disposed;
    /// <summary>
    /// The last requested capture flag; the observer applies it asynchronously through the scope
    /// chain.
    /// </summary>
    private bool capture;
    /// <summary>
    /// Read with Volatile from early-admission callbacks. ReportFaultAsync sets it, and only a
    /// successful restart clears it.
    /// </summary>
    private bool inputFaulted;
    /// <summary>
    /// The Context() string the observer last applied, or null while a scope update is pending,
    /// after a fault or after disposal. Keyboard delivery is gated on it equalling Context().
    /// </summary>
    private string? accepted;
    /// <summary>
    /// The input context token that early admission must match; null makes every early admission
    /// fail the equality check.
    /// </summary>
    private InputContextToken? earlyContext;
    /// <summary>
    /// The in-flight restart; RestartAsync returns it to callers that arrive while it runs.
    /// </summary>
    private Task<string?>? restart;
    /// <summary>
    /// Observer being retired on purpose; failures from its loops are not reported as faults.
    /// </summary>
    private PassiveKeyboardObserver? retiring;
    private bool exiting;
    /// <summary>
    /// Cancelled on disposal; it ends the publications loop and recovery delays and is the parent
    /// of every observer lifetime.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// These start as completed tasks so restart and disposal can await them before StartAsync has
    /// run.
    /// </summary>
    private Task pump = Task.CompletedTask, publications = Task.CompletedTask, scope = Task.CompletedTask;
    private Task continuity = Task.CompletedTask;
    /// <summary>
    /// Attempt n waits delays[min(n-1, length-1)]: attempt 1 waits 500 ms, attempt 3 waits 2 s, and
    /// attempt 7 reuses the last 10 s.
    /// </summary>
    internal TimeSpan[] AutomaticRecoveryDelays { get; set; } =
    [
        TimeSpan.FromMilliseconds(500), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10)
    ];
    /// <summary>
    /// StartAutomaticRecovery starts a new loop only after this task has completed.
    /// </summary>
    private Task automaticRecovery = Task.CompletedTask;

    public ProductKeyboardInput(ApplicationSession session, Dispatcher dispatcher, bool physical,
        WindowsPttOutput ptt) : this(session, dispatcher, physical, ptt, PassiveKeyboardObserver.CreateWindows)
    {
    }

    public string? Fault { get; private set; }
    public event Action<string>? Faulted;
    public event Action<Exception>? DeliveryFailed;
    public event Action? Recovered;
    public event Action<ImmutableArray<PttForcedRelease>>? StrandedPttReleased;
    public event Action<string>? RetirementNote;
    /// <summary>
    /// `restart?.IsCompleted != false` is true both when no restart has run and when the last one
    /// has finished.
    /// </summary>
    public bool Restartable => physical && !disposed &&
        Volatile.Read(ref inputFaulted) &&
        restart?.IsCompleted != false;
    internal Exception? SuppressionFault => observer?.EarlyAdmissionFailure;
    internal Action<PointerDeliveryTrace>? QualificationTrace { get; set; }
    public bool PhysicalObserverRunning => observer?.Running == true;

    /// <summary>
    /// Only stores its arguments; nothing starts until StartAsync.
    /// </summary>
    internal ProductKeyboardInput(ApplicationSession session, Dispatcher dispatcher, bool physical,
        WindowsPttOutput ptt, Func<PassiveKeyboardObserver> createObserver)
    {
        this.session = session;
        this.dispatcher = dispatcher;
        this.physical = physical;
        this.ptt = ptt;
        this.createObserver = createObserver;
    }

    /// <summary>
    /// Dispatcher-only and allowed once. Boundary events cancel tactical input through Discard.
    /// </summary>
    public void Bind(KeyboardRouting value)
    {
        dispatcher.VerifyAccess();
        if (routing is not null) throw new InvalidOperationException("Input already bound.");
        routing = value;
        routing.Boundary += Discard;
        routing.SerializeInputRetirement = retire =>
        {
            // The observer is captured when the callback runs. With an observer, retirement is
            // ordered after its deliveries, then its pending input is dropped; without one it runs
            // at once.
            var source = observer;
            if (source is null) retire();
            else source.SerializeDeliveryRetirement(() => { retire(); source.DiscardPending(); });
        };
    }

    /// <summary>
    /// Non-physical input returns before the dispatcher check. The observer is configured before it
    /// starts, so its callbacks exist when the first key is seen.
    /// </summary>
    public async Task StartAsync()
    {
        if (!physical) return;
        dispatcher.VerifyAccess();
        subscription = session.Subscribe();
        observer = createObserver();
        Configure(observer);
        await observer.StartDynamicAsync(Keys(), session.RequiredPttObservationKeys);
        session.RegisterTacticalInput(observer.Source, observer.MouseAvailable, observer.MouseDiagnostic);
        ptt?.Attach(observer.Physical);
        // The first call finds accepted null, so it pushes keys, push-to-talk keys and capture
        // into the running observer.
        await SetCaptureScopeAsync(capture);
        // Published unconditionally here, because SetCaptureScopeAsync cleared it when it began.
        Volatile.Write(ref earlyContext, session.InputContext);
        pump = PumpAsync(observer);
        publications = PublicationsAsync();
        continuity = ContinuityAsync(observer, NewObserverLifetime());
    }

    /// <summary>
    /// Called on a routing boundary; cancels in-progress tactical input of the current source.
    /// </summary>
    private void Discard()
    {
        if (observer is not null) session.CancelTacticalInput(observer.Source, "Input routing/capture lifecycle boundary.");
    }

    /// <summary>
    /// Builds the set of scan codes the observer must watch: global bindings, plus the active
    /// profile's bindings when that profile resolves.
    /// </summary>
    private int[] Keys()
    {
        IEnumerable<Binding> bindings = session.Settings.Bindings.Values;
        if (session.View.ActiveProfile is { } id && session.EffectiveProfile(id) is { } profile)
        {
            bindings = bindings.Concat(profile.PositionBindings.Values)
                .Concat(profile.NextPageBinding is null ? [] : [profile.NextPageBinding])
                .Concat(profile.HideOverlayBinding is null ? [] : [profile.HideOverlayBinding])
                .Concat(new[] { OverlayKeyBindings.Tactical(profile).Hold, OverlayKeyBindings.Tactical(profile).Navigation }.OfType<Binding>())
                .Concat(profile.IndependentSlots.Where(static slot => slot.DirectBinding is not null).Select(static slot => slot.DirectBinding!));
        }
        // Non-modifier bindings expand through BindingKeys and modifier bindings through their
        // physical holds. 15 is always added. Distinct and sorted output keeps the array, and so
        // Context(), identical for the same bindings.
        return bindings
            .SelectMany(static b => (OverlayKeyBindings.Category(b.ScanCode) == Modifiers.None
                ? PlaybackCoordinator.BindingKeys(b)
                : OverlayKeyBindings.PhysicalHolds(b).Select(static h => h.ScanCode)))
            .Append(15)
            .Distinct().Order().ToArray();
    }

    /// <summary>
    /// Example: keys {30,15}, push-to-talk keys {58} and capture on give
    /// "15,30|PTT=58|capture=True".
    /// </summary>
    private string Context() => string.Join(',', Keys()) + "|PTT=" +
        string.Join(',', session.RequiredPttObservationKeys) + "|capture=" + capture;

    // Serialize scope changes through one ordered transition task.
    public Task SetCaptureScopeAsync(bool active)
    {
        dispatcher.VerifyAccess();
        // The flag is stored at once so Context() reflects it before the chained apply runs.
        // Clearing earlyContext stops early admission until the new scope is accepted.
        capture = active;
        Volatile.Write(ref earlyContext, (InputContextToken?)null);
        // Each apply awaits the previous one, so observer updates never overlap.
        Task prior = scope;
        return scope = Apply();
        async Task Apply()
        {
            await prior;
            var owned = observer;
            // Nothing is applied without a running observer; accepted keeps its value.
            if (owned is null || !owned.Running || disposed) return;
            string context = Context();
            if (accepted == context)
            {
                Volatile.Write(ref earlyContext, session.InputContext);
                return;
            }
            // Clearing accepted makes the delivery predicate reject keys while the observer is
            // reconfigured. Input queued under the old scope is dropped.
            accepted = null;
            owned.DiscardPending();
            // A failed cancel is reported only, and the update goes on.
            try { session.CancelTacticalInput(owned.Source, "Native acquisition scope changed."); }
            catch (Exception error) when (error is not OutOfMemoryException) { ReportDeliveryFailure(error); }
            await owned.UpdateScopeAsync(Keys(), capture, session.RequiredPttObservationKeys);
            // If bindings or capture changed during the await, accepted stays null; a later
            // chained call or publication applies the newer context.
            if (disposed || Context() != context) return;
            owned.DiscardPending();
            accepted = context;
            Volatile.Write(ref earlyContext, session.InputContext);
        }
    }

    /// <summary>
    /// For each session publication other than radial motion, on the dispatcher: reapply a stale
    /// scope, arm the mouse, republish the context. Cancellation by lifetime ends it quietly; any
    /// other error is a fault.
    /// </summary>
    private async Task PublicationsAsync()
    {
        try
        {
            await foreach (var publication in subscription!.ReadAllAsync(lifetime.Token))
            {
                if (publication.RadialMotionOnly) continue;
                // The async lambda yields a nested task; Unwrap waits for its inner work, so
                // publications are handled one at a time.
                await dispatcher.InvokeAsync(async () =>
                {
                    if (disposed) return;
                    if (accepted != Context()) await SetCaptureScopeAsync(capture);
                    await ArmMouseAsync();
                    // Republish the input context once the scope is accepted.
                    if (!disposed && accepted == Context())
                        Volatile.Write(ref earlyContext, session.InputContext);
                }).Task.Unwrap();
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception error) { await ReportFaultAsync(error); }
    }

    /// <summary>
    /// Consumes the observer's batches until its stream ends. Every batch ends with
    /// CompleteDelivery, which reports the count and whether it was delivered.
    /// </summary>
    private async Task PumpAsync(PassiveKeyboardObserver owned)
    {
        bool earlyFailureReported = false;
        try
        {
            await foreach (var batch in owned.ObserveInputBatchesAsync())
            {
                // The early-admission failure is recorded in the playback trace only once per
                // pump.
                if (!earlyFailureReported && owned.EarlyAdmissionFailure is { } earlyFailure)
                {
                    earlyFailureReported = true;
                    session.PlaybackTrace?.Record(Guid.NewGuid(), "input.early-admission-disabled",
                        ("detail", earlyFailure.Message));
                }
                bool delivered = false;
                try
                {
                    // The first entry picks the path for the whole batch. The routing gets a live
                    // check: delivery stays valid only while not disposed, the observer is
                    // running, the observation's epoch is current and the scope is accepted.
                    if (batch[0].Keyboard is { } observation)
                        await routing!.DeliverObserved(observation, owned,
                            () => !disposed && owned.Running && observation.Epoch == owned.Epoch &&
                                  accepted == Context());
                    else
                    {
                        // Timestamps are only taken when a trace sink is set; otherwise they stay
                        // 0.
                        long submitted = QualificationTrace is null ? 0 : Stopwatch.GetTimestamp();
                        await dispatcher.InvokeAsync(() =>
                        {
                            if (disposed) return;
                            var sink = QualificationTrace;
                            long drain = sink is null ? 0 : Stopwatch.GetTimestamp();
                            foreach (var input in batch)
                            {
                                long decisionStart = sink is null ? 0 : Stopwatch.GetTimestamp();
                                var predecisionSession = sink is null ? null : session.GetRadialSession();
                                // A discontinuity cancels tactical input, a mouse entry feeds
                                // relative motion, and a release completes only when a radial
                                // session has an id.
                                if (input.Discontinuity is { } discontinuity)
                                    session.CancelTacticalInput(owned.Source, discontinuity);
                                else if (input.Mouse is { } mouse)
                                    session.ObserveRelativeMouse(mouse);
                                else if (input.Release is { } release &&
                                    session.GetRadialSession()?.SessionId is { } releaseSession)
                                    session.CompleteRadialRelease(release.Source, releaseSession,
                                        release.ReleaseSequence, release.OrderingValid);
                                // Each trace carries submit, drain, decision start and end times,
                                // and the radial session before and after the decision.
                                sink?.Invoke(new PointerDeliveryTrace(input, submitted, drain,
                                    Stopwatch.GetTimestamp(), predecisionSession, session.GetRadialSession())
                                {
                                    DecisionStarted = decisionStart
                                });
                            }
                        });
                    }
                    delivered = true;
                }
                catch (Exception error) when (error is not OutOfMemoryException and not KeyboardObserverFault && !disposed && owned.Running)
                {
                    delivered = true;
                    ReportDeliveryFailure(error);
                }
                finally { owned.CompleteDelivery(batch.Count, delivered); }
            }
            // The stream ending while not disposed is treated as a fault.
            if (!disposed) throw new InvalidOperationException("Native Input source ended.");
        }
        catch (Exception error)
        {
            if (Retiring(owned)) return;
            // A KeyboardObserverFault is unwrapped so the reported fault is its inner cause.
            await ReportFaultAsync(error is KeyboardObserverFault { InnerException: { } inner } ? inner : error);
        }
    }

    // The still-current owner is retiring deliberately: its transport loss is
    // expected, not a device fault / recovery trigger.
    private bool Retiring(PassiveKeyboardObserver owned) => ReferenceEquals(owned, Volatile.Read(ref retiring));

    /// <summary>
    /// Begins a mouse session only for a radial session with an id and geometry, in Opening or
    /// Selecting, on a running observer with a mouse.
    /// </summary>
    private async Task ArmMouseAsync()
    {
        var owned = observer;
        var state = session.GetRadialSession();
        if (owned?.Running != true || !owned.MouseAvailable || state is null ||
            state.SessionId is not { } id || state.GeometryGeneration is null ||
            state.Phase is not (RadialSessionPhase.Opening or RadialSessionPhase.Selecting))
            return;
        if (armedMouse == id) return;
        // Set before the await, so a publication for the same id arriving meanwhile does not begin
        // a second session. After a failure the id stays armed and is not retried.
        armedMouse = id;
        try
        {
            session.AdmitRadialMouse(await owned.BeginMouseSessionAsync(id, state.DisplayDpi));
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        { if (session.GetRadialSession()?.SessionId == id) session.CancelTacticalInput(owned.Source, "Mouse session admission unavailable: " + error); }
    }

    /// <summary>
    /// Disposes the previous linked source and links a new one to lifetime, so disposal or restart
    /// can stop the continuity loop.
    /// </summary>
    private CancellationToken NewObserverLifetime()
    {
        observerLifetime?.Dispose();
        observerLifetime = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        return observerLifetime.Token;
    }
    /// <summary>
    /// Every 100 ms: during Releasing, ends an expired release and skips the modifier check.
    /// Otherwise, if the observer reports a held modifier lost, it cancels tactical input. Per-tick
    /// errors are reported and the loop continues.
    /// </summary>
    private async Task ContinuityAsync(PassiveKeyboardObserver owned, CancellationToken observerToken)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(100));
            while (await timer.WaitForNextTickAsync(observerToken))
            {
                var state = session.RadialInputView;
                if (state is { Phase: RadialSessionPhase.Releasing, SessionId: { } releasing })
                {
                    try { await dispatcher.InvokeAsync(() => session.CancelExpiredRadialRelease(owned.Source, releasing)); }
                    catch (Exception error) when (error is not OutOfMemoryException and not OperationCanceledException) { ReportDeliveryFailure(error); }
                    continue;
                }
                var reason = await owned.CheckHeldModifierContinuityAsync(state);
                if (reason is null) continue;
                var releaseState = state;
                try
                {
                    await dispatcher.InvokeAsync(() =>
                    {
                        var live = session.GetRadialSession();
                        // Cancels only if the same radial session is still opening or selecting
                        // when the dispatcher runs.
                        if (!disposed && live.SessionId == releaseState.SessionId &&
                            live.Phase is RadialSessionPhase.Opening or RadialSessionPhase.Selecting)
                            session.CancelTacticalInput(owned.Source, reason);
                    });
                }
                catch (Exception error) when (error is not OutOfMemoryException and not OperationCanceledException) { ReportDeliveryFailure(error); }
            }
        }
        catch (OperationCanceledException) when (observerToken.IsCancellationRequested) { }
        catch (Exception error) { if (!Retiring(owned)) await ReportFaultAsync(error); }
    }
    /// <summary>
    /// The flags are written before the dispatcher hop, so the early-admission check rejects keys
    /// at once. accepted is cleared even after disposal.
    /// </summary>
    private Task ReportFaultAsync(Exception error)
    {
        Volatile.Write(ref inputFaulted, true);
        Volatile.Write(ref earlyContext, (InputContextToken?)null);
        return dispatcher.InvokeAsync(() =>
        {
            accepted = null;
            if (disposed) return;
            if (observer is not null) session.CancelKeyboardCommand(observer.Source);
            if (observer is not null) session.RetireTacticalInput(observer.Source, error.ToString());
            Fault = error.ToString();
            StartAutomaticRecovery();
            Faulted?.Invoke(Fault);
        }).Task;
    }
    public event Action<int, string?>? AutomaticRecoveryAttempted;
    /// <summary>
    /// Dispatcher-only. It blocks new recovery and restarts; a running recovery loop stops at its
    /// next check.
    /// </summary>
    public void BeginExit()
    {
        dispatcher.VerifyAccess();
        exiting = true;
    }
    private void StartAutomaticRecovery()
    {
        if (disposed || exiting || !automaticRecovery.IsCompleted) return;
        automaticRecovery = RecoverAutomaticallyAsync();
    }
    private async Task RecoverAutomaticallyAsync()
    {
        // Loops while faulted. A restart that returns a blocker message, such as push-to-talk in
        // use, leads to the next delay.
        for (int attempt = 1; !disposed && !exiting && Volatile.Read(ref inputFaulted); attempt++)
        {
            var delays = AutomaticRecoveryDelays;
            // Disposal cancels lifetime, which ends the wait and the loop.
            try { await Task.Delay(delays[Math.Min(attempt - 1, delays.Length - 1)], lifetime.Token); }
            catch (OperationCanceledException) { return; }
            if (disposed || exiting || !Volatile.Read(ref inputFaulted)) return;
            string? recoveryError;
            try { recoveryError = await RestartAsync(); }
            catch (Exception error) when (error is not OutOfMemoryException) { recoveryError = error.Message; }
            // Exceptions from handlers are swallowed so one handler cannot stop recovery.
            try { AutomaticRecoveryAttempted?.Invoke(attempt, recoveryError); }
            catch (Exception error) when (error is not OutOfMemoryException) { }
            if (recoveryError is null && !Volatile.Read(ref inputFaulted)) break;
        }
    }
    /// <summary>
    /// Fire-and-forget onto the dispatcher; it raises DeliveryFailed but leaves the faulted state
    /// unchanged.
    /// </summary>
    private void ReportDeliveryFailure(Exception error) =>
        dispatcher.InvokeAsync(() => { if (!disposed) DeliveryFailed?.Invoke(error); });
    /// <summary>
    /// Dispatcher-only. Returns null on success or when not faulted, else a reason. Callers
    /// arriving during a restart share the running task.
    /// </summary>
    public Task<string?> RestartAsync()
    {
        dispatcher.VerifyAccess();
        // No admission while the input is being torn down.
        if (!physical || disposed || exiting) return Task.FromResult<string?>("Keyboard input is closing.");
        if (!Volatile.Read(ref inputFaulted)) return Task.FromResult<string?>(null);
        var active = restart;
        if (active is not null && !active.IsCompleted) return active;
        bool stranded = false;
        if (ptt is not null)
        {
            var owned = observer;
            if (owned is not null && owned.Running)
            {
                // With a running observer, push-to-talk must be fully idle before its owner may be
                // released.
                if (PttRestartBlocker(session) is { } blocked) return Task.FromResult<string?>(blocked);
            }
            var current = observer;
            if ((current is null || !current.Running) &&
                session.Ptt.Any(static p => p.Demands > 0 || p.AutomatedRequired))
                return Task.FromResult<string?>(
                    "Push-to-talk is still demanded by a playing sound; keyboard input restarts when it ends.");
            // Without a running observer, push-to-talk keys the output still owns are stranded and
            // are force-released during restart.
            stranded = current is null || !current.Running;
        }
        return restart = RestartCoreAsync(stranded);
    }

    // Retires the failed observer (its source, hook thread, pump and continuity check), releases a
    // push-to-talk key left held without an observer, then starts and registers a new observer
    // with the current scope. Returns null on success, else the reason.
    private async Task<string?> RestartCoreAsync(bool stranded)
    {
        var failed = observer;
        PassiveKeyboardObserver? next = null;
        // Marked before disposal, so failures of the old pump and continuity loop are not reported
        // as a new fault.
        Volatile.Write(ref retiring, failed);
        try
        {
            if (failed is not null)
            {
                session.CancelKeyboardCommand(failed.Source);
                session.RetireTacticalInput(failed.Source, "Keyboard input restart retires the failed source.");
                observerLifetime?.Cancel();
                try { await failed.DisposeAsync(); }
                catch (Exception error) when (error is not OutOfMemoryException) { RetirementNote?.Invoke("Failed keyboard observer retirement: " + error.Message); }
                // The old loops finish before a replacement starts; their errors are ignored.
                try { await pump; } catch (Exception error) when (error is not OutOfMemoryException) { }
                try { await continuity; } catch (Exception error) when (error is not OutOfMemoryException) { }
            }
            if (ptt is not null)
            {
                await ptt.JoinObserverAsync();
                if (stranded)
                {
                    var released = await ptt.ReleaseOwnedAsync();
                    if (!released.IsEmpty) StrandedPttReleased?.Invoke(released);
                }
            }
            // Checked again because disposal or exit may have started during the awaits.
            if (disposed || exiting) return "Keyboard input is closing.";
            next = createObserver();
            Configure(next);
            // Reset so the new observer gets a full scope apply and its mouse is armed again.
            accepted = null;
            armedMouse = null;
            await next.StartDynamicAsync(Keys(), session.RequiredPttObservationKeys);
            // Assigned only after a successful start. On an earlier failure, observer still refers
            // to the retired one and inputFaulted stays true, so recovery tries again.
            observer = next;
            session.RegisterTacticalInput(next.Source, next.MouseAvailable, next.MouseDiagnostic);
            ptt?.Attach(next.Physical);
            // Cleared before the scope is applied, because early admission requires the input not
            // to be faulted.
            Volatile.Write(ref inputFaulted, false);
            Fault = null;
            await SetCaptureScopeAsync(capture);
            Volatile.Write(ref earlyContext, session.InputContext);
            pump = PumpAsync(next);
            continuity = ContinuityAsync(next, NewObserverLifetime());
            Recovered?.Invoke();
            return null;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // A new observer is disposed only if it was never installed.
            if (next is not null && !ReferenceEquals(next, observer))
                try { await next.DisposeAsync(); } catch (Exception retire) when (retire is not OutOfMemoryException) { }
            return error.Message;
        }
        finally
        {
            Volatile.Write(ref retiring, null);
        }
    }

    // A restart may release the current push-to-talk owner only while nothing
    // demands, holds or retires it.
    internal static string? PttRestartBlocker(ApplicationSession session) =>
        session.RequiredPttObservationKeys.IsEmpty && session.CurrentPttRetirement is null &&
        !session.Ptt.Any(static p => p.Demands > 0 || p.OwnedDown ||
            p.AutomatedRequired || p.Error is not null)
            ? null
            : "Push-to-talk is in use or its release is not yet confirmed. Try again when no sound is playing and the push-to-talk key is released.";

    /// <summary>
    /// Early admission passes only when not disposed, not faulted, and the key's context equals
    /// earlyContext.
    /// </summary>
    private void Configure(PassiveKeyboardObserver owned)
    {
        owned.ConfigureSelectiveSuppression(session.CanSuppressPrincipal);
        owned.ConfigureEarlyAdmission((key, publish) => routing!.TryEarlyAdmission(
            key, owned, publish, () => !Volatile.Read(ref disposed) &&
                !Volatile.Read(ref inputFaulted) && Volatile.Read(ref earlyContext) == key.Context));
        owned.ConfigureApplicationInput(() => session.InputContext, () => session.RadialInputView);
    }
    /// <summary>
    /// Routes an observation with no observer attached.
    /// </summary>
    public Task DeliverControlledAsync(KeyboardObservation observation) => routing!.Deliver(observation, null);

    // Releases any push-to-talk the output still owns before exit and returns
    // each forced release's provenance.
    public Task<ImmutableArray<PttForcedRelease>> ReleasePttForExitAsync() =>
        ptt?.ReleaseOwnedAsync() ?? Task.FromResult(ImmutableArray<PttForcedRelease>.Empty);

    /// <summary>
    /// Idempotent. Cancelling lifetime ends publications, recovery delays and, through the link,
    /// continuity. Pending restart and recovery are awaited before retirement, so no observer can
    /// be installed after it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (disposed) return;
        disposed = true;
        accepted = null;
        lifetime.Cancel();
        subscription?.Dispose();
        if (restart is { } pending) { try { await pending; } catch (Exception error) when (error is not OutOfMemoryException) { } }
        if (automaticRecovery is { } recovery) { try { await recovery; } catch (Exception error) when (error is not OutOfMemoryException) { } }
        if (routing is not null) { routing.Boundary -= Discard; routing.SerializeInputRetirement = null; }
        var currentForRetirement = observer;
        if (currentForRetirement is not null)
        {
            session.CancelKeyboardCommand(currentForRetirement.Source);
            session.RetireTacticalInput(currentForRetirement.Source, "Desktop Input owner retirement.");
        }
        // Each Settle records its error and lets later steps run; all errors are thrown together
        // at the end.
        var errors = new List<Exception>();
        await Settle(() => scope);
        if (observer is not null) await Settle(() => observer.DisposeAsync().AsTask());
        await Settle(() => pump);
        await Settle(() => publications);
        await Settle(() => continuity);
        if (ptt is not null)
        {
            await Settle(ptt.JoinObserverAsync);
            await Settle(() => ptt.DisposeAsync().AsTask());
        }
        observerLifetime?.Dispose();
        lifetime.Dispose();
        if (errors.Count > 0) throw new AggregateException("Input retirement failed or is uncertain.", errors);
        async Task Settle(Func<Task> action)
        {
            try { await action(); } catch (Exception error) when (error is not OutOfMemoryException) { errors.Add(error); }
        }
    }
}
