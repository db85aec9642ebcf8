/*
 * Opens a native audio engine only after the hash checks on its components pass, and wraps it as a
 * session that exposes playback output, microphone configuration, a readiness task, change
 * notifications, a JSON boot disclosure and a single close. OpenAsync builds the engine options
 * through CreateOptions and opens the engine on a thread-pool thread, so every hash check and
 * profile check happens before the constructor runs, and any failure faults the returned task. The
 * constructor gives the output and the configuration one shared playback ledger and forwards
 * engine state changes to Changed. CloseAsync runs CloseCoreAsync once, which retires playback
 * first and then disposes the configuration, the subscription and the engine in that order.
 */
namespace NorreVio.MicrophoneIntegration;

using System.Collections.Frozen;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using NorreVio.Core.Contracts;

/// <summary>The product's single engine owner and boot disclosure.</summary>
public sealed class ProductEngineSession : IProductEngineSession
{
    public const string CableEndpoint = "{0.0.1.00000000}.{b3f18dfa-be72-449b-9d13-baef6a33e427}";
    /// <summary>
    /// The engine and NAudio pins come from BuildPins, while the adapter and APO pins are literals
    /// here; CreateOptions checks them with RequireHash.
    /// </summary>
    public const string EngineSha256 = BuildPins.EngineSha256;
    public const string AdapterSha256 = "1bcc4530a179cb59951fae8508ff234c966b8a7c8c80ae7a921e8043ef2c751e";
    public const string ApoSha256 = "9aca8afab0026bbd825db108191f68553f8cdbe3ef7506717b571416a00ace63";
    public const string ApoClass = "{08599fd6-4a89-4b97-b9c9-75402589dc70}";
    public const string AudioCoreSha256 = BuildPins.AudioCoreSha256;
    public const string AudioWasapiSha256 = BuildPins.AudioWasapiSha256;
    private readonly V40.NorreVioEngine engine;
    private readonly ProductEngineSessionSelection selection;
    private readonly object closeGate = new();
    private readonly IDisposable stateSubscription;
    private readonly EngineMicrophoneConfiguration configuration;
    /// <summary>
    /// Null until the first CloseAsync; after that, every caller receives this same task.
    /// </summary>
    private Task<ProductEngineCloseResult>? closeTask;
    public IAdmittedPcmOutput Output { get; }
    public IMicrophoneConfiguration Configuration => configuration;
    /// <summary>Completes with engine bootstrap and optional ownership reconciliation.</summary>
    public Task Ready => engine.Bootstrap;
    public event Action? Changed;
    private ProductEngineSession(V40.NorreVioEngine engine, ProductEngineSessionSelection selection)
    {
        this.engine = engine;
        this.selection = selection;
        // One ledger instance is handed to both the output and the configuration, so both work
        // against the same object.
        ManagedPlaybackLedger ledger = new();
        Output = new EnginePlaybackOutput(engine) { Ledger = ledger };
        // Batch execution and recovery are both delegated to ProductEngineDispatch with this
        // engine and selection; recovery review goes to a "product-recovery-review" path under the
        // state directory.
        configuration = new(
            engine,
            (batch, cancellation) => ProductEngineDispatch.ExecuteAsync(
                engine,
                selection,
                batch,
                cancellation),
            (recovery, cancellation) => ProductEngineDispatch.RecoverAsync(
                engine,
                selection,
                recovery,
                cancellation),
            Path.Combine(selection.StateDirectory, "product-recovery-review"))
        { PlaybackLedger = ledger };
        stateSubscription = engine.SubscribeStateChanges(_ =>
        {
            // Handlers are invoked one at a time from the invocation list, so a throwing handler
            // does not stop the later ones; with no subscribers the list is empty. The state
            // argument is ignored.
            foreach (var handler in Changed?.GetInvocationList() ?? [])
            {
                try
                {
                    ((Action)handler).Invoke();
                }
                catch
                {
                    // No Engine callback may unwind the native notification thread.
                }
            }
        });
    }

