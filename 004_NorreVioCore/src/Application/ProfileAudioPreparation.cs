/*
 * Immutable record reporting one audio-preparation operation on a profile revision: readiness
 * status, validated, failed and total counts, detail.
 */
using System.Collections.Immutable;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed record ProfileAudioPreparation(
    Guid OperationId,
    Guid ProfileId,
    long ProfileRevision,
    ProfileAudioReadiness Status,
    int Validated,
    int Failed,
    int Total,
    string Detail);
