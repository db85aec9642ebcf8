/*
 * Decides whether a Profile may be entered for editing and, if so, brings its stored form to the
 * lifecycle's format version (8 or 7). The request first joins every outstanding asset, scoped
 * validation, load and save task for the Profile. It then reads the registered evidence and
 * compares its hash with the durable or catalog observation. Finally it either adopts a document
 * already at the right version or runs a durable migration through the version 8 or version 7
 * store. After each await, a gate section re-checks that the workspace transition is still
 * current. Each outcome is stored in workspaceAccess and returned as a ProfileWorkspaceResult.
 */
using System.Buffers;
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

/// <summary>Single UI-facing owner of selection, savable settings, preview, conversion, and cancellation.</summary>
public sealed partial class ApplicationSession
{
    /// <summary>
    /// Failures come back as results, not exceptions: cancellation becomes Stale, and any other
    /// exception except OutOfMemoryException becomes RecoveryRequired with its message.
    /// </summary>
    private async Task<ProfileWorkspaceResult> RequestProfileEditEntryAsync(Guid id,
        WorkspaceTransition transition)
    {
        try
        {
            transition.Cancellation.Token.ThrowIfCancellationRequested();
            lock (gate)
            {
                // A transition that was superseded while queued is answered Stale before any work
                // is joined.
                if (!WorkspaceRequestCurrent(transition))
                    return Ws(ProfileWorkspaceAccess.Stale,
                        "A newer Interaction intention superseded queued editing entry.");
                var r = ownedRecording;
                // Only an active recording for this same Profile that is still in its Options or
                // Review stage blocks entry; recordings in other stages or for other Profiles do
                // not.
                if (r?.State is { IsActive: true } && r.State.Target.ProfileId == id &&
                    r.State.Stage is RecordingStage.Options or RecordingStage.Review)
                    return Ws(ProfileWorkspaceAccess.NeedsDraftResolution,
                        "Finish or discard the active recording before migrating this Profile.");
                if (preparingProfiles.GetValueOrDefault(id)?.Pending == true) CancelProfilePreparation(id);
            }

            // The awaited snapshot can be overtaken by work admitted while it runs. So after each
            // await the maps are checked again under the gate. The loop exits only when no asset,
            // scoped validation or load task for this id is incomplete and the save queue's join,
            // if a queue exists, has completed. A Profile with no save queue counts as joined.
            while (true)
            {
                Task[] admitted;
                Task save;
                lock (gate)
                {
                    admitted = assetWork.Where(p => p.Value == id).Select(p => p.Key)
                        .Concat(scopedValidationWork.Where(p => p.Value == id).Select(p => p.Key))
                        .Concat(loadWork.Where(p => p.Value == id).Select(p => p.Key)).Distinct()
                        .Where(t => !t.IsCompleted).ToArray();
                    save = saves.GetValueOrDefault(id)?.Join() ?? Task.CompletedTask;
                }
                await Task.WhenAll(admitted.Append(save)).ConfigureAwait(false);
                lock (gate)
                {
                    if (!assetWork.Any(p => p.Value == id && !p.Key.IsCompleted) &&
                        !scopedValidationWork.Any(p => p.Value == id && !p.Key.IsCompleted) &&
                        !loadWork.Any(p => p.Value == id && !p.Key.IsCompleted) &&
                        saves.GetValueOrDefault(id)?.Join().IsCompleted != false) break;
                }
            }

            transition.Cancellation.Token.ThrowIfCancellationRequested();
            lock (gate)
            {
                if (!WorkspaceRequestCurrent(transition))
                    return Ws(ProfileWorkspaceAccess.Stale,
                        "Editing intention changed while admitted work was joining.");
                // Example: with the version 8 lifecycle and a loaded working document of format 7,
                // the versions differ. Entry may then continue only if publication is Accepted,
                // working and effective are the same instance, the save state is Clean and no
                // Profile6 persistence is Uncertain. A Profile with no profiles entry skips this
                // check.
                var admittedWorkingVersion = CompleteProfile(profiles.GetValueOrDefault(id))?.FormatVersion;
                var admittedLifecycleVersion = Profile8LifecycleEnabled ? 8 : 7;
                if (admittedWorkingVersion != admittedLifecycleVersion &&
                    profiles.TryGetValue(id, out var durable) &&
                    (profilePublication.GetValueOrDefault(id)?.Validation != ProfileValidationStatus.Accepted ||
                     !ReferenceEquals(durable, effectiveProfiles.GetValueOrDefault(id)) ||
                     saves[id].State.State is not SaveState.Clean ||
                     profile6Persistence.GetValueOrDefault(id)?.Uncertain is not null))
                    return Ws(ProfileWorkspaceAccess.NeedsDraftResolution,
                        "Working, accepted Effective and physically Durable changes must resolve before edit-entry migration.");
            }

            // The evidence is read outside the gate, so everything it is compared with is read
            // again under the gate afterwards.
            var evidence = await ReadWorkspaceEvidenceAsync(id, transition.Cancellation.Token)
                .ConfigureAwait(false);
            lock (gate)
            {
                if (!WorkspaceRequestCurrent(transition))
                    return Ws(ProfileWorkspaceAccess.Stale,
                        "Editing intention changed before eligibility preflight.");
                // A durable hash kept in Profile6 persistence takes precedence over the catalog
                // hash; when both are null, no hash comparison is made.
                var expected = profile6Persistence.GetValueOrDefault(id)?.DurableSha256
                               ?? transition.Catalog.Sha256;
                if (expected is not null && evidence.Sha256 != expected)
                    return Ws(ProfileWorkspaceAccess.Stale,
                        "Registered bytes changed since the current catalog/durable observation.");
            }

            // Loaded evidence of any version continues. Evidence that did not load continues only
            // when it reports format 6 or 7, which the migration paths below still attempt.
            if (evidence.Status != RestorationProfileStatus.Loaded &&
                evidence.FormatVersion is not (6 or 7))
                return Ws(ProfileWorkspaceAccess.RecoveryRequired,
                    evidence.Detail ?? "The target Profile is not eligible for editing.");
            lock (gate)
            {
                if (!WorkspaceRequestCurrent(transition))
                    return Ws(ProfileWorkspaceAccess.Stale, "Editing preflight was superseded.");
                if (evidence.Status == RestorationProfileStatus.Loaded)
                {
                    var observedVersion = evidence.Profile?.FormatVersion;
                    var expectedVersion = Profile8LifecycleEnabled ? 8 : 7;
                    // Evidence already at the lifecycle version needs no migration. It replaces
                    // the in-memory document only when that document's format version differs.
                    // Otherwise, a retained Durable with no recorded hash must match the evidence
                    // (a 64-character hash and the same content), and that hash is then recorded
                    // as its durable hash.
                    if (observedVersion == expectedVersion)
                    {
                        if (CompleteProfile(profiles.GetValueOrDefault(id))?.FormatVersion !=
                            evidence.Profile.FormatVersion)
                            AdoptCompleteProfileLocked(evidence.Profile!, evidence.Sha256!);
                        else if (profile6Persistence.GetValueOrDefault(id) is { DurableSha256: null } f6 &&
                                 (evidence.Sha256 is not { Length: 64 } ||
                                  !SameCompleteProfile(f6.Durable, evidence.Profile, true)))
                            return Ws(ProfileWorkspaceAccess.Stale,
                                "The registered target differs from the retained Durable Profile.");
                        else if (profile6Persistence.GetValueOrDefault(id) is { DurableSha256: null } f7 &&
                                 evidence.Sha256 is { Length: 64 } sha)
                            f7.DurableSha256 = sha;
                        workspaceAccess[id] = Profile8LifecycleEnabled
                            ? ProfileWorkspaceAccess.EditCapable8
                            : ProfileWorkspaceAccess.EditCapable7;
                        return Ws(workspaceAccess[id], null, null, null) with
                        {
                            Document = CompleteProfile(profiles[id])
                        };
                    }
                }
            }
            // A configured version 8 store takes precedence; the version 7 path below runs only
            // when there is none.
            if (ApplicationStore8 is { } store8)
            {
                // A 64-character hash pins the migration load to those exact bytes; without one,
                // the store is only asked to inspect the migration.
                var migrated8 = evidence.Sha256 is { Length: 64 } to7
                    ? await store8.LoadRegisteredProfile8ForMigrationAsync(id, to7,
                        transition.Cancellation.Token).ConfigureAwait(false)
                    : await store8.InspectRegisteredProfile8MigrationAsync(id,
                        transition.Cancellation.Token).ConfigureAwait(false);
                if (migrated8.Success && migrated8.Document is not null &&
                    migrated8.DurableSha256 is { Length: 64 })
                {
                    lock (gate)
                    {
                        // The migration has already changed durable state. So a closed session or
                        // a deleted Profile reports Stale and returns the migration result without
                        // adopting it.
                        if (closing || deletedProfiles.Contains(id)) return
                            Ws(ProfileWorkspaceAccess.Stale,
                                "Session closed after durable migration; physical result retained.", null, migrated8);
                        AdoptCompleteProfileLocked(migrated8.Document, migrated8.DurableSha256);
                        workspaceAccess[id] = ProfileWorkspaceAccess.EditCapable8;
                        return Ws(ProfileWorkspaceAccess.EditCapable8, null, null, migrated8);
                    }
                }
                SafeProfile6Inspection? safeSummary8 = null;
                // Applies to a format 6 source whose migration failed and gave no version 7
                // summary. A Profile6 safe summary is then read through the same store viewed as a
                // version 7 store, and it is used only if its source hash equals the evidence
                // hash.
                if (migrated8.Safe7 is null && evidence.FormatVersion == 6 &&
                    migrated8.Status is Profile8MigrationStatus.InvalidSource or
                        Profile8MigrationStatus.MigrationFailed)
                {
                    var evidence7 = await ((IProfile7ApplicationStore)store8)
                        .ReadProfile7ApplicationEvidenceAsync(id,
                            transition.Cancellation.Token).ConfigureAwait(false);
                    if (evidence7.Safe6 is { } safe && safe.SourceSha256 == evidence.Sha256)
                        safeSummary8 = safe;
                }
                // Read-only summaries decide first: a version 7 summary gives ReadOnly7 and a
                // matching version 6 summary gives ReadOnly6. Otherwise BlockedNewerVersion maps
                // to Unsupported, StorageError to Retryable and every other status to
                // RecoveryRequired.
                var access8 = migrated8.Safe7 is not null ? ProfileWorkspaceAccess.ReadOnly7 :
                    safeSummary8 is not null ? ProfileWorkspaceAccess.ReadOnly6 :
                    migrated8.Status == Profile8MigrationStatus.BlockedNewerVersion
                        ? ProfileWorkspaceAccess.Unsupported :
                    migrated8.Status is Profile8MigrationStatus.StorageError
                        ? ProfileWorkspaceAccess.Retryable : ProfileWorkspaceAccess.RecoveryRequired;
                lock (gate)
                    workspaceAccess[id] = access8;
                return Ws(access8, null, null, migrated8) with { ReadOnly = safeSummary8 };
            }
            var store = ApplicationStore7;
            var migrated = evidence.Sha256 is { Length: 64 } to
                ? await store.LoadRegisteredProfile7ForMigrationAsync(id, to,
                    transition.Cancellation.Token).ConfigureAwait(false)
                : await store.InspectRegisteredProfile7MigrationAsync(id,
                    transition.Cancellation.Token).ConfigureAwait(false);
            if (migrated.Success && migrated.Document is not null &&
                migrated.DurableSha256 is { Length: 64 } durableSha)
            {
                lock (gate)
                {
                    if (closing || deletedProfiles.Contains(id)) return
                        Ws(ProfileWorkspaceAccess.Stale,
                            "Session closed after durable migration; physical result retained.", migrated);
                    AdoptCompleteProfileLocked(migrated.Document, durableSha);
                    workspaceAccess[id] = ProfileWorkspaceAccess.EditCapable7;
                    return Ws(ProfileWorkspaceAccess.EditCapable7, null, migrated);
                }
            }
            // The same mapping for the version 7 store: a Profile6 safe summary gives ReadOnly6,
            // Unsupported stays Unsupported, Unavailable is Retryable and anything else is
            // RecoveryRequired.
            var access = migrated.Safe6 is not null ? ProfileWorkspaceAccess.ReadOnly6 :
                migrated.Status == Profile7MigrationStatus.Unsupported
                    ? ProfileWorkspaceAccess.Unsupported :
                migrated.Status is Profile7MigrationStatus.Unavailable
                    ? ProfileWorkspaceAccess.Retryable : ProfileWorkspaceAccess.RecoveryRequired;
            lock (gate)
                workspaceAccess[id] = access;
            return Ws(access, null, migrated, null);
        }
        catch (OperationCanceledException)
        {
            return Ws(ProfileWorkspaceAccess.Stale,
                "Editing transition cancelled; retry inspects current registered evidence.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return Ws(ProfileWorkspaceAccess.RecoveryRequired, ex.Message);
        }

        // Builds every result for this id. A version 8 migration document is preferred over a
        // version 7 one, and the detail falls back from the explicit text to the version 8 and
        // then the version 7 migration detail.
        ProfileWorkspaceResult Ws(ProfileWorkspaceAccess access, string? detail = null,
            Profile7MigrationResult? migration = null, Profile8MigrationResult? migration8 = null)
            => new(access, id, Guid.Empty, null,
                migration8?.Document is { } document8 ? new CompleteApplicationProfile(document8)
                : migration?.Document is { } document7 ? new CompleteApplicationProfile(document7) : null,
                migration?.Safe6, migration, detail ?? migration8?.Detail ?? migration?.Detail)
            { ReadOnly7 = migration8?.Safe7, Migration8 = migration8 };
    }
}
