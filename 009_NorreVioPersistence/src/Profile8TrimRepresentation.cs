/*
 * Stores each trimmed variant's frame range in a variantTrims array keyed by variant id, beside
 * content the Profile7 codec reads. Write collects the trimmed variants across all slots. Read
 * parses the array, requires unique ids and well-formed ranges, then maps the trims onto matching
 * variants.
 */
namespace NorreVio.Persistence;

using System.Text.Json;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

/// <summary>The reversible variant trims of a Profile8 document, kept beside the inherited content by variant identity.</summary>
internal static class Profile8TrimRepresentation
{
    internal static void Write(Utf8JsonWriter writer, ProfileDocument content)
    {
        var trimmed = SlotOwnership.EnumerateSlots(content).SelectMany(s => s.Slot.Variants).Where(v => v.Settings.Trim is not null).ToArray();
        // Omitting the array when no variant is trimmed pairs with Read refusing an empty array,
        // so there is one encoding for untrimmed content.
        if (trimmed.Length == 0) return;
        writer.WriteStartArray("variantTrims");
        foreach (var variant in trimmed)
        {
            var trim = variant.Settings.Trim;
            if (!trim.IsWellFormed) throw Invalid("Invalid variant trim.");
            writer.WriteStartObject();
            writer.WriteString("variantId", variant.Id);
            writer.WriteNumber("startFrame", trim.StartFrame);
            writer.WriteNumber("endFrame", trim.EndFrame);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    internal static ProfileDocument Read(JsonElement root, ProfileDocument content)
    {
        if (!root.TryGetProperty("variantTrims", out var value)) return content;
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() == 0) throw Invalid("Variant trims require a non-empty array.");
        var trims = new Dictionary<Guid, VariantTrim>();
        foreach (var item in value.EnumerateArray())
        {
            // A non-number frame makes TryGetInt32 throw InvalidOperationException, which
            // Profile8Codec's decode maps to JsonException. TryAdd fails on a repeated variant id.
            if (item.ValueKind != JsonValueKind.Object
                || item.EnumerateObject().Count() != 3
                || !item.TryGetProperty("variantId", out var idValue)
                || idValue.ValueKind != JsonValueKind.String
                || !idValue.TryGetGuid(out var id)
                || !item.TryGetProperty("startFrame", out var startValue)
                || !startValue.TryGetInt32(out var start)
                || !item.TryGetProperty("endFrame", out var endValue)
                || !endValue.TryGetInt32(out var end)
                || !new VariantTrim(start, end).IsWellFormed
                || !trims.TryAdd(id, new VariantTrim(start, end)))
                throw Invalid("Variant trims require unique variant identities and well-formed frame ranges.");
        }
        var applied = 0;
        var result = VariantTrimming.Map(content, variant =>
        {
            if (!trims.TryGetValue(variant.Id, out var trim)) return variant;
            // applied counts matched variants. For example, two trims with only one matching
            // variant give 1, which is not equal to 2, so the read fails.
            applied++;
            return variant with { Settings = variant.Settings with { Trim = trim } };
        });
        if (applied != trims.Count) throw Invalid("A variant trim names no variant of the profile.");
        return result;
    }

    /// <summary>
    /// The detail text doubles as the fallback presentation text.
    /// </summary>
    private static JsonException Invalid(string detail) => ExceptionPresentation.Attach(new JsonException(detail), PresentationText.Text("Validation.VariantTrim", detail));
}
