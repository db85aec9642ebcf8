/*
 * Opens an application session and then keeps it fed with audio reports. Opening reads Settings
 * first, then discovers the Profile catalogue. A cancellation or storage failure in either step
 * returns a result with no session. Otherwise the code builds the session, seeds its state under
 * `gate`, loads every readable Profile at the same time, and publishes the first snapshot. After
 * that, the audio observer applies health results or gameplay events under the same `gate`.
 * Disposal only awaits shutdown.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>Loads Settings and the Profile catalogue through the stores and builds the one session over them.</summary>
    private static async Task<SessionOpenResult> OpenCoreAsync(IAudioService audio, IProfileStore profiles,
        IApplicationSettingsStore settings, IPttOutput? ptt, CancellationToken cancellation,
        IAudioRecordingService? recording, bool successorLifecycle = false, bool profile7Lifecycle = false,
        bool profile8Lifecycle = false, bool discoverImportCandidates = false, TimeProvider? timeProvider = null,
        Func<Guid, CancellationToken, Task<ProfileMigrationResult>>? migrateProfile6 = null)
    {
        DocumentLoad<ApplicationSettings> loaded;
        ProfileCatalog catalog;
        try
        {
            loaded = await settings.LoadAsync(cancellation).ConfigureAwait(false);
            // A null document is accepted only for Missing or AbsentSafeDefaults, and the session
            // then falls back to `ApplicationSettings.Empty`. Any other null status returns before
            // the Profile store is touched.
            if (loaded.Document is null && loaded.Status is not (LoadStatus.Missing or LoadStatus.AbsentSafeDefaults))
                return new(null, loaded.Status, [], loaded.Detail ?? "Settings are unreadable.");
            catalog = await profiles.DiscoverAsync(cancellation).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // This catch applies only when the caller's own token fired. A cancellation from any
            // other source goes to the general catch and is reported as StorageFailure.
            return new(null, LoadStatus.Cancelled, [], "Opening was cancelled.");
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Any exception from either store except OutOfMemoryException becomes StorageFailure,
            // with the exception message as its detail.
            return new(null, LoadStatus.StorageFailure, [], error.Message);
        }

        var session = new ApplicationSession(audio, profiles, settings, ptt, recording, successorLifecycle, timeProvider);
        // These fields are set before any Profile load starts, so the loads see the lifecycle
        // flags and the settings.
        lock (session.gate)
        {
            session.Profile7LifecycleEnabled = profile7Lifecycle;
            session.Profile8LifecycleEnabled = profile8Lifecycle;
            session.successorFirstContact = migrateProfile6;
            session.settings = loaded.Document ?? ApplicationSettings.Empty;
            // Hands the revision on to `settingsSave`. When nothing was loaded, this is the
            // revision of `Empty`.
            session.settingsSave.Loaded(session.settings.Revision);
            // Completeness starts from the discovery error. The later load step can only lower it.
            session.catalogComplete = catalog.Error is null;
        }

        // Entries without a ProfileId are skipped, and `Distinct` loads each id once. For example,
        // entries A, A, null, B give [A, B].
        var readable = catalog.Entries.Where(e => e.ProfileId is not null).Select(e => e.ProfileId!.Value).Distinct().ToArray();
        // The loads run at the same time and outside the lock. Each one yields a bool.
        var opened = await Task.WhenAll(readable.Select(id => session.EnsureLoadedAsync(id, cancellation)))
            .ConfigureAwait(false);
        lock (session.gate)
        {
            // A single failed load marks the catalogue incomplete.
            if (opened.Contains(false)) session.catalogComplete = false;
            session.Publish(null, session.settings);
        }
        if (discoverImportCandidates && session.Portability is not null)
            lock (session.gate) session.TrackValidation(session.LoadImportCandidatesAsync(session.lifetime.Token));
        session.ScheduleAutomaticPortabilityRecovery();
        // The caller gets the raw catalogue entries and error together with the session, so
        // unreadable entries stay visible even when opening succeeds.
        return new(session, loaded.Status, catalog.Entries, catalog.Error);
    }

    /// <summary>Applies what the audio service reports about playbacks and assets until the session ends.</summary>
    private async Task ObserveAudioAsync()
    {
        try
        {
            // The stream ends when the lifetime token is cancelled. That cancellation is absorbed
            // quietly below.
            await foreach (var item in audio.ObserveAsync(lifetime.Token).ConfigureAwait(false))
            {
                lock (gate)
                {
                    // Health items are applied and skip the publish step.
                    if (item.Health is { } result)
                    {
                        ApplyHealth(result);
                        continue;
                    }
                    ObserveGameplayEvent(item);
                    if (!closing) Publish();
                }
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Any other failure stops observation for good and is surfaced through
            // `lifecycleError`. It is published unless the session is closing.
            lock (gate)
            {
                lifecycleError = "Audio observation ended: " + error.Message;
                if (!closing) Publish();
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await ShutdownAsync().ConfigureAwait(false);
    }
}
