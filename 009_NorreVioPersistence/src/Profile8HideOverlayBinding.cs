/*
 * Writes and reads the optional hideOverlayBinding JSON object. The object has a version, a scan
 * code and a modifiers name. A missing property and a null binding map to each other, and reading
 * accepts only one exact shape.
 */
namespace NorreVio.Persistence;

using System.Text.Json;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

internal static class Profile8HideOverlayBinding
{
    internal static void Write(Utf8JsonWriter writer, Binding? binding)
    {
        // A null binding writes nothing, and Read returns null when the property is absent, so
        // null round-trips.
        if (binding is null) return;
        if (!ConfigurationValidation.Valid(binding)) throw Invalid("Invalid Hide Overlay binding.");
        writer.WriteStartObject("hideOverlayBinding");
        writer.WriteNumber("version", 1);
        writer.WriteNumber("scanCode", binding.ScanCode);
        // Modifiers are stored by their ToString name, which Read requires back character for
        // character.
        writer.WriteString("modifiers", binding.Modifiers.ToString());
        writer.WriteEndObject();
    }

    internal static Binding? Read(JsonElement root)
    {
        if (!root.TryGetProperty("hideOverlayBinding", out var value)) return null;
        // The object must have exactly three properties, version 1, and a scanCode that fits in an
        // int. Modifiers must be a string that parses and equals its own ToString form, so any
        // other spelling of a value is rejected. The resulting binding must then pass validation.
        if (value.ValueKind != JsonValueKind.Object
            || value.EnumerateObject().Count() != 3
            || !value.TryGetProperty("version", out var version)
            || version.ValueKind != JsonValueKind.Number
            || !version.TryGetInt32(out var wire)
            || wire != 1
            || !value.TryGetProperty("scanCode", out var scanValue)
            || scanValue.ValueKind != JsonValueKind.Number
            || !scanValue.TryGetInt32(out var scanCode)
            || !value.TryGetProperty("modifiers", out var modifierValue)
            || modifierValue.ValueKind != JsonValueKind.String
            || !Enum.TryParse(modifierValue.GetString(), out Modifiers modifiers)
            || modifiers.ToString() != modifierValue.GetString()
            || !ConfigurationValidation.Valid(new Binding(scanCode, modifiers)))
            throw Invalid("Hide Overlay requires version1 and a valid normalized binding.");
        return new Binding(scanCode, modifiers);
    }

    /// <summary>
    /// The specific detail goes into the exception message, while the attached presentation text
    /// stays the generic "Invalid binding."
    /// </summary>
    private static JsonException Invalid(string detail) => ExceptionPresentation.Attach(new JsonException(detail), PresentationText.Text("Validation.BindingShape", "Invalid binding."));
}
