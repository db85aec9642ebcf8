/*
 * Result records for profile-8 application evidence, cover changes and migration. Each pairs a
 * status with an optional document, hash and detail, and evidence and migration can also carry a
 * profile-7 inspection with its source hash.
 */
using NorreVio.Core.Domain;
using System.Collections.Immutable;

namespace NorreVio.Core.Contracts;

public sealed record Profile8ApplicationEvidence(
    RestorationProfileStatus Status,
    Profile8Document? Profile = null,
    string? Sha256 = null,
    int? FormatVersion = null,
    long? Revision = null,
    SafeProfile7Inspection? Safe7 = null,
    string? Detail = null)
{
    /// <summary>
    /// Summary sits outside the positional parameters, so it defaults to null and is set only
    /// through an initializer or a with-expression.
    /// </summary>
    public ProfileCatalogSummary? Summary { get; init; }
}

public sealed record SafeProfile7Inspection(
    Profile7Document Document,
    string SourceSha256,
    bool ReceiptPresent);

public sealed record Profile8CoverChangeResult(
    ProfileCoverChangeStatus Status,
    Guid? OperationId = null,
    Profile8Document? Target = null,
    string? TargetSha256 = null,
    string? Detail = null);

public sealed record Profile8MigrationResult(
    Profile8MigrationStatus Status,
    Profile8Document? Document = null,
    ProfileMigrationIssue Issue = ProfileMigrationIssue.None,
    string? Detail = null,
    string? CleanupWarning = null,
    SafeProfile7Inspection? Safe7 = null,
    string? DurableSha256 = null)
{
    /// <summary>
    /// Current counts as success alongside Migrated, so a profile already at the current format
    /// succeeds without migrating, and every other status is a failure.
    /// </summary>
    public bool Success => Status is Profile8MigrationStatus.Migrated or Profile8MigrationStatus.Current;
}
