/*
 * Builds and verifies receipts for migrating one registered Profile7 document to Profile8. Create
 * checks the registration, decodes the source and checks cover ownership, then converts. It proves
 * by round trips that nothing was lost and returns the receipt in phase "Prepared" together with
 * the source bytes, target bytes and decoded document. Decode accepts a stored receipt only in its
 * exact canonical bytes. It then rebuilds the evidence from the embedded base64 source, the
 * recorded owner hash and the recorded cover, and requires the rebuilt receipt to match in every
 * member except phase.
 */
namespace NorreVio.Persistence;

using System.Text.Json;
using NorreVio.Core.Domain;
using Hashing = MigrationReceiptCodec;

internal sealed record Profile8MigrationEvidence(Profile8MigrationReceipt Receipt, byte[] Source, byte[] Target, Profile8Document Document);

/// <summary>Receipt3: the durable record of one registered Profile7 document migrated to Profile8.</summary>
internal static class Profile8MigrationReceiptCodec
{
    internal const int Version = 3;

    internal static byte[] Encode(Profile8MigrationReceipt receipt) => JsonSerializer.SerializeToUtf8Bytes(receipt, Options);

    internal static Profile8MigrationEvidence Create(byte[] source, Guid id, ProfileRegistration owner)
    {
        // Only an active registration whose id is the requested id may own the migration.
        if (owner.Id != id || owner.State != RegistrationState.Active) throw new JsonException("An active exact registered owner is required.");
        var old = Profile7Codec.Decode(source);
        // SingleOrDefault throws if two assets share the cover id, and yields null when none
        // matches; the private Create then refuses a null cover for a document that has one.
        var cover = old.Cover is null ? null : owner.Assets.SingleOrDefault(a => a.Id == old.Cover.AssetId);
        // The owner hash is computed here from the live registration, so Decode can re-derive the
        // evidence from the stored hash alone.
        return Create(source, id, Profile7MigrationReceiptCodec.ConsumedOwnerHash(owner, old.Content), cover);
    }

    private static Profile8MigrationEvidence Create(byte[] source, Guid id, string ownerHash, OwnedAsset? cover)
    {
        var old = Profile7Codec.Decode(source);
        // Guid.Empty is refused even when it matches the source id.
        if (id == Guid.Empty || old.Content.Id != id) throw new JsonException("Source identity does not match registration.");
        if (old.Cover is not null && (cover is null || cover.Id != old.Cover.AssetId || cover.Sha256 != old.Cover.Sha256 ||
                cover.Length != old.Cover.Length || cover.Retiring))
            throw new JsonException("The source cover is not exactly owned by the registration.");
        var target = Profile8Codec.Encode(Profile8Document.FromProfile7(old));
        var proposed = Profile8Codec.Decode(target);
        // Three checks must all pass. The cover must be unchanged. The decoded target, re-encoded
        // as Profile7 with the old revision, must give the same bytes as the source's own Profile7
        // encoding, so only the revision may differ. Re-encoding the decoded target must also
        // reproduce the target bytes.
        if (proposed.Cover != old.Cover ||
            !Profile7Codec.Encode(new Profile7Document(proposed.Content with { Revision = old.Content.Revision }, proposed.Appearance, proposed.Cover)).AsSpan().SequenceEqual(Profile7Codec.Encode(old)) ||
            !Profile8Codec.Encode(proposed).AsSpan().SequenceEqual(target))
            throw new JsonException("Conversion did not preserve complete Profile7 content, appearance and cover.");
        // Receipt members in order: version 3, profile id, formats 7 and 8, both revisions, both
        // hashes, the source as base64, the owner hash, the observed cover, then the phase.
        return new(new(Version, id, 7, 8, old.Content.Revision, proposed.Content.Revision, Hashing.Hash(source), Hashing.Hash(target),
            Convert.ToBase64String(source), ownerHash, cover, "Prepared"), source, target, proposed);
    }

    internal static Profile8MigrationEvidence Decode(byte[] bytes, Guid id)
    {
        var receipt = JsonSerializer.Deserialize<Profile8MigrationReceipt>(bytes, Options) ?? throw new JsonException("Null Profile8 migration receipt.");
        // Comparing Encode(receipt) with the input bytes enforces canonical form, so reordered
        // members, other whitespace or "\r\n" newlines are refused even when they carry the same
        // values.
        if (receipt.FormatVersion != Version || receipt.ProfileId != id || receipt.SourceFormat != 7 || receipt.TargetFormat != 8 ||
            receipt.Phase is not ("Prepared" or "Verified") || !CvoPackage.ValidHash(receipt.SourceOwnerSha256) || !Encode(receipt).AsSpan().SequenceEqual(bytes))
            throw new JsonException("Invalid or noncanonical Profile8 migration receipt.");
        var source = Convert.FromBase64String(receipt.SourceBytesBase64);
        var evidence = Create(source, id, receipt.SourceOwnerSha256, receipt.ObservedCoverInventory);
        // The rebuilt receipt is always "Prepared", so its phase is replaced by the stored one
        // before the record equality check, which lets a "Verified" receipt pass.
        if (Hashing.Hash(source) != receipt.SourceSha256 || evidence.Receipt with { Phase = receipt.Phase } != receipt)
            throw new JsonException("Profile8 migration receipt does not describe its exact source and target.");
        // Returns the stored receipt so its phase is kept.
        return evidence with { Receipt = receipt };
    }

    /// <summary>
    /// Disallowed unmapped members, required constructor parameters and respected nullable
    /// annotations make unknown, missing or wrongly null members fail deserialization.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        NewLine = "\n",
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
    };
}
