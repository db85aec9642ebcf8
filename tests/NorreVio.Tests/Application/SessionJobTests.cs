using NorreVio.Audio;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Persistence;
using NorreVio.Tests.Audio;

namespace NorreVio.Tests.Application;

/// <summary>The session as the controlled Desktop composition joins it: JSON stores and the audio service over one
/// store root, playback delivered to a consumer-paced PCM sink (the output host).</summary>
public sealed partial class SessionJobTests : IDisposable
{
    private readonly AudioInput input = new();
    private readonly Sink sink = new();

    private string Root => Path.Combine(input.Root, "data");

    public void Dispose() => input.Dispose();

    private Task<SessionOpenResult> OpenAsync()
    {
        var profiles = new JsonProfileStore(Root);
        return ApplicationSession.OpenAsync(new AudioService(new WaveAssetDecoder(Root, profiles), sink, null, null),
            profiles, new JsonApplicationSettingsStore(Root));
    }

    [Fact]
    public async Task A_profile_is_authored_activated_played_stopped_and_restored_after_reopening()
    {
        var opened = await OpenAsync();
        Assert.True(opened.Session is not null, opened.Error);
        var session = opened.Session;

        var profileId = await session.CreateProfileAsync("Drums");
        var pageId = session.Profile(profileId).Pages[0].Id;
        var slotId = session.AddSlot(profileId, pageId, "Kick");
        var edit = await session.AddVariantAsync(profileId, pageId, slotId, "Hit",
            input.Wave("hit.wav", 48_000, 1, 0.5, 0.4f));
        session.SetPositionBinding(profileId, 1, new Binding(0x02));

        Assert.True(await session.ActivateAsync(profileId), session.View.ActivationDiagnostic);
        Assert.Equal(profileId, session.View.ActiveProfile);
        var trigger = session.TriggerPosition(1);
        Assert.Equal(TriggerDisposition.Admitted, trigger.Disposition);
        var played = await trigger.Operation!.Completion.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(played.Started, played.Detail);
        Assert.InRange(played.FramesConsumed, 24_000 - 600, 24_000 + 600);
        Assert.Contains(sink.Delivered, sample => Math.Abs(sample) > 0.2f);
        await session.StopPlaybackAsync().WaitAsync(TimeSpan.FromSeconds(30));

        var shutdown = await session.ShutdownAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(shutdown.Saved, string.Join("; ", shutdown.OperationErrors));

        var reopened = Assert.IsType<ApplicationSession>((await OpenAsync()).Session);
        var restored = reopened.Profile(profileId);
        var slot = Assert.Single(restored.Pages[0].Slots);
        Assert.Equal(("Kick", edit.VariantId), (slot.Label, Assert.Single(slot.Variants).Id));
        Assert.Equal(new Binding(0x02), restored.PositionBindings[1]);
        await reopened.ShutdownAsync();
    }

    [Fact]
    public async Task Deleting_the_active_profile_retires_it_and_its_document()
    {
        var session = (await OpenAsync()).Session!;
        var kept = await session.CreateProfileAsync("Kept");
        var deleted = await session.CreateProfileAsync("Deleted");
        Assert.True(await session.ActivateAsync(deleted), session.View.ActivationDiagnostic);
        Assert.False(await session.ActivateAsync(kept));

        await session.DeleteProfileAsync(deleted).WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Null(session.View.ActiveProfile);
        Assert.DoesNotContain(deleted, session.View.Profiles);
        Assert.True(await session.ActivateAsync(kept), session.View.ActivationDiagnostic);
        await session.ShutdownAsync();
        Assert.Equal(kept, Assert.Single((await OpenAsync()).Session!.View.Profiles));
    }

    [Fact]
    public async Task A_trigger_without_an_active_profile_plays_nothing()
    {
        var session = (await OpenAsync()).Session!;
        var profileId = await session.CreateProfileAsync("Idle");
        session.SetPositionBinding(profileId, 1, new Binding(0x02));

        Assert.Equal(TriggerDisposition.NoActiveContext, session.TriggerPosition(1).Disposition);
        Assert.Empty(sink.Delivered);
        await session.ShutdownAsync();
    }

