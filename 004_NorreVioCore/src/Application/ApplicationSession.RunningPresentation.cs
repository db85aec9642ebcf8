/*
 * Tracks, under the session lock, how far each complete profile's appearance and cover have been
 * made durable, and reports it to presenters. Only one cover save per profile can be outstanding
 * at a time. EnqueueCoverProfileSave holds the assets of the new and the previous snapshot,
 * records a pending entry and hands the snapshot to that profile's save queue. The release helpers
 * drop those holds on reseed or close. Seeding and confirmation replace the per-profile
 * persistence record, and seeding advances the accepted appearance sequence when the appearance
 * changes. AppearanceDurabilityLocked folds acceptance, record and queue state into one status,
 * which AppearancePublicationLocked wraps for the active profile.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    AppearanceEditor appearanceEditor;
    AppearanceEditor appearanceDrag;
    PreferredMonitor appearanceObservedMonitor;
    long appearanceEditorGeneration;
    long appearanceGeometryGeneration;
    readonly IAudioService audio;
    /// <summary>
    /// In this file the store is tested or cast against the format-specific profile-store
    /// interfaces. HoldCompleteCover checks with is first, while ReadCompleteProfileEvidenceAsync
    /// casts directly and so needs the interface that matches the profile's format.
    /// </summary>
    readonly IProfileStore store;
    readonly DocumentSaveQueue<ApplicationSettings> settingsSave;
    readonly Task observe;
    /// <summary>
    /// When null, AppearancePublicationLocked returns null.
    /// </summary>
    Guid? activeProfile;
    Guid? activePage;
    Guid? editingProfile;
    Guid? editingPage;
    readonly PlaybackCoordinator playbackCoordinator;
    bool interactionState;
    bool interactionTransition;
    Task? interactionEntry;
    string? lifecycleError;
    OutputRetirementSummary unresolvedOutputs;
    string? unresolvedPtt;
    Task<ImmutableArray<string>>? pttJoin;
    /// <summary>
    /// Copied into each AppearancePublication built under the lock.
    /// </summary>
    long revision;
    long profileIntentSequence;
    long acceptedProfileIntent;
    bool closing;
    Task<ShutdownResult>? shutdown;
    const int ImportLookahead = 2;
    bool automaticPortabilityRequested;
    bool automaticPortabilityRunning;
    const int DeactivationHistoryLimit = 64;
    Guid? latestDeactivation;
    KeyboardCommandAdmission pendingKeyboardAdmission;
    IPreviewOperation? preview;
    PreviewState previewState;
    string? previewRetirementError;
    long pageContextGeneration;
    string? activationDiagnostic;
    string? restorationDiagnostic;
    long restorationRefreshSequence;
    (ExitSettingsConflict, ApplicationSettings, SettingsConflictObservation)? exitSettingsChoice;
    MonitoringResult lastMonitoring;
    GameplayDiagnosticSummary retiredGameplayDiagnostics;
    long gameplayImpulseSequence;
    long gameplayFailureSequence;
    long gameplayTerminalSequence;
    Guid? lastSuccessfullyActiveProfile;
    Task<ProfileToggleResult>? profileToggleWork;
    InactiveAppearance inactiveAppearance;
    InputContextState inputContextState;
    InputContextToken inputContextToken;
    object? inputBindingsSource;
    object? inputProfileSource;
    ImmutableHashSet<int> suppressionExcludedKeys;
    SettledProfileOperation settledProfileOperation;
    SettledProfileOperation exitProfileOperation;
    bool operatingStateExitFrozen;
    bool restoringOperatingState;
    readonly TimeProvider onDemandClock;
    OrdinaryPresentation ordinaryPresentation;
    OrdinaryDeadline ordinaryDeadline;
    ITimer? ordinaryTimer;
    long ordinaryGeneration;
    long ordinaryRenewal;
    string? ordinaryDiagnostic;
    Guid? observedBehaviorProfile;
    OverlayVisibility? observedVisibility;
    Guid? inputObservationSource;
    long inputObservationSequence;
    IOverlayHost? overlayHost;
    OverlayHostToken overlayHostToken;
    OverlayHostAvailability overlayHostAvailability;
    long highestWindowGeneration;
    long hostRequestSequence;
    long interactionIntentSequence;
    long interactionEntryIntent;
    (Task Task, long WorkspaceRequest, long ActivationRequest)? interactionGameplayReturn;
    DesktopAppearanceEntry desktopAppearanceEntry;
    Task<ApplicationCommandResult>? desktopAppearanceOpening;
    OverlayHostRequest pendingVisibility;
    OverlayHostRequest pendingEditor;
    AppearanceEditToken hostEditorToken;
    bool visibilityRequested;
    bool visibleConfirmed;
    bool editorOpenConfirmed;
    bool rememberedOverlayVisibility;
    bool overlayVisibilityKnown;
    string? overlayHostDiagnostic;
    string? overlayPresentationDiagnostic;
    string? retiredOverlayHostDiagnostic;
    Guid? observedOverlayProfile;
    long observedOverlayContext;
    OverlayRetirementReceipt lastQueuedHostRetirement;
    OverlayRetirementReceipt terminalHostRetirement;
    long overlayContentRevision;
    (Guid ProfileId, long Revision, ImmutableArray<OverlaySizingPage> Pages)? sizingPages;
    Guid? editingImportCandidate;
    Guid? editingImportPage;
    ProfileTransitionClaim currentProfileTransition;
    long activationRequestSequence;
    long acceptedActivationRequest;
    long acceptedActivationIntent;
    long activationRequestFence;
    long workspaceRequestGeneration;
    Guid? workspaceRequestId;
    ProfileWorkspaceResult workspaceResult;
    readonly IAudioRecordingService recordingService;
    OwnedRecording ownedRecording;
    RecordingState recordingState;
    Task<RecordingResult>? recordingJoin;
    int reportingPanels;
    readonly IApplicationSettingsStore settingsStore;
    long restorationIntentSequence;
    RestorationOperation protectiveClear;
    const int RecheckableOutputLimit = 64;
    ulong unrecheckableOutputs;
    Func<Guid, CancellationToken, Task<ProfileMigrationResult>>? successorFirstContact;
    RadialSession radial;
    ReservedPageCycle reservedPageCycle;
    Guid? tacticalInputSource;
    bool tacticalMouseAvailable;
    string? tacticalInputDiagnostic;
    long radialInputGeneration;
    long radialKeySequence;
    Guid? radialKeySource;
    Task<SampleListeningResult>? sampleListening;
    CancellationTokenSource? sampleListeningCancellation;
    string? sampleListeningCleanupError;
    PresentationText sampleListeningCleanupText;
    ILocalRenderPlayback? retainedSampleListening;
    ApplicationSettings lastSettingsWriteSnapshot;
    DocumentWrite lastSettingsWrite;

    /// <summary>
    /// True while a cover save for this profile still has a pending entry; EnqueueCoverProfileSave
    /// refuses a second one until that entry is gone.
    /// </summary>
    bool HasPendingCoverSave(Guid id)
        => pendingCoverSaves.ContainsKey(id);

    // Lock-serialized: the cancellable reads release the session lock, so same-document belief
    // cannot be copied from a read-time object into a later durable publication.
    Task<DocumentSaveAcknowledgement> EnqueueCoverProfileSave(
        CompleteApplicationProfile target, Guid operationId, CompleteApplicationProfile previous,
        NormalizedProfileCover image)
    {
        var id = target.Content.Id;
        // The duplicate check comes before any hold is taken, so a rejected call leaves nothing to
        // release.
        if (pendingCoverSaves.ContainsKey(id))
            throw ExceptionPresentation.Attach(new InvalidOperationException(
                "The previous cover operation must resolve first."),
                PresentationText.Text("Persistence.CompleteSave.PreviousCoverPending",
                    "The previous cover operation must resolve first."));
        // Baseline is rebuilt from the session's own view of the content. The save proceeds only
        // when baseline is a format 7 or 8 profile that SameCompleteProfile treats as equal to
        // target, and previous is the same profile in the same format; any other format is
        // rejected.
        var baseline = CompleteProfile(target.Content);
        if (baseline is not { FormatVersion: 7 or 8 } ||
            !SameCompleteProfile(baseline, target, true) ||
            previous.Content.Id != id || previous.FormatVersion != baseline.FormatVersion)
            throw ExceptionPresentation.Attach(new InvalidOperationException(
                "The exact accepted complete cover target is required."),
                PresentationText.Text("Persistence.CompleteSave.ExactCoverTarget",
                    "The exact accepted complete cover target is required."));
        // The snapshot records the accepted appearance sequence and the profile's context
        // generation at admission. AppearanceAcceptanceLocked may throw here, which happens before
        // any hold exists.
        var snapshot = new ProfileSaveSnapshot(target.Content, baseline,
            AppearanceAcceptanceLocked(baseline).Sequence, ProfileContextGeneration(id));
        var newHolds = HoldProfileSnapshot(snapshot);
        try
        {
            // Previous is held with sequence and generation 0 only to keep its assets alive; if
            // this hold throws, the outer catch releases the new holds.
            var oldHolds = HoldProfileSnapshot(new ProfileSaveSnapshot(
                previous.Content, previous, 0, 0));
            // The pending entry owns both hold sets, so ReleaseProfilePersistenceHolds can drop
            // them together with the entry.
            var pending = new PendingCoverSave(operationId, previous, snapshot, image,
                newHolds.Concat(oldHolds).ToArray());
            pendingCoverSaves.Add(id, pending);
            try
            {
                // On success no hold is released here; all of them stay owned by the pending entry
                // after the call returns.
                return saves[id].EnqueueAcknowledged(target.Content.Revision, snapshot, true);
            }
            catch
            {
                // Unwinds in reverse order: the entry is removed so the profile can admit a new
                // cover save, the old holds are released here, and the outer catch releases the
                // new ones.
                pendingCoverSaves.Remove(id);
                ReleaseAssets(oldHolds);
                throw;
            }
        }
        catch { ReleaseAssets(newHolds); throw; }
    }

    /// <summary>
    /// True when the asset id appears in either the durable or the uncertain content of the
    /// profile's persistence record; a profile without a record yields false.
    /// </summary>
    bool AppearancePersistenceReferences(Guid id, AssetReference asset)
        => profile6Persistence.TryGetValue(id, out var label) &&
           Assets(label.Durable.Content).Concat(Assets(label.Uncertain?.Content))
               .Any(a => a.Item2.AssetId == asset.AssetId);

    void RetireReconciledAssets(CompleteApplicationProfile previous, CompleteApplicationProfile current)
    {
        var id = current.Content.Id;
        // An asset of previous is retired only when no current view still uses it, since the
        // retained set unions the ids in current, the working profile and the effective profile.
        // Example: previous uses A and B and current uses A. If the effective profile still uses
        // B, nothing is retired; otherwise B is tracked once, even if previous lists it twice.
        var retained = Assets(current.Content)
            .Concat(Assets(profiles.GetValueOrDefault(id))).Concat(Assets(effectiveProfiles.GetValueOrDefault(id)))
            .Select(a => a.Item2.AssetId).ToHashSet();
        foreach (var asset in Assets(previous.Content).Select(a => a.Item2)
            .DistinctBy(a => a.AssetId).Where(a => !retained.Contains(a.AssetId)))
            TrackAssetRetirement(id, asset);
    }

    /// <summary>
    /// Format 8 is tried first, then format 7. A cover is held only when the profile has one and
    /// the store implements the matching interface; otherwise the array is empty and nothing needs
    /// releasing.
    /// </summary>
    IDisposable[] HoldCompleteCover(CompleteApplicationProfile full) => full.Profile8 is { Cover: not null } v8 &&
        store is IProfile8ApplicationStore ready
            ? [ready.RetainProfileCover(v8)]
            : full.Profile7 is { Cover: not null } current && store is IProfile7ApplicationStore compatible
            ? [compatible.RetainProfileCover(current)] : [];

    IDisposable[] HoldProfileSnapshot(ProfileSaveSnapshot snapshot)
    {
        // Content assets are held first. If holding the cover then throws, those asset holds are
        // released before rethrowing, so a failed call leaves no holds behind.
        var assets = HoldAssets(Assets(snapshot.Content).Select(a => a.Item2));
        try { return [.. assets, .. snapshot.Full is { } full ? HoldCompleteCover(full) : []]; }
        catch { ReleaseAssets(assets); throw; }
    }

    void SeedCompletePersistence(CompleteApplicationProfile full, string? durableSha256 = null)
    {
        var id = full.Content.Id;
        var acceptance = appearanceAcceptances.GetValueOrDefault(id);
        // The acceptance sequence advances only when the seeded appearance differs. With no
        // acceptance the sequence is 0, and an equal appearance keeps the existing record. A
        // different appearance at sequence 4 becomes 5 at the seeded revision; checked makes an
        // overflow throw instead of wrapping.
        var durableAcceptance = acceptance is null ? new AppearanceAcceptance(id, 0,
            full.Content.Revision, full.Appearance) : acceptance.Appearance ==
            full.Appearance ? acceptance : new AppearanceAcceptance(id,
            checked(acceptance.Sequence + 1), full.Content.Revision, full.Appearance);
        // The new cover hold is taken before this profile's existing holds are released, and that
        // release also drops and removes any pending cover save.
        var holds = HoldCompleteCover(full);
        // Seeding supersedes connection-local assets; normal no-cover revisions retain it.
        ReleaseProfilePersistenceHolds(id);
        // A new record object replaces the old one, so ProfileSaveContextCurrent fails for any
        // snapshot checked against the replaced record.
        profile6Persistence[id] = new(full)
            { DurableSha256 = durableSha256, DurableAppearanceSequence = durableAcceptance.Sequence,
            DurableCoverHolds = holds };
        appearanceAcceptances[id] = durableAcceptance;
    }
    /// <summary>
    /// Format-specific entry points that forward unchanged to SeedCompletePersistence.
    /// </summary>
    void SeedProfile6Persistence(Profile6Document full, string? durableSha256 = null)
        => SeedCompletePersistence(full, durableSha256);
    void SeedProfile7Persistence(Profile7Document full, string? durableSha256 = null)
        => SeedCompletePersistence(full, durableSha256);
    void SeedProfile8Persistence(Profile8Document full, string? durableSha256 = null)
        => SeedCompletePersistence(full, durableSha256);

    void ReleaseUncertainProfileHolds(Guid? id = null)
    {
        // A null id affects every record; otherwise only that profile's record is touched. Each
        // array is reset to empty so a later call does not release the same holds twice.
        foreach (var persistence in profile6Persistence.Where(p =>
            id is not { } one || p.Key == one))
        {
            ReleaseAssets(persistence.Value.UncertainHolds);
            persistence.Value.UncertainHolds = [];
        }
    }
    void ReleaseProfilePersistenceHolds(Guid? id = null)
    {
        // The same id filter is applied in three layers: uncertain holds, then durable cover
        // holds, then pending cover saves. Pending entries are also removed, so
        // HasPendingCoverSave turns false.
        ReleaseUncertainProfileHolds(id);
        foreach (var persistence in profile6Persistence.Where(p =>
            id is not { } one || p.Key == one))
        {
            ReleaseAssets(persistence.Value.DurableCoverHolds);
            persistence.Value.DurableCoverHolds = [];
        }
        // Pending cancels release the same durable snapshots after reseed/cancel/close.
        foreach (var pending in pendingCoverSaves.Where(p => id is not { } one || p.Key == one).ToArray())
        {
            // The pending entries were copied with ToArray because this loop removes from the
            // dictionary it filters.
            ReleaseAssets(pending.Value.Held);
            pending.Value.Held = [];
            pendingCoverSaves.Remove(pending.Key);
        }
    }

    AppearanceAcceptance AppearanceAcceptanceLocked(CompleteApplicationProfile full)
    {
        // The first call for a profile creates an acceptance at sequence 0 for its current
        // revision and appearance, so it cannot fail. Later, a snapshot whose appearance differs
        // from the accepted one throws.
        if (!appearanceAcceptances.TryGetValue(full.Content.Id, out var accepted))
            appearanceAcceptances.Add(full.Content.Id, accepted = new(full.Content.Id, 0,
                full.Content.Revision, full.Appearance));
        if (accepted.Appearance != full.Appearance) throw ExceptionPresentation.Attach(
            new InvalidOperationException("Complete save snapshot does not carry the accepted appearance."),
            PresentationText.Text("Persistence.CompleteSave.AppearanceSnapshot",
                "Complete save snapshot does not carry the accepted appearance."));
        return accepted;
    }

    /// <summary>Atomic read of both halves of the appearance truth; never mix sampled sequences.</summary>
    public AppearanceDurability? AppearanceSaveState(Guid id)
    {
        lock (gate) return AppearanceDurabilityLocked(id);
    }

    AppearanceDurability? AppearanceDurabilityLocked(Guid id)
    {
        // Returns null unless the profile has an acceptance, a persistence record and a save queue
        // together.
        if (!appearanceAcceptances.TryGetValue(id, out var acceptance) ||
            !profile6Persistence.TryGetValue(id, out var persisted) ||
            !saves.TryGetValue(id, out var queue)) return null;
        var state = queue.State;
        // Confirmed means the durable copy is current, no uncertain write is outstanding, and the
        // durable sequence and appearance both equal the accepted ones.
        var confirmed = persisted.CurrentConfirmed && persisted.Uncertain is null &&
            persisted.DurableAppearanceSequence == acceptance.Sequence &&
            persisted.Durable.Appearance == acceptance.Appearance;
        // Status takes the first match in this order: uncertain, failed, running, pending, saved.
        // Example: an error revision with last outcome Uncertain reports Uncertain rather than
        // SaveFailed. With no error, running or pending revision, an unconfirmed record still
        // reports SavePending.
        var status = persisted.Uncertain is not null ||
            state.LastOutcome == CommitOutcome.Uncertain && state.ErrorRevision is not null
            ? AppearanceSaveStatus.Uncertain : state.ErrorRevision is not null
            ? AppearanceSaveStatus.SaveFailed : state.RunningRevision is not null
            ? AppearanceSaveStatus.SaveRunning :
            state.PendingRevision is not null ? AppearanceSaveStatus.SavePending
            : confirmed ? state.CleanupDetail is null
                ? AppearanceSaveStatus.Saved : AppearanceSaveStatus.SavedWithCleanupWarning
            : AppearanceSaveStatus.SavePending;
        var publication = profilePublication.GetValueOrDefault(id);
        // Disagreement is true when the publication is missing or not accepted, when the working
        // or effective profile is not complete, or when the two differ by SameCompleteProfile.
        var disagrees = publication is null ||
            publication.Validation is not ProfileValidationStatus.Accepted ||
            CompleteProfile(profiles.GetValueOrDefault(id)) is not { } candidate ||
            CompleteProfile(effectiveProfiles.GetValueOrDefault(id)) is not { } effective ||
            !SameCompleteProfile(candidate, effective, true);
        return new(acceptance, status, confirmed, persisted.Durable.Content.Revision,
            persisted.DurableAppearanceSequence, disagrees, state, persisted.Detail);
    }

    /// <summary>The complete read that a presenter must publish after every attempt completes.</summary>
    public AppearancePublication? GetAppearancePublication()
    {
        lock (gate) return AppearancePublicationLocked();
    }

    AppearancePublication? AppearancePublicationLocked()
    {
        // Returns null when no profile is active, or when its effective complete profile,
        // durability or publication record is missing, so callers never receive a partly filled
        // publication.
        if (activeProfile is not { } id || CompleteProfile(
            effectiveProfiles.GetValueOrDefault(id)) is not { } effective ||
            AppearanceDurabilityLocked(id) is not { } durability ||
            !profilePublication.TryGetValue(id, out var publication)) return null;
        return new(revision, restorationContext.ContextGeneration, effective,
            publication.WorkingRevision, publication.Validation, durability);
    }

    async Task<CompleteProfileEvidence> ReadCompleteProfileEvidenceAsync(
        CompleteApplicationProfile full)
    {
        // The store interface is chosen by the profile's format, newest first, and the direct
        // casts throw InvalidCastException if the store lacks it. Each answer is rewrapped into
        // the same evidence shape, a null profile stays null, and ConfigureAwait(false) lets the
        // continuation run on any thread.
        if (full.Profile8 is not null)
        {
            var answer = await ((IProfile8ApplicationStore)store).ReadProfile8ApplicationEvidenceAsync(
                full.Content.Id).ConfigureAwait(false);
            return new(answer.Status, answer.Profile is null ? null :
                new CompleteApplicationProfile(answer.Profile), answer.Sha256, answer.Detail);
        }
        if (full.Profile7 is not null)
        {
            var answer = await ((IProfile7ApplicationStore)store).ReadProfile7ApplicationEvidenceAsync(
                full.Content.Id).ConfigureAwait(false);
            return new(answer.Status, answer.Profile is null ? null :
                new CompleteApplicationProfile(answer.Profile), answer.Sha256, answer.Detail);
        }
        var compatible = await ((IProfile6ApplicationStore)store)
            .ReadApplicationProfileEvidenceAsync(full.Content.Id).ConfigureAwait(false);
        return new(compatible.Status, compatible.Profile is null ? null :
            new CompleteApplicationProfile(compatible.Profile), compatible.Sha256, compatible.Detail);
    }

    void ConfirmCompleteDurable(CompleteProfilePersistence state, CompleteApplicationProfile full,
        string hash, long appearanceSequence)
    {
        // The new cover hold is taken before anything is changed. If it throws, the old durable
        // state and holds stay intact, and the previous holds are released only once the new ones
        // exist.
        var holds = HoldCompleteCover(full);
        ReleaseAssets(state.DurableCoverHolds);
        state.DurableCoverHolds = holds;
        state.Durable = full;
        state.DurableSha256 = hash;
        state.DurableAppearanceSequence = appearanceSequence;
        state.CurrentConfirmed = true;
    }

    /// <summary>Like store generation, the published context fails closed across target replacement.</summary>
    bool ProfileSaveContextCurrent(ProfileSaveSnapshot snapshot, CompleteProfilePersistence state)
        => snapshot.ContextGeneration == ProfileContextGeneration(snapshot.Content.Id) &&
            ReferenceEquals(profile6Persistence.GetValueOrDefault(snapshot.Content.Id), state);
}
