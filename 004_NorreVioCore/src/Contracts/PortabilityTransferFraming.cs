/*
 * Immutable records that carry the outcome of a profile migration, a reason for leaving something
 * out of a cover, an export destination with a previous SHA-256 hash, and a catalog of recovery
 * entries alongside diagnostic strings.
 */
using System.Collections.Immutable;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public sealed record Profile7MigrationResult(
	Profile7MigrationStatus Status,
	Profile7Document? Document = null,
	ProfileMigrationIssue Issue = ProfileMigrationIssue.None,
	string? Detail = null,
	string? CleanupWarning = null,
	SafeProfile6Inspection? Safe6 = null,
	string? DurableSha256 = null)
{
	/// <summary>
	/// Only the Current and Migrated statuses count as success; any other status reports failure
	/// whatever the remaining fields hold.
	/// </summary>
	public bool Success => Status is Profile7MigrationStatus.Current or Profile7MigrationStatus.Migrated;
}

public sealed record CoverOmission(CoverOmissionReason Reason, string Detail, Guid? WorkerOperationId = null);

public sealed record ProfileExportDestination(string Path, string PreviousSha256);

public sealed record PortabilityRecoveryEntry(
	PortabilityRecoveryKind Kind,
	Guid OperationId,
	Guid ProfileId,
	string ReceiptSha256,
	string Detail);

public sealed record PortabilityRecoveryCatalog(
	ImmutableArray<PortabilityRecoveryEntry> Entries,
	ImmutableArray<string> Diagnostics);
