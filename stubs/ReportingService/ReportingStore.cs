using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using NorreVio.Reporting.Contracts;

namespace NorreVio.ReportingService;

/// <summary>
/// A device the owner enrolled. The stand-in enrols none by itself: invitations are always refused,
/// so a device exists only where whoever runs the service adds one to <see cref="ReportingStore.Devices"/>.
/// </summary>
public sealed class EnrolledDevice(Guid testerId, Guid deviceId, string secret)
{
    public Guid TesterId { get; } = testerId;
    public Guid DeviceId { get; } = deviceId;
    internal byte[] SecretHash { get; set; } = ReportingStore.SecretHash(secret);
    internal byte[]? PreviousHash { get; set; }
    internal Guid? Rotation { get; set; }
}

internal sealed record Grant(string Token, Guid Tester, Guid Device, DateTimeOffset Expires);

internal sealed class UploadSession
{
    public required Guid Id, Tester, Draft;
    public required ReportDocument Document;
    public required byte[] Metadata;
    public required string MetadataHash, ManifestHash, Folder;
    public required long LogicalBytes;
    public required DateTimeOffset LastActivity, Expires;
    public string State = "Receiving", CleanupState = "None", IntegrityCode = "None";
    public long Generation = 1, Revision = 1;
    public Guid? FinalizeCommand;
    public Guid? DiscardCommand;
    public AcceptanceReceipt? Receipt;
    public readonly Dictionary<string, List<ConfirmedRange>> Ranges = new(StringComparer.Ordinal);
}

/// <summary>One accepted report as its tester sees it under "My reports".</summary>
internal sealed class Ticket
{
    public required Guid ReportId, Tester;
    public required string Reference, Subject, Description;
    public required string? Reproduction;
    public required DateTime ReceivedUtc;
    public required ReportClassification Classification;
    public required SupportAttachment[] Attachments;
    public required Guid? SubjectItem;
    public required int? SubjectVersion;
    public required Guid ClientDraftId;
    public string Status = "Received";
    public long Revision = 1, StatusRevision = 1, SeenRevision = 1;
    public readonly List<SupportMessage> Messages = [];
    public readonly HashSet<long> Read = [];
    public readonly Dictionary<Guid, long> Commands = [];
}

internal sealed class ItemVersion
{
    public required int Version;
    public required DateTimeOffset PublishedUtc;
    public required CommunityMetadata Metadata;
    public required string PackagePath, PackageSha256;
    public required long PackageBytes;
    public required PackageContents Contents;
}

internal sealed class Item
{
    public required Guid Id, Owner;
    public readonly List<ItemVersion> Versions = [];
    public string? WithdrawnBy;
    public long Downloads;
    public readonly HashSet<(Guid Tester, int Version)> DownloadedBy = [], PreviewedBy = [];
    public ItemVersion Current => Versions[^1];
}

internal sealed class Publication
{
    public required Guid Id, Tester, ClientRequestId;
    public required CommunityMetadata Metadata;
    public required long Bytes;
    public required string Sha256, Path;
    public required CommunityPublishTarget? Target;
    public required DateTimeOffset Expires;
    public string State = "Open";
    public long Confirmed;
    public string? FinalizeCommand;
    public CommunityIssue[] Issues = [];
    public Guid? ItemId;
    public int? Version;
    public readonly Dictionary<long, string> Chunks = [];
}

/// <summary>
/// Everything the service holds: enrolled devices, tokens, upload sessions and their bytes,
/// accepted reports with their tickets and messages, community items and publications. State
/// lives in memory; report and package bytes live in files under <see cref="Root"/>.
/// </summary>
public sealed class ReportingStore
{
    public const string PolicyVersion = "f16-s1-1";
    public const int Quota = 3, RollingSeconds = 86400, ExpirySeconds = 86400, MinChunk = 524288, MaxChunk = 1048576;
    public const long LogicalLimit = 200000000L;
    public const int MetadataLimit = 1048576;
    public static readonly TimeSpan TokenLifetime = TimeSpan.FromMinutes(15);

    public ReportingStore(string root, string audience, string noticeVersion)
    {
        Root = Path.GetFullPath(root);
        Audience = audience;
        NoticeVersion = noticeVersion;
        Directory.CreateDirectory(Root);
    }

    public string Root { get; }
    public string Audience { get; }
    public string NoticeVersion { get; }

    /// <summary>Enrolled devices by device id.</summary>
    public ConcurrentDictionary<Guid, EnrolledDevice> Devices { get; } = new();

    internal readonly object Gate = new();
    internal readonly Dictionary<string, Grant> Tokens = new(StringComparer.Ordinal);
    internal readonly Dictionary<Guid, UploadSession> Sessions = [];
    internal readonly Dictionary<Guid, Ticket> Tickets = [];
    internal readonly Dictionary<Guid, CommunityAuthor> Authors = [];
    internal readonly Dictionary<Guid, Item> Items = [];
    internal readonly Dictionary<Guid, Publication> Publications = [];

    internal static byte[] SecretHash(string secret) => SHA256.HashData(Encoding.UTF8.GetBytes(secret));

    internal static bool Matches(byte[]? hash, string secret) =>
        hash is not null && CryptographicOperations.FixedTimeEquals(hash, SecretHash(secret));

    public static string Hash(ReadOnlySpan<byte> value) => Convert.ToHexString(SHA256.HashData(value));

    internal static string NewToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Adds a message to a ticket: a tester's reply through the support route, or the support
    /// team's answer. A command id already used on the ticket adds nothing and reports a duplicate.
    /// </summary>
    public (string Result, SupportMessage Message) AddMessage(Guid report, string authorRole, string body, Guid command)
    {
        lock (Gate)
        {
            var ticket = Tickets[report];
            if (ticket.Commands.TryGetValue(command, out var known))
                return ("Duplicate", ticket.Messages.Single(m => m.Sequence == known));
            var message = new SupportMessage(Guid.NewGuid(), ticket.Messages.Count + 1, authorRole, body, DateTime.UtcNow);
            ticket.Messages.Add(message);
            ticket.Commands[command] = message.Sequence;
            ticket.Revision++;
            if (authorRole == "Tester") ticket.Read.Add(message.Sequence);
            return ("Created", message);
        }
    }

    internal CommunityAuthor Author(Guid tester)
    {
        if (!Authors.TryGetValue(tester, out var author))
            Authors[tester] = author = new CommunityAuthor(Guid.NewGuid(), "Tester " + tester.ToString("N")[..8], false);
        return author;
    }
}
