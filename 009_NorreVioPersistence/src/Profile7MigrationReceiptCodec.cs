/*
 * Builds and checks the receipt for migrating a Profile6 document to Profile7. Both the public
 * Create and Decode end in the private Create. That method converts the source, proves by
 * round-tripping that nothing was lost, and fills a Prepared receipt. Decode accepts only
 * canonical receipt bytes, then rebuilds the receipt from its embedded source and requires the
 * rebuilt receipt to match.
 */
namespace NorreVio.Persistence;

using System.Text.Json;
using NorreVio.Core.Domain;
using Hashing = MigrationReceiptCodec;

internal static class Profile7MigrationReceiptCodec
{
    internal const int Version = 2;
    /// <summary>
    /// Assets are sorted by Id first, so the hash does not depend on the order the registration
    /// lists them in.
    /// </summary>
    internal static string OwnerHash(ProfileRegistration owner) => Hashing.Hash(RegistryRepresentation.Encode([owner with { Assets = [.. owner.Assets.OrderBy(a => a.Id)] }]));
    internal static string ConsumedOwnerHash(ProfileRegistration owner, ProfileDocument content)
    {
        // Only asset ids referenced by some slot variant are kept, so assets the owner holds but
        // the content never uses do not affect the hash.
        var ids = SlotOwnership.EnumerateSlots(content).SelectMany(static s => s.Slot.Variants).Select(static v => v.Asset.AssetId).ToHashSet();
        return OwnerHash(owner with { Assets = [.. owner.Assets.Where(a => ids.Contains(a.Id))] });
    }
    internal static byte[] Encode(Profile7MigrationReceipt receipt) => JsonSerializer.SerializeToUtf8Bytes(receipt, Options);
    /// <summary>
    /// An owner whose Id differs from id, or whose State is not Active, is rejected before the
    /// source is decoded.
    /// </summary>
    internal static Profile7MigrationEvidence Create(byte[] source, Guid id, ProfileRegistration owner) => owner.Id != id || owner.State != RegistrationState.Active ? throw new JsonException("An active exact registered owner is required.") : Create(source, id, ConsumedOwnerHash(owner, Profile6Codec.Decode(source).Content));
    internal static Profile7MigrationEvidence Decode(byte[] bytes, Guid id)
    {
        var receipt = JsonSerializer.Deserialize<Profile7MigrationReceipt>(bytes, Options) ?? throw new JsonException("Null Profile7 migration receipt.");
        // The last test re-serializes the parsed receipt and compares bytes, so any difference in
        // whitespace or property order makes it invalid.
        if (receipt.FormatVersion != Version || receipt.ProfileId != id || receipt.SourceFormat != 6 || receipt.TargetFormat != 7 ||
            receipt.Phase is not ("Prepared" or "Verified") || !CvoPackage.ValidHash(receipt.SourceOwnerSha256) || !Encode(receipt).AsSpan().SequenceEqual(bytes))
            throw new JsonException("Invalid or noncanonical Profile7 migration receipt.");
        var source = Convert.FromBase64String(receipt.SourceBytesBase64);
        var evidence = Create(source, id, receipt.SourceOwnerSha256);
        // The rebuilt receipt is always Prepared, so its Phase is overwritten with the stored one
        // before the records are compared.
        if (Hashing.Hash(source) != receipt.SourceSha256 || evidence.Receipt with { Phase = receipt.Phase } != receipt)
            throw new JsonException("Profile7 migration receipt does not describe its exact source and target.");
        return evidence with { Receipt = receipt };
    }
    private static Profile7MigrationEvidence Create(byte[] source, Guid id, string ownerHash)
    {
        var old = Profile6Codec.Decode(source);
        if (id == Guid.Empty || old.Content.Id != id) throw new JsonException("Source identity does not match registration.");
        var target = Profile7Codec.Encode(Profile7Document.FromProfile6(old));
        var proposed = Profile7Codec.Decode(target);
        // The proposed document must have no cover. Back in Profile6 form with the old revision,
        // it must encode to the same bytes as the source. Re-encoded as Profile7, it must
        // reproduce the target bytes.
        if (proposed.Cover is not null || !Profile6Codec.Encode(new Profile6Document(proposed.Content with { Revision = old.Content.Revision }, proposed.Appearance)).AsSpan().SequenceEqual(Profile6Codec.Encode(old)) || !Profile7Codec.Encode(proposed).AsSpan().SequenceEqual(target)) throw new JsonException("Conversion did not preserve complete Profile6 content and appearance.");
        return new(new(Version, id, 6, 7, old.Content.Revision, proposed.Content.Revision, Hashing.Hash(source), Hashing.Hash(target), Convert.ToBase64String(source), ownerHash, "Prepared"), source, target, proposed);
    }
    /// <summary>
    /// These strict settings make the byte-equality test in Decode meaningful, and they reject
    /// unknown properties.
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
