/*
 * Records describing a preview: a request to render one slot variant at a given profile revision
 * and location, metrics from preparing it, its current stage, and the final result with an
 * optional local render outcome. State and result both carry the original request.
 */
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public sealed record PreviewRequest(
    Guid Id,
    Guid ProfileId,
    long ProfileRevision,
    SlotLocation Location,
    Guid SlotId,
    VariantDocument Variant,
    float MasterGain,
    ProcessingSettings Processing,
    LocalOutputPreference Output)
{
    /// <summary>
    /// Overload for page-local slots that wraps the page id in a PageLocalLocation.
    /// </summary>
    public PreviewRequest(
        Guid Id,
        Guid ProfileId,
        long ProfileRevision,
        Guid PageId,
        Guid SlotId,
        VariantDocument Variant,
        float MasterGain,
        ProcessingSettings Processing,
        LocalOutputPreference Output)
        : this(Id, ProfileId, ProfileRevision, new PageLocalLocation(PageId), SlotId, Variant, MasterGain, Processing, Output)
    {
    }

    /// <summary>
    /// Init-only and outside the positional list, so it is set with an object initializer and
    /// defaults to false.
    /// </summary>
    public bool UseOriginal { get; init; }
    /// <summary>
    /// Null whenever Location is not a PageLocalLocation.
    /// </summary>
    public Guid? PageId => (Location as PageLocalLocation)?.PageId;
}

public sealed record PreviewPreparation(
    OriginalAudioDuration Original,
    int Frames,
    int SampleRate,
    string ProcessingPath,
    double Milliseconds,
    bool Reused,
    string? OriginalGameplayError,
    string? EffectiveGameplayError);

public sealed record PreviewState(
    PreviewRequest Request,
    PreviewStage Stage,
    PreviewPreparation? Preparation = null,
    string? Detail = null,
    string? Endpoint = null);

public sealed record PreviewResult(PreviewState State, LocalRenderResult? Render = null);

public sealed record LocalRenderStart(
    bool Started,
    string? Endpoint = null,
    string? DeviceName = null,
    string? Error = null);
