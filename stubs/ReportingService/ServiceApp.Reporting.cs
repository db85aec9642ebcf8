using System.Globalization;
using System.Text;
using NorreVio.Reporting.Contracts;

namespace NorreVio.ReportingService;

public static partial class ServiceApp
{
    static void MapReporting(RouteGroupBuilder api, ReportingStore store)
    {
        // The beta invitation is a licence check: this stand-in holds no invitation and refuses every one.
        api.MapPost("invitations/redeem", () => Error(403, "invitation_refused"));

        api.MapPost("auth/exchange", async (HttpContext c) =>
        {
            var request = await Body(c, 4096) is { } body ? Json.Read<ExchangeRequest>(body) : null;
            if (request is null || !IsId(request.DeviceId)) return Error(400, "invalid_request");
            lock (store.Gate)
            {
                if (!store.Devices.TryGetValue(Guid.Parse(request.DeviceId), out var device) || !ReportingStore.Matches(device.SecretHash, request.Secret))
                    return Error(401, "authentication_required");
                var now = DateTimeOffset.UtcNow;
                var grant = new Grant(ReportingStore.NewToken(), device.TesterId, device.DeviceId, now + ReportingStore.TokenLifetime);
                store.Tokens[grant.Token] = grant;
                return Reply(new AccessToken(grant.Token, grant.Tester, grant.Device, grant.Expires));
            }
        });

        api.MapPost("auth/rotate", async (HttpContext c) =>
        {
            var request = await Body(c, 4096) is { } body ? Json.Read<RotateRequest>(body) : null;
            if (request is null || !IsId(request.PredecessorId) || !IsId(request.ReplacementCommandId) || request.SuccessorSecret.Length < 32)
                return Error(400, "invalid_request");
            var command = Guid.Parse(request.ReplacementCommandId);
            lock (store.Gate)
            {
                if (!store.Devices.TryGetValue(Guid.Parse(request.PredecessorId), out var device))
                    return Error(401, "authentication_required");
                // The same rotation again, proven by either secret, confirms what was done.
                if (device.Rotation == command && ReportingStore.Matches(device.SecretHash, request.SuccessorSecret) &&
                    (ReportingStore.Matches(device.SecretHash, request.Proof) || ReportingStore.Matches(device.PreviousHash, request.Proof)))
                    return Reply(new Enrollment(device.TesterId, device.DeviceId, true));
                if (!ReportingStore.Matches(device.SecretHash, request.Proof)) return Error(401, "authentication_required");
                device.PreviousHash = device.SecretHash;
                device.SecretHash = ReportingStore.SecretHash(request.SuccessorSecret);
                device.Rotation = command;
                var now = DateTimeOffset.UtcNow;
                foreach (var old in store.Tokens.Values.Where(g => g.Device == device.DeviceId && g.Expires > now).ToArray())
                    store.Tokens[old.Token] = old with { Expires = now };
                return Reply(new Enrollment(device.TesterId, device.DeviceId, false));
            }
        });

        api.MapGet("policy", (HttpContext c) => Authorized(store, c, _ => Reply(new ReportingPolicy(
            ReportingStore.PolicyVersion, ReportCatalog.LegacySchema, ReportingStore.LogicalLimit, ReportingStore.MetadataLimit, 8,
            ReportingStore.Quota, ReportingStore.RollingSeconds, ReportingStore.ExpirySeconds, ReportingStore.MinChunk, ReportingStore.MaxChunk,
            store.NoticeVersion, store.Audience))));

        api.MapGet("policy/classification", (HttpContext c) => Authorized(store, c, _ => Reply(new ClassificationPolicy(
            ReportCatalog.ClassifiedSchema, ReportCatalog.Version, [ReportCatalog.Technical, ReportCatalog.Suggestion]))));

        api.MapGet("policy/subjects", (HttpContext c) => Authorized(store, c, _ => Reply(new SubjectPolicy(
            ReportCatalog.SubjectSchema, ReportCatalog.Version, [ReportCatalog.Content], [ReportSubject.CommunityItem]))));

        api.MapGet("quota", (HttpContext c) => Authorized(store, c, grant => Reply(QuotaOf(store, grant.Tester, DateTimeOffset.UtcNow))));

        api.MapPost("uploads", async (HttpContext c) =>
        {
            var body = await Body(c, ReportingStore.MetadataLimit);
            if (body is null) return Error(413, "metadata_too_large");
            var document = Json.Read<ReportDocument>(body);
            if (document is null || Invalid(store, document, body) || Header(c, "Idempotency-Key") != document.ClientDraftId)
                return Error(400, "invalid_report");
            lock (store.Gate)
            {
                if (Caller(store, c, out var error) is not { } grant) return error;
                var now = DateTimeOffset.UtcNow;
                var hash = ReportingStore.Hash(body);
                var draft = Guid.Parse(document.ClientDraftId);
                if (store.Sessions.Values.FirstOrDefault(s => s.Tester == grant.Tester && s.Draft == draft) is { } known)
                {
                    Expire(known, now);
                    return known.MetadataHash == hash ? Reply(Status(store, known, now)) : Error(409, "draft_conflict");
                }
                if (document.Subject is { } subject && SubjectRefusal(store, grant.Tester, subject) is { } refusal)
                    return Error(409, refusal);
                if (QuotaOf(store, grant.Tester, now).Available < 1) return Error(429, "report_quota_unavailable");
                var id = Guid.NewGuid();
                var session = new UploadSession
                {
                    Id = id, Tester = grant.Tester, Draft = draft, Document = document, Metadata = body, MetadataHash = hash,
                    ManifestHash = ManifestHash(document.Attachments), LogicalBytes = body.Length + document.Attachments.Sum(a => a.Length),
                    Folder = Path.Combine(store.Root, "uploads", id.ToString("N")), LastActivity = now, Expires = now.AddSeconds(ReportingStore.ExpirySeconds)
                };
                Directory.CreateDirectory(session.Folder);
                File.WriteAllBytes(Path.Combine(session.Folder, "metadata.json"), body);
                foreach (var attachment in document.Attachments) session.Ranges[attachment.AttachmentId] = [];
                store.Sessions[id] = session;
                return Reply(Status(store, session, now));
            }
        });

        api.MapGet("uploads", (HttpContext c) => Authorized(store, c, grant =>
        {
            if (c.Request.Query["state"] != "incomplete") return Error(400, "invalid_request");
            string? cursor = c.Request.Query["cursor"];
            if (cursor is not null && !IsId(cursor)) return Error(400, "invalid_cursor");
            var now = DateTimeOffset.UtcNow;
            var open = store.Sessions.Values.Where(s => s.Tester == grant.Tester).Select(s => { Expire(s, now); return s; })
                .Where(s => s.State is "Receiving" or "Finalizing" or "RecoveryRequired")
                .Where(s => cursor is null || s.Id.CompareTo(Guid.Parse(cursor)) > 0).OrderBy(s => s.Id).Take(21).ToArray();
            return Reply(new { items = open.Take(20).Select(s => Status(store, s, now)).ToArray(), next = open.Length > 20 ? open[19].Id : (Guid?)null });
        }));

        api.MapGet("uploads/by-draft/{draft}", (HttpContext c, string draft) => Authorized(store, c, grant =>
            IsId(draft) && store.Sessions.Values.FirstOrDefault(s => s.Tester == grant.Tester && s.Draft == Guid.Parse(draft)) is { } session
                ? Reply(Status(store, Expire(session, DateTimeOffset.UtcNow), DateTimeOffset.UtcNow)) : Error(404, "not_found")));

        api.MapGet("uploads/{session:guid}", (HttpContext c, Guid session) => Authorized(store, c, grant =>
            store.Sessions.TryGetValue(session, out var known) && known.Tester == grant.Tester
                ? Reply(Status(store, Expire(known, DateTimeOffset.UtcNow), DateTimeOffset.UtcNow)) : Error(404, "not_found")));

        api.MapPut("uploads/{session:guid}/attachments/{attachment}/chunks/{offset:long}", async (HttpContext c, Guid session, string attachment, long offset) =>
        {
            byte[]? bytes;
            try { bytes = await Body(c, ReportingStore.MaxChunk); }
            catch (Exception e) when (e is IOException or OperationCanceledException or BadHttpRequestException) { return Results.Empty; }
            if (bytes is null) return Error(413, "chunk_too_large");
            var declared = Header(c, "X-Chunk-SHA256");
            if (!IsHash(declared) || !IsId(attachment)) return Error(400, "invalid_request");
            var hash = ReportingStore.Hash(bytes);
            if (hash != declared) return Error(400, "chunk_hash_mismatch");
            lock (store.Gate)
            {
                if (Caller(store, c, out var error) is not { } grant) return error;
                var now = DateTimeOffset.UtcNow;
                if (!store.Sessions.TryGetValue(session, out var known) || known.Tester != grant.Tester) return Error(404, "not_found");
                if (!Consented(store, c, known)) return Error(400, "consent_mismatch");
                Expire(known, now);
                if (known.State != "Receiving") return Error(409, known.State == "Accepted" ? "already_accepted" : "session_not_receiving");
                if (known.Document.Attachments.FirstOrDefault(a => a.AttachmentId == attachment) is not { } manifest) return Error(404, "not_found");
                var ranges = known.Ranges[attachment];
                var prefix = ranges.Sum(r => (long)r.Length);
                if (offset < prefix)
                    return ranges.Any(r => r.Offset == offset && r.Length == bytes.Length && r.Sha256 == hash)
                        ? Reply(new { session = Status(store, known, now) }) : Error(409, "offset_conflict");
                if (offset > prefix) return Error(409, "offset_mismatch");
                if (bytes.Length == 0 || offset + bytes.Length > manifest.Length) return Error(400, "chunk_out_of_bounds");
                if (offset + bytes.Length < manifest.Length && bytes.Length < ReportingStore.MinChunk) return Error(400, "chunk_too_small");
                using (var file = new FileStream(Path.Combine(known.Folder, attachment + ".bin"), FileMode.OpenOrCreate, FileAccess.Write))
                {
                    file.Position = offset;
                    file.Write(bytes);
                }
                ranges.Add(new ConfirmedRange(offset, bytes.Length, hash, Guid.NewGuid(), now));
                known.LastActivity = now;
                known.Expires = now.AddSeconds(ReportingStore.ExpirySeconds);
                known.Revision++;
                return Reply(new { session = Status(store, known, now) });
            }
        });

        api.MapPost("uploads/{session:guid}/finalize", async (HttpContext c, Guid session) =>
        {
            var request = await Body(c, 4096) is { } body ? Json.Read<FinalizeRequest>(body) : null;
            if (request is null || !IsId(request.CommandId) || Header(c, "Idempotency-Key") != request.CommandId) return Error(400, "invalid_request");
            var command = Guid.Parse(request.CommandId);
            lock (store.Gate)
            {
                if (Caller(store, c, out var error) is not { } grant) return error;
                var now = DateTimeOffset.UtcNow;
                if (!store.Sessions.TryGetValue(session, out var known) || known.Tester != grant.Tester) return Error(404, "not_found");
                if (!Consented(store, c, known) || request.FinalMetadataSHA256 != known.MetadataHash) return Error(400, "consent_mismatch");
                Expire(known, now);
                if (known.State == "Accepted")
                    return known.FinalizeCommand == command ? Reply(known.Receipt!) : Error(409, "already_accepted");
                if (known.State != "Receiving") return Error(409, "session_not_receiving");
                if (known.Document.Attachments.Any(a => known.Ranges[a.AttachmentId].Sum(r => (long)r.Length) != a.Length))
                    return Error(409, "upload_incomplete");
                foreach (var attachment in known.Document.Attachments)
                {
                    var path = Path.Combine(known.Folder, attachment.AttachmentId + ".bin");
                    using var file = File.OpenRead(path);
                    if (file.Length != attachment.Length || Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(file)) != attachment.Sha256)
                    {
                        known.State = "RecoveryRequired";
                        known.IntegrityCode = "attachment_hash_mismatch";
                        known.Revision++;
                        return Error(409, "integrity_failed");
                    }
                }
                var report = Guid.NewGuid();
                known.Receipt = new AcceptanceReceipt("norrevio.f16.receipt/1", Guid.NewGuid(), report, known.Id, known.Document.ClientDraftId,
                    known.Tester, now, known.MetadataHash, known.ManifestHash, known.LogicalBytes,
                    [.. known.Document.Attachments.Select(a => new AcceptedAttachment(a.AttachmentId, a.Length, a.Sha256))],
                    ReportingStore.PolicyVersion, "Pending");
                known.State = "Accepted";
                known.FinalizeCommand = command;
                known.Revision++;
                var stored = Path.Combine(store.Root, "reports", report.ToString("N"));
                Directory.CreateDirectory(Path.GetDirectoryName(stored)!);
                Directory.Move(known.Folder, stored);
                known.Folder = stored;
                var document = known.Document;
                var firstLine = document.Description.Trim().Split('\n')[0].Trim();
                store.Tickets[report] = new Ticket
                {
                    ReportId = report, Tester = known.Tester, Reference = "NV-" + report.ToString("N")[..8].ToUpperInvariant(),
                    Subject = firstLine.Length > SupportPolicy.SubjectCharacters ? firstLine[..SupportPolicy.SubjectCharacters] : firstLine,
                    Description = document.Description, Reproduction = document.Reproduction.Length == 0 ? null : document.Reproduction,
                    ReceivedUtc = now.UtcDateTime,
                    Classification = document.Classification ?? new ReportClassification(ReportCatalog.Version, ReportCatalog.Technical, "other-technical"),
                    Attachments = [.. document.Attachments.Select(a => new SupportAttachment(a.Name, a.Kind, a.Length, true))],
                    SubjectItem = document.Subject?.ItemId, SubjectVersion = document.Subject?.Version, ClientDraftId = known.Draft
                };
                return Reply(known.Receipt);
            }
        });

