/*
 * Validates and converts profile documents between formats 5 and 6, and reads and writes format 7
 * by passing through the Profile6 codec. Encoding builds Profile6 JSON, parses it back, copies it
 * with formatVersion set to 7, and appends a cover property. Decoding requires that cover
 * property, removes it, rewrites formatVersion to 6, decodes the rest with Profile6Codec, and then
 * attaches the parsed cover. Each direction has a strict path, where a validation error throws,
 * and an import path, which runs RequireAddressable instead. Every reader and writer here limits
 * JSON depth to 64.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

internal static class Profile6Portability
{
    internal static byte[] EncodeV5(ProfileDocument profile) => Profile5Codec.Encode(profile);
    internal static ProfileDocument DecodeV5(byte[] bytes) => Profile5Codec.Decode(bytes);
    internal static byte[] EncodeV6(Profile6Document profile) => Profile6Codec.Encode(profile);
    internal static Profile6Document DecodeV6(byte[] bytes) => Profile6Codec.Decode(bytes);

    /// <summary>
    /// Throws at the first failed check, in this order: content present, package addressable,
    /// appearance, policy and text, slots, variants, bindings. Each JsonException carries
    /// presentation text through ExceptionPresentation.Attach.
    /// </summary>
    internal static void RequireAddressable(Profile6Document profile)
    {
        // The null checks run first so the member accesses below cannot throw
        // NullReferenceException.
        if (profile is null || profile.Content is null)
        {
            throw ExceptionPresentation.Attach(
                new JsonException("Profile6 content is required."),
                PresentationText.Text("Package.Representation.Content6", "Profile6 content is required."));
        }

        CvoPackage.RequireAddressable(profile.Content);
        // A non-null appearance error throws. The localized out text is used when one is given;
        // otherwise the raw error string is wrapped.
        if (Profile6Validation.AppearanceError(profile.Appearance, out PresentationText? appearanceText)
            is { } appearanceError)
        {
            throw ExceptionPresentation.Attach(
                new JsonException(appearanceError),
                appearanceText ?? PresentationText.Raw(appearanceError));
        }

        ProfileDocument content = profile.Content;
        // PositionBindings is checked for null here because the binding loop below reads its
        // Values without a guard.
        if (!Enum.IsDefined(content.Policy)
            || content.PositionBindings is null
            || !Text(content.Name)
            || content.Pages.Any(page => !Text(page.Name)))
        {
            throw ExceptionPresentation.Attach(
                new JsonException("Unknown policy or malformed content text/bindings."),
                PresentationText.Text("Package.Representation.PolicyText", "Unknown policy or malformed content text/bindings."));
        }

        // Only the slot contents are validated; the location is discarded.
        foreach ((SlotLocation _, SlotDocument slot) in SlotOwnership.EnumerateSlots(content))
        {
            if (!Enum.IsDefined(slot.Mode) || !Text(slot.Label))
            {
                throw ExceptionPresentation.Attach(
                    new JsonException("Unknown selection mode or malformed Slot label."),
                    PresentationText.Text("Package.Representation.SlotMode", "Unknown selection mode or malformed Slot label."));
            }

            foreach (VariantDocument variant in slot.Variants)
            {
                // Each variant's asset must be a valid managed reference relative to this
                // content's Id, and its revision must be strictly positive, so a revision of 0
                // fails.
                if (!Text(variant.Label) || !variant.Asset.IsValidManagedReference(content.Id) || variant.Asset.Revision <= 0)
                {
                    throw ExceptionPresentation.Attach(
                        new JsonException("Malformed Variant label or noncanonical managed asset reference."),
                        PresentationText.Text("Package.Representation.Variant", "Malformed Variant label or noncanonical managed asset reference."));
                }
            }
        }

        // Collects the position bindings, each independent slot's direct binding, the next-page
        // binding and the hide-overlay binding. Null entries are skipped below.
        foreach (Binding binding in content.PositionBindings.Values
            .Concat(content.IndependentSlots.Select(slot => slot.DirectBinding))
            .Append(content.NextPageBinding)
            .Append(content.HideOverlayBinding))
        {
            // Only the low four modifier bits are accepted. For example, 0x9 masks to 0 and
            // passes, while 0x12 masks to 0x10 and throws.
            if (binding is not null && ((int)binding.Modifiers & ~0xF) != 0)
            {
                throw ExceptionPresentation.Attach(
                    new JsonException("Unknown binding modifier."),
                    PresentationText.Text("Package.Representation.Modifier", "Unknown binding modifier."));
            }
        }
    }

    /// <summary>Strictly validate scalar text without rejecting valid non-BMP (surrogate-pair) names.</summary>
    private static bool Text(string? value)
    {
        if (value is null)
        {
            return false;
        }

        for (int i = 0; i < value.Length; i++)
        {
            if (char.IsHighSurrogate(value[i]))
            {
                if (++i >= value.Length || !char.IsLowSurrogate(value[i]))
                {
                    return false;
                }
            }
            else if (char.IsLowSurrogate(value[i]))
            {
                return false;
            }
        }

        return true;
    }


    /// <summary>Exactly one durable Profile5->Profile6 conversion: adopt valid v5 metadata verbatim; invalid/incompatible metadata resets to the complete preset and increments the monotonic revision.</summary>
    internal static Profile6Document ConvertImport5(ProfileDocument profile)
    {
        // Valid content keeps its metadata through FromProfile5. Otherwise the revision goes up by
        // one and the appearance is replaced by the preset. The checked addition throws
        // OverflowException at long.MaxValue. Either result is validated again by
        // RequireAddressable.
        CvoPackage.RequireAddressable(profile);
        Profile6Document converted = Profile6Validation.ContentError(profile) is null
            ? Profile6Document.FromProfile5(profile)
            : new Profile6Document(profile with { Revision = checked(profile.Revision + 1) }, AppearancePresets.Create());
        RequireAddressable(converted);
        return converted;
    }
}

/// <summary>Strict, additive Profile7 codec for optional app-computed logical cover metadata.</summary>
public static class Profile7Codec
{
    /// <summary>
    /// Unknown properties, missing constructor parameters and nulls in non-nullable members all
    /// fail, so a cover object must carry exactly the eight camelCase fields.
    /// </summary>
    private static readonly JsonSerializerOptions CoverOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 64
    };

    /// <summary>
    /// The "\n" newline keeps the written bytes the same on every platform.
    /// </summary>
    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Indented = true,
        NewLine = "\n",
        MaxDepth = 64
    };

    /// <summary>
    /// A private deserialization shape whose fields mirror what WriteCover emits.
    /// </summary>
    private sealed record CoverFile(
        Guid AssetId,
        string Path,
        long Revision,
        string MediaType,
        long Length,
        string Sha256,
        int PixelWidth,
        int PixelHeight);

    /// <summary>Encode Profile7 using the exact Profile5/Profile6 content formatter and a leaf cover object.</summary>
    public static byte[] Encode(Profile7Document profile)
    {
        return EncodeCore(profile, repairable: false);
    }

    internal static byte[] EncodeForImport(Profile7Document profile) => EncodeCore(profile, repairable: true);

    private static byte[] EncodeCore(Profile7Document profile, bool repairable)
    {
        // Trimmed variants, tactical keys and a hide-overlay binding are rejected before any
        // validation, on both the strict and the import path.
        if (VariantTrimming.HasTrims(profile.Content) || profile.Content.TacticalKeys is not null
            || profile.Content.HideOverlayBinding is not null)
        {
            throw new NotSupportedException("Extended content requires the Profile8 codec.");
        }

        if (repairable)
        {
            Profile7Portability.RequireAddressable(profile);
        }
        else
        {
            string? error = Profile7Validation.Error(profile);
            if (error is not null)
            {
                throw new ArgumentException(error, nameof(profile));
            }
        }

        // The Profile6 bytes are parsed back so that every inherited property is copied unchanged.
        // WriteInherited leaves the root object open so that cover can be appended before
        // WriteEndObject closes it.
        byte[] inheritedBytes = repairable
            ? Profile6Codec.EncodeForImport(new Profile6Document(profile.Content, profile.Appearance))
            : Profile6Codec.Encode(new Profile6Document(profile.Content, profile.Appearance));
        using JsonDocument inherited = JsonDocument.Parse(inheritedBytes);
        using MemoryStream stream = new();
        using (Utf8JsonWriter writer = new(stream, WriterOptions))
        {
            WriteInherited(writer, inherited.RootElement, 7);
            WriteCover(writer, profile.Cover);
            writer.WriteEndObject();
        }

        return stream.ToArray();
    }

    internal static void WriteCover(Utf8JsonWriter writer, ProfileCoverReference? cover)
    {
        writer.WritePropertyName("cover");
        // A missing cover writes an explicit null, so the property is always present, which
        // DecodeCore requires.
        if (cover is not { } file)
        {
            writer.WriteNullValue();
        }
        else
        {
            writer.WriteStartObject();
            writer.WriteString("assetId", file.AssetId);
            writer.WriteString("path", file.Path);
            writer.WriteNumber("revision", file.Revision);
            writer.WriteString("mediaType", file.MediaType);
            writer.WriteNumber("length", file.Length);
            writer.WriteString("sha256", file.Sha256);
            writer.WriteNumber("pixelWidth", file.PixelWidth);
            writer.WriteNumber("pixelHeight", file.PixelHeight);
            writer.WriteEndObject();
        }
    }

    internal static ProfileCoverReference? ReadCover(JsonElement cover)
    {
        // A JSON null gives no cover. Any other value must deserialize into CoverFile under the
        // strict options, or it throws.
        CoverFile? file = cover.ValueKind == JsonValueKind.Null
            ? null
            : cover.Deserialize<CoverFile>(CoverOptions) ?? throw new JsonException("Invalid cover descriptor.");

        return file is null
            ? null
            : new ProfileCoverReference(
                file.AssetId,
                file.Path,
                file.Revision,
                file.MediaType,
                file.Length,
                file.Sha256,
                file.PixelWidth,
                file.PixelHeight);
    }

    /// <summary>Presence-checked decode; missing or invalid prerequisites fail before accessors. Only the expected legacy failures are wrapped as JsonException; cancellation and unrelated defects keep their original identity.</summary>
    public static Profile7Document Decode(byte[] bytes) => DecodeCore(bytes, repairable: false);
    internal static Profile7Document DecodeForImport(byte[] bytes) => DecodeCore(bytes, repairable: true);

    private static Profile7Document DecodeCore(byte[] bytes, bool repairable)
    {
        // The format version is checked before the bytes are parsed.
        ProfileCodecs.Require(bytes, ProfileFormatVersion.Profile7);
        using JsonDocument json = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 64 });
        JsonElement root = json.RootElement;
        // A missing cover property is rejected, but an explicit null is accepted.
        if (!root.TryGetProperty("cover", out JsonElement cover))
        {
            throw new JsonException("Profile7 requires cover, including explicit null.");
        }

        try
        {
            ProfileCoverReference? parsedCover = ReadCover(cover);
            using MemoryStream buffer = new();
            // Rebuilds a format-6 object by copying every property except cover, with
            // formatVersion rewritten to 6, so the Profile6 decoder sees the layout it expects.
            using (Utf8JsonWriter writer = new(buffer, WriterOptions))
            {
                WriteInherited(writer, json.RootElement, 6);
                writer.WriteEndObject();
            }

            Profile6Document content = repairable ? Profile6Codec.DecodeForImport(buffer.ToArray()) : Profile6Codec.Decode(buffer.ToArray());
            Profile7Document document = new(content.Content, content.Appearance, parsedCover);
            // The import path uses RequireAddressable; the strict path turns any
            // Profile7Validation error into a JsonException.
            if (repairable) { Profile7Portability.RequireAddressable(document); } else
            {
                string? error = Profile7Validation.Error(document);
                if (error is not null) { throw new JsonException(error); }
            }

            return document;
        }
        catch (Exception exception) when (exception is InvalidOperationException or FormatException or OverflowException)
        {
            throw new JsonException("Invalid Profile7 field representation.", exception);
        }
    }

    private static void WriteInherited(Utf8JsonWriter writer, JsonElement root, int version)
    {
        writer.WriteStartObject();
        foreach (JsonProperty property in root.EnumerateObject())
        {
            // formatVersion is replaced where it stands, keeping the property order. cover is
            // never copied. If the source has no formatVersion, none is written.
            if (property.NameEquals("formatVersion"))
            {
                writer.WriteNumber("formatVersion", version);
            }
            else if (!property.NameEquals("cover"))
            {
                property.WriteTo(writer);
            }
        }
    }
}
