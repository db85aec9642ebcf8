/*
 * Completes Profile deletion along two paths: one for a Profile that was loaded, and one for a
 * Profile whose load was still running. Both first await everything that still depends on the
 * Profile. They then remove it from session state under `gate`, signal a waiting
 * `TaskCompletionSource` and publish. Only after that do they await `FinishProfileDeletion`. On
 * any exception the waiting source is faulted and the exception is rethrown. The loaded path also
 * releases its transition claim in every outcome.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>Joins everything the deleted Profile still owns, then removes it and lets its durable deletion run.</summary>
    private async Task<bool> CompleteProfileDeletionAsync(Guid id, bool active, ProfileDocument capturedWorking,
        ProfileDocument? capturedEffective, RestorationContextToken capturedContext, ProfileTransitionClaim? deletionClaim,
        Task? editingExit, Task interactionExit, IAudioOperation[] affected, Task[] retiring,
        TaskCompletionSource consumersReady, OverlayRetirementReceipt? hostRetirement)
    {
        // Any failure below reaches the catch, which faults `consumersReady`; the finally still
        // releases the deletion claim.
        try
        {
            if (editingExit is not null) await editingExit.ConfigureAwait(false);
            await interactionExit.ConfigureAwait(false);
            await JoinOwnedAssetTasks(retiring).ConfigureAwait(false);
            // `WhenAll` completes only after every affected operation's `Retirement` finishes, and
            // it faults if any of them faulted, so a failed retirement stops the deletion here.
            await Task.WhenAll(affected.Select(o => o.Retirement)).ConfigureAwait(false);
            // Only an active Profile awaits this join; its strings are turned into
            // `lifecycleError` after the Profile is removed.
            var continuation = active
                ? await ObservePttJoinAsync(false).ConfigureAwait(false)
                : ImmutableArray<string>.Empty;
            // A non-null value from the Overlay retirement is treated as an unconfirmed retirement
            // and aborts the deletion; null, or no receipt at all, lets it continue.
            var host = hostRetirement is null ? null : await hostRetirement.Completion.ConfigureAwait(false);
            if (host is not null)
                throw new InvalidOperationException($"The deleted Profile's Overlay retirement is unconfirmed: {host}");
            lock (gate)
            {
                // This check runs only for an active deletion holding a claim. The claim must
                // still be owned and the restoration context unchanged. Both maps must still hold
                // the exact captured instances, so a replaced document counts as superseded even
                // if its contents are equal.
                if (active && deletionClaim is not null &&
                    (!OwnsProfileTransition(deletionClaim) || capturedContext != restorationContext ||
                     !ReferenceEquals(capturedWorking, profiles.GetValueOrDefault(id)) ||
                     !ReferenceEquals(capturedEffective, effectiveProfiles.GetValueOrDefault(id))))
                    throw new InvalidOperationException(
                        "The captured active Profile deletion context was superseded before retirement.");
                foreach (var operation in affected.Where(o => o.Retirement.IsCompleted))
                    ReleasePlaybackAssets(operation);
                DeleteProfileLocked(id);
                // `TrySetResult` is used because the catch may also try to complete this source;
                // whichever call comes first wins.
                consumersReady.TrySetResult();
                // For an active Profile the error is recomputed, possibly to null, and published
                // before it is thrown. The Profile is then already gone but
                // `FinishProfileDeletion` does not run, and `consumersReady`, already completed,
                // ignores the catch's `TrySetException`.
                if (active) lifecycleError = RetirementError(continuation);
                Publish();
                if (active && lifecycleError is not null) throw new InvalidOperationException(lifecycleError);
            }
            await FinishProfileDeletion(id).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception)
        {
            consumersReady.TrySetException(exception);
            throw;
        }
        finally
        {
            // This runs on success and on failure; `Publish` is called only when releasing the
            // claim reports true.
            lock (gate)
                if (deletionClaim is not null && ReleaseProfileTransition(deletionClaim))
                    Publish();
        }
    }

    /// <summary>Deletes a Profile whose load was still running: its load joins first, then the durable deletion.</summary>
    private async Task<bool> CompleteLoadingProfileDeletionAsync(Guid id, TaskCompletionSource ready)
    {
        try
        {
            Task[] loading;
            // Takes a snapshot under the lock of the load tasks registered for this id; if there
            // are none, `WhenAll` completes at once.
            lock (gate) loading = loadWork.Where(item => item.Value == id).Select(item => item.Key).ToArray();
            await Task.WhenAll(loading).ConfigureAwait(false);
            lock (gate)
            {
                ready.TrySetResult();
                // Signalling `ready` before reading `saves[id]` means that if the lookup throws,
                // the `TrySetException` in the catch has no effect, although the exception still
                // propagates.
                Publish(null, null, null, saves[id].State);
            }
            await FinishProfileDeletion(id).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception)
        {
            ready.TrySetException(exception);
            throw;
        }
    }
}