    [Fact]
    public async Task An_active_profile8_plays_and_is_deactivated()
    {
        var profileId = await AuthoredProfile8();
        var session = (await OpenProfile8Async()).Session!;

        var activation = await session.ActivateProfileAsync(profileId, session.ContextGeneration);
        Assert.True(activation.Disposition == ApplicationCommandDisposition.Accepted, activation.DiagnosticCode);
        var trigger = session.TriggerPosition(1);
        Assert.Equal(TriggerDisposition.Admitted, trigger.Disposition);
        var played = await trigger.Operation!.Completion.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(played.Started, played.Stage + " " + played.Detail);

        var deactivation = await session.RequestDeactivateProfileAsync(session.CaptureDeactivateIntent(profileId))
            .WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(deactivation.Disposition == DeactivateDisposition.Accepted, deactivation.Diagnosis + " " + deactivation.Detail);
        Assert.Null(session.View.ActiveProfile);
        Assert.Equal(TriggerDisposition.NoActiveContext, session.TriggerPosition(1).Disposition);
        var shutdown = await session.ShutdownAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(shutdown.Saved, string.Join("; ", shutdown.OperationErrors) + " | " + string.Join("; ", shutdown.Documents.Select(d => d.State + " " + d.Error)));
    }

    [Fact]
    public async Task Gameplay_on_a_profile8_is_restored_when_the_session_reopens()
    {
        var (profileId, session) = await ActiveProfile8WithRestoreIntentAsync();
        var shutdown = await session.ShutdownAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(shutdown.Saved, string.Join("; ", shutdown.OperationErrors));

        var profiles = Profiles8();
        var restored = await ApplicationSession.OpenProfile8WithRestorationAsync(Audio(profiles), profiles, Settings3());
        Assert.True(restored.Activation?.Disposition == ApplicationCommandDisposition.Success,
            restored.Restoration.Status + " " + restored.Activation?.DiagnosticCode);
        Assert.Equal(profileId, restored.Open.Session!.View.ActiveProfile);
        Assert.Equal(TriggerDisposition.Admitted, restored.Open.Session.TriggerPosition(1).Disposition);
        await restored.Open.Session.ShutdownAsync();
    }

    private JsonProfileStore Profiles8() => new(Root, null!, enableProfile7Application: true, enableProfile8Application: true);

    private JsonApplicationSettingsStore Settings3() => new(Root, true, true, true, true);

    private AudioService Audio(JsonProfileStore profiles) => new(new WaveAssetDecoder(Root, profiles), sink, null, null);

    private Task<SessionOpenResult> OpenProfile8Async()
    {
        var profiles = Profiles8();
        return ApplicationSession.OpenProfile8Async(Audio(profiles), profiles, Settings3(), discoverImportCandidates: false);
    }

    /// <summary>A registered format-8 Profile with one bound Slot of one copied WAV take.</summary>
    private async Task<Guid> AuthoredProfile8()
    {
        var store = Profiles8();
        var created = Profile8Document.Create(Guid.NewGuid(), Guid.NewGuid(), "Drums");
        var create = await store.CreateProfile8Async(created);
        Assert.True(create.Outcome == CommitOutcome.Committed, create.Detail);
        var copy = await store.CopyAsync(created.Content.Id, input.Wave("take.wav", 48_000, 1, 0.5, 0.4f), ManagedAudioFormat.Wav);
        Assert.True(copy.Outcome == CommitOutcome.Committed, copy.Detail);
        var slot = new SlotDocument(Guid.NewGuid(), "Kick", SelectionMode.Sequential, new GainSettings(),
            [new VariantDocument(Guid.NewGuid(), "Hit", copy.Asset!, new VariantSettings())]);
        var content = created.Content with
        {
            Revision = 2, Pages = [created.Content.Pages[0] with { Slots = [slot] }],
            PositionBindings = created.Content.PositionBindings.SetItem(1, new Binding(0x02)),
        };
        var save = await store.SaveProfile8Async(created with { Content = content }, create.Profile8TargetSha256!);
        Assert.True(save.Outcome == CommitOutcome.Committed, save.Detail);
        return created.Content.Id;
    }

    private sealed class Sink : IPcmConsumer
    {
        public List<float> Delivered { get; } = [];

        public Task ConsumeAsync(ControlledPlayback playback, CancellationToken cancellation)
        {
            for (var block = playback.Consume(4_800); !block.Samples.IsEmpty; block = playback.Consume(4_800))
                lock (Delivered) Delivered.AddRange(block.Samples);
            return Task.CompletedTask;
        }
    }
}
