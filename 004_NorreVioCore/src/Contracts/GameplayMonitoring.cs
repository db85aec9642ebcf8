/*
 * Describes one gameplay monitoring attempt as an immutable start-state record plus a result
 * bundle, and exposes the running operation through an interface whose retirement task defaults to
 * its completion task. Display text for a result is kept in a side table keyed by the result
 * instance rather than as a record field, and falls back to the raw Detail string when nothing was
 * attached.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

/// Immutable bundle returned by an exact gameplay monitoring operation.
public sealed record MonitoringResult(
    MonitoringState State,
    LocalRenderResult Render,
    bool Retired);
public interface IGameplayMonitoringOperation
{
    MonitoringState State { get; }
    void Cancel();
    Task<MonitoringResult> Completion { get; }
    /// <summary>
    /// This default returns the Completion task itself, so unless an implementation overrides it,
    /// awaiting Retirement and awaiting Completion observe the same task.
    /// </summary>
    Task<MonitoringResult> Retirement => Completion;
}

/// Start evidence for one gameplay monitoring attempt.
public sealed record MonitoringState(
    Guid PlaybackId,
    Guid ProfileId,
    Guid GroupId,
    LocalOutputPreference Output,
    MonitoringStage Stage,
    Guid? VariantId = null,
    string? Endpoint = null,
    string? Detail = null,
    long RequestTick = 0,
    long? FirstPublicationTick = null,
    long CancelTick = 0)
{
    // Clocks for one start attempt. Zero means no observation.
    public long ActivationTick { get; init; } = 0;
    public long PcmPreparedTick { get; init; } = 0;
    public double ProcessingMilliseconds { get; init; } = 0;
    public long AdmittedTick { get; init; } = 0;
    public long PttReadyTick { get; init; } = 0;
    public long AuthorizedTick { get; init; } = 0;

    public long FirstPublicationFrequency { get; init; } = 0;

    public string? StartBasis { get; init; }

    public LocalRenderPublication? LocalPublication { get; init; } = null;
}
public static class MonitoringResultPresentation
{
    /// <summary>
    /// Entries are keyed by reference identity and do not keep results alive, so an equal record or
    /// a copy made with `with` finds no attached text.
    /// </summary>
    private static readonly ConditionalWeakTable<MonitoringResult, PresentationText> values = [];

    public static MonitoringResult Attach(
        MonitoringResult result,
        PresentationText? detail)
    {
        // A null detail attaches nothing, and attaching to the same result instance twice throws
        // from Add.
        if (detail is not null) values.Add(result, detail);
        return result;
    }

    /// <summary>
    /// Returns null whenever State.Detail is null, even if text was attached; otherwise it returns
    /// the attached text or wraps Detail raw.
    /// </summary>
    public static PresentationText? For(MonitoringResult result)
        => result.State.Detail is null ? null
            : values.TryGetValue(result, out PresentationText? detail)
                ? detail : PresentationText.Raw(result.State.Detail);
}
