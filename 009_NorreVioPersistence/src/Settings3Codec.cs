/*
 * Converts application settings to and from the schema-3 JSON layout and rejects input that does
 * not identify as version 3. Decoding reads into private record shapes under strict serializer
 * options and checks the collection entries those options cannot. It then maps the records into an
 * ApplicationSettings and runs the shared configuration validation. Encoding refuses settings with
 * fields schema 3 cannot hold, validates them, and maps back to the same records.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorreVio.Core;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

/// <summary>Historical schema-3 settings codec.</summary>
public static class Settings3Codec
{
    /// <summary>
    /// Deserialization fails on unknown properties, missing required constructor parameters and
    /// nulls in non-nullable members. The four closed converters come before the general string
    /// enum converter, so they handle those enums. The general converter handles any other enum and
    /// rejects integer values.
    /// </summary>
    static readonly JsonSerializerOptions Options=new()
    {
        PropertyNamingPolicy=JsonNamingPolicy.CamelCase,
        WriteIndented=true,
        RespectRequiredConstructorParameters=true,
        RespectNullableAnnotations=true,
        UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow,
        Converters={new ClosedEnumConverter<TopmostStrategy>(),new ClosedEnumConverter<VoiceInputMode>(),new ClosedEnumConverter<GlobalAction>(),new ClosedEnumConverter<LocalOutputMode>(),new JsonStringEnumConverter(null,false)}
    };
    sealed class ClosedEnumConverter<T>:JsonConverter<T>where T:struct,Enum
    {
        public override T Read(ref Utf8JsonReader reader,Type type,JsonSerializerOptions options)
        {
            // Only an exact, case-sensitive declared name passes, so a number, a name differing
            // only in case, or a comma-joined combination all throw.
            if(reader.TokenType!=JsonTokenType.String||!Enum.GetNames<T>().Contains(reader.GetString(),StringComparer.Ordinal))throw new JsonException("A supported exact "+typeof(T).Name+" name is required.");
            return Enum.Parse<T>(reader.GetString()!);
        }
        public override void Write(Utf8JsonWriter writer,T value,JsonSerializerOptions options)=>writer.WriteStringValue(value.ToString());
    }

    /// <summary>
    /// The camelCase names of these properties are the JSON keys, and a non-nullable reference
    /// parameter makes its key mandatory and non-null.
    /// </summary>
    sealed record Key(int ScanCode,Modifiers Modifiers);
    sealed record Global(GlobalAction Action,Key Binding);
    sealed record Output(LocalOutputMode Mode,string? EndpointId);
    sealed record Monitor(string DevicePath);
    sealed record Local(Monitor? PreferredMonitor,TopmostStrategy TopmostStrategy);
    sealed record Intent(Guid ProfileId,int ProfileFormatVersion,long ProfileRevision,string ProfileSha256,bool OverlayVisible);
    sealed record File3(int FormatVersion,long Revision,float MasterGain,VoiceInputMode Voice,Global[] Bindings,bool MonitoringEnabled,Output LocalOutput,string[] TransmissionEndpointIds,string? RecordingInputId,Local OverlayLocal,long RestoreGeneration,Intent? RestoreIntent);

    /// <summary>Decodes exactly schema version 3 and validates populated values structurally.</summary>
    public static ApplicationSettings Decode(byte[] bytes)
    {
        if(SettingsCodecs.Identify(bytes)!=3)throw new NotSupportedException("Explicit Settings3 codec requires version3.");
        var f=JsonSerializer.Deserialize<File3>(bytes,Options)??throw new JsonException("Null Settings3.");
        // Nullable annotations are not enforced on array elements, so null entries are checked
        // here. Two bindings with the same action give a distinct count of 1 against a length of 2
        // and are rejected before the dictionary is built.
        if(f.Bindings.Any(b=>b==null||b.Binding==null)||f.Bindings.Select(b=>b.Action).Distinct().Count()!=f.Bindings.Length||f.TransmissionEndpointIds.Any(id=>id==null))throw new JsonException("Null entry or duplicate global binding.");
        var settings=new ApplicationSettings(f.Revision,f.MasterGain,f.Voice,f.Bindings.ToImmutableDictionary(b=>b.Action,b=>new Binding(b.Binding.ScanCode,b.Binding.Modifiers))){MonitoringEnabled=f.MonitoringEnabled};
        settings=settings with { LocalOutput = new LocalOutputPreference(f.LocalOutput.Mode,f.LocalOutput.EndpointId==null?null:new EndpointIdentity(f.LocalOutput.EndpointId)) };
        settings=settings with { TransmissionEndpoints = f.TransmissionEndpointIds.Select(id=>new EndpointIdentity(id)).ToImmutableArray() };
        settings=settings with { RecordingInput = f.RecordingInputId==null?null:new EndpointIdentity(f.RecordingInputId) };
        settings=settings with { OverlayLocal = new OverlayLocalPreferences(f.OverlayLocal.PreferredMonitor is Monitor m?new PreferredMonitor(m.DevicePath):null,f.OverlayLocal.TopmostStrategy) };
        settings=settings with { RestoreGeneration = f.RestoreGeneration };
        // Schema 3 stores no operating mode, so a restored intent gets
        // ProfileOperatingMode.Unknown.
        settings=settings with { RestoreIntent = f.RestoreIntent is Intent i?new RestorationIntent(i.ProfileId,i.ProfileFormatVersion,i.ProfileRevision,i.ProfileSha256,i.OverlayVisible,ProfileOperatingMode.Unknown):null };
        // Validation runs on the fully assembled settings and reports through JsonException, the
        // same type as malformed JSON.
        var error=ConfigurationValidation.Error(settings);if(error!=null)throw new JsonException(error);
        return settings;
    }

    /// <summary>Explicit historical schema-3 writer.</summary>
    public static byte[] Encode(ApplicationSettings s)
    {
        ArgumentNullException.ThrowIfNull(s);
        // This layout has no place for a schema revision other than 1 or a recorded tray notice
        // attempt, so such settings are refused.
        if(s.SettingsSchemaRevision!=1||s.TrayHideNoticeAttempted)
            throw new ArgumentException("Historical Settings3 encoding cannot discard schema2 fields.",nameof(s));
        string? error=ConfigurationValidation.Error(s);if(error!=null)throw new ArgumentException(error);
        // The version is written as 3 and bindings are ordered by action, so equal settings give
        // identical bytes. The operating mode of the restore intent is not written.
        return JsonSerializer.SerializeToUtf8Bytes(new File3(3,s.Revision,s.MasterGain,s.Voice,s.Bindings.OrderBy(b=>b.Key).Select(b=>new Global(b.Key,new Key(b.Value.ScanCode,b.Value.Modifiers))).ToArray(),s.MonitoringEnabled,new Output(s.LocalOutput.Mode,s.LocalOutput.Endpoint?.Value),s.TransmissionEndpoints.Select(e=>e.Value).ToArray(),s.RecordingInput?.Value,new Local(s.OverlayLocal.PreferredMonitor is PreferredMonitor m?new Monitor(m.DevicePath):null,s.OverlayLocal.TopmostStrategy),s.RestoreGeneration,s.RestoreIntent is RestorationIntent i?new Intent(i.ProfileId,i.ProfileFormatVersion,i.ProfileRevision,i.ProfileSha256,i.OverlayVisible):null),Options);
    }
}
