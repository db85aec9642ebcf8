using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

/// <summary>
/// Frame count of an original recording together with the sample rate it was measured at.
/// </summary>
public sealed record OriginalAudioDuration(long Frames, int SampleRate);

/// <summary>
/// The last accepted health evidence for an asset within a profile variant. <c>Reason</c>,
/// <c>Detail</c>, <c>OriginalDuration</c>, <c>PreparedFrames</c> and <c>SourceSha256</c> are optional companions.
/// </summary>
public sealed record AssetHealth(
    Guid ProfileId,
    Guid VariantId,
    AssetReference Asset,
    HealthStatus Status,
    AssetFailure? Reason = null,
    string? Detail = null,
    Guid MembershipId = default,
    OriginalAudioDuration? OriginalDuration = null,
    long EvidenceRevision = 0,
    int? PreparedFrames = null,
    string? SourceSha256 = null);

/// <summary>
/// The asset membership for which validation is being requested, together with the expected evidence revision.
/// </summary>
public sealed record AssetValidationRequest(
    Guid ProfileId,
    Guid VariantId,
    AssetReference Asset,
    Guid MembershipId,
    long EvidenceRevision = 0);

/// <summary>
/// A slot document belonging to a profile.
/// </summary>
public sealed record AudioSlot(Guid ProfileId, SlotDocument Slot);
