/*
 * Declares the contracts shared by the persistence layer: records for restoration and
 * settings-mutation operations that carry a task completing with the save acknowledgement,
 * interfaces for profile documents and profile-owned audio assets, and small result records for
 * loads, copies and conflict resolution. SamplePresentation attaches display text to sample
 * results without changing the results, and falls back to the result's raw diagnostic text when
 * nothing was attached.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;
/// <summary>
/// OperationId gets a fresh Guid for each instance built by the constructor, but a with-expression
/// copy keeps the source's OperationId, so copies still count as the same operation.
/// </summary>
public sealed record RestorationOperation(RestorationContextToken Context,long RestoreGeneration,long SettingsRevision,Task<DocumentSaveAcknowledgement> Completion,CancellationToken Cancellation=default){public Guid OperationId{get;init;}=Guid.NewGuid();public long IntentSequence{get;init;}public ApplicationSettings? Snapshot{get;init;}public string? ExpectedSha256{get;init;}}
public sealed record SettingsMutationOperation(Guid OperationId,ApplicationSettings Snapshot,Task<DocumentSaveAcknowledgement> Completion){public string? ExpectedSha256{get;init;}}
public static class SamplePresentation
{
    /// <summary>
    /// ConditionalWeakTable matches keys by reference, not by record value equality, so an equal
    /// but separate result instance finds no text. Entries also do not keep results alive.
    /// </summary>
    private static readonly ConditionalWeakTable<SampleListeningResult,PresentationText> local=new();
    private static readonly ConditionalWeakTable<MicrophoneSampleResult,PresentationText> engine=new();private static long missing;public static long MissingPresentationCount=>Interlocked.Read(ref missing);
    /// <summary>
    /// Attaching text twice to the same result instance makes Add throw, so each result can take
    /// text only once.
    /// </summary>
    public static SampleListeningResult Attach(SampleListeningResult result,PresentationText text){local.Add(result,text);return result;}
    public static MicrophoneSampleResult Attach(MicrophoneSampleResult result,PresentationText text){engine.Add(result,text);return result;}
    public static PresentationText For(SampleListeningResult result)=>local.TryGetValue(result,out var text)?text:Unknown(result.Detail);
    public static PresentationText For(MicrophoneSampleResult result)=>engine.TryGetValue(result,out var text)?text:Unknown(result.Summary);
    /// <summary>
    /// Every miss increments the counter, but only the first one (counter going from 0 to 1) writes
    /// the trace warning. The log stays quiet afterwards while MissingPresentationCount still
    /// reports the total.
    /// </summary>
    private static PresentationText Unknown(string canonical){if(Interlocked.Increment(ref missing)==1)Trace.TraceWarning("L10N:sample-presentation-missing; canonical diagnostic retained.");return PresentationText.Raw(canonical);}
}
public interface IProfileStore
{
    Task<DocumentLoad<ProfileDocument>> LoadAsync(Guid profileId,CancellationToken cancellation=default);
    Task<ProfileCatalog> DiscoverAsync(CancellationToken cancellation=default);
    Task<DocumentWrite> SaveAsync(ProfileDocument snapshot,CancellationToken cancellation=default);
    Task<DocumentWrite> DeleteAsync(Guid profileId);
    /// <summary>
    /// Unless an implementer overrides it, creating a profile is exactly a save of the snapshot.
    /// </summary>
    public Task<DocumentWrite> CreateAsync(ProfileDocument snapshot,CancellationToken cancellation=default)=>SaveAsync(snapshot,cancellation);
}
public sealed record ManagedAssetCopy(CommitOutcome Outcome,AssetReference? Asset=null,string? Detail=null);
public interface IProfileAssetStore
{
    Task<ManagedAssetCopy> CopyAsync(Guid profileId,string sourceAbsolutePath,CancellationToken cancellation=default);
    /// <summary>
    /// Only Wav reaches the store's own CopyAsync. Any other format returns a completed
    /// NotCommitted copy with an explanatory Detail, and nothing is copied.
    /// </summary>
    public Task<ManagedAssetCopy> CopyAsync(Guid profileId,string sourceAbsolutePath,ManagedAudioFormat format,CancellationToken cancellation=default)
        => format==ManagedAudioFormat.Wav?CopyAsync(profileId,sourceAbsolutePath,cancellation):Task.FromResult(new ManagedAssetCopy(CommitOutcome.NotCommitted,null,"This asset store accepts only WAV managed audio."));
    IDisposable Retain(AssetReference asset);
    Stream OpenRead(AssetReference asset);
    Task<DocumentWrite> RetireAsync(Guid profileId,AssetReference asset);
    Task JoinAssetWorkAsync();
    ImmutableArray<string> CleanupDiagnostics{get;}
}
public sealed record SettingsConflictObservation(string Sha256,ApplicationSettings Saved);
public sealed record SettingsConflictResolution(DocumentWrite Write,ApplicationSettings? Settings=null);
/// <summary>
/// The class constraint lets Document default to null when a load produces no document.
/// </summary>
public sealed record DocumentLoad<T>(LoadStatus Status,T? Document=null,string? Detail=null)where T:class;
