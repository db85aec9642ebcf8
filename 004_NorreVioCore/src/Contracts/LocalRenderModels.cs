using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace NorreVio.Core.Contracts;

/// <summary>Optional user-selected local-render device metadata.</summary>
/// <param name="Id">Windows endpoint identifier.</param>
/// <param name="Name">Portable endpoint display name.</param>
/// <param name="Available">Whether the endpoint was active at enumeration time.</param>
public sealed record LocalRenderEndpoint(string Id, string Name, bool Available);

/// <summary>Authenticated verification proof for a completed local-render session.</summary>
/// <param name="Published">Whether WASAPI accepted and transferred at least one frame.</param>
/// <param name="SourceFrames">Frames whose samples were copied after resampling.</param>
/// <param name="DeviceFrames">Padded device frames accepted by `IAudioClient::Start` without underrun.</param>
/// <param name="Qpc">Query Performance Counter value at first accepted device publication.</param>
/// <param name="QpcFrequency">Nonzero immutable `QueryPerformanceFrequency` denominator for [timestamp] conversion.</param>
/// <param name="Detail">Portable sanitized diagnostic detail.</param>
public sealed record LocalRenderPublication(
    bool Published,
    long SourceFrames = 0,
    long DeviceFrames = 0,
    long Qpc = 0,
    long QpcFrequency = 0,
    string? Detail = null
);

/// <summary>Truthful local-render lifecycle result.</summary>
  /// <param name="Completed">Whether every accepted frame was submitted before end-of-stream.</param>
  /// <param name="Cancelled">Whether cancellation won or finalized submission.</param>
/// <param name="Endpoint">Portable immutable endpoint snapshot.</param>
/// <param name="Error">Fail-closed diagnostics when unavailable.</param>
/// <param name="FramesSubmitted">Frames accepted by the output device.</param>
/// <param name="StartTick">Stopwatch tick at `Started` completion; zero before start.</param>
/// <param name="EndTick">Stopwatch tick at `Completion`; zero while running.</param>
/// <param name="Disposed">Whether the session and resources are released.</param>
public sealed record LocalRenderResult(
    bool Completed,
    bool Cancelled,
    string? Endpoint,
    string? Error,
    long FramesSubmitted,
    long StartTick,
    long EndTick,
    bool Disposed
)
{
    /// <summary>Stopwatch tick when constructing `ArtifactManager.CreatePlayback`; zero before request.</summary>
    public long RequestTick { get; init; }

    /// <summary>Stopwatch tick immediately before `ActivateSelectedDevice` executes; zero before that scope.</summary>
    public long InitializationStartedTick { get; init; }

    /// <summary>Stopwatch tick immediately before any `Start`; zero before that scope.</summary>
    public long InitializedTick { get; init; }

    /// <summary>Stopwatch tick before first accepted `GetCurrentPadding`; zero until first submission poll.</summary>
    public long FirstSubmissionTick { get; init; }

    /// <summary>Stopwatch tick when cancellation/disposal committed; zero while active or completed normally.</summary>
    public long CancelTick { get; init; }

    /// <summary>Stopwatch tick immediately before `Stop` in the bounded sequence; zero before disposal scope.</summary>
    public long DisposalStartedTick { get; init; }
}

/// <summary>Optional Core-owned local-render playback extension with explicit lifecycle completions.
/// Independently implements [IMonitoringPlayback] without host prearm or whole-state metadata.</summary>
public interface ILocalRenderPlayback : IMonitoringPlayback
{
    /// <summary>Completes only after endpoint initialization, exact-id validation, and first transfer are accepted.</summary>
    Task<LocalRenderStart> Started { get; }

    /// <summary>Completes exactly once, on success, cancellation, transfer failure, or disposal.</summary>
    Task<LocalRenderResult> Completion { get; }

    /// <summary>Completes once after authenticated `IAudioClient::Start` returns S_OK, or a sanitized failure.
    /// Core-only hosts may ignore it.</summary>
    [ExcludeFromCodeCoverage]
    Task<NorreVio.Core.Contracts.LocalRenderPublication> FirstPublication => Task.FromResult(
        LocalRenderPresentation.Attach(
            new LocalRenderPublication(false, 0, 0, 0, 0, "Local publication observation unavailable."),
            PresentationText.Text("Audio.LocalOutput.PublicationUnavailable", "Local publication observation unavailable.")));
}

/// <summary>Separate Profile6-only coordinator. Profiles 1-5 stores never implement this surface.</summary>
public interface IProfile6ApplicationStore : IProfileStore, IProfile6PortabilityStore, IProfilePortabilityStore, IProfileCopyStore, IRestorationProfileStore
{
    bool Profile6ApplicationEnabled { get; }

    /// <summary>Snapshots library.json, profile.json, profile.bak.json, and P1/R1/M1 rename evidence.</summary>
    Task<RestorationProfileEvidence> ReadApplicationProfileEvidenceAsync(Guid id, CancellationToken cancellation = default);
    Task<DocumentLoad<Domain.Profile6Document>> LoadProfile6Async(Guid id, CancellationToken cancellation = default);
    Task<DocumentWrite> CreateProfile6Async(Domain.Profile6Document snapshot, CancellationToken cancellation = default);
    Task<DocumentWrite> SaveProfile6Async(Domain.Profile6Document snapshot, CancellationToken cancellation = default);

    /// <summary>Compare-and-set save. Adapters compare <paramref name="expectedDurableSha256" /> immediately before an atomic commit.</summary>
    [ExcludeFromCodeCoverage]
    Task<DocumentWrite> SaveProfile6Async(Domain.Profile6Document snapshot, string expectedDurableSha256, CancellationToken cancellation = default)
        => Task.FromResult<DocumentWrite>(new(CommitOutcome.NotCommitted, "This store does not support an exact durable Profile6 precondition."));
}

/// <summary>UI-safe library metadata. Invalid descriptors retain <see cref="ProfileId" /> and the authenticated Name.</summary>
public sealed record ProfileCatalogSummary(Guid ProfileId, string Name, int PageCount, int SlotCount, int VariantCount, int FormatVersion, long Revision);
