using System.Text.Json.Serialization;

namespace V40;

/// <summary>
/// Pinned Windows inputs of one endpoint: the shared state root, the endpoint's own
/// evidence directory, the native observer and package, recipes and the activation scope.
/// </summary>
internal sealed record WindowsInputs(
    string Repository, string EvidenceDirectory, string StateDirectory,
    FilePin NativeProbe, FilePin NativeDll, FilePin[] Recipes,
    ResourceAuthority[] BorrowedResources, string QualifiedEndpoint, string QualifiedBuild,
    string Mechanism, FilePin? IpcPayload, SharedHistory? SharedHistory,
    FilePin? ActivationResearch, FilePin? NativeBeforeForeign,
    bool GenericDiscovery = false, bool AllowNativeDependencyBuild = false,
    bool CurrentEndpointBinding = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    FilePin? BindingRefresh = null)
{
    public string EvidenceDirectory { get; set; } = EvidenceDirectory;
    public bool FixtureBinding { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FilePin? CandidateInstallation { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? PriorGenerationStateDirectories { get; init; }
    public bool AcousticReadinessRequired { get; init; }
}
