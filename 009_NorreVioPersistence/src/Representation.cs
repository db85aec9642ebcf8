/*
 * Converts profile documents and application settings to and from a versioned JSON layout, using
 * private records that mirror the stored shape. The Encode overloads copy domain objects into
 * those records and serialize them with shared options that reject unknown members and integer
 * enum values. Profile and Settings deserialize the records, add null and duplicate checks, and
 * rebuild the domain objects. VersionStatus is a separate preflight that walks the raw JSON for
 * duplicate property names and sorts the formatVersion value into loaded, unsupported or invalid.
 */
using NorreVio.Core;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorreVio.Persistence;

internal static class Representation
{
    internal const int ProfileVersion = 5;
    internal const int SettingsVersion = 2;
    /// <summary>
    /// Shared by every read and write. Camel-case naming turns record parameters such as
    /// FormatVersion into properties such as formatVersion. Unknown properties fail
    /// deserialization, and passing false to the string enum converter makes numeric enum values
    /// fail.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        Converters = { new GlobalActionConverter(), new JsonStringEnumConverter(null, false) }
    };

    /// <summary>
    /// Listed before the general enum converter, so it handles GlobalAction values in place of that
    /// converter.
    /// </summary>
    private sealed class GlobalActionConverter : JsonConverter<GlobalAction>
    {
        /// <summary>
        /// Requires a string token that exactly matches a declared name under ordinal comparison.
        /// That check runs before Enum.Parse, which would otherwise also take numeric strings.
        /// </summary>
        public override GlobalAction Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.String || !Enum.GetNames<GlobalAction>().Contains(reader.GetString(), StringComparer.Ordinal))
                throw new JsonException("A supported exact GlobalAction name is required.");
            return Enum.Parse<GlobalAction>(reader.GetString()!);
        }

        public override void Write(Utf8JsonWriter writer, GlobalAction value, JsonSerializerOptions options)
        {
            // An undefined value such as a cast integer would make ToString return digits, so it
            // is refused before anything is written.
            if (!Enum.IsDefined(value)) throw new JsonException("Unsupported GlobalAction.");
            writer.WriteStringValue(value.ToString());
        }
    }

    /// <summary>
    /// Both mappings keep null as null, so an unbound key round-trips as an absent binding.
    /// </summary>
    private static Key? KeyOf(Binding? key) => key is null ? null : new(key.ScanCode, key.Modifiers);
    private static Binding? BindingOf(Key? key) => key is null ? null : new(key.ScanCode, key.Modifiers);

    /// <summary>
    /// Builds the storage record for a slot. A variant whose asset has no managed AssetId throws
    /// ArgumentException, which is not a JsonException, so Encode stops before any bytes exist.
    /// </summary>
    private static Slot SlotOf(SlotDocument slot)
    {
        return new(slot.Id, slot.Label, slot.Mode, new(slot.Defaults.Gain), [.. slot.Variants.Select(v =>
            new Variant(v.Id, v.Label, new(v.Asset.AssetId ?? throw new ArgumentException("Managed AssetId required."), v.Asset.Path, v.Asset.Revision), new(v.Settings.Gain)))]);
    }

    /// <summary>
    /// The reverse of SlotOf. Every asset is stamped with the profile being loaded as its owner.
    /// </summary>
    private static SlotDocument DocumentOf(Slot slot, Guid owner)
    {
        return new(slot.Id, slot.Label, slot.SelectionMode, new(slot.Defaults.Gain),
            [.. slot.Variants.Select(v => new VariantDocument(v.Id, v.Label, AssetOf(v.Asset, owner), new(v.Settings.Gain)))]);
    }

    private static AssetReference AssetOf(Asset asset, Guid owner)
    {
        // The path must be exactly "audio/", the AssetId as 32 hex digits without hyphens, then
        // ".wav". The revision must be at least 1, and an empty AssetId fails. Any mismatch fails
        // the load.
        if (asset.AssetId == Guid.Empty || asset.Path != $"audio/{asset.AssetId:N}.wav" || asset.Revision <= 0)
            throw new JsonException("Profile5 requires an exact managed AssetId/path/positive revision.");
        return new AssetReference(asset.Path, asset.Revision) { OwnerProfileId = owner, AssetId = asset.AssetId };
    }

    /// <summary>
    /// Catches null nested members so that DocumentOf never dereferences them.
    /// </summary>
    private static bool InvalidSlot(Slot? slot) => slot is null || slot.Defaults is null || slot.Variants is null || slot.Variants.Any(v => v is null || v.Asset is null || v.Settings is null);

    internal static byte[] Encode(ProfileDocument p)
    {
        // A variant whose asset reports a managed format other than Wav blocks the write. Assets
        // with no managed format pass this check.
        if (SlotOwnership.EnumerateSlots(p).SelectMany(s => s.Item2.Variants).Any(v => v.Asset.GetManagedFormat() is { } format && format != ManagedAudioFormat.Wav))
            throw new ArgumentException("The historical Profile5 representation cannot store compressed audio.");

        // Position bindings are sorted by index, so equal profiles serialize to identical bytes
        // whatever the dictionary order. The profile's Policy is stored as playbackPolicy.
        var file = new ProfileFile(ProfileVersion, p.Id, p.Revision, p.Name,
            new(p.Processing.PitchSemitones, p.Processing.Speed),
            [.. p.Pages.Select(page => new Page(page.Id, page.Name, [.. page.Slots.Select(SlotOf)]))],
            [.. p.IndependentSlots.Select(member => new IndependentSlot(SlotOf(member.Slot), KeyOf(member.DirectBinding)))],
            [.. p.PositionBindings.OrderBy(b => b.Key).Select(b => new Position(b.Key, KeyOf(b.Value)))],
            KeyOf(p.NextPageBinding), p.Policy);
        return JsonSerializer.SerializeToUtf8Bytes(file, Options);
    }

    internal static byte[] Encode(ApplicationSettings s)
    {
        // Global bindings are sorted by action for the same stable output. Endpoint identities are
        // stored as their raw string values.
        var file = new SettingsFile(SettingsVersion, s.Revision, s.MasterGain, s.Voice,
            [.. s.Bindings.OrderBy(b => b.Key).Select(b => new Global(b.Key, KeyOf(b.Value)!))],
            s.MonitoringEnabled, new(s.LocalOutput.Mode, s.LocalOutput.Endpoint?.Value),
            [.. s.TransmissionEndpoints.Select(e => e.Value)], s.RecordingInput?.Value);
        return JsonSerializer.SerializeToUtf8Bytes(file, Options);
    }

    /// <summary>
    /// A missing, non-integer or below-1 formatVersion gives Invalid. For example, with supported 5
    /// and predecessor 4, a stored value of 3 gives UnsupportedVersion. Malformed JSON or a
    /// duplicate property throws instead of returning a status.
    /// </summary>
    internal static LoadStatus VersionStatus(byte[] bytes, int supportedVersion, int? predecessorVersion = null, int? secondPredecessorVersion = null)
    {
        using var document = JsonDocument.Parse(bytes);
        CheckObject(document.RootElement);
        // A null predecessor never equals an int, so omitted predecessors accept nothing extra.
        if (!document.RootElement.TryGetProperty("formatVersion", out var property) || !property.TryGetInt32(out int found) || found < 1) return LoadStatus.Invalid;
        return found == supportedVersion || found == predecessorVersion || found == secondPredecessorVersion ? LoadStatus.Loaded : LoadStatus.UnsupportedVersion;
    }

    /// <summary>
    /// Recurses through objects and arrays so that a repeated property name at any depth throws.
    /// </summary>
    private static void CheckObject(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            HashSet<string> names = new(StringComparer.Ordinal);
            foreach (var p in value.EnumerateObject())
            {
                if (!names.Add(p.Name)) throw new JsonException("Duplicate JSON property: " + p.Name);
                CheckObject(p.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var item in value.EnumerateArray()) CheckObject(item);
    }

    /// <summary>
    /// Does no version check of its own. Positions are checked for distinct indexes here, so a
    /// duplicate raises JsonException before ToImmutableDictionary can throw on the repeated key.
    /// </summary>
    internal static ProfileDocument Profile(byte[] bytes)
    {
        var p = JsonSerializer.Deserialize<ProfileFile>(bytes, Options) ?? throw new JsonException("Null Profile.");
        if (p.Processing is null || p.Pages is null || p.IndependentSlots is null || p.PositionBindings is null ||
            p.Pages.Any(page => page is null || page.Slots is null || page.Slots.Any(InvalidSlot)) ||
            p.IndependentSlots.Any(member => member is null || InvalidSlot(member.Slot)) ||
            p.PositionBindings.Any(b => b is null) || p.PositionBindings.Select(b => b.PositionIndex).Distinct().Count() != p.PositionBindings.Length)
            throw new JsonException("Null entity or duplicate binding position.");
        return new ProfileDocument(p.Id, p.Revision, p.Name,
            [.. p.Pages.Select(page => new PageDocument(page.Id, page.Name, [.. page.Slots.Select(slot => DocumentOf(slot, p.Id))]))],
            p.PositionBindings.ToImmutableDictionary(b => b.PositionIndex, b => BindingOf(b.Binding)!),
            BindingOf(p.NextPageBinding), p.PlaybackPolicy)
        {
            // Processing and the independent slots are set as initializers after construction, and
            // those slots also take the profile Id as owner.
            Processing = new(p.Processing.PitchSemitones, p.Processing.Speed),
            IndependentSlots = [.. p.IndependentSlots.Select(member => new IndependentSlotDocument(DocumentOf(member.Slot, p.Id), BindingOf(member.DirectBinding)!))],
        };
    }

    internal static ApplicationSettings Settings(byte[] bytes)
    {
        using var document = JsonDocument.Parse(bytes);
        // Exactly 1 selects the narrower version 1 record; any other value is read as the current
        // layout. A missing formatVersion throws.
        if (document.RootElement.GetProperty("formatVersion").GetInt32() == 1)
        {
            var versionOne = JsonSerializer.Deserialize<SettingsV1>(bytes, Options) ?? throw new JsonException("Null Settings.");
            // Version 1 data carries no monitoring, output, transmission or recording fields, so
            // those keep whatever values SettingsOf's construction leaves.
            return SettingsOf(versionOne.Revision, versionOne.MasterGain, versionOne.Voice, versionOne.Bindings);
        }

        var s = JsonSerializer.Deserialize<SettingsFile>(bytes, Options) ?? throw new JsonException("Null Settings.");
        // Checked by hand so that a null entry never becomes an EndpointIdentity.
        if (s.TransmissionEndpointIds.Any(id => id is null)) throw new JsonException("Null transmission identity.");
        // The later fields are applied one by one through with-expressions on top of the common
        // core that SettingsOf builds.
        var value = SettingsOf(s.Revision, s.MasterGain, s.Voice, s.Bindings) with { MonitoringEnabled = s.MonitoringEnabled };
        value = value with { LocalOutput = new LocalOutputPreference(s.LocalOutput.Mode, s.LocalOutput.EndpointId is null ? null : new(s.LocalOutput.EndpointId)) };
        value = value with { TransmissionEndpoints = [.. s.TransmissionEndpointIds.Select(id => new EndpointIdentity(id))] };
        value = value with { RecordingInput = s.RecordingInputId is null ? null : new(s.RecordingInputId) };
        return value;
    }

    private static ApplicationSettings SettingsOf(long revision, float masterGain, VoiceInputMode voice, Global[] bindings)
    {
        // A repeated action would make ToImmutableDictionary throw, so it is reported as a
        // JsonException first.
        if (bindings.Any(b => b is null) || bindings.Select(b => b.Action).Distinct().Count() != bindings.Length)
            throw new JsonException("Null or duplicate global binding.");
        return new(revision, masterGain, voice, bindings.ToImmutableDictionary(b => b.Action, b => BindingOf(b.Binding)!));
    }

    /// <summary>
    /// These records fix the stored JSON shape. Their camel-cased parameter names are the property
    /// names, and the options reject any other property.
    /// </summary>
    private sealed record ProfileFile(int FormatVersion, Guid Id, long Revision, string Name, Processing Processing, Page[] Pages,
        IndependentSlot[] IndependentSlots, Position[] PositionBindings, Key? NextPageBinding, PlaybackPolicy PlaybackPolicy);
    private sealed record Page(Guid Id, string Name, Slot[] Slots);
    private sealed record IndependentSlot(Slot Slot, Key? DirectBinding);
    private sealed record Slot(Guid Id, string Label, SelectionMode SelectionMode, GainDefaults Defaults, Variant[] Variants);
    private sealed record GainDefaults(float Gain);
    private sealed record Processing(float PitchSemitones, float Speed);
    /// <summary>
    /// A variant's gain override may be absent; null means no override.
    /// </summary>
    private sealed record Overrides(float? Gain = null);
    private sealed record Variant(Guid Id, string Label, Asset Asset, Overrides Settings);
    private sealed record Asset(Guid AssetId, string Path, long Revision);
    private sealed record Key(int ScanCode, Modifiers Modifiers);
    private sealed record Position(int PositionIndex, Key Binding);
    private sealed record Global(GlobalAction Action, Key Binding);
    /// <summary>
    /// The version 1 settings shape, which is the current one without its last four fields.
    /// </summary>
    private sealed record SettingsV1(int FormatVersion, long Revision, float MasterGain, VoiceInputMode Voice, Global[] Bindings);
    private sealed record Output(LocalOutputMode Mode, string? EndpointId);
    private sealed record SettingsFile(int FormatVersion, long Revision, float MasterGain, VoiceInputMode Voice, Global[] Bindings,
        bool MonitoringEnabled, Output LocalOutput, string[] TransmissionEndpointIds, string? RecordingInputId);
}
