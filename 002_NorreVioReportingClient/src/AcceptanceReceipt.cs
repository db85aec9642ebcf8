/*
 * Immutable positional records for an acceptance receipt, each listing its attachments by
 * identifier, length and SHA-256.
 */
namespace NorreVio.Reporting.Client;

/// <summary>
/// Record equality compares Attachments by array reference, not by contents.
/// </summary>
public sealed record AcceptanceReceipt(
    string Schema,
    Guid ReceiptId,
    Guid ReportId,
    Guid SessionId,
    string ClientDraftId,
    Guid TesterId,
    DateTimeOffset AcceptedAtUtc,
    string MetadataSha256,
    string AttachmentManifestSha256,
    long LogicalBytes,
    AcceptedAttachment[] Attachments,
    string PolicyVersion,
    string InitialAnalysisState);

public sealed record AcceptedAttachment(string AttachmentId, long Length, string Sha256);
