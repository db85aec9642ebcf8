/*
 * Defines the contracts between playback code and its callers: operations that report a
 * PlaybackResult, the audio service that creates and validates them, and the activation hook that
 * gates their start. Most optional members have default bodies, so implementers override only what
 * they support. The two presentation classes attach localized PresentationText to existing result
 * objects through weak side tables, leaving the results unchanged. Lookups fall back to the raw
 * detail string when no text was attached.
 */
namespace NorreVio.Core.Contracts;

using System.Runtime.CompilerServices;

public sealed record PlaybackResult( Guid OperationId, PlaybackStage Stage, Guid? VariantId, bool Started,
    long FramesConsumed, string? Detail = null, string? CleanupError = null, PcmOutputResult? Output = null,
    OutputCleanupFailure? OutputCleanup = null, string? PttCleanupError = null,
    AdmittedPcmResult? AdmittedOutput = null, bool RetirementPending = false );

public sealed record VariantConsumption( Guid OperationId, Guid VariantId, VariantPublicationBranch FirstBranch );

public interface IAudioOperation
{
    Guid Id { get; }
    PlaybackStage Stage { get; }
    void Cancel();
    /// <summary>
    /// Completion carries the operation's final PlaybackResult, and Retirement reuses that same
    /// task unless an implementation overrides it.
    /// </summary>
    Task<PlaybackResult> Completion { get; }
    PlaybackObservationSnapshot? Observation => null;
    VariantConsumption? SelectionConsumption => null;
    NorreVio.Core.Domain.Binding? CapturedPttBinding => null;
    bool? RecheckOutputRetirement() => null;
    Task<PlaybackResult> Retirement => Completion;
    IGameplayMonitoringOperation? Monitoring => null;
}
public interface IAudioService
{
    void Configure(AudioSlot slot);
    void RemoveSlot(Guid profileId, Guid slotId);
    void RemoveProfile(Guid profileId);
    AssetValidationRequest CaptureValidation(Guid profileId, Guid variantId, NorreVio.Core.Domain.AssetReference asset);
    Task<AssetHealth> ValidateAsync(AssetValidationRequest request, CancellationToken cancellation = default);
    bool IsCurrentHealth(AssetHealth result);
    IAudioOperation Create(PlaybackRequest request, IPlaybackActivation? activation = null);
    IAsyncEnumerable<PlaybackEvent> ObserveAsync(CancellationToken cancellation = default);
    void ResetSelectionCycles(Guid profileId) { }
    void ForgetAuthoringAsset(Guid profileId, Guid variantId, NorreVio.Core.Domain.AssetReference asset) { }
    /// <summary>
    /// The default returns an empty variant list stamped with the profile's Id and Revision.
    /// Because it never consults the profile's variants, IsCurrentEffectiveValidation can simply
    /// answer true.
    /// </summary>
    Task<EffectiveAudioValidation> ValidateEffectiveAsync(
        NorreVio.Core.Domain.ProfileDocument profile, CancellationToken cancellation = default)
        => Task.FromResult(new EffectiveAudioValidation(
            profile.Id, profile.Revision, System.Collections.Immutable.ImmutableArray<
            EffectiveVariantValidation>.Empty));
    bool IsCurrentEffectiveValidation(EffectiveAudioValidation result) => true;
    /// <summary>
    /// Planning and processing fall back to plain validation by default, and the parallelism
    /// argument is then ignored.
    /// </summary>
    Task<EffectiveAudioValidation> PlanEffectiveAsync(
        NorreVio.Core.Domain.ProfileDocument profile, CancellationToken cancellation = default)
        => ValidateEffectiveAsync(profile, cancellation);
    Task<EffectiveAudioValidation> ProcessEffectiveAsync(
        NorreVio.Core.Domain.ProfileDocument profile, int parallelism, CancellationToken cancellation = default)
        => ValidateEffectiveAsync(profile, cancellation);
}
public sealed record StartActivation(bool Success, string? Error = null);
public interface IPlaybackActivation
{
    /// <summary>
    /// The commit callback is passed to the activator, so the caller's own check can decide at
    /// activation time whether the start proceeds.
    /// </summary>
    Task<StartActivation> ActivateAsync(PlaybackRequest request, Func<bool> commit, CancellationToken cancellation);
    Task<string?> RetireAsync(Guid playbackId);
    /// <summary>
    /// A null result from the default means no preservation is offered when a successor replaces
    /// its predecessors.
    /// </summary>
    IPlaybackPreservation? PreserveReplacement(PlaybackRequest successor,
        System.Collections.Immutable.ImmutableArray<PlaybackRequest> predecessors, CancellationToken cancellation)
        => null;
}
public interface IPreparedAudioSource : IDisposable
{
    string Path { get; }
    /// <summary>
    /// Sources that do not override Format report WAV, and both durations stay null.
    /// </summary>
    NorreVio.Core.Domain.ManagedAudioFormat Format => NorreVio.Core.Domain.ManagedAudioFormat.Wav;
    OriginalAudioDuration? SourceDuration => null;
    OriginalAudioDuration? PreparedDuration => null;
}
public static class AudioImportFormats
{
    /// <summary>
    /// Lists the same six extensions that HasSupportedExtension accepts, so both places need the
    /// same edits when the set changes.
    /// </summary>
    public const string DialogFilter = "Audio files (*.wav;*.mp3;*.flac;*.ogg;*.oga;*.opus)|" +
        "*.wav;*.mp3;*.flac;*.ogg;*.oga;*.opus|All files (*.*)|*.*";
    /// <summary>
    /// A null path gives a null extension, which fails the pattern and returns false. The extension
    /// is lower-cased first, so "clip.WAV" matches ".wav".
    /// </summary>
    public static bool HasSupportedExtension(string? path) => System.IO.Path.GetExtension(path)
        ?.ToLowerInvariant() is ".wav" or ".mp3" or ".flac" or ".ogg" or ".oga" or ".opus";
}
public static class CoverResultPresentation
{
    /// <summary>
    /// Keys are compared by reference, so an equal but separate record instance, such as one made
    /// with a with-expression, finds no attached text.
    /// </summary>
    private static readonly ConditionalWeakTable<object, PresentationText> details = new();
    /// <summary>
    /// Text is stored only when the result has a detail string to explain. ConditionalWeakTable.Add
    /// throws if the same instance is attached twice.
    /// </summary>
    private static T Attach<T>(T result, string? canonical, PresentationText? text)
        where T : class
    { if (canonical is not null && text is not null) details.Add(result, text); return result; }
    /// <summary>
    /// A result with no detail resolves to null. Otherwise the attached text is used, or the raw
    /// detail when nothing was attached.
    /// </summary>
    private static PresentationText? Resolve(object result, string? canonical)
        => canonical is null ? default(PresentationText)
        : (details.TryGetValue(result, out var text) ? text :
        PresentationText.Raw(canonical));
    public static CoverCodecResult Codec(CoverCodecResult result, PresentationText? text)
        => Attach(result, result.Detail, text);
    /// <summary>
    /// The raw Detail is passed into the keyed text, and nothing is attached when Detail is null.
    /// </summary>
    public static CoverCodecResult Codec(CoverCodecResult result, string key, params object[] args)
        => Codec(result, result.Detail is null ? null : PresentationText.Text(key, result.Detail, args));
    public static CoverObservation Observation(CoverObservation result, PresentationText? text)
        => Attach(result, result.Detail, text);
    public static NorreVio.Core.Application.ProfileCoverEditResult Edit(
        NorreVio.Core.Application.ProfileCoverEditResult result, PresentationText? text)
        => Attach(result, result.Detail, text);
    public static NorreVio.Core.Application.ProfileCoverEditResult Edit(
        NorreVio.Core.Application.ProfileCoverEditResult result, string key, params object[] args)
        => Edit(result, result.Detail is null ? null : PresentationText.Text(key, result.Detail, args));
    public static ProfileCoverChangeResult Change7(ProfileCoverChangeResult result,
        PresentationText? text) => Attach(result, result.Detail, text);
    public static Profile8CoverChangeResult Change8(Profile8CoverChangeResult result,
        PresentationText? text) => Attach(result, result.Detail, text);
    public static PresentationText? For(CoverCodecResult result) => Resolve(result, result.Detail);
    public static PresentationText? For(CoverObservation result) => Resolve(result, result.Detail);
    public static PresentationText? For(NorreVio.Core.Application.ProfileCoverEditResult result)
        => Resolve(result, result.Detail);
    public static PresentationText? For(ProfileCoverChangeResult result) => Resolve(result, result.Detail);
    public static PresentationText? For(Profile8CoverChangeResult result) => Resolve(result, result.Detail);
    /// <summary>
    /// A defined member gets the key "Cover.Failure." plus its name, with the name as the canonical
    /// text. A value outside the enum, such as one cast from an unused integer, shows only its
    /// numeric string.
    /// </summary>
    public static PresentationText Failure(CoverFailure failure) => !Enum.IsDefined(failure)
        ? PresentationText.Raw(failure.ToString())
        : PresentationText.Text("Cover.Failure." + failure, failure.ToString()); // safe: enum key, no format
}
public static class DurabilityPresentation
{
    /// <summary>
    /// Entries live only as long as their Durability instance, so the table never keeps results
    /// alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Durability, Copy> values = new();
    /// <summary>
    /// Each text is dropped when its raw counterpart is null, and an entry is added only if at
    /// least one text survives. For example, an Error with no CleanupDetail stores error text only.
    /// </summary>
    public static Durability Attach(Durability result, PresentationText? error, PresentationText? cleanup)
    { error = result.Error is null ? null : error; cleanup = result.CleanupDetail is null ? null : cleanup;
        if (error is not null || cleanup is not null) values.Add(result, new(error, cleanup)); return result; }
    /// <summary>
    /// The error and cleanup fallbacks work independently, so attached cleanup text does not stop
    /// Error from falling back to the raw string.
    /// </summary>
    public static PresentationText? Error(Durability? result) => result?.Error is not { } text ? default(PresentationText) :
        (values.TryGetValue(result, out var copy) && copy.Error is { } owned ? owned : PresentationText.Raw(text));
    public static PresentationText? Cleanup(Durability? result) => result?.CleanupDetail is not { } text ? default(PresentationText) :
        (values.TryGetValue(result, out var copy) && copy.Cleanup is { } owned ? owned : PresentationText.Raw(text));
    /// <summary>
    /// Holds both localized texts under a single table entry per result.
    /// </summary>
    private sealed record Copy(PresentationText? Error, PresentationText? Cleanup);
}
