/*
 * Tests the reporting client's rules: Wire's strict decoding, the checks ReportCandidate makes on
 * an encoded report against its attachments and consent, how ReportingAccess reads the settings
 * file, and how ReportTransfer maps a failure to the state the report is kept in. Clip, Attachment
 * and Document are shared helpers that MendedShapeTests also uses. Document builds a report that
 * passes validation by default, and each of its parameters lets a test break exactly one rule.
 */
using System.Net.Http;
using System.Text;
using NorreVio.Reporting.Client;
using NorreVio.Reporting.Contracts;

namespace NorreVio.Tests.Reporting;

public class ReportRulesTests
{
    /// <summary>
    /// Four bytes; an attachment built from it declares a length of 4 and that content's hash.
    /// </summary>
    internal static readonly byte[] Clip = "RIFF"u8.ToArray();

    /// <summary>
    /// An attachment with a fresh id, whose declared size and hash are both derived from the bytes
    /// it is given.
    /// </summary>
    internal static ReportAttachment Attachment(byte[] bytes) =>
        new(Guid.NewGuid().ToString("D"), "clip.wav", "audio", "audio/wav", bytes.Length, Wire.Hash(bytes), null, null);

    internal static ReportDocument Document(string? contact = "ana@example.org", string description = "The slot stops after one second.",
        ReportAttachment[]? attachments = null, string? consentHash = null)
    {
        // By default a report carries one Clip attachment.
        attachments ??= [Attachment(Clip)];
        // Unless a test overrides it, the consent hash is the manifest hash of the same
        // attachments, which is what makes the consent match what was reviewed.
        return new ReportDocument(ReportCatalog.ClassifiedSchema, Guid.NewGuid().ToString("D"), "2026-12-18T02:00:00Z",
            new ReportProduct("NorreVio", "1.0.0", "source", Wire.Hash("desktop"u8), Wire.Hash("core"u8)), "Studio",
            description, "", contact, [], [], attachments,
            new ReportConsent("f16-beta-1", true, consentHash ?? Wire.ManifestHash(attachments)),
            new ReportClassification(ReportCatalog.Version, ReportCatalog.Technical, "audio-engine-playback"));
    }

