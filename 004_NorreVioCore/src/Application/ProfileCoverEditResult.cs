/*
 * Outcome of a profile cover edit; only Accepted is required, others default to null or
 * CoverFailure.None.
 */
using NorreVio.Core.Contracts;

namespace NorreVio.Core.Application;

public sealed record ProfileCoverEditResult(
    bool Accepted,
    Guid? OperationId = null,
    long? Revision = null,
    Durability? Durability = null,
    CoverFailure Failure = CoverFailure.None,
    string? Detail = null);
