/*
 * Immutable records carry a playback request in and report its progress out, with each
 * PlaybackEvent tied to its request by OperationId. Optional settings are init-only properties
 * with defaults, set in an object initializer after the positional arguments.
 */
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public sealed record PlaybackRequest(
    Guid OperationId,
    Guid ProfileId,
    SlotLocation Location,
    SlotDocument Slot,
    float MasterGain,
    VoiceInputMode Voice,
    PlaybackPolicy Policy,
    Binding? PttBinding = null,
    Guid GroupId = default,
    bool Preview = false,
    float MonitoringGain = 1f)
{
    /// <summary>
    /// Wraps a bare page id in a PageLocalLocation, so callers that only know a page build the same
    /// record as the primary constructor.
    /// </summary>
    public PlaybackRequest(
        Guid OperationId,
        Guid ProfileId,
        Guid PageId,
        SlotDocument Slot,
        float MasterGain,
        VoiceInputMode Voice,
        PlaybackPolicy Policy,
        Binding? PttBinding = null,
        Guid GroupId = default,
        bool Preview = false,
        float MonitoringGain = 1f)
        : this(OperationId, ProfileId, new PageLocalLocation(PageId), Slot, MasterGain, Voice, Policy, PttBinding, GroupId, Preview, MonitoringGain)
    {
    }

    /// <summary>
    /// Null whenever Location is some other kind of location, not only when no page was given.
    /// </summary>
    public Guid? PageId => (Location as PageLocalLocation)?.PageId;
    public ProfileProcessing Processing { get; init; } = new(0, 1);
    public long ProfileRevision { get; init; }
    public bool MonitoringEnabled { get; init; }
    public bool RevalidateCandidates { get; init; }
    /// <summary>
    /// Requests that never set this fall back to WindowsDefault.
    /// </summary>
    public LocalOutputPreference LocalOutput { get; init; } = new(LocalOutputMode.WindowsDefault);
}

public sealed record PlaybackEvent(
    Guid OperationId,
    PlaybackStage Stage,
    Guid? VariantId = null,
    AssetHealth? Health = null,
    string? Detail = null,
    MonitoringState? Monitoring = null)
{
    public PlaybackObservationSnapshot? Observation { get; init; }
}
