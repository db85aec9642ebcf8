/*
 * Checks retained shared-audio history against the current registry trees and files, then builds a
 * SharedRevision, and keeps per-endpoint use intents as numbered JSON effect files. Read first
 * checks every retained file hash and the store fingerprint. It then compares the current COM, APO
 * and configuration trees with the retained witnesses and resolves the revision chain through
 * UpgradeAuthority. IntentStore.Apply applies the newest intent only when it matches the owner's
 * run, generation and contract digest. Set writes the next intent under a lock, after a
 * reservation check and an exact owner comparison. CommittedDecision returns the resolution from
 * the committed operation's sealed review plan.
 */
using NorreVio.V38.Upgrades;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace V40;

internal record SharedHistory(
    FilePin Origin,
    FilePin[] Revisions,
    FilePin SurfaceWitness,
    FilePin ConfigurationWitness,
    string Store,
    string StoreFingerprint,
    FilePin[] RetainedStoreFiles);

internal static class HistoricalShared
{
    /// <summary>
    /// Hashing the canonical form means that differences in key case or insertion order do not
    /// change the result.
    /// </summary>
    internal static string TreeHash(Tree tree) => UpgradeAuthority.Hash(Canonical(tree));

    /// <summary>
    /// Files are ordered ordinally by full path and paired with their hashes, then digested as one
    /// array. Adding, removing, renaming or altering any file under the store therefore changes the
    /// fingerprint.
    /// </summary>
    internal static string StoreFingerprint(string root) => Evidence.Digest(Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal).Select(p => new FilePin(p, Evidence.FileHash(p))).ToArray());

    internal static void Pin(FilePin p) => Evidence.Require(Evidence.FileHash(p.Path) == p.Sha256, "Historical shared evidence changed: " + p.Path);

    internal static SharedRevision Read(
        SharedHistory history, string dllPath, string dllHash, Tree com, Tree apo,
        Tree rootConfiguration, string[] consumers)
    {
        // Every pinned file is checked before any witness or revision is read, so a changed file
        // stops the read before its content is used.
        foreach (var p in history.RetainedStoreFiles.Concat(history.Revisions).Append(history.Origin).Append(history.SurfaceWitness).Append(history.ConfigurationWitness)) Pin(p);
        Evidence.Require(StoreFingerprint(history.Store)==history.StoreFingerprint,
            "Shared operation/recovery publication changed; re-resolve exact ancestry");
        var origin = Evidence.Read<Origin>(history.Origin.Path);
        var witness = JsonNode.Parse(File.ReadAllText(history.SurfaceWitness.Path))!;
        var retainedCom = JsonSerializer.Deserialize<Tree>(witness["Com"])!;
        var retainedApo = JsonSerializer.Deserialize<Tree>(witness["Apo"])!;
        Evidence.Require(RegistryState.Equal(com, retainedCom)&&RegistryState.Equal(apo, retainedApo),
            "Current COM/APO differs from retained proven shared surface");
        var configurationWitness = JsonSerializer.Deserialize<Tree>(
            JsonNode.Parse(File.ReadAllText(history.ConfigurationWitness.Path))!["sharedConfiguration"])!;
        configurationWitness = configurationWitness with { Children = new() };
        rootConfiguration = rootConfiguration with { Children = new() };
        // Children are cleared on both trees, so only the root key's existence and values affect
        // these configuration hashes.
        Evidence.Require(TreeHash(configurationWitness) == origin.Surface.ConfigurationHash,
            "Configuration origin witness mismatch");
        var configHash = TreeHash(rootConfiguration);
        // The current root key is absent and empty, while the witness existed with no values or
        // children. In that case the current hash is taken from the origin, so the check treats a
        // missing key the same as the empty one that was witnessed.
        if (!rootConfiguration.Exists && configurationWitness.Exists &&
            configurationWitness.Values.Count == 0 && configurationWitness.Children.Count == 0 &&
            rootConfiguration.Values.Count == 0 && rootConfiguration.Children.Count == 0)
            configHash = origin.Surface.ConfigurationHash;
        // The hash is upper-cased for the surface, but the DLL pin in the returned evidence list
        // keeps the case it was given.
        var current = new Surface(dllPath, dllHash.ToUpperInvariant(), TreeHash(com), TreeHash(apo), configHash);
        var chain = UpgradeAuthority.Resolve(
            origin,
            history.Revisions.Select(p => new Artifact(p.Path, p.Sha256.ToUpperInvariant())),
            new Observation(current, System.Collections.Immutable.ImmutableArray<Dependent>.Empty, false));
        // SingleOrDefault throws if more than one revision's plan ends at chain.Current. If none
        // does, the predecessor hash is null.
        var revision = history.Revisions.Select(p => Evidence.Read<Revision>(p.Path))
            .SingleOrDefault(r => r.Plan.Read<NorreVio.V38.Upgrades.Plan>().After == chain.Current)?.PredecessorHash;
        return new SharedRevision(
            chain.HeadHash, revision, dllPath, dllHash, ProvenanceKind.Registered,
            new[] { new FilePin(dllPath, dllHash), history.Origin }
            .Concat(history.Revisions).Concat(history.RetainedStoreFiles)
            .Append(history.SurfaceWitness).Append(history.ConfigurationWitness).ToArray(),
            consumers);
    }

    /// <summary>
    /// Keys are upper-cased with invariant rules and sorted ordinally, recursively through
    /// children. Two keys that differ only in case make ToDictionary throw.
    /// </summary>
    internal static Tree Canonical(Tree t) => t with
    {
        Values = new SortedDictionary<string, Value>(t.Values.ToDictionary(x => x.Key.ToUpperInvariant(), x => x.Value), StringComparer.Ordinal),
        Children = new SortedDictionary<string, Tree>(t.Children.ToDictionary(x => x.Key.ToUpperInvariant(), x => Canonical(x.Value)), StringComparer.Ordinal)
    };
}

