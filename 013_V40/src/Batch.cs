/*
 * Builds and checks a batch of prepared engine actions that all share one structural kind, then
 * seals it with a digest over its contents. The constructor checks the batch shape and each
 * member's review, then checks every pair of action plans for overlapping writes; only after all
 * of that does it compute the seal. ToJson writes an envelope that carries the seal. FromJson
 * rebuilds the batch through the same constructor and rejects the input if the recomputed seal
 * differs.
 */
using System.Collections.Immutable;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace V40;
/// <summary>A digest-bound, complete, endpoint- and transaction-independent programmed closure for one reviewed structural intent.</summary>
public sealed class PreparedEngineBatch
{
    private readonly ImmutableArray<PreparedEngineAction> actions; private readonly ImmutableArray<EngineBatchUnchanged> unchanged;
    public string Id { get; } public EngineStructuralKind Kind { get; }
    public IReadOnlyList<PreparedEngineAction> Actions => actions;
    public IReadOnlyList<EngineBatchUnchanged> Unchanged => unchanged;
    public string Seal { get; }
    internal PreparedEngineBatch(string id, EngineStructuralKind kind, IEnumerable<PreparedEngineAction> members, IEnumerable<EngineBatchUnchanged>? unchangedMembers = null)
    {
        Id = id; Kind = kind; actions = [.. members]; unchanged = [.. unchangedMembers ?? []];
        // The id must parse as a Guid in "N" form, which is 32 hex digits with no hyphens, and the
        // batch must hold at least one action.
        Evidence.Require(Guid.TryParseExact(id, "N", out _) && actions.Length > 0, "Exact nonempty structural batch required");
        // No two actions may share an endpoint or an operation, compared ordinally.
        Evidence.Require(actions.Select(a => a.Endpoint).Distinct(StringComparer.Ordinal).Count() == actions.Length && actions.Select(a => a.Operation).Distinct(StringComparer.Ordinal).Count() == actions.Length, "Batch endpoints and transactions must be distinct");
        // Unchanged members are allowed only for Replace, each needs a nonempty Run and
        // Generation, and no endpoint may repeat across actions and unchanged members together.
        Evidence.Require((kind == EngineStructuralKind.Replace || unchanged.Length == 0) && unchanged.All(m => m.Run.Length > 0 && m.Generation.Length > 0)
            && actions.Select(a => a.Endpoint).Concat(unchanged.Select(m => m.Endpoint)).Distinct(StringComparer.Ordinal).Count() == actions.Length + unchanged.Length, "Complete selection must have distinct exact owned unchanged members");
        foreach (PreparedEngineAction action in actions)
        {
            // Each member's review is verified with file pins before any pairwise check runs.
            Planner.Verify(action.Review, filePins: true);
            Evidence.Require(action.Kind == kind.ToString() || (kind == EngineStructuralKind.Replace && action.Kind == "Replace"), "Batch member operation differs from the reviewed intent");
        }
        // Every unordered pair is checked once, so four actions give six RequireIndependent calls.
        for (int left = 0; left < actions.Length; left++) for (int right = left + 1; right < actions.Length; right++) RequireIndependent(actions[left].Review.Plan, actions[right].Review.Plan);
        // The seal is computed last, so it only ever covers a batch that passed every check above.
        Seal = Evidence.Digest(new { Id, Kind, Actions = actions.Select(a => a.ToJson()).ToArray(), Unchanged = unchanged.ToArray() });
    }
    public string ToJson() => Evidence.Serialize(new Envelope(Id, Kind, [.. actions.Select(a => a.ToJson())], Seal, [.. unchanged]));
    public static PreparedEngineBatch FromJson(string json)
    {
        Envelope envelope = JsonSerializer.Deserialize<Envelope>(json) ?? throw new IOException("Batch envelope absent");
        // Going through the constructor reruns all validation on deserialized data rather than
        // trusting the envelope.
        PreparedEngineBatch result = new(envelope.Id, envelope.Kind, envelope.Actions.Select(PreparedEngineAction.FromJson), envelope.Unchanged);
        Evidence.Require(result.Seal == envelope.Seal, "Batch seal differs");
        return result;
    }
    /// <summary>
    /// Unchanged defaults to null, which the constructor turns into an empty list.
    /// </summary>
    record Envelope(string Id, EngineStructuralKind Kind, string[] Actions, string Seal, EngineBatchUnchanged[]? Unchanged = null);
    /// <summary>
    /// A path is inside a tree when it equals it or continues after a backslash, ignoring case:
    /// "A\B" is inside "a", but "AB" is not inside "A".
    /// </summary>
    private static bool Inside(string path, string tree) => path.Equals(tree, StringComparison.OrdinalIgnoreCase) || path.StartsWith(tree + "\\", StringComparison.OrdinalIgnoreCase);
    private static void RequireIndependent(Plan left, Plan right)
    {
        // A provider eviction counts as one more protected tree at RootPath joined to ChildName
        // with a backslash.
        string[] leftTrees = left.Mutation.Trees.Select(t => t.Path).Concat(left.ProviderEviction is null ? [] : [left.ProviderEviction.RootPath + "\\" + left.ProviderEviction.ChildName]).ToArray();
        string[] rightTrees = right.Mutation.Trees.Select(t => t.Path).Concat(right.ProviderEviction is null ? [] : [right.ProviderEviction.RootPath + "\\" + right.ProviderEviction.ChildName]).ToArray();
        // Two plans overlap if their trees nest either way, a value of one plan lies in a tree of
        // the other, both write the same value path and name, or both write the same resource
        // path.
        bool structural = leftTrees.Any(x => rightTrees.Any(y => Inside(x, y) || Inside(y, x))) || left.Mutation.Values.Any(x => rightTrees.Any(y => Inside(x.Path, y))) || right.Mutation.Values.Any(x => leftTrees.Any(y => Inside(x.Path, y))) || left.Mutation.Values.Any(x => right.Mutation.Values.Any(y => x.Path.Equals(y.Path, StringComparison.OrdinalIgnoreCase) && x.Name.Equals(y.Name, StringComparison.OrdinalIgnoreCase))) || left.Mutation.Resources.Any(x => right.Mutation.Resources.Any(y => x.Path.Equals(y.Path, StringComparison.OrdinalIgnoreCase)));
        // Two evictions under the same root must use the same adapter and member name and must
        // target different children.
        if (left.ProviderEviction is ForeignProviderEndpointState first && right.ProviderEviction is ForeignProviderEndpointState second && first.RootPath.Equals(second.RootPath, StringComparison.OrdinalIgnoreCase))
            Evidence.Require(first.Adapter == second.Adapter && first.MemberName.Equals(second.MemberName, StringComparison.OrdinalIgnoreCase) && !first.ChildName.Equals(second.ChildName, StringComparison.OrdinalIgnoreCase), "Shared provider writes require qualified independent endpoint deltas");
        // Any overlap rejects the whole batch and names both endpoints.
        Evidence.Require(!structural, "Selected transactions have overlapping protected writes; independent batch execution is not applicable: " + left.Endpoint + " / " + right.Endpoint);
    }
}
public record EngineBatchOutcome(string Batch, EngineStructuralKind Kind, IReadOnlyList<EngineBatchMember> Members, bool ReviewSubmitted);
public record EngineBatchUnchanged(string Endpoint, string Device, string Run, string Generation);