    /// <summary>Opens native S4 off the UI thread after completing the exact preflight.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Task<IProductEngineSession> OpenAsync(ProductEngineSessionSelection selection) =>
        OpenAsync(selection, options => OpenEngine(selection, options));
    /// <summary>Opens the Engine over the host the selection names (<see cref="ProductEngineSessionSelection.EngineHost"/>), else over Windows.</summary>
    internal static V40.NorreVioEngine OpenEngine(ProductEngineSessionSelection selection, V40.EngineOptions options)
    {
        if (selection.EngineHost is null) return V40.NorreVioEngine.Open(options);
        // With throwOnError, an unresolvable type name throws instead of returning null.
        var host = Type.GetType(selection.EngineHost, throwOnError: true)!;
        // Only a public static Open taking exactly one EngineOptions matches; CreateDelegate
        // throws if its return type is not compatible with NorreVioEngine.
        var open = host.GetMethod("Open", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, [typeof(V40.EngineOptions)])
            ?? throw new IOException("Engine host has no Open(EngineOptions): " + selection.EngineHost);
        return open.CreateDelegate<Func<V40.EngineOptions, V40.NorreVioEngine>>()(options);
    }
    internal static Task<IProductEngineSession> OpenAsync(
        ProductEngineSessionSelection selection,
        Func<V40.EngineOptions, V40.NorreVioEngine> open) =>
        Task.Run<IProductEngineSession>(() => new ProductEngineSession(open(CreateOptions(selection)), selection));
    internal static V40.EngineOptions CreateOptions(ProductEngineSessionSelection selection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        // Follow Engine S4's filesystem-path argument normalization exactly.
        string state = Path.GetFullPath(selection.StateDirectory);
        string installationWitness = Path.GetFullPath(selection.InstallationWitnessPath);
        string installedApo = Path.GetFullPath(selection.InstalledApoPath);
        // The adapter path is fixed next to the application base directory; it is not taken from
        // the selection.
        string adapter = Path.Combine(AppContext.BaseDirectory, "NorreVio.Native.N3.dll");
        RequireHash(typeof(V40.NorreVioEngine).Assembly.Location, EngineSha256, "Engine presentation-compatible successor");
        RequireHash(System.Reflection.Assembly.Load(new System.Reflection.AssemblyName("NAudio.Core")).Location,
            AudioCoreSha256, "Engine S3 NAudio.Core");
        RequireHash(System.Reflection.Assembly.Load(new System.Reflection.AssemblyName("NAudio.Wasapi")).Location,
            AudioWasapiSha256, "Engine S3 NAudio.Wasapi");
        // When a custom EngineHost is named, the adapter, APO and witness hashes are skipped, and
        // so is VerifyCandidatePackage below; the engine and NAudio assemblies are hashed in
        // either case.
        if (selection.EngineHost is null)
        {
            RequireHash(adapter, AdapterSha256, "native adapter");
            RequireHash(installedApo, ApoSha256, "installed class-B APO");
            RequireHash(installationWitness, selection.InstallationWitnessSha256, "installation witness");
        }
        // Maps each endpoint identity to its profile path; ordinal comparison keeps keys that
        // differ only in case apart.
        var supplements = new Dictionary<string, string>(StringComparer.Ordinal);
        // With configuration disabled there is exactly one profile. Its QualifiedEndpoint must
        // equal CableEndpoint, and its StateDirectory, once normalized, must match state ignoring
        // case; a missing property makes GetProperty throw.
        if (!selection.ConfigurationEnabled)
        {
            string profile = Path.GetFullPath(selection.EndpointProfilePath);
            RequireHash(profile, selection.EndpointProfileSha256, "exact endpoint profile");
            using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(profile)))
            {
                JsonElement root = document.RootElement;
                if (root.GetProperty("QualifiedEndpoint").GetString() != CableEndpoint ||
                    !string.Equals(Path.GetFullPath(root.GetProperty("StateDirectory").GetString()!),
                        state, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("Product native selection requires the exact CABLE endpoint and existing state directory.");
                }
            }
            supplements[CableEndpoint] = profile;
        }
        var candidate = new V40.EngineCandidatePackage(
            EngineSha256, adapter, AdapterSha256, installedApo, ApoSha256,
            installationWitness, selection.InstallationWitnessSha256.ToLowerInvariant())
        { ApoClass = ApoClass };
        if (selection.EngineHost is null) V40.NorreVioEngine.VerifyCandidatePackage(candidate, requireInstallation: true);
        if (selection.ConfigurationEnabled)
        {
            // Each configured profile gets the same identity check, with its dictionary key as the
            // expected endpoint. It is hashed at its given path but stored under the normalized
            // path.
            foreach (KeyValuePair<string, ProductEndpointProfile> item in selection.EndpointProfiles)
            {
                RequireHash(item.Value.Path, item.Value.Sha256, "exact endpoint profile");
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(item.Value.Path));
                JsonElement root = document.RootElement;
                if (root.GetProperty("QualifiedEndpoint").GetString() != item.Key ||
                    !string.Equals(Path.GetFullPath(root.GetProperty("StateDirectory").GetString()!), state,
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("Endpoint profile identity or state directory differs.");
                }
                supplements[item.Key] = Path.GetFullPath(item.Value.Path);
            }
            // The discovery configuration is optional: null skips its hash. With configuration
            // disabled, it is neither checked nor passed to the engine.
            string? discovery = selection.DiscoveryConfiguration;
            if (discovery != null)
            {
                RequireHash(discovery, selection.DiscoveryConfigurationSha256, "discovery configuration");
            }
        }
        // Reconciliation is always requested. Prior-generation state directories are normalized
        // and passed only in configuration mode; otherwise the array is empty.
        return new V40.EngineOptions(state, supplements,
            selection.ConfigurationEnabled ? selection.DiscoveryConfiguration : null)
        {
            Candidate = candidate,
            EnableNativeTransport = selection.EnableNativeTransport,
            StartReconciliation = true,
            EnableCurrentEndpointStructuralBinding = selection.ConfigurationEnabled,
            PriorGenerationStateDirectories = selection.ConfigurationEnabled
                ? selection.PriorGenerationStateDirectories.Select(Path.GetFullPath).ToArray()
                : [],
        };
    }

    internal static void RequireHash(string path, string? expected, string name)
    {
        // The expected value must be exactly 64 hex digits, in either case, before the file is
        // opened. For example, a 63-character value, or one containing 'g', throws with the
        // component name and the file is never read.
        if (expected is null || expected.Length != 64 || !expected.All(Uri.IsHexDigit))
        {
            throw new IOException("Explicit SHA256 required for " + name + ".");
        }
        using FileStream stream = File.OpenRead(path);
        // Convert.ToHexString yields uppercase text, so the comparison ignores case to accept
        // lowercase pins.
        if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(expected, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Pinned " + name + " SHA256 differs: " + path);
        }
    }

    /// <summary>Exact product boot disclosure copied from the V40.NorreVioEngine callback snapshot.</summary>
    public string Describe()
    {
        // Describe does not throw from here: any failure while reading engine state or serializing
        // becomes a two-field JSON with the endpoint and the exception text.
        try
        {
            return JsonSerializer.Serialize(new
            {
                configurationDryRun = true,
                endpoint = selection.ConfigurationEnabled ? (string?)null : CableEndpoint,
                engineSha256 = EngineSha256,
                adapterSha256 = AdapterSha256,
                apoSha256 = ApoSha256,
                apoClass = ApoClass,
                audioCoreSha256 = AudioCoreSha256,
                audioWasapiSha256 = AudioWasapiSha256,
                stateDirectory = selection.StateDirectory,
                endpointProfilePath = selection.EndpointProfilePath,
                endpointProfileSha256 = selection.EndpointProfileSha256,
                installedApoPath = selection.InstalledApoPath,
                installationWitnessPath = selection.InstallationWitnessPath,
                installationWitnessSha256 = selection.InstallationWitnessSha256,
                startup = engine.Startup,
                bootstrap = engine.Bootstrap.Status.ToString(),
                bootstrapFailure = engine.Bootstrap.Exception?.ToString(),
                reconciliation = engine.ReconciliationFailure?.ToString(),
                snapshotPersistence = engine.SnapshotPersistenceFailure?.ToString(),
                cableState = engine.GetEndpointState(CableEndpoint),
                candidateState = selection.ConfigurationEnabled
                    ? engine.GetEndpoints()
                    : (System.Collections.Generic.IReadOnlyList<V40.EngineEndpointState>?)null,
                transport = engine.GetTransportDiagnostics(),
            });
        }
        catch (Exception exception)
        {
            return JsonSerializer.Serialize(new { endpoint = CableEndpoint, failure = exception.ToString() });
        }
    }

    public Task<ProductEngineCloseResult> CloseAsync()
    {
        lock (closeGate)
        {
            // The ??= runs inside the lock. The first call starts CloseCoreAsync on the thread
            // pool, and later or concurrent calls get the same task, so disposal runs once.
            return closeTask ??= Task.Run(CloseCoreAsync);
        }
    }

    private async Task<ProductEngineCloseResult> CloseCoreAsync()
    {
        // Failures in both phases are collected into errors instead of being thrown, so they
        // become part of the returned result.
        V40.EnginePlaybackShutdown? playback = null;
        List<string> errors = [];
        bool disposed = false;
        try
        {
            // Playback is retired before any disposal. If this throws, playback stays null but
            // disposal still proceeds.
            playback = await engine.ClosePlaybackAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            errors.Add(exception.ToString());
        }

        try
        {
            // Dispose owns Engine native reconciliation shutdown. No callback may
            // fan in any subscriber while waiting for native work to retire.
            configuration.Dispose();
            // If an earlier Dispose throws, the rest of this block is skipped and disposed stays
            // false.
            stateSubscription.Dispose();
            engine.Dispose();
            disposed = true;
        }
        catch (Exception exception)
        {
            errors.Add(exception.ToString());
        }

        // Clean requires all five conditions at once. For example, if everything disposes and
        // joins but UnresolvedCount is 1, no exception was recorded, so clean is false and the
        // generic uncertainty message below is added.
        bool clean = disposed && playback is not null &&
            playback.ManagedWorkJoined && playback.NativeRetirement == V40.EnginePlaybackRetirement.Confirmed &&
            playback.UnresolvedCount == 0;
        if (!clean && errors.Count == 0)
        {
            errors.Add("Engine session retirement remains uncertain.");
        }
        // Error texts are joined by newlines, or null when there are none; the JSON detail records
        // playback, disposed and errors together.
        return new(clean, errors.Count == 0 ? null : string.Join(Environment.NewLine, errors),
            JsonSerializer.Serialize(new { playback, disposed, errors }));
    }
}
