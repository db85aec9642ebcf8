/*
 * One capture endpoint of the engine host stand-in: the MMDevice facts Windows keeps for it (identity, friendly name,
 * form factor, mix format, device state, the default roles the user chose) and the inventory record the engine's native
 * probe would write for it. Its FxProperties, Properties and candidate configuration live in HostRegistry.
 */
using System.Buffers.Binary;
using System.Text.Json.Nodes;
using V40;

namespace NorreVio.EngineHost;

internal sealed class HostEndpoint
{
    public HostEndpoint() { }

    internal HostEndpoint(HostEndpointDescription description)
    {
        Core.GuidOf(description.Id);
        Id = description.Id; Name = description.Name; FormFactor = description.FormFactor;
        SampleRate = description.SampleRate; Channels = description.Channels;
        State = description.State; PreferredRoles = description.DefaultRoles;
        Instance = Guid.NewGuid();
    }

    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int FormFactor { get; set; }
    public int SampleRate { get; set; }
    public int Channels { get; set; }
    /// <summary>DEVICE_STATE_* (4: not present, its MMDevice and keys kept).</summary>
    public int State { get; set; }
    /// <summary>The capture roles the user chose for it; Windows gives them back when it is active again.</summary>
    public int PreferredRoles { get; set; }
    /// <summary>The device node instance: a new one each time the device arrives.</summary>
    public Guid Instance { get; set; }

    /// <summary>The exact inventory record ("inventory-exact") for this endpoint, as the engine's device observation carries it.</summary>
    internal JsonObject Device()
    {
        var guid = Core.GuidOf(Id);
        return new JsonObject
        {
            ["id"] = Id,
            ["state"] = State,
            ["name"] = Name,
            ["description"] = Name,
            ["formFactor"] = FormFactor,
            ["adapterId"] = @"SWD\MMDEVAPI\" + Id + "#" + guid,
            ["adapterInstance"] = @"ROOT\NORREVIOHOST\" + guid,
            ["instance"] = Instance.ToString("B"),
            ["topologyResult"] = 0,
            ["ancestry"] = new JsonArray(new JsonObject
            {
                ["driver"] = new JsonObject { ["value"] = "norreviohost.inf" },
                ["service"] = "NorreVioHost",
                ["hardwareIds"] = new JsonArray(@"ROOT\NORREVIOHOST"),
                ["statusResult"] = 0,
                ["problem"] = 0,
                ["started"] = State == 1,
            }),
        };
    }

    /// <summary>PKEY_AudioEngine_DeviceFormat as the endpoint's Properties key stores it: a VT_BLOB property holding a 32-bit float WAVEFORMATEX.</summary>
    internal Value DeviceFormat()
    {
        var format = new byte[18];
        BinaryPrimitives.WriteUInt16LittleEndian(format, 3);
        BinaryPrimitives.WriteUInt16LittleEndian(format.AsSpan(2), (ushort)Channels);
        BinaryPrimitives.WriteUInt32LittleEndian(format.AsSpan(4), (uint)SampleRate);
        BinaryPrimitives.WriteUInt32LittleEndian(format.AsSpan(8), (uint)(SampleRate * Channels * 4));
        BinaryPrimitives.WriteUInt16LittleEndian(format.AsSpan(12), (ushort)(Channels * 4));
        BinaryPrimitives.WriteUInt16LittleEndian(format.AsSpan(14), 32);
        var blob = new byte[DeviceFormatBlob.Header + format.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(blob, 65);
        BinaryPrimitives.WriteUInt32LittleEndian(blob.AsSpan(4), (uint)format.Length);
        format.CopyTo(blob, DeviceFormatBlob.Header);
        return new Value((uint)Kind.Blob, Convert.ToBase64String(blob));
    }
}
