using System.Globalization;
using NorreVio.Reporting.Contracts;

namespace NorreVio.ReportingService;

public static partial class ServiceApp
{
    static void MapSupport(RouteGroupBuilder api, ReportingStore store)
    {
        api.MapGet("support/unread", (HttpContext c) => Authorized(store, c, grant =>
            Reply(new SupportUnread(store.Tickets.Values.Count(t => t.Tester == grant.Tester && View(t).Unread)))));

        api.MapGet("support/tickets", (HttpContext c) => Authorized(store, c, grant =>
        {
            string? cursor = c.Request.Query["cursor"];
            var start = 0;
            if (cursor is not null && (!int.TryParse(cursor, NumberStyles.None, CultureInfo.InvariantCulture, out start) || start < 1))
                return Error(400, "invalid_cursor");
            var mine = store.Tickets.Values.Where(t => t.Tester == grant.Tester)
                .OrderByDescending(t => t.ReceivedUtc).ThenBy(t => t.ReportId).Skip(start).Take(SupportPolicy.PageSize + 1).ToArray();
            var more = mine.Length > SupportPolicy.PageSize;
            return Reply(new SupportTicketPage([.. mine.Take(SupportPolicy.PageSize).Select(View)],
                more ? (start + SupportPolicy.PageSize).ToString(CultureInfo.InvariantCulture) : null));
        }));

        api.MapGet("support/tickets/{report:guid}", (HttpContext c, Guid report) => Mine(store, c, report, (_, t) =>
            Reply(new SupportReport(View(t), t.Description, t.Reproduction, t.Attachments))));

        api.MapGet("support/tickets/{report:guid}/messages", (HttpContext c, Guid report) => Mine(store, c, report, (_, t) =>
        {
            if (!long.TryParse(c.Request.Query["after"], NumberStyles.None, CultureInfo.InvariantCulture, out var after)) return Error(400, "invalid_request");
            var page = t.Messages.Where(m => m.Sequence > after).Take(SupportPolicy.PageSize).Select(m => m with { Unread = Unread(t, m) }).ToArray();
            var through = t.Messages.TakeWhile(m => !Unread(t, m)).Select(m => m.Sequence).LastOrDefault();
            var next = page.Length == 0 ? after : page[^1].Sequence;
            return Reply(new SupportMessagePage(page, through, next, t.Messages.Any(m => m.Sequence > next)));
        }));

        api.MapPost("support/tickets/{report:guid}/messages/read", async (HttpContext c, Guid report) =>
        {
            var request = await Body(c, 65536) is { } body ? Json.Read<ReadMessagesRequest>(body) : null;
            if (request is null) return Error(400, "invalid_request");
            return Mine(store, c, report, (_, t) =>
            {
                if (request.ExpectedRevision != t.Revision.ToString(CultureInfo.InvariantCulture)) return Error(409, "report_revision_changed");
                if (request.Sequences.Any(s => s < 1 || s > t.Messages.Count)) return Error(400, "invalid_request");
                t.Read.UnionWith(request.Sequences);
                return Reply(View(t));
            });
        });

        api.MapPost("support/tickets/{report:guid}/read", async (HttpContext c, Guid report) =>
        {
            var request = await Body(c, 4096) is { } body ? Json.Read<ReadRevisionRequest>(body) : null;
            if (request is null) return Error(400, "invalid_request");
            return Mine(store, c, report, (_, t) =>
            {
                if (request.ExpectedRevision != t.Revision.ToString(CultureInfo.InvariantCulture)) return Error(409, "report_revision_changed");
                t.SeenRevision = t.Revision;
                return Reply(View(t));
            });
        });

        api.MapPost("support/tickets/{report:guid}/messages", async (HttpContext c, Guid report) =>
        {
            var request = await Body(c, 65536) is { } body ? Json.Read<ReplyRequest>(body) : null;
            if (request is null || !IsId(request.CommandId) || Header(c, "Idempotency-Key") != request.CommandId) return Error(400, "invalid_request");
            if (string.IsNullOrWhiteSpace(request.Body) || request.Body.Length > SupportPolicy.MessageCharacters) return Error(400, "message_invalid");
            return Mine(store, c, report, (_, t) =>
            {
                var command = Guid.Parse(request.CommandId);
                if (!t.Commands.ContainsKey(command) && !View(t).CanReply) return Error(409, "conversation_closed");
                return Reply(new SupportAck(store.AddMessage(report, "Tester", request.Body, command).Result));
            });
        });

        api.MapGet("support/tickets/{report:guid}/messages/by-command/{command:guid}", (HttpContext c, Guid report, Guid command) =>
            Mine(store, c, report, (_, t) => t.Commands.ContainsKey(command) ? Reply(new SupportAck("Duplicate")) : Error(404, "not_found")));
    }

    static IResult Mine(ReportingStore store, HttpContext c, Guid report, Func<Grant, Ticket, IResult> action) => Authorized(store, c, grant =>
        store.Tickets.TryGetValue(report, out var ticket) && ticket.Tester == grant.Tester ? action(grant, ticket) : Error(404, "not_found"));

    static bool Unread(Ticket t, SupportMessage m) => m.AuthorRole != "Tester" && !t.Read.Contains(m.Sequence);

    static SupportTicket View(Ticket t)
    {
        var unread = t.Messages.Count(m => Unread(t, m));
        var status = t.StatusRevision > t.SeenRevision;
        return new SupportTicket(t.ReportId, t.Reference, t.ReceivedUtc, t.Subject, t.Classification, t.Status,
            t.Revision.ToString(CultureInfo.InvariantCulture), t.Status != "Closed", unread > 0 || status,
            t.Messages.LastOrDefault()?.Body ?? "", "Retained", null, null, null, null, unread, status);
    }
}
