using NorreVio.Reporting.Client;

namespace NorreVio.Tests.ReportingService;

// Community through the client's CommunityClient, its tokens from the seeded devices.
[Collection(ReportingServiceCollection.Name)]
public class CommunityServiceTests(ReportingServiceFixture service)
{
    static readonly CancellationToken None = CancellationToken.None;

    CommunityClient Client(ReportingApi api, AccessToken token) => new(api, (_, _) => Task.FromResult(token.Token));

    [Fact]
    public async Task A_profile_is_published_listed_previewed_downloaded_and_withdrawn()
    {
        AccessToken authorToken = await service.EnrolAsync(), viewerToken = await service.EnrolAsync();
        using ReportingApi authorApi = service.Api(), viewerApi = service.Api();
        CommunityClient author = Client(authorApi, authorToken), viewer = Client(viewerApi, viewerToken);
        var shortSound = ReportingServiceFixture.Wave(1);
        var package = Path.Combine(service.Root, Guid.NewGuid().ToString("N") + ".cvo");
        await File.WriteAllBytesAsync(package, ReportingServiceFixture.Package(shortSound, ReportingServiceFixture.Wave(5.5, 48000, 2, noise: true), out var previewed));
        var metadata = new CommunityMetadata(CommunityMetadata.Version, "Air horns " + Guid.NewGuid().ToString("N")[..6], "memes", "en", "Horns", "Four horns.");

        var session = await author.PublishAsync(package, metadata, null, null, None);
        var listed = Assert.Single((await viewer.ListAsync(new CommunityQuery(Text: metadata.Title), None)).Items);
        var cover = await viewer.CoverAsync(listed.ItemId, listed.Version, listed.CoverSha256!, None);
        var preview = await viewer.PreviewAsync(listed.ItemId, listed.Version, None);
        var shown = await viewer.RecordPreviewAsync(listed.ItemId, listed.Version, None);
        var copy = Path.Combine(service.Root, Guid.NewGuid().ToString("N") + ".cvo");
        var download = await viewer.DownloadAsync(listed.ItemId, listed.Version, copy, null, None);
        var counted = await viewer.RecordDownloadAsync(listed.ItemId, listed.Version, None);
        var access = await viewer.AccessAsync(listed.ItemId, None);
        var withdrawn = await author.WithdrawAsync(listed.ItemId, listed.Version, None);

        Assert.Equal(("Published", session.ItemId, 1), (session.State, (Guid?)listed.ItemId, listed.Version));
        Assert.Equal((1, 3, 4, false, new FileInfo(package).Length), (listed.Pages, listed.Slots, listed.Variants, listed.Mine, listed.PackageBytes));
        Assert.Equal(ReportingServiceFixture.Png, cover);
        var sound = Assert.Single(preview!.Manifest.Reel);
        Assert.Equal(previewed, sound.VariantId);
        Assert.Equal(shortSound, preview.Sounds[sound.File]);
        Assert.True(shown.Recorded);
        Assert.Equal(Wire.Hash(await File.ReadAllBytesAsync(package)), download.PackageSha256);
        Assert.Equal(await File.ReadAllBytesAsync(package), await File.ReadAllBytesAsync(copy));
        Assert.Equal((true, 1L), (counted.Recorded, counted.DownloadCount));
        Assert.Equal(new CommunityAccess(true, true, true), access);
        Assert.Equal(("Withdrawn", false), (withdrawn.State, withdrawn.Replay));
        Assert.Empty((await viewer.ListAsync(new CommunityQuery(Text: metadata.Title), None)).Items);
        Assert.Equal(404, (await Assert.ThrowsAsync<ReportingApiException>(() => viewer.DetailAsync(listed.ItemId, None))).Status);
    }

    [Fact]
    public async Task A_package_that_holds_no_profile_is_rejected_and_not_listed()
    {
        var token = await service.EnrolAsync();
        using var api = service.Api();
        var client = Client(api, token);
        var package = Path.Combine(service.Root, Guid.NewGuid().ToString("N") + ".cvo");
        await File.WriteAllBytesAsync(package, ReportingServiceFixture.Wave(1));

        var session = await client.PublishAsync(package, new CommunityMetadata(CommunityMetadata.Version, "Not a profile", "memes", "en", "", ""), null, null, None);

        Assert.Equal(("Rejected", null), (session.State, session.ItemId));
        Assert.Equal("package_invalid", Assert.Single(session.Issues).Code);
        Assert.Empty((await client.ListAsync(new CommunityQuery(Mine: true), None)).Items);
    }
}
