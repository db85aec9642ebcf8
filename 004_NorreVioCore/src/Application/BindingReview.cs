using System.Collections.Immutable;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

/// <summary>Holds the exact global, auto, and explicit state until move/save completes.</summary>
public sealed record BindingReview(
    Guid Id,
    GlobalAction Action,
    Binding Binding,
    Binding? PreviousGlobal,
    ImmutableArray<ReviewedAssignment> Assignments);
