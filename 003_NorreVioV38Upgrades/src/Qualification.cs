/*
 * Immutable records: a candidate's qualification verdict with its result artifacts, and an
 * observed surface with its dependents.
 */
namespace NorreVio.V38.Upgrades;

using NorreVio.V38.Foundation;
using System.Collections.Immutable;
using System.Text.Json;

public sealed record Qualification(int Schema, string CandidateHash, bool Abi1Compatible, bool AdapterQualified, string InputSetHash, ImmutableArray<Artifact> Results);

public sealed record Observation(Surface Surface, ImmutableArray<Dependent> Dependents, bool ForeignOrRecovery);
