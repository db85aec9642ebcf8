/*
 * Checks JSON settings payloads and routes them to versioned codecs. Identification decodes strict
 * UTF-8, parses, rejects duplicate member names at any depth and requires a positive integer
 * formatVersion from a supported set. The decode methods pick a codec from formatVersion 3 plus
 * schemaRevision, otherwise use Representation.Settings, then run ConfigurationValidation on the
 * result. Encoding dispatches on SettingsSchemaRevision, and the Current variants also accept
 * revision 3.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

public static class SettingsCodecs
{
    public static int Identify(byte[] bytes) => IdentifyVersion(bytes, includeSettings4: false);

    internal static int IdentifyVersion(byte[] bytes, bool includeSettings4)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // The strict Utf8 encoding makes GetCharCount throw on malformed bytes, and that is
        // rethrown as JsonException so callers see one failure type.
        try { Utf8.GetCharCount(bytes); }
        catch (DecoderFallbackException ex) { throw new JsonException("Invalid UTF-8 Settings.", ex); }

        using var document = JsonDocument.Parse(bytes);
        // JsonDocument.Parse accepts repeated property names, so the whole tree is walked to
        // reject them before formatVersion is read.
        Inspect(document.RootElement);
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            !document.RootElement.TryGetProperty("formatVersion", out var versionElement) ||
            versionElement.ValueKind != JsonValueKind.Number ||
            !versionElement.TryGetInt32(out var version) ||
            version < 1)
            throw new JsonException("Settings requires a positive integer formatVersion.");
        var supported = version is 1 or 2 or 3;
        // Versions 4 to 7 are only accepted when includeSettings4 is set, and the public Identify
        // passes false, so it returns 1, 2 or 3.
        if (!supported && includeSettings4) supported = version is 4 or 5 or 6 or 7;
        if (!supported) throw new NotSupportedException("Unsupported Settings version.");
        return version;
    }

    private static void Inspect(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                // Names are compared ordinally per object: "a" and "A" may coexist, and the same
                // name in sibling objects is allowed.
                if (!names.Add(property.Name)) throw new JsonException("Duplicate Settings member.");
                Inspect(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray()) Inspect(item);
        }
    }

    public static ApplicationSettings Decode(byte[] bytes)
    {
        ApplicationSettings decoded;
        // Identify only lets 1 to 3 through, so the else branch handles versions 1 and 2. An
        // explicit schemaRevision of 3 throws here because the non-current lookup excludes it.
        if (Identify(bytes) == 3)
            decoded = IdentifySchemaRevision(bytes) == 2
                ? Settings3Schema2Codec.Decode(bytes)
                : Settings3Codec.Decode(bytes);
        else
            decoded = Representation.Settings(bytes);
        // Validation runs on every decoded result, whichever codec produced it.
        var error = ConfigurationValidation.Error(decoded);
        if (error is not null) throw new JsonException(error);
        return decoded;
    }

    public static ApplicationSettings DecodeCurrent(byte[] bytes)
    {
        ApplicationSettings decoded;
        if (Identify(bytes) == 3)
            decoded = IdentifyCurrentSchemaRevision(bytes) switch
            {
                1 => Settings3Codec.Decode(bytes),
                2 => Settings3Schema2Codec.Decode(bytes),
                3 => Settings3Schema3Codec.Decode(bytes),
                _ => throw new NotSupportedException("Unsupported Settings schema revision.")
            };
        else
            decoded = Representation.Settings(bytes);
        var error = ConfigurationValidation.Error(decoded);
        if (error is not null) throw new JsonException(error);
        return decoded;
    }

    public static int IdentifySchemaRevision(byte[] bytes) => IdentifySchemaRevisionCore(bytes, includeSchema3: false);

    public static int IdentifyCurrentSchemaRevision(byte[] bytes) => IdentifySchemaRevisionCore(bytes, includeSchema3: true);

    private static int IdentifySchemaRevisionCore(byte[] bytes, bool includeSchema3)
    {
        var version = Identify(bytes);
        using var document = JsonDocument.Parse(bytes);
        int revision;
        // A missing member means revision 1 for any formatVersion. A present member is only valid
        // with version 3. For example, schemaRevision 3 without includeSchema3 throws.
        if (!document.RootElement.TryGetProperty("schemaRevision", out var element))
            return 1;
        if (version != 3 ||
            element.ValueKind != JsonValueKind.Number ||
            !element.TryGetInt32(out revision) ||
            (revision != 2 && (!includeSchema3 || revision != 3)))
        {
            throw new JsonException("Unsupported explicit Settings schema revision; legacy schema1 omits the member.");
        }
        return revision;
    }

    /// <summary>
    /// Revision 3 falls to the default and throws here, and only EncodeCurrent routes it to its
    /// codec.
    /// </summary>
    public static byte[] Encode(ApplicationSettings settings) => settings.SettingsSchemaRevision switch
    {
        1 => Settings3Codec.Encode(settings),
        2 => Settings3Schema2Codec.Encode(settings),
        _ => throw new ArgumentException("Unsupported Settings schema revision.", nameof(settings))
    };

    public static byte[] EncodeCurrent(ApplicationSettings settings) => settings.SettingsSchemaRevision == 3
        ? Settings3Schema3Codec.Encode(settings)
        : Encode(settings);

    /// <summary>
    /// The first argument omits a byte-order mark and the second makes decoding throw on invalid
    /// bytes.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8 = new(false, true);
}
