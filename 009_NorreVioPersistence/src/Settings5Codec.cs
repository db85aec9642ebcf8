/*
 * Converts application settings to and from a JSON document at format version 5 and schema
 * revision 5. Decode first checks the version, then deserializes into the private File5 records
 * and rejects null entries and repeated actions. It builds ApplicationSettings step by step and
 * runs ConfigurationValidation before returning. Encode validates first, then maps the settings
 * onto the same records, so both directions share the record shapes and the serializer options.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorreVio.Core;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

/// <summary>Settings5 formatVersion5/schemaRevision5 codec.</summary>
public static class Settings5Codec
{
    /// <summary>
    /// Property names are camelCase. Unknown properties, missing constructor parameters and nulls
    /// in non-nullable members all fail. The five listed enums go through ClosedEnumConverter.
    /// Other enums, such as Modifiers, fall to JsonStringEnumConverter, whose false argument
    /// rejects integer values.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        Converters = { new ClosedEnumConverter<ProfileOperatingMode>(), new ClosedEnumConverter<TopmostStrategy>(),
            new ClosedEnumConverter<VoiceInputMode>(), new ClosedEnumConverter<GlobalAction>(), new ClosedEnumConverter<LocalOutputMode>(),
            new JsonStringEnumConverter(null, false), },
    };

    public static ApplicationSettings Decode(byte[] bytes)
    {
        // The version is checked before any deserialization, so another format surfaces as
        // NotSupportedException rather than as a JSON error.
        if (SettingsCodecs.IdentifyVersion(bytes, true) != 5)
            throw new NotSupportedException("Settings5 codec requires formatVersion5/schemaRevision5.");
        var document = JsonSerializer.Deserialize<File5>(bytes, Options) ?? throw new JsonException("Null Settings5.");
        if (document.SchemaRevision != 5) throw new JsonException("Settings5 requires schemaRevision5.");
        // Two bindings with the same Action give a distinct count of 1 against a length of 2, so
        // this throws. Without the check, ToImmutableDictionary below would fail on the duplicate
        // key with a non-JSON exception.
        if (document.Bindings.Any(b => b is null || b.Binding is null) ||
            document.Bindings.Select(b => b.Action).Distinct().Count() != document.Bindings.Length ||
            document.TransmissionEndpointIds.Any(id => id is null))
        {
            throw new JsonException("Null entry or duplicate global binding.");
        }
        // The constructor takes revision, gain, voice and bindings, and the initializer sets the
        // flag and profile fields. Later fields are layered on with successive with-expressions.
        var s = new ApplicationSettings(document.Revision, document.MasterGain, document.Voice,
            document.Bindings.ToImmutableDictionary(b => b.Action, b => new Binding(b.Binding.ScanCode, b.Binding.Modifiers)))
        {
            SettingsSchemaRevision = document.SchemaRevision,
            TrayHideNoticeAttempted = document.TrayHideNoticeAttempted,
            LastActiveProfileId = document.LastActiveProfileId,
            KeepRunningInTray = document.KeepRunningInTray,
            StartWithWindows = document.StartWithWindows,
            MonitoringEnabled = document.MonitoringEnabled,
        };
        // A missing or null endpointId becomes a null Endpoint, not an EndpointIdentity that wraps
        // null.
        s = s with { LocalOutput = new(document.LocalOutput.Mode, document.LocalOutput.EndpointId is { } id ? new EndpointIdentity(id) : null) };
        s = s with { TransmissionEndpoints = document.TransmissionEndpointIds.Select(id => new EndpointIdentity(id)).ToImmutableArray() };
        s = s with { RecordingInput = document.RecordingInputId is { } rid ? new EndpointIdentity(rid) : null };
        s = s with { OverlayLocal = new(document.OverlayLocal.PreferredMonitor is not { } m ? null : new PreferredMonitor(m.DevicePath), document.OverlayLocal.TopmostStrategy) };
        s = s with { RestoreGeneration = document.RestoreGeneration };
        s = s with { RestoreIntent = document.RestoreIntent is not { } i ? null : new RestorationIntent(i.ProfileId, i.ProfileFormatVersion, i.ProfileRevision, i.ProfileSha256, i.OverlayVisible, i.OperatingMode) };
        // Validation runs only on the fully assembled settings. Its message is rethrown as
        // JsonException, so callers see a single exception type for bad content.
        if (ConfigurationValidation.Error(s) is { } err) throw new JsonException(err);
        return s;
    }

    public static byte[] Encode(ApplicationSettings s)
    {
        ArgumentNullException.ThrowIfNull(s);
        // Settings must already carry revision 5. Settings from another schema are refused rather
        // than relabeled on write.
        if (s.SettingsSchemaRevision != 5) throw new ArgumentException("Settings5 encoding requires explicit schema revision5.", nameof(s));
        if (ConfigurationValidation.Error(s) is { } error) throw new ArgumentException(error);
        // Bindings are ordered by action, so the same dictionary contents always serialize in the
        // same order.
        var document = new File5(5, 5, s.Revision, s.MasterGain, s.Voice,
            s.Bindings.OrderBy(b => b.Key).Select(b => new Global(b.Key, new Key(b.Value.ScanCode, b.Value.Modifiers))).ToArray(),
            s.MonitoringEnabled, new(s.LocalOutput.Mode, s.LocalOutput.Endpoint?.Value), s.TransmissionEndpoints.Select(e => e.Value).ToArray(), s.RecordingInput?.Value,
            new(s.OverlayLocal.PreferredMonitor is not { } m ? null : new Monitor(m.DevicePath), s.OverlayLocal.TopmostStrategy), s.RestoreGeneration,
            s.RestoreIntent is not { } i ? null : new Intent(i.ProfileId, i.ProfileFormatVersion, i.ProfileRevision, i.ProfileSha256, i.OverlayVisible, i.OperatingMode),
            s.TrayHideNoticeAttempted, s.LastActiveProfileId, s.KeepRunningInTray, s.StartWithWindows);
        return JsonSerializer.SerializeToUtf8Bytes(document, Options);
    }

    /// <summary>
    /// Read accepts only a string token that matches a declared member name exactly and
    /// case-sensitively. A number, "none" for None, or a comma-joined list all throw.
    /// </summary>
    sealed class ClosedEnumConverter<T> : JsonConverter<T> where T : struct, Enum
    {
        public override T Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
            reader.TokenType == JsonTokenType.String && Enum.GetNames<T>().Contains(reader.GetString(), StringComparer.Ordinal)
                ? Enum.Parse<T>(reader.GetString()!)
                : throw new JsonException($"A supported exact {typeof(T).Name} name is required.");
        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString());
    }

    /// <summary>
    /// These private records define the on-disk shape. Their positional parameters become camelCase
    /// JSON keys, for example ScanCode becomes "scanCode".
    /// </summary>
    sealed record Key(int ScanCode, Modifiers Modifiers);
    sealed record Global(GlobalAction Action, Key Binding);
    sealed record Output(LocalOutputMode Mode, string? EndpointId);
    sealed record Monitor(string DevicePath);
    sealed record Local(Monitor? PreferredMonitor, TopmostStrategy TopmostStrategy);
    sealed record Intent(Guid ProfileId, int ProfileFormatVersion, long ProfileRevision, string ProfileSha256, bool OverlayVisible, ProfileOperatingMode OperatingMode);
    /// <summary>
    /// Parameter order matters only for the positional construction in Encode. On disk, properties
    /// are matched by name.
    /// </summary>
    sealed record File5(int FormatVersion, int SchemaRevision, long Revision, float MasterGain, VoiceInputMode Voice, Global[] Bindings, bool MonitoringEnabled,
        Output LocalOutput, string[] TransmissionEndpointIds, string? RecordingInputId, Local OverlayLocal, long RestoreGeneration, Intent? RestoreIntent,
        bool TrayHideNoticeAttempted, Guid? LastActiveProfileId, bool KeepRunningInTray, bool StartWithWindows);
}
