/*
 * Writes and reads the tacticalKeys member as a version-1 object holding hold and navigation
 * bindings. Each binding is either null or an object with scanCode and modifiers. Write omits the
 * member for null keys, and Read returns null when it is absent. Read requires exact member counts
 * and normalized modifier text, so reading what Write produced gives back equal keys. Errors carry
 * the Validation.BindingShape presentation text.
 */
namespace NorreVio.Persistence;

using System.Text.Json;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

/// <summary>The explicit Tactical keys of a Profile8 document: the hold-to-open key and the Next Page key.</summary>
internal static class Profile8TacticalKeys
{
    internal static void Write(Utf8JsonWriter writer, TacticalKeyBindings? keys)
    {
        if (keys is null) return;
        // Because && binds tighter than ||, each binding is validated only when present.
        if (keys.Hold is not null && !ConfigurationValidation.Valid(keys.Hold) || keys.Navigation is not null && !ConfigurationValidation.Valid(keys.Navigation)) throw Invalid("Invalid Tactical keys.");
        writer.WriteStartObject("tacticalKeys");
        writer.WriteNumber("version", 1);
        WriteBinding(writer, "hold", keys.Hold);
        WriteBinding(writer, "navigation", keys.Navigation);
        writer.WriteEndObject();
    }

    internal static TacticalKeyBindings? Read(JsonElement root)
    {
        if (!root.TryGetProperty("tacticalKeys", out var value)) return null;
        // The count of three plus the three named lookups means no extra member is accepted.
        if (value.ValueKind != JsonValueKind.Object
            || value.EnumerateObject().Count() != 3
            || !value.TryGetProperty("version", out var version)
            || version.ValueKind != JsonValueKind.Number
            || !version.TryGetInt32(out var wire)
            || wire != 1
            || !value.TryGetProperty("hold", out var hold)
            || !value.TryGetProperty("navigation", out var navigation))
            throw Invalid("Tactical keys require version1 with hold and navigation bindings.");
        // ReadBinding returns null for a JSON null, so either binding may be absent.
        return new TacticalKeyBindings(ReadBinding(hold)!, ReadBinding(navigation)!);
    }

    private static void WriteBinding(Utf8JsonWriter writer, string name, Binding? binding)
    {
        // An absent binding is written as an explicit null so the object always has three members.
        if (binding is null) { writer.WriteNull(name); return; }
        writer.WriteStartObject(name);
        writer.WriteNumber("scanCode", binding.ScanCode);
        writer.WriteString("modifiers", binding.Modifiers.ToString());
        writer.WriteEndObject();
    }

    private static Binding? ReadBinding(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Null) return null;
        // The modifier text must equal the parsed value's ToString, so any text that parses but is
        // not the value's own spelling, such as text with surrounding spaces, is refused.
        if (value.ValueKind != JsonValueKind.Object
            || value.EnumerateObject().Count() != 2
            || !value.TryGetProperty("scanCode", out var scanValue)
            || scanValue.ValueKind != JsonValueKind.Number
            || !scanValue.TryGetInt32(out var scanCode)
            || !value.TryGetProperty("modifiers", out var modifierValue)
            || modifierValue.ValueKind != JsonValueKind.String
            || !Enum.TryParse(modifierValue.GetString(), out Modifiers modifiers)
            || modifiers.ToString() != modifierValue.GetString()
            || !ConfigurationValidation.Valid(new Binding(scanCode, modifiers)))
            throw Invalid("Tactical keys require valid normalized bindings.");
        return new Binding(scanCode, modifiers);
    }

    private static JsonException Invalid(string detail) => ExceptionPresentation.Attach(new JsonException(detail), PresentationText.Text("Validation.BindingShape", "Invalid binding."));
}
