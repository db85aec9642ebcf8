/*
 * Records describing an endpoint contract with its capabilities and dependencies, and a provenance
 * record that pairs that contract with an external and an applied state.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace V40;

internal record ContractCapabilities(
    string Placement,
    string Evidence,
    string[] OverlayPacks,
    string DriverShape,
    string FxShape,
    Value Format,
    string[]? AppliedModes = null,
    bool RepublishBypass = false,
    StrategyDimensions? Strategy = null)
{
    /// <summary>
    /// Redeclaring the positional Strategy lets it carry an attribute, so serialized output omits
    /// it when null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public StrategyDimensions? Strategy { get; init; } = Strategy;
}

internal record EndpointContract(
    string Endpoint,
    string Placement,
    string Lifecycle,
    string PolicyVariant,
    ContractCapabilities Capabilities,
    ContractDependency[] Dependencies);

internal record ContractState(
    JsonObject Device,
    Snapshot Snapshot,
    Tree Properties,
    TechnicalObservation? Technical = null)
{
    /// <summary>
    /// The setter, unlike the other init-only members, lets Technical be assigned after
    /// construction.
    /// </summary>
    public TechnicalObservation? Technical { get; set; } = Technical;
}

internal record ContractProvenance(
    ContractState External,
    ContractState Applied,
    EndpointContract Contract);
