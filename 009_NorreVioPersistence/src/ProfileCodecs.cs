/*
 * Validates profile bytes in a fixed order: strict UTF-8, then JSON parsing, then a recursive scan
 * for duplicate property names and malformed Unicode, then a positive integer formatVersion. It
 * then hands the bytes to the codec for that version and wraps the result in the matching
 * DecodedProfile subtype. Identify and Decode recognise versions 5 to 7, and the Complete variants
 * also accept 8. Profile5Codec.Decode calls Require, so its bytes are identified a second time.
 */
using System.Text;
using System.Text.Json;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

/// <summary>A profile document decoded by the codec of the format its bytes declare.</summary>
public abstract record DecodedProfile
{
    public abstract ProfileFormatVersion FormatVersion { get; }
}

public sealed record DecodedProfile5(ProfileDocument Document) : DecodedProfile
{
    public override ProfileFormatVersion FormatVersion => ProfileFormatVersion.Profile5;
}

public sealed record DecodedProfile6(Profile6Document Document) : DecodedProfile
{
    public override ProfileFormatVersion FormatVersion => ProfileFormatVersion.Profile6;
}

public sealed record DecodedProfile7(Profile7Document Document) : DecodedProfile
{
    public override ProfileFormatVersion FormatVersion => ProfileFormatVersion.Profile7;
}

public sealed record DecodedProfile8(Profile8Document Document) : DecodedProfile
{
    public override ProfileFormatVersion FormatVersion => ProfileFormatVersion.Profile8;
}

public static class ProfileCodecs
{
    /// <summary>
    /// Throws on invalid byte sequences instead of substituting replacement characters, which lets
    /// IdentifyCore reject bad UTF-8 up front.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Version 8 falls to the unsupported arm here, so Decode and Require reject Profile8 bytes.
    /// </summary>
    public static ProfileFormatVersion Identify(byte[] bytes) => IdentifyCore(bytes, includeProfile8: false);

    public static ProfileFormatVersion IdentifyComplete(byte[] bytes) => IdentifyCore(bytes, includeProfile8: true);

    private static ProfileFormatVersion IdentifyCore(byte[] bytes, bool includeProfile8)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        try
        {
            // Counting characters forces a full decode, so invalid UTF-8 throws here and is
            // rethrown as JsonException, matching the exception type used for other malformed
            // content.
            _ = StrictUtf8.GetCharCount(bytes);
        }
        catch (DecoderFallbackException exception)
        {
            throw new JsonException("Invalid UTF-8 Profile.", exception);
        }

        using var document = JsonDocument.Parse(bytes);
        // Runs before formatVersion is read, so a duplicated formatVersion is rejected instead of
        // one copy being used.
        Inspect(document.RootElement);
        // For example, 5.5 fails TryGetInt32, and 0 or -3 fail the lower bound. A value of 9
        // passes this check but then hits the unsupported arm.
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            !document.RootElement.TryGetProperty("formatVersion", out var formatVersion) ||
            formatVersion.ValueKind != JsonValueKind.Number ||
            !formatVersion.TryGetInt32(out var version) ||
            version < 1)
        {
            throw new JsonException("A positive integer formatVersion is required.");
        }

        return version switch
        {
            5 => ProfileFormatVersion.Profile5,
            6 => ProfileFormatVersion.Profile6,
            7 => ProfileFormatVersion.Profile7,
            8 when includeProfile8 => ProfileFormatVersion.Profile8,
            _ => throw new NotSupportedException($"Profile format {version} is unsupported."),
        };
    }

    public static DecodedProfile Decode(byte[] bytes) => Identify(bytes) switch
    {
        ProfileFormatVersion.Profile5 => new DecodedProfile5(Profile5Codec.Decode(bytes)),
        ProfileFormatVersion.Profile6 => new DecodedProfile6(Profile6Codec.Decode(bytes)),
        ProfileFormatVersion.Profile7 => new DecodedProfile7(Profile7Codec.Decode(bytes)),
        _ => throw new NotSupportedException(),
    };

    public static DecodedProfile DecodeComplete(byte[] bytes) => IdentifyComplete(bytes) switch
    {
        ProfileFormatVersion.Profile5 => new DecodedProfile5(Profile5Codec.Decode(bytes)),
        ProfileFormatVersion.Profile6 => new DecodedProfile6(Profile6Codec.Decode(bytes)),
        ProfileFormatVersion.Profile7 => new DecodedProfile7(Profile7Codec.Decode(bytes)),
        ProfileFormatVersion.Profile8 => new DecodedProfile8(Profile8Codec.Decode(bytes)),
        _ => throw new NotSupportedException(),
    };

    /// <summary>
    /// Because this goes through Identify, version-8 bytes throw from the version switch instead of
    /// from the mismatch check below.
    /// </summary>
    internal static void Require(byte[] bytes, ProfileFormatVersion expected)
    {
        if (Identify(bytes) != expected)
            throw new NotSupportedException($"The explicit {expected} codec cannot read this version.");
    }

    /// <summary>
    /// Each object gets its own name set, so the same name may appear in sibling or nested objects.
    /// Names compare ordinally, so "Name" and "name" are not duplicates.
    /// </summary>
    private static void Inspect(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                string name;
                // Reading the name unescapes it. An InvalidOperationException thrown there is
                // converted so callers see a single JsonException type.
                try { name = property.Name; }
                catch (InvalidOperationException exception)
                { throw new JsonException("Malformed Unicode property name.", exception); }
                if (!names.Add(name))
                    throw new JsonException("Duplicate JSON property: " + name);
                Inspect(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray()) Inspect(item);
        }
        else if (value.ValueKind == JsonValueKind.String)
        {
            // The result is discarded, because the call only forces unescaping so that malformed
            // string content fails here rather than later in a codec.
            try { value.GetString(); }
            catch (InvalidOperationException exception)
            { throw new JsonException("Malformed Unicode string.", exception); }
        }
    }
}
