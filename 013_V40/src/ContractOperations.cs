/*
 * Works out which registry and device values a reviewed plan depends on, then checks an endpoint
 * after activation against that plan. ContractRoles fills in each contract dependency's use,
 * taking it from the currently resolved contract or else defaulting to Contract. It also builds
 * the invariant set that PostActivation falls back on when a plan carries none. Evaluate projects
 * the expected state from the plan's mutation and runs named checks. It then calls Drift, which
 * flattens the before, expected and actual states into keyed strings and classifies every changed
 * key.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
namespace V40;
internal static class ContractRoles
{
    /// <summary>
    /// Matches value names that start with either of two fixed property keys followed by a comma,
    /// ignoring case.
    /// </summary>
    internal static bool PlacementValue(string name) => name.StartsWith("{d04e05a6-594b-4fb6-a80d-01af5eed7d1d},", StringComparison.OrdinalIgnoreCase) || name.StartsWith("{d3993a3f-99c2-4402-b5ec-a92a0367664b},", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Keeps only placement values and drops all children, while Exists and Security carry over
    /// through the with expression; the rebuilt dictionary stays case-insensitive.
    /// </summary>
    internal static Tree Placement(Tree t) => t with { Values = new(t.Values.Where(x => PlacementValue(x.Key)).ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase), Children = new() };
    /// <summary>
    /// JSON that cannot be parsed counts as a different placement instead of throwing.
    /// </summary>
    internal static bool SamePlacement(string shape, Tree now) { try { return RegistryState.Equal(Placement(JsonSerializer.Deserialize<Tree>(shape)!), Placement(now)); } catch (JsonException) { return false; } }
    /// <summary>
    /// A dependency with no explicit use inherits it from the resolved contract entry with the same
    /// path (ignoring case) and exact value name. For example, a null Use whose match is
    /// Observation becomes Observation; with no match, or no resolved contract, it becomes
    /// Contract.
    /// </summary>
    internal static ContractDependency[] Dependencies(ContractState external, EndpointContract contract) { var current = ContractResolver.Resolve(external, contract.Capabilities)?.Dependencies ?? Array.Empty<ContractDependency>(); return contract.Dependencies.Select(d => d with { Use = d.Use ?? current.FirstOrDefault(x => x.Path.Equals(d.Path, StringComparison.OrdinalIgnoreCase) && x.ValueName == d.ValueName)?.Use ?? DependencyUse.Contract }).ToArray(); }
    /// <summary>
    /// Only non-Observation dependencies on the properties path are checked. One with a null value
    /// name requires the whole properties tree to be equal, while a named one compares that single
    /// value, passing null where it is missing. With no such dependencies, All returns true.
    /// </summary>
    internal static bool RequiredProperties(ContractProvenance prior, ContractState current) => Dependencies(prior.External, prior.Contract).Where(d => d.Path.Equals(EffectPolicyIntent.PropertiesPath(prior.Contract.Endpoint), StringComparison.OrdinalIgnoreCase) && d.Use != DependencyUse.Observation).All(d => d.ValueName is null ? RegistryState.Equal(prior.Applied.Properties, current.Properties) : DeviceFormatBlob.SameProperty(d.ValueName, prior.Applied.Properties.Values.GetValueOrDefault(d.ValueName), current.Properties.Values.GetValueOrDefault(d.ValueName)));
    /// <summary>
    /// d.Use.Value cannot throw here because Dependencies always assigns a use.
    /// </summary>
    internal static PostActivationInvariantSet For(Plan p) => new(1, Dependencies(p.External, p.Contract).Select(d => new InvariantBinding(d.Path, d.ValueName, d.Use.Value, d.Reason)).ToArray(), "Exact pre-write CAS; post-activation required invariants only; all other drift retained by default");
}

static class PostActivation
{
    /// <summary>
    /// Checks the observed endpoint against the reviewed plan after (or during) activation: exact identity and
    /// device state, every reviewed write at its projected value, created resources present (retired ones gone
    /// at Final), no removal notice, and no unreconciled drift of a bound invariant.
    /// </summary>
    internal static PostActivationResult Evaluate(Plan p, CurrentState actual, string phase, int expectedState,
        Notice[]? notices = null, ReconstructedResourceRetirement? recovery = null, string? resourceJournalPath = null)
    {
        // Postconditions stored on the plan take priority; otherwise the set is derived now from
        // the plan's external state.
        var set = p.Postconditions ?? ContractRoles.For(p);
        // Expected state is the pre-activation contract with the mutation applied, then adjusted
        // for the created registry keys.
        var expected = CreatedRegistryKeys.Expected(p, MutationProjection.Apply(p.Before.Contract, p.Mutation), resourceJournalPath);
        bool sameDevice = RestoreStatus.SameDevice(p.Before.Contract.Device, actual.Contract.Device);
        // If identity matches, the actual device object is the base, so only its state differs;
        // the clone keeps the state assignment from touching either source object.
        var device = (sameDevice ? actual.Contract.Device : expected.Device).DeepClone().AsObject();
        device["state"] = expectedState;
        expected = expected with { Device = device };
        var checks = new List<InvariantResult>();
        void Check(string name, bool satisfied, string reason) => checks.Add(new(name, satisfied, satisfied ? "Satisfied" : reason));
        Check("EndpointIdentity", actual.Contract.Snapshot.Endpoint == p.Endpoint && sameDevice, "Endpoint identity differs from the reviewed endpoint");
        // A missing state field gives null, which never equals expectedState, so the check fails.
        Check("DeviceState", actual.Contract.Device["state"]?.GetValue<int>() == expectedState, $"Device state is not {expectedState}");
        Check("FxKey", actual.Contract.Snapshot.Fx.Exists == expected.Snapshot.Fx.Exists, "FX key existence differs from the reviewed projection");
        foreach (var e in p.Mutation.Values)
        {
            // Any write path other than the FX path is looked up in the properties tree.
            bool fx = e.Path == Structural.Fx(p.Endpoint);
            var want = (fx ? expected.Snapshot.Fx : expected.Properties).Values.GetValueOrDefault(e.Name);
            var have = (fx ? actual.Contract.Snapshot.Fx : actual.Contract.Properties).Values.GetValueOrDefault(e.Name);
            // If the projection has no FX key, an FX write passes when the key or the value is
            // absent. Otherwise the actual value must equal the projected one, and two missing
            // values count as equal.
            Check("Write:" + e.Name, fx && !expected.Snapshot.Fx.Exists ? !actual.Contract.Snapshot.Fx.Exists || have == null : have == want,
                "Reviewed write is not at its projected value");
        }
        foreach (var t in p.Mutation.Trees)
            Check("Tree:" + t.Path, MutationVerification.EquivalentConfig(PriorGeneration.TreeAt(expected.Snapshot, t.Path), PriorGeneration.TreeAt(actual.Contract.Snapshot, t.Path)),
                "Reviewed configuration tree differs from its projection");
        foreach (var r in p.Mutation.Resources)
        {
            bool present = actual.Resources.Any(a => a.Path.Equals(r.Path, StringComparison.OrdinalIgnoreCase));
            // Only Create and Retire actions are checked, and a retired resource may remain until
            // the Final phase.
            if (r.Action == "Create") Check("Resource:" + r.Path, present, "Created resource is absent");
            else if (r.Action == "Retire" && phase == "Final") Check("Resource:" + r.Path, !present, "Retired resource remains");
        }
        if (recovery is not null)
            Check("ReconstructedRetirement", recovery.Operation == p.Id, "Reconstructed retirement belongs to another operation");
        // Only a Removed notice for this endpoint fails the Source check, and a null notices array
        // passes it.
        var removed = notices?.FirstOrDefault(n => n.Endpoint == p.Endpoint && n.Kind is NoticeKind.Removed);
        Check("Source", removed is null, "Endpoint disappeared or source coverage failed during activation");
        // Passing compatible as false means drift reconciles only by matching the projection or
        // through the Security rule.
        var drift = Drift(p, expected, actual, set, phase, false);
        var unreconciled = drift.Where(d => d.Disposition is "UnknownRelevant" or "RecoveryRequired").ToArray();
        Check("Invariants", unreconciled.Length == 0, "Unreconciled drift of bound invariants: " + string.Join(", ", unreconciled.Select(d => d.Path + "|" + d.Name)));
        return new(p.Id, p.Endpoint, phase, expectedState, set, [.. checks], drift, actual);
    }

    private static ObservedDrift[] Drift(Plan p, ContractState expected, CurrentState after, PostActivationInvariantSet set, string phase, bool compatible)
    {
        // Keys have the form path|kind|name; the expected map acts only as the projection to
        // compare against.
        var before = Flatten(p.Before.Contract); var internalLifecycle=Flatten(expected); var available=Flatten(after.Contract);
        var drifts=new List<ObservedDrift>();
        // Keys present only in the projection are not visited, and the ordinal sort keeps the
        // drift order stable.
        foreach (var key in before.Keys.Union(available.Keys).Order(StringComparer.Ordinal))
        {
            before.TryGetValue(key, out var cleanup); available.TryGetValue(key, out var externalValue); internalLifecycle.TryGetValue(key, out var activation);
            // A value unchanged between before and after is skipped even if the projection
            // expected it to change.
            if (cleanup == externalValue) continue;
            // A split limit of 3 keeps any '|' inside a value name.
            var split = key.Split('|', 3); var path = split[0]; var kind = split[1]; var name = split[2];
            // A change counts as intended if a mutation value targets this exact path and name, or
            // the path is a mutated tree or lies beneath one.
            var intended=p.Mutation.Values.Any(v=>v.Path==path&&v.Name==name)||p.Mutation.Trees.Any(t=>path==t.Path||path.StartsWith(t.Path+"\\",StringComparison.OrdinalIgnoreCase));
            var use = set.Bindings.FirstOrDefault(x => x.Path.Equals(path, StringComparison.OrdinalIgnoreCase) && x.Name == name)?.Use ?? DependencyUse.Observation;
            // Properties changes under a whole-tree, non-Observation binding are promoted to
            // Contract.
            if (use == DependencyUse.Observation && path.StartsWith(EffectPolicyIntent.PropertiesPath(p.Endpoint), StringComparison.OrdinalIgnoreCase) && set.Bindings.Any(x => x.Name == null && x.Use != DependencyUse.Observation && (path.Equals(x.Path, StringComparison.OrdinalIgnoreCase) || path.StartsWith(x.Path + "\\", StringComparison.OrdinalIgnoreCase)))) use = DependencyUse.Contract;
            // Later assignments override earlier ones, so precedence runs Config as Owned, then
            // Shared class paths, then the Device rules.
            if (path == Structural.Fx(p.Endpoint) && (ContractRoles.PlacementValue(name) || name == "{1da5d803-d492-4edd-8c23-e0c0ffee7f0e},5" || kind == "Security")) use = DependencyUse.Contract;
            if (path == Structural.Config(p.Endpoint)||path.StartsWith(Structural.Config(p.Endpoint)+"\\",StringComparison.OrdinalIgnoreCase)) use = DependencyUse.Owned;
            if (new[] { "{10c42b04-4722-4c8a-9d21-4b4e34420001}", "{08599fd6-4a89-4b97-b9c9-75402589dc70}" }.SelectMany(c => new[] { Structural.ComFor(c), Structural.ApoFor(c) }).Any(shared => path.Equals(shared, StringComparison.OrdinalIgnoreCase) || path.StartsWith(shared + "\\", StringComparison.OrdinalIgnoreCase))) use = DependencyUse.Shared;
            bool role = path == "Device" && name is "id" or "adapterId" or "adapterInstance" or "instance" or "state" or "topologyResult";
            if (role) use = DependencyUse.Identity;
            if (path == "Device" && name == "ancestry") use = DependencyUse.Contract;
            bool exempt = use != DependencyUse.Observation;
            // Take before "1" and after "2" under Contract: a projection of "2" gives
            // RelevantReconciled and a projection of "1" gives UnknownRelevant. Under Owned,
            // Shared or Identity, a mismatch gives RecoveryRequired. An intended Security change
            // whose projection is "null" is reconciled.
            string classification = !exempt ? "AcceptedDrift" : activation == externalValue || compatible || kind == "Security" && intended && activation == "null" ? "RelevantReconciled" : use == DependencyUse.Contract ? "UnknownRelevant" : "RecoveryRequired";
            drifts.Add(new(path, name, kind, cleanup, activation, externalValue, Evidence.Digest(cleanup), Evidence.Digest(externalValue), phase, intended, use, exempt, classification, "UNKNOWN"));
        }
        return drifts.ToArray();
    }
    static Dictionary<string, string> Flatten(ContractState s) {
        Dictionary<string,string> values=new(StringComparer.Ordinal);
        // Each tree adds Exists and Security entries with an empty name plus one entry per value,
        // and recurses into children by joining paths with a backslash; a key repeated by a later
        // tree overwrites the earlier one.
        void Tree(string path,Tree t){values[path+"|Exists|"]=Evidence.Serialize(t.Exists);values[path+"|Security|"]=Evidence.Serialize(t.Security);foreach(var v in t.Values)values[path+"|Value|"+v.Key]=Evidence.Serialize(v.Value);foreach(var c in t.Children)Tree(path+"\\"+c.Key,c.Value);}
        Tree(Structural.Fx(s.Snapshot.Endpoint),s.Snapshot.Fx);Tree(EffectPolicyIntent.PropertiesPath(s.Snapshot.Endpoint),s.Properties);Tree(Structural.Config(s.Snapshot.Endpoint),s.Snapshot.Config);
        Tree(Structural.ComFor(CandidateProfile.ClassOf(s.Snapshot)),s.Snapshot.Com);Tree(Structural.ApoFor(CandidateProfile.ClassOf(s.Snapshot)),s.Snapshot.Apo);
        // Null device fields are stored as the text "null", the same form Drift compares against.
        foreach(var f in s.Device) values["Device|Field|"+f.Key]=f.Value?.ToJsonString()??"null";
        return values;
    }
}

internal record PriorProviderSurface(Tree Com, Tree Apo, Tree Config, string DllHash);
internal record PriorProviderAuthority(string StateDirectory, FilePin Publication, FilePin Closure, EndpointOwner HistoricalOwner, ContractState Restored, FilePin[] RetainedEvidence);
