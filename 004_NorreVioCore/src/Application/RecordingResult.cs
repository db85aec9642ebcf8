/*
 * Reports a recording's outcome: the final state, plus the published revision, durability, failure
 * texts, capture diagnostics and lifecycle events when present. Target and variant id are read
 * from that state.
 */
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed record RecordingResult(RecordingState State,
    long? PublishedRevision = null, Durability? Durability = null)
{
    /// <summary>
    /// True only when the state has reached the Published stage. A published revision being set
    /// does not make it true.
    /// </summary>
    public bool Accepted => State.Stage == RecordingStage.Published;
    public SlotTarget Target => State.Target;
    public Guid? VariantId => State.VariantId;
    public string? TechnicalFailure { get; init; }
    public string? CaptureFailure { get; init; }
    public RecordingCaptureDiagnostics? CaptureDiagnostics { get; init; }
    public IReadOnlyList<RecordingApplicationEvent> Lifecycle { get; init; } = [];
}
