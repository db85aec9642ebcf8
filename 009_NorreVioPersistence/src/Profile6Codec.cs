/*
 * Converts between the in-memory profile document and its version 6 JSON file form, in both
 * directions. Encoding rejects extended content, checks the profile, maps domain objects onto the
 * nested file records and serializes them with one shared option set. Decoding deserializes into
 * those records, rejects null nested entities and duplicate binding positions, then builds
 * immutable domain collections. A strict path runs full validation, while the import path only
 * requires that assets be addressable. The file records, WriteBody and Options are internal and
 * are shared with the ProfileFile8 record.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorreVio.Core.Domain;
namespace NorreVio.Persistence;

public static class Profile6Codec
{
    /// <summary>
    /// Encode and Decode are the strict entry points; the ForImport variants are internal and
    /// differ only in passing repairable as true.
    /// </summary>
    public static byte[] Encode(Profile6Document profile) => EncodeCore(profile, repairable: false);
    internal static byte[] EncodeForImport(Profile6Document profile) => EncodeCore(profile, repairable: true);
    /// <summary>
    /// Extended content is refused before any validation because FileOf has no field for trims,
    /// tactical keys or a hide-overlay binding. The import path only enforces addressability, while
    /// the strict path raises the first validation message as an ArgumentException on the profile
    /// argument.
    /// </summary>
    private static byte[] EncodeCore(Profile6Document profile, bool repairable)
    {
        if (VariantTrimming.HasTrims(profile.Content)
            || profile.Content.TacticalKeys is not null
            || profile.Content.HideOverlayBinding is not null)
            throw new NotSupportedException("Extended content requires the Profile8 codec.");
        if (repairable) Profile6Portability.RequireAddressable(profile);
        else { string? error = Profile6Validation.Error(profile); if (error is not null) throw new ArgumentException(error, nameof(profile)); }
        return JsonSerializer.SerializeToUtf8Bytes(FileOf(profile, 6), Options);
    }

    /// <summary>
    /// Position bindings are sorted by index so the same dictionary serializes in the same order
    /// whatever its enumeration order. formatVersion is a parameter rather than a fixed 6, so this
    /// mapping can carry another version number.
    /// </summary>
    internal static ProfileFile FileOf(Profile6Document profile, int formatVersion)
    {
        var p = profile.Content;
        return new(
            formatVersion,
            p.Id,
            p.Revision,
            p.Name,
            new Processing(p.Processing.PitchSemitones, p.Processing.Speed),
            [.. p.Pages.Select(page => new Page(page.Id, page.Name, [.. page.Slots.Select(SlotOf)]))],
            [.. p.IndependentSlots.Select(s => new IndependentSlot(SlotOf(s.Slot), KeyOf(s.DirectBinding)))],
            [.. p.PositionBindings.OrderBy(b => b.Key).Select(b => new Position(b.Key, KeyOf(b.Value)))],
            KeyOf(p.NextPageBinding),
            p.Policy,
            AppearanceOf(profile.Appearance));
    }

    /// <summary>
    /// Writes the body properties into an object the caller has already opened and will close. The
    /// names match the camel-case names Options gives ProfileFile, in its declaration order, and
    /// each value goes through the same Options converters.
    /// </summary>
    internal static void WriteBody(Utf8JsonWriter writer, ProfileFile f)
    {
        writer.WriteNumber("formatVersion", f.FormatVersion);
        writer.WritePropertyName("id"); JsonSerializer.Serialize(writer, f.Id, Options);
        writer.WritePropertyName("revision"); JsonSerializer.Serialize(writer, f.Revision, Options);
        writer.WritePropertyName("name"); JsonSerializer.Serialize(writer, f.Name, Options);
        writer.WritePropertyName("processing"); JsonSerializer.Serialize(writer, f.Processing, Options);
        writer.WritePropertyName("pages"); JsonSerializer.Serialize(writer, f.Pages, Options);
        writer.WritePropertyName("independentSlots"); JsonSerializer.Serialize(writer, f.IndependentSlots, Options);
        writer.WritePropertyName("positionBindings"); JsonSerializer.Serialize(writer, f.PositionBindings, Options);
        writer.WritePropertyName("nextPageBinding"); JsonSerializer.Serialize(writer, f.NextPageBinding, Options);
        writer.WritePropertyName("playbackPolicy"); JsonSerializer.Serialize(writer, f.PlaybackPolicy, Options);
        writer.WritePropertyName("appearance"); JsonSerializer.Serialize(writer, f.Appearance, Options);
    }

    public static Profile6Document Decode(byte[] bytes) => DecodeCore(bytes, repairable: false);
    internal static Profile6Document DecodeForImport(byte[] bytes) => DecodeCore(bytes, repairable: true);
    /// <summary>
    /// A JSON literal null at the root becomes a JsonException. Strict validation failures are also
    /// raised as JsonException here, unlike Encode, so bad file content surfaces as a JSON error
    /// rather than an argument error.
    /// </summary>
    private static Profile6Document DecodeCore(byte[] bytes, bool repairable)
    {
        ProfileCodecs.Require(bytes, ProfileFormatVersion.Profile6);
        Profile6Document result = FromFile(JsonSerializer.Deserialize<ProfileFile>(bytes, Options) ?? throw new JsonException("Null Profile6."));
        if (repairable) Profile6Portability.RequireAddressable(result);
        else { string? error = Profile6Validation.Error(result); if (error is not null) throw new JsonException(error); }
        return result;
    }
    /// <summary>
    /// Every asset reference built here takes the file's profile Id as its owner, because the file
    /// stores no owner per asset.
    /// </summary>
    internal static Profile6Document FromFile(ProfileFile p)
    {
        // Null array elements and null nested records are rejected by hand before any mapping
        // dereferences them. Duplicate position indexes are refused here too, because
        // ToImmutableDictionary would otherwise throw an ArgumentException; for example, indexes
        // [2, 2] give one distinct value against a length of 2.
        if (p.Processing is null || p.Pages is null || p.IndependentSlots is null || p.PositionBindings is null || p.Pages.Any(page => page is null || page.Slots is null || page.Slots.Any(InvalidSlot))
            || p.IndependentSlots.Any(s => s is null || InvalidSlot(s.Slot)) || p.PositionBindings.Any(b => b is null || b.Binding is null)
            || p.PositionBindings.Select(b => b.PositionIndex).Distinct().Count() != p.PositionBindings.Length
            || p.Appearance is null || p.Appearance.Position is null || p.Appearance.Classic is null || p.Appearance.Modern is null || p.Appearance.Glass is null || p.Appearance.Tactical is null)
            throw new JsonException("Null required entity or duplicate binding position.");
        // The ! on BindingOf is backed by the guard above, which has already rejected position
        // entries with a null binding.
        var content = new ProfileDocument(
            p.Id, p.Revision, p.Name,
            p.Pages.Select(page => new PageDocument(page.Id, page.Name, page.Slots.Select(s => DocumentOf(s, p.Id)).ToImmutableArray())).ToImmutableArray(),
            p.PositionBindings.ToImmutableDictionary(b => b.PositionIndex, b => BindingOf(b.Binding)!),
            BindingOf(p.NextPageBinding), p.PlaybackPolicy)
        {
            Processing = new ProfileProcessing(p.Processing.PitchSemitones, p.Processing.Speed),
            IndependentSlots = p.IndependentSlots.Select(s => new IndependentSlotDocument(DocumentOf(s.Slot, p.Id), BindingOf(s.DirectBinding))).ToImmutableArray()
        };
        AppearanceFile a = p.Appearance;
        return new Profile6Document(content, new ProfileAppearance(a.SelectedStyle, a.Scale, a.Orientation,
            new NormalizedPosition(a.Position.X, a.Position.Y), StyleOf(a.Classic), StyleOf(a.Modern), StyleOf(a.Glass), StyleOf(a.Tactical)));
    }
    /// <summary>
    /// A slot counts as invalid if it, its defaults, its variant array, or any variant or that
    /// variant's asset or settings is null; these are exactly the references DocumentOf
    /// dereferences.
    /// </summary>
    private static bool InvalidSlot(Slot? slot) => slot is null || slot.Defaults is null || slot.Variants is null || slot.Variants.Any(v => v is null || v.Asset is null || v.Settings is null);

    /// <summary>
    /// Key is the file form and Binding the domain form of the same scan code and modifiers pair.
    /// Null passes through in both directions, so an unset binding stays unset.
    /// </summary>
    private static Key? KeyOf(Binding? key) => key is null ? null : new(key.ScanCode, key.Modifiers);
    private static Binding? BindingOf(Key? key) => key is null ? null : new(key.ScanCode, key.Modifiers);
    /// <summary>
    /// Every variant asset must already carry an AssetId, because .Value throws
    /// InvalidOperationException on a missing one. The owner profile id is not written, since
    /// FromFile restores it from the profile Id.
    /// </summary>
    private static Slot SlotOf(SlotDocument slot) => new(
        slot.Id, slot.Label, slot.Mode, new GainDefaults(slot.Defaults.Gain),
        [.. slot.Variants.Select(v => new Variant(v.Id, v.Label, new Asset(v.Asset.AssetId!.Value, v.Asset.Path, v.Asset.Revision), new Overrides(v.Settings.Gain)))]);
    private static SlotDocument DocumentOf(Slot slot, Guid owner) => new(
        slot.Id, slot.Label, slot.SelectionMode, new GainSettings(slot.Defaults.Gain),
        slot.Variants.Select(v => new VariantDocument(v.Id, v.Label, new AssetReference(v.Asset.Path, v.Asset.Revision) { OwnerProfileId = owner, AssetId = v.Asset.AssetId }, new VariantSettings(v.Settings.Gain))).ToImmutableArray());

    /// <summary>
    /// This mapping and StyleOf copy the same thirteen fields in the same order, so a style maps
    /// field for field both ways; a field added to one must also be added to the other.
    /// </summary>
    private static AestheticsFile FileOf(StyleAesthetics s) => new(
        s.PresetVersion, s.FontFamily, s.FontSizeDip, s.FontWeight, s.TextRgb, s.SecondaryTextRgb, s.BackgroundRgb,
        s.BackgroundOpacity, s.AccentRgb, s.BorderRgb, s.BorderOpacity, s.BorderWidthDip, s.CornerRadiusDip);

    private static StyleAesthetics StyleOf(AestheticsFile s) => new(
        s.PresetVersion, s.FontFamily, s.FontSizeDip, s.FontWeight, s.TextRgb, s.SecondaryTextRgb, s.BackgroundRgb,
        s.BackgroundOpacity, s.AccentRgb, s.BorderRgb, s.BorderOpacity, s.BorderWidthDip, s.CornerRadiusDip);

    private static AppearanceFile AppearanceOf(ProfileAppearance a) => new(
        a.SelectedStyle, a.Scale, a.Orientation, new Coordinates(a.Position.X, a.Position.Y),
        FileOf(a.Classic), FileOf(a.Modern), FileOf(a.Glass), FileOf(a.Tactical));
    /// <summary>
    /// Encoding, decoding and WriteBody all use these options, so every path spells and checks JSON
    /// the same way. A fixed line-feed newline keeps indented output identical across platforms. A
    /// missing constructor parameter, a null in a non-nullable property or an unknown property name
    /// fails deserialization instead of being defaulted or ignored.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        NewLine = "\n",
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        Converters =
        {
            new EnumText<OverlayStyle>(),
            new EnumText<ListOrientation>(),
            new EnumText<AppearanceFontWeight>(),
            new EnumText<SelectionMode>(),
            new EnumText<PlaybackPolicy>(),
            new EnumText<Modifiers>(),
            new CanonicalDouble(),
            new CanonicalSingle()
        }
    };

    /// <summary>
    /// With the camel-case policy, each constructor parameter becomes one JSON property. Because
    /// RespectRequiredConstructorParameters is on, a file that omits any of them is rejected.
    /// </summary>
    internal sealed record ProfileFile(int FormatVersion, Guid Id, long Revision, string Name, Processing Processing,
        Page[] Pages, IndependentSlot[] IndependentSlots, Position[] PositionBindings, Key? NextPageBinding,
        PlaybackPolicy PlaybackPolicy, AppearanceFile Appearance);

    internal sealed record Processing(float PitchSemitones, float Speed);
    internal sealed record Page(Guid Id, string Name, Slot[] Slots);
    internal sealed record IndependentSlot(Slot Slot, Key? DirectBinding);
    internal sealed record Slot(Guid Id, string Label, SelectionMode SelectionMode, GainDefaults Defaults, Variant[] Variants);
    internal sealed record GainDefaults(float Gain);
    internal sealed record Variant(Guid Id, string Label, Asset Asset, Overrides Settings);
    internal sealed record Asset(Guid AssetId, string Path, long Revision);
    internal sealed record Overrides(float? Gain);
    internal sealed record Key(int ScanCode, Modifiers Modifiers);
    internal sealed record Position(int PositionIndex, Key? Binding);
    internal sealed record Coordinates(double X, double Y);
    internal sealed record AppearanceFile(OverlayStyle SelectedStyle, double Scale, ListOrientation Orientation,
        Coordinates Position, AestheticsFile Classic, AestheticsFile Modern, AestheticsFile Glass, AestheticsFile Tactical);
    internal sealed record AestheticsFile(
        int PresetVersion, string FontFamily, double FontSizeDip, AppearanceFontWeight FontWeight,
        string TextRgb, string SecondaryTextRgb, string BackgroundRgb, double BackgroundOpacity,
        string AccentRgb, string BorderRgb, double BorderOpacity, double BorderWidthDip, double CornerRadiusDip);

    /// <summary>
    /// Adds optional extended sections, kept as raw JsonElement values, to the same body. They
    /// default to null, so a file without them still deserializes, and because they are declared,
    /// Disallow accepts those property names.
    /// </summary>
    internal sealed record ProfileFile8(
        int FormatVersion, Guid Id, long Revision, string Name, Processing Processing,
        Page[] Pages, IndependentSlot[] IndependentSlots, Position[] PositionBindings, Key? NextPageBinding,
        PlaybackPolicy PlaybackPolicy, AppearanceFile Appearance,
        JsonElement? Cover = null, JsonElement? VariantTrims = null, JsonElement? TacticalKeys = null,
        JsonElement? HideOverlayBinding = null, JsonElement? Behavior = null)
    {
        /// <summary>
        /// Drops the extended sections, so a ProfileFile8 can go through the version 6 mapping.
        /// </summary>
        internal ProfileFile Body => new(FormatVersion, Id, Revision, Name, Processing, Pages,
            IndependentSlots, PositionBindings, NextPageBinding, PlaybackPolicy, Appearance);
    }

    /// <summary>
    /// Writes an enum as its ToString text and reads back only that exact text, so a value written
    /// here decodes to itself.
    /// </summary>
    private sealed class EnumText<T> : JsonConverter<T> where T : struct, Enum
    {
        /// <summary>
        /// Only a JSON string is accepted. It must parse case-sensitively and equal the ToString
        /// text of the parsed value, so numeric text such as "1" is refused when that value has a
        /// name. Modifiers is checked by mask instead of IsDefined: 5 passes because 5 &amp; ~15 is
        /// 0, while 16 leaves 16 and fails. Every other enum must name a defined member.
        /// </summary>
        public override T Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.String) throw new JsonException("Enums require named string values.");
            string? text = reader.GetString();
            if (text is not null && Enum.TryParse(text, false, out T value) && value.ToString() == text
                && (typeof(T) == typeof(Modifiers)
                    ? (Convert.ToInt32(value) & ~15) == 0
                    : Enum.IsDefined(value)))
                return value;
            throw new JsonException("Unknown or noncanonical " + typeof(T).Name + ".");
        }
        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString());
    }

    /// <summary>
    /// value == 0 also holds for negative zero, so -0 is written as 0 and zero has one spelling in
    /// the file. Reading uses the reader's number parse, so the token must be a JSON number.
    /// </summary>
    private sealed class CanonicalDouble : JsonConverter<double>
    {
        public override double Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) => reader.GetDouble();
        public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
            => writer.WriteNumberValue(value == 0 ? 0d : value);
    }
    /// <summary>
    /// Applies the same zero rule to float fields such as gain, pitch and speed.
    /// </summary>
    private sealed class CanonicalSingle : JsonConverter<float>
    {
        public override float Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) => reader.GetSingle();
        public override void Write(Utf8JsonWriter writer, float value, JsonSerializerOptions options)
            => writer.WriteNumberValue(value == 0 ? 0f : value);
    }
}
