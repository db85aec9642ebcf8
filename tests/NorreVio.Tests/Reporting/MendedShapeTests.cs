/*
 * Checks that the Wire format carries the nulls the service and the desktop really send: an upload
 * status still receiving has no receipt, a report may have no contact, a community entry may have
 * no cover hash, and removed support content comes back as null subject, message and body. Each
 * test builds a record or raw JSON, runs it through Wire.Encode or Wire.Decode, and asserts that
 * the nullable fields read as null while the fields beside them survive.
 */
using System.Text;
using System.Text.Json.Nodes;
using NorreVio.Reporting.Client;
using NorreVio.Reporting.Contracts;

namespace NorreVio.Tests.Reporting;

// The three shapes that refused values the service and the desktop really send.
public class MendedShapeTests
{
    /// <summary>
    /// Builds a receipt bound to the given session, draft and tester, so that the accepted status
    /// below carries a receipt that matches its own identifiers; the hashes and the 120 are the
    /// same ones the status passes.
    /// </summary>
    static AcceptanceReceipt Receipt(Guid session, string draft, Guid tester) => new(
        "norrevio.f16.receipt/1", Guid.NewGuid(), Guid.NewGuid(), session, draft, tester, DateTimeOffset.UtcNow,
        Wire.Hash("m"u8), Wire.Hash(""u8), 120, [], "f16-s1-1", "Pending");

    [Fact]
    public void An_upload_status_that_is_not_accepted_decodes_without_a_receipt()
    {
        Guid session = Guid.NewGuid(), tester = Guid.NewGuid(), draft = Guid.NewGuid();
        // The accepted shape: the receipt is built from the same session and tester, with the
        // draft id in its "D" string form.
        var accepted = new UploadStatus(session, tester, draft, "Accepted", 1, 3, Wire.Hash("m"u8), Wire.Hash(""u8), 120, 120,
            DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1), DateTimeOffset.UtcNow, true, false, "f16-beta-1", "testers",
            "None", "Verified", Guid.NewGuid(), [], Receipt(session, draft.ToString("D"), tester));
        // Comparing the encoded receipts shows that the receipt survives a full encode and decode
        // of the status unchanged.
        Assert.Equal(Wire.Encode(accepted.Receipt), Wire.Encode(Wire.Decode<UploadStatus>(Wire.Encode(accepted)).Receipt));

        // What the service sends while it is still receiving: the receipt is null.
        var receiving = JsonNode.Parse(Wire.Encode(accepted))!;
        receiving["state"] = "Receiving";
        receiving["receipt"] = null;
        var status = Wire.Decode<UploadStatus>(Encoding.UTF8.GetBytes(receiving.ToJsonString()));

        Assert.Equal("Receiving", status.State);
        Assert.Null(status.Receipt);
    }

    [Fact]
    public void A_report_with_an_empty_contact_encodes_and_stays_a_valid_candidate()
    {
        var document = ReportRulesTests.Document(contact: null);

        var bytes = Wire.Encode(document);
        // Building the candidate runs its validation, so reaching the asserts shows that a null
        // contact is accepted.
        var candidate = new ReportCandidate(bytes);

        Assert.Null(candidate.Document.Contact);
        // The metadata hash is taken over the exact encoded bytes.
        Assert.Equal(Wire.Hash(bytes), candidate.MetadataHash);
        // The null is written out as a field rather than left out of the JSON.
        Assert.Contains("\"contact\":null", Encoding.UTF8.GetString(bytes));
    }

    [Fact]
    public void A_community_entry_without_a_cover_decodes()
    {
        var item = Guid.NewGuid();
        // Raw JSON in the shape of a community page, with coverSha256 and nextCursor both null.
        var page = Wire.Decode<CommunityPage>(Encoding.UTF8.GetBytes($$"""
            {"items":[{"itemId":"{{item}}","version":2,"title":"Horns","category":"memes","primaryLanguage":"en",
              "subject":"","description":"","author":{"authorId":"{{Guid.NewGuid()}}","displayName":"Ana","verified":false},
              "pages":1,"slots":4,"variants":4,"packageBytes":2048,"coverSha256":null,
              "publishedUtc":"2026-12-01T10:00:00+00:00","downloadCount":3,"mine":false}],
             "nextCursor":null}
            """));

        var entry = Assert.Single(page.Items);
        Assert.Equal(item, entry.ItemId);
        Assert.Null(entry.CoverSha256);
    }

    [Fact]
    public void Removed_support_content_decodes_as_absent()
    {
        Guid report = Guid.NewGuid();
        // A ticket whose content is Removed, with a null subject and a null latest message; it is
        // placed inside the report detail below.
        var ticket = $$"""
            {"reportId":"{{report}}","reference":"NV-1042","receivedUtc":"2026-12-01T10:00:00Z","subject":null,
             "classification":{"catalogVersion":"norrevio.report-classification/1","typeId":"technical","reasonId":"profiles-slots"},
             "status":"UnderReview","revision":"4","canReply":true,"unread":false,"latestMessage":null,"contentState":"Removed"}
            """;
        var detail = Wire.Decode<SupportReport>(Encoding.UTF8.GetBytes(
            $$"""{"ticket":{{ticket}},"description":null,"reproduction":null,"attachments":[]}"""));
        // A message page whose one item has a null body.
        var page = Wire.Decode<SupportMessagePage>(Encoding.UTF8.GetBytes($$"""
            {"items":[{"id":"{{Guid.NewGuid()}}","sequence":3,"authorRole":"Support","body":null,"publishedUtc":"2026-12-02T09:00:00Z"}],
             "throughRead":2,"nextAfter":3,"hasMore":false}
            """));

        Assert.Null(detail.Ticket.Subject);
        Assert.Null(detail.Ticket.LatestMessage);
        Assert.Null(detail.Description);
        Assert.Null(Assert.Single(page.Items).Body);
        // The paging cursor is still read even though the body is null.
        Assert.Equal(3, page.NextAfter);
    }
}
