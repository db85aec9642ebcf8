using NorreVio.Audio;
using NorreVio.Core;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Persistence;
using NorreVio.Reporting.Client;
using NorreVio.Tests.Application;
using NorreVio.Tests.Audio;

namespace NorreVio.Tests.ReportingService;

// Community through the client's CommunityClient, its tokens from the seeded devices.
[Collection(ReportingServiceCollection.Name)]
public class CommunityServiceTests(ReportingServiceFixture service)
{
    static readonly CancellationToken None = CancellationToken.None;

    CommunityClient Client(ReportingApi api, AccessToken token) => new(api, (_, _) => Task.FromResult(token.Token));

    /// <summary>WASAPI's local output, behind the preview panel's InnerRenderer: takes each sound whole and ends it.</summary>
    sealed class Speaker : ILocalAudioRenderer, ILocalRenderPlayback
    {
        public List<int> Frames { get; } = [];
        public Task<LocalRenderStart> Started { get; } = Task.FromResult(new LocalRenderStart(true, "speakers"));
        public Task<LocalRenderResult> Completion { get; } = Task.FromResult(new LocalRenderResult(true, false, "speakers", null, 0, 0, 0, true));
        public ILocalRenderPlayback Start(string id, ProcessedPcm source, LocalOutputPreference output) { Frames.Add(source.Samples.Length); return this; }
        public void Cancel() { }
    }

    /// <summary>A profile of one page with a slot per length of take, authored and exported to .cvo as in the Studio.</summary>
    static async Task<(string Package, Dictionary<Guid, double> Seconds)> ExportedAsync(AudioInput input, params double[] takes)
    {
        await using var studio = await StudioRoute.OpenAsync();
        var session = studio.Session;
        var id = await session.CreateProfileAsync("Horns");
        var opened = await session.OpenProfileWorkspaceAsync(id, (await session.InspectProfileWorkspaceAsync(id)).Token, Guid.NewGuid());
        var capability = Assert.IsType<ProfileWorkspaceToken>(opened.Capability);
        var page = session.GetProfileState(id).Working.Content.Pages[0].Id;
        var seconds = new Dictionary<Guid, double>();
        foreach (var length in takes)
        {
            var slot = session.AddWorkspaceSlot(new(capability, session.GetProfileState(id).Working.Content.Revision, page), "Horn").AddedId!.Value;
            var take = await session.AddWorkspaceVariantAsync(new(capability, session.GetProfileState(id).Working.Content.Revision, page,
                new SlotTarget(id, new PageLocalLocation(page), slot)), "Hit", input.Wave($"{slot:N}.wav", 44_100, 1, length));
            Assert.True(take.Accepted, string.Join("; ", take.Issues));
            seconds[slot] = length;
        }
        var state = await StudioRoute.Until(() => session.GetProfileState(id), s => s.Save.State is SaveState.Clean && s.Durable.Content.Revision == s.Working.Content.Revision);
        var package = Path.Combine(input.Root, "horns.cvo");
        var export = await session.ExportProfileAsync(new WorkspaceCopyIntent(capability, state.Working.Content.Revision, state.Effective.Content.Revision), package, false,
            default, null, default, null, await session.CaptureProfileExportDestinationAsync(package));
        Assert.True(export.Success, export.Write.Outcome + " " + export.Write.Detail);
        return (package, seconds);
    }

