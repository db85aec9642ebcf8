/*
 * Holds the settings that pick the installed package, its witness, the endpoint profiles and the
 * state directories an Engine session opens with, along with a session's close result and the
 * surface a session exposes. ProductInstallation writes a selection as the machine composition
 * JSON and reads it back to open an Engine.
 */
using NorreVio.Core.Contracts;

namespace NorreVio.MicrophoneIntegration;

public sealed record ProductEngineSessionSelection(
    string StateDirectory,
    string EndpointProfilePath,
    string EndpointProfileSha256,
    string InstalledApoPath,
    string InstallationWitnessPath,
    string InstallationWitnessSha256)
{
    public bool ConfigurationEnabled { get; init; }
    /// <summary>
    /// Starts true, so a selection read from JSON that lacks this property keeps native transport
    /// on.
    /// </summary>
    public bool EnableNativeTransport { get; init; } = true;
    public IReadOnlyDictionary<string, ProductEndpointProfile> EndpointProfiles { get; init; } =
        new Dictionary<string, ProductEndpointProfile>();
    public string? DiscoveryConfiguration { get; init; }
    public string? DiscoveryConfigurationSha256 { get; init; }
    public IReadOnlyList<string> PriorGenerationStateDirectories { get; init; } = Array.Empty<string>();
    public IReadOnlyDictionary<string, string>? HostPreparationPins { get; init; }
    public string? HostPreparationDirectory { get; init; }
    public string? OperationsDirectory { get; init; }
    public string? LedgerDirectory { get; init; }
    /// <summary>Assembly-qualified type whose static Open(EngineOptions) hosts the Engine in place of Windows' audio stack (its native adapter and installed package), e.g. the engine host stand-in; null opens the Windows host.</summary>
    public string? EngineHost { get; init; }
}

public sealed record ProductEndpointProfile(string Path, string Sha256);

public sealed record ProductEngineCloseResult(bool Clean, string? Error, string? DiagnosticJson = null);

public interface IProductEngineSession
{
    /// <summary>
    /// Default body: an implementation that does not override it exposes no configuration.
    /// </summary>
    IMicrophoneConfiguration? Configuration => null;
    IAdmittedPcmOutput Output { get; }
    Task Ready { get; }
    string Describe();
    Task<ProductEngineCloseResult> CloseAsync();
    event Action Changed
    {
        // The empty accessors make subscribing to Changed do nothing unless an implementation
        // supplies its own.
        add { }
        remove { }
    }
}
