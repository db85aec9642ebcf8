using NorreVio.Core.Contracts;
using System;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace NorreVio.Core.Application;

// The outcome a deactivation dispatch carries back to the dispatcher. It holds:
// - `RequestId`/`OperationId`/`TargetProfileId`/`OriginalContextGeneration`: the identity of the bound operation.
// - `CurrentContextGeneration`/`CurrentProfileId`: the current context route.
// - `Disposition`/`LogicalRetirementOccurred`/`Cleanup`/`Diagnosis`: the outcome.
// - `Detail`: the bounded wording the surfaces display.
// - `SettingsOperation`/`SettingsAcknowledgement`: the optional outcome of the settings retirement.
public sealed record DeactivateResult(
    Guid RequestId,
    Guid OperationId,
    Guid? TargetProfileId,
    long OriginalContextGeneration,
    long CurrentContextGeneration,
    Guid? CurrentProfileId,
    DeactivateDisposition Disposition,
    bool LogicalRetirementOccurred,
    DeactivateCleanup Cleanup,
    DeactivateDiagnosis Diagnosis,
    // The bounded wording the surfaces display.
    string Detail,
    RestorationOperation? SettingsOperation = null,
    DocumentSaveAcknowledgement? SettingsAcknowledgement = null)
{
    // The downstream identities that were retired. Empty or absent when none are carried.
    public ImmutableArray<Guid> PlaybackIds { get; init; } = ImmutableArray<Guid>.Empty;
    public ImmutableArray<Guid> MonitoringIds { get; init; } = ImmutableArray<Guid>.Empty;
    public Guid? PreviewId { get; init; }
    public Guid? RecordingId { get; init; }
    public Guid? HostRetirementId { get; init; }
}

// The presentation text attached to a deactivation result. A result without attached text is shown
// through its raw `Detail`.
public static class DeactivationPresentation
{
    private static readonly ConditionalWeakTable<DeactivateResult, PresentationText> values = new();

    internal static DeactivateResult Attach(DeactivateResult result, PresentationText text)
    {
        values.Add(result, text);
        return result;
    }

    // Carries the presentation attached to one deactivation result over to another result.
    internal static DeactivateResult Carry(DeactivateResult source, DeactivateResult target)
    {
        if (values.TryGetValue(source, out var text))
        {
            values.Add(target, text);
        }

        return target;
    }

    public static PresentationText For(DeactivateResult result) => values.TryGetValue(result, out var text)
        ? text
        : PresentationText.Raw(result.Detail);
}
