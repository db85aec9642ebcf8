/*
 * Holds one migration's formats, revisions, hashes, Base64 source, owner hash, optional observed
 * cover asset and phase.
 */
namespace NorreVio.Persistence;

using NorreVio.Core.Domain;

internal sealed record Profile8MigrationReceipt(
    int FormatVersion,
    Guid ProfileId,
    int SourceFormat,
    int TargetFormat,
    long SourceRevision,
    long TargetRevision,
    string SourceSha256,
    string TargetSha256,
    string SourceBytesBase64,
    string SourceOwnerSha256,
    OwnedAsset? ObservedCoverInventory,
    string Phase);
