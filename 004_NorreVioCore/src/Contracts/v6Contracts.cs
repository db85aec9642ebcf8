using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

/// <summary>
/// Represents the kind of managed asset within the system.
/// </summary>
/// <remarks>The value indicates the managed asset type: <c>Audio</c> denotes an audio asset, while
/// <c>Image</c> denotes an image asset.</remarks>
public enum ManagedAssetKind { Audio, Cover }

/// <summary>
/// Represents the resolution of a managed asset, including its type and associated metadata.
/// </summary>
/// <param name="Kind">Selects the audio/image membership.</param>
/// <param name="OwnerProfileId">Authoritative profile owner.</param>
/// <param name="AssetId">Managed identity (not the audio sha).</param>
/// <param name="Audio">Reference when <paramref name="Kind"/> is audio.</param>
/// <param name="Cover">Reference when <paramref name="Kind"/> is image.</param>
public sealed record ManagedAssetResolution(ManagedAssetKind Kind, Guid OwnerProfileId, Guid AssetId, AssetReference? Audio, ProfileCoverReference? Cover);

/// <summary>
/// Represents the result of a profile migration operation, including the outcome status, migrated document, issue code,
/// details, and any cleanup warnings.
/// </summary>
/// <param name="Status">Outcome status.</param>
/// <param name="Document">Migrated document when status is succeeded.</param>
/// <param name="Issue">Specific issue code.</param>
/// <param name="Detail">Diagnostic message.</param>
/// <param name="CleanupWarning">Non-fatal staging cleanup diagnostic.</param>
public sealed record ProfileMigrationResult(ProfileMigrationStatus Status, Profile6Document? Document = null, ProfileMigrationIssue Issue = ProfileMigrationIssue.None, string? Detail = null, string? CleanupWarning = null)
{
    /// <summary>
    /// Gets a value indicating whether the operation was successful.
    /// </summary>
    public bool Success => Status is ProfileMigrationStatus.Applied or ProfileMigrationStatus.AlreadyCurrent;
}

/// <summary>
/// Represents the result of inspecting a stored profile for migration purposes.
/// </summary>
/// <remarks>This record is used to communicate the outcome of a migration inspection process, including the
/// original format version, the parsed content, appearance information, whether a receipt is present, and any relevant
/// details about the inspection.</remarks>
/// <param name="FormatVersion">Original format version keyword.</param>
/// <param name="Content">verified content</param>
/// <param name="Appearance">Verified appearance.</param>
/// <param name="ReceiptPresent">Whether a receipt file existed.</param>
/// <param name="Detail">Detail text.</param>
public sealed record ProfileMigrationInspection(int? FormatVersion, ProfileDocument Content, ProfileAppearance Appearance, bool ReceiptPresent, string? Detail);
