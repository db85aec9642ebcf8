/*
 * Keeps the session's shared state and builds the read-only views that callers see. Every field
 * here is read and written while holding `gate`, and `ViewLocked` turns that state into one
 * `ApplicationView` snapshot. The public accessors take the same lock, so a caller never sees
 * state halfway through a change. The PTT join helpers make close and join requests go through one
 * task stored in `pttJoin`. A join that has not finished is handed to a background observer, which
 * records any late errors and publishes again.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
namespace NorreVio.Core.Application;
public sealed partial class ApplicationSession
{
    /// <summary>
    /// Returns the PTT join errors straight away when the join task has already finished. Otherwise
    /// it returns one "pending" message at once and leaves the real result to
    /// `ObserveLatePttJoinAsync`. Passing `close` true always starts `CloseAsync`, even while an
    /// earlier join is still running.
    /// </summary>
    private async Task<ImmutableArray<string>> ObservePttJoinAsync(bool close=false)
    {
        Task<ImmutableArray<string>> work;
        // Reuses an unfinished join so repeated calls share one task. A close request bypasses
        // that reuse, and the coordinator call itself is made while holding the lock.
        lock(gate) work=pttJoin is {IsCompleted:false}&&!close?pttJoin:(close?(playbackCoordinator.CloseAsync()):playbackCoordinator.JoinAsync());
        // Stores the chosen task so the next caller can find and reuse it while it is still
        // running.
        lock(gate)pttJoin=work;
        if(!work.IsCompleted)
        {
            // The returned task is discarded on purpose. The observer reports its outcome through
            // `lifecycleError` and `Publish`, not through this caller.
            _=ObserveLatePttJoinAsync(work);
            return ["Input/PTT technical work remains pending; actual join is retained."];
        }
        // At this point `work` has already completed, so the await only unwraps its result.
        return await work.ConfigureAwait(false);
    }
    private async Task ObserveLatePttJoinAsync(Task<ImmutableArray<string>> work)
    {
        try
        {
            var errors=await work.ConfigureAwait(false);
            lock(gate)
            {
                // Uses `??=` so the first unresolved PTT message is kept and later failures do not
                // overwrite it.
                if(errors.Length!=0)unresolvedPtt??=string.Join("; ",errors);
                lifecycleError=RetirementError(errors);
                Publish();
            }
        }
        catch(Exception ex)
        {
            lock(gate)
            {
                // When an earlier message already exists, it stays, and `lifecycleError` below
                // copies that earlier text instead of this exception.
                unresolvedPtt??="PTT join failed: "+ex.Message;
                lifecycleError=unresolvedPtt;
                Publish();
            }
        }
    }
    /// <summary>
    /// Unless noted otherwise, the maps and sets below are keyed by profile id and are accessed
    /// only under `gate`.
    /// </summary>
    private readonly Dictionary<Guid,CompleteProfilePersistence> profile6Persistence=[];
    private readonly Dictionary<Guid,AppearanceAcceptance> appearanceAcceptances=[];
    private readonly Dictionary<Guid,PendingCoverSave> pendingCoverSaves=[];
    /// <summary>
    /// The single lock that guards all mutable session state, including every publication and
    /// subscription change.
    /// </summary>
    private readonly object gate=new();
    private readonly Dictionary<Guid,ProfileDocument> profiles=[];
    private readonly Dictionary<Guid,DocumentSaveQueue<ProfileSaveSnapshot>> saves=[];
    /// <summary>
    /// Asset health keyed by (profile id, variant id). `Health` returns the default value for pairs
    /// that have no entry.
    /// </summary>
    private readonly Dictionary<(Guid,Guid),AssetHealth> health=[];
    private readonly HashSet<Guid> deletedProfiles=[];
    private readonly HashSet<Task> validationWork=[];
    private readonly Dictionary<Task,Guid> loadWork=[];
    private readonly HashSet<Task> retirementWork=[];
    private readonly HashSet<Task> interactionWork=[];
    private readonly HashSet<IAudioOperation> operations=[];
    private readonly List<StateSubscription> subscriptions=[];
    private readonly CancellationTokenSource lifetime=new();
    private ApplicationSettings settings=ApplicationSettings.Empty;
    private Guid gameplayGroup=Guid.NewGuid();
    private readonly Dictionary<Guid,ImportBatch> importBatches=[];
    private readonly Dictionary<Task,Guid> importBatchWork=[];
    /// <summary>
    /// Holds one permit, so at most one portability operation runs at a time.
    /// </summary>
    private readonly SemaphoreSlim portabilityOrder=new(1,1);
    private readonly CancellationTokenSource portabilityStopping=new();
    private Task automaticPortabilityRecovery=Task.CompletedTask;
    private AutomaticPortabilityRecoveryState automaticPortabilityState=new(
        false,ImmutableArray<AutomaticPortabilityObservation>.Empty,ImmutableArray<string>.Empty);
    private string inputSemantics="";
    private readonly Dictionary<Guid,BindingReview> reviews=[];
    private readonly HashSet<Guid> resolvedReviews=[];
    private readonly Dictionary<Guid,DocumentLoad<ProfileDocument>> loadResults=[];
    private bool catalogComplete=true;
    private readonly Guid deactivationSessionId=Guid.NewGuid();
    private readonly Dictionary<Guid,DeactivationRequest> deactivations=[];
    private readonly Queue<Guid> completedDeactivations=[];
    private Task previewJoin=Task.CompletedTask;
    private readonly Dictionary<Guid,RetirementRequest> effectiveRetirements=[];
    private readonly Dictionary<Guid,string> playbackRetirementFailures=[];
    private readonly Dictionary<Guid,string> contextRetirementFailures=[];
    private readonly CancellationTokenSource overlayCleanupCancellation=new();
    private readonly HashSet<OverlayHostToken> confirmedRetiredHosts=[];
    private readonly HashSet<Guid> structurallyInvalidProfiles=[];
    /// <summary>
    /// One permit, so calls to `ResolveExitSettingsConflictAsync` run one after another.
    /// </summary>
    private readonly SemaphoreSlim exitSettingsOrder=new(1,1);
    private readonly HashSet<IGameplayMonitoringOperation> monitoringOperations=[];
    private readonly HashSet<Task> monitoringWork=[],lateMonitoringWork=[];
    /// <summary>
    /// Gameplay owners are keyed by context generation as well as target. A new generation
    /// therefore starts with fresh owners, and the old entries stay behind.
    /// </summary>
    private readonly Dictionary<(long Generation,SlotTarget Target),GameplayOwner> gameplayOwners=[];
    private readonly Dictionary<Guid,GameplayPlayback> gameplayPlaybacks=[];
    private readonly Dictionary<Guid,Dictionary<(Guid,AssetReference),IDisposable>> profileAssetHolds=[];
    private readonly Dictionary<IAudioOperation,IDisposable[]> playbackAssetHolds=[];
    private readonly Dictionary<IAudioOperation,Guid> playbackProfiles=[];
    private readonly Dictionary<Guid,Task> profileDeletions=[];
    private readonly Dictionary<Task,Guid> assetWork=[],scopedValidationWork=[];
    private readonly Dictionary<Guid,CancellationTokenSource> assetCancellation=[];
    private readonly List<string> assetErrors=[],assetDiagnostics=[];
    private readonly HashSet<(Guid,Guid)> conversionFailures=[];
    private readonly HashSet<Guid> conversionsRunning=[];
    private readonly HashSet<Task> conversionWork=[];
    private CancellationTokenSource overlayHostCancellation=new();
    private readonly Dictionary<Guid,Profile6Document> portabilityProfiles6=[];
    private readonly Dictionary<Guid,(ProfileCoverReference Declared,CoverObservation Observation)> coverObservations=[];
    private readonly Dictionary<Guid,Dictionary<ProfileCoverReference,IDisposable>> applicationCoverHolds=[];
    private readonly Dictionary<Guid,PreparingProfile> preparingProfiles=[];
    private readonly Dictionary<Task,Guid> processingPassWork=[];
    /// <summary>
    /// Name matching here ignores case using ordinal comparison, so "Alpha" and "ALPHA" count as
    /// the same name.
    /// </summary>
    private readonly HashSet<string> duplicateNames=new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<Guid> coverAdmissions=[];
    private readonly Dictionary<Guid,ImportCandidate> importCandidates=[];
    private readonly Dictionary<Guid,long> importDurableRevisions=[],importGenerations=[];
    private readonly Dictionary<Guid,Task> importWork=[];
    private readonly HashSet<Guid> importPublicationApproved=[];
    private readonly Dictionary<Guid,ProfileDocument> importApprovedProfiles=[];
    private ImmutableArray<ImportDiagnostic> importCatalogDiagnostics=[];
    private readonly Dictionary<Guid,ProfileDocument> effectiveProfiles=[];
    private readonly Dictionary<Guid,ProfilePublicationState> profilePublication=[];
    private readonly Dictionary<Guid,long> effectiveValidationGeneration=[];
    private readonly HashSet<Guid> unavailableEffectiveProfiles=[];
    private readonly Dictionary<Guid,CancellationTokenSource> effectiveValidationCancellation=[],publishedValidationCancellation=[];
    private readonly Guid workspaceSessionId=Guid.NewGuid();
    private readonly Dictionary<Guid,ProfileCatalogToken> workspaceCatalog=[];
    private readonly Dictionary<Guid,long> profileContextGenerations=[];
    private readonly Dictionary<Guid,ProfileWorkspaceAccess> workspaceAccess=[];
    private readonly Dictionary<Guid,WorkspaceTransition> workspaceTransitions=[];
    private RestorationContextToken restorationContext=new(0,null);
    private readonly List<(IAudioOperation Operation,OutputCleanupFailure Failure)> recheckableOutputs=[];
    /// <summary>
    /// Attaches complete-profile data to a specific document instance. The entry is found by
    /// reference, and it does not keep that document alive.
    /// </summary>
    private readonly ConditionalWeakTable<ProfileDocument,CompleteApplicationProfile> completeProfiles=[];
    private readonly Dictionary<Guid,long> profileRevisionHighWater=[];
    private readonly Dictionary<Guid,ProfileMigrationResult> successorMigrations=[];
    private RadialSessionView retiredRadial=RadialSessionView.Inactive;
    private readonly Dictionary<int,long> consumedModifierCycles=[];
    private RadialSessionView radialInputView=RadialSessionView.Inactive;
    internal ApplicationSession(IAudioService audio,IProfileStore profiles,
        IApplicationSettingsStore settings,IPttOutput? ptt=null,
        IAudioRecordingService? recording=null,bool successorLifecycle=false,
        TimeProvider? timeProvider=null)
    {
        // A successor lifecycle needs a profile store with both Profile6 flags enabled and a
        // settings store with Settings3 enabled. Anything else fails here, before any state is set
        // up.
        if(successorLifecycle&&(profiles is not IProfile6ApplicationStore{
            Profile6ApplicationEnabled:true,Profile6PortabilityEnabled:true}||
            settings is not ISettings3Store{Settings3Enabled:true}))
            throw new ArgumentException(
                "Successor Application requires explicit complete Profile6 and Settings3 stores.");
        SuccessorLifecycleEnabled=successorLifecycle;
        onDemandClock=timeProvider??TimeProvider.System;
        this.audio=audio;store=profiles;settingsStore=settings;playbackCoordinator=new(ptt);recordingService=recording;
        // Subscribes before any work starts, so PTT failures are routed to `PttFailed` from the
        // very beginning.
        playbackCoordinator.Failed+=PttFailed;
        // The settings save queue shares `gate` and publishes each durability change it reports.
        settingsSave=new(gate,null,snapshot=>SaveSettingsSnapshotAsync(snapshot),null,d=>
            Publish(durability:d));
        PublishInputContext(true);
        // Audio observation is started last, after every field it might read has been assigned.
        observe=Task.Run(ObserveAudioAsync);
    }
    public ApplicationView View{get{lock(gate)return ViewLocked();}}
    public ApplicationSettings Settings{get{lock(gate)return settings;}}
    /// <summary>
    /// Throws `KeyNotFoundException` for a profile id that is not loaded.
    /// </summary>
    public ProfileDocument Profile(Guid id)
    {lock(gate)return profiles[id];}
    public AssetHealth Health(Guid profileId,Guid variantId)
    {lock(gate)return health.GetValueOrDefault((profileId,variantId));}
    /// <summary>
    /// A null argument returns the settings durability. A profile id without a save queue throws.
    /// </summary>
    public Durability Durability(Guid? profile=null)
    {lock(gate)return profile is null?settingsSave.State:saves[profile.Value].State;}
    /// <summary>
    /// Reads the coordinator state directly, without taking `gate`.
    /// </summary>
    public ImmutableArray<PttState>Ptt=>playbackCoordinator.State;
    /// <summary>
    /// Sorted, de-duplicated scan codes the input side must keep watching. It combines the binding
    /// keys captured by operations whose retirement has not finished with the keys of PTT states
    /// that are demanded, owned down, physically held or automated. Example: a live binding on keys
    /// 30 and 42, plus a demanded state on 42, gives [30, 42].
    /// </summary>
    public ImmutableArray<int> RequiredPttObservationKeys
    {get{lock(gate)return[..operations.Where(o=>!o.Retirement.IsCompleted).Select(o=>o.CapturedPttBinding)
        .OfType<Binding>().SelectMany(b=>PlaybackCoordinator.BindingKeys(b))
        .Concat(playbackCoordinator.State.Where(p=>p.Demands>0||p.OwnedDown||p.PhysicalHeld
            ||p.AutomatedRequired).Select(p=>p.ScanCode))
        .Distinct().Order()];}}
    /// <summary>
    /// The list of affected ids is ignored; only the error text is recorded. While the session is
    /// closing, the error is stored but not published.
    /// </summary>
    private void PttFailed(ImmutableArray<Guid>affected,string error)
    {lock(gate){lifecycleError=error;if(!closing)Publish();}}
    private ApplicationView ViewLocked()
    {
        var playbacks=ImmutableArray.CreateBuilder<PlaybackSnapshot>();
        foreach(var op in operations)
        {
            var stage=op.Stage;
            // Lists only unfinished operations that are in one of these four active stages. The
            // playback count passed to the view is the length of this filtered list.
            if(!op.Completion.IsCompleted&&stage is PlaybackStage.Starting or PlaybackStage.Prepared or PlaybackStage.Playing
                or PlaybackStage.Cancelling)
                playbacks.Add(new(op.Id,stage));
        }
        var playback=playbacks.ToImmutable();
        // The active name, page name and overlay flag come from the effective (published) profile,
        // not from the working copy in `profiles`.
        var activeEffective=activeProfile is {}selected
            ?effectiveProfiles.GetValueOrDefault(selected)
            :null;
        // The profile id list is the loaded profile keys followed by the portability Profile6
        // keys.
        return new(revision,profiles.Keys.Concat(portabilityProfiles6.Keys).ToImmutableArray(),activeProfile,activePage,
            editingProfile,editingPage,playback.Length,profileTransitionPending,playback,interactionState,
            lifecycleError)
        {ActiveProfileName=activeEffective?.Name,
            ActivePageName=activeEffective?.Pages.FirstOrDefault(p=>p.Id==activePage)?.Name,
            CanOpenOverlay=activeEffective is not null&&activeEffective.Pages.Length>0
                &&activePage is not null&&!unavailableEffectiveProfiles.Contains(activeEffective.Id),
            ContextGeneration=restorationContext.ContextGeneration,
            ActivationDiagnostic=activationDiagnostic,
            EffectiveRetirements=[..effectiveRetirements.Values.Select(r=>r.State)],
            Preview=previewState,Monitoring=MonitoringStates(),
            LastMonitoring=lastMonitoring,Recording=RecordingLocked(),
            ImportCandidates=[..importCandidates.Values],
            ImportDiagnostics=importCatalogDiagnostics,
            EditingImportCandidate=editingImportCandidate,
            EditingImportPage=editingImportPage,
            PortabilityProfiles6=ImmutableDictionary.ToImmutableDictionary(
                portabilityProfiles6),
            Workspace=workspaceResult,ProfileTransition=currentProfileTransition,
            Deactivation=DeactivationSnapshotLocked()};
    }
}
