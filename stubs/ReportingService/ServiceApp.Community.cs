using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Net.Http.Headers;

namespace NorreVio.ReportingService;

public static partial class ServiceApp
{
    public const long PackageLimit = 100L * 1024 * 1024;
    public const int PublishChunk = 512 * 1024;
    const string PackageType = "application/vnd.norrevio.cvo", PreviewType = "application/vnd.norrevio.preview+zip";

    static readonly string[] Categories =
    [
        "memes", "music", "games", "sound_effects", "movies", "tv_series", "streamers",
        "youtube", "anime", "comedy", "politics", "sports", "other"
    ];

    static readonly string[] Languages =
    [
        "en", "ar", "cs", "da", "de", "el", "es", "fi", "fr", "hi", "hu", "id", "it", "ja", "ko",
        "nb-NO", "nl", "pl", "pt-BR", "pt-PT", "ro", "ru", "sk", "sv", "th", "tr", "uk", "vi",
        "zh-Hans", "zh-Hant", "other"
    ];

    static void MapCommunity(RouteGroupBuilder api, ReportingStore store)
    {
        api.MapGet("community/me", (HttpContext c) => Authorized(store, c, grant => Reply(store.Author(grant.Tester))));

        api.MapGet("community/items", (HttpContext c) => Authorized(store, c, grant =>
        {
            var query = c.Request.Query;
            string? text = query["q"], category = query["category"], language = query["language"], cursor = query["cursor"];
            var order = query["order"].Count == 0 ? "recent" : query["order"].ToString();
            var start = 0;
            if (!int.TryParse(query["limit"].Count == 0 ? "20" : query["limit"].ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out var limit) ||
                limit is < 1 or > 50 || order is not ("recent" or "downloads") ||
                cursor is not null && (!int.TryParse(cursor, NumberStyles.None, CultureInfo.InvariantCulture, out start) || start < 1))
                return Error(400, "invalid_query");
            var listed = store.Items.Values.Where(i => i.WithdrawnBy is null)
                .Where(i => query["mine"] != "true" || i.Owner == grant.Tester)
                .Where(i => category is null || i.Current.Metadata.Category == category)
                .Where(i => language is null || i.Current.Metadata.PrimaryLanguage == language)
                .Where(i => string.IsNullOrWhiteSpace(text) || new[] { i.Current.Metadata.Title, i.Current.Metadata.Subject, i.Current.Metadata.Description }
                    .Any(f => f.Contains(text.Trim(), StringComparison.OrdinalIgnoreCase)));
            listed = order == "downloads"
                ? listed.OrderByDescending(i => i.Downloads).ThenByDescending(i => i.Current.PublishedUtc).ThenBy(i => i.Id)
                : listed.OrderByDescending(i => i.Current.PublishedUtc).ThenBy(i => i.Id);
            var page = listed.Skip(start).Take(limit + 1).ToArray();
            return Reply(new CommunityPage([.. page.Take(limit).Select(i => Entry(store, i, i.Current, grant.Tester))],
                page.Length > limit ? (start + limit).ToString(CultureInfo.InvariantCulture) : null));
        }));

        api.MapGet("community/items/{item:guid}", (HttpContext c, Guid item) => Listed(store, c, item, null, (grant, i, _) =>
            Reply(new CommunityDetail(Entry(store, i, i.Current, grant.Tester), [.. i.Versions.Select(v => new CommunityVersion(v.Version, v.PublishedUtc, v.PackageBytes))]))));

        api.MapGet("community/items/{item:guid}/versions/{version:int}/cover", (HttpContext c, Guid item, int version) => Listed(store, c, item, version, (_, _, v) =>
            v.Contents.Cover is { } cover ? Blob(c, cover, v.Contents.CoverSha256!, "image/png") : Error(404, "not_found")));

        api.MapGet("community/items/{item:guid}/versions/{version:int}/preview", (HttpContext c, Guid item, int version) => Listed(store, c, item, version, (_, _, v) =>
            v.Contents.Preview is { } preview ? Blob(c, preview, v.Contents.PreviewSha256!, PreviewType) : Error(404, "not_found")));

        api.MapGet("community/items/{item:guid}/versions/{version:int}/package", (HttpContext c, Guid item, int version) => Listed(store, c, item, version, (_, _, v) =>
        {
            var total = v.PackageBytes;
            long first = 0, last = total - 1;
            var ranges = c.Request.GetTypedHeaders().Range;
            if (ranges is not null)
            {
                if (ranges.Unit != "bytes" || ranges.Ranges.Count != 1 || ranges.Ranges.Single().From is not { } from || from >= total)
                {
                    c.Response.Headers.ContentRange = "bytes */" + total.ToString(CultureInfo.InvariantCulture);
                    return Error(416, "range_not_satisfiable");
                }
                first = from;
                last = Math.Min(ranges.Ranges.Single().To ?? total - 1, total - 1);
            }
            var bytes = new byte[last - first + 1];
            using (var file = File.OpenRead(v.PackagePath))
            {
                file.Position = first;
                file.ReadExactly(bytes);
            }
            c.Response.Headers.ETag = new EntityTagHeaderValue("\"" + v.PackageSha256 + "\"").ToString();
            c.Response.Headers.AcceptRanges = "bytes";
            if (ranges is null) return Results.Bytes(bytes, PackageType);
            c.Response.Headers.ContentRange = new ContentRangeHeaderValue(first, last, total).ToString();
            return new Partial(bytes, PackageType);
        }));

        api.MapPost("community/items/{item:guid}/versions/{version:int}/downloads", async (HttpContext c, Guid item, int version) =>
        {
            var request = await Body(c, 4096) is { } body ? Json.Read<CommunityRequest>(body) : null;
            if (request is null || !IsId(request.Request)) return Error(400, "invalid_request");
            return Listed(store, c, item, version, (grant, i, v) =>
            {
                var recorded = i.DownloadedBy.Add((grant.Tester, v.Version));
                if (recorded) i.Downloads++;
                return Reply(new CommunityDownloadRecord(recorded, i.Downloads));
            });
        });

        api.MapPost("community/items/{item:guid}/versions/{version:int}/previews", async (HttpContext c, Guid item, int version) =>
        {
            var request = await Body(c, 4096) is { } body ? Json.Read<CommunityRequest>(body) : null;
            if (request is null || !IsId(request.Request)) return Error(400, "invalid_request");
            return Listed(store, c, item, version, (grant, i, v) => Reply(new CommunityPreviewRecord(i.PreviewedBy.Add((grant.Tester, v.Version)))));
        });

        api.MapGet("community/items/{item:guid}/my-access", (HttpContext c, Guid item) => Listed(store, c, item, null, (grant, i, _) =>
        {
            bool downloaded = i.DownloadedBy.Any(d => d.Tester == grant.Tester), previewed = i.PreviewedBy.Any(p => p.Tester == grant.Tester);
            return Reply(new CommunityAccess(downloaded, previewed, downloaded || previewed));
        }));

        api.MapGet("community/items/{item:guid}/my-report", (HttpContext c, Guid item) => Authorized(store, c, grant =>
        {
            if (!store.Items.ContainsKey(item)) return Error(404, "not_found");
            if (store.Tickets.Values.Where(t => t.Tester == grant.Tester && t.SubjectItem == item).OrderBy(t => t.ReceivedUtc).LastOrDefault() is { } ticket)
                return Reply(new CommunityMyReport("Reported", ticket.ReportId, ticket.Reference, new DateTimeOffset(ticket.ReceivedUtc, TimeSpan.Zero), ticket.SubjectVersion, ticket.ClientDraftId));
            if (store.Sessions.Values.FirstOrDefault(s => s.Tester == grant.Tester && s.State == "Receiving" && s.Document.Subject?.ItemId == item) is { } open)
                return Reply(new CommunityMyReport("InProgress", null, null, null, open.Document.Subject!.Version, open.Draft));
            return Reply(new CommunityMyReport("None", null, null, null, null, null));
        }));

        api.MapPost("community/items/{item:guid}/withdraw", async (HttpContext c, Guid item) =>
        {
            var request = await Body(c, 4096) is { } body ? Json.Read<WithdrawRequest>(body) : null;
            if (request is null || !IsId(request.Request) || Header(c, "Idempotency-Key") != request.Request) return Error(400, "invalid_request");
            return Authorized(store, c, grant =>
            {
                if (!store.Items.TryGetValue(item, out var i)) return Error(404, "not_found");
                if (i.Owner != grant.Tester) return Error(403, "not_owner");
                if (i.WithdrawnBy is not null)
                    return i.WithdrawnBy == request.Request ? Reply(new CommunityWithdrawResult(i.Id, "Withdrawn", i.Current.Version, true)) : Error(409, "item_withdrawn");
                if (request.BaseVersion != i.Current.Version) return Error(409, "version_conflict");
                i.WithdrawnBy = request.Request;
                return Reply(new CommunityWithdrawResult(i.Id, "Withdrawn", i.Current.Version, false));
            });
        });

        api.MapPost("community/publications", async (HttpContext c) =>
        {
            var request = await Body(c, 65536) is { } body ? Json.Read<PublicationRequest>(body) : null;
            if (request is null || !IsId(request.ClientRequestId) || Header(c, "Idempotency-Key") != request.ClientRequestId ||
                request.PackageBytes is < 1 or > PackageLimit || !IsHash(request.PackageSha256) || (request.ItemId is null) != (request.BaseVersion is null))
                return Error(400, "invalid_request");
            return Authorized(store, c, grant =>
            {
                var client = Guid.Parse(request.ClientRequestId);
                if (store.Publications.Values.FirstOrDefault(p => p.Tester == grant.Tester && p.ClientRequestId == client) is { } known)
                    return known.Sha256 == request.PackageSha256 && known.Bytes == request.PackageBytes ? Reply(Session(known)) : Error(409, "request_conflict");
                var id = Guid.NewGuid();
                var publication = new Publication
                {
                    Id = id, Tester = grant.Tester, ClientRequestId = client, Metadata = request.Metadata, Bytes = request.PackageBytes,
                    Sha256 = request.PackageSha256, Target = request.ItemId is { } item ? new CommunityPublishTarget(item, request.BaseVersion!.Value) : null, Expires = DateTimeOffset.UtcNow.AddSeconds(ReportingStore.ExpirySeconds),
                    Path = Path.Combine(store.Root, "publications", id.ToString("N") + ".cvo")
                };
                Directory.CreateDirectory(Path.GetDirectoryName(publication.Path)!);
                store.Publications[id] = publication;
                return Reply(Session(publication));
            });
        });

        api.MapGet("community/publications/{session:guid}", (HttpContext c, Guid session) => Publishing(store, c, session, p => Reply(Session(p))));

        api.MapPut("community/publications/{session:guid}/chunks/{offset:long}", async (HttpContext c, Guid session, long offset) =>
        {
            byte[]? bytes;
            try { bytes = await Body(c, PublishChunk); }
            catch (Exception e) when (e is IOException or OperationCanceledException or BadHttpRequestException) { return Results.Empty; }
            if (bytes is null) return Error(413, "chunk_too_large");
            var declared = Header(c, "X-Chunk-SHA256");
            if (!IsHash(declared)) return Error(400, "invalid_request");
            var hash = ReportingStore.Hash(bytes);
            if (hash != declared) return Error(400, "chunk_hash_mismatch");
            return Publishing(store, c, session, p =>
            {
                if (offset < p.Confirmed)
                    return p.Chunks.TryGetValue(offset, out var known) && known == hash ? Reply(new { session = Session(p) }) : Error(409, "offset_conflict");
                if (p.State is not ("Open" or "Uploading")) return Error(409, "session_closed");
                if (offset > p.Confirmed) return Error(409, "offset_mismatch");
                if (bytes.Length == 0 || offset + bytes.Length > p.Bytes) return Error(400, "chunk_out_of_bounds");
                using (var file = new FileStream(p.Path, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    file.Position = offset;
                    file.Write(bytes);
                }
                p.Chunks[offset] = hash;
                p.Confirmed += bytes.Length;
                p.State = "Uploading";
                return Reply(new { session = Session(p) });
            });
        });

        api.MapPost("community/publications/{session:guid}/finalize", async (HttpContext c, Guid session) =>
        {
            var request = await Body(c, 4096) is { } body ? Json.Read<CommunityCommand>(body) : null;
            if (request is null || !IsId(request.Command) || Header(c, "Idempotency-Key") != request.Command) return Error(400, "invalid_request");
            return Publishing(store, c, session, p =>
            {
                if (p.FinalizeCommand == request.Command) return Reply(Session(p));
                if (p.State is not ("Open" or "Uploading")) return Error(409, "session_closed");
                if (p.Confirmed != p.Bytes) return Error(409, "upload_incomplete");
                p.FinalizeCommand = request.Command;
                Publish(store, p);
                return Reply(Session(p));
            });
        });

        api.MapPost("community/publications/{session:guid}/discard", async (HttpContext c, Guid session) =>
        {
            var request = await Body(c, 4096) is { } body ? Json.Read<CommunityCommand>(body) : null;
            if (request is null || !IsId(request.Command) || Header(c, "Idempotency-Key") != request.Command) return Error(400, "invalid_request");
            return Publishing(store, c, session, p =>
            {
                if (p.State == "Published")
                    return Reply(new Dictionary<string, object> { ["code"] = "already_accepted", ["session"] = Session(p) }, 409);
                if (p.State is "Open" or "Uploading")
                {
                    p.State = "Discarded";
                    File.Delete(p.Path);
                }
                return Reply(new { session = Session(p) });
            });
        });
    }

    /// <summary>
    /// Checks the finished upload for real: its SHA-256, its listing metadata, its archive; then lists it
    /// as a new item or as the next version of the target the author named.
    /// </summary>
    static void Publish(ReportingStore store, Publication p)
    {
        var issues = new List<CommunityIssue>();
        using (var file = File.OpenRead(p.Path))
            if (file.Length != p.Bytes || Convert.ToHexString(SHA256.HashData(file)) != p.Sha256)
                issues.Add(new("package_hash_mismatch", "package", "The package does not match its SHA-256."));
        var m = p.Metadata;
        if (m.Schema != CommunityMetadata.Version) issues.Add(new("metadata_schema", "schema", "Unsupported metadata schema."));
        if (string.IsNullOrWhiteSpace(m.Title)) issues.Add(new("title_required", "title", "A title is required."));
        if (!Categories.Contains(m.Category)) issues.Add(new("category_unknown", "category", "Unknown category."));
        if (!Languages.Contains(m.PrimaryLanguage)) issues.Add(new("language_unknown", "primaryLanguage", "Unknown language."));
        Item? target = null;
        if (p.Target is { } named && (!store.Items.TryGetValue(named.ItemId, out target) || target.Owner != p.Tester || target.WithdrawnBy is not null || target.Current.Version != named.BaseVersion))
            issues.Add(new("target_conflict", "target", "The item to update is not the author's current version."));
        PackageContents? contents = null;
        if (issues.Count == 0)
            try { contents = PackageContents.Read(p.Path); }
            catch (InvalidDataException e) { issues.Add(new("package_invalid", "package", e.Message)); }
        if (issues.Count != 0 || contents is null)
        {
            p.State = "Rejected";
            p.Issues = [.. issues];
            File.Delete(p.Path);
            return;
        }
        if (target is null)
        {
            var id = Guid.NewGuid();
            target = store.Items[id] = new Item { Id = id, Owner = p.Tester };
        }
        var version = target.Versions.Count + 1;
        var path = Path.Combine(store.Root, "packages", target.Id.ToString("N"), version.ToString(CultureInfo.InvariantCulture) + ".cvo");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.Move(p.Path, path);
        target.Versions.Add(new ItemVersion
        {
            Version = version, PublishedUtc = DateTimeOffset.UtcNow, Metadata = m, PackagePath = path, PackageSha256 = p.Sha256,
            PackageBytes = p.Bytes, Contents = contents
        });
        p.State = "Published";
        p.ItemId = target.Id;
        p.Version = version;
    }

    static CommunitySession Session(Publication p) =>
        new(p.Id, p.ClientRequestId, p.State, p.Bytes, p.Sha256, p.Confirmed, p.Expires, p.Issues, p.ItemId, p.Version);

    static CommunityEntry Entry(ReportingStore store, Item i, ItemVersion v, Guid caller) => new(
        i.Id, v.Version, v.Metadata.Title, v.Metadata.Category, v.Metadata.PrimaryLanguage, v.Metadata.Subject, v.Metadata.Description,
        store.Author(i.Owner), v.Contents.Pages, v.Contents.Slots, v.Contents.Variants, v.PackageBytes, v.Contents.CoverSha256,
        v.PublishedUtc, i.Downloads, i.Owner == caller);

    /// <summary>A listed (not withdrawn) item, and the named version of it when one is given.</summary>
    static IResult Listed(ReportingStore store, HttpContext c, Guid item, int? version, Func<Grant, Item, ItemVersion, IResult> action) =>
        Authorized(store, c, grant =>
        {
            if (!store.Items.TryGetValue(item, out var i) || i.WithdrawnBy is not null) return Error(404, "not_found");
            var v = version is null ? i.Current : i.Versions.FirstOrDefault(x => x.Version == version);
            return v is null ? Error(404, "not_found") : action(grant, i, v);
        });

    static IResult Publishing(ReportingStore store, HttpContext c, Guid session, Func<Publication, IResult> action) => Authorized(store, c, grant =>
        store.Publications.TryGetValue(session, out var p) && p.Tester == grant.Tester ? action(p) : Error(404, "not_found"));

    /// <summary>Exact bytes under a strong ETag holding their SHA-256.</summary>
    static IResult Blob(HttpContext c, byte[] bytes, string sha256, string type)
    {
        c.Response.Headers.ETag = "\"" + sha256 + "\"";
        return Results.Bytes(bytes, type);
    }

    sealed class Partial(byte[] bytes, string type) : IResult
    {
        public Task ExecuteAsync(HttpContext c)
        {
            c.Response.StatusCode = StatusCodes.Status206PartialContent;
            c.Response.ContentType = type;
            c.Response.ContentLength = bytes.Length;
            return c.Response.Body.WriteAsync(bytes).AsTask();
        }
    }
}
