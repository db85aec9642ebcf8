/*
 * Converts application settings to and from a strict JSON layout for schema revision 6. Decode
 * checks the version on the raw bytes and deserializes into the private File6 records. It then
 * rejects null entries and duplicate actions, rebuilds ApplicationSettings step by step and runs
 * ConfigurationValidation on the result. Encode validates first, then maps the settings back into
 * File6 and serializes them. Both directions share Options, which rejects unknown members, missing
 * constructor parameters and inexact enum names.
 */
using NorreVio.Core;
using NorreVio.Core.Domain;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace NorreVio.Persistence;
/// <summary> Exact schemaRevision6 settings codec. </summary>
public static class Settings6Codec
{
    public static ApplicationSettings Decode(byte[] bytes)
    {
        // The version probe runs before any typed deserialization, and a mismatch raises
        // NotSupportedException rather than the JsonException used for bad content.
        if (SettingsCodecs.IdentifyVersion(bytes, true) != 6) throw new NotSupportedException("Settings6 codec requires formatVersion6/schemaRevision6.");
        var f = JsonSerializer.Deserialize<File6>(bytes, Options) ?? throw new JsonException("Null Settings6.");
        // FormatVersion is not rechecked here; only the deserialized SchemaRevision must equal 6.
        if (f.SchemaRevision != 6) throw new JsonException("Settings6 requires schemaRevision6.");
        // The null checks come first, so short-circuiting keeps b.Action from being read on a null
        // entry. For duplicates, two entries with the same Action give Length 2 against a distinct
        // count of 1 and fail here, before ToImmutableDictionary would throw a different
        // exception.
        if (
            f.Bindings.Any(b => b is null || b.Binding is null) ||
            f.Bindings.Length != f.Bindings.Select(b => b.Action).Distinct().Count() ||
            f.TransmissionEndpointIds.Any(id => id is null))
            throw new JsonException("Null entry or duplicate global binding.");
        // Each binding entry becomes a dictionary item keyed by its action, so Encode can read
        // them back in key order.
        var s = new ApplicationSettings(f.Revision, f.MasterGain, f.Voice, f.Bindings.ToImmutableDictionary(b => b.Action, b => new Binding(b.Binding.ScanCode, b.Binding.Modifiers)))
        {
            SettingsSchemaRevision = f.SchemaRevision,
            TrayHideNoticeAttempted = f.TrayHideNoticeAttempted,
            LastActiveProfileId = f.LastActiveProfileId,
            KeepRunningInTray = f.KeepRunningInTray,
            StartWithWindows = f.StartWithWindows,
            LanguagePreference = f.LanguagePreference,
            MonitoringEnabled = f.MonitoringEnabled
        };
        // A missing endpoint id leaves Endpoint null instead of wrapping a null value.
        s = s with { LocalOutput = new(f.LocalOutput.Mode, f.LocalOutput.EndpointId is { } output ? new(output) : null) };
        s = s with { TransmissionEndpoints = [.. f.TransmissionEndpointIds.Select(id => new EndpointIdentity(id))] };
        s = s with { RecordingInput = f.RecordingInputId is { } recording ? new(recording) : null };
        s = s with { OverlayLocal = new(f.OverlayLocal.PreferredMonitor is { } m ? new PreferredMonitor(m.DevicePath) : null, f.OverlayLocal.TopmostStrategy) };
        s = s with { RestoreGeneration = f.RestoreGeneration };
        s = s with { RestoreIntent = f.RestoreIntent is { } i ? new(i.ProfileId, i.ProfileFormatVersion, i.ProfileRevision, i.ProfileSha256, i.OverlayVisible, i.OperatingMode) : null };
        // Validation failures on the assembled settings are raised as JsonException, so callers
        // see one exception type for every rejected file.
        return ConfigurationValidation.Error(s) is { } error ? throw new JsonException(error) : s;
    }
    public static byte[] Encode(ApplicationSettings s)
    {
        ArgumentNullException.ThrowIfNull(s);
        // No upgrade is attempted; the settings object must already carry revision 6.
        if (s.SettingsSchemaRevision != 6) throw new ArgumentException("Settings6 encoding requires explicit schema revision6.", nameof(s));
        if (ConfigurationValidation.Error(s) is { } error) throw new ArgumentException(error);
        // Both version fields are written as 6. Bindings are sorted by action, so the output does
        // not depend on dictionary order.
        return JsonSerializer.SerializeToUtf8Bytes(new File6(6, 6, s.Revision, s.MasterGain, s.Voice,
            [.. s.Bindings.OrderBy(b => b.Key).Select(b => new Global(b.Key, new(b.Value.ScanCode, b.Value.Modifiers)))],
            s.MonitoringEnabled, new(s.LocalOutput.Mode, s.LocalOutput.Endpoint?.Value),[.. s.TransmissionEndpoints.Select(e => e.Value)], s.RecordingInput?.Value, new(s.OverlayLocal.PreferredMonitor is { } m ? new(m.DevicePath) : null, s.OverlayLocal.TopmostStrategy),
            s.RestoreGeneration, s.RestoreIntent is { } i ? new(i.ProfileId, i.ProfileFormatVersion, i.ProfileRevision, i.ProfileSha256, i.OverlayVisible, i.OperatingMode) : null, s.TrayHideNoticeAttempted, s.LastActiveProfileId, s.KeepRunningInTray, s.StartWithWindows, s.LanguagePreference), Options);
    }
    /// <summary>
    /// Camel-case names match File6's positional properties. Disallowed unmapped members make
    /// unknown JSON properties fail, and required constructor parameters make omitted ones fail.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        Converters = { new ClosedEnumConverter<ProfileOperatingMode>(), new ClosedEnumConverter<TopmostStrategy>(), new ClosedEnumConverter<VoiceInputMode>(), new ClosedEnumConverter<GlobalAction>(), new ClosedEnumConverter<LocalOutputMode>(), new JsonStringEnumConverter(null, false) }
    };
    /// <summary>
    /// Read accepts only a string token equal to a declared name under ordinal comparison. A
    /// number, or a name differing only in case, throws. Write emits the value's ToString.
    /// </summary>
    private sealed class ClosedEnumConverter<T> : JsonConverter<T> where T : struct, Enum { public override T Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) => reader.TokenType == JsonTokenType.String && Enum.GetNames<T>().Contains(reader.GetString(), StringComparer.Ordinal) ? Enum.Parse<T>(reader.GetString()!) : throw new JsonException("A supported exact " + typeof(T).Name + " name is required."); public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) => writer.WriteStringValue(value.ToString()); }
    private sealed record Key(int ScanCode, Modifiers Modifiers);private sealed record Global(GlobalAction Action, Key Binding);private sealed record Output(LocalOutputMode Mode, string? EndpointId);
    private sealed record Monitor(string DevicePath);private sealed record Local(Monitor? PreferredMonitor, TopmostStrategy TopmostStrategy);
    private sealed record Intent(Guid ProfileId, int ProfileFormatVersion, long ProfileRevision, string ProfileSha256, bool OverlayVisible, ProfileOperatingMode OperatingMode);
    /// <summary>
    /// Property order here sets the order in which fields are written, and every parameter must be
    /// present when reading.
    /// </summary>
    private sealed record File6(int FormatVersion, int SchemaRevision, long Revision, float MasterGain, VoiceInputMode Voice, Global[] Bindings, bool MonitoringEnabled, Output LocalOutput, string[] TransmissionEndpointIds, string? RecordingInputId, Local OverlayLocal, long RestoreGeneration, Intent? RestoreIntent, bool TrayHideNoticeAttempted, Guid? LastActiveProfileId, bool KeepRunningInTray, bool StartWithWindows, string? LanguagePreference);
}
