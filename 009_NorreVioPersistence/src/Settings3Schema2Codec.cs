/*
 * Converts application settings to and from a JSON layout with format 3 and schema revision 2,
 * using private records that mirror the domain types. Decode checks the header with
 * SettingsCodecs, deserializes with strict options, rejects null or duplicate entries, rebuilds
 * ApplicationSettings step by step and validates the result. Encode validates first, then maps the
 * domain object onto the same records. Both directions share one options instance whose custom
 * converters accept only exact enum names.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorreVio.Core;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

public static class Settings3Schema2Codec
{
    public static ApplicationSettings Decode(byte[] bytes)
    {
        // Both header checks run on the raw bytes before deserialization, so any other format or
        // revision fails with NotSupportedException rather than a JSON error.
        if (SettingsCodecs.Identify(bytes) != 3 ||
            SettingsCodecs.IdentifySchemaRevision(bytes) != 2)
            throw new NotSupportedException("Explicit schema2 codec requires Settings3 schemaRevision2.");
        var wire = JsonSerializer.Deserialize<File3Schema2>(bytes, Options)
            ?? throw new JsonException("Null Settings3 schema2.");
        // The null check comes first so the duplicate check never touches a null entry. Duplicates
        // must be rejected here because ToImmutableDictionary below throws on a repeated key: two
        // entries for one action give 1 distinct action against a length of 2.
        if (wire.Bindings.Any(b => b is null || b.Binding is null) ||
            wire.Bindings.Select(b => b.Action).Distinct().Count() != wire.Bindings.Length ||
            wire.TransmissionEndpointIds.Any(id => id is null))
            throw new JsonException("Null entry or duplicate global binding.");
        var value = new ApplicationSettings(wire.Revision, wire.MasterGain, wire.Voice,
            wire.Bindings.ToImmutableDictionary(b => b.Action, b => new Binding(b.Binding!.ScanCode, b.Binding.Modifiers)))
        { SettingsSchemaRevision = wire.SchemaRevision, TrayHideNoticeAttempted = wire.TrayHideNoticeAttempted, MonitoringEnabled = wire.MonitoringEnabled };
        value = value with { LocalOutput = new LocalOutputPreference(wire.LocalOutput.Mode,
            wire.LocalOutput.EndpointId is null ? null : new EndpointIdentity(wire.LocalOutput.EndpointId)) };
        value = value with { TransmissionEndpoints = wire.TransmissionEndpointIds.Select(id => new EndpointIdentity(id)).ToImmutableArray() };
        value = value with { RecordingInput = wire.RecordingInputId is null ? null : new EndpointIdentity(wire.RecordingInputId) };
        value = value with { OverlayLocal = new OverlayLocalPreferences(
            PreferredMonitor: wire.OverlayLocal.PreferredMonitor is null
                ? null : new PreferredMonitor(wire.OverlayLocal.PreferredMonitor.DevicePath),
            TopmostStrategy: wire.OverlayLocal.TopmostStrategy) };
        value = value with { RestoreGeneration = wire.RestoreGeneration };
        // The file does not store an operating mode, so every decoded intent gets
        // ProfileOperatingMode.Unknown, and Encode drops that field.
        value = value with { RestoreIntent = wire.RestoreIntent is null ? null : new RestorationIntent(
            wire.RestoreIntent.ProfileId, wire.RestoreIntent.ProfileFormatVersion,
            wire.RestoreIntent.ProfileRevision, wire.RestoreIntent.ProfileSha256,
            wire.RestoreIntent.OverlayVisible, ProfileOperatingMode.Unknown) };
        // Validation runs only after the whole object is rebuilt, and its message is raised as
        // JsonException so callers see one exception type for bad content.
        var error = ConfigurationValidation.Error(value);
        if (error is not null) throw new JsonException(error);
        return value;
    }

    public static byte[] Encode(ApplicationSettings s)
    {
        ArgumentNullException.ThrowIfNull(s);
        // Only settings marked revision 2 are written, because the header below is fixed at format
        // 3, revision 2.
        if (s.SettingsSchemaRevision != 2)
            throw new ArgumentException("Schema2 encoding requires explicit schema revision2.", nameof(s));
        var error = ConfigurationValidation.Error(s);
        if (error is not null) throw new ArgumentException(error);
        return JsonSerializer.SerializeToUtf8Bytes(new File3Schema2(
            3, 2, s.Revision,
            s.MasterGain, s.Voice,
            s.Bindings.OrderBy(b => b.Key).Select(b => new Global(b.Key,
                new Key(b.Value.ScanCode, b.Value.Modifiers))).ToArray(),
            s.MonitoringEnabled,
            new Output(s.LocalOutput.Mode, s.LocalOutput.Endpoint?.Value),
            s.TransmissionEndpoints.Select(e => e.Value).ToArray(), s.RecordingInput?.Value,
            new Local(s.OverlayLocal.PreferredMonitor is null
                    ? null : new Monitor(s.OverlayLocal.PreferredMonitor.DevicePath),
                s.OverlayLocal.TopmostStrategy),
            s.RestoreGeneration, s.RestoreIntent is null ? null : new Intent(s.RestoreIntent.ProfileId,
                s.RestoreIntent.ProfileFormatVersion, s.RestoreIntent.ProfileRevision,
                s.RestoreIntent.ProfileSha256, s.RestoreIntent.OverlayVisible),
            s.TrayHideNoticeAttempted), Options);
    }

    /// <summary>
    /// CamelCase naming maps the record parameters to JSON names, unknown properties are rejected,
    /// and required or non-nullable constructor parameters must be present and non-null. The
    /// general string enum converter, with integers disallowed, covers enums without a dedicated
    /// converter.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true,
        RespectRequiredConstructorParameters = true, RespectNullableAnnotations = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        Converters = { new ClosedEnumConverter<TopmostStrategy>(), new ClosedEnumConverter<VoiceInputMode>(),
            new ClosedEnumConverter<GlobalAction>(), new ClosedEnumConverter<LocalOutputMode>(),
            new JsonStringEnumConverter(null, false) } };

    private sealed class ClosedEnumConverter<T> : JsonConverter<T> where T : struct, Enum
    {
        /// <summary>
        /// Only a string token naming a declared member exactly, compared ordinally, is accepted,
        /// so numbers and case variants are rejected and Enum.Parse below cannot fail.
        /// </summary>
        public override T Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o)
        {
            if (r.TokenType != JsonTokenType.String ||
                !Enum.GetNames<T>().Contains(r.GetString(), StringComparer.Ordinal))
                throw new JsonException("A supported exact " + typeof(T).Name + " name is required.");
            return Enum.Parse<T>(r.GetString()!);
        }
        public override void Write(Utf8JsonWriter w, T v, JsonSerializerOptions o) => w.WriteStringValue(v.ToString());
    }
    private sealed record Key(int ScanCode, Modifiers Modifiers);
    private sealed record Global(GlobalAction Action, Key Binding);
    private sealed record Output(LocalOutputMode Mode, string? EndpointId);
    private sealed record Monitor(string DevicePath);
    private sealed record Local(Monitor? PreferredMonitor, TopmostStrategy TopmostStrategy);
    private sealed record Intent(Guid ProfileId, int ProfileFormatVersion, long ProfileRevision,
        string ProfileSha256, bool OverlayVisible);
    /// <summary>
    /// The FormatVersion and SchemaRevision properties are not checked again after deserialization.
    /// Decode relies on the header checks made on the raw bytes.
    /// </summary>
    private sealed record File3Schema2(int FormatVersion, int SchemaRevision, long Revision, float MasterGain,
        VoiceInputMode Voice, Global[] Bindings, bool MonitoringEnabled, Output LocalOutput,
        string[] TransmissionEndpointIds, string? RecordingInputId, Local OverlayLocal,
        long RestoreGeneration, Intent? RestoreIntent, bool TrayHideNoticeAttempted);
}
