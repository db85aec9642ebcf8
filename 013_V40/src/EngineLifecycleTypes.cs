/*
 * Immutable records carry engine configuration in and startup, sampling and validation results
 * out, with System.Text.Json attributes keeping live object references out of the serialized form.
 */
using System.Text.Json.Serialization;

namespace V40;

public record EngineOptions(
    string StateDirectory,
    IReadOnlyDictionary<string, string> EndpointProfiles,
    string? DiscoveryConfiguration = null)
{
    public bool EnableCurrentEndpointStructuralBinding { get; init; }
    public EngineCandidatePackage? Candidate { get; init; }
    public string[] PriorGenerationStateDirectories { get; init; } = [];
    /// <summary>
    /// Ignored by System.Text.Json, so serialized options hold only plain settings, not the host
    /// object.
    /// </summary>
    [JsonIgnore]
    public EngineTransportHost? TransportHost { get; init; }
    public string[] ExcludedDiscoveryEndpoints { get; init; } = [];
    /// <summary>
    /// These three switches default to on and must be set false to opt out, while both arrays
    /// default to empty rather than null.
    /// </summary>
    public bool EnableNativeTransport { get; init; } = true;
    public bool StartReconciliation { get; init; } = true;
    public bool PersistPresentationSnapshot { get; init; } = true;
}
public record EngineStartup(
    double HydrationMs,
    int HydratedEndpoints,
    bool SnapshotUsable,
    string Status);
public record EngineSampleMember(
    string Endpoint,
    string Outcome,
    string Reason);
public record EngineSampleResult(
    IReadOnlyList<EngineSampleMember> Members,
    string EvidenceClass)
{
    /// <summary>
    /// Like the transport host, the attached operation is left out of JSON output.
    /// </summary>
    [JsonIgnore]
    public EnginePreviewOperation? Operation { get; init; }
}
public record EngineValidationMember(
    string Endpoint,
    ValidationState State,
    string Outcome,
    string Receipt,
    string Hash);
public record EngineValidationResult(
    IReadOnlyList<EngineValidationMember> Members,
    bool Simultaneous,
    string EvidenceClass);
