/*
 * Watches a fixed set of registry paths on a background thread and turns their changes into
 * notices on a SourceAccounting, and keeps each endpoint's ownership publications as numbered JSON
 * files. ScopedRegistrySource rebuilds all its subscriptions whenever PriorProviderConsumed flips
 * or a pass fails. It holds callers in RequireReady until a full subscribe-and-compare pass has
 * finished. OwnerStore only appends: Publish and Relinquish read the latest revision, compare it
 * against the expected owner, and write revision plus one. RequireCommitted checks that the latest
 * publication matches its closed action receipt.
 */
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text.Json.Nodes; using System.Text.Json.Serialization; using Microsoft.Win32;
namespace V40;
// Scoped subscriptions bind direct values, an absent exact key, or an
// intrinsic subtree under an explicit ancestor. They are fail-closed source
// coverage: any notification or scoped error takes one whole-publication
// review; query, enumeration, quarantine, and read fail-safe.
internal sealed class ScopedRegistrySource : IDisposable {
    /// <summary>
    /// Signalled by the PriorProviderConsumed setter; it is the last handle in the loop's wait set
    /// and makes the loop drop and rebuild its subscriptions.
    /// </summary>
    readonly AutoResetEvent scopeChanged = new(false);
    /// <summary>
    /// Orders the scope flag update against the loop's ready.Set, so ready cannot be set for a
    /// subscription set built under the old scope.
    /// </summary>
    readonly object scopeGate = new();
    volatile bool priorProviderConsumed;
    internal bool PriorProviderConsumed {
        get => priorProviderConsumed;
        set {
            // A same-value write returns without disturbing readiness; a real change clears ready
            // before waking the loop, so RequireReady blocks until subscriptions for the new scope
            // are built and checked.
            lock (scopeGate) {
                if (priorProviderConsumed == value) return;
                priorProviderConsumed = value;
                ready.Reset(); scopeChanged.Set();
            }
        }
    }
    /// <summary>
    /// The three prior-generation paths count as required only once the prior provider is consumed;
    /// every other path is always required, compared ignoring case.
    /// </summary>
    internal static bool RequiredPath(string path, string endpoint, bool priorConsumed) =>
        priorConsumed || !new[] { PriorGeneration.Com, PriorGeneration.Apo, PriorGeneration.Config(endpoint) }
            .Contains(path, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// True exactly for those three prior-generation paths, whatever the current flag.
    /// </summary>
    bool PriorPath(string path) => !RequiredPath(path, endpoint, false);
    readonly CancellationTokenSource stop = new();
    readonly ManualResetEventSlim ready = new();
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern int RegNotifyChangeKeyValue(Microsoft.Win32.SafeHandles.SafeRegistryHandle key, bool subtree, uint filter, Microsoft.Win32.SafeHandles.SafeWaitHandle changed, bool asynchronous);
    /// <summary>
    /// Raised by Arm on status 1018, so the loop rebuilds that one subscription instead of failing
    /// the whole source.
    /// </summary>
    sealed class KeyRetired : IOException;
    sealed class Subscription : IDisposable {
        internal readonly RegistryKey Key;
        internal readonly bool Exact;
        readonly bool valuesOnly;
        internal readonly AutoResetEvent Changed = new(false);
        internal Tree Snapshot;
        /// <summary>
        /// A missing path is cut back one backslash segment at a time until some key opens; with
        /// A\B\C absent but A\B present, it subscribes on A\B with Exact false. If nothing opens
        /// down to the first segment, it throws.
        /// </summary>
        internal Subscription(RegistryKey root, string path, bool directValues) {
            var candidate = path;
            RegistryKey leaf = null;
            while (leaf is null) {
                leaf = root.OpenSubKey(candidate, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ExecuteKey);
                if (leaf is null) {
                    var cut = candidate.LastIndexOf('\\');
                    if (cut < 0) throw new IOException("No subscribable Registry ancestor");
                    candidate = candidate[..cut];
                }
            }
            Key = leaf; Exact = candidate == path;
            // Key values notify with their container. Inclusion keeps the
            // container's value set but not descendants; inclusion also keeps
            // the container's last-write timestamp, which must not be required.
            valuesOnly = directValues && Exact;
            // The snapshot is of the requested path, not the opened ancestor, so creating the path
            // under a watched ancestor shows up as a snapshot difference. It is taken before
            // arming, and the loop's Check after arming picks up writes that land in between. On
            // failure the key and event are released before rethrowing.
            try { Snapshot = SnapshotOf(root, path); Arm(); }
            catch { Dispose(); throw; }
        }
        /// <summary>
        /// Notifications fire once, so the loop calls this again after each signal. Values-only
        /// arms watch just the key with a mask lacking 0x1; others watch the whole subtree.
        /// </summary>
        internal void Arm() {
            var status = RegNotifyChangeKeyValue(Key.Handle, !valuesOnly,
                (uint)(valuesOnly ? 0x4 | 0x8 : 0x1 | 0x4 | 0x8), Changed.SafeWaitHandle, true);
            if (status == 1018) throw new KeyRetired();
            if (status != 0) throw new IOException("Exact Registry source arm failed: " + status);
        }
        public void Dispose() { Key.Dispose(); Changed.Dispose(); }
    }
    readonly string endpoint; readonly SourceAccounting source; readonly string[] paths;
    readonly string evidence; readonly RegistryHive hive;
    readonly PropertySourceInputs propertyInputs; readonly string propertiesPath;
    readonly Dictionary<string, HashSet<string>> namedInputs; string lastError;
    internal ScopedRegistrySource(string endpoint, SourceAccounting source, string evidence, RegistryHive hive = RegistryHive.LocalMachine, string[] fixturePaths = null,
        ContractDependency[] consumedDependencies = null, PropertySourceInputs propertyInputs = null, string candidateClass = null) {
        this.endpoint = endpoint; this.source = source; this.evidence = evidence; this.hive = hive;
        this.propertyInputs = propertyInputs;
        // Fixture paths are accepted only under the current-user hive and one fixed fixture
        // namespace.
        if (fixturePaths is not null) Evidence.Require(hive == RegistryHive.CurrentUser && fixturePaths.All(p => System.Text.RegularExpressions.Regex.IsMatch(p, @"^Software\\NorreVioV40Fixtures\\[a-f0-9]{32}(\\(Properties|FxProperties))?$")), "Isolated HKCU fixture namespace only");
        // Among fixtures, one ending in \Properties wins; otherwise a lone fixture path is itself
        // the properties path; with no fixtures or several, the endpoint's properties path is
        // used.
        propertiesPath = fixturePaths?.FirstOrDefault(p => p.EndsWith(@"\Properties", StringComparison.OrdinalIgnoreCase))
            ?? (fixturePaths is null || fixturePaths.Length != 1 ? EffectPolicyIntent.PropertiesPath(endpoint) : fixturePaths[0]);
        // Observation-only dependencies are never watched.
        var named = (consumedDependencies ?? Array.Empty<ContractDependency>()).Where(d => d.Use != DependencyUse.Observation).ToArray();
        var wholeTrees = new[] { Structural.Fx(endpoint), Structural.Config(endpoint),
            Structural.ComFor(CandidateProfile.ClassOf(candidateClass)), Structural.ApoFor(CandidateProfile.ClassOf(candidateClass)),
            @"SOFTWARE\NorreVioV403Candidate" };
        // Fixtures replace the whole watched set; otherwise it is the whole trees, the properties
        // path and every named dependency path, deduplicated ignoring case.
        paths = fixturePaths ?? wholeTrees.Append(EffectPolicyIntent.PropertiesPath(endpoint)).Concat(named.Select(d => d.Path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // A dependency path is value-filtered only if it is not a whole tree and every dependency
        // on it names a value; one dependency without ValueName keeps the whole path compared.
        namedInputs = named.GroupBy(d => d.Path, StringComparer.OrdinalIgnoreCase)
            .Where(g => !wholeTrees.Contains(g.Key, StringComparer.OrdinalIgnoreCase) && g.All(d => d.ValueName is not null))
            .ToDictionary(g => g.Key, g => g.Select(d => d.ValueName).ToHashSet(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        worker = Task.Factory.StartNew(Loop, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }
    /// <summary>
    /// Exact-key notifications on these paths are not passed on directly; their changes reach the
    /// source only through Check's snapshot comparison.
    /// </summary>
    bool Filtered(string path) => PriorPath(path) || namedInputs.ContainsKey(path) ||
        (propertyInputs is not null && path.Equals(propertiesPath, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// The candidate key and value-filtered dependency paths get values-only subscriptions, except
    /// the properties path when propertyInputs judge it.
    /// </summary>
    bool ValuesOnly(string path) => path == @"SOFTWARE\NorreVioV403Candidate" ||
        (namedInputs.ContainsKey(path) && (propertyInputs is null || !path.Equals(propertiesPath, StringComparison.OrdinalIgnoreCase)));
    /// <summary>
    /// Picks RegistryEvent or SessionEvent in Check: the properties path defers to propertyInputs,
    /// unfiltered paths count any difference, value-filtered paths compare only their named values.
    /// </summary>
    bool AuthorityChanged(string path, Tree before, Tree after) =>
        path.Equals(propertiesPath, StringComparison.OrdinalIgnoreCase) && propertyInputs is not null ? propertyInputs.AuthorityChanged(before, after) :
        !namedInputs.TryGetValue(path, out var names) ? !RegistryState.Equal(before, after) :
        !RegistryState.Equal(Shape(before, names), Shape(after, names));
    /// <summary>
    /// Keeps only the named values and drops all children, so a change to an unnamed value or a
    /// subkey leaves both shapes equal.
    /// </summary>
    static Tree Shape(Tree t, HashSet<string> names) => t with { Values = new(t.Values.Where(p => names.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value), StringComparer.OrdinalIgnoreCase), Children = new(StringComparer.OrdinalIgnoreCase) };
    /// <summary>
    /// Waits up to three seconds for a finished pass; on timeout the message carries the last
    /// recorded loop failure, which may be null.
    /// </summary>
    internal void RequireReady() {
        if (!ready.Wait(TimeSpan.FromSeconds(3)))
            throw new IOException("Exact Registry source coverage unavailable: " + lastError);
    }
    internal bool Ready => ready.IsSet;
    /// <summary>
    /// The candidate key is compared by its own values only; its children are cleared.
    /// </summary>
    static Tree SnapshotOf(RegistryKey root, string path) {
        var actual = RegistryState.Read(root, path); if (path != @"SOFTWARE\NorreVioV403Candidate") return actual;
        return actual with { Children = new() };
    }
    /// <summary>
    /// Each outer pass subscribes every path required under one reading of the scope flag, compares
    /// snapshots once, sets ready, then serves notifications until stop, a scope change or a
    /// failure ends it; finally disposes that pass's subscriptions.
    /// </summary>
    void Loop() {
        var unavailable = false; var reconcile = false;
        while (!stop.IsCancellationRequested) {
            var subscriptions = new List<Subscription>();
            var priorScope = PriorProviderConsumed;
            var required = paths.Where(p => RequiredPath(p, endpoint, priorScope)).ToArray();
            string failurePath = null;
            try {
                using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                foreach (var path in required) {
                    failurePath = path;
                    subscriptions.Add(new Subscription(root, path, ValuesOnly(path)));
                }
                // Index Count is the stop handle and Count+1 the scope signal; WaitAny reports the
                // lowest signalled index, so subscription signals are served first.
                var handles = (subscriptions.Select(x => x.Changed).Append(stop.Token.WaitHandle).Append(scopeChanged))
                    .ToArray();
                for (var i = 0; i < required.Length; i++) Check(i);
                // If the flag changed during setup, the pass is thrown away and rebuilt under the
                // new scope without setting ready.
                lock (scopeGate) {
                    if (priorScope != PriorProviderConsumed) { reconcile = true; continue; }
                    ready.Set();
                }
                // SourceRecovered goes out once after a failure or a scope rebuild; the first pass
                // sends nothing.
                if (unavailable || reconcile) { source.Ingress(endpoint, NoticeKind.SourceRecovered); unavailable = false; reconcile = false; }
                while (!stop.IsCancellationRequested) {
                    // The one-second timeout only lets the loop notice cancellation.
                    var which = WaitHandle.WaitAny(handles, 1000);
                    if (which == WaitHandle.WaitTimeout) continue;
                    if (which == subscriptions.Count) break;
                    if (which == subscriptions.Count + 1) { reconcile = true; ready.Reset(); break; }
                    failurePath = required[which];
                    // A path that left the scope since the pass began is ignored and not re-armed;
                    // the pending scope signal rebuilds the pass.
                    if (!RequiredPath(failurePath, endpoint, PriorProviderConsumed)) continue;
                    // Only an exact, unfiltered key emits an immediate event; an ancestor
                    // subscription also fires for unrelated changes beneath it, so it relies on
                    // Check.
                    if (subscriptions[which].Exact && !Filtered(failurePath)) source.Ingress(endpoint, NoticeKind.RegistryEvent, property: "REGISTRY_EVENT:" + failurePath);
                    try { subscriptions[which].Arm(); }
                    catch (KeyRetired) {
                        subscriptions[which].Dispose();
                        // The replacement may land on an ancestor and takes a fresh snapshot, so
                        // the Check below usually finds no difference; the lifecycle notice
                        // reports the deletion instead.
                        subscriptions[which] = new Subscription(root, failurePath, ValuesOnly(failurePath));
                        handles[which] = subscriptions[which].Changed;
                        if (RequiredPath(failurePath, endpoint, PriorProviderConsumed))
                            source.Ingress(endpoint, NoticeKind.RegistryEvent, property: "REGISTRY_KEY_LIFECYCLE:" + failurePath);
                    }
                    Check(which);
                }
                // Records the path so a failure is blamed on it, skips paths outside the current
                // scope, and stores a changed snapshot before sending its notice, so each
                // difference is reported once.
                void Check(int index) {
                    failurePath = required[index];
                    if (!RequiredPath(failurePath, endpoint, PriorProviderConsumed)) return;
                    var afterSnapshot = SnapshotOf(root, failurePath);
                    var beforeSnapshot = subscriptions[index].Snapshot;
                    if (!RegistryState.Equal(afterSnapshot, beforeSnapshot)) {
                        subscriptions[index].Snapshot = afterSnapshot;
                        source.Ingress(endpoint, AuthorityChanged(failurePath, beforeSnapshot, afterSnapshot) ? NoticeKind.RegistryEvent : NoticeKind.SessionEvent, property: "REGISTRY:" + failurePath);
                    }
                }
            } catch (Exception ex) when (!stop.IsCancellationRequested) {
                // A failure on a path that has left the scope only triggers a rebuild and is not
                // counted as an outage.
                if (failurePath is not null && !RequiredPath(failurePath, endpoint, PriorProviderConsumed)) { reconcile = true; continue; }
                ready.Reset(); lastError = ex.ToString();
                Evidence.Save(Path.Combine(evidence, "source-failure-" + Guid.NewGuid().ToString("N") + ".json"), new { endpoint, lastError, UtcReceipt = DateTime.UtcNow, paths = required });
                // SourceFailure is sent once per outage; failed passes then retry every 100 ms
                // until one succeeds.
                if (!unavailable) source.Ingress(endpoint, NoticeKind.SourceFailure);
                unavailable = true; stop.Token.WaitHandle.WaitOne(100);
            } finally { foreach (var s in subscriptions) s.Dispose(); }
        }
    }
    readonly Task worker;
    /// <summary>
    /// Cancelling wakes the loop through the stop handle; waiting for the worker before disposing
    /// the events keeps it from touching them afterwards.
    /// </summary>
    public void Dispose() { stop.Cancel(); worker.GetAwaiter().GetResult(); stop.Dispose(); ready.Dispose(); scopeChanged.Dispose(); }
}
/// <summary>
/// One revision of an endpoint's ownership; Owner is null for a foreign relinquishment, which
/// carries ForeignHistory instead.
/// </summary>
internal record Publication(long Revision, string Endpoint, string Operation, string EffectHash, EndpointOwner Owner, DateTime Utc) {
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ForeignRelinquishment ForeignHistory { get; init; }
}
internal sealed class OwnerStore {
    readonly string root;
    internal OwnerStore(string root) { this.root = root; Directory.CreateDirectory(root); }
    /// <summary>
    /// Files are named by twenty-digit zero-padded revision, so name order is revision order and
    /// the last file is current; a missing directory gives null. A non-null owner is passed through
    /// an IntentStore rooted at the store's parent directory.
    /// </summary>
    internal Publication Latest(string id) {
        var directory = Path.Combine(root, Core.GuidOf(id));
        var publication = Directory.Exists(directory) ? Directory.EnumerateFiles(directory, "*.json").Order().Select(Evidence.Read<Publication>).LastOrDefault() : null;
        return publication?.Owner is null ? publication : publication with { Owner = new IntentStore(Path.GetDirectoryName(root)).Apply(publication.Owner) };
    }
    // A provisional handoff commits only when its operation closure and the
    // current publication fence name the same effect. Nothing else is inferred.
    internal EndpointOwner RequireCommitted(string state, string id) {
        var publication = Latest(id) ?? throw new IOException("Current ownership publication absent");
        // Publication and owner must both name this endpoint and carry the same 64-character
        // effect hash.
        Evidence.Require(publication.Endpoint == id && publication.Revision > 0 &&
            publication.Owner?.Endpoint == id && publication.EffectHash.Length == 64 && publication.Owner.EffectHash == publication.EffectHash, "Ownership publication/effect differs");
        ActionReservation.CheckClear(state, id);
        // The closed receipt for the publication's operation must exist under state\actions; a
        // missing file throws from the read.
        var closedReceipt = JsonNode.Parse(File.ReadAllText(Path.Combine(state, "actions", Core.GuidOf(id), publication.Operation + ".closed.json")));
        Evidence.Require(closedReceipt["Operation"]?.GetValue<string>() == publication.Operation && closedReceipt["EffectHash"]?.GetValue<string>() == publication.EffectHash && closedReceipt["PublicationRevision"]?.GetValue<long>() == publication.Revision,
            "Committed usable successor closure differs");
        return publication.Owner;
    }
    /// <summary>
    /// The latest publication must still be the one history names, and the caller's current owner
    /// must equal history's, compared by serialized form. The new revision drops the owner, records
    /// history and reuses its effect hash under a fresh foreign-observation operation; a
    /// predecessor at revision 7 yields 00000000000000000008.json.
    /// </summary>
    internal Publication Relinquish(CurrentState current, ForeignRelinquishment history) {
        var id = current.Contract.Snapshot.Endpoint;
        var predecessor = Latest(id) ?? throw new IOException("Committed predecessor publication absent");
        Evidence.Require(predecessor.Revision == history.SourceRevision && predecessor.Operation == history.SourceOperation &&
            Evidence.Serialize(predecessor.Owner) == Evidence.Serialize(history.Owner) && Evidence.Serialize(current.Owner) == Evidence.Serialize(history.Owner),
            "Read-only foreign relinquishment predecessor CAS changed");
        ActionReservation.CheckClear(Path.GetDirectoryName(root), id);
        var publication = new Publication(predecessor.Revision + 1, id, "foreign-observation-" + Guid.NewGuid().ToString("N"),
            history.Owner.EffectHash, null, DateTime.UtcNow) { ForeignHistory = history };
        Evidence.Save(Path.Combine(root, Core.GuidOf(id), publication.Revision.ToString("D20") + ".json"), publication);
        return publication;
    }
    /// <summary>
    /// Repeating an operation is idempotent: the same digest returns the existing publication, a
    /// different one throws. Otherwise the caller's prior owner must match the latest owner as
    /// Latest returns it, by serialized form (both null with no history), and the revision is
    /// latest plus one, starting at 1.
    /// </summary>
    internal Publication Publish(ActionEffectReceipt effect, EndpointOwner prior) {
        var latest = Latest(effect.Endpoint);
        var effectHash = Evidence.Digest(effect);
        if (latest?.Operation == effect.Operation) { Evidence.Require(latest.EffectHash == effectHash, "Conflicting effect for published operation"); return latest; }
        Evidence.Require(Evidence.Serialize(latest?.Owner) == Evidence.Serialize(prior), "Successor owner CAS changed");
        // The successor, if any, is stamped with the effect's digest, which RequireCommitted later
        // requires to match the publication's hash.
        var publication = new Publication((latest?.Revision ?? 0) + 1, effect.Endpoint, effect.Operation, effectHash,
            effect.Successor is null ? null : effect.Successor with { EffectHash = effectHash }, DateTime.UtcNow);
        Evidence.Save(Path.Combine(root, Core.GuidOf(effect.Endpoint), publication.Revision.ToString("D20") + ".json"), publication);
        return publication;
    }
}
