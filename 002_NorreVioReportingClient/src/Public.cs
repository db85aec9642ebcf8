/*
 * Immutable records for an access token with its expiry, reporting limits, classification and
 * subject catalogs, and a quota snapshot; being records, each compares by value.
 */
using System;

namespace NorreVio.Reporting.Client;

public sealed record AccessToken(string Token, Guid TesterId, Guid DeviceId, DateTimeOffset ExpiresAtUtc);

public sealed record ReportingPolicy(string PolicyVersion,string Schema,long MaximumLogicalBytes,int MaximumMetadataBytes,int MaximumAttachments,int Quota,int RollingSeconds,int ExpirySeconds,int MinNonFinalChunkBytes,int MaxChunkBytes,string NoticeVersion,string Audience);

public sealed record ClassificationPolicy(string Schema,string CatalogVersion,string[] AcceptedTypes);
public sealed record SubjectPolicy(string Schema,string CatalogVersion,string[] AcceptedTypes,string[] SubjectKinds);
/// <summary>
/// PotentialNextAtUtc is the only nullable member here, so a status can carry no next time at all.
/// </summary>
public sealed record QuotaStatus(long Accepted,long Reserved,long Available,DateTimeOffset AsOfUtc,DateTimeOffset? PotentialNextAtUtc,bool ContingentOnProgress);
