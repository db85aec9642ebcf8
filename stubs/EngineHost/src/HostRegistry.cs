/*
 * Stand-in for the machine registry hive (HKEY_LOCAL_MACHINE, 64-bit view) as the engine reads and writes it: the
 * MMDevices capture FxProperties/Properties keys, the candidate configuration keys, and the COM and audio processing
 * object registrations. Each value keeps its raw type code and Base64 bytes, so a Tree read here has the shape
 * RegistryState.Read gives on Windows and compares by the same JSON text. HostMachine owns it and its locking.
 */
using V40;

namespace NorreVio.EngineHost;

internal sealed class HostRegistry
{
    /// <summary>SDDL every key created in this hive carries (owner/group SYSTEM, full access for SYSTEM and Administrators, read for users).</summary>
    internal const string HostSecurity = "O:SYG:SYD:(A;CI;KA;;;SY)(A;CI;KA;;;BA)(A;CI;KR;;;BU)";

    sealed class Key
    {
        internal string Security = HostSecurity;
        internal readonly SortedDictionary<string, Value> Values = new(StringComparer.OrdinalIgnoreCase);
        internal readonly SortedDictionary<string, Key> Children = new(StringComparer.OrdinalIgnoreCase);
    }

    readonly Key root = new();

    static string[] Parts(string path) => path.Split('\\', StringSplitOptions.RemoveEmptyEntries);

    Key? Find(string path)
    {
        var key = root;
        foreach (var part in Parts(path))
            if (!key.Children.TryGetValue(part, out key)) return null;
        return key;
    }

    Key Create(string path)
    {
        var key = root;
        foreach (var part in Parts(path))
        {
            if (!key.Children.TryGetValue(part, out var child)) key.Children.Add(part, child = new Key());
            key = child;
        }
        return key;
    }

    static Tree Snapshot(Key key) => new(true, key.Security,
        new SortedDictionary<string, Value>(key.Values, StringComparer.OrdinalIgnoreCase),
        new SortedDictionary<string, Tree>(key.Children.ToDictionary(c => c.Key, c => Snapshot(c.Value)), StringComparer.OrdinalIgnoreCase));

    static void Fill(Key key, Tree tree)
    {
        key.Security = tree.Security ?? HostSecurity;
        foreach (var v in tree.Values) key.Values[v.Key] = v.Value;
        foreach (var c in tree.Children)
            if (c.Value.Exists) { var child = new Key(); key.Children[c.Key] = child; Fill(child, c.Value); }
    }

    /// <summary>The whole hive, for the machine image.</summary>
    internal Tree Image() => Snapshot(root);

    internal static HostRegistry FromImage(Tree? image)
    {
        var registry = new HostRegistry();
        if (image is { Exists: true }) Fill(registry.root, image);
        return registry;
    }

    /// <summary>The key and its subkeys; a missing key reads as not existing, with null security and empty maps.</summary>
    internal Tree Read(string path) => Find(path) is { } key ? Snapshot(key)
        : new Tree(false, null!, new SortedDictionary<string, Value>(), new SortedDictionary<string, Tree>());

    internal bool Exists(string path) => Find(path) is not null;

    internal Value? Get(string path, string name) => Find(path)?.Values.GetValueOrDefault(name);

    /// <summary>Opens the key for writing, creating it and its parents when absent (RegCreateKeyEx).</summary>
    internal void CreateKey(string path) => Create(path);

    /// <summary>Writes one value into an existing key; a null value deletes the name and ignores one already missing.</summary>
    internal void Set(string path, string name, Value? value)
    {
        var key = Find(path) ?? throw new IOException("Registry key disappeared: " + path);
        if (value is null) key.Values.Remove(name); else key.Values[name] = value;
    }

    /// <summary>Replaces the values of one key by the tree's; its subkeys must already be the tree's. A tree that does not exist deletes the key.</summary>
    internal void WriteTree(string path, Tree tree)
    {
        if (!tree.Exists) { DeleteTree(path); return; }
        Evidence.Require(Evidence.Serialize(Read(path).Children) == Evidence.Serialize(tree.Children),
            "Endpoint configuration child edits exceed current routing responsibility");
        var key = Create(path);
        key.Values.Clear();
        foreach (var v in tree.Values) key.Values[v.Key] = v.Value;
    }

    /// <summary>Seeds a whole tree (values, subkeys and security) at a path, as an installer would.</summary>
    internal void Import(string path, Tree tree)
    {
        DeleteTree(path);
        if (tree.Exists) Fill(Create(path), tree);
    }

    /// <summary>Deletes an empty key whose security is the recorded one; false when it still holds values or subkeys.</summary>
    internal bool DeleteEmpty(string path, string expectedSecurity)
    {
        var key = Find(path) ?? throw new IOException("Key to delete was absent; no key was left behind");
        if (key.Security != expectedSecurity) throw new IOException("Created key security changed before deletion; kept");
        if (key.Values.Count != 0 || key.Children.Count != 0) return false;
        DeleteTree(path);
        return true;
    }

    internal void DeleteTree(string path)
    {
        var parts = Parts(path);
        if (parts.Length == 0) return;
        Find(string.Join('\\', parts[..^1]))?.Children.Remove(parts[^1]);
    }
}
