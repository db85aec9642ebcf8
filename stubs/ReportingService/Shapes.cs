/*
 * Declares immutable positional records for request and reply bodies, plus two
 * JsonSerializerOptions built on web defaults. Reply keeps those defaults. Strict turns
 * case-insensitive matching off, refuses unmapped members, requires constructor parameters,
 * enforces nullable annotations and caps nesting at 32. Read deserializes a byte body with Strict
 * and returns null when the serializer throws a JsonException.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using NorreVio.Reporting.Contracts;

namespace NorreVio.ReportingService;

// The JSON shapes of /reporting/v1/, as the desktop client encodes and decodes them (camelCase,
// every member written, nothing more).

internal sealed record Enrollment(Guid TesterId, Guid DeviceId, bool Replay);
internal sealed record AccessToken(string Token, Guid TesterId, Guid DeviceId, DateTimeOffset ExpiresAtUtc);
internal sealed record ExchangeRequest(string DeviceId, string Secret);
internal sealed record RotateRequest(string PredecessorId, string Proof, string SuccessorSecret, string ReplacementCommandId);

internal sealed record ReportingPolicy(string PolicyVersion, string Schema, long MaximumLogicalBytes, int MaximumMetadataBytes, int MaximumAttachments, int Quota, int RollingSeconds, int ExpirySeconds, int MinNonFinalChunkBytes, int MaxChunkBytes, string NoticeVersion, string Audience);
internal sealed record ClassificationPolicy(string Schema, string CatalogVersion, string[] AcceptedTypes);
internal sealed record SubjectPolicy(string Schema, string CatalogVersion, string[] AcceptedTypes, string[] SubjectKinds);
internal sealed record QuotaStatus(long Accepted, long Reserved, long Available, DateTimeOffset AsOfUtc, DateTimeOffset? PotentialNextAtUtc, bool ContingentOnProgress);

internal sealed record ReportProduct(string Name, string Version, string SourceDigest, string DesktopSha256, string CoreSha256);
internal sealed record ReportIssue(string Id, string Category, string Severity, string Scope, string? AffectedAlias, string Description, string Impact, string Resolution, string? TechnicalDetails);
internal sealed record ReportDiagnostic(string Area, string Key, string Value);
internal sealed record ReportAttachment(string AttachmentId, string Name, string Kind, string MediaType, long Length, string Sha256, int? Width, int? Height);
internal sealed record ReportConsent(string NoticeVersion, bool Reviewed, string AttachmentManifestSha256);
internal sealed record ReportDocument(
    string Schema, string ClientDraftId, string CreatedUtc, ReportProduct Product, string Mode,
    string Description, string Reproduction, string? Contact, ReportIssue[] Issues,
    ReportDiagnostic[] Diagnostics, ReportAttachment[] Attachments, ReportConsent Consent,
    ReportClassification? Classification = null, ReportSubject? Subject = null);

internal sealed record ConfirmedRange(long Offset, int Length, string Sha256, Guid ObjectId, DateTimeOffset AdoptedAtUtc);
internal sealed record RemoteAttachment(ReportAttachment Manifest, long ConfirmedPrefix, ConfirmedRange[] Ranges);
internal sealed record AcceptedAttachment(string AttachmentId, long Length, string Sha256);
internal sealed record AcceptanceReceipt(
    string Schema, Guid ReceiptId, Guid ReportId, Guid SessionId, string ClientDraftId, Guid TesterId,
    DateTimeOffset AcceptedAtUtc, string MetadataSha256, string AttachmentManifestSha256, long LogicalBytes,
    AcceptedAttachment[] Attachments, string PolicyVersion, string InitialAnalysisState);
internal sealed record UploadStatus(
    Guid SessionId, Guid TesterId, Guid ClientDraftId, string State, long Generation, long Revision,
    string MetadataSha256, string AttachmentManifestSha256, long LogicalBytes, long ConfirmedMetadataBytes,
    DateTimeOffset LastActivityUtc, DateTimeOffset ExpiresAtUtc, DateTimeOffset AsOfUtc, bool DeadlineEligible,
    bool ReconciliationPending, string NoticeVersion, string Audience, string CleanupState, string IntegrityCode,
    Guid? FinalizationCommandId, RemoteAttachment[] Attachments, AcceptanceReceipt? Receipt);
internal sealed record FinalizeRequest(string FinalMetadataSHA256, string CommandId);
internal sealed record CommandRequest(string CommandId);

internal sealed record SupportMessagePage(SupportMessage[] Items, long ThroughRead, long NextAfter, bool HasMore);
internal sealed record SupportAck(string Result);
internal sealed record SupportUnread(int Tickets);
internal sealed record ReplyRequest(string CommandId, string Body);
internal sealed record ReadMessagesRequest(string ExpectedRevision, long[] Sequences);
internal sealed record ReadRevisionRequest(string ExpectedRevision);

internal sealed record CommunityAuthor(Guid AuthorId, string DisplayName, bool Verified);
internal sealed record CommunityEntry(Guid ItemId, int Version, string Title, string Category,
    string PrimaryLanguage, string Subject, string Description, CommunityAuthor Author,
    int Pages, int Slots, int Variants, long PackageBytes, string? CoverSha256,
    DateTimeOffset PublishedUtc, long DownloadCount, bool Mine);
internal sealed record CommunityPage(CommunityEntry[] Items, string? NextCursor);
internal sealed record CommunityVersion(int Version, DateTimeOffset PublishedUtc, long PackageBytes);
internal sealed record CommunityDetail(CommunityEntry Item, CommunityVersion[] Versions);
internal sealed record CommunityIssue(string Code, string Field, string Detail);
internal sealed record CommunitySession(Guid SessionId, Guid ClientRequestId, string State, long PackageBytes,
    string PackageSha256, long ConfirmedBytes, DateTimeOffset ExpiresAtUtc, CommunityIssue[] Issues, Guid? ItemId, int? Version);
internal sealed record CommunityAccess(bool Downloaded, bool Previewed, bool Sounds);
internal sealed record CommunityPreviewRecord(bool Recorded);
internal sealed record CommunityDownloadRecord(bool Recorded, long DownloadCount);
internal sealed record CommunityWithdrawResult(Guid ItemId, string State, int Version, bool Replay);
internal sealed record CommunityMyReport(string State, Guid? ReportId, string? Reference, DateTimeOffset? AcceptedUtc, int? Version, Guid? ClientDraftId);
internal sealed record CommunityMetadata(string Schema, string Title, string Category, string PrimaryLanguage, string Subject, string Description)
{
    public const string Version = "norrevio.community.metadata/1";
}
internal sealed record CommunityPublishTarget(Guid ItemId, int BaseVersion);
internal sealed record PublicationRequest(string ClientRequestId, long PackageBytes, string PackageSha256, CommunityMetadata Metadata, Guid? ItemId, int? BaseVersion);
internal sealed record CommunityCommand(string Command);
internal sealed record CommunityRequest(string Request);
internal sealed record WithdrawRequest(string Request, int BaseVersion);
internal sealed record CommunityPreviewSound(string File, string Sha256, long Length, string Location, Guid? PageId, Guid SlotId, Guid VariantId, double Seconds);
internal sealed record CommunityPreviewManifest(string Schema, string ProfileSha256, CommunityPreviewSound[] Reel);

internal static class Json
{
    /// <summary>Replies: web defaults (camelCase), every member written.</summary>
    public static readonly JsonSerializerOptions Reply = new(JsonSerializerDefaults.Web);

    /// <summary>Requests: a miscased or unknown member, a missing member or a misplaced null is refused.</summary>
    public static readonly JsonSerializerOptions Strict = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        MaxDepth = 32
    };

    public static T? Read<T>(byte[] body) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(body, Strict); }
        catch (JsonException) { return null; }
    }
}
