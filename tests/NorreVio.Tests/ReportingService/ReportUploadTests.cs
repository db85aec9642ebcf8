using System.Net;
using NorreVio.Reporting.Client;

namespace NorreVio.Tests.ReportingService;

// Reports through the client's ReportingApi against the stand-in. Staging in the ProtectedSpool and
// the identity file use DPAPI and Windows ACLs, so here the client's API is driven directly.
[Collection(ReportingServiceCollection.Name)]
public class ReportUploadTests(ReportingServiceFixture service)
{
    static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task Without_an_enrolled_device_the_beta_gate_refuses()
    {
        using var redeem = await service.PostAsync("invitations/redeem", new
        {
            invitationGrant = new string('a', 43), attemptId = Guid.NewGuid().ToString("D"), secret = new string('s', 43)
        });
        using var exchange = await service.PostAsync("auth/exchange", new { deviceId = Guid.NewGuid().ToString("D"), secret = new string('s', 43) });
        using var api = service.Api();
        var refused = await Assert.ThrowsAsync<ReportingApiException>(() => api.Policy(new string('t', 43), None));

        Assert.Equal(HttpStatusCode.Forbidden, redeem.StatusCode);
        Assert.Equal("""{"code":"invitation_refused"}""", await redeem.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, exchange.StatusCode);
        Assert.Equal((401, "authentication_required"), (refused.Status, refused.Code));
        Assert.Equal("AuthenticationRequired", ReportTransfer.Failure(refused).State);
    }

    [Fact]
    public async Task A_report_with_a_wave_and_a_png_is_uploaded_in_chunks_and_accepted_with_a_matching_receipt()
    {
        var token = await service.EnrolAsync();
        using var api = service.Api();
        var policy = await api.Policy(token.Token, None);
        Assert.True(await api.SupportsClassification(token.Token, None));
        var wave = ReportingServiceFixture.Wave(13);
        var candidate = ReportingServiceFixture.Candidate("tester@example.org", ("take.wav", "audio", "audio/wav", wave), ("screen.png", "screenshot", "image/png", ReportingServiceFixture.Png));

        var admitted = await api.Admit(token.Token, candidate, None);
        var bytes = new Dictionary<string, byte[]> { [candidate.Document.Attachments[0].AttachmentId] = wave, [candidate.Document.Attachments[1].AttachmentId] = ReportingServiceFixture.Png };
        var uploaded = await ReportingServiceFixture.SendChunksAsync(api, token.Token, candidate, admitted, bytes);
        var receipt = await api.Finalize(token.Token, admitted.SessionId, Guid.NewGuid(), candidate.MetadataHash, policy.NoticeVersion, None);
        var status = await api.ByDraft(token.Token, candidate.Document.ClientDraftId, None);
        var confirmed = await api.Receipt(token.Token, receipt.ReportId, None);

        Assert.Equal(("Receiving", candidate.MetadataHash, candidate.ManifestHash), (admitted.State, admitted.MetadataSha256, admitted.AttachmentManifestSha256));
        Assert.Equal([Wire.ChunkBytes, Wire.ChunkBytes, wave.Length - 2 * Wire.ChunkBytes], uploaded.Attachments[0].Ranges.Select(r => r.Length));
        Assert.Equal(wave.Length, uploaded.Attachments[0].ConfirmedPrefix);
        Assert.Equal((admitted.SessionId, candidate.Document.ClientDraftId, token.TesterId), (receipt.SessionId, receipt.ClientDraftId, receipt.TesterId));
        Assert.Equal((candidate.MetadataHash, candidate.ManifestHash, candidate.LogicalBytes), (receipt.MetadataSha256, receipt.AttachmentManifestSha256, receipt.LogicalBytes));
        Assert.Equal(candidate.Document.Attachments.Select(a => (a.AttachmentId, a.Length, a.Sha256)), receipt.Attachments.Select(a => (a.AttachmentId, a.Length, a.Sha256)));
        Assert.Equal(("f16-s1-1", "Pending"), (receipt.PolicyVersion, receipt.InitialAnalysisState));
        Assert.Equal("Accepted", status.State);
        Assert.Equal(Wire.Encode(receipt), Wire.Encode(status.Receipt));
        Assert.Equal(Wire.Encode(receipt), Wire.Encode(confirmed));
        Assert.Equal(1, (await api.Quota(token.Token, None)).Accepted);
    }

