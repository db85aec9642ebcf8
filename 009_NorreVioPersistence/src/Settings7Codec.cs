/*
 * Converts application settings to and from a version-7 JSON document by mapping between the
 * domain ApplicationSettings type and private records that mirror the file layout. Decode confirms
 * the version with SettingsCodecs.IdentifyVersion, deserializes strictly, rejects null entries and
 * repeated actions, rebuilds the domain object field by field, and runs ConfigurationValidation
 * before returning. Encode runs the same validation first, then flattens the settings into the
 * records, sorting bindings by action. Both directions share one options instance.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorreVio.Core;
using NorreVio.Core.Domain;
namespace NorreVio.Persistence{
/// <summary>
/// Keys are camelCase, unknown properties fail, and required constructor parameters and nullable
/// annotations are enforced. The five listed enums use the strict converter, and any other enum
/// falls back to string names with integer values disallowed.
/// </summary>
public static class Settings7Codec{static readonly JsonSerializerOptions Options=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,WriteIndented=true,RespectRequiredConstructorParameters=true,RespectNullableAnnotations=true,UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow,Converters={new ClosedEnumConverter<ProfileOperatingMode>(),new ClosedEnumConverter<TopmostStrategy>(),new ClosedEnumConverter<VoiceInputMode>(),new ClosedEnumConverter<GlobalAction>(),new ClosedEnumConverter<LocalOutputMode>(),new JsonStringEnumConverter(null,false)}};
sealed class ClosedEnumConverter<T> : JsonConverter<T> where T : struct,Enum{
/// <summary>
/// Only a JSON string that exactly matches a declared member name is accepted, with case-sensitive
/// ordinal comparison. A number, a name in different casing, or comma-joined flag names all throw
/// before Enum.Parse runs.
/// </summary>
public override T Read(ref Utf8JsonReader reader,Type type,JsonSerializerOptions options){if(reader.TokenType!=JsonTokenType.String||!Enum.GetNames<T>().Contains(reader.GetString(),StringComparer.Ordinal))throw new JsonException("A supported exact "+typeof(T).Name+" name is required.");return Enum.Parse<T>(reader.GetString()!);}
public override void Write(Utf8JsonWriter writer,T value,JsonSerializerOptions options)=>writer.WriteStringValue(value.ToString());
}
sealed record Key(int ScanCode,Modifiers Modifiers);sealed record Global(GlobalAction Action,Key Binding);
sealed record Output(LocalOutputMode Mode,string? EndpointId);sealed record Monitor(string DevicePath);sealed record Local(Monitor? PreferredMonitor,TopmostStrategy TopmostStrategy);
sealed record Intent(Guid ProfileId,int ProfileFormatVersion,long ProfileRevision,string ProfileSha256,bool OverlayVisible,ProfileOperatingMode OperatingMode);
/// <summary>
/// The constructor parameter order here fixes both the JSON property order and the argument order
/// Encode must pass. Bindings is an array rather than a map, so duplicate actions can appear in a
/// file and are checked after reading.
/// </summary>
sealed record File7(int FormatVersion,int SchemaRevision,long Revision,float MasterGain,VoiceInputMode Voice,Global[] Bindings,bool MonitoringEnabled,Output LocalOutput,string[] TransmissionEndpointIds,string? RecordingInputId,Local OverlayLocal,long RestoreGeneration,Intent? RestoreIntent,bool TrayHideNoticeAttempted,Guid? LastActiveProfileId,bool KeepRunningInTray,bool StartWithWindows,string? LanguagePreference,bool PreventCommandKeyDelivery);
/// <summary>
/// Besides the version check, SchemaRevision is checked again on the deserialized record.
/// </summary>
public static ApplicationSettings Decode(byte[] bytes){if(SettingsCodecs.IdentifyVersion(bytes,true)!=7)throw new NotSupportedException("Settings7 codec requires formatVersion7/schemaRevision7.");var f=JsonSerializer.Deserialize<File7>(bytes.AsSpan(),Options)??throw new JsonException("Null Settings7.");if(f.SchemaRevision!=7)throw new JsonException("Settings7 requires schemaRevision7.");
// For example, two entries with Action set to the same value give a Distinct count of 1 against a
// Length of 2, and decoding throws. Doing this before ToImmutableDictionary keeps the failure a
// JsonException rather than the ArgumentException that duplicate keys would raise.
if(f.Bindings.Any(b=>b is null||b.Binding is null)||f.Bindings.Select(b=>b.Action).Distinct().Count()!=f.Bindings.Length||f.TransmissionEndpointIds.Any(id=>id==null))throw new JsonException("Null entry or duplicate global binding.");
// The constructor takes revision, gain, voice and bindings, and the remaining scalar settings are
// set through initializers.
var s=new ApplicationSettings(f.Revision,f.MasterGain,f.Voice,f.Bindings.ToImmutableDictionary(b=>b.Action,b=>new Binding(b.Binding.ScanCode,b.Binding.Modifiers))){SettingsSchemaRevision=f.SchemaRevision,TrayHideNoticeAttempted=f.TrayHideNoticeAttempted,LastActiveProfileId=f.LastActiveProfileId,KeepRunningInTray=f.KeepRunningInTray,StartWithWindows=f.StartWithWindows,LanguagePreference=f.LanguagePreference,PreventCommandKeyDelivery=f.PreventCommandKeyDelivery,MonitoringEnabled=f.MonitoringEnabled};
// A null endpoint string stays null instead of becoming an EndpointIdentity.
s=s with { LocalOutput = new(f.LocalOutput.Mode,f.LocalOutput.EndpointId is null?null:new EndpointIdentity(f.LocalOutput.EndpointId)) };s=s with { TransmissionEndpoints = System.Collections.Immutable.ImmutableArray.ToImmutableArray(f.TransmissionEndpointIds.Select(id=>new EndpointIdentity(id))) };
s=s with { RecordingInput = f.RecordingInputId is null?null:new EndpointIdentity(f.RecordingInputId) };
s=s with { OverlayLocal = new(f.OverlayLocal.PreferredMonitor is null?null:new PreferredMonitor(f.OverlayLocal.PreferredMonitor.DevicePath),f.OverlayLocal.TopmostStrategy) };
s=s with { RestoreGeneration = f.RestoreGeneration };s=s with { RestoreIntent = f.RestoreIntent is null?null:new RestorationIntent(f.RestoreIntent.ProfileId,f.RestoreIntent.ProfileFormatVersion,f.RestoreIntent.ProfileRevision,f.RestoreIntent.ProfileSha256,f.RestoreIntent.OverlayVisible,f.RestoreIntent.OperatingMode) };
// A validation message is rethrown as JsonException, so callers see one exception type for any
// unusable file.
var err=ConfigurationValidation.Error(s);if(err!=null)throw new JsonException(err);return s;}
/// <summary>
/// Settings at any other schema revision are refused rather than converted. Ordering bindings by
/// action makes the written array order stable across saves.
/// </summary>
public static byte[] Encode(ApplicationSettings s){ArgumentNullException.ThrowIfNull(s);if(s.SettingsSchemaRevision!=7)throw new ArgumentException("Settings7 encoding requires explicit schema revision7.",nameof(s));var err=ConfigurationValidation.Error(s);if(err!=null)throw new ArgumentException(err);int f=7,sc=7;long r=s.Revision;float m=s.MasterGain;VoiceInputMode v=s.Voice;var bindings=s.Bindings.OrderBy(b=>b.Key).Select(b=>new Global(b.Key,new Key(b.Value.ScanCode,b.Value.Modifiers))).ToArray();bool mon=s.MonitoringEnabled;var output=new Output(s.LocalOutput.Mode,s.LocalOutput.Endpoint?.Value);
var eps=s.TransmissionEndpoints.Select(e=>e.Value).ToArray();var rec=s.RecordingInput?.Value;var monitor=s.OverlayLocal.PreferredMonitor;
var local=new Local(monitor is null?null:new Monitor(monitor.DevicePath),s.OverlayLocal.TopmostStrategy);var crc=s.RestoreGeneration;var intent=s.RestoreIntent is null?null:new Intent(s.RestoreIntent.ProfileId,s.RestoreIntent.ProfileFormatVersion,s.RestoreIntent.ProfileRevision,s.RestoreIntent.ProfileSha256,s.RestoreIntent.OverlayVisible,s.RestoreIntent.OperatingMode);var trayNotice=s.TrayHideNoticeAttempted;var lastProfile=s.LastActiveProfileId;var keepTray=s.KeepRunningInTray;var startOnUser=s.StartWithWindows;var languagePreference=s.LanguagePreference;var preventKey=s.PreventCommandKeyDelivery;
// The arguments follow File7's parameter order, and crc carries RestoreGeneration.
return JsonSerializer.SerializeToUtf8Bytes(new File7(f,sc,r,m,v,bindings,mon,output,eps,rec,local,crc,intent,trayNotice,lastProfile,keepTray,startOnUser,languagePreference,preventKey),Options);}}
}
