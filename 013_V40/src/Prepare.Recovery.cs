namespace V40;

using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text.Json;

/// <summary>
/// Outcome of the capture-open check that runs after commit: the endpoint
/// either opened for ordinary capture, failed with the recorded HRESULT, or
/// the open could not be verified.
/// </summary>
internal sealed record CaptureOpen(CaptureOpenOutcome Outcome, int HResult, string Detail);

internal static class CaptureOpenCheck
{
    internal const string Failure = "Endpoint could not be opened for ordinary capture after integration";
    internal const string FailedPhase = "CaptureOpenFailed";
    internal const string NoCompletion =
            "An interrupted operation whose capture-open check failed is never " +
            "finished as an integration; it needs a separately reviewed restoration";

    internal static bool Applies(Plan plan) =>
        plan.Kind is OperationKind.Integrate;

    internal static bool Transient(int hr) => (uint)hr is 0x80070490 or 0x88890004 or 0x88890010 or 0x88890026;

    internal static bool Environmental(int hr) =>
            (uint)hr is 0x80070005 or 0x8889000A or 0x88890012;

    internal static bool Timeout(int hr) => hr == unchecked((int)0x800705B4);

    internal static string Hex(int hr) => "0x" + ((uint)hr).ToString("X8");

    internal static string Phase(CaptureOpen open) => open.Outcome switch
    {
        CaptureOpenOutcome.Opened => "CaptureOpenVerified",
        CaptureOpenOutcome.Failed => FailedPhase,
        _ => "CaptureOpenNotVerifiable",
    };

    internal static void RequireCompletable(System.Collections.Generic.IEnumerable<string> phases) =>
            Evidence.Require(!phases.Contains(FailedPhase, System.StringComparer.Ordinal), NoCompletion);

    internal static void Require(CaptureOpen open)
    {
        if (open.Outcome == CaptureOpenOutcome.Failed)
            throw new System.IO.IOException(
                Failure + " (HRESULT " + Hex(open.HResult) + "): " + open.Detail);
    }
}

/// <summary>
/// Durable endpoint-scoped record of a placement Windows could not open for
/// ordinary capture. Files live under state/open-failures/&lt;endpoint guid&gt;/
/// with invariant UTC filenames and are created exclusively.
/// </summary>
internal sealed record OpenFailure(
    int Schema,
    string Endpoint,
    string Fingerprint,
    string Placement,
    string Operation,
    string Kind,
    string HResult,
    string Detail,
    System.DateTime Utc);

internal static class OpenFailures
{
    internal const string Failure = "OPEN_FAILED_ON_THIS_ENDPOINT";
    internal const string Exhausted =
            "Every reviewed integration strategy for this endpoint failed to open it for ordinary capture";

    internal static string Rejection(string placement) =>
            "OPEN_FAILED_ON_THIS_ENDPOINT: ordinary capture could not be opened after " +
            placement + " was applied to this endpoint with the same technical fingerprint";

    internal static System.Collections.Generic.HashSet<string> Placements(ContractState state, string fingerprint)
    {
        OpenFailure[] failures = state.Technical?.OpenFailures ?? [];
        return failures.Where(f => f.Fingerprint == fingerprint)
                .Select(f => f.Placement).ToHashSet(System.StringComparer.Ordinal);
    }

    /// <summary>
    /// The observation with its recorded open failures and open-failure
    /// problems cleared; returned unchanged when it carries none.
    /// </summary>
    internal static CurrentState Without(CurrentState s)
    {
        TechnicalObservation technical = s.Contract.Technical;
        if (technical is null || (technical.OpenFailures is null && technical.OpenFailureProblems is null)) return s;
        return s with { Contract = s.Contract with { Technical = technical with { OpenFailures = null, OpenFailureProblems = null } } };
    }

    internal static OpenFailure From(Plan plan, CaptureOpen open) =>
            new(1,
                    plan.Endpoint,
                    plan.Resolution.Fingerprint,
                    plan.Contract.Placement,
                    plan.Id,
                    plan.Kind.ToString(),
                    CaptureOpenCheck.Hex(open.HResult),
                    open.Detail,
                    System.DateTime.UtcNow);

    /// <summary>
    /// Once the planner finds no reviewed strategy left because of recorded
    /// ordinary-open failures, a positive integration intent is blocked for
    /// the endpoint.
    /// </summary>
    internal static string IntegrationReason(ContractState state)
    {
        if (state.Technical?.OpenFailures is not { Length: > 0 }) return null;
        ResolutionDecision resolution = Planner.Resolve(state, null, false);
        return resolution.Contract is null &&
                resolution.Unsupported?.Contains(Failure, System.StringComparison.Ordinal) is true
                ? Exhausted : null;
    }

