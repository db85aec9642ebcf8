/*
 * The machine the engine host stand-in stands for: its capture endpoints (device state, default roles), its registry
 * hive and the notifications Windows raises when either changes. Windows keeps these machine-wide, so that the session
 * and its protected worker see the same endpoints; here they are one image per host directory, shared by every host of
 * this process and kept as machine.json so that another process opening the same host directory sees them too.
 */
using System.Text.Json;
using V40;

namespace NorreVio.EngineHost;

internal sealed class HostMachine
{
    /// <summary>One notification as an IMMNotificationClient or a registry watch would deliver it.</summary>
    internal sealed record Change(long Sequence, string Endpoint, NoticeKind Kind, int? State, string? Property);

    /// <summary>The volume's identity of a file or directory, kept while the path keeps its creation time.</summary>
    internal sealed record FileIdentity(string Path, string Identity, long Created);

    sealed record Image(long Sequence, HostEndpoint[] Devices, Tree Registry, Change[] Changes, FileIdentity[] Files);

    const int RetainedChanges = 4096;
    static readonly Dictionary<string, HostMachine> machines = new(StringComparer.Ordinal);

    readonly object gate = new();
    readonly string imagePath, lockPath, sequencePath;
    long loaded = -1;
    bool written;
    long sequence;
    List<HostEndpoint> devices = [];
    List<Change> changes = [];
    Dictionary<string, FileIdentity> files = new(StringComparer.Ordinal);

    HostMachine(string directory)
    {
        System.IO.Directory.CreateDirectory(directory);
        Root = directory; imagePath = Path.Combine(directory, "machine.json"); lockPath = Path.Combine(directory, "machine.lock");
        sequencePath = Path.Combine(directory, "machine.sequence");
        Registry = new HostRegistry();
    }

    internal string Root { get; }
    internal HostRegistry Registry { get; private set; }
    internal IReadOnlyList<HostEndpoint> Devices => devices;
    internal long Sequence => sequence;

    /// <summary>The machine of one host directory; every host of this process over that directory shares it.</summary>
    internal static HostMachine For(string directory)
    {
        var full = Path.GetFullPath(directory);
        lock (machines)
        {
            if (!machines.TryGetValue(full, out var machine)) machines.Add(full, machine = new HostMachine(full));
            return machine;
        }
    }

    /// <summary>Runs one read or change of the machine under its process and file locks, on its current image.</summary>
    internal T Use<T>(Func<T> body)
    {
        if (Monitor.IsEntered(gate)) return body();
        lock (gate)
        {
            using var file = OpenLock();
            Load();
            written = false;
            try { return body(); }
            finally { if (written) Save(); }
        }
    }

    internal void Use(Action body) => Use(() => { body(); return 0; });

    /// <summary>The machine's file lock, waited for while a host of another process holds it (LocalPublicationLock
    /// waits only on Windows' sharing violation; elsewhere the held lock fails at once).</summary>
    FileStream OpenLock()
    {
        for (var started = System.Diagnostics.Stopwatch.StartNew(); ; Thread.Sleep(1))
            try { return LocalPublicationLock.Open(lockPath); }
            catch (IOException) when (started.Elapsed < TimeSpan.FromSeconds(3)) { }
    }

    internal HostEndpoint? Device(string id) => devices.FirstOrDefault(d => d.Id == id);

    internal HostEndpoint RequireDevice(string id) =>
        Device(id) ?? throw new IOException("Exact capture MMDevice is not present on this host: " + id);

    internal void AddDevice(HostEndpoint device)
    {
        Evidence.Require(Device(device.Id) is null, "Endpoint already present on this host: " + device.Id);
        devices.Add(device); devices.Sort((a, b) => StringComparer.Ordinal.Compare(a.Id, b.Id));
        Note(device.Id, NoticeKind.Added);
    }

    /// <summary>Records a notification for every host watching this machine.</summary>
    internal void Note(string endpoint, NoticeKind kind, int? state = null, string? property = null)
    {
        changes.Add(new(++sequence, endpoint, kind, state, property));
        if (changes.Count > RetainedChanges) changes.RemoveRange(0, changes.Count - RetainedChanges);
        written = true;
    }

