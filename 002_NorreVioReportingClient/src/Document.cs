/*
 * Defines the report records and ReportCandidate, which keeps a private copy of serialized report
 * metadata and validates it in its constructor. Validation runs in order: metadata size, required
 * description, catalog and identity rules, total logical size, then the consent manifest. The
 * metadata hash and manifest hash are set only after the earlier checks pass. Any failure throws
 * InvalidDataException tagged with a reporting presentation key.
 */
using NorreVio.Reporting.Contracts;
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace NorreVio.Reporting.Client;

public sealed record ReportDiagnostic(string Area, string Key, string Value);

public sealed record ReportAttachment(
    string AttachmentId, string Name, string Kind, string MediaType, long Length, string Sha256,
    int? Width, int? Height);

public sealed record ReportConsent(string NoticeVersion, bool Reviewed, string AttachmentManifestSha256);

public sealed record ReportDocument(
    string Schema, string ClientDraftId, string CreatedUtc, ReportProduct Product, string Mode,
    string Description, string Reproduction, string? Contact, ReportIssue[] Issues,
    ReportDiagnostic[] Diagnostics, ReportAttachment[] Attachments, ReportConsent Consent,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ReportClassification? Classification = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ReportSubject? Subject = null);

public sealed class ReportCandidate
{
    private readonly byte[] metadata;
    public ReadOnlyMemory<byte> Metadata => metadata;
    /// <summary>
    /// Calls Wire.Decode on the stored bytes at every access, so each Document use in the
    /// constructor decodes the metadata again.
    /// </summary>
    public ReportDocument Document => Wire.Decode<ReportDocument>(metadata);
    public string MetadataHash { get; }
    public string ManifestHash { get; }
    public long LogicalBytes { get; }

    public ReportCandidate(byte[] bytes)
    {
        // Accepts 1 to 1,048,576 bytes, so an empty array is rejected along with an oversized one.
        if (bytes.Length is <= 0 or > 1_048_576)
            throw ReportingPresentation.Attach<InvalidDataException>(
                new InvalidDataException("The report metadata exceeds its supported limit."),
                "Reporting.Validation.Candidate.MetadataLimit");
        // ToArray makes a new array, so later changes to the caller's array cannot alter the
        // validated metadata. It must run before any Document read, because Document decodes this
        // field.
        metadata = bytes.ToArray();
        // Only schemas /2 and /3 require a non-blank description.
        if (Document.Schema is "norrevio.f16.report/2" or "norrevio.f16.report/3"
            && string.IsNullOrWhiteSpace(Document.Description))
            throw ReportingPresentation.Attach<InvalidDataException>(
                new InvalidDataException("Describe what happened or what you would like to improve. The reviewed description cannot be empty."),
                "Reporting.Validation.Candidate.Description");
        // Schema /3 may carry no issues or diagnostics. A report may have up to 8 attachments,
        // each 1 to 200,000,000 bytes, with unique IDs.
        if (!ReportCatalog.ValidDocument(Document.Schema, Document.Classification, Document.Subject)
            || !ReportCatalog.AreaAllows(Document.Subject, Document.Classification)
            || !Wire.IsId(Document.ClientDraftId) || Document.Attachments.Length > 8
            || Document.Schema == "norrevio.f16.report/3" && (Document.Issues.Length != 0 || Document.Diagnostics.Length != 0)
            || Document.Attachments.Any(a => !Wire.IsId(a.AttachmentId) || a.Length is < 1 or > 200_000_000 || !Wire.IsHash(a.Sha256))
            || Document.Attachments.Select(a => a.AttachmentId).Distinct().Count() != Document.Attachments.Length)
            throw ReportingPresentation.Attach<InvalidDataException>(
                new InvalidDataException("The reviewed report identity is invalid."),
                "Reporting.Validation.Candidate.Identity");
        // For example, 1,000 bytes of metadata plus attachments of 150,000,000 and 49,999,500
        // bytes totals 200,000,500. That exceeds the limit, so the report is rejected.
        LogicalBytes = metadata.Length + Document.Attachments.Sum(a => a.Length);
        if (LogicalBytes > 200_000_000)
            throw ReportingPresentation.Attach<InvalidDataException>(
                new InvalidDataException("The complete report, including metadata, exceeds 200,000,000 bytes. Nothing was removed or truncated."),
                "Reporting.Validation.Candidate.CompleteLimit");
        MetadataHash = Wire.Hash(metadata);
        ManifestHash = Wire.ManifestHash(Document.Attachments);
        // Consent must be reviewed, and its recorded hash must equal the one computed from the
        // attachments. Any change to the attachment list after review therefore fails here.
        if (!Document.Consent.Reviewed || Document.Consent.AttachmentManifestSha256 != ManifestHash)
            throw ReportingPresentation.Attach<InvalidDataException>(
                new InvalidDataException("The reviewed attachment manifest does not match."),
                "Reporting.Validation.Candidate.Manifest");
    }
}
