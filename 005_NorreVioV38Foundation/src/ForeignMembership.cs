using System.Collections.Immutable;

namespace NorreVio.V38.Foundation;

/// <summary>Observed members of a foreign compound field and the one member a reviewed Replace removes.</summary>
public sealed record ForeignMembership(
    string FieldId,
    ImmutableArray<string> Members,
    string RemoveMember,
    Evidence Proof,
    bool EndpointLocalReversalProven,
    bool SharedFieldSafetyProven);
