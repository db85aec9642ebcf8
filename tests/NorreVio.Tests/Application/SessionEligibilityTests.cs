using NorreVio.Audio;
using NorreVio.Core.Application;
using NorreVio.Persistence;
using NorreVio.Tests.Audio;

namespace NorreVio.Tests.Application;

/// <summary>ApplicationSession.Eligibility, which the Studio reads before it offers Activate.</summary>
public sealed class SessionEligibilityTests : IDisposable
{
    private readonly AudioInput input = new();
    private readonly Sink sink = new();

    private string Root => Path.Combine(input.Root, "data");

    public void Dispose() => input.Dispose();

    [Fact]
    public async Task Eligibility_refuses_activation_as_the_session_does_while_another_profile_is_active()
    {
        var profiles = new JsonProfileStore(Root);
        var session = (await ApplicationSession.OpenAsync(new AudioService(new WaveAssetDecoder(Root, profiles), sink, null, null),
            profiles, new JsonApplicationSettingsStore(Root))).Session!;
        var first = await session.CreateProfileAsync("First");
        var second = await session.CreateProfileAsync("Second");
        Assert.True(session.Eligibility(second).CanActivate, session.Eligibility(second).Detail);

        Assert.True(await session.ActivateAsync(first), session.View.ActivationDiagnostic);

        var refused = session.Eligibility(second);
        Assert.False(refused.CanActivate);
        Assert.Equal("AnotherProfileActive", refused.Detail);
        Assert.False(await session.ActivateAsync(second));
        Assert.True(session.Eligibility(first).CanActivate, session.Eligibility(first).Detail);
        Assert.False(session.Eligibility(Guid.NewGuid()).CanActivate);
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
