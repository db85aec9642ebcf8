/*
 * Converts application settings to and from one fixed JSON layout: format version 3 with schema
 * revision 3. Decode checks the version on the raw bytes, then deserializes strictly into private
 * mirror records. It rejects null entries and duplicate actions, rebuilds the domain settings and
 * validates them. Encode needs revision 3 and valid settings, projects them into the same records
 * with bindings sorted by action, and serializes. Both directions share one options instance, so
 * property casing and enum spellings match.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorreVio.Core;
using NorreVio.Core.Domain;
namespace NorreVio.Persistence
{
    
/// <summary>Exact immutable Settings3 schema3 codec.</summary>
public static class Settings3Schema3Codec
{
/// <summary>
/// Read accepts only a JSON string that ordinally matches a declared member name, so numbers and
/// other casings are rejected before Enum.Parse runs.
/// </summary>
private sealed class ClosedEnumConverter<T> : JsonConverter<T> where T:struct,Enum { public override T Read(ref Utf8JsonReader reader,Type type,JsonSerializerOptions options){ if(reader.TokenType!=JsonTokenType.String || !Enum.GetNames<T>().Contains(reader.GetString(),StringComparer.Ordinal)) throw new JsonException("A supported exact "+typeof(T).Name+" name is required."); return Enum.Parse<T>(reader.GetString()!); } public override void Write(Utf8JsonWriter writer,T value,JsonSerializerOptions options)=>writer.WriteStringValue(value.ToString()); }
/// <summary>
/// A missing constructor property, a null for a non-nullable member, or an unknown property each
/// throws during deserialization. The four closed enums use the strict converter. Any other enum,
/// such as Modifiers, uses the string converter with integer values turned off.
/// </summary>
private static readonly JsonSerializerOptions Options=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,WriteIndented=true,RespectRequiredConstructorParameters=true,RespectNullableAnnotations=true,UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,Converters={new ClosedEnumConverter<TopmostStrategy>(),new ClosedEnumConverter<VoiceInputMode>(),new ClosedEnumConverter<GlobalAction>(),new ClosedEnumConverter<LocalOutputMode>(),new JsonStringEnumConverter(null,false)}};

/// <summary>
/// These records fix the JSON shape: each positional parameter becomes a camelCase property, so
/// ScanCode is stored as "scanCode". Renaming a parameter changes the file format.
/// </summary>
private sealed record Key(int ScanCode,Modifiers Modifiers);
private sealed record Global(GlobalAction Action,Key Binding);
private sealed record Output(LocalOutputMode Mode,string? EndpointId);
private sealed record Monitor(string DevicePath); private sealed record Local(Monitor? PreferredMonitor,TopmostStrategy TopmostStrategy);
private sealed record Intent(Guid ProfileId,int ProfileFormatVersion,long ProfileRevision,string ProfileSha256,bool OverlayVisible);
[SuppressMessage("Design","CA1054:URI-like parameters should not be strings",Justification="Schema3 stores lossless exact string endpoint/device key paths.")]
private sealed record File3Schema3(int FormatVersion,int SchemaRevision,long Revision,float MasterGain,VoiceInputMode Voice,Global[] Bindings,bool MonitoringEnabled,Output LocalOutput,string[] TransmissionEndpointIds,string? RecordingInputId,Local OverlayLocal,long RestoreGeneration,Intent? RestoreIntent,bool TrayHideNoticeAttempted);

/// <summary>Decodes fully after checking that the bytes are Settings3 schemaRevision3.</summary>
public static ApplicationSettings Decode(byte[] bytes)
{
 // Files of another version fail here with NotSupportedException before any JSON parsing.
 if(SettingsCodecs.Identify(bytes)!=3 || SettingsCodecs.IdentifyCurrentSchemaRevision(bytes)!=3) throw new NotSupportedException("Explicit schema3 codec requires Settings3 schemaRevision3.");
 // A document that is the literal null deserializes to null, hence the explicit throw.
 File3Schema3 f=JsonSerializer.Deserialize<File3Schema3>(bytes,Options)??throw new JsonException("Null Settings3 schema3.");
 // The nullable checks do not cover array elements, so null elements are checked here. Two entries
 // for one action give a distinct count of 1 against a length of 2 and are rejected here, before
 // ToImmutableDictionary meets the duplicate key.
 if(f.Bindings.Any(b=>b==null||b.Binding==null)||f.Bindings.Select(b=>b.Action).Distinct().Count()!=f.Bindings.Length||f.TransmissionEndpointIds.Any(id=>id==null)) throw new JsonException("Null entry or duplicate global binding.");
 // The file stores no operating mode, so the restoration intent always gets
 // ProfileOperatingMode.Unknown. Encode drops the mode, so it does not survive a round trip.
 var s=new ApplicationSettings(f.Revision,f.MasterGain,f.Voice,f.Bindings.ToImmutableDictionary(b=>b.Action,b=>new Binding(b.Binding.ScanCode,b.Binding.Modifiers))){SettingsSchemaRevision=f.SchemaRevision,TrayHideNoticeAttempted=f.TrayHideNoticeAttempted,MonitoringEnabled=f.MonitoringEnabled};s=s with { LocalOutput = new LocalOutputPreference(f.LocalOutput.Mode,f.LocalOutput.EndpointId is null?null:new EndpointIdentity(f.LocalOutput.EndpointId)) };s=s with { TransmissionEndpoints = [..f.TransmissionEndpointIds.Select(id=>new EndpointIdentity(id))] };s=s with { RecordingInput = f.RecordingInputId is null?null:new EndpointIdentity(f.RecordingInputId) };s=s with { OverlayLocal = new OverlayLocalPreferences(f.OverlayLocal.PreferredMonitor is null?null:new PreferredMonitor(f.OverlayLocal.PreferredMonitor.DevicePath),f.OverlayLocal.TopmostStrategy) };s=s with { RestoreGeneration = f.RestoreGeneration };s=s with { RestoreIntent = f.RestoreIntent is null?null:new RestorationIntent(f.RestoreIntent.ProfileId,f.RestoreIntent.ProfileFormatVersion,f.RestoreIntent.ProfileRevision,f.RestoreIntent.ProfileSha256,f.RestoreIntent.OverlayVisible,ProfileOperatingMode.Unknown) };
 // Validation runs on the fully built settings, and failures surface as JsonException like the
 // other content errors.
 string? e=ConfigurationValidation.Error(s);if(e is not null)throw new JsonException(e);return s;
}
/// <summary>Encodes only the exact schema3 surface.</summary>
public static byte[] Encode(ApplicationSettings s)
{
 ArgumentNullException.ThrowIfNull(s);if(s.SettingsSchemaRevision!=3)throw new ArgumentException("Schema3 encoding requires explicit schema revision3.",nameof(s));
 // Settings that fail validation are never written.
 if(ConfigurationValidation.Error(s)is{} e)throw new ArgumentException(e);
  // The format version and schema revision are written as 3, so Decode's identification accepts
  // the output. Ordering bindings by action gives the same bytes whatever the dictionary's
  // iteration order.
  return JsonSerializer.SerializeToUtf8Bytes(new File3Schema3(3,3,s.Revision,s.MasterGain,s.Voice,[..s.Bindings.OrderBy(b=>b.Key).Select(b=>new Global(b.Key,new Key(b.Value.ScanCode,b.Value.Modifiers)))],s.MonitoringEnabled,new Output(s.LocalOutput.Mode,s.LocalOutput.Endpoint?.Value),[..s.TransmissionEndpoints.Select(e=>e.Value)],s.RecordingInput?.Value,new Local(s.OverlayLocal.PreferredMonitor is null?null:new Monitor(s.OverlayLocal.PreferredMonitor.DevicePath),s.OverlayLocal.TopmostStrategy),s.RestoreGeneration,s.RestoreIntent is null?null:new Intent(s.RestoreIntent.ProfileId,s.RestoreIntent.ProfileFormatVersion,s.RestoreIntent.ProfileRevision,s.RestoreIntent.ProfileSha256,s.RestoreIntent.OverlayVisible),s.TrayHideNoticeAttempted),Options);
}
}
}