internal record IntentEffect(long Sequence, string Endpoint, string Run, string Generation, bool Before, bool Use, string ContractHash);

internal sealed class IntentStore(string stateDirectory)
{
    /// <summary>
    /// Each endpoint gets its own intent directory, named by Core.GuidOf of the endpoint id.
    /// </summary>
    private string Dir(string id) => Path.Combine(stateDirectory, "intent", Core.GuidOf(id));

    internal EndpointOwner Apply(EndpointOwner owner)
    {
        var directory = Dir(owner.Endpoint);
        if (!Directory.Exists(directory)) return owner;
        // File names are 20-digit zero-padded sequence numbers, so ordinal order is numeric order
        // and the last file is the newest intent.
        var latest = Directory.EnumerateFiles(directory, "*.json").Order(StringComparer.Ordinal)
            .Select(Evidence.Read<IntentEffect>).LastOrDefault();
        // An intent recorded for a different run, generation or contract is ignored, and the owner
        // is returned unchanged.
        return latest is { Run: var r, Generation: var g, ContractHash: var c }
               && r == owner.Run && g == owner.Generation
               && c == Evidence.Digest(owner.Contract)
            ? owner with { Use = latest.Use }
            : owner;
    }

    internal EndpointOwner Set(EndpointOwner expected, bool use)
    {
        var directory = Dir(expected.Endpoint);
        Directory.CreateDirectory(directory);
        using var _ = LocalPublicationLock.Open(
            Path.Combine(directory, "intent.lock"));

        // Check for a live reservation first, then re-read the exact owner
        // under the intent lock.
        ActionReservation.CheckClear(stateDirectory, expected.Endpoint);
        // The owner is re-read while the lock is held, so a change made between the caller's read
        // and this point fails the comparison below.
        var current = new OwnerStore(Path.Combine(stateDirectory, "owners"))
            .Latest(expected.Endpoint)?.Owner;
        Evidence.Require(current is not null &&
            Evidence.Digest(current) == Evidence.Digest(expected),
            "Exact current intent/owner CAS changed");
        // No effect file is written when the requested use equals the current one.
        if (current.Use == use) return current;
        // The next number is the highest existing number plus one, or 1 in an empty directory. For
        // example, with files 1 and 2 present the next is 3, saved as 00000000000000000003.json. A
        // .json file with a non-numeric name makes long.Parse throw.
        var number = Directory.EnumerateFiles(directory, "*.json")
            .Select(p => long.Parse(Path.GetFileNameWithoutExtension(p)))
            .DefaultIfEmpty(0).Max() + 1;
        // The effect records both the previous Use (Before) and the new one, together with the
        // contract digest that Apply later compares.
        Evidence.Save(Path.Combine(directory, number.ToString("D20") + ".json"), new IntentEffect(
            number, current.Endpoint, current.Run, current.Generation, current.Use, use,
            Evidence.Digest(current.Contract)));
        return current with { Use = use };
    }
}

internal sealed class RecipePersistenceException(string message, Exception cause)
    : IOException(message, cause);
internal static partial class KnowledgeLearning
{
    /// <summary>
    /// Confirms that the owner equals the durable committed owner, serialization for serialization.
    /// It then returns the resolution from the started operation's review only if the plan's id,
    /// endpoint, run, generation and contract all match.
    /// </summary>
    internal static ResolutionDecision CommittedDecision(string state, EndpointOwner owner)
    {
        var store = new OwnerStore(Path.Combine(state, "owners"));
        Evidence.Require(
            Evidence.Serialize(store.RequireCommitted(state, owner.Endpoint)) ==
                Evidence.Serialize(owner),
            "Operational recipe owner differs from current durable commit");
        var latest = store.Latest(owner.Endpoint);
        // The started-reservation record of the latest operation gives the evidence directory. A
        // missing or null "evidence" entry throws an IOException.
        var evidenceLocation = Evidence.Read<JsonObject>(
                ActionReservation.Started(state, owner.Endpoint, latest.Operation))
            ["evidence"]?.GetValue<string>()
            ?? throw new IOException("Committed operation evidence location absent");
        var review = Evidence.Read<Review>(Path.Combine(evidenceLocation, "review.json"));
        Planner.Verify(review, filePins: true);
        Evidence.Require(
            review.Plan.Id == latest.Operation &&
            review.Plan.Endpoint == owner.Endpoint &&
            review.Plan.Run == owner.Run &&
            review.Plan.Generation == owner.Generation &&
            review.Plan.Resolution.Contract is not null &&
            RecipeKnowledge.Equivalent(review.Plan.Contract, owner.Contract.Contract),
            "Operational recipe differs from original sealed resolution/committed generation");
        // Learning uses the exact accepted resolution from the same sealed
        // plan, never a later implicit Current read or owner-summary reconstruction.
        return review.Plan.Resolution;
    }
}
