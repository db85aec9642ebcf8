/*
 * Immutable snapshot of contract, owner, shared revision, resource authorities and intent
 * sequence; its optional members are left out of System.Text.Json output while null.
 */
namespace V40;

record CurrentState(
    ContractState Contract,
    EndpointOwner Owner,
    SharedRevision Shared,
    ResourceAuthority[] Resources,
    long ExternalIntentSequence,
    string SourceContinuity,
    int TargetDefaultRoles = 0,
    DefaultRoleBinding[]? DefaultBindings = null)
{
    /// <summary>
    /// Redeclared so the ignore attribute lands on the property; it is still filled from the
    /// constructor argument.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public DefaultRoleBinding[]? DefaultBindings { get; init; } = DefaultBindings;

    /// <summary>
    /// Not a constructor parameter, so it is set only through an initializer or a with expression.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public ForeignRelinquishment? ForeignHistory { get; init; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public PriorProviderAuthority? PriorProvider { get; init; }
}
