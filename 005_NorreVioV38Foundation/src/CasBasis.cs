using System.Collections.Immutable;

namespace NorreVio.V38.Foundation;

/// <summary>Compare-and-swap basis of one endpoint action: the authority revision and endpoint fingerprint,
/// and the revision and fingerprint of each shared resource it requires (keyed by resource ID).</summary>
public sealed record CasBasis(
    long AuthorityRevision,
    string EndpointFingerprint,
    ImmutableSortedDictionary<string, long> SharedRevisions,
    ImmutableSortedDictionary<string, string> SharedFingerprints);
