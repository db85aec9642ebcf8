/*
 * Deletes a Profile in two phases. Under the gate, RetireProfileLocallyAsync snapshots the
 * Profile's documents and restoration context, starts or reuses exits for editing and interaction,
 * collects the overlay exits and the audio operations tied to the Profile, and registers a
 * completion source for consumers. ObserveDeletedProfileExitsAsync then awaits all of that off the
 * lock, rechecks the snapshot, removes the Profile and signals consumers. FinishProfileDeletion is
 * the shared tail that disposes window state, invalidates caches and deletes storage;
 * JoinProfileWorkAsync reaches it after the Profile's pending load work instead.
 */
using System.Collections.Immutable;
using System.Linq;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>
    /// All bookkeeping runs synchronously under the gate and true is returned once the observer
    /// starts; success or failure of the retirement shows only through consumersReady and the
    /// observer's task.
    /// </summary>
    private async Task<bool> RetireProfileLocallyAsync(Guid profileId, bool active, ProfileTransitionClaim? deletionClaim)
    {
        Task<ApplicationCommandResult>? editingExit;
        Task? interactionExit;
        Task[] retiring;
        IAudioOperation[] affected;
        OverlayRetirementReceipt? hostRetirement;
        TaskCompletionSource consumersReady;
        RestorationContextToken? capturedContext;
        ProfileDocument? capturedWorking;
        ProfileDocument? capturedEffective;
        lock (gate)
        {
            // These snapshots are compared after the asynchronous waits to detect that the active
            // Profile changed meanwhile.
            capturedContext = restorationContext;
            capturedWorking = profiles.GetValueOrDefault(profileId);
            capturedEffective = effectiveProfiles.GetValueOrDefault(profileId);
            // Editing is closed, discarding changes, only when its page belongs to the Profile
            // being deleted; otherwise editingExit stays null and is not awaited.
            var closingEditingContext =
                (editingContext as EditingContext)?.Page.ProfileId == profileId
                ? editingContext : null;
            var closingEditingAssets =
                (editingContext as EditingContext)?.ManagedAssets;
            editingExit = closingEditingContext is null ? null
                : ExitEditingLocked(
                    activeEditingScreen, discardChanges: true,
                    profileDelete: true, closingEditingContext);
            // The locked component is closed if any locked asset's managed assets overlap the
            // clips held by the closing editing context's lock.
            if (lockedComponentAssets is not null &&
                closingEditingContext?.LockContext is { } closingContext)
                foreach (var asset in lockedComponentAssets.ToArray())
                    if (ManagedComponentAssets(asset).Intersect(closingContext.Clips)
                            .Any())
                        CloseLockedComponentLocked();
            // A running interaction exit is reused; a new one starts only when a main menu route
            // exists and none is running, and with neither the result is null.
            interactionExit = mainMenuRouteToken is null ||
                interactionExitTask is not null
                ? interactionExitTask
                : ExitInteractionRouteLocked(mainMenuRouteToken);
            retiring = retiringOverlayExits.Values.ToArray();
            hostRetirement = profileId == activeProfile
                ? retiredOverlayHost
                : null;
            // Playbacks recorded against this Profile plus monitoring operations whose state names
            // it; their retirements are awaited later.
            affected = playbacks.Keys.Where(o =>
                    playbackProfiles.GetValueOrDefault(o) == profileId)
                .Concat(monitoring.Keys.Where(o => o.State.ProfileId == profileId))
                .ToArray();
            consumersReady = new(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // This source is completed once the Profile has been removed, or faulted if retirement
            // fails first.
            deletedProfileConsumersReady.Add(consumersReady);
            // Deletion is intentionally irreversible.  A retired monitoring
            // operation may retain an immutable snapshot of owned media paths,
            // but its text/state must not survive in any later Profile-local
            // result.  Remove that advisory state directly instead of relying
            // on an asynchronous enrichment task to observe the Profile token.
            foreach ((var operation, var state) in monitoring.ToArray())
                if (state.Playback?.Completion.IsCompleted == true &&
                    state.Result?.Profile.Id == profileId)
                    monitoring[operation] = state with { Result = null };
            lifecycleError = null;
            Publish();
        }
        _ = ObserveDeletedProfileExitsAsync(
            editingExit, interactionExit, retiring, affected, hostRetirement,
            profileId, consumersReady, active, deletionClaim,
            capturedContext, capturedWorking, capturedEffective);
        return true;
    }

    async Task<bool> ObserveDeletedProfileExitsAsync(
        Task<ApplicationCommandResult>? editingExit, Task? interactionExit,
        Task[] retiring, IAudioOperation[] affected,
        OverlayRetirementReceipt? hostRetirement, Guid profileId,
        TaskCompletionSource consumersReady, bool active,
        ProfileTransitionClaim? deletionClaim,
        RestorationContextToken? capturedContext,
        ProfileDocument? capturedWorking, ProfileDocument? capturedEffective)
    {
        try
        {
            // Any disposition other than Applied aborts deletion before the Profile is removed,
            // and the thrown error faults consumersReady.
            if (editingExit is not null &&
                (await editingExit.ConfigureAwait(false)).Disposition !=
                    ApplicationCommandDisposition.Applied)
                throw new InvalidOperationException(
                    "The deleted Profile's editing context did not retire successfully.");
            if (interactionExit is not null)
                await interactionExit.ConfigureAwait(false);
            await JoinOwnedAssetTasks(retiring).ConfigureAwait(false);
            if (ManagedAssets is not null)
                await Task.WhenAll(affected.Select(o => o.Retirement))
                    .ConfigureAwait(false);
            // Only an active Profile waits for the PTT join; its messages later feed
            // RetirementError.
            var continuation = active
                ? await ObservePttJoinAsync(false).ConfigureAwait(false)
                : ImmutableArray<string>.Empty;
            var host = hostRetirement is null
                ? null
                : await hostRetirement.Completion.ConfigureAwait(false);
            // A non-null completion value means the overlay host did not confirm retirement, so
            // deletion stops with that value in the message.
            if (host is not null)
                throw new InvalidOperationException(
                    $"The deleted Profile's Overlay retirement is unconfirmed: {host}");
            lock (gate)
            {
                // For an active deletion holding a claim, the claim must still be owned and the
                // context and both captured documents unchanged; any mismatch throws before
                // deletion.
                if (activeProfile == profileId &&
                    deletionClaim is not null &&
                    (!OwnsProfileTransition(deletionClaim) ||
                        capturedContext != restorationContext ||
                        !ReferenceEquals(capturedWorking,
                            profiles.GetValueOrDefault(profileId)) ||
                        !ReferenceEquals(capturedEffective,
                            effectiveProfiles.GetValueOrDefault(profileId))))
                    throw new InvalidOperationException(
                        "The captured active Profile deletion context was " +
                        "superseded before retirement.");
                // Operations still retiring keep their playback entries and assets.
                foreach (var operation in affected
                    .Where(o => o.Retirement.IsCompleted))
                    ReleasePlaybackAssets(operation);
                DeleteProfileLocked(profileId);
                consumersReady.TrySetResult();
                // If this error is set, the Profile is already deleted and consumers signalled,
                // but FinishProfileDeletion is skipped and the observer's task faults.
                if (active)
                    lifecycleError = RetirementError(continuation);
                if (active && lifecycleError is not null)
                {
                    Publish();
                    throw new InvalidOperationException(lifecycleError);
                }
            }
            await FinishProfileDeletion(profileId).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception)
        {
            // TrySetException has no effect once consumers were signalled, so an error raised
            // after deletion does not reach them.
            consumersReady.TrySetException(exception);
            throw;
        }
        finally
        {
            // The claim is released on success and failure alike; a publish follows only when the
            // release reports true.
            lock (gate)
                if (deletionClaim is not null &&
                    ReleaseProfileTransition(deletionClaim))
                    Publish();
        }
    }

    /// <summary>
    /// Waits for this Profile's load tasks, snapshotted under the gate so later additions are
    /// excluded, then signals ready and publishes its save state before the shared cleanup.
    /// </summary>
    async Task<bool> JoinProfileWorkAsync(Guid profileId, TaskCompletionSource ready)
    {
        try
        {
            Task[] profileWork;
            lock (gate)
                profileWork = loadWork
                    .Where(item => item.Value == profileId).Select(item => item.Key).ToArray();
            await Task.WhenAll(profileWork).ConfigureAwait(false);
            lock (gate)
            {
                ready.TrySetResult();
                Publish(null, null, null, saves[profileId].State);
            }
            await FinishProfileDeletion(profileId).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception)
        {
            ready.TrySetException(exception);
            throw;
        }
    }

    async Task FinishProfileDeletion(Guid profileId)
    {
        // Only after every operation using this Profile's media assets has
        // completed may values from its lifetime-scoped storage be made eligible
        // for concealment or reuse.
        lock (gate)
        {
            // Window state leaves the map before disposal, so no later lookup under the gate
            // returns the disposed object.
            if (profileWindowStates.GetValueOrDefault(profileId) is { } state)
            {
                profileWindowStates.Remove(profileId);
                state.Dispose();
            }
        }
        _pageRedesigns.Invalidate(profileId);
        _packageCache.Invalidate(profileId);
        if (profileStorage is not null)
            await profileStorage.DeleteProfileDirectoryAsync(profileId)
                .ConfigureAwait(false);
    }

    /// <summary>
    /// Drops an operation's playback bookkeeping; the asset release starts at most once per
    /// operation id, and only when ManagedAssets is set.
    /// </summary>
    void ReleasePlaybackAssets(IAudioOperation operation)
    {
        // A cancelled playback may be recreated after its asset release.  It
        // retains ownership until the session, not the dictionary entry, has
        // finished releasing exactly once.
        if (ManagedAssets is not null && releasedAssetOperations.Add(operation.Id))
            _ = ObserveAssetReleaseAsync(operation, operation.Completion);
        playbacks.Remove(operation);
        playbackProfiles.Remove(operation);
        playbackLoadErrors.Remove(operation);
    }
}
