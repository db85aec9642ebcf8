/*
 * The capture endpoints a run of the engine host stand-in starts with (see InMemoryEngineHost). A run on this machine
 * writes them as engine-host.json in the engine's state directory; tests hand them to the host directly.
 */
using System.Text.Json;

namespace NorreVio.EngineHost;

/// <summary>One capture endpoint as Windows would enumerate it.</summary>
/// <param name="Id">MMDevice id, "{0.0.1.00000000}.{guid}".</param>
/// <param name="Name">Friendly name.</param>
public sealed record HostEndpointDescription(string Id, string Name)
{
    /// <summary>PKEY_AudioEndpoint_FormFactor (4 = microphone).</summary>
    public int FormFactor { get; init; } = 4;
    public int SampleRate { get; init; } = 48_000;
    public int Channels { get; init; } = 2;
    /// <summary>DEVICE_STATE_* (1 active, 2 disabled, 4 not present, 8 unplugged).</summary>
    public int State { get; init; } = 1;
    /// <summary>Capture default roles the user chose for it: bit 0 console, bit 1 multimedia, bit 2 communications.</summary>
    public int DefaultRoles { get; init; }
    /// <summary>Processing objects the driver already attached: FxProperties value name to CLSID.</summary>
    public IReadOnlyDictionary<string, string> Processing { get; init; } = new Dictionary<string, string>();
    /// <summary>Whether the endpoint has an FxProperties key even without attached processing objects (Windows keeps one once its effects were configured).</summary>
    public bool FxKey { get; init; }
    /// <summary>Further string properties of the endpoint's property store (Properties value name to text), such as its audio effects policy.</summary>
    public IReadOnlyDictionary<string, string> Properties { get; init; } = new Dictionary<string, string>();
}

/// <summary>The endpoint list of one host.</summary>
public sealed record HostDescription(IReadOnlyList<HostEndpointDescription> Endpoints)
{
    public const string FileName = "engine-host.json";

    public static HostDescription Read(string path) =>
        JsonSerializer.Deserialize<HostDescription>(File.ReadAllText(path)) ?? throw new IOException("Engine host description is empty: " + path);

    public void Write(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}

/// <summary>What the host holds for one endpoint now.</summary>
public sealed record HostEndpointView(string Id, string Name, int State, int DefaultRoles, IReadOnlyDictionary<string, string> ProcessingObjects);

/// <summary>The PCM one playback handed to one endpoint's port, as the processing object took it.</summary>
public sealed record HostRecording(string Endpoint, Guid Operation, int TotalFrames, float[] Frames, long ReadFrames, bool Natural, string? RetirementCause);