    private static string Directory(string stateDirectory, string endpoint) =>
            System.IO.Path.Combine(stateDirectory, "open-failures", Core.GuidOf(endpoint));

    internal static void Write(string stateDirectory, OpenFailure record)
    {
        string directory = Directory(stateDirectory, record.Endpoint);
        System.IO.Directory.CreateDirectory(directory);
        string path = System.IO.Path.Combine(directory,
                record.Utc.ToString("yyyyMMddTHHmmssfffffffZ", CultureInfo.InvariantCulture) +
                "-" + record.Operation + ".json");
        using System.IO.FileStream stream = new(
                path, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.Read);
        JsonSerializer.Serialize(stream, record, Evidence.Json);
        stream.Flush(flushToDisk: true);
    }

    internal static (OpenFailure[] Failures, string[] Problems) Read(string stateDirectory, string endpoint)
    {
        string directory = Directory(stateDirectory, endpoint);
        if (!System.IO.Directory.Exists(directory)) return ([], []);
        System.Collections.Generic.List<OpenFailure> failures = [];
        System.Collections.Generic.List<string> problems = [];
        foreach (string file in System.IO.Directory.EnumerateFiles(directory, "*.json")
                .Order(System.StringComparer.Ordinal))
        {
            try
            {
                OpenFailure record = Evidence.Read<OpenFailure>(file);
                if (record is not null && record.Schema == 1 &&
                        record.Endpoint is not null && record.Fingerprint is { Length: > 0 } &&
                        record.Placement is { Length: > 0 } &&
                        System.StringComparer.OrdinalIgnoreCase.Equals(record.Endpoint, endpoint))
                    failures.Add(record);
                else problems.Add(System.IO.Path.GetFileName(file));
            }
            catch (System.Exception ex) when (ex is System.IO.IOException or JsonException or System.UnauthorizedAccessException)
            {
                problems.Add(System.IO.Path.GetFileName(file));
            }
        }
        return ([.. failures], [.. problems]);
    }
}

/// <summary>
/// Exact restoration for an operation whose post-commit validation failed. It
/// creates no integration intent and never records finished.
/// </summary>
internal static class CaptureOpenRestoration
{
    internal const string Mode = "RestoreFailedOpen";
    internal const string ReviewText =
            "Restore the exact precommit writes and created resources of the operation " +
            "whose capture-open check failed, from its own journal, while the endpoint " +
            "is Disabled; return an enhancement switch that Windows turned off in that " +
            "window to its before-state; re-enable and verify the before-state. Never " +
            "finishes or replays the integration.";
    internal static ExecutionResult Restore(Review original, string failed,
            IEndpointPlatform platform, Applicability boundary, string output)
    {
        Plan plan = original.Plan;
        Evidence.Require(plan.Mutation.Quiescent && QuiescentRollback.Supported(plan) &&
                QuiescentRollback.AfterFailedOpen(failed) && !System.IO.File.Exists(
                        System.IO.Path.Combine(failed, "effect.json")),
                "Only an uncommitted reviewed quiescent operation whose capture-open " +
                "check failed can be restored this way");
        OperationJournal journal = new(output, plan, boundary, platform.Source);
        journal.Reserve(original);
        platform.BeginPrecommitRestoration(original, failed, output);
        Evidence.Require(platform.State(plan.Endpoint) == EndpointState.Disabled,
                "Exact stranded Disabled endpoint required");
        try
        {
            platform.Rollback(plan, phase => journal.Record(phase, ""));
            journal.Record("RollbackCompleted", "");
            journal.Record("EnableRequested", "");
            int enableStatus = platform.Visibility(plan.Endpoint, true);
            journal.Record("EnableReturned", "", enableStatus);
            Evidence.Require(enableStatus >= 0,
                    "Recovery enable failed; retain exact obligation");
            platform.Observe(plan.Endpoint, (int)EndpointState.Active,
                    System.TimeSpan.FromSeconds(3));
            journal.Record("ActiveObserved", "");
            CurrentState restored = platform.Read(plan.Endpoint);
            QuiescentRollback.ValidateRestored(plan, restored,
                    System.IO.Path.Combine(failed, "resource-journal"), true);
            boundary.Retire(plan.Endpoint, "Reviewed restoration after a failed capture-open check; " +
                    "no mutation replay", plan.Id);
            journal.Record("ForeignBeforeRestored", "Exact before-state restored after a failed " +
                    "capture-open check; the integration was not finished or replayed");
            LocalActivationReceipt receipt = new(plan.Id, plan.Endpoint,
                    plan.Activation.Mechanism, "ROLLED_BACK_UNCOMMITTED", 0, boundary.Current(plan.Endpoint),
                    journal.Phases.ToArray(), [.. platform.Source.Notices], Planner.ScopeHash(restored), true);
            ExecutionResult result = new(receipt, null, null);
            Evidence.Save(System.IO.Path.Combine(output, "result.json"), result);
            return result;
        }
        catch (System.Exception ex)
        {
            Evidence.Save(System.IO.Path.Combine(output, "recovery-failure.json"),
                    new { plan.Id, plan.Endpoint, Error = ex.ToString(), Quiescent = true, RecoveryRequired = true });
            throw;
        }
    }
}

