/*
 * Decodes Profile8 bytes by rewriting them as a Profile7 document and decoding that with the
 * Profile7 codec. The rewrite sets formatVersion to 7 and drops the Profile8-only members
 * variantTrims, tacticalKeys, hideOverlayBinding and behavior. Those members are then read back
 * from the original root and layered onto the inherited content. repairableCover chooses between
 * two paths: the Profile7 import decode followed by the addressability check, or the strict decode
 * followed by Profile8Validation. Value-access exceptions from malformed fields are rethrown as
 * JsonException.
 */
namespace NorreVio.Persistence;

using System.Text.Json;
using NorreVio.Core.Domain;

public static partial class Profile8Codec
{
    private static Profile8Document DecodeCore(byte[] bytes, bool repairableCover)
    {
        if (ProfileCodecs.IdentifyComplete(bytes) != ProfileFormatVersion.Profile8)
            throw new NotSupportedException("The explicit Profile8 codec cannot read this version.");
        using JsonDocument json = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 64 });
        JsonElement root = json.RootElement;
        // cover must be present even when its value is null, so an absent cover is refused here
        // before any conversion.
        if (!root.TryGetProperty("cover", out _) || !root.TryGetProperty("behavior", out JsonElement behaviorValue))
            throw new JsonException("Profile8 requires cover, including explicit null, and behavior.");
        try
        {
            using MemoryStream buffer = new();
            using (Utf8JsonWriter writer = new(buffer, WriterOptions))
            {
                writer.WriteStartObject();
                foreach (JsonProperty property in root.EnumerateObject())
                {
                    // Writing 7 in place of the original version lets the Profile7 codec accept
                    // the stripped copy, and every other member is copied unchanged in its
                    // original order.
                    if (property.NameEquals("formatVersion")) writer.WriteNumber("formatVersion", 7);
                    else if (!property.NameEquals("variantTrims") && !property.NameEquals("tacticalKeys") &&
                             !property.NameEquals("hideOverlayBinding") && !property.NameEquals("behavior"))
                        property.WriteTo(writer);
                }
                writer.WriteEndObject();
            }
            Profile7Document inherited = repairableCover ? Profile7Codec.DecodeForImport(buffer.ToArray()) : Profile7Codec.Decode(buffer.ToArray());
            // Tactical keys and the overlay binding are set on the inherited content first; trims
            // are applied last by variant identity.
            ProfileDocument content = Profile8TrimRepresentation.Read(root, inherited.Content with
            {
                TacticalKeys = Profile8TacticalKeys.Read(root)!,
                HideOverlayBinding = Profile8HideOverlayBinding.Read(root),
            });
            // behavior must have exactly three members, and visibility must name a defined value
            // spelled exactly as its ToString. Numeric text such as "1" can parse, but it fails
            // the spelling comparison. A missing member makes GetProperty throw
            // KeyNotFoundException, which the catch below maps.
            if (behaviorValue.ValueKind != JsonValueKind.Object || behaviorValue.EnumerateObject().Count() != 3 ||
                !Enum.TryParse(behaviorValue.GetProperty("visibility").GetString(), false, out OverlayVisibility visibility) ||
                !Enum.IsDefined(visibility) || visibility.ToString() != behaviorValue.GetProperty("visibility").GetString())
                throw new JsonException("Profile8 behavior requires exact visibility, timeout and Tactical mouse members.");
            // GetInt64 throws FormatException for a non-integral or out-of-range number, and
            // GetBoolean throws InvalidOperationException for a non-boolean; both become
            // JsonException.
            ProfileBehavior behavior = new(visibility, behaviorValue.GetProperty("onDemandTimeoutMilliseconds").GetInt64(),
                behaviorValue.GetProperty("tacticalMouseEnabled").GetBoolean());
            Profile8Document document = new(content, inherited.Appearance, inherited.Cover!, behavior);
            if (repairableCover) Profile8Portability.RequireAddressable(document);
            else if (Profile8Validation.Error(document) is { } error) throw new JsonException(error);
            return document;
        }
        catch (Exception exception) when (exception is InvalidOperationException or FormatException or OverflowException or KeyNotFoundException)
        {
            throw new JsonException("Invalid Profile8 field representation.", exception);
        }
    }
}
