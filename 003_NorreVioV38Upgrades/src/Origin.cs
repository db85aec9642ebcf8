/*
 * Immutable record binding an authority id to a surface, sorted provenance entries and a proof.
 */
namespace NorreVio.V38.Upgrades;

using NorreVio.V38.Foundation;
using System.Collections.Immutable;
using System.Text.Json;

public sealed record Origin(int Schema, string AuthorityId, Surface Surface, ImmutableSortedDictionary<string, ResourceDisposition> Provenance, Artifact CanonicalProof);