    [Fact]
    public async Task A_profile_exported_by_the_Studio_is_published_listed_previewed_played_downloaded_and_withdrawn()
    {
        AccessToken authorToken = await service.EnrolAsync(), viewerToken = await service.EnrolAsync();
        using ReportingApi authorApi = service.Api(), viewerApi = service.Api();
        CommunityClient author = Client(authorApi, authorToken), viewer = Client(viewerApi, viewerToken);
        using var input = new AudioInput();
        var (package, seconds) = await ExportedAsync(input, 0.5, 1.25);
        var metadata = new CommunityMetadata(CommunityMetadata.Version, "Air horns " + Guid.NewGuid().ToString("N")[..6], "memes", "en", "Horns", "Two horns.");

        var session = await author.PublishAsync(package, metadata, null, null, None);
        var listed = Assert.Single((await viewer.ListAsync(new CommunityQuery(Text: metadata.Title), None)).Items);
        var preview = Assert.IsType<CommunityPreviewContent>(await viewer.PreviewAsync(listed.ItemId, listed.Version, None));
        var shown = await viewer.RecordPreviewAsync(listed.ItemId, listed.Version, None);
        var copy = Path.Combine(service.Root, Guid.NewGuid().ToString("N") + ".cvo");
        var download = await viewer.DownloadAsync(listed.ItemId, listed.Version, copy, null, None);
        var counted = await viewer.RecordDownloadAsync(listed.ItemId, listed.Version, None);
        var access = await viewer.AccessAsync(listed.ItemId, None);
        var withdrawn = await author.WithdrawAsync(listed.ItemId, listed.Version, None);

        Assert.Equal(("Published", session.ItemId, 1), (session.State, (Guid?)listed.ItemId, listed.Version));
        Assert.Equal((1, 2, 2, false, new FileInfo(package).Length), (listed.Pages, listed.Slots, listed.Variants, listed.Mine, listed.PackageBytes));
        Assert.Equal(seconds.Keys, preview.Manifest.Reel.Select(s => s.SlotId));
        Assert.All(preview.Manifest.Reel, s => Assert.Equal((seconds[s.SlotId], ".opus"), (Math.Round(s.Seconds, 3), Path.GetExtension(s.File))));
        Assert.True(shown.Recorded);
        Assert.Equal(Wire.Hash(await File.ReadAllBytesAsync(package)), download.PackageSha256);
        Assert.Equal(await File.ReadAllBytesAsync(package), await File.ReadAllBytesAsync(copy));
        Assert.Equal((true, 1L), (counted.Recorded, counted.DownloadCount));
        Assert.Equal(new CommunityAccess(true, true, true), access);
        Assert.Equal(("Withdrawn", false), (withdrawn.State, withdrawn.Replay));
        Assert.Empty((await viewer.ListAsync(new CommunityQuery(Text: metadata.Title), None)).Items);
        Assert.Equal(404, (await Assert.ThrowsAsync<ReportingApiException>(() => viewer.DetailAsync(listed.ItemId, None))).Status);

        // The reel as the detail window plays it (CommunityPreviewData.Create, CommunityReelPlayer over CreateAudio's
        // service), then stopped after its end as Play again and the window's close stop it.
        var speaker = new Speaker();
        // CreateAudio's gameplay sink is one that fails if reached; a preview never reaches it.
        var audio = new AudioService(new WaveAssetDecoder(null, null), (IPcmConsumer)null!, null, null) { PreviewRenderer = speaker };
        var profile = Profile8Codec.Decode(preview.ProfileJson).Content;
        IPreviewOperation? last = null;
        foreach (var sound in preview.Manifest.Reel)
        {
            var file = Path.Combine(input.Root, Path.GetFileName(sound.File));
            await File.WriteAllBytesAsync(file, preview.Sounds[sound.File]);
            var slot = profile.Pages[0].Slots.Single(s => s.Id == sound.SlotId);
            last = audio.CreatePreview(new PreviewRequest(Guid.NewGuid(), profile.Id, profile.Revision, new PageLocalLocation(profile.Pages[0].Id), slot.Id,
                slot.Variants[0] with { Asset = new AssetReference(file, 0) }, 1f, slot.Variants[0].Settings.Resolve(slot.Defaults, profile.Processing),
                new LocalOutputPreference(LocalOutputMode.WindowsDefault)), last?.Completion ?? Task.CompletedTask, _ => { });
            Assert.Equal(PreviewStage.Completed, (await last.Completion).State.Stage);
        }
        last!.Cancel(PreviewStage.Cancelled);
        Assert.Equal(PreviewStage.Completed, last.State.Stage);
        Assert.Equal(seconds.Values.Select(s => (int)(s * 48_000)), speaker.Frames);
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
