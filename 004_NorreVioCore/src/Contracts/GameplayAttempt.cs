/*
 * Records one slot-targeted gameplay attempt: the generation and effective revision it captured,
 * its dispositions and an optional reason.
 */
using NorreVio.Core.Application;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public sealed record GameplayAttempt(
    Guid AttemptId,
    SlotTarget Target,
    long ContextGeneration,
    long CapturedEffectiveRevision,
    Guid? PlaybackId,
    TriggerDisposition? TriggerDisposition,
    GameplayAttemptDisposition Disposition,
    string? Reason);
