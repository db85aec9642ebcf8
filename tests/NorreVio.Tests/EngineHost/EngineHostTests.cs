/*
 * Runs NorreVioEngine over an InMemoryEngineHost kept in a per-test temporary directory, with a
 * microphone endpoint and a line-in endpoint that both carry the device default effects property.
 * Each test awaits Bootstrap and integrates an endpoint through a prepared, reviewed action that
 * writes evidence under the directory. It then waits for the endpoint to settle and checks what
 * the host records: processing objects on endpoints and recordings of played PCM.
 */
using NorreVio.EngineHost;
using V40;

namespace NorreVio.Tests.EngineHost;

/// <summary>The engine's own jobs run over the stand-in of its Windows audio host.</summary>
public sealed class EngineHostTests : IDisposable
{
    const string Microphone = "{0.0.1.00000000}.{6a1f0c2e-5b7d-4e21-9c3a-0d8e4f1b2a71}";
    const string Line = "{0.0.1.00000000}.{c4e9a7b3-1d2f-4a6e-8b5c-7f0e3d2a1b94}";
    // Windows' "device default effects" audio-effects policy, beside which the engine's technical discovery integrates.
    static readonly Dictionary<string, string> DefaultEffects = new() { ["{c876062a-a276-4ed6-b15b-3962e69007f8},2"] = "{00D5B26C-4D0F-4A83-BB69-C2F12DC5FB10}" };
    /// <summary>
    /// A fresh Guid per instance keeps each test's files in its own directory.
    /// </summary>
    readonly string directory = Path.Combine(Path.GetTempPath(), "norrevio-enginehost-" + Guid.NewGuid().ToString("N"));
    readonly InMemoryEngineHost host;
    readonly NorreVioEngine engine;

    public EngineHostTests()
    {
        // Both endpoints share the DefaultEffects properties; only the line-in sets a form factor.
        host = new(directory, [new(Microphone, "Microphone (stand-in)") { Properties = DefaultEffects },
            new(Line, "Line In (stand-in)") { FormFactor = 2, Properties = DefaultEffects }]);
        engine = host.OpenEngine();
    }

    public void Dispose()
    {
        // The engine is disposed before its directory is removed; an IOException during deletion
        // is ignored.
        engine.Dispose();
        try { Directory.Delete(directory, true); } catch (IOException) { }
    }

    /// <summary>
    /// A 440 Hz sine at amplitude 0.5 and 48 kHz, with as many frames as asked.
    /// </summary>
    static float[] Clip(int frames) => [.. Enumerable.Range(0, frames).Select(n => 0.5f * MathF.Sin(2 * MathF.PI * 440 * n / 48_000))];

    async Task<EngineSampleResult> Play(string endpoint, float[] clip)
    {
        var played = await engine.PlayForEndpoints([endpoint], clip);
        // When the play starts an operation, the operation's completion result replaces the
        // immediate one.
        return played.Operation is { } operation ? await operation.Completion : played;
    }

    /// <summary>Reconciled, and current with no recovery pending: the engine's catch-up after an action may still be running.</summary>
    async Task SettledAsync(string endpoint)
    {
        await engine.ReconcileAsync(endpoint);
        await NorreVio.Tests.Application.StudioRoute.Until(() => engine.GetEndpointState(endpoint), e => e.Current && e.Recovery == "None");
    }

    /// <summary>
    /// Each call within a test passes its own evidence folder name.
    /// </summary>
    EngineActionResult Integrate(string endpoint, string name = "integrate") =>
        engine.ExecuteReviewedAction(engine.PrepareIntegrate(endpoint), Path.Combine(directory, "evidence", name));

    [Fact]
    public async Task Integrated_endpoint_carries_the_processing_object_and_receives_the_played_pcm()
    {
        await engine.Bootstrap;
        // Endpoints are listed in the order the host was given them.
        Assert.Equal([Microphone, Line], engine.GetEndpoints().Select(e => e.Endpoint));

        var result = Integrate(Microphone);
        Assert.True(result.DirectEffect && result.Usable, result.Status);
        // Integration adds the processing object class to the microphone and leaves the line-in
        // untouched.
        Assert.Contains(InMemoryEngineHost.ProcessingObjectClass, host.Endpoints.Single(e => e.Id == Microphone).ProcessingObjects.Values);
        Assert.Empty(host.Endpoints.Single(e => e.Id == Line).ProcessingObjects);

        await SettledAsync(Microphone);
        // Use is turned on only after the endpoint has settled.
        engine.SetUse(Microphone, true);
        var clip = Clip(4_800);
        // Every member reports Sent, and the single recording matches the 4_800-frame clip sample
        // for sample.
        Assert.All((await Play(Microphone, clip)).Members, m => Assert.Equal("Sent", m.Outcome));
        var recording = Assert.Single(host.Recordings(Microphone));
        Assert.True(recording.Natural);
        Assert.Equal(clip, recording.Frames);
    }

    [Fact]
    public async Task Pcm_reaches_no_endpoint_that_is_not_integrated_or_has_use_off()
    {
        await engine.Bootstrap;
        Assert.True(Integrate(Microphone).Usable);
        await SettledAsync(Microphone);
        engine.SetUse(Microphone, false);

        // Neither the microphone with use off nor the never-integrated line-in gets any member or
        // recording.
        Assert.Empty((await Play(Microphone, Clip(960))).Members);
        Assert.Empty((await Play(Line, Clip(960))).Members);
        Assert.Empty(host.Recordings(Microphone));
        Assert.Empty(host.Recordings(Line));
    }

    [Fact]
    public async Task Remove_restores_the_endpoint_and_forget_releases_one_whose_device_is_gone()
    {
        await engine.Bootstrap;
        Assert.True(Integrate(Microphone).Usable);
        await SettledAsync(Microphone);
        var removed = engine.ExecuteReviewedAction(engine.PrepareRemove(Microphone), Path.Combine(directory, "evidence", "remove"));
        Assert.True(removed.DirectEffect, removed.Status);
        Assert.Empty(host.Endpoints.Single(e => e.Id == Microphone).ProcessingObjects);
        // Removing also deletes the engine-host data directory.
        Assert.False(Directory.Exists(Path.Combine(directory, "engine-host", "data")));

        Assert.True(Integrate(Microphone, "integrate-again").Usable);
        // After the device disappears, reconciling lets the engine see that it is gone before
        // forget is prepared.
        host.RemoveDevice(Microphone);
        await engine.ReconcileAsync(Microphone);
        var forgotten = engine.ExecuteReviewedAction(engine.PrepareForget(Microphone), Path.Combine(directory, "evidence", "forget"));
        Assert.Equal("FORGOTTEN_ABSENT_ENDPOINT", forgotten.Status);
        await engine.ReconcileAsync(Microphone);
        // A null endpoint state counts as not integrated.
        Assert.False(engine.GetEndpointState(Microphone)?.Integrated ?? false);
    }
}