/// <summary>
/// Recognition and security evidence for the FX subtree of an endpoint that a
/// plan creates or retires, taken from the operation's own recorded registry
/// write results.
/// </summary>
internal static class CreatedRegistryKeys
{
    internal static bool CreatesFx(Plan p) =>
            !p.Before.Contract.Snapshot.Fx.Exists &&
            p.Mutation.Values.Any(v => v.Path == Structural.Fx(p.Endpoint) && v.After is not null);

    /// <summary>
    /// True only for a removal whose owner shipped no FX content of its own
    /// while the endpoint has an FX subtree, and whose projected FX subtree
    /// keeps no values and no children.
    /// </summary>
    internal static bool RetiresFx(Plan p)
    {
        if (p.Kind != OperationKind.Remove && p.Kind != OperationKind.Forget) return false;
        EndpointOwner owner = p.Before.Owner;
        if (owner is null || owner.Contract.External.Snapshot.Fx.Exists ||
                !p.Before.Contract.Snapshot.Fx.Exists) return false;
        Tree fx = MutationProjection.Apply(p.Before.Contract, p.Mutation).Snapshot.Fx;
        return fx.Values.Count == 0 && fx.Children.Count == 0;
    }

    /// <summary>
    /// The raw SDDL the planned FX subtree's own write result recorded, when
    /// that write created the subtree; null when no such recorded write can be
    /// found in the operation's own journal directory.
    /// </summary>
    internal static string RecordedFxSecurity(string journalDirectory, Plan p)
    {
        if (journalDirectory is null || !System.IO.Directory.Exists(journalDirectory)) return null;
        string fx = Structural.Fx(p.Endpoint);
        foreach (string file in System.IO.Directory.EnumerateFiles(journalDirectory, "*-Registry*.json")
                .Where(f => f.EndsWith("-RegistryWriteResult.json", System.StringComparison.Ordinal) ||
                        f.EndsWith("-RegistryKeyCreated.json", System.StringComparison.Ordinal))
                .Order(System.StringComparer.Ordinal))
        {
            System.Text.Json.Nodes.JsonNode node =
                    System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(file));
            System.Text.Json.Nodes.JsonNode result = node?["Result"];
            if (node?["Operation"]?.GetValue<string>() != p.Id ||
                    result?["Edit"]?["Path"]?.GetValue<string>() != fx) continue;
            System.Text.Json.Nodes.JsonNode observedNode = result["Observed"];
            Tree observed = observedNode is null ? null :
                    System.Text.Json.JsonSerializer.Deserialize<Tree>(observedNode);
            if (observed is null)
                throw new System.IO.IOException("Recorded FX write result has no observed tree");
            Evidence.Require(observed.Exists && observed.Security is not null,
                    "Recorded FX creation result lacks the created key security");
            return observed.Security;
        }
        return null;
    }

    /// <summary>
    /// The ContractState to expect instead of the projected one: an empty FX
    /// subtree when the plan retires it (RetiresFx); for a CreatesFx plan the
    /// same state except that the subtree's security is the value the
    /// recorded creation result named.
    /// </summary>
    internal static ContractState Expected(Plan p, ContractState projected, string journalDirectory = null)
    {
        if (RetiresFx(p))
            return projected with { Snapshot = projected.Snapshot with { Fx = Evidence.Empty } };
        if (CreatesFx(p))
            return projected with
            {
                Snapshot = projected.Snapshot with
                {
                    Fx = projected.Snapshot.Fx with { Security = RecordedFxSecurity(journalDirectory, p) }
                }
            };
        return projected;
    }

    /// <summary>True when a live FX subtree's ACL still matches this operation's
    /// own before-state, or is the security this plan's own recorded creation
    /// result named (see CreatesFx/RecordedFxSecurity).</summary>
    internal static bool UntouchedFxSecurity(Plan p, Tree current, string journalDirectory) =>
            current.Security == p.Before.Contract.Snapshot.Fx.Security ||
            CreatesFx(p) && current.Exists && current.Security is not null &&
                    current.Security == RecordedFxSecurity(journalDirectory, p);

    /// <summary>
    /// No child keys and every persisted value belongs to the planned
    /// registration set.
    /// </summary>
    internal static bool OnlyOwnContent(Plan p, Tree current) =>
            current.Children.Count == 0 &&
            current.Values.Keys.All(k => p.Mutation.Values.Any(v =>
                    v.Path == Structural.Fx(p.Endpoint) &&
                    v.Name.Equals(k, System.StringComparison.OrdinalIgnoreCase)));

    internal static bool RestoredAbsentOrRetained(Plan p, Tree current,
            string journalDirectory = null) =>
            !current.Exists || !current.Values.Keys.Any(k => p.Mutation.Values.Any(v =>
                    v.Path == Structural.Fx(p.Endpoint) &&
                    v.Name.Equals(k, System.StringComparison.OrdinalIgnoreCase))) &&
            (current.Children.Count > 0 || current.Values.Count > 0 ||
            journalDirectory is not null && System.IO.Directory.Exists(journalDirectory) &&
                    System.IO.Directory.EnumerateFiles(journalDirectory,
                            "*-RollbackKeyDeleteResult.json").Any());

    /// <summary>
    /// True when the key is gone, or carries no placement values and none of
    /// the values this placement touches other than the composite effect
    /// entry.
    /// </summary>
    internal static bool RetiredOrRecreatedWithoutNorreVio(string placement, Tree current)
    {
        if (!current.Exists) return true;
        if (ContractRoles.Placement(current).Values.Count != 0) return false;
        return !Structural.TouchedFor(placement).Any(n =>
                n != "{1da5d803-d492-4edd-8c23-e0c0ffee7f0e},5" && current.Values.ContainsKey(n));
    }

    internal static bool Deletable(Tree current, string expectedSecurity) =>
            current.Exists && current.Values.Count == 0 && current.Children.Count == 0 &&
            expectedSecurity is not null && current.Security == expectedSecurity;
}

