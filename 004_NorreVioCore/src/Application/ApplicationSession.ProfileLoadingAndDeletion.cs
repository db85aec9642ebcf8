/*
 * Loads, selects and deletes Profiles for the session. EnsureLoadedAsync merges concurrent loads
 * of one id into a single tracked task. That task reads through the first enabled lifecycle
 * (version 8, version 7, the Profile6 successor or the base store) and registers the document,
 * save queue, effective copy and publication under the gate. Public entry points take the gate,
 * call Open and pass their work to TrackInteraction so it is registered in interactionWork.
 * Deletion marks the id deleted at once, cancels its dependent work and hands the collected tasks
 * to a tracked completion task.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using NorreVio.Core;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

/// <summary>The headless Application's durable Profile and Page lifecycle.</summary>
public sealed partial class ApplicationSession
{
    /// <summary>
    /// The workspace request generation is bumped before the early return below, so even
    /// reselecting the current Profile and Page advances it. Portability Profile6 content is used
    /// in place of the loaded profile with the same id.
    /// </summary>
    void SelectForEditingCore(Guid profileId, Guid? pageId, bool invalidateWorkspace)
    {
        lock (gate)
        {
            Open();
            var profile = portabilityProfiles6.TryGetValue(profileId, out var portable) ? portable.Content : profiles[profileId];
            if (invalidateWorkspace)
            {
                workspaceRequestGeneration = checked(workspaceRequestGeneration + 1);
                workspaceRequestId = null;
            }
            // With no pageId, the first Page is chosen, or null when the Profile has no Pages; an
            // explicit id that is not in the Profile throws.
            var page = pageId ?? profile.Pages.FirstOrDefault()?.Id;
            if (page is not null && !profile.Pages.Any(x => x.Id == page))
                throw new ArgumentException("Page not in Profile.");
            // Reselecting the same Profile and Page with no import candidate changes nothing else
            // and publishes nothing.
            if (editingImportCandidate is null && editingProfile is { } e && e == profileId && editingPage == page)
                return;
            // The page context generation advances only when no Profile is active and the
            // workspace editing Profile is the one being selected.
            if (activeProfile is null && WorkspaceEditingProfile is { } active && active == profileId)
                pageContextGeneration = checked(pageContextGeneration + 1);
            // Preview is stopped and any import candidate is dropped before the new target is
            // published.
            CancelPreviewLocked(PreviewStage.Stopped, false);
            editingImportCandidate = null;
            editingImportPage = null;
            editingProfile = profileId;
            editingPage = page;
            Publish();
        }
    }

    /// <summary>
    /// Runs at most one load per id. Closing and deleted ids report false, loaded ids report true,
    /// and a load still in flight is shared, so the first caller's cancellation token governs it
    /// for everyone. The removal continuation needs the gate held here, so it cannot run before the
    /// Add.
    /// </summary>
    Task<bool> EnsureLoadedAsync(Guid id, CancellationToken cancellation = default)
    {
        lock (gate)
        {
            if (closing) return Task.FromResult(false);
            if (profiles.ContainsKey(id)) return Task.FromResult(true);
            if (deletedProfiles.Contains(id)) return Task.FromResult(false);
            // When no entry matches, the default pair's null key fails the pattern and a new load
            // starts.
            if (loadWork.FirstOrDefault(w => w.Value == id).Key is Task<bool> pending) return pending;
            var load = Task.Run(() => LoadProfileAsync(id, cancellation));
            loadWork.Add(load, id);
            _ = load.ContinueWith(_ =>
            {
                lock (gate) loadWork.Remove(load);
            }, TaskScheduler.Default);
            return load;
        }
    }

    /// <summary>
    /// The bool reports whether the Profile ended up registered. The outcome is kept in
    /// loadResults, except when closing or deletion ends the load.
    /// </summary>
    async Task<bool> LoadProfileAsync(Guid id, CancellationToken cancellation)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, cancellation);
        Profile6Document? successor = null;
        Profile7Document? successor7 = null;
        Profile8Document? successor8 = null;
        string? successorHash = null;
        DocumentLoad<ProfileDocument> loaded;
        try
        {
            // The first enabled lifecycle decides the reader. For versions 8 and 7, evidence that
            // did not load becomes UnsupportedVersion, carrying the store's detail or a message
            // requiring explicit workspace opening.
            if (Profile8LifecycleEnabled)
            {
                var evidence = await ApplicationStore8.ReadProfile8ApplicationEvidenceAsync(id, linked.Token).ConfigureAwait(false);
                successor8 = evidence.Profile;
                successorHash = evidence.Sha256;
                loaded = successor8 is not null && evidence.Status == RestorationProfileStatus.Loaded
                    ? new(LoadStatus.Loaded, successor8.Content)
                    : new(LoadStatus.UnsupportedVersion, null, evidence.Detail ?? "Explicit native8 workspace adoption is required for this registered format.");
            }
            else if (Profile7LifecycleEnabled)
            {
                var evidence = await ApplicationStore7.ReadProfile7ApplicationEvidenceAsync(id, linked.Token).ConfigureAwait(false);
                successor7 = evidence.Profile;
                successorHash = evidence.Sha256;
                loaded = successor7 is not null && evidence.Status == RestorationProfileStatus.Loaded
                    ? new(LoadStatus.Loaded, successor7.Content)
                    : new(LoadStatus.UnsupportedVersion, null, evidence.Detail ?? "Explicit workspace opening is required for this registered format.");
            }
            else if (SuccessorLifecycleEnabled)
            {
                if (successorFirstContact is { } migrate)
                {
                    // The migration result is stored even when it fails. A failure records
                    // InvalidConfiguration and skips the load itself.
                    var migration = await migrate(id, linked.Token).ConfigureAwait(false);
                    lock (gate) successorMigrations[id] = migration;
                    if (!migration.Success)
                    {
                        lock (gate) loadResults[id] = new(LoadStatus.InvalidConfiguration, null, $"First-contact migration {migration.Status}: {migration.Detail}");
                        return false;
                    }
                }
                var document = await ((IProfile6ApplicationStore)store).LoadProfile6Async(id, linked.Token).ConfigureAwait(false);
                successor = document.Document;
                loaded = new(document.Status, successor?.Content, document.Detail);
            }
            else loaded = await store.LoadAsync(id, linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation and storage errors become load results, so the commit below still
            // records them.
            loaded = new(LoadStatus.Cancelled, null, "Profile loading cancelled.");
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            loaded = new(LoadStatus.StorageFailure, null, e.Message);
        }

        lock (gate)
        {
            // A deletion or shutdown during the read discards the result, and a Profile that
            // another path registered in the meantime is kept as it is.
            if (closing || deletedProfiles.Contains(id)) return false;
            if (profiles.ContainsKey(id)) return true;
            if (loaded.Status == LoadStatus.Loaded && loaded.Document is { } document)
            {
                // Example: a document whose Id differs from the requested id, or one that fails
                // validation with empty settings, is recorded as InvalidConfiguration and is not
                // registered.
                var invalid = document.Id != id
                    ? "Profile identity differs from the requested document."
                    : ConfigurationValidation.Error(document, ApplicationSettings.Empty);
                if (invalid is not null) loaded = new(LoadStatus.InvalidConfiguration, null, invalid);
                else
                {
                    // Persistence for the format just read is seeded first. Then the working
                    // document, a save queue marked loaded at its revision, the effective copy,
                    // asset holds and an Accepted publication at that revision are registered
                    // before configuring and publishing.
                    if (successor is not null) { Remember6(successor); SeedProfile6Persistence(successor); }
                    if (successor7 is not null) { Remember7(successor7); SeedProfile7Persistence(successor7, successorHash); }
                    if (successor8 is not null) { Remember8(successor8); SeedProfile8Persistence(successor8, successorHash); }
                    profiles.Add(id, document);
                    saves.Add(id, NewQueue(id));
                    saves[id].Loaded(document.Revision);
                    effectiveProfiles.Add(id, document);
                    RefreshAssetHolds(id);
                    profilePublication.Add(id, new(document.Revision, document.Revision, ProfileValidationStatus.Accepted, null, null));
                    Configure(document, null);
                    Publish(document);
                    // A document valid on its own but invalid under the current settings stays
                    // registered; its result becomes Conflict, which still counts as loaded.
                    if (ConfigurationValidation.Error(document, settings) is { } effectiveInvalid)
                        loaded = new(LoadStatus.Conflict, document, effectiveInvalid);
                }
            }
            loadResults[id] = loaded;
            return loaded.Status is LoadStatus.Loaded or LoadStatus.Conflict;
        }
    }

    /// <summary>Loads the Profile, makes it the authorized suspended editing target, and selects its first Page.</summary>
    public Task<bool> LoadForEditingAsync(Guid id)
    {
        lock (gate)
        {
            Open();
            return TrackInteraction(() => LoadForEditingCoreAsync(id));
        }
    }

    async Task<bool> LoadForEditingCoreAsync(Guid id)
    {
        if (CompleteWorkspaceLifecycleEnabled)
        {
            // Under the complete workspace lifecycle, success means the opened workspace is
            // EditCapable7 or EditCapable8; read-only or any other access returns false.
            var observed = await InspectProfileWorkspaceAsync(id).ConfigureAwait(false);
            var opened = await OpenProfileWorkspaceAsync(id, observed.Token, Guid.NewGuid()).ConfigureAwait(false);
            var access = opened.Access;
            return access is ProfileWorkspaceAccess.EditCapable7 or ProfileWorkspaceAccess.EditCapable8;
        }
        // Portability Profiles are selected directly, without a load.
        lock (gate)
            if (!closing && portabilityProfiles6.ContainsKey(id)) { SelectForEditing(id); return true; }
        if (!await EnsureLoadedAsync(id).ConfigureAwait(false)) return false;
        // Closing or deletion can happen during the load, so registration is checked again before
        // selecting.
        lock (gate)
        {
            if (closing || !profiles.ContainsKey(id)) return false;
            SelectForEditing(id);
            return true;
        }
    }

    /// <summary>
    /// Every caller here holds the gate, so the removal continuation, which needs the gate, cannot
    /// run before the Add.
    /// </summary>
    Task<T> TrackInteraction<T>(Func<Task<T>> action)
    {
        var work = Task.Run(action);
        interactionWork.Add(work);
        _ = work.ContinueWith(
            t =>
            {
                lock (gate) interactionWork.Remove(t);
            },
            TaskScheduler.Default);
        return work;
    }

    /// <summary>Leaves suspended editing and restores the general workspace for an existing Profile.</summary>
    public Task<bool> ActivateAsync(Guid id)
    {
        // The request, workspace generation and intent sequence are captured together under the
        // gate, so the core receives one consistent snapshot taken when activation was requested.
        long request, scope, intent;
        lock (gate)
        {
            Open();
            request = ReserveActivationRequest();
            scope = workspaceRequestGeneration;
            intent = interactionIntentSequence;
            return TrackInteraction(() => ActivateCoreAsync(id, request, null, scope, intent));
        }
    }

    /// <summary>Deletes a loaded or still loading Profile.</summary>
    public Task DeleteProfileAsync(Guid id)
    {
        lock (gate)
        {
            Open();
            // Repeated calls share one deletion task, and an id that is already deleted completes
            // at once.
            if (profileDeletions.TryGetValue(id, out var pending)) return pending;
            if (deletedProfiles.Contains(id)) return Task.CompletedTask;
            // Deletion is refused while a transition is blocked, or while the recorded workspace
            // access is anything other than EditCapable7, EditCapable8 or ReadOnly8; ids with no
            // recorded access pass.
            if (ProfileTransitionBlocked(id)
                || (workspaceAccess.TryGetValue(id, out var access)
                    && access is not (ProfileWorkspaceAccess.EditCapable7 or ProfileWorkspaceAccess.EditCapable8 or ProfileWorkspaceAccess.ReadOnly8)))
                throw new InvalidOperationException("Profile deletion cannot cross a pending workspace transition or read-only recovery capability.");
            if (profiles.ContainsKey(id))
            {
                // The Profile is claimed when it is active or is the workspace editing target.
                // Only a claimed Profile takes a deletion transition claim, and it cannot take one
                // while another Profile transition is running.
                var active = activeProfile == id;
                var claimed = active || WorkspaceEditingProfile == id;
                if (claimed && currentProfileTransition is not null)
                    throw new InvalidOperationException("Profile deletion overlaps another active Profile transition.");
                // Working, effective and restoration context are captured before any state below
                // changes, and are handed to the completion task.
                var capturedWorking = profiles[id];
                var capturedEffective = effectiveProfiles.GetValueOrDefault(id);
                var capturedContext = restorationContext;
                ProfileTransitionClaim? deletionClaim = claimed ? ClaimProfileTransition(ProfileTransitionReason.ProfileDeletion, id, Guid.NewGuid()) : null;
                try
                {
                Task? editingExit = null;
                Task interactionExit = Task.CompletedTask;
                // Exactly one exit at most: editing is exited for a Profile that is edited but not
                // active and has a workspace capability, or interaction is switched off for an
                // active Profile in interaction.
                if (!active && WorkspaceEditingProfile == id && workspaceResult?.Capability is { } deletionCapability)
                    editingExit = ExitWorkspaceEditingCoreAsync(deletionCapability, true);
                else if (active && interactionState)
                    interactionExit = SetInteractionStateCoreAsync(false, true);
                // Marking the id deleted here makes an in-flight LoadProfileAsync discard its
                // result.
                deletedProfiles.Add(id);
                if (ownedRecording?.State.Target.ProfileId == id) CancelRecordingLocked("The recording Profile was deleted.");
                CancelProfilePreparation(id);
                var assets = CancelAssetWork(id);
                if (effectiveValidationCancellation.Remove(id, out var askedValidation)) TrackValidation(CancelValidation(askedValidation), id);
                if (publishedValidationCancellation.Remove(id, out var shownValidation)) TrackValidation(CancelValidation(shownValidation), id);
                var previewed = preview?.Request.ProfileId == id;
                if (previewed) CancelPreviewLocked(PreviewStage.Stopped, false);
                var previewExited = previewed
                    ? JoinPreviewForContext(previewJoin)
                    : Task.CompletedTask;
                // The completions of cancelled playback operations are collected together with
                // asset work, preview exit, monitoring for an active Profile, processing passes
                // and import batches. Scoped validation is included only when ManagedAssets is
                // set.
                var affected = operations.Where(o => playbackProfiles.GetValueOrDefault(o) == id).ToArray();
                foreach (var operation in affected) operation.Cancel();
                var retiring = assets.Concat(affected.Select(o => o.Completion))
                    .Append(previewExited)
                    .Append(active ? CancelMonitoringLocked() : Task.CompletedTask)
                    .Concat(ManagedAssets is null ? [] : scopedValidationWork
                        .Where(w => w.Value == id)
                        .Select(w => w.Key))
                    .Concat(processingPassWork.Where(w => w.Value == id).Select(w => w.Key))
                    .Concat(importBatchWork.Where(w => w.Value == id).Select(w => w.Key))
                    .ToArray();
                // This task gates the save queue's Delete, and the same source is handed to the
                // completion task.
                var consumersReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                saves[id].Delete(consumersReady.Task);
                Publish();
                OverlayRetirementReceipt? hostRetirement = claimed ? PendingTerminalRetirement() : null;
                var work = profileDeletions[id] = TrackInteraction(() => CompleteProfileDeletionAsync(
                    id, active, capturedWorking, capturedEffective, capturedContext, deletionClaim,
                    editingExit, interactionExit, affected, retiring, consumersReady, hostRetirement));
                return work;
                }
                catch
                {
                    // On any failure the transition claim is released and published before
                    // rethrowing; state already changed above is not rolled back.
                    if (deletionClaim is not null && ReleaseProfileTransition(deletionClaim)) Publish();
                    throw;
                }
            }
            // An id that is neither loaded nor loading has nothing to delete, so the call
            // completes at once.
            if (!loadWork.Values.Contains(id)) return Task.CompletedTask;
            // For a Profile still loading, deletion gets a fresh save queue, so the load result is
            // discarded and the deletion can be joined like any other.
            deletedProfiles.Add(id);
            saves.Add(id, NewQueue(id));
            var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            saves[id].Delete(ready.Task);
            var loading = profileDeletions[id] = TrackInteraction(() => CompleteLoadingProfileDeletionAsync(id, ready));
            return loading;
        }
    }

    /// <summary>
    /// Deletion counts as done only when the save queue's join ends in the Deleted state; otherwise
    /// it throws IOException with the queue's error or a default message.
    /// </summary>
    async Task FinishProfileDeletion(Guid id)
    {
        Task acknowledgement;
        lock (gate) acknowledgement = saves[id].Join();
        await acknowledgement.ConfigureAwait(false);
        lock (gate) if (saves[id].State.State != SaveState.Deleted) throw new System.IO.IOException(saves[id].State.Error ?? "Profile deletion was not durably committed.");
    }
}