    [Fact]
    public async Task A_report_is_accepted_after_a_Community_listing_with_the_same_device()
    {
        var secret = Guid.NewGuid().ToString("N") + "-device-secret";
        var token = await service.EnrolAsync(secret);
        using ReportingApi api = service.Api(), communityApi = service.Api();
        await api.Policy(token.Token, None);
        // The Community window exchanges the device's credential for a token of its own, as StudioCommunity does.
        var community = new CommunityClient(communityApi, async (_, _) => (await service.ExchangeAsync(token.DeviceId, secret)).Token);
        await community.ListAsync(new CommunityQuery(), None);
        var candidate = ReportingServiceFixture.Candidate(null);

        var receipt = await ReportingServiceFixture.SubmitAsync(api, token.Token, candidate);

        Assert.Equal((candidate.MetadataHash, token.TesterId), (receipt.MetadataSha256, receipt.TesterId));
    }

    [Fact]
    public async Task An_interrupted_upload_resumes_from_the_confirmed_prefix()
    {
        var token = await service.EnrolAsync();
        var wave = ReportingServiceFixture.Wave(13);
        var candidate = ReportingServiceFixture.Candidate("", ("take.wav", "audio", "audio/wav", wave));
        var attachment = candidate.Document.Attachments[0].AttachmentId;
        using (var api = service.Api())
        {
            var admitted = await api.Admit(token.Token, candidate, None);
            await api.Chunk(token.Token, admitted.SessionId, attachment, 0, wave[..Wire.ChunkBytes], candidate.MetadataHash, "f16-beta-1", None);
            using var cut = new CancellationTokenSource();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => api.Chunk(token.Token, admitted.SessionId, attachment, Wire.ChunkBytes,
                wave[Wire.ChunkBytes..(2 * Wire.ChunkBytes)], candidate.MetadataHash, "f16-beta-1", cut.Token, sent => { if (sent >= 65536) cut.Cancel(); }));
        }

        using var resumed = service.Api();
        var status = await resumed.ByDraft(token.Token, candidate.Document.ClientDraftId, None);
        Assert.Equal(("Receiving", (long)Wire.ChunkBytes), (status.State, status.Attachments[0].ConfirmedPrefix));
        status = await ReportingServiceFixture.SendChunksAsync(resumed, token.Token, candidate, status, new Dictionary<string, byte[]> { [attachment] = wave });
        var receipt = await resumed.Finalize(token.Token, status.SessionId, Guid.NewGuid(), candidate.MetadataHash, "f16-beta-1", None);

        Assert.Equal(Wire.Hash(wave), Assert.Single(receipt.Attachments).Sha256);
        Assert.Equal("Accepted", (await resumed.Status(token.Token, status.SessionId, None)).State);
    }

    [Fact]
    public async Task A_report_with_an_empty_contact_is_accepted()
    {
        var token = await service.EnrolAsync();
        using var api = service.Api();
        var candidate = ReportingServiceFixture.Candidate(null);

        var receipt = await ReportingServiceFixture.SubmitAsync(api, token.Token, candidate);

        Assert.Null(candidate.Document.Contact);
        Assert.Equal(candidate.MetadataHash, receipt.MetadataSha256);
        Assert.Empty(receipt.Attachments);
    }

    [Fact]
    public async Task Bytes_that_differ_from_the_reviewed_hash_are_not_accepted()
    {
        var token = await service.EnrolAsync();
        using var api = service.Api();
        var candidate = ReportingServiceFixture.Candidate("", ("screen.png", "screenshot", "image/png", ReportingServiceFixture.Png));
        var admitted = await api.Admit(token.Token, candidate, None);
        var forged = ReportingServiceFixture.Png.ToArray();
        forged[^1] ^= 1;

        await api.Chunk(token.Token, admitted.SessionId, candidate.Document.Attachments[0].AttachmentId, 0, forged, candidate.MetadataHash, "f16-beta-1", None);
        var refused = await Assert.ThrowsAsync<ReportingApiException>(() =>
            api.Finalize(token.Token, admitted.SessionId, Guid.NewGuid(), candidate.MetadataHash, "f16-beta-1", None));

        Assert.Equal((409, "integrity_failed"), (refused.Status, refused.Code));
        var status = await api.Status(token.Token, admitted.SessionId, None);
        Assert.Equal(("RecoveryRequired", null), (status.State, status.Receipt));
    }

    [Fact]
    public async Task A_fourth_report_within_a_day_is_refused_by_the_quota()
    {
        var token = await service.EnrolAsync();
        using var api = service.Api();
        for (var i = 0; i < 3; i++) await api.Admit(token.Token, ReportingServiceFixture.Candidate(null), None);

        var refused = await Assert.ThrowsAsync<ReportingApiException>(() => api.Admit(token.Token, ReportingServiceFixture.Candidate(null), None));

        Assert.Equal("QuotaRefused", ReportTransfer.Failure(refused).State);
        var quota = await api.Quota(token.Token, None);
        Assert.Equal((0L, 3L, 0L, true), (quota.Accepted, quota.Reserved, quota.Available, quota.ContingentOnProgress));
    }
}
