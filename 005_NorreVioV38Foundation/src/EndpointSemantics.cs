using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorreVio.V38.Foundation;

// Authoritative endpoint semantics.

// Whether a specific action is allowed and, if not, why.
public sealed record CanonicalPermission(bool Allowed, string Reason);

// Per-action permissions for a block. PrimaryAction names the single advertised
// primary action.
public sealed record CanonicalActions(
    string PrimaryAction,
    CanonicalPermission Primary,
    CanonicalPermission TestSample,
    CanonicalPermission ReAdapt,
    CanonicalPermission Recovery,
    CanonicalPermission RemoveOwnership)
{
    // The permission for one action. Every action other than ReAdapt collapses onto
    // the primary; ReAdapt has its own permission.
    public CanonicalPermission For(StructuralAction action)
    {
        if (action == StructuralAction.ReAdapt) return ReAdapt;
        return PrimaryAction == action.ToString()
            ? Primary
            : new CanonicalPermission(false, "Not the current canonical primary action");
    }
}

// The semantic value of an endpoint, together with its action permissions.
public sealed record CanonicalSemantics(
    string EndpointId,
    string OwnerEndpointId,
    string Run,
    OwnershipKind Ownership,
    TransactionKind? Transaction,
    RecoveryKind Recovery,
    bool Integrated,
    bool Terminal,
    bool Blocks,
    bool Validated,
    string Generation,
    bool ContractChanged,
    bool Available,
    bool Associated,
    bool RuntimeReady,
    string ForeignOwner,
    bool Superseded,
    string SharedKind,
    string RecipeSource,
    string ContractJson,
    string ProvenanceJson,
    string SharedDispositionJson,
    string OperationalProofJson,
    string ProofUnavailableReason,
    CanonicalActions Actions)
{
    // Present only when the caller supplied it; omitted from the wire otherwise.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RuntimeCapabilityFact? RuntimeCapability { get; init; }
}
