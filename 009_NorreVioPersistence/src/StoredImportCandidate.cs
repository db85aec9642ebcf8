/*
 * Persists an import candidate as JSON and turns its stored profile back into domain objects on
 * demand. FormatVersion picks both the profile schema (through ProfileVersion) and the codec used
 * to decode it. Document decodes the profile once and caches every decoded part in one
 * ParsedProfile, which Appearance, Cover and Behavior then read. The prepared profile is decoded
 * separately, with its own version rule.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

internal sealed record StoredImportCandidate(int FormatVersion, Guid Id, long Revision, JsonElement Profile,
    ImportCandidatePhase Phase, StoredImportDiagnostic[] Diagnostics, OwnedAsset[] Assets,
    JsonElement? PreparedProfile = null, bool DestinationCreated = false, Guid? PromotionAttempt = null,
    bool AudioRetired = false, int? PreparedProfileFormatVersion = null, OwnedAsset? CoverAsset = null,
    bool CoverRetired = false, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ProfileFormatVersion = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] JsonElement? DiagnosticPresentation = null) {
    /// <summary>
    /// Maps the candidate format to the profile schema, e.g. FormatVersion 3 gives 7 and both 4 and
    /// 5 give 8. Any other value throws, and so do all members that depend on it.
    /// </summary>
    internal int ProfileVersion => FormatVersion switch { 1 => 5, 2 => 6, 3 => 7, 4 or 5 => 8,
        _ => throw new InvalidOperationException() };
    ParsedProfile? parsed;
    internal ProfileDocument Document {
        get {
            // Record copies made with `with` carry the parsed field along, so the cache is used
            // only while its Source still equals Profile.
            if (Volatile.Read(ref parsed) is { } cached && cached.Source.Equals(Profile)) return cached.Document;
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(Profile);
            // Only the codec for the stored schema is run. Format 1 gets no codec result and falls
            // through to DecodeV5, so it has no Appearance, Cover or Behavior.
            var v8 = ProfileVersion == 8 ? Profile8Codec.DecodeForImport(bytes) : null;
            var v7 = FormatVersion == 3 ? Profile7Codec.DecodeForImport(bytes) : null;
            var v6 = FormatVersion == 2 ? Profile6Codec.DecodeForImport(bytes) : null;
            cached = new(Profile, v8?.Content ?? v7?.Content ?? v6?.Content ?? Profile6Portability.DecodeV5(bytes),
                v8?.Appearance ?? v7?.Appearance ?? v6?.Appearance, v8?.Cover ?? v7?.Cover, v8?.Behavior);
            // Publishes all decoded parts as one object, so a reader sees a matching set of
            // document, appearance, cover and behavior.
            Volatile.Write(ref parsed, cached);
            return cached.Document;
        }
    }
    /// <summary>
    /// Reading Document first makes sure parsed is filled before it is dereferenced.
    /// </summary>
    internal ProfileAppearance? Appearance { get { _ = Document; return Volatile.Read(ref parsed)!.Appearance; } }
    internal ProfileCoverReference? Cover { get { _ = Document; return Volatile.Read(ref parsed)!.Cover; } }
    internal ProfileBehavior? Behavior { get { _ = Document; return Volatile.Read(ref parsed)!.Behavior; } }
    /// <summary>
    /// Assumes that a version 8 decode always supplies an Appearance.
    /// </summary>
    internal Profile8Document? Profile8 => ProfileVersion == 8 ? new(Document, Appearance!, Cover, Behavior) : null;
    /// <summary>
    /// Prefers the version 8 form, then version 7, and is null for older formats.
    /// </summary>
    internal CompleteApplicationProfile? CompleteProfile => Profile8 is { } v8 ? new(v8) : Profile7 is { } v7 ? new(v7) : null;
    internal Profile7Document? Profile7 => FormatVersion == 3 ? new(Document, Appearance!, Cover) : null;
    internal ImportCandidate Public => new(Id, Revision, Document, Phase, [.. Diagnostics.Select(d => d.ToDiagnostic())]) {
        Appearance = Appearance, ProfileFormatVersion = ProfileVersion, Cover = Cover, Behavior = Behavior, CandidateFormatVersion = FormatVersion,
        PreparedProfileFormatVersion = PreparedVersion, PromotionAttempt = PromotionAttempt };
    internal static JsonElement EncodeProfile(ProfileDocument profile)
        => JsonSerializer.SerializeToElement(JsonSerializer.Deserialize<JsonElement>(Profile6Portability.EncodeV5(profile)));
    internal static JsonElement EncodeProfile(ProfileDocument profile, ProfileAppearance? appearance) => appearance is null
        ? EncodeProfile(profile) : JsonSerializer.Deserialize<JsonElement>(Profile6Codec.EncodeForImport(new(profile, appearance)));
    internal static JsonElement EncodeProfile(Profile7Document profile) => JsonSerializer.Deserialize<JsonElement>(Profile7Codec.EncodeForImport(profile));
    internal static JsonElement EncodeProfile(Profile8Document profile) => JsonSerializer.Deserialize<JsonElement>(Profile8Codec.EncodeForImport(profile));
    internal static JsonElement EncodeProfile(CompleteApplicationProfile profile)
        => JsonSerializer.Deserialize<JsonElement>(CompleteProfilePortability.Encode(profile, true));
    /// <summary>
    /// Null when there is no prepared profile. Format 1 implies version 5; otherwise the stored
    /// version is used, and when that is null, PreparedDocument and PreparedBytes throw.
    /// </summary>
    internal int? PreparedVersion => PreparedProfile is null ? null : FormatVersion == 1 ? 5 : PreparedProfileFormatVersion;
    internal ProfileDocument PreparedDocument => PreparedVersion switch {
        5 => Profile6Portability.DecodeV5(JsonSerializer.SerializeToUtf8Bytes(PreparedProfile!.Value)),
        6 => Profile6Portability.DecodeV6(JsonSerializer.SerializeToUtf8Bytes(PreparedProfile!.Value)).Content,
        7 => Profile7Codec.Decode(JsonSerializer.SerializeToUtf8Bytes(PreparedProfile!.Value)).Content,
        8 => Profile8Codec.Decode(JsonSerializer.SerializeToUtf8Bytes(PreparedProfile!.Value)).Content,
        _ => throw new JsonException("Unsupported or missing prepared Profile version.") };
    internal byte[] PreparedBytes => PreparedVersion switch {
        5 => Profile6Portability.EncodeV5(PreparedDocument),
        6 => Profile6Portability.EncodeV6(Profile6Portability.DecodeV6(JsonSerializer.SerializeToUtf8Bytes(PreparedProfile!.Value))),
        7 => Profile7Codec.Encode(Profile7Codec.Decode(JsonSerializer.SerializeToUtf8Bytes(PreparedProfile!.Value))),
        8 => Profile8Codec.Encode(Profile8Codec.Decode(JsonSerializer.SerializeToUtf8Bytes(PreparedProfile!.Value))),
        _ => throw new JsonException("Unsupported or missing prepared Profile version.") };
    /// <summary>
    /// Source keeps the element that was decoded, so Document can tell whether the cache still
    /// matches Profile.
    /// </summary>
    private sealed record ParsedProfile(JsonElement Source, ProfileDocument Document, ProfileAppearance? Appearance,
        ProfileCoverReference? Cover, ProfileBehavior? Behavior);
}
