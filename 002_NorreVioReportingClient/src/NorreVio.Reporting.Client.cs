/*
 * Declares the upload-status snapshot record and the exception type used for failed reporting
 * operations; the exception keeps a numeric status and a code beside a fixed message.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorreVio.Reporting.Contracts;

namespace NorreVio.Reporting.Client;
/// <summary>
/// Positional record equality compares each field, but the Attachments array is compared by
/// reference, so two snapshots with equal attachment contents in separate arrays are unequal.
/// </summary>
public sealed record UploadStatus(Guid SessionId, Guid TesterId, Guid ClientDraftId, string State, long Generation, long Revision, string MetadataSha256, string AttachmentManifestSha256, long LogicalBytes, long ConfirmedMetadataBytes, DateTimeOffset LastActivityUtc, DateTimeOffset ExpiresAtUtc, DateTimeOffset AsOfUtc, bool DeadlineEligible, bool ReconciliationPending, string NoticeVersion, string Audience, string CleanupState, string IntegrityCode, Guid? FinalizationCommandId, RemoteAttachment[] Attachments, AcceptanceReceipt? Receipt);
/// <summary>
/// The message is the same for every failure, so callers must read Status and Code to tell failures
/// apart.
/// </summary>
public sealed class ReportingApiException:Exception { public ReportingApiException(int status,string code):base("The reporting service could not complete this operation."){Status=status;Code=code;} public int Status{get;} public string Code{get;} }
