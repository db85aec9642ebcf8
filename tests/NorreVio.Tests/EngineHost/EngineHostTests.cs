using NorreVio.EngineHost;
using V40;

namespace NorreVio.Tests.EngineHost;

public sealed class EngineHostTests : IDisposable
{
    const string Microphone = "{0.0.1.00000000}.{6a1f0c2e-5b7d-4e21-9c3a-0d8e4f1b2a71}";
    const string Line = "{0.0.1.00000000}.{c4e9a7b3-1d2f-4a6e-8b5c-7f0e3d2a1b94}";
    readonly string directory = Path.Combine(Path.GetTempPath(), "norrevio-enginehost-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        try { Directory.Delete(directory, true); } catch (IOException) { }
    }

    // Windows' "device default effects" audio-effects policy, which the engine's technical discovery integrates beside.
    static readonly Dictionary<string, string> DefaultEffects = new() { ["{c876062a-a276-4ed6-b15b-3962e69007f8},2"] = "{00D5B26C-4D0F-4A83-BB69-C2F12DC5FB10}" };

    InMemoryEngineHost Host() => new(directory, [new(Microphone, "Microphone (stand-in)") { Properties = DefaultEffects },
        new(Line, "Line In (stand-in)") { FormFactor = 2, Properties = DefaultEffects }]);

    static float[] Clip(int frames) => [.. Enumerable.Range(0, frames).Select(n => 0.5f * MathF.Sin(2 * MathF.PI * 440 * n / 48_000))];

    [Fact]
    public async Task Engine_over_the_host_integrates_an_endpoint_and_its_processing_object_receives_the_played_pcm()
    {
        var host = Host();
        using var engine = host.OpenEngine();
        await host.Reconciliation;
        Assert.Equal([Microphone, Line], engine.GetEndpoints().Select(e => e.Endpoint).Order(StringComparer.Ordinal));

        var result = engine.ExecuteReviewedAction(engine.PrepareIntegrate(Microphone), Path.Combine(directory, "evidence", "integrate"));
        Assert.True(result.DirectEffect && result.Usable, result.Status);
        Assert.Contains(InMemoryEngineHost.ProcessingObjectClass, host.Endpoints.Single(e => e.Id == Microphone).ProcessingObjects.Values);
        Assert.Empty(host.Endpoints.Single(e => e.Id == Line).ProcessingObjects);

        await engine.ReconcileAsync(Microphone);
        engine.SetUse(Microphone, true);
        var clip = Clip(4_800);
        var played = await engine.PlayForEndpoints([Microphone], clip);
        var final = played.Operation is { } operation ? await operation.Completion : played;
        Assert.All(final.Members, m => Assert.Equal("Sent", m.Outcome));

        var recording = Assert.Single(host.Recordings(Microphone));
        Assert.True(recording.Natural);
        Assert.Equal(clip, recording.Frames);
    }
}
