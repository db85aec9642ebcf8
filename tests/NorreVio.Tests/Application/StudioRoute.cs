using System.Collections.Immutable;
using NorreVio.Audio;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Cover.Windows;
using NorreVio.Desktop.Studio;
using NorreVio.EngineHost;
using NorreVio.MicrophoneIntegration;
using NorreVio.Persistence;
using V40;

namespace NorreVio.Tests.Application;

/// <summary>The Studio's session composed line for line as StudioNativeProduct.OpenAsync and
/// StudioProductComposition.OpenCurrentAsync compose it (same constructors, same flags), up to the WPF parts (view
/// model, keyboard input, overlay window). The engine is opened from its selection over stubs/EngineHost; the
/// Windows-only parts (WASAPI recording and preview, SendInput push-to-talk) are left out, as their parameters allow;
/// a test may hand in a capture where StudioNativeProduct hands in WASAPI recording.</summary>
internal sealed class StudioRoute : IAsyncDisposable
{
    public const string Microphone = "{0.0.1.00000000}.{6a3c1f0e-2b44-4c1e-9d51-0f5e7a1b2c01}";
    public const string SecondMicrophone = "{0.0.1.00000000}.{6a3c1f0e-2b44-4c1e-9d51-0f5e7a1b2c02}";
    public static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);
    // Windows' "device default effects" audio-effects policy of the endpoints, beside which the engine integrates.
    static readonly Dictionary<string, string> DefaultEffects = new() { ["{c876062a-a276-4ed6-b15b-3962e69007f8},2"] = "{00D5B26C-4D0F-4A83-BB69-C2F12DC5FB10}" };

    readonly bool ownsRoot;
    IProductEngineSession? engineSession;
    bool closed;

    StudioRoute(string root, bool ownsRoot) { Root = root; this.ownsRoot = ownsRoot; }

    public string Root { get; }
    public string ProfileRoot => Path.Combine(Root, "Profiles");
    public string SettingsRoot => Path.Combine(Root, "Settings");
    public string EngineState => Path.Combine(Root, "engine");
    public ApplicationSession Session { get; private set; } = null!;
    public JsonProfileStore Profiles { get; private set; } = null!;
    public JsonApplicationSettingsStore Settings { get; private set; } = null!;
    public ImmutableArray<CatalogEntry> OpenedProfiles { get; private set; } = [];
    public AudioService Audio { get; private set; } = null!;
    public InMemoryEngineHost Host { get; private set; } = null!;
    public NorreVioEngine Engine { get; private set; } = null!;
    public IProductEngineSession EngineSession => engineSession!;

    /// <summary>Opens the product over a new temporary root, or over <paramref name="root"/> again (a restart).</summary>
    public static async Task<StudioRoute> OpenAsync(string? root = null, bool authorizeSettings3Migration = false, IAudioRecordingService? recording = null)
    {
        var route = new StudioRoute(root ?? Directory.CreateTempSubdirectory("norrevio-studio-").FullName, root is null);
        await route.OpenCoreAsync(authorizeSettings3Migration, recording);
        return route;
    }

    async Task OpenCoreAsync(bool authorizeSettings3Migration, IAudioRecordingService? recording)
    {
        Directory.CreateDirectory(ProfileRoot);
        Directory.CreateDirectory(SettingsRoot);
        // ProductStartupOptions' engine selection, naming the stand-in host.
        new HostDescription([new(Microphone, "Desk microphone") { Properties = DefaultEffects }, new(SecondMicrophone, "Headset microphone") { Properties = DefaultEffects }])
            .Write(Path.Combine(EngineState, HostDescription.FileName));
        var selection = new ProductEngineSessionSelection(EngineState, Path.Combine(Root, "profile.json"), "",
            Path.Combine(EngineState, "engine-host", "NorreVio.Apo.dll"), Path.Combine(EngineState, "engine-host", "installation.json"), "")
        { ConfigurationEnabled = true, EngineHost = typeof(InMemoryEngineHost).AssemblyQualifiedName };
        // As NativeDesktopFactory opens it, keeping the host so that a test can read what arrived at it.
        engineSession = await ProductEngineSession.OpenAsync(selection, options =>
        {
            Host = new InMemoryEngineHost(options.StateDirectory, HostDescription.Read(Path.Combine(options.StateDirectory, HostDescription.FileName)).Endpoints);
            return Engine = Host.OpenEngine(options.StartReconciliation, options.PersistPresentationSnapshot);
        });
        await engineSession.Ready;

        // StudioNativeProduct.OpenAsync
        var coverCodec = new WindowsProfileCoverCodec(Path.Combine(AppContext.BaseDirectory, "NorreVio.Cover.Worker.exe"),
            new string('0', 64), Path.Combine(SettingsRoot, "cover-processing"));
        var evidence = new AudioEvidenceStore(Path.Combine(Root, "audio-cache"));
        var registry = new AdmittedHandleRegistry(engineSession.Output);
        bool engineClosedClean = false;
        IAdmittedPcmOutput output = registry;
        Func<JsonProfileStore, IAudioService> createAudio = profiles => Audio = new AudioService(
            new WaveAssetDecoder(ProfileRoot, profiles),
            output)
        {
            Evidence = evidence,
            CompressManagedAudio = true,
            RetirementProbe = operation => !Volatile.Read(ref engineClosedClean)
                ? EngineRetirementProbe.Confirm(operation, EnginePlaybackOutput.GetDiagnostic, registry.Find)
                : true,
            ConsumptionProbe = operation =>
                EngineRetirementProbe.UnconfirmedNeverRead(EnginePlaybackOutput.GetDiagnostic(operation)),
            ListenerAbsenceProbe = (operation, stopped) =>
                EngineRetirementProbe.ListenerAbsence(EnginePlaybackOutput.GetDiagnostic(operation), stopped),
        };

        // StudioProductComposition.OpenCurrentAsync, with the flags StudioNativeProduct passes.
        JsonProfileStore profiles = new JsonProfileStore(ProfileRoot, coverCodec,
            enableProfile7Application: true, enableProfile8Application: true);
        var settings = new JsonApplicationSettingsStore(SettingsRoot,
            enableSettings4: true, enableSettings5: true,
            enableSettings6: true, enableSettings7: true);
        if (authorizeSettings3Migration)
        {
            DocumentWrite migration = await settings.MigrateSettings3To4Async();
            Assert.True(migration.Outcome == CommitOutcome.Committed, "Settings4 migration was not confirmed: " + migration.Detail);
        }
        SessionOpenResult opened = await ApplicationSession.OpenProfile8Async(createAudio(profiles),
            (IProfile8ApplicationStore)profiles, (ISettings3Store)settings, null, default,
            recording, true);
        Assert.True(opened.Session is not null, opened.Error);
        _ = profiles.RecoverStartupInventoryAsync();
        (Session, Profiles, Settings, OpenedProfiles) = (opened.Session, profiles, settings, opened.Profiles);
    }

    /// <summary>The configuration the session builds, with the protected worker's step (EngineStructuralBatch.Execute over
    /// ExecuteReviewedAction) run in this process instead of elevated, in a host and engine of its own over the shared
    /// state, as the worker process opens them; the session's engine is then reconciled with each endpoint, as
    /// ProductEngineDispatch.ExecuteAsync does.</summary>
    public static EngineMicrophoneConfiguration WorkerConfiguration(NorreVioEngine engine, string state, string root) =>
        new(engine, async (batch, cancellation) =>
        {
            var executed = await Task.Run<EngineBatchExecution?>(() =>
            {
                using var host = new InMemoryEngineHost(state, HostDescription.Read(Path.Combine(state, HostDescription.FileName)).Endpoints);
                using var worker = host.OpenEngine(startReconciliation: false, persistPresentation: false);
                return EngineStructuralBatch.Execute(PreparedEngineBatch.FromJson(batch.ToJson()),
                    action => worker.ExecuteReviewedAction(action, Path.Combine(root, "evidence", action.Operation)));
            }, cancellation);
            foreach (var action in batch.Actions) await engine.ReconcileAsync(action.Endpoint);
            return executed;
        });

    /// <summary>Integrates the first microphone as the Microphones page does, accepting its review, with the worker's
    /// step as <see cref="WorkerConfiguration"/> runs it; Use ends on.</summary>
    public async Task<EngineMicrophoneConfiguration> IntegrateAsync()
    {
        var configuration = WorkerConfiguration(Engine, EngineState, Root);
        MicrophoneEndpoint? Row() => configuration.Snapshot().FirstOrDefault(e => e.Endpoint == Microphone);
        await Until(Row, r => r.Integrate.Allowed);
        var member = Assert.Single((await configuration.ExecuteAsync(MicrophoneAction.Integrate, [Microphone],
            (_, _) => Task.FromResult(new MicrophoneReviewConsent(true)))).Members);
        Assert.True(member.IntegrationSucceeded, member.Outcome + ": " + member.Reason);
        // Use ON right after the integration can meet the engine still catching up with the worker's publications: the
        // Microphones page refreshes the row, and its Use switch turns Use on once the row is current. Ready is taken
        // once it has held for a second.
        var deadline = DateTime.UtcNow + Patience;
        for (var held = 0; held < 10; held = Row() is { Integrated: true, Use: true, TransportReady: true, Current: true } ? held + 1 : 0)
        {
            var row = Row();
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The microphone did not become ready; last: " + row);
            if (row is { Integrated: true, Current: true, Use: false }) await configuration.SetUseAsync(Microphone, true);
            await Task.Delay(100);
            await configuration.RefreshAsync([Microphone]);
        }
        return configuration;
    }

    public static async Task<T> Until<T>(Func<T?> read, Func<T, bool> done) where T : class
    {
        var deadline = DateTime.UtcNow + Patience;
        while (true)
        {
            var value = read();
            if (value is not null && done(value)) return value;
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not reached; last: " + value);
            await Task.Delay(50);
        }
    }

    /// <summary>Shuts the session down as the Studio's exit does and closes the engine; the root stays for a restart.</summary>
    public async Task<ShutdownResult> CloseAsync()
    {
        closed = true;
        var result = await Session.ShutdownAsync().WaitAsync(Patience);
        await engineSession!.CloseAsync();
        Host.Dispose();
        return result;
    }

    public async ValueTask DisposeAsync()
    {
        if (!closed) await CloseAsync();
        if (ownsRoot)
            try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
