/*
 * Each test enrols a fresh token with the shared reporting service fixture, submits one report
 * through the fixture's API client, and opens a SupportInbox over that client, a client folder
 * under the fixture root and the token. Support replies are written straight into the fixture's
 * store and then read back only through the inbox. The first test follows one answer from listing
 * to acknowledgement; the second shows that an acknowledgement must carry the ticket's current
 * revision.
 */
using NorreVio.Reporting.Client;

namespace NorreVio.Tests.ReportingService;

// "My reports" through the client's SupportInbox. Its reply drafts are DPAPI files (SendAsync,
// DraftAsync, ReconcileAsync need Windows); listing, reading and read marks run here.
[Collection(ReportingServiceCollection.Name)]
public class SupportInboxServiceTests(ReportingServiceFixture service)
{
    static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task A_support_answer_to_an_accepted_report_is_listed_read_and_acknowledged()
    {
        var token = await service.EnrolAsync();
        using var api = service.Api();
        var candidate = ReportingServiceFixture.Candidate(null, ("screen.png", "screenshot", "image/png", ReportingServiceFixture.Png));
        var receipt = await ReportingServiceFixture.SubmitAsync(api, token.Token, candidate, ReportingServiceFixture.Png);
        var inbox = new SupportInbox(api, Path.Combine(service.Root, "client"), token);

        // The support team answers on the service side.
        service.Store.AddMessage(receipt.ReportId, "Support", "Which output device do you use?", Guid.NewGuid());
        // Assert.Single requires that the freshly enrolled token sees exactly one ticket, its own
        // report.
        var ticket = Assert.Single((await inbox.TicketsAsync(None)).Items);
        var report = await inbox.ReportAsync(receipt.ReportId, None);
        var unread = await inbox.UnreadAsync(None);
        var page = await inbox.MessagesAsync(receipt.ReportId, 0, None);
        var message = Assert.Single(page.Items);
        // The revision is taken from the ticket listed after the support message was added, so it
        // is current; the sequence list names the messages to mark read.
        await inbox.AcknowledgeAsync(receipt.ReportId, long.Parse(ticket.Revision), [message.Sequence], None);

        // Unread is true because the support message existed before the tickets were listed.
        Assert.Equal((receipt.ReportId, "Playback stops after the second slot.", true), (ticket.ReportId, ticket.Subject, ticket.Unread));
        Assert.Equal(candidate.Document.Description, report.Description);
        // Bytes is cast to int so it compares with the length of the PNG byte array.
        Assert.Equal(("screen.png", ReportingServiceFixture.Png.Length), (Assert.Single(report.Attachments).Name, (int)report.Attachments[0].Bytes));
        Assert.Equal(1, unread.Tickets);
        Assert.Equal(("Support", "Which output device do you use?", true), (message.AuthorRole, message.Body, message.Unread));
        // After the acknowledgement, both the unread ticket count and the message's own flag read
        // as cleared.
        Assert.Equal(0, (await inbox.UnreadAsync(None)).Tickets);
        Assert.False(Assert.Single((await inbox.MessagesAsync(receipt.ReportId, 0, None)).Items).Unread);
    }

    [Fact]
    public async Task A_read_mark_on_a_stale_revision_is_refused()
    {
        var token = await service.EnrolAsync();
        using var api = service.Api();
        var receipt = await ReportingServiceFixture.SubmitAsync(api, token.Token, ReportingServiceFixture.Candidate(null));
        var inbox = new SupportInbox(api, Path.Combine(service.Root, "client"), token);
        // The revision is captured before the support message is added.
        var shown = await inbox.ReportAsync(receipt.ReportId, None);

        service.Store.AddMessage(receipt.ReportId, "Support", "Thanks, fixed in the next build.", Guid.NewGuid());
        // Adding the message leaves the captured revision stale, so marking sequence 1 read must
        // fail.
        var refused = await Assert.ThrowsAsync<ReportingApiException>(() => inbox.AcknowledgeAsync(receipt.ReportId, long.Parse(shown.Ticket.Revision), [1], None));

        Assert.Equal((409, "report_revision_changed"), (refused.Status, refused.Code));
        // The refused mark changes nothing, so the ticket still counts as unread.
        Assert.Equal(1, (await inbox.UnreadAsync(None)).Tickets);
    }
}