    /// <summary>Marks a change that no endpoint watches (an installation's shared registration).</summary>
    internal void Touch() { sequence++; written = true; }

    /// <summary>Records a registry write: the endpoints whose keys the path lies under see a registry event.</summary>
    internal void Wrote(string path)
    {
        var hit = false;
        foreach (var device in devices)
            if (path.Contains(Core.GuidOf(device.Id), StringComparison.OrdinalIgnoreCase))
            { Note(device.Id, NoticeKind.RegistryEvent, null, "REGISTRY:" + path); hit = true; }
        if (!hit) Touch();
    }

    internal string Identity(string path)
    {
        long created = File.Exists(path) ? File.GetCreationTimeUtc(path).Ticks
            : System.IO.Directory.Exists(path) ? System.IO.Directory.GetCreationTimeUtc(path).Ticks
            : throw new IOException("Cannot observe exact file/directory identity: " + path);
        if (files.TryGetValue(path, out var known) && known.Created == created) return known.Identity;
        files[path] = known = new FileIdentity(path, "host:" + Guid.NewGuid().ToString("N"), created);
        Touch();
        return known.Identity;
    }

    internal void ForgetIdentity(string path) { if (files.Remove(path)) Touch(); }

    internal Change[] ChangesSince(long seen) => [.. changes.Where(c => c.Sequence > seen)];

    /// <summary>The effective capture default of each role: the endpoint the user chose while it is active, otherwise the first other active endpoint.</summary>
    internal string?[] CaptureDefaults()
    {
        var result = new string?[3];
        for (var role = 0; role < 3; role++)
        {
            var active = devices.Where(d => d.State == EndpointState.Active).ToArray();
            result[role] = active.FirstOrDefault(d => (d.PreferredRoles & (1 << role)) != 0)?.Id
                ?? (devices.Any(d => (d.PreferredRoles & (1 << role)) != 0) ? active.FirstOrDefault()?.Id : null);
        }
        return result;
    }

    /// <summary>Changes one endpoint's device state, with the notifications Windows raises for it and for default roles that move.</summary>
    internal void SetState(string id, int state)
    {
        var device = RequireDevice(id);
        if (device.State == state) return;
        var before = CaptureDefaults();
        var arriving = device.State is 4 or 8 && state == EndpointState.Active;
        device.State = state;
        if (arriving) device.Instance = Guid.NewGuid();
        Note(id, NoticeKind.State, state);
        NoteDefaults(before);
    }

    /// <summary>Uninstalls an endpoint: its MMDevice and its MMDevices registry keys are gone.</summary>
    internal void RemoveDevice(string id)
    {
        var device = RequireDevice(id);
        var before = CaptureDefaults();
        devices.Remove(device);
        var fx = Structural.Fx(id);
        Registry.DeleteTree(fx[..fx.LastIndexOf('\\')]);
        Note(id, NoticeKind.Removed);
        NoteDefaults(before);
    }

    void NoteDefaults(string?[] before)
    {
        var after = CaptureDefaults();
        for (var role = 0; role < 3; role++)
            if (after[role] is { } now && now != before[role]) Note(now, NoticeKind.Default, role);
    }

    void Load()
    {
        if (!File.Exists(sequencePath) || long.Parse(File.ReadAllText(sequencePath)) == loaded) return;
        var image = JsonSerializer.Deserialize<Image>(File.ReadAllText(imagePath)) ?? throw new IOException("Engine host machine image is empty");
        sequence = image.Sequence; devices = [.. image.Devices]; changes = [.. image.Changes];
        files = (image.Files ?? []).ToDictionary(f => f.Path, StringComparer.Ordinal);
        Registry = HostRegistry.FromImage(image.Registry);
        loaded = sequence;
    }

    void Save()
    {
        var pending = imagePath + ".pending";
        File.WriteAllText(pending, JsonSerializer.Serialize(new Image(sequence, [.. devices], Registry.Image(), [.. changes], [.. files.Values])));
        File.Move(pending, imagePath, true);
        File.WriteAllText(sequencePath + ".pending", sequence.ToString(System.Globalization.CultureInfo.InvariantCulture));
        File.Move(sequencePath + ".pending", sequencePath, true);
        loaded = sequence;
    }
}
