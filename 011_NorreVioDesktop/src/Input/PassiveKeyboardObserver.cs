/*
 * Installs low-level keyboard and mouse hooks on a dedicated message-pumping thread. Each in-scope
 * key event becomes a KeyboardObservation stamped with its press cycle, epoch and sequence, and is
 * written to an unbounded channel that ObserveInputBatchesAsync or ObserveAsync reads. Held keys,
 * press cycles, suppression and receipts sit behind one lock shared by the callbacks,
 * DiscardPending, UpdateScopeAsync and SerializeDeliveryRetirement. The epoch those calls bump
 * makes older observations fail AdmissionCurrent. A fresh press can be admitted early through the
 * configured callback and is then swallowed if suppression allows it. StartDynamicAsync runs once,
 * and DisposeAsync ends the thread with WM_QUIT.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Input;

/// The result of re-reading the modifier keys before a delivered key is acted on.
public sealed record ModifierRefresh(bool Admitted, string? Diagnostic, long SampleStarted, long SampleFinished, Guid? InvalidatedSession);

/// Watches the keyboard (and, during a radial session, the mouse) through Windows low-level hooks
/// on a thread of its own. It passes every event on to the foreground program unless the
/// application admitted the press in the hook callback and may suppress that key. Only keys in
/// scope (bindings, modifiers, or any key while a shortcut is captured) are handed on, and only the
/// current held state is kept.
public sealed class PassiveKeyboardObserver : IAsyncDisposable
{
    /// <summary>
    /// The WH_KEYBOARD_LL and WH_MOUSE_LL hook ids.
    /// </summary>
    private const int KeyboardLowLevel = 13, MouseLowLevel = 14;
    /// <summary>
    /// WM_QUIT ends the message loop in Run; WM_MOUSEMOVE is the only mouse message examined.
    /// </summary>
    private const int Quit = 0x0012, MouseMove = 0x0200;

    /// <summary>
    /// Guards the key state, scope, suppression sets, receipts and mouse session, so draining the
    /// queue and taking an observation never interleave.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Unbounded, so a hook callback never waits on a slow consumer. The hook thread writes, and
    /// DiscardPending both reads and writes, so neither side is single.
    /// </summary>
    private readonly Channel<ObservedInput> queue = Channel.CreateUnbounded<ObservedInput>(new() { SingleReader = false, SingleWriter = false });
    /// <summary>
    /// Set when the hook thread ends, and faulted with its failure if it failed; DisposeAsync waits
    /// on it.
    /// </summary>
    private readonly TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Counts fresh physical presses per scan code. An observation's Cycle is this count, so a
    /// release can be matched to the press it ends.
    /// </summary>
    private readonly Dictionary<int, long> cycles = [];
    /// <summary>
    /// A new Guid for each fresh physical press, reported alongside each modifier's cycle.
    /// </summary>
    private readonly Dictionary<int, Guid> stamps = [];
    /// <summary>
    /// Scan codes physically held as the observer saw them; injected events never change this set.
    /// </summary>
    private readonly HashSet<int> held = [];
    /// <summary>
    /// Keys whose press was admitted early and swallowed; their repeats and release are swallowed
    /// too until the release removes them.
    /// </summary>
    private readonly HashSet<int> suppressed = [];
    /// <summary>
    /// The receipt of each key's current suppressible press, closed and removed on release.
    /// </summary>
    private readonly Dictionary<int, ConsumptionReceipt> receipts = [];
    private HashSet<int> scope = [];
    private bool capture;
    private ImmutableArray<int> pttKeys = [];
    private Thread? thread;
    private uint threadId;
    private HookProcedure? keyboardProcedure, mouseProcedure;
    /// <summary>
    /// DiscardPending bumps epoch; sequence numbers observations; mouseSequence and mouseGeneration
    /// number movements and sessions; inFlight and undelivered count handed-out and undelivered
    /// items.
    /// </summary>
    private long epoch, sequence, mouseSequence, mouseGeneration, inFlight, undelivered;
    /// <summary>
    /// The Modifiers flags of the held set, written under the lock and read without it through
    /// Volatile.
    /// </summary>
    private int heldModifiers;
    /// <summary>
    /// The session whose pointer movements are reported; null outside a radial session.
    /// </summary>
    private Guid? mouseSession;
    /// <summary>
    /// The last pointer position, which serves as the base of the next relative movement.
    /// </summary>
    private (int X, int Y)? lastPoint;
    private Func<int, bool>? suppress;
    private Func<KeyboardObservation, Func<KeyboardCommandAdmission, bool>, bool>? early;
    private Func<InputContextToken?>? context;
    private Func<RadialSessionView>? radial;
    /// <summary>
    /// Volatile because the callbacks and message loop on the observer thread read it while
    /// DisposeAsync sets it from another thread.
    /// </summary>
    private volatile bool disposed;

    private PassiveKeyboardObserver() { }

    public static PassiveKeyboardObserver CreateWindows() => new();

    /// <summary>
    /// Stamped on every observation, movement and release from this instance.
    /// </summary>
    public Guid Source { get; } = Guid.NewGuid();
    public PhysicalKeyboard Physical { get; } = new();
    public Task Completion => completion.Task;
    public bool Running => thread is not null && !disposed && !completion.Task.IsCompleted;
    public long Epoch => Interlocked.Read(ref epoch);
    public bool MouseAvailable { get; private set; }
    public string? MouseDiagnostic { get; private set; }
    public Exception? EarlyAdmissionFailure { get; private set; }
    public long Undelivered => Interlocked.Read(ref undelivered);
    private Modifiers HeldModifiers => (Modifiers)Volatile.Read(ref heldModifiers);

    public void ConfigureSelectiveSuppression(Func<int, bool> canSuppress) => suppress = canSuppress;

    public void ConfigureEarlyAdmission(Func<KeyboardObservation, Func<KeyboardCommandAdmission, bool>, bool> admit) => early = admit;

    public void ConfigureApplicationInput(Func<InputContextToken?> inputContext, Func<RadialSessionView> radialView)
    {
        context = inputContext;
        radial = radialView;
    }

    /// Observes a fixed list of keys.
    public Task StartAsync(int[] keys) => StartDynamicAsync(keys, []);

    /// Installs the hooks and observes <paramref name="keys"/>; the push-to-talk keys are followed physically.
    public Task StartDynamicAsync(int[] keys, ImmutableArray<int> ptt)
    {
        lock (gate)
        {
            // Only one start per instance: a second call, or a call after disposal, throws.
            if (thread is not null || disposed) throw new InvalidOperationException("The keyboard observer was already started.");
            scope = [.. keys];
            pttKeys = ptt;
            // Completes once Run has tried both hooks, and faults only when the keyboard hook or
            // the thread setup failed.
            var installed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            thread = new Thread(() => Run(installed)) { IsBackground = true, Name = "NorreVio keyboard observer" };
            thread.Start();
            return installed.Task;
        }
    }

    public Task UpdateScopeAsync(int[] keys, bool captureAll, ImmutableArray<int> ptt)
    {
        lock (gate)
        {
            scope = [.. keys];
            capture = captureAll;
            pttKeys = ptt;
        }
        // Items queued under the old scope are dropped, and the epoch bump makes observations
        // already handed out fail AdmissionCurrent.
        DiscardPending();
        return Task.CompletedTask;
    }

    /// Retires everything taken so far: queued items are dropped and older observations go stale.
    public void DiscardPending()
    {
        var pointer = false;
        lock (gate)
        {
            Interlocked.Increment(ref epoch);
            while (queue.Reader.TryRead(out var item)) pointer |= item.Keyboard is null;
            // Dropping pointer items leaves a gap in the active session's movement stream, so a
            // Discontinuity tells the consumer to void that session. Dropped key events alone need
            // no marker.
            if (pointer && mouseSession is not null)
                queue.Writer.TryWrite(new(Discontinuity: "Pending pointer input was discarded at an input boundary."));
        }
    }

    /// Runs a retirement so that no observation is taken while it runs.
    public void SerializeDeliveryRetirement(Action retire)
    {
        // Holds the same lock the keyboard callback takes, so no key event is taken or enqueued
        // until retire returns.
        lock (gate) retire();
    }

    /// Key events one at a time, pointer items (mouse, release, discontinuity) in runs.
    public async IAsyncEnumerable<IReadOnlyList<ObservedInput>> ObserveInputBatchesAsync([EnumeratorCancellation] CancellationToken cancellation = default)
    {
        var reader = queue.Reader;
        while (await reader.WaitToReadAsync(cancellation))
        {
            // Another reader may have taken the item between the wait and this read.
            if (!reader.TryRead(out var first)) continue;
            var batch = new List<ObservedInput> { first };
            if (first.Keyboard is null)
                while (reader.TryPeek(out var next) && next.Keyboard is null && reader.TryRead(out next)) batch.Add(next);
            // Each yielded batch must later be settled with CompleteDelivery for the same count.
            Interlocked.Add(ref inFlight, batch.Count);
            yield return batch;
        }
    }

    /// Key events only, each marked delivered once the consumer asks for the next.
    public async IAsyncEnumerable<KeyboardObservation> ObserveAsync([EnumeratorCancellation] CancellationToken cancellation = default)
    {
        await foreach (var batch in ObserveInputBatchesAsync(cancellation))
        {
            foreach (var item in batch)
                if (item.Keyboard is { } observation) yield return observation;
            // Reached only when the consumer asks for the next item, so the batch counts as
            // delivered after its key event was handled. Pointer items in the batch are counted
            // too, even though they are never yielded here.
            CompleteDelivery(batch.Count, true);
        }
    }

    /// <summary>
    /// With delivered false, the count is also added to Undelivered.
    /// </summary>
    public void CompleteDelivery(int count, bool delivered)
    {
        Interlocked.Add(ref inFlight, -count);
        if (!delivered) Interlocked.Add(ref undelivered, count);
    }

    /// Whether the modifiers still stand as they did at the observation, with <paramref name="required"/> held.
    public bool AdmissionCurrent(KeyboardObservation observation, Modifiers required)
    {
        var current = Others(HeldModifiers, observation);
        // Example: K is observed with Control held, so Input.Modifiers is Control. If Shift is now
        // held too, current & ~Control leaves Shift and admission fails; it also fails after an
        // epoch bump or if a required Control is released.
        return Running && observation.Epoch == Epoch && (current & required) == required
            && (current & ~observation.Input.Modifiers) == Modifiers.None;
    }

    /// In the hook callback the observer's own state is exact.
    public bool RefreshModifiersAtCallback(KeyboardObservation key, InputRelevance relevance, ApplicationSession application)
    {
        // Uses the observer's own held set, which Observe has just updated, instead of sampling
        // Windows, and checks no epoch.
        var current = Others(HeldModifiers, key);
        return (current & relevance.Modifiers) == relevance.Modifiers && (current & ~key.Input.Modifiers) == Modifiers.None;
    }

    // A modifier key's own category is not among the modifiers of its own observation.
    private static Modifiers Others(Modifiers held, KeyboardObservation observation) =>
        held & ~KeyboardNormalizer.ModifierFor(observation.Input.ScanCode);

    /// Re-reads the modifier keys from Windows: a modifier counts as held when the observer saw it
    /// pressed and Windows still reports it down.
    public Task<ModifierRefresh> RefreshModifiersAsync(KeyboardObservation observation, InputRelevance relevance, ApplicationSession application)
    {
        if (!Running) throw new KeyboardObserverFault("The keyboard observer is not running.");
        var started = Stopwatch.GetTimestamp();
        // The AND with the observed set means a key Windows reports down counts only if the
        // observer also saw it pressed and not released.
        var sampled = SampleModifiers() & HeldModifiers;
        var finished = Stopwatch.GetTimestamp();
        Guid? invalidated = null;
        // When the radial session's controlling modifier category is no longer held, its session
        // id is returned for invalidation, whether or not the key is admitted.
        if (application.RadialInputView is { SessionId: { } session, ControllingModifier: { } control }
            && (sampled & KeyboardNormalizer.ModifierFor(control)) == Modifiers.None)
            invalidated = session;
        var others = Others(sampled, observation);
        var admitted = (others & relevance.Modifiers) == relevance.Modifiers
            && (others & ~observation.Input.Modifiers) == Modifiers.None;
        // The work is synchronous, so the returned task is already complete.
        return Task.FromResult(new ModifierRefresh(admitted,
            admitted ? null : $"Modifiers changed since the key was observed (observed {observation.Input.Modifiers}, now {sampled}, required {relevance.Modifiers}).",
            started, finished, invalidated));
    }

    /// A reason to end the radial session when its controlling modifier is up in Windows while its
    /// release was never observed; null while all is well.
    public Task<string?> CheckHeldModifierContinuityAsync(RadialSessionView state)
    {
        if (!Running) throw new KeyboardObserverFault("The keyboard observer is not running.");
        // With no session or no controlling modifier, there is nothing to check.
        if (state is not { SessionId: not null, ControllingModifier: { } control }) return Task.FromResult<string?>(null);
        bool seen;
        lock (gate) seen = held.Contains(control);
        var key = KeyboardNormalizer.ModifierVirtualKey(control);
        // The high bit 0x8000 of GetAsyncKeyState means the key is down now. A key with no mapped
        // virtual key never yields a reason.
        return Task.FromResult<string?>(seen && key != 0 && (GetAsyncKeyState(key) & 0x8000) == 0
            ? "The controlling modifier is up in Windows, but its release was not observed."
            : null);
    }

    /// Starts relative mouse observation for a radial session, from the pointer's current position.
    public Task<RadialMouseAdmission> BeginMouseSessionAsync(Guid session, uint displayDpi)
    {
        // Needs the mouse hook from Run; when that hook is missing, MouseDiagnostic holds Windows'
        // reason.
        if (!MouseAvailable) throw new InvalidOperationException(MouseDiagnostic ?? "The mouse is not observed.");
        lock (gate)
        {
            mouseSession = session;
            // If the cursor position cannot be read, the first movement only sets the base and
            // reports no delta.
            lastPoint = GetCursorPos(out var point) ? (point.X, point.Y) : null;
            // Each session gets the next generation number, and every movement of that session
            // carries it.
            return Task.FromResult(new RadialMouseAdmission(Source, session, Stopwatch.GetTimestamp(),
                (uint)Environment.TickCount, ++mouseGeneration, MouseDiagnostic!) { DisplayDpi = displayDpi });
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (disposed) return;
        disposed = true;
        Thread? owner;
        lock (gate) owner = thread;
        if (owner is null)
        {
            // Never started: there is no thread to stop, so the channel and Completion are
            // finished here.
            queue.Writer.TryComplete();
            completion.TrySetResult();
            return;
        }
        // WM_QUIT makes GetMessage return 0 so Run leaves its loop. A failed post is an error only
        // if the thread has not already ended.
        if (threadId != 0 && !PostThreadMessage(threadId, Quit, 0, 0) && !completion.Task.IsCompleted)
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "The keyboard observer thread could not be asked to stop.");
        // WaitAsync throws TimeoutException after five seconds, and a faulted Completion rethrows
        // Run's failure.
        await completion.Task.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
    }

    private void Run(TaskCompletionSource installed)
    {
        Exception? failure = null;
        nint keyboardHook = 0, mouseHook = 0;
        try
        {
            threadId = GetCurrentThreadId();
            // Creates this thread's message queue before anyone may post WM_QUIT to it.
            PeekMessage(out _, 0, 0x0400, 0x0400, 0);
            // Kept in fields so the delegates handed to native code stay reachable while the hooks
            // are installed.
            keyboardProcedure = KeyboardCallback;
            mouseProcedure = MouseCallback;
            var module = GetModuleHandle(null);
            keyboardHook = SetWindowsHookEx(KeyboardLowLevel, keyboardProcedure, module, 0);
            // Only the keyboard hook is required; a missing mouse hook just leaves MouseAvailable
            // false.
            if (keyboardHook == 0) throw new Win32Exception(Marshal.GetLastPInvokeError(), "Windows refused the low-level keyboard hook.");
            mouseHook = SetWindowsHookEx(MouseLowLevel, mouseProcedure, module, 0);
            MouseAvailable = mouseHook != 0;
            MouseDiagnostic = MouseAvailable
                ? "Low-level mouse hook: relative movement from successive pointer positions."
                : "Low-level mouse hook unavailable: " + new Win32Exception(Marshal.GetLastPInvokeError()).Message;
            // Signaled after both hook attempts, so MouseAvailable is settled by the time the
            // start task completes.
            installed.TrySetResult();
            // Low-level hook callbacks arrive through this thread's message loop, so it must keep
            // pumping. GetMessage returns 0 for WM_QUIT and -1 on error, and either one ends the
            // loop.
            while (!disposed && GetMessage(out var message, 0, 0, 0) > 0)
            {
                TranslateMessage(ref message);
                DispatchMessage(ref message);
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            failure = error;
            installed.TrySetException(error);
        }
        finally
        {
            if (mouseHook != 0) UnhookWindowsHookEx(mouseHook);
            if (keyboardHook != 0 && !UnhookWindowsHookEx(keyboardHook) && failure is null)
                failure = new Win32Exception(Marshal.GetLastPInvokeError(), "The low-level keyboard hook could not be removed.");
            // Completing the channel ends the consumers' enumeration, with a KeyboardObserverFault
            // when Run failed.
            queue.Writer.TryComplete(failure is null ? null : new KeyboardObserverFault(failure));
            if (failure is null) completion.TrySetResult();
            else completion.TrySetException(failure);
        }
    }

    private nint KeyboardCallback(int code, nint message, nint data)
    {
        var suppressKey = false;
        // A negative code must be passed straight on; after disposal, every event passes through
        // untouched.
        if (code >= 0 && !disposed)
        {
            var key = Marshal.PtrToStructure<KeyboardHookData>(data);
            var kind = (int)message;
            // Only WM_KEYDOWN, WM_KEYUP, WM_SYSKEYDOWN and WM_SYSKEYUP are handled, and events
            // without a scan code are ignored.
            if (kind is 0x0100 or 0x0101 or 0x0104 or 0x0105 && key.ScanCode != 0)
            {
                try
                {
                    // Flag 0x10 marks an injected event.
                    suppressKey = Observe(KeyboardNormalizer.ScanCode(key.ScanCode, key.Flags), kind is 0x0100 or 0x0104,
                        (key.Flags & 0x10) != 0, key.Time);
                }
                catch (Exception error) when (error is not OutOfMemoryException)
                {
                    // A failure completes the channel with a fault, which ends delivery, but the
                    // key itself still passes to the next hook.
                    queue.Writer.TryComplete(new KeyboardObserverFault(error));
                }
            }
        }
        // Returning nonzero swallows the event, so later hooks and the foreground program never
        // see it.
        return suppressKey ? 1 : CallNextHookEx(0, code, message, data);
    }

    private bool Observe(int scan, bool down, bool injected, uint time)
    {
        KeyboardObservation? observation;
        ConsumptionReceipt? receipt = null;
        bool suppressible = false, heldBack;
        lock (gate)
        {
            // An auto-repeat is a down event for a key already in the held set.
            var repeat = down && held.Contains(scan);
            if (!injected)
            {
                // Only a fresh physical press starts a new cycle. For example, pressing A twice
                // gives cycles 1 and 2, and its repeats keep the cycle of their press.
                if (down && !repeat)
                {
                    cycles[scan] = cycles.GetValueOrDefault(scan) + 1;
                    stamps[scan] = Guid.NewGuid();
                    held.Add(scan);
                }
                else if (!down)
                {
                    held.Remove(scan);
                }
                Volatile.Write(ref heldModifiers, (int)KeyboardNormalizer.Held(held));
            }
            var category = KeyboardNormalizer.ModifierFor(scan);
            // Read before the release removes the key, so the release of a swallowed press is
            // swallowed as well.
            heldBack = suppressed.Contains(scan);
            if (!down)
            {
                suppressed.Remove(scan);
                // Close leaves an acknowledged receipt consumed and turns an unanswered one to
                // closed.
                if (receipts.Remove(scan, out var closed)) closed.Close();
            }
            else if (repeat && receipts.TryGetValue(scan, out var open) && open.Consumed)
            {
                // Repeats of a press that the application acknowledged as consumed are kept from
                // the foreground program.
                heldBack = true;
            }
            observation = null;
            // Out-of-scope keys still update the held state but produce no observation.
            if (capture || scope.Contains(scan) || category != Modifiers.None)
            {
                // Modifiers and injected keys are never suppressible, and only fresh presses get a
                // receipt.
                suppressible = !injected && category == Modifiers.None && suppress?.Invoke(scan) == true;
                if (down && !repeat && suppressible)
                {
                    receipt = new ConsumptionReceipt();
                    receipts[scan] = receipt;
                }
                // The key's own scan is excluded from the modifier set, so a modifier key's
                // observation does not list itself.
                var input = new NormalizedInput(scan, KeyboardNormalizer.Held(held, scan), injected, repeat)
                {
                    AcquiredTimestamp = Stopwatch.GetTimestamp(),
                    ObservationSource = Source,
                    ObservationSequence = ++sequence,
                };
                observation = new KeyboardObservation(input, down, category != Modifiers.None, cycles.GetValueOrDefault(scan), Epoch)
                {
                    NativeTime = time,
                    Context = context?.Invoke(),
                    Modifiers = ModifierCycles(),
                    ConsumptionReceipt = receipt,
                };
            }
        }
        // Physical is updated outside the lock, and only for physical events.
        if (!injected) Physical.Observe(scan, down);
        // heldBack can still be true here for a swallowed key whose scope has since changed.
        if (observation is null) return heldBack;

        // Early admission runs outside the observer's lock: the application takes its own lock.
        if (down && !observation.Input.Repeat && !injected && !observation.Modifier && early is { } admit
            && EarlyAdmissionFailure is null && observation.Context is not null)
        {
            var published = false;
            try
            {
                // admit gets a publish callback that writes the observation with AdmittedCommand
                // into the queue. The key counts as handled only if that write succeeded.
                if (admit(observation, admission =>
                    {
                        published = queue.Writer.TryWrite(new(observation with { AdmittedCommand = admission }));
                        return published;
                    }) && published)
                {
                    // Admitted but not suppressible, so the event still reaches the foreground
                    // program.
                    if (!suppressible) return false;
                    // From here on, its repeats and its release are swallowed too.
                    lock (gate) suppressed.Add(scan);
                    return true;
                }
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // One failure disables early admission for every later press on this observer.
                EarlyAdmissionFailure = error;
            }
            // Already queued with its admission; queuing it again would deliver it twice.
            if (published) return false;
        }

        queue.Writer.TryWrite(new(observation));
        // Runs after the key release is queued, so the release marker follows it.
        if (!down) EndRadialRelease(observation);
        return heldBack;
    }

    // The release of the controlling key ends the session's mouse stream; it follows every movement
    // observed before it.
    private void EndRadialRelease(KeyboardObservation observation)
    {
        // Only the release of the session's controlling key in the same press cycle ends the
        // session; a release from an earlier press of that key is ignored.
        if (radial?.Invoke() is not { SessionId: not null, ControllingModifier: { } control, ModifierCycle: { } cycle }
            || control != observation.Input.ScanCode || cycle != observation.Cycle)
            return;
        // Held under the lock so no movement can be queued between the release marker and the
        // cleared session.
        lock (gate)
        {
            // OrderingValid is true because every movement of the session was written before this
            // marker.
            queue.Writer.TryWrite(new(Release: new RadialReleaseObservation(Source, observation.Input.ObservationSequence ?? 0, true)));
            mouseSession = null;
            lastPoint = null;
        }
    }

    /// <summary>
    /// Lists only modifiers pressed at least once; Observe calls it while holding the lock.
    /// </summary>
    private ImmutableArray<PhysicalModifierCycle> ModifierCycles() =>
        [.. KeyboardNormalizer.ModifierScanCodes
            .Where(cycles.ContainsKey)
            .Select(scan => new PhysicalModifierCycle(scan, KeyboardNormalizer.ModifierFor(scan), cycles[scan], held.Contains(scan),
                stamps.GetValueOrDefault(scan)))];

    private static Modifiers SampleModifiers()
    {
        var modifiers = Modifiers.None;
        // Reads Windows' live state of all eight modifier keys.
        foreach (var scan in KeyboardNormalizer.ModifierScanCodes)
            if ((GetAsyncKeyState(KeyboardNormalizer.ModifierVirtualKey(scan)) & 0x8000) != 0)
                modifiers |= KeyboardNormalizer.ModifierFor(scan);
        return modifiers;
    }

    private nint MouseCallback(int code, nint message, nint data)
    {
        if (code >= 0 && (int)message == MouseMove && !disposed)
        {
            var mouse = Marshal.PtrToStructure<MouseHookData>(data);
            // Flag 0x01 marks injected movement, which is ignored.
            if ((mouse.Flags & 0x01) == 0)
            {
                lock (gate)
                {
                    // Example: with base (100, 200), a move to (103, 198) gives deltas 3 and -2,
                    // while a move to the same point gives nothing.
                    if (mouseSession is { } session && lastPoint is { } last && (mouse.X != last.X || mouse.Y != last.Y))
                        queue.Writer.TryWrite(new(Mouse: new RelativeMouseObservation(Source, session, ++mouseSequence,
                            Stopwatch.GetTimestamp(), mouse.Time, mouseGeneration, 0, mouse.X - last.X, mouse.Y - last.Y)));
                    // The base follows the pointer for the whole session, so each delta is
                    // measured from the previous position.
                    if (mouseSession is not null) lastPoint = (mouse.X, mouse.Y);
                }
            }
        }
        // Mouse events are always passed on and never swallowed.
        return CallNextHookEx(0, code, message, data);
    }

    private delegate nint HookProcedure(int code, nint message, nint data);

    /// <summary>
    /// Matches the layout of KBDLLHOOKSTRUCT.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardHookData
    {
        public uint VirtualKey, ScanCode, Flags, Time;
        public nuint ExtraInfo;
    }

    /// <summary>
    /// Matches the layout of MSLLHOOKSTRUCT, with the pointer position first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MouseHookData
    {
        public int X, Y;
        public uint MouseData, Flags, Time;
        public nuint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Point
    {
        public int X, Y;
    }

    /// <summary>
    /// Matches the layout of MSG.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Message
    {
        public nint Window;
        public uint Id;
        public nint WParam, LParam;
        public uint Time;
        public Point Point;
        public uint Private;
    }

    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int hook, HookProcedure procedure, nint module, uint thread);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll", EntryPoint = "GetMessageW")]
    private static extern int GetMessage(out Message message, nint window, uint first, uint last);

    [DllImport("user32.dll", EntryPoint = "PeekMessageW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PeekMessage(out Message message, nint window, uint first, uint last, uint remove);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool TranslateMessage(ref Message message);

    [DllImport("user32.dll", EntryPoint = "DispatchMessageW")]
    private static extern nint DispatchMessage(ref Message message);

    [DllImport("user32.dll", EntryPoint = "PostThreadMessageW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PostThreadMessage(uint thread, int message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetCursorPos(out Point point);
}
