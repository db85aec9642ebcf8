using NorreVio.Audio;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Persistence;
using NorreVio.Tests.Audio;

namespace NorreVio.Tests.Application;

public sealed class SessionPortabilityTests : IDisposable
{
    private readonly AudioInput input = new();
    private string Root => Path.Combine(input.Root, "data");
    public void Dispose() => input.Dispose();

    private Task<SessionOpenResult> OpenAsync()
    {
        var profiles = new JsonProfileStore(Root);
        return ApplicationSession.OpenAsync(new AudioService(new WaveAssetDecoder(Root, profiles), new Sink(), null, null),
            profiles, new JsonApplicationSettingsStore(Root));
    }

    [Fact]
    public async Task An_exported_profile_is_imported_through_the_session_as_a_new_profile()
    {
        var session = (await OpenAsync()).Session!;
        var profileId = await session.CreateProfileAsync("Drums");
        var pageId = session.Profile(profileId).Pages[0].Id;
        var slotId = session.AddSlot(profileId, pageId, "Kick");
        await session.AddVariantAsync(profileId, pageId, slotId, "Hit", input.Wave("hit.wav", 48_000, 1, 0.5, 0.4f));
        var package = Path.Combine(input.Root, "drums.cvo");
        Assert.True((await session.ExportProfileAsync(profileId, package)).Write.Outcome == CommitOutcome.Committed);
        await session.DeleteProfileAsync(profileId).WaitAsync(TimeSpan.FromSeconds(30));

        var import = await session.ImportProfileAsync(package).WaitAsync(TimeSpan.FromSeconds(60));

        var candidate = Assert.IsType<ImportCandidate>(import.Candidate);
        Assert.True(candidate.Phase == ImportCandidatePhase.Registered,
            candidate.Phase + " " + string.Join("; ", candidate.Diagnostics.Select(d => d.ToString())));
        Assert.Empty(session.ImportCandidates);
        var imported = session.Profile(Assert.Single(session.View.Profiles));
        Assert.NotEqual(profileId, imported.Id);
        var slot = Assert.Single(Assert.Single(imported.Pages).Slots);
        Assert.Equal(("Drums", "Kick", "Hit"), (imported.Name, slot.Label, Assert.Single(slot.Variants).Label));
        await session.ShutdownAsync();
    }

    private sealed class Sink : IPcmConsumer
    {
        public Task ConsumeAsync(ControlledPlayback playback, CancellationToken cancellation)
        {
            while (!playback.Consume(4_800).Samples.IsEmpty) { }
            return Task.CompletedTask;
        }
    }
}
