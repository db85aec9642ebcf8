/*
 * Coordinates push-to-talk key ownership for playback requests by turning each binding into shared
 * per-scan-code Key records that track which playbacks demand them and which replacement
 * preservations hold them. ActivateAsync registers a Demand on every key before running the commit
 * callback, then queues OS work on each key's serial Tail chain. RetireAsync and preservation
 * release queue work in reverse binding order. All dictionaries and key fields are guarded by the
 * one gate lock, while queued work runs on the thread pool and re-reads the desired state through
 * Authority. CloseAsync releases everything and then waits through JoinAsync.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using IPttOutput = NorreVio.Core.Contracts.IPttOutput;

namespace NorreVio.Core.Application;

public sealed partial class PlaybackCoordinator : IPlaybackActivation
{
    /// <summary>
    /// One record per scan code, shared by every demand and preservation whose binding includes it;
    /// entries are created lazily and are never removed from the keys dictionary.
    /// </summary>
    private sealed class Key(int scan)
    {
        internal readonly int Scan = scan;
        /// <summary>
        /// Demands keyed by playback id; RetireAsync queues release work only when this count drops
        /// to zero.
        /// </summary>
        internal readonly Dictionary<Guid, Demand> Users = new();
        internal readonly HashSet<Preservation> Preservations = new();
        /// <summary>
        /// Each Queue call chains after this task, so OS work for one scan code runs strictly one
        /// call at a time; it starts as a completed simulated success so the first operation does
        /// not wait.
        /// </summary>
        internal Task<KeyOperationResult> Tail = Task.FromResult(new KeyOperationResult(true, false, false, null, KeySatisfaction.Simulated));
        /// <summary>
        /// The operation that acquired the key for its current users; null means there is nothing
        /// to release, and ActivateAsync resets it when the first user arrives on an idle key.
        /// </summary>
        internal Task<KeyOperationResult>? Activation;
        /// <summary>
        /// Last outcome, written by queued work under gate; State, JoinAsync and the no-op check in
        /// Queue read it.
        /// </summary>
        internal KeyOperationResult Result = new(true, false, false, null, KeySatisfaction.Simulated);
    }

    /// <summary>
    /// One playback's claim on every key of its binding, kept in BindingKeys order.
    /// </summary>
    private sealed class Demand(Key[] keys, CancellationToken cancellation)
    {
        internal readonly Key[] Keys = keys;
        internal readonly CancellationToken Cancellation = cancellation;
        /// <summary>
        /// Resolved is set once the commit callback returns or throws, and Committed only if it
        /// returned true without cancellation; until Resolved, the demand still counts as pending
        /// in Authority.
        /// </summary>
        internal bool Committed;
        internal bool Resolved;
    }

    private readonly IPttOutput? output;
    private readonly object gate = new();
    private readonly Dictionary<int, Key> keys = [];
    private readonly Dictionary<Guid, Demand> demands = [];
    /// <summary>
    /// In-flight retirement tasks by playback id, so repeated RetireAsync calls share one task;
    /// each entry removes itself on completion.
    /// </summary>
    private readonly Dictionary<Guid, Task<string?>> retirement = [];
    private bool closed;
    public PlaybackTraceCapture? PlaybackTrace { get; set; }

    public IPlaybackPreservation? PreserveReplacement(
        PlaybackRequest successor,
        ImmutableArray<PlaybackRequest> predecessors,
        CancellationToken cancellation)
    {
        // Only non-preview push-to-talk successors with a binding need a hand-over; for any other
        // successor nothing is held and null is returned.
        if (successor.Preview || successor.Voice != VoiceInputMode.PushToTalk || successor.PttBinding is null) return null;
        var preservation = new Preservation(this, successor, cancellation);
        preservation.Include(predecessors);
        return preservation;
    }

    private sealed partial class Preservation(
        PlaybackCoordinator owner,
        PlaybackRequest successor,
        CancellationToken cancellation) : IPlaybackPreservation
    {
        /// <summary>
        /// Predecessors by operation id; Demand is null until that predecessor has registered, and
        /// ActivateAsync fills it in later.
        /// </summary>
        internal readonly Dictionary<Guid, (PlaybackRequest Request, Demand? Demand)> Outgoing = [];
        internal readonly List<Key> Keys = [];
        internal bool Released;
        private Task<string?>? release;

        internal bool Applies => !Released && !cancellation.IsCancellationRequested;

        /// <summary>
        /// Only a committed predecessor demand on this key holds it; predecessors that are pending
        /// or not yet registered do not.
        /// </summary>
        internal bool Holds(Key key) => Applies && Outgoing.Values.Any(o =>
            o.Demand is { Committed: true } demand && demand.Keys.Contains(key));

        public Task<string?> ReleaseAsync()
        {
            lock (owner.gate)
            {
                // Release is memoized, so repeated calls return the same task and queue nothing
                // new.
                if (release is not null) return release;
                Released = true;
                var operations = new List<Task<KeyOperationResult>>();
                Task? preceding = null;
                var bindingKeys = BindingKeys(successor.PttBinding!);
                // Keys are ordered by binding position and then reversed, so the main key goes
                // before the modifiers. For example, Control+Shift with main key K gives [0x1D,
                // 0x2A, K] and releases K, then 0x2A, then 0x1D, each waiting on the previous
                // operation.
                foreach (var key in Keys.OrderBy(k => Array.IndexOf(bindingKeys, k.Scan)).Reverse())
                {
                    key.Preservations.Remove(this);
                    if (key.Activation is null) continue;
                    // Released is already true, so Holds is false when Queue re-evaluates
                    // Authority; the key goes up unless a current user still requires it.
                    var operation = owner.Queue(key, preceding);
                    operations.Add(operation);
                    preceding = operation;
                }
                return release = PlaybackCoordinator.Collect(operations);
            }
        }

        /// <summary>Keeps the successor's keys owned while predecessors with the same binding hand over.</summary>
        public void Include(ImmutableArray<PlaybackRequest> predecessors)
        {
            lock (owner.gate)
            {
                // After release, cancellation or close, new predecessors are ignored.
                if (!Applies || owner.closed) return;
                foreach (var request in predecessors)
                {
                    // Preview requests, other bindings and already recorded ids are skipped, so
                    // the first entry for an id wins.
                    if (request.Preview || request.PttBinding != successor.PttBinding ||
                        Outgoing.ContainsKey(request.OperationId)) continue;
                    Outgoing[request.OperationId] = (request, owner.demands.GetValueOrDefault(request.OperationId));
                }
                foreach (var scan in BindingKeys(successor.PttBinding!))
                {
                    if (!owner.keys.TryGetValue(scan, out var key)) owner.keys.Add(scan, key = new(scan));
                    // HashSet.Add returns false for a repeat, so Keys gains no duplicates across
                    // repeated Include calls.
                    if (key.Preservations.Add(this)) Keys.Add(key);
                }
            }
        }
    }

    public event Action<ImmutableArray<Guid>, string>? Failed;

    public PlaybackCoordinator(IPttOutput? output)
    {
        this.output = output;
        // The subscription is removed again in CloseAsync.
        if (output is IObservedPttOutput observed) observed.StateChanged += PhysicalChanged;
    }
    public ImmutableArray<PttState> State
    {
        get { lock (gate) return keys.Values.Select(k => new PttState(k.Scan, k.Users.Count, k.Result.OwnedDown, k.Result.PhysicalHeld, k.Result.Error, k.Result.Satisfaction, Authority(k).Required)).ToImmutableArray(); }
    }
    public int PendingTechnicalWork
    { get { lock (gate) return retirement.Values.Cast<Task>().Concat(keys.Values.Select(k => (Task)k.Tail)).Distinct().Count(t => !t.IsCompleted); } }

    /// <summary>
    /// Modifier codes come first in a fixed order and the main scan code comes last; this is the
    /// acquire order, and releases walk it backwards. Distinct drops the main code when it equals a
    /// modifier's code.
    /// </summary>
    public static int[] BindingKeys(Binding binding)
    {
        var result = new List<int>();
        if (binding.Modifiers.HasFlag(Modifiers.Control)) result.Add(0x1D);
        if (binding.Modifiers.HasFlag(Modifiers.Shift)) result.Add(0x2A);
        if (binding.Modifiers.HasFlag(Modifiers.Alt)) result.Add(0x38);
        if (binding.Modifiers.HasFlag(Modifiers.Windows)) result.Add(0xE05B);
        result.Add(binding.ScanCode);
        return result.Distinct().ToArray();
    }

    private PttDemandAuthority Authority(Key key)
    {
        // Required is true when any uncancelled demand has committed. PreserveExisting is true
        // while an uncancelled demand still awaits commit or a preservation holds the key. After
        // close no demand is consulted.
        lock (gate) return closed ? default : new(
            key.Users.Values.Any(d => d.Committed && !d.Cancellation.IsCancellationRequested),
            key.Users.Values.Any(d => !d.Resolved && !d.Cancellation.IsCancellationRequested) ||
                key.Preservations.Any(p => p.Holds(key)));
    }

    internal Task ReconcileAllAsync()
    {
        Task<KeyOperationResult>[] tasks;
        lock (gate)
        {
            if (closed) return Task.CompletedTask;
            // Queues a fresh pass on every key, each appended to that key's chain.
            tasks = keys.Values.Select(key => Queue(key, null)).ToArray();
        }
        return Task.WhenAll(tasks);
    }

    private void PhysicalChanged(int scan)
    {
        lock (gate)
        {
            if (closed || !keys.TryGetValue(scan, out var key)) return;
            // Only keys with committed playback intent or prior activation
            // are reconciled on a physical state change.
            if (!key.Users.Values.Any(d => d.Committed) && key.Activation is null) return;
            // A failure here raises Failed, and storing the task as Activation makes a later
            // retirement treat the key as acquired.
            key.Activation = Queue(key, notifyFailure: true);
        }
    }

    // Must be called with gate held; executes OS work serially by keyboard scan
    // code while allowing independent scan codes to proceed independently.
    private Task<KeyOperationResult> Queue(Key key, Task? precedingRelease = null, bool notifyFailure = false, Guid? retiringAttempt = null)
    {
        // Captured before Tail is replaced, so the new task waits for exactly the previous one.
        var preceding = key.Tail;
        return key.Tail = Task.Run(async () =>
        {
            await preceding.ConfigureAwait(false);
            // Orders this key's work after another key's release, which keeps the reverse-order
            // chains in RetireAsync and ReleaseAsync.
            if (precedingRelease is not null) await precedingRelease.ConfigureAwait(false);
            KeyOperationResult result;
            try
            {
                if (output is IObservedPttOutput reconciled)
                    result = await reconciled.ReconcileAsync(key.Scan, () => Authority(key)).ConfigureAwait(false);
                else
                {
                    var authority = Authority(key);
                    bool desired = authority.Required;
                    KeyOperationResult current;
                    lock (gate) current = key.Result;
                    // The OS call is skipped when the state already matches. For example, if the
                    // key is not required but is owned down and PreserveExisting is true, it stays
                    // down and success is reported.
                    result = desired && current.OwnedDown || !desired && (!current.OwnedDown || authority.PreserveExisting)
                        ? current with { Success = true, Error = null }
                        : output is not null
                            ? await output.SetKeyAsync(key.Scan, desired).ConfigureAwait(false)
                            : PttResultPresentation.Attach(new KeyOperationResult(false, current.OwnedDown, false,
                                "Input/PTT output is not configured.", KeySatisfaction.Simulated), PresentationText.Text(
                                "Ptt.Retirement.Unconfigured", "Input/PTT output is not configured."));
                }
            }
            catch (Exception ex) { lock (gate) result = PttResultPresentation.Attach(key.Result with { Success = false, Error = ex.Message }, ExceptionPresentation.For(ex)); }
            ImmutableArray<Guid> participants;
            lock (gate)
            {
                // The result and the participant snapshot are taken in one lock, so the trace and
                // Failed see the users that matched this result.
                key.Result = result;
                participants = key.Users.Keys.ToImmutableArray();
            }
            if (PlaybackTrace is { IsCollecting: true })
            {
                // The retiring id was already removed from Users, so it is added back to attribute
                // the release result to it.
                foreach (var id in retiringAttempt is Guid retiring ? participants.Add(retiring).Distinct() : participants)
                    PlaybackTrace.Record(id, retiringAttempt is null ? "ptt.acquire-result" : "ptt.release-result",
                        ("scan", key.Scan), ("success", result.Success), ("ownedDown", result.OwnedDown),
                        ("physicalHeld", result.PhysicalHeld), ("satisfaction", result.Satisfaction),
                        ("windowsBootstrap", result.WindowsBootstrap), ("windowsRevision", result.WindowsRevision),
                        ("nativeRequested", result.Native?.Requested), ("nativeInserted", result.Native?.Inserted),
                        ("nativeError", result.Native?.Error), ("physicalStamp", result.PhysicalStamp),
                        ("physicalReleaseSequence", result.PhysicalReleaseSequence), ("error", result.Error));
            }
            if (notifyFailure && !result.Success)
            {
                try
                {
                    // An exception thrown by a Failed handler is folded into the result and stored
                    // on the key instead of faulting the chain.
                    Failed?.Invoke(participants, "Input/PTT: " + result.Error);
                }
                catch (Exception callback)
                {
                    result = PttResultPresentation.Attach(result with
                    {
                        Success = false,
                        Error = result.Error + "; failure callback: " + callback.Message,
                    }, PresentationText.Text("Ptt.Retirement.Callback", result.Error + "; failure callback: " + callback.Message,
                        PttResultPresentation.For(result), ExceptionPresentation.For(callback)));
                    lock (gate) key.Result = result;
                }
            }
            return result;
        });
    }

    public async Task<StartActivation> ActivateAsync(PlaybackRequest request, Func<bool> commit, CancellationToken cancellation)
    {
        PlaybackTrace?.Record(request.OperationId, "ptt.activation-request",
            ("voice", request.Voice), ("preview", request.Preview), ("scan", request.PttBinding?.ScanCode),
            ("modifiers", request.PttBinding?.Modifiers));
        // Preview and continuous voice need no keys; only the commit callback decides.
        if (request.Preview || request.Voice == VoiceInputMode.Continuous)
            return new(!cancellation.IsCancellationRequested && commit());
        if (request.PttBinding is null) return new(false, "Input/PTT binding is Unbound.");
        cancellation.ThrowIfCancellationRequested();
        bool committed;
        Demand demand;
        lock (gate)
        {
            if (closed) return new(false, "PTT session is retired.");
            var demandKeys = BindingKeys(request.PttBinding).Select(scan =>
            {
                // Keys are created on first use and shared with any other binding that uses the
                // same code.
                if (!keys.TryGetValue(scan, out var key)) keys.Add(scan, key = new(scan));
                return key;
            }).ToArray();
            demand = new(demandKeys, cancellation);
            foreach (var key in demand.Keys)
            {
                // An idle key's earlier activation is dropped, so the new group acquires again
                // rather than reusing a result that may be released.
                if (key.Users.Count == 0) key.Activation = null;
                key.Users.Add(request.OperationId, demand);
                foreach (var preservation in key.Preservations.Where(p => p.Applies && p.Outgoing.ContainsKey(request.OperationId)))
                {
                    var current = preservation.Outgoing[request.OperationId];
                    if (current.Request.PttBinding != request.PttBinding) continue;
                    // The new group is visible before the commit callback can
                    // stop prior playback; ownership therefore has no gap.
                    preservation.Outgoing[request.OperationId] = (current.Request, demand);
                }
            }
            // Registered before commit, so a RetireAsync during commit finds and removes this
            // demand.
            demands.Add(request.OperationId, demand);
        }
        committed = false;
        // Commit runs outside the lock; the finally marks the demand resolved even if commit
        // throws, so Authority stops treating it as pending.
        try { committed = !cancellation.IsCancellationRequested && commit(); }
        finally { lock (gate) { demand.Committed = committed; demand.Resolved = true; } }
        if (!committed) return new(false, "Start ownership was cancelled.");
        foreach (var key in demand.Keys)
        {
            Task<KeyOperationResult> activation;
            lock (gate)
            {
                // RetireAsync removes the id from demands, which lets an activation that is in
                // progress see that it was retired.
                if (cancellation.IsCancellationRequested || !demands.ContainsKey(request.OperationId))
                    return new(false, "Input/PTT activation cancelled.");
                // Without an observed output, an existing activation shared by other users is
                // reused; an observed output always gets a fresh pass.
                if (key.Activation is null || output is IObservedPttOutput)
                    key.Activation = Queue(key);
                activation = key.Activation;
            }
            var result = await activation.ConfigureAwait(false);
            // Stops at the first failing key, so later keys are not queued.
            if (!result.Success) return PttResultPresentation.Rejected(result);
        }
        if (output is IObservedPttOutput observedOutput)
        {
            while (true)
            {
                Task<KeyOperationResult>[] tails;
                // Snapshot of tails; if any changes during the await, the loop restarts so no
                // queued reconciliation is missed.
                lock (gate) tails = demand.Keys.Select(k => k.Tail).ToArray();
                var results = await Task.WhenAll(tails).ConfigureAwait(false);
                if (results.Any(r => !r.Success)) return PttResultPresentation.Rejected(results.First(r => !r.Success));
                lock (gate)
                {
                    if (cancellation.IsCancellationRequested || !demands.ContainsKey(request.OperationId))
                        return new(false, "Input/PTT activation cancelled.");
                    if (demand.Keys.Where((k, i) => !ReferenceEquals(k.Tail, tails[i])).Any()) continue;
                    // The observed output judges whether each result still reflects the current
                    // physical state; stale keys are re-queued and checked again.
                    var stale = demand.Keys.Where((k, i) => !observedOutput.IsCurrent(k.Scan, results[i])).ToArray();
                    if (stale.Length == 0) break;
                    foreach (var key in stale) key.Activation = Queue(key);
                }
            }
        }
        lock (gate)
            return closed || cancellation.IsCancellationRequested || !demands.ContainsKey(request.OperationId)
                ? new(false, "Input/PTT activation cancelled; late ownership will retire.") : new(true);
    }

    public Task<string?> RetireAsync(Guid playbackId)
    {
        lock (gate)
        {
            // Concurrent retirements of the same id share the first task.
            if (retirement.TryGetValue(playbackId, out var existing)) return existing;
            // An unknown or already retired id yields a completed null task.
            if (!demands.Remove(playbackId, out var demand)) return Task.FromResult<string?>(null);
            var operations = new List<Task<KeyOperationResult>>();
            Task? preceding = null;
            // Reverse activation order keeps dependent modifier ownership valid.
            foreach (var key in demand.Keys.Reverse())
            {
                key.Users.Remove(playbackId);
                // A key goes up only when its last user leaves and it was actually acquired.
                if (key.Users.Count == 0 && key.Activation is not null)
                {
                    var operation = Queue(key, preceding, retiringAttempt: playbackId);
                    preceding = operation;
                    operations.Add(operation);
                }
            }
            Task<string?> result = Collect(operations);
            retirement.Add(playbackId, result);
            // Runs after the task completes, so later calls for this id find nothing and return
            // null.
            _ = result.ContinueWith(_ => { lock (gate) retirement.Remove(playbackId); }, TaskScheduler.Default);
            return result;
        }
    }

    /// <summary>
    /// Yields null when every operation succeeds, otherwise joins the errors; two failures, one
    /// with a null Error, give "Input/PTT release unresolved: X; Owned key remains down."
    /// </summary>
    private static Task<string?> Collect(IEnumerable<Task<KeyOperationResult>> tasks)
    {
        var presentation = new StringTaskPresentation.Source();
        return StringTaskPresentation.Attach(Unresolved(), presentation);

        async Task<string?> Unresolved()
        {
            var failures = (await Task.WhenAll(tasks).ConfigureAwait(false)).Where(r => !r.Success).ToArray();
            var result = failures.Length == 0 ? null
                : "Input/PTT release unresolved: " + string.Join("; ", failures.Select(r => r.Error ?? "Owned key remains down."));
            if (result is not null)
                presentation.Value = PresentationText.Text("Ptt.Retirement.Unresolved", result,
                    new PresentationTextSequence("; ", [.. failures.Select(r => PttResultPresentation.For(r) ?? PresentationText.Text("Ptt.Retirement.OwnedDown", "Owned key remains down."))]));
            return result;
        }
    }

    /// <summary>
    /// Repeats until no key tail is pending after a wait, then reports keys still owned, still
    /// demanded or last failed; an empty array means none remain.
    /// </summary>
    public async Task<ImmutableArray<string>> JoinAsync()
    {
        while (true)
        {
            Task[] tasks;
            lock (gate) tasks = retirement.Values.Cast<Task>().Concat(keys.Values.Select(k => (Task)k.Tail)).ToArray();
            await Task.WhenAll(tasks).ConfigureAwait(false);
            lock (gate)
            {
                // A retirement or join observes its baseline before waiting.
                // A physical transition that arrived during that wait must be
                // allowed to append its reconciliation rather than being lost.
                if (keys.Values.Any(k => !k.Tail.IsCompleted)) continue;
                return keys.Values.Where(k => k.Result.OwnedDown || k.Users.Count > 0 || !k.Result.Success)
                    .Select(k => $"PTT key {k.Scan}: demands={k.Users.Count}, owned={k.Result.OwnedDown}, error={k.Result.Error}")
                    .ToImmutableArray();
            }
        }
    }

    public Task<ImmutableArray<string>> CloseAsync()
    {
        lock (gate)
        {
            // Set first, so Authority stops consulting demands and PhysicalChanged ignores further
            // events.
            closed = true;
            if (output is IObservedPttOutput observed) observed.StateChanged -= PhysicalChanged;
            // Copied with ToArray because ReleaseAsync removes each preservation from the sets
            // being iterated.
            foreach (var preservation in keys.Values.SelectMany(k => k.Preservations).Distinct().ToArray())
                preservation.ReleaseAsync();
            // Copied with ToArray because RetireAsync removes entries from demands.
            foreach (var id in demands.Keys.ToArray()) RetireAsync(id);
        }
        return JoinAsync();
    }
}