        api.MapPost("uploads/{session:guid}/discard", async (HttpContext c, Guid session) =>
        {
            var request = await Body(c, 4096) is { } body ? Json.Read<CommandRequest>(body) : null;
            if (request is null || !IsId(request.CommandId) || Header(c, "Idempotency-Key") != request.CommandId) return Error(400, "invalid_request");
            lock (store.Gate)
            {
                if (Caller(store, c, out var error) is not { } grant) return error;
                var now = DateTimeOffset.UtcNow;
                if (!store.Sessions.TryGetValue(session, out var known) || known.Tester != grant.Tester) return Error(404, "not_found");
                Expire(known, now);
                if (known.State == "Accepted")
                    return Reply(new Dictionary<string, object> { ["code"] = "already_accepted", ["session"] = Status(store, known, now) }, 409);
                if (known.State is "Receiving" or "RecoveryRequired")
                {
                    known.State = "Cancelled";
                    known.DiscardCommand = Guid.Parse(request.CommandId);
                    Remove(known);
                }
                return Reply(new { session = Status(store, known, now) });
            }
        });

        api.MapGet("reports/{report:guid}/receipt", (HttpContext c, Guid report) => Authorized(store, c, grant =>
            store.Sessions.Values.FirstOrDefault(s => s.Tester == grant.Tester && s.Receipt?.ReportId == report) is { } known
                ? Reply(new { status = known.State, receipt = known.Receipt }) : Error(404, "not_found")));
    }

    /// <summary>Runs <paramref name="action"/> under the store's lock for an authenticated caller.</summary>
    internal static IResult Authorized(ReportingStore store, HttpContext c, Func<Grant, IResult> action)
    {
        lock (store.Gate) return Caller(store, c, out var error) is { } grant ? action(grant) : error;
    }

    static bool Consented(ReportingStore store, HttpContext c, UploadSession session) =>
        Header(c, "X-Reviewed-Metadata-SHA256") == session.MetadataHash && Header(c, "X-Consent-Notice-Version") == store.NoticeVersion &&
        IsId(Header(c, "Idempotency-Key"));

    /// <summary>An incomplete session past its deadline expires and gives its bytes and reservation back.</summary>
    static UploadSession Expire(UploadSession session, DateTimeOffset now)
    {
        if (session.State == "Receiving" && now >= session.Expires)
        {
            session.State = "Expired";
            Remove(session);
        }
        return session;
    }

    static void Remove(UploadSession session)
    {
        if (Directory.Exists(session.Folder)) Directory.Delete(session.Folder, true);
        session.CleanupState = "Removed";
        session.Revision++;
    }

    static UploadStatus Status(ReportingStore store, UploadSession s, DateTimeOffset now) => new(
        s.Id, s.Tester, s.Draft, s.State, s.Generation, s.Revision, s.MetadataHash, s.ManifestHash, s.LogicalBytes, s.Metadata.Length,
        s.LastActivity, s.Expires, now, s.State == "Receiving", false, store.NoticeVersion, store.Audience, s.CleanupState, s.IntegrityCode,
        s.FinalizeCommand,
        [.. s.Document.Attachments.Select(a => new RemoteAttachment(a, s.Ranges[a.AttachmentId].Sum(r => (long)r.Length), [.. s.Ranges[a.AttachmentId]]))],
        s.Receipt);

    /// <summary>Accepted reports in the rolling window and incomplete reservations share the quota.</summary>
    static QuotaStatus QuotaOf(ReportingStore store, Guid tester, DateTimeOffset now)
    {
        var mine = store.Sessions.Values.Where(s => s.Tester == tester).Select(s => Expire(s, now)).ToArray();
        var accepted = mine.Where(s => s.Receipt is { } r && r.AcceptedAtUtc > now.AddSeconds(-ReportingStore.RollingSeconds)).ToArray();
        var reserved = mine.Where(s => s.State is "Receiving" or "Finalizing" or "RecoveryRequired").ToArray();
        var available = Math.Max(0, ReportingStore.Quota - accepted.Length - reserved.Length);
        DateTimeOffset? next = available > 0 ? null : accepted.Select(s => s.Receipt!.AcceptedAtUtc.AddSeconds(ReportingStore.RollingSeconds))
            .Concat(reserved.Where(s => s.State == "Receiving").Select(s => s.Expires)).Order().Cast<DateTimeOffset?>().FirstOrDefault();
        return new QuotaStatus(accepted.Length, reserved.Length, available, now, next, available == 0 && reserved.Length > 0);
    }

    static string ManifestHash(IEnumerable<ReportAttachment> values) => ReportingStore.Hash(Encoding.UTF8.GetBytes(string.Concat(
        values.Select(a => a.AttachmentId + "\0" + a.Length.ToString(CultureInfo.InvariantCulture) + "\0" + a.Sha256 + "\n"))));

    /// <summary>The report rules of the catalog, limits, identities and the reviewed consent.</summary>
    static bool Invalid(ReportingStore store, ReportDocument d, byte[] body)
    {
        if (d.Schema is ReportCatalog.ClassifiedSchema or ReportCatalog.SubjectSchema && string.IsNullOrWhiteSpace(d.Description)) return true;
        if (!ReportCatalog.ValidDocument(d.Schema, d.Classification, d.Subject) || !ReportCatalog.AreaAllows(d.Subject, d.Classification)) return true;
        if (!IsId(d.ClientDraftId) || d.Attachments.Length > 8) return true;
        if (d.Schema == ReportCatalog.SubjectSchema && (d.Issues.Length != 0 || d.Diagnostics.Length != 0)) return true;
        if (d.Attachments.Any(a => !IsId(a.AttachmentId) || a.Length is < 1 or > ReportingStore.LogicalLimit || !IsHash(a.Sha256))) return true;
        if (d.Attachments.Select(a => a.AttachmentId).Distinct().Count() != d.Attachments.Length) return true;
        if (body.Length + d.Attachments.Sum(a => a.Length) > ReportingStore.LogicalLimit) return true;
        return !d.Consent.Reviewed || d.Consent.NoticeVersion != store.NoticeVersion || d.Consent.AttachmentManifestSha256 != ManifestHash(d.Attachments);
    }

    /// <summary>A content report names a listed item of another author, once per tester, sounds only once heard.</summary>
    static string? SubjectRefusal(ReportingStore store, Guid tester, ReportSubject subject)
    {
        if (!store.Items.TryGetValue(subject.ItemId, out var item) || item.WithdrawnBy is not null || item.Versions.All(v => v.Version != subject.Version))
            return "subject_not_found";
        if (item.Owner == tester) return "subject_own_item";
        if (subject.Area == ReportSubject.Sounds && !item.DownloadedBy.Concat(item.PreviewedBy).Any(a => a.Tester == tester))
            return "subject_sounds_not_heard";
        if (store.Tickets.Values.Any(t => t.Tester == tester && t.SubjectItem == subject.ItemId)) return "subject_already_reported";
        if (store.Sessions.Values.Any(s => s.Tester == tester && s.State == "Receiving" && s.Document.Subject?.ItemId == subject.ItemId))
            return "subject_report_in_progress";
        return null;
    }
}