    [Fact]
    public void Decoding_refuses_repeated_unknown_and_miscased_fields()
    {
        // A well-formed endpoints document, which must decode.
        var good = """{"localhost":"https://127.0.0.1/reporting/v1/","public":null}""";
        Assert.Equal("https://127.0.0.1/reporting/v1/", Wire.Decode<ReportingEndpoints>(Encoding.UTF8.GetBytes(good)).Localhost);

        // A repeated key is refused by Wire itself with InvalidDataException, while an unknown or
        // miscased property fails in the JSON serializer, so ThrowsAny is used to accept any
        // JsonException subtype.
        Assert.Throws<InvalidDataException>(() => Wire.Decode<ReportingEndpoints>(
            """{"localhost":"https://127.0.0.1/reporting/v1/","localhost":"https://10.0.0.1/reporting/v1/","public":null}"""u8.ToArray()));
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => Wire.Decode<ReportingEndpoints>(
            """{"localhost":null,"public":null,"extra":1}"""u8.ToArray()));
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => Wire.Decode<ReportingEndpoints>(
            """{"Localhost":null,"public":null}"""u8.ToArray()));
        // A bare JSON null is refused rather than being decoded to a null result.
        Assert.Throws<InvalidDataException>(() => Wire.Decode<ReportingEndpoints>("null"u8.ToArray()));
    }

    [Fact]
    public void A_candidate_counts_its_bytes_and_refuses_what_was_not_reviewed()
    {
        var bytes = Wire.Encode(Document());
        var candidate = new ReportCandidate(bytes);
        // LogicalBytes is the encoded document's length plus the declared size of each attachment;
        // with the single Clip that is bytes.Length + 4.
        Assert.Equal(bytes.Length + Clip.Length, candidate.LogicalBytes);
        Assert.Equal(Wire.ManifestHash(candidate.Document.Attachments), candidate.ManifestHash);

        // A consent hash that does not match the attachments' manifest is refused.
        Assert.Throws<InvalidDataException>(() => new ReportCandidate(Wire.Encode(Document(consentHash: Wire.Hash("other"u8)))));
        // A description made only of whitespace counts as empty and is refused.
        Assert.Throws<InvalidDataException>(() => new ReportCandidate(Wire.Encode(Document(description: "  "))));
        var twice = Attachment(Clip);
        // The same attachment listed twice, with the same id and hash, is refused.
        Assert.Throws<InvalidDataException>(() => new ReportCandidate(Wire.Encode(Document(attachments: [twice, twice]))));
        // A client draft id that is not in the Guid form Document writes is refused.
        Assert.Throws<InvalidDataException>(() => new ReportCandidate(Wire.Encode(Document() with { ClientDraftId = "not-an-id" })));
    }

    /// <summary>
    /// Builds the desktop reporting settings JSON, with the mode, the two endpoints and the enabled
    /// flag filled in.
    /// </summary>
    static byte[] Access(string mode, string localhost, string @public, bool enabled = true) => Encoding.UTF8.GetBytes($$"""
        {"schema":"norrevio.f16.desktop-reporting/2","enabled":{{(enabled ? "true" : "false")}},"defaultMode":"{{mode}}",
         "endpoints":{"localhost":"{{localhost}}","public":"{{@public}}"},"audience":"testers","noticeVersion":"f16-beta-1"}
        """);

    [Fact]
    public void The_settings_file_selects_its_mode_and_keeps_localhost_on_loopback_https()
    {
        const string local = "https://127.0.0.1:5443/reporting/v1/", remote = "https://reports.example.org/reporting/v1/";

        // In localhost mode the active endpoint is the loopback one, and the legacy endpoint is
        // that same one.
        var access = ReportingAccess.Load(Access("localhost", local, remote))!;
        Assert.Equal(ReportingAccess.LocalhostMode, access.Mode);
        Assert.True(access.Active.Service.IsLoopback);
        Assert.Equal(access.Active, access.Legacy);

        // In public mode the active endpoint becomes the remote one, while the legacy endpoint
        // stays the localhost one.
        var pub = ReportingAccess.Load(Access("public", local, remote))!;
        Assert.Equal(new Uri(remote), pub.Active.Service);
        Assert.Equal(access.Active, pub.Legacy);
        // The binding names audience and notice, not the endpoint; the legacy one names both.
        Assert.Equal(access.Active.Binding, pub.Active.Binding);

        // A disabled file loads as null rather than throwing.
        Assert.Null(ReportingAccess.Load(Access("localhost", local, remote, enabled: false)));
        // The localhost endpoint must be on loopback, the public endpoint must use https, and a
        // public path other than the reporting path is refused.
        Assert.Throws<InvalidDataException>(() => ReportingAccess.Load(Access("localhost", "https://10.1.2.3/reporting/v1/", remote)));
        Assert.Throws<InvalidDataException>(() => ReportingAccess.Load(Access("public", local, "http://reports.example.org/reporting/v1/")));
        Assert.Throws<InvalidDataException>(() => ReportingAccess.Load(Access("public", local, "https://reports.example.org/other/")));
    }

    [Fact]
    public void Failures_map_to_the_outcome_the_report_is_kept_in()
    {
        // The HTTP status and error code together pick the state; an invalid_report that is being
        // discarded maps to DiscardPending instead of ReportRejected.
        Assert.Equal("ReportRejected", ReportTransfer.Failure(new ReportingApiException(400, "invalid_report")).State);
        Assert.Equal("DiscardPending", ReportTransfer.Failure(new ReportingApiException(400, "invalid_report"), discard: true).State);
        Assert.Equal("QuotaRefused", ReportTransfer.Failure(new ReportingApiException(429, "report_quota_unavailable")).State);
        Assert.Equal("CapacityRefused", ReportTransfer.Failure(new ReportingApiException(503, "capacity_unavailable")).State);
        Assert.Equal("AuthenticationRequired", ReportTransfer.Failure(new ReportingApiException(403, "forbidden")).State);
        // A 409 finalization_pending keeps the report in Finalizing rather than treating it as a
        // failure state.
        Assert.Equal("Finalizing", ReportTransfer.Failure(new ReportingApiException(409, "finalization_pending")).State);
        // A malformed reply maps to RecoveryRequired, and a transport error maps to OutcomeUnknown
        // with the report not counted as accepted.
        Assert.Equal("RecoveryRequired", ReportTransfer.Failure(new InvalidDataException()).State);
        Assert.Equal("OutcomeUnknown", ReportTransfer.Failure(new HttpRequestException()).State);
        Assert.False(ReportTransfer.Failure(new HttpRequestException()).Accepted);
    }
}
