using System.Security.Cryptography;
using System.Text.Json;
using NorreVio.Core.Domain;

namespace NorreVio.Persistence;

/// <summary>How far a cover change has come; the order is the order of the steps.</summary>
public enum CoverOperationPhase
{
    Prepared,
    AssetAdmitted,
    DocumentPublished,
    DocumentVerified,
    OldAssetRetiring,
    Completed,
}

/// <summary>The exact bytes of a complete profile document a cover change starts from or publishes.</summary>
public sealed record CoverDocumentPin(int FormatVersion, long Revision, long Length, string Sha256)
{
    internal static CoverDocumentPin Of(CompleteApplicationProfile profile, byte[] bytes) =>
        new(profile.FormatVersion, profile.Content.Revision, bytes.Length, Convert.ToHexString(SHA256.HashData(bytes)));

    internal bool Matches(byte[] bytes) => bytes.Length == Length && Convert.ToHexString(SHA256.HashData(bytes)) == Sha256;
}

/// <summary>The durable record of one cover change of one profile, kept under its cover-operations folder.</summary>
public sealed record CoverOperationReceipt(int FormatVersion, Guid OwnerProfileId, Guid OperationId,
    ProfileCoverReference? OldCover, ProfileCoverReference? NewCover, CoverDocumentPin PreviousDocument,
    CoverDocumentPin TargetDocument, CoverOperationPhase Phase, long RequestGeneration, long ExpectedWorkingRevision,
    long ExpectedEffectiveRevision);

internal static class CoverReceiptCodec
{
    internal static byte[] Encode(CoverOperationReceipt receipt) => JsonSerializer.SerializeToUtf8Bytes(receipt, CvoPackage.Json);

    internal static CoverOperationReceipt Decode(byte[] bytes)
    {
        var receipt = JsonSerializer.Deserialize<CoverOperationReceipt>(bytes, CvoPackage.Json) ?? throw new JsonException("Null cover receipt.");
        if (receipt.FormatVersion != 1 || receipt.OwnerProfileId == Guid.Empty || receipt.OperationId == Guid.Empty ||
            !Enum.IsDefined(receipt.Phase) || !CvoPackage.ValidHash(receipt.PreviousDocument.Sha256) ||
            !CvoPackage.ValidHash(receipt.TargetDocument.Sha256) || receipt.RequestGeneration < 1)
            throw new JsonException("Invalid cover receipt.");
        if (!Encode(receipt).AsSpan().SequenceEqual(bytes)) throw new JsonException("Noncanonical cover receipt.");
        return receipt;
    }
}
