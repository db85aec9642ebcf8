/*
 * Builds and checks a JSON receipt for converting one profile from format 5 to format 6. Create
 * decodes the source bytes, upgrades and encodes them, then decodes the result again to prove the
 * conversion round-trips, and returns the evidence with the phase set to "Prepared". Decode parses
 * a stored receipt and requires its bytes to be canonical. It then rebuilds the evidence from the
 * embedded source bytes and requires a field-for-field match with the stored receipt, apart from
 * Phase.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorreVio.Core.Domain;
namespace NorreVio.Persistence;
internal sealed record ProfileMigrationReceipt(int FormatVersion, Guid ProfileId, int SourceFormat,
    int TargetFormat, long SourceRevision, long TargetRevision, string SourceSha256,
    string TargetSha256, string SourceBytesBase64, string Phase);
internal sealed record MigrationEvidence(ProfileMigrationReceipt Receipt, byte[] Source, byte[] Target,
    Profile6Document Document);
internal static class MigrationReceiptCodec {
    internal const int Version = 1;
    /// <summary>
    /// Disallowing unmapped members and requiring constructor parameters makes extra or missing
    /// properties fail, and the fixed "\n" newline keeps Encode output byte-stable for comparisons.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true, NewLine = "\n", RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// Convert.ToHexString yields uppercase hex, so stored hashes must match that case exactly.
    /// </summary>
    internal static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    internal static byte[] Encode(ProfileMigrationReceipt receipt) => JsonSerializer.SerializeToUtf8Bytes(receipt, Options);
    internal static MigrationEvidence Decode(byte[] bytes, Guid id) {
        var receipt = JsonSerializer.Deserialize<ProfileMigrationReceipt>(bytes, Options) ?? throw new JsonException("Null migration receipt.");
        // Re-encoding and comparing bytes rejects any receipt whose whitespace, property order or
        // casing differs from Encode's output, even if it parses.
        if (receipt.FormatVersion != Version || receipt.ProfileId != id || receipt.SourceFormat != 5 || receipt.TargetFormat != 6 ||
            receipt.Phase is not ("Prepared" or "Verified") || !Encode(receipt).AsSpan().SequenceEqual(bytes))
            throw new JsonException("Invalid or noncanonical migration receipt.");
        var source = Convert.FromBase64String(receipt.SourceBytesBase64);
        var evidence = Create(source, id);
        // Phase is overridden before comparing because Create always produces "Prepared", while a
        // stored receipt may already say "Verified".
        if (Hash(source) != receipt.SourceSha256 || evidence.Receipt with { Phase = receipt.Phase } != receipt)
            throw new JsonException("Migration receipt does not describe its exact source and target.");
        // Returns the stored receipt so its phase is kept.
        return evidence with { Receipt = receipt };
    }
    internal static MigrationEvidence Create(byte[] source, Guid id) {
        var document = Profile5Codec.Decode(source);
        if (document.Id != id) throw new JsonException("Source identity does not match registration.");
        var upgraded = Profile6Document.FromProfile5(document);
        var target = Profile6Codec.Encode(upgraded);
        var verified = Profile6Codec.Decode(target);
        // Restores the source revision so a revision change made by the upgrade is not counted as
        // a content difference.
        var reencoded = verified.Content with { Revision = document.Revision };
        // Fails unless the content re-encodes to the same format 5 bytes, the appearance equals
        // the default presets, and the format 6 encoding is stable.
        if (!Profile5Codec.Encode(reencoded).AsSpan().SequenceEqual(Profile5Codec.Encode(document)) ||
            verified.Appearance != AppearancePresets.Create() ||
            !Profile6Codec.Encode(verified).AsSpan().SequenceEqual(target))
            throw new JsonException("Conversion did not preserve the exact content/preset contract.");
        return new MigrationEvidence(new ProfileMigrationReceipt(Version, id, 5, 6, document.Revision,
            upgraded.Content.Revision, Hash(source), Hash(target), Convert.ToBase64String(source),
            "Prepared"), source, target, verified);
    }
}
