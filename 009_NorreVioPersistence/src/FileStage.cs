/*
 * Lists the checkpoints of asset copy, flush, delete, settings, cover, migration, portability and
 * restoration work as enum values numbered from zero in declaration order. Inserting or reordering
 * a member therefore renumbers every member after it.
 */
namespace NorreVio.Persistence;

/// <summary>Named points of a durable file operation at which <see cref="DocumentFiles.At"/> is reached.</summary>
internal enum FileStage
{
    BeforeAssetCopy,
    AssetChunkWritten,
    BeforeFlush,
    BeforeAssetPublish,
    BeforeOwnedAssetDelete,
    BeforeDelete,
    SettingsReopen,
    CoverAssetWritten,
    CoverAssetRegistered,
    CoverDocumentReopen,
    CoverReceiptReopen,
    CoverRetiring,
    CoverFileDeleted,
    CoverRegistryRemoved,
    MigrationSourceCaptured,
    MigrationReceiptReopen,
    MigrationRegistryVerified,
    MigrationTargetReopen,
    MigrationVerifiedReopen,
    MigrationBeforeResult,
    PortabilitySourceOpened,
    PortabilityContainerValidated,
    PortabilityPayloadValidated,
    PortabilityIdsAllocated,
    PortabilityCoverStaged,
    RestorationProfileRecheck,
}
