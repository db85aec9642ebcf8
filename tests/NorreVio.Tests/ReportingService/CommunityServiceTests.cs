using NorreVio.Audio;
using NorreVio.Core;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Desktop.Studio;
using NorreVio.LocalOutput;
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

        // The reel as the detail window plays it (CommunityPreviewPanel: CommunityPreviewData.Create, the reel player over
        // CreateAudio), played to its end, then Play again, and the window's close after that end.
        var device = new LocalOutputDevice();
        using var data = CommunityPreviewData.Create(preview, input.Root);
        var player = new CommunityReelPlayer(CommunityReelPlayer.CreateAudio(new CommunityPreviewRenderer(device)), data.Content.Id,
            data.Content.Revision, data.Reel, () => (1f, new LocalOutputPreference(LocalOutputMode.WindowsDefault)));
        var finished = new SemaphoreSlim(0);
        player.Finished += _ => finished.Release();
        for (var round = 0; round < 2; round++)
        {
            player.Play(0);
            Assert.True(await finished.WaitAsync(TimeSpan.FromSeconds(30)));
        }
        await player.DisposeAsync();
        Assert.Equal([.. seconds.Values, .. seconds.Values], device.Played.Select(p => p.Length / 48_000.0));
    }

    [Fact]
    public async Task Reel_sounds_play_their_own_files_and_a_sound_that_fails_ends_the_reel()
    {
        var token = await service.EnrolAsync();
        using var api = service.Api();
        var client = Client(api, token);
        using var input = new AudioInput();
        var (package, seconds) = await ExportedAsync(input, 0.5, 1.25);
        var session = await client.PublishAsync(package, new CommunityMetadata(CommunityMetadata.Version, "Two takes " + Guid.NewGuid().ToString("N")[..6], "memes", "en", "Horns", "Two takes."), null, null, None);
        var preview = Assert.IsType<CommunityPreviewContent>(await client.PreviewAsync(session.ItemId!.Value, 1, None));

        // The reel as the detail window plays it, to its end.
        async Task<(LocalOutputDevice Device, PreviewStage Last, int? Playing)> PlayedAsync(CommunityPreviewContent content)
        {
            var device = new LocalOutputDevice();
            using var data = CommunityPreviewData.Create(content, input.Root);
            var player = new CommunityReelPlayer(CommunityReelPlayer.CreateAudio(new CommunityPreviewRenderer(device)), data.Content.Id,
                data.Content.Revision, data.Reel, () => (1f, new LocalOutputPreference(LocalOutputMode.WindowsDefault)));
            var stages = new List<PreviewStage>();
            var finished = new SemaphoreSlim(0);
            player.Changed += (_, _, stage) => { lock (stages) stages.Add(stage); };
            player.Finished += _ => finished.Release();
            player.Play(0);
            Assert.True(await finished.WaitAsync(TimeSpan.FromSeconds(30)));
            var playing = player.Playing;
            await player.DisposeAsync();
            return (device, stages[^1], playing);
        }

        // Each sound under its own folder and one file name for both: each plays its own sound.
        var foldered = await PlayedAsync(preview with
        {
            Manifest = preview.Manifest with { Reel = [.. preview.Manifest.Reel.Select((s, i) => s with { File = $"take{i}/take.opus" })] },
            Sounds = preview.Manifest.Reel.Select((s, i) => ($"take{i}/take.opus", preview.Sounds[s.File])).ToDictionary(),
        });
        Assert.Equal(preview.Manifest.Reel.Select(s => seconds[s.SlotId]), foldered.Device.Played.Select(p => p.Length / 48_000.0));

        // The first sound arrives cut short, so its preview fails on its own: the reel ends there with nothing playing.
        var first = preview.Manifest.Reel[0].File;
        var damaged = await PlayedAsync(preview with { Sounds = preview.Sounds.ToDictionary(p => p.Key, p => p.Key == first ? p.Value[..64] : p.Value) });
        Assert.Equal((PreviewStage.Failed, (int?)null), (damaged.Last, damaged.Playing));
        Assert.Empty(damaged.Device.Played);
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
