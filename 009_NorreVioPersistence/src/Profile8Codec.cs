/*
 * Writes a Profile8 document as JSON by layering it on the older formats. The document is reduced
 * step by step to Profile7 and then Profile6 form, and each form is checked. The Profile6 body and
 * the Profile7 cover are written first. The Profile8 trim, tactical keys, hide-overlay binding and
 * behavior follow.
 */
namespace NorreVio.Persistence;

using System.Text.Json;
using NorreVio.Core.Domain;

public static partial class Profile8Codec
{
    /// <summary>
    /// A fixed "\n" newline keeps the output bytes the same on every platform.
    /// </summary>
    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Indented = true,
        NewLine = "\n",
        MaxDepth = 64,
    };

    public static byte[] Encode(Profile8Document profile) => EncodeCore(profile, repairable: false);

    internal static byte[] EncodeForImport(Profile8Document profile) => EncodeCore(profile, repairable: true);

    /// <summary>
    /// In repairable mode, the Portability checks throw directly. Otherwise each Validation error
    /// message becomes an ArgumentException naming profile.
    /// </summary>
    private static byte[] EncodeCore(Profile8Document profile, bool repairable)
    {
        if (repairable) Profile8Portability.RequireAddressable(profile);
        else if (Profile8Validation.Error(profile) is { } error) throw new ArgumentException(error, nameof(profile));
        // Trim, TacticalKeys and HideOverlayBinding are cleared so the Profile7 checks see only
        // what that format can hold. The Profile8 fields are written later from the original
        // content.
        Profile7Document profile7 = new(
            VariantTrimming.Map(profile.Content, static variant => variant with
            {
                Settings = variant.Settings with { Trim = null },
            }) with { TacticalKeys = null, HideOverlayBinding = null },
            profile.Appearance,
            profile.Cover);
        if (repairable) Profile7Portability.RequireAddressable(profile7);
        else if (Profile7Validation.Error(profile7) is { } profile7Error) throw new ArgumentException(profile7Error, nameof(profile));
        Profile6Document profile6 = new(profile7.Content, profile7.Appearance);
        if (repairable) Profile6Portability.RequireAddressable(profile6);
        else if (Profile6Validation.Error(profile6) is { } profile6Error) throw new ArgumentException(profile6Error, nameof(profile));
        using MemoryStream stream = new();
        using (var writer = new Utf8JsonWriter(stream, WriterOptions))
        {
            writer.WriteStartObject();
            // FileOf receives 8, which is passed to the Profile6 body writer.
            Profile6Codec.WriteBody(writer, Profile6Codec.FileOf(profile6, 8));
            Profile7Codec.WriteCover(writer, profile7.Cover);
            Profile8TrimRepresentation.Write(writer, profile.Content);
            Profile8TacticalKeys.Write(writer, profile.Content.TacticalKeys);
            Profile8HideOverlayBinding.Write(writer, profile.Content.HideOverlayBinding);
            writer.WriteStartObject("behavior");
            writer.WriteString("visibility", profile.Behavior.Visibility.ToString());
            writer.WriteNumber("onDemandTimeoutMilliseconds", profile.Behavior.OnDemandTimeoutMilliseconds);
            writer.WriteBoolean("tacticalMouseEnabled", profile.Behavior.TacticalMouseEnabled);
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        // The writer is disposed before the buffer is read, so all of its output has been flushed
        // to the stream.
        return stream.ToArray();
    }

    public static Profile8Document Decode(byte[] bytes) => DecodeCore(bytes, repairableCover: false);

    internal static Profile8Document DecodeForImport(byte[] bytes) => DecodeCore(bytes, repairableCover: true);
}
