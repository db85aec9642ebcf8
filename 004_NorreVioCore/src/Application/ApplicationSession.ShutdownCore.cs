/*
 * Shuts the session down and gathers every cleanup diagnostic into one `ShutdownResult`. First it
 * awaits the owned work. Then, even if that fails, it joins saves, drains asset work, persists
 * exit state, releases asset holds, and cancels the session lifetime. Next, under `gate`, it
 * collects retirement failures from playback, monitoring, output, PTT, preview and assets, and
 * completes subscriber channels. `ValidateImportCandidateAsync` builds the blocking and warning
 * diagnostics for an import candidate from configuration, asset and audio checks.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>Releases the single process-lifetime audio session after owned jobs finish.</summary>
    private async Task<ShutdownResult> ShutdownCoreAsync(Task[] work)
    {
        var errors = ImmutableArray.CreateBuilder<string>();
        try
        {
            try
            {
                // `Task.WhenAll` rethrows only the first failure, so the catch block inspects each
                // task to collect all of them.
                await Task.WhenAll(work).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // `Flatten` unwraps nested `AggregateException`s, so each leaf message is recorded
                // separately.
                foreach (var task in work.Where(t => t.IsFaulted))
                {
                    errors.AddRange(task.Exception!.Flatten().InnerExceptions.Select(e => e.Message));
                }

                // Cancelled tasks carry no exception, so one generic message stands in for all of
                // them.
                if (work.Any(t => t.IsCanceled))
                {
                    errors.Add("Owned asynchronous work was cancelled.");
                }
            }
        }
        finally
        {
            Task[] saveJoins;
            // The save joins are snapshotted under `gate`, but awaited after the lock is released,
            // because C# cannot await inside a `lock`.
            lock (gate)
            {
                saveJoins = saves.Values.Select(s => s.Join()).Append(settingsSave.Join()).ToArray();
            }

            // Pending saves finish before asset work is drained and exit state is persisted, so
            // later steps see their outcome.
            await Task.WhenAll(saveJoins).ConfigureAwait(false);
            await DrainAssetWorkAsync().ConfigureAwait(false);
            try
            {
                var persistenceError = await PersistExitOperatingStateAsync().ConfigureAwait(false);
                if (persistenceError is not null)
                {
                    errors.Add(persistenceError);
                }
            }
            catch (Exception failure) when (failure is not OutOfMemoryException)
            {
                errors.Add("Operating state persistence: " + failure.Message);
            }

            IDisposable[] holds;
            lock (gate)
            {
                // The holds are copied and the map cleared under `gate`; the holds themselves are
                // released outside the lock.
                holds = profileAssetHolds.Values.SelectMany(p => p.Values).ToArray();
                profileAssetHolds.Clear();
                ReleaseProfilePersistenceHolds(null);
                ReleaseApplicationCoverHolds(null);
            }

            ReleaseAssets(holds);
            var shutdownAssets = ManagedAssets;
            if (shutdownAssets is not null)
            {
                await shutdownAssets.JoinAssetWorkAsync().ConfigureAwait(false);
            }

            // The lifetime token is cancelled only after all save and asset work has been joined;
            // `observe` is then awaited so it ends before diagnostics are read.
            await lifetime.CancelAsync().ConfigureAwait(false);
            await observe.ConfigureAwait(false);
        }

        if (sampleListeningCleanupError is { } sampleError)
        {
            errors.Add(sampleError);
        }

        // Only successfully completed playback tasks expose a `Result`; faulted ones were already
        // reported above.
        errors.AddRange(work.OfType<Task<PlaybackResult>>()
            .Where(t => t.IsCompletedSuccessfully && t.Result.CleanupError != null)
            .Select(t => t.Result.CleanupError!));
        // This set marks which messages count as output-retirement errors, so they can be picked
        // out of `errors` later.
        var outputErrors = work.OfType<Task<PlaybackResult>>()
            .Where(t => t.IsCompletedSuccessfully && IsOutputOnlyCleanup(t.Result))
            .Select(t => t.Result.CleanupError!)
            .ToHashSet();
        await RecheckRetainedOutputsAsync().ConfigureAwait(false);
        errors.AddRange(work.OfType<Task<RecordingResult>>()
            .Where(t => t.IsCompletedSuccessfully && t.Result.TechnicalFailure != null)
            .Select(t => $"Recording {t.Result.State.OperationId}: {t.Result.TechnicalFailure}"));
        errors.AddRange(await ObservePttJoinAsync(true).ConfigureAwait(false));

        lock (gate)
        {
            if (previewRetirementError is { } previewError)
            {
                errors.Add("Local Preview retirement: " + previewError);
            }

            foreach (var e in monitoringOperations)
            {
                // The retirement outcome is preferred, then the completion outcome; an entry with
                // neither, or one that is not `Retired`, is reported.
                var terminal = e.Retirement.IsCompletedSuccessfully
                    ? e.Retirement.Result
                    : e.Completion.IsCompletedSuccessfully
                        ? e.Completion.Result
                        : null;
                if (terminal is null || !terminal.Retired)
                {
                    errors.Add($"Local Monitoring {e.State.PlaybackId}: {e.State.Detail ?? "Actual local retirement remains pending."}");
                }
            }

            var output = OutputRetirementLocked();
            if (output is not null)
            {
                outputErrors.Add(output.Detail);
                // The detail is always tagged as an output error but added to `errors` only once.
                if (!errors.Contains(output.Detail))
                {
                    errors.Add(output.Detail);
                }
            }

            var pttError = CurrentPttFailure();
            if (pttError != null && !errors.Contains(pttError))
            {
                errors.Add(pttError);
            }

            errors.AddRange(playbackRetirementFailures.Values);
            errors.AddRange(contextRetirementFailures.Values);

            if (retiredOverlayHostDiagnostic is not null)
            {
                errors.Add(retiredOverlayHostDiagnostic);
            }

            if (operations.Any(operation => !operation.Retirement.IsCompleted))
            {
                errors.Add("Actual playback retirement remains pending; owned operation references are retained.");
            }

            errors.AddRange(assetErrors);
            if (ManagedAssets is { } errorProvider)
            {
                errors.AddRange(errorProvider.CleanupDiagnostics);
            }

            var durable = saves.Values.Select(s => s.State).Append(settingsSave.State).ToImmutableArray();
            foreach (var e in subscriptions)
            {
                e.Channel.Writer.TryComplete();
            }

            subscriptions.Clear();
            // Success requires both no diagnostics and every durable save in `Clean` or `Deleted`
            // state; `OutputRetirementErrors` keeps the order of `errors`, without duplicates.
            return new ShutdownResult(
                errors.Count == 0 && durable.All(d => d.State is SaveState.Clean or SaveState.Deleted),
                durable,
                errors.ToImmutable())
            {
                OutputRetirementErrors = errors.Where(outputErrors.Contains).Distinct().ToImmutableArray(),
                PttRetirementError = pttError,
            };
        }
    }

    private async Task<ImmutableArray<ImportDiagnostic>> ValidateImportCandidateAsync(
        ImportCandidate candidate,
        ApplicationSettings currentSettings,
        CancellationToken cancellation,
        Action<EffectiveAudioValidation> observe)
    {
        var profile = candidate.Profile;
        // When a `Profile8` is present, the tactical key bindings are recomputed from the profile
        // before configuration diagnostics are produced.
        var configuredProfile = candidate.Profile8 is null
            ? profile
            : profile with { TacticalKeys = OverlayKeyBindings.Tactical(profile) };
        var diagnostics = ImportConfigurationDiagnostics(configuredProfile, currentSettings, candidate.Appearance).ToBuilder();
        if (candidate.Profile8 is { } profile8
            && Profile8ImportConfigurationDiagnostic(profile8) is { } profile8Diagnostic)
        {
            diagnostics.Add(profile8Diagnostic);
        }

        // Only warning-severity diagnostics from the candidate itself are carried forward.
        diagnostics.AddRange(candidate.Diagnostics.Where(d => d.Severity == ImportSeverity.Warning));
        var sourceValidation = await Portability.ValidateImportAssetsAsync(candidate, cancellation).ConfigureAwait(false);
        foreach (var issue in LocateCopyIssues(profile, sourceValidation.Diagnostics))
        {
            // `AssetMissing` copy issues keep that code; every other copy issue becomes
            // `AssetInvalid`, and all of them block the import.
            diagnostics.Add(new ImportDiagnostic(
                issue.Code == ProfileCopyIssue.AssetMissing ? ImportIssue.AssetMissing : ImportIssue.AssetInvalid,
                issue.Detail,
                ImportSeverity.Blocking,
                issue.Location,
                issue.SlotId,
                issue.VariantId,
                issue.Asset?.AssetId));
        }

        diagnostics.AddRange(await ValidatePortabilityAudioAsync(profile, audio, cancellation, observe).ConfigureAwait(false));
        // Duplicates, as judged by `ImportDiagnostic` equality, are removed because several
        // sources can report the same issue.
        return diagnostics.Distinct().ToImmutableArray();
    }
}
