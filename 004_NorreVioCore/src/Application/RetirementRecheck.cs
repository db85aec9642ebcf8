/*
 * Carries a recheck's outcome: whether it resolved, two counts and remaining names.
 */
using System.Collections.Immutable;

namespace NorreVio.Core.Application;

public sealed record RetirementRecheck(bool Resolved, int Rechecked,
    int Confirmed, ImmutableArray<string> Remaining);
