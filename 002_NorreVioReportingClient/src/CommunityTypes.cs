using System.Buffers;
using System.Net.Http.Headers;
using System.Text.Json;
using NorreVio.Reporting.Contracts;

namespace NorreVio.Reporting.Client;

/// <summary>커뮤니티 빌딩 블록 작성자.</summary>
public sealed record CommunityAuthor(Guid AuthorId, string DisplayName, bool Verified);

/// <summary>커뮤니티 카탈로그 항목(목록/상세 공용).</summary>
public sealed record CommunityEntry(Guid ItemId, int Version, string Title, string Category,
    string PrimaryLanguage, string Subject, string Description, CommunityAuthor Author,
    int Pages, int Slots, int Variants, long PackageBytes, string? CoverSha256,
    DateTimeOffset PublishedUtc, long DownloadCount, bool Mine);

/// <summary>커뮤니티 목록(페이지 + 다음 커서).</summary>
public sealed record CommunityPage(CommunityEntry[] Items, string? NextCursor);

/// <summary>버전 이력 항목.</summary>
public sealed record CommunityVersion(int Version, DateTimeOffset PublishedUtc, long PackageBytes);

/// <summary>항목 상세 + 버전 목록.</summary>
public sealed record CommunityDetail(CommunityEntry Item, CommunityVersion[] Versions);