/// <summary>
/// Exact-state preservation and rollback validation for the default-role
/// bindings of the capture and render flows.
/// </summary>
internal static class DefaultRolePreservation
{
    internal static bool Valid(DefaultRoleBinding[] values) => values is { Length: 6 } &&
            values.All(v => v.Flow is "Capture" or "Render" && v.Role is >= 0 and <= 2) &&
            values.Select(v => (v.Flow, v.Role)).Distinct().Count() == 6;

    internal static int Mask(DefaultRoleBinding[] values, string endpoint) => values
            .Where(v => v.Flow == "Capture" && v.Endpoint == endpoint)
            .Aggregate(0, (n, v) => n | (1 << v.Role));

    /// <summary>
    /// True when the non-Capture half of a default-role snapshot is unchanged
    /// and every pre-operation Capture role either remains with the same
    /// derived endpoint or, in recovery only, moved from the target to its
    /// inactive alternative while the mechanism was being disabled.
    /// </summary>
    internal static bool Compatible(Plan plan, CurrentState current, int state = EndpointState.Active)
    {
        if (!plan.Activation.PreserveDefaultRoles)
            return current.TargetDefaultRoles == plan.Before.TargetDefaultRoles;
        DefaultRoleBinding[] before = plan.Before.DefaultBindings, after = current.DefaultBindings;
        if (!Valid(before) || !Valid(after) ||
                Mask(before, plan.Endpoint) != plan.Before.TargetDefaultRoles ||
                Mask(after, plan.Endpoint) != current.TargetDefaultRoles) return false;
        return before.All(b => state == EndpointState.Disabled &&
                b.Flow == "Capture" && b.Endpoint == plan.Endpoint ||
                after.Any(a => a == b));
    }

    internal static bool MayRollbackIntegrate(Plan plan) =>
            plan.Kind == OperationKind.Integrate && plan.CandidateSearch is not null &&
            System.Guid.TryParseExact(plan.CandidateSearch, "N", out _);
}
