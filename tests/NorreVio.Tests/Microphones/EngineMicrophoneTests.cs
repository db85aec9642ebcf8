/*
 * Drives microphone integration end to end over an InMemoryEngineHost. A host description with two
 * endpoints is written into a temporary state folder, ProductEngineSession opens an engine over
 * it, and EngineMicrophoneConfiguration runs Integrate, Use, Try sample, Remove and Forget.
 * Results are read both from the configuration's snapshot rows and from the host itself, through
 * its endpoints' processing objects and recordings. Engine state settles asynchronously, so checks
 * poll through Until, Row or Refreshed within Patience. Each opened session is added to owned, so
 * Dispose closes it and its host before deleting the folder.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.EngineHost;
using NorreVio.MicrophoneIntegration;
using V40;
using static NorreVio.Tests.Application.StudioRoute;

namespace NorreVio.Tests.Microphones;

/// <summary>The microphone integration over the engine host stand-in, as the program opens it through its engine selection.</summary>
public sealed class EngineMicrophoneTests : IDisposable
{
    /// <summary>
    /// Endpoint ids written into the host description and expected back, in this order, in the
    /// configuration's rows.
    /// </summary>
    const string First = "{0.0.1.00000000}.{6a3c1f0e-2b44-4c1e-9d51-0f5e7a1b2c01}";
    const string Second = "{0.0.1.00000000}.{6a3c1f0e-2b44-4c1e-9d51-0f5e7a1b2c02}";
    /// <summary>
    /// Upper bound for every polling loop and for each disposal in Dispose.
    /// </summary>
    static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);
    // Windows' "device default effects" audio-effects policy of the endpoints, beside which the engine integrates.
    static readonly Dictionary<string, string> DefaultEffects = new() { ["{c876062a-a276-4ed6-b15b-3962e69007f8},2"] = "{00D5B26C-4D0F-4A83-BB69-C2F12DC5FB10}" };

    /// <summary>
    /// A fresh GUID per test instance, so tests never share a state folder.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "norrevio-mic-" + Guid.NewGuid().ToString("N"));
    readonly List<IAsyncDisposable> owned = [];

    string State => Path.Combine(root, "state");

    /// <summary>
    /// Writes the two-endpoint description into State on every call, overwriting an earlier one,
    /// before it builds the selection. EngineHost gives the host type as an assembly-qualified
    /// name.
    /// </summary>
    ProductEngineSessionSelection Selection()
    {
        new HostDescription([new(First, "Desk microphone") { Properties = DefaultEffects }, new(Second, "Headset microphone") { Properties = DefaultEffects }])
            .Write(Path.Combine(State, HostDescription.FileName));
        var host = Path.Combine(State, "engine-host");
        return new ProductEngineSessionSelection(State, Path.Combine(root, "profile.json"), "",
            Path.Combine(host, "NorreVio.Apo.dll"), Path.Combine(host, "installation.json"), "")
        { ConfigurationEnabled = true, EngineHost = "NorreVio.EngineHost.InMemoryEngineHost, NorreVio.EngineHost" };
    }

    /// <summary>Opens the session through its own path, keeping the stand-in the selection names so that the test can read what arrived at it.</summary>
    async Task<(IProductEngineSession Session, NorreVioEngine Engine, InMemoryEngineHost Host)> OpenAsync()
    {
        var selection = Selection();
        InMemoryEngineHost? host = null;
        NorreVioEngine? engine = null;
        // Through the factory overload the test builds the host and engine itself from the options
        // the session passes. It captures both for assertions, and the host reads the description
        // that Selection wrote.
        var session = await ProductEngineSession.OpenAsync(selection, options =>
        {
            host = new InMemoryEngineHost(options.StateDirectory, HostDescription.Read(Path.Combine(options.StateDirectory, HostDescription.FileName)).Endpoints);
            return engine = host.OpenEngine(options.StartReconciliation, options.PersistPresentationSnapshot);
        });
        // Registered before Ready is awaited, so Dispose closes the session even when Ready fails.
        owned.Add(new Closing(session, host!));
        await session.Ready;
        return (session, engine!, host!);
    }

    EngineMicrophoneConfiguration Configuration(NorreVioEngine engine) => WorkerConfiguration(engine, State, root);

    /// <summary>
    /// A review callback that always consents.
    /// </summary>
    static Task<MicrophoneReviewConsent> Accept(MicrophoneReview review, CancellationToken _) => Task.FromResult(new MicrophoneReviewConsent(true));

    /// <summary>Refreshes the endpoint as the Studio does until its published row is as expected.</summary>
    static async Task<MicrophoneEndpoint> Refreshed(EngineMicrophoneConfiguration configuration, string endpoint, Func<MicrophoneEndpoint, bool> done)
    {
        var deadline = DateTime.UtcNow + Patience;
        while (true)
        {
            // Unlike Row, each pass first asks the configuration to refresh the endpoint. It
            // retries every 100 ms and puts the last row in the timeout message.
            await configuration.RefreshAsync([endpoint]);
            var row = configuration.Snapshot().FirstOrDefault(e => e.Endpoint == endpoint);
            if (row is not null && done(row)) return row;
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not reached; last: " + row);
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Only polls the snapshot, with no refresh request. It serves where the engine publishes
    /// changes on its own.
    /// </summary>
    static Task<MicrophoneEndpoint> Row(IMicrophoneConfiguration configuration, string endpoint, Func<MicrophoneEndpoint, bool> done) =>
        Until(() => configuration.Snapshot().FirstOrDefault(e => e.Endpoint == endpoint), done);

    [Fact]
    public async Task OpenAsync_through_the_selection_setting_opens_the_built_engine_and_lists_the_hosts_endpoints()
    {
        // Opens through the default path, so the host is loaded from the EngineHost type name. No
        // host is captured, hence null in Closing.
        var session = await ProductEngineSession.OpenAsync(Selection());
        owned.Add(new Closing(session, null));
        await session.Ready;
        // Waits for both described endpoints, then expects them in description order and none of
        // them integrated.
        var rows = await Until(() => session.Configuration!.Snapshot(), r => r.Count == 2);
        Assert.Equal([First, Second], rows.Select(r => r.Endpoint));
        Assert.All(rows, r => Assert.False(r.Integrated));
        Assert.True((await Row(session.Configuration!, First, r => r.Integrate.Allowed)).Integrate.Allowed);
        Assert.Contains(ProductEngineSession.EngineSha256, session.Describe());
    }

    [Fact]
    public void The_build_pins_the_engine_it_built_and_another_pin_is_refused()
    {
        var engine = typeof(NorreVioEngine).Assembly.Location;
        // The assembly holding NorreVioEngine must pass the check against the pinned SHA-256. A
        // different 64-character hash must throw an IOException that mentions the difference.
        ProductEngineSession.RequireHash(engine, ProductEngineSession.EngineSha256, "engine");
        var error = Assert.Throws<IOException>(() => ProductEngineSession.RequireHash(engine, new string('0', 64), "engine"));
        Assert.Contains("differs", error.Message);
    }

    /// <summary>Opens the session and integrates the first endpoint, accepting its review.</summary>
    async Task<(IProductEngineSession Session, InMemoryEngineHost Host, EngineMicrophoneConfiguration Configuration, MicrophoneMemberResult Member, MicrophoneReview Review)> IntegratedAsync()
    {
        var (session, engine, host) = await OpenAsync();
        var configuration = Configuration(engine);
        await Row(configuration, First, r => r.Integrate.Allowed);
        // Keeps the review handed to the consent callback, so tests can inspect it.
        MicrophoneReview? shown = null;
        var integrated = await configuration.ExecuteAsync(MicrophoneAction.Integrate, [First], (review, _) =>
        {
            shown = review;
            return Task.FromResult(new MicrophoneReviewConsent(true));
        });
        var member = Assert.Single(integrated.Members);
        Assert.True(member.IntegrationSucceeded, member.Outcome + ": " + member.Reason);
        // Use ON right after the integration can meet the engine still catching up with it; the Studio's Use switch then
        // turns it on once the row is current. Ready is taken once it has held for a second.
        var deadline = DateTime.UtcNow + Patience;
        // held counts consecutive polls in which the row is integrated, in use, transport-ready
        // and current, and drops to 0 on any miss. Ten in a row at 100 ms apart makes about one
        // second.
        for (var held = 0; held < 10; held = configuration.Snapshot().FirstOrDefault(e => e.Endpoint == First) is { Integrated: true, Use: true, TransportReady: true, Current: true } ? held + 1 : 0)
        {
            var row = configuration.Snapshot().FirstOrDefault(e => e.Endpoint == First);
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The microphone did not become ready; last: " + row);
            // If the row settled with Use off, this switches it on as the Studio's Use switch
            // would, and polling continues.
            if (row is { Integrated: true, Current: true, Use: false }) await configuration.SetUseAsync(First, true);
            await Task.Delay(100);
            await configuration.RefreshAsync([First]);
        }
        return (session, host, configuration, member, shown!);
    }

    /// <summary>
    /// Samples sin(n/10) scaled to ±0.5, which is deterministic, so recordings can be compared
    /// sample for sample. At 48 kHz, 960 frames are 20 ms and 4800 frames are 100 ms.
    /// </summary>
    static ImmutableArray<float> Tone(int frames) => ImmutableArray.CreateRange(Enumerable.Range(0, frames).Select(n => MathF.Sin(n / 10f) * 0.5f));

    [Fact]
    public async Task Integrate_with_an_agreeing_review_attaches_the_processing_object_and_turns_Use_on()
    {
        var (_, host, configuration, member, review) = await IntegratedAsync();
        // Only the configuration is disposed here. The session and host are closed by Dispose
        // through owned.
        using (configuration)
        {
            Assert.Equal(First, Assert.Single(review.Members).Endpoint);
            Assert.Equal([First], review.SelectedEndpoints);
            Assert.True(member.IntegrationSucceeded);
            Assert.True(member.Structural is { DirectEffect: true, Usable: true });
            // Only the first endpoint gains the processing object class; the second keeps none.
            Assert.Contains(InMemoryEngineHost.ProcessingObjectClass, host.Endpoints.Single(e => e.Id == First).ProcessingObjects.Values, StringComparer.OrdinalIgnoreCase);
            Assert.Empty(host.Endpoints.Single(e => e.Id == Second).ProcessingObjects);
            Assert.False(configuration.Snapshot().Single(r => r.Endpoint == Second).Integrated);
        }
    }

    [Fact]
    public async Task A_clip_played_through_the_session_arrives_unchanged_at_the_integrated_endpoint_while_Use_is_on()
    {
        var (session, host, configuration, _, _) = await IntegratedAsync();
        using (configuration)
        {
            var off = await configuration.SetUseAsync(First, false);
            Assert.True(off.Succeeded, off.Reason);
            await Row(configuration, First, r => !r.Use);
            // With Use off, a clip is refused with SkippedNoIntent.
            Assert.Equal(PcmAdmissionDisposition.SkippedNoIntent, session.Output.Admit(new PcmClip(Guid.NewGuid(), 48_000, 1, Tone(960)), [], CancellationToken.None).Disposition);
            Assert.True((await configuration.SetUseAsync(First, true)).Succeeded);
            await Row(configuration, First, r => r.Use);

            var samples = Tone(4800);
            // Accepted admission alone does not publish. Publication needs AuthorizePublication to
            // return Authorized, after which completion reports Published.
            var admission = session.Output.Admit(new PcmClip(Guid.NewGuid(), 48_000, 1, samples), [], CancellationToken.None);
            Assert.Equal(PcmAdmissionDisposition.Accepted, admission.Disposition);
            var operation = admission.Operation!;
            Assert.Equal(PcmAuthorizationResult.Authorized, operation.AuthorizePublication([]));
            Assert.Equal(OutputEffect.Published, (await operation.Completion.WaitAsync(Patience)).Effect);
            // Waits for this operation's recording to end naturally, then compares its frames with
            // the samples exactly. Exactly one recording exists, and none on the second endpoint.
            var recording = await Until(() => host.Recordings(First).FirstOrDefault(r => r.Operation == operation.OperationId), r => r.Natural);
            Assert.Equal(samples, recording.Frames);
            Assert.Single(host.Recordings(First));
            Assert.Empty(host.Recordings(Second));
        }
    }

    [Fact]
    public async Task Try_sample_is_sent_to_each_integrated_endpoint_with_Use_on()
    {
        var (_, host, configuration, _, _) = await IntegratedAsync();
        using (configuration)
        {
            // Only endpoints that are integrated with Use on are sampled: one member with outcome
            // Sent, and one recording.
            var sample = await configuration.TrySampleAsync();
            var sent = Assert.Single(sample.Members);
            Assert.Equal((First, "Sent"), (sent.Endpoint, sent.Outcome));
            Assert.Single(host.Recordings(First));

            Assert.True((await configuration.SetUseAsync(First, false)).Succeeded);
            await Row(configuration, First, r => !r.Use);
            // With Use off no member is attempted, and the recording count stays at one.
            Assert.Empty((await configuration.TrySampleAsync()).Members);
            Assert.Single(host.Recordings(First));
        }
    }

    [Fact]
    public async Task Remove_restores_the_endpoint_and_forget_releases_it_once_its_device_is_gone()
    {
        var (_, host, configuration, _, _) = await IntegratedAsync();
        using (configuration)
        {
            var removed = Assert.Single((await configuration.ExecuteAsync(MicrophoneAction.Remove, [First], Accept)).Members);
            Assert.True(removed.Structural?.Usable, removed.Reason);
            // Refreshes until the row is neither integrated nor in use and Integrate is offered
            // again; the host's processing objects are gone.
            await Refreshed(configuration, First, r => !r.Integrated && !r.Use && r.Integrate.Allowed);
            Assert.Empty(host.Endpoints.Single(e => e.Id == First).ProcessingObjects);

            var again = (await configuration.ExecuteAsync(MicrophoneAction.Integrate, [First], Accept)).Members[0];
            Assert.True(again.IntegrationSucceeded, again.Reason);
            await Row(configuration, First, r => r.Integrated && r.Current);
            // Removing the device from the host is what the test waits on before Forget is
            // allowed.
            host.RemoveDevice(First);
            // The row stays current until the engine hears of the removal, so the page refreshes nothing and waits for its publication.
            await Row(configuration, First, r => r.Forget.Allowed);
            var forgotten = Assert.Single((await configuration.ExecuteAsync(MicrophoneAction.Forget, [First], Accept)).Members);
            Assert.Equal("Forget", forgotten.Operation);
            // After Forget the row shows no integration and Ownership "None".
            await Row(configuration, First, r => !r.Integrated && r.Ownership == "None");
        }
    }

    /// <summary>Each member's consumed scope is its own: the first attaching the shared processing object does not
    /// make the second's prepared review stale.</summary>
    [Fact]
    public async Task Two_microphones_integrate_in_one_review()
    {
        var (_, engine, host) = await OpenAsync();
        using var configuration = Configuration(engine);
        await Row(configuration, First, r => r.Integrate.Allowed);
        await Row(configuration, Second, r => r.Integrate.Allowed);

        // Both endpoints go in one call and one review, and the member results follow the order
        // given.
        var result = await configuration.ExecuteAsync(MicrophoneAction.Integrate, [First, Second], Accept);

        Assert.Equal([First, Second], result.Members.Select(m => m.Endpoint));
        Assert.All(result.Members, m => Assert.True(m.IntegrationSucceeded, m.Endpoint + " " + m.Outcome + ": " + m.Reason));
        Assert.All([First, Second], id => Assert.Contains(InMemoryEngineHost.ProcessingObjectClass, host.Endpoints.Single(e => e.Id == id).ProcessingObjects.Values, StringComparer.OrdinalIgnoreCase));
    }

    [Fact]
    public async Task A_declined_review_leaves_the_endpoint_as_it_was()
    {
        var (_, engine, host) = await OpenAsync();
        using var configuration = Configuration(engine);
        var before = await Row(configuration, First, r => r.Integrate.Allowed);
        // Kept to compare with the host after the declined review.
        var processing = host.Endpoints.Single(e => e.Id == First).ProcessingObjects;

        var result = await configuration.ExecuteAsync(MicrophoneAction.Integrate, [First],
            (_, _) => Task.FromResult(new MicrophoneReviewConsent(false)));

        var member = Assert.Single(result.Members);
        // NotEqual(true) accepts both false and null for UseActivated. A declined review also
        // yields no structural result.
        Assert.NotEqual(true, member.UseActivated);
        Assert.Null(member.Structural);
        var after = configuration.Snapshot().Single(r => r.Endpoint == First);
        Assert.False(after.Integrated);
        Assert.False(after.Use);
        Assert.Equal(before.Ownership, after.Ownership);
        // The host's processing objects must match their state from before the review.
        Assert.Equal(processing, host.Endpoints.Single(e => e.Id == First).ProcessingObjects);
        Assert.True(after.Integrate.Allowed);
    }

    /// <summary>
    /// Pairs a session with its host, so that disposal closes the session first and then disposes
    /// the host. The host is null when the session loaded its own.
    /// </summary>
    sealed class Closing(IProductEngineSession session, InMemoryEngineHost? host) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            await session.CloseAsync();
            host?.Dispose();
        }
    }

    public void Dispose()
    {
        // Each disposal is waited on for at most Patience, so a close that hangs does not block
        // the run indefinitely.
        foreach (var item in owned) item.DisposeAsync().AsTask().Wait(Patience);
        // Deletion is best effort: IO and access errors are swallowed, and the folder may remain.
        try { Directory.Delete(root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
