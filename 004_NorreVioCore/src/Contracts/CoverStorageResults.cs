using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

/// <summary>
/// Represents the result of a cover codec operation, including success or failure, normalized image, and worker status.
/// </summary>
/// <param name="Failure">The classified cover failure, when the codec cannot prove clean native execution.</param>
/// <param name="Image">The produced normalized cover when the operation succeeds.</param>
/// <param name="Detail">Diagnostic detail from the codec step.</param>
/// <param name="Worker">Worker process evidence, when bytes existed.</param>
/// <param name="WorkerOperationId">Worker operation id, if the worker was invoked.</param>
public sealed record CoverCodecResult(
    CoverFailure Failure,
    NormalizedProfileCover? Image = null,
    string? Detail = null,
    CoverWorkerEvidence? Worker = null,
    Guid? WorkerOperationId = null);

/// <summary>
/// Represents an observation of a operation, including its running or stale status with optional diagnostic information and detail.
/// </summary>
/// <remarks>Use this record to convey the current status of an operation and provide additional context, such as
/// reasons for staleness or specific details about execution.</remarks>
/// <param name="Health">Running or stale status.</param>
/// <param name="Diagnostic">Safe diagnostic, usually the previously read progress line when stale.</param>
/// <param name="Detail">Raw unsafe detail, never into stable automation.</param>
public sealed record CoverObservation(CoverHealth Health, string? Diagnostic = null, string? Detail = null);
