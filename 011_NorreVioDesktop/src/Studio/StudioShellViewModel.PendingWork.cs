/*
 * Shutdown and background-completion work for the studio view model. AwaitPendingWorkAsync awaits
 * each outstanding task and disposal in a fixed order and adds failures to the caller's error list
 * instead of throwing. ConvertProfileAudioAsync logs the outcome of a profile's audio conversion,
 * then updates the per-profile convertingAudio count on the dispatcher. ApplySeed installs the
 * first projection and completes the seeded signal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using NorreVio.Audio;
using NorreVio.Core;
using NorreVio.Core.Application;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Cover.Windows;
using NorreVio.Input;
using NorreVio.Localization;
using NorreVio.MicrophoneIntegration;
using NorreVio.Reporting.Client;

namespace NorreVio.Desktop.Studio;

public sealed partial class StudioShellViewModel : INotifyPropertyChanged, IAsyncDisposable
{
    private async Task AwaitPendingWorkAsync(List<Exception> errors)
    {
        // Wraps each await so that one failing task is recorded and the later awaits still run;
        // OutOfMemoryException is not caught.
        async Task AwaitPending(Func<Task> action)
        {
            try { await action(); }
            catch (Exception exception) when (exception is not OutOfMemoryException) { errors.Add(exception); }
        }

        // Microphones are disposed before any other pending work is awaited.
        await AwaitPending(() => Microphones.DisposeAsync().AsTask());
        await AwaitPending(() => deviceObservation);
        // ToArray snapshots the current tasks, so tasks added after this point are not awaited.
        await AwaitPending(() => Task.WhenAll(settingsWork.ToArray()));
        await AwaitPending(() => Task.WhenAll(portabilityWork.ToArray()));
        await AwaitPending(() => reader);
        await AwaitPending(() => catalogHydration);
        await AwaitPending(() => reportingDiscovery);
        await AwaitPending(() => reportingUnread);
        await AwaitPending(async () =>
        {
            // Cancellation of cover work is swallowed here, so it never reaches the error list;
            // other cover failures still do.
            try { await Task.WhenAll(coverWork.ToArray()); }
            catch (OperationCanceledException)
            {
            }
        });
    }

    private async Task ConvertProfileAudioAsync(Guid profileId)
    {
        var log = new ProductStartupLog();
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // The result is logged with elapsed seconds; any failure is logged instead of thrown.
            var result = await session.ConvertProfileAudioAsync(profileId, 64, lifetime.Token).ConfigureAwait(false);
            log.Write("ManagedAudioConversion", new
            {
                ProfileId = profileId, result.Converted, result.RemainingWav, result.Failed, result.Stopped,
                result.Detail, Seconds = stopwatch.Elapsed.TotalSeconds
            });
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            log.Write("ManagedAudioConversionFailure", new { ProfileId = profileId, Exception = exception.ToString() });
        }
        finally
        {
            // Posted to the dispatcher without awaiting it, so the count update runs on the
            // dispatcher thread after conversion ends.
            _ = dispatcher.InvokeAsync(async () =>
            {
                // Polls every 50 ms for at most 30 seconds while the profile's revision is
                // settling, stopping early on dispose.
                var settling = Stopwatch.StartNew();
                while (!disposed && settling.Elapsed < TimeSpan.FromSeconds(30) && RevisionSettling(profileId)) await Task.Delay(50);
                if (convertingAudio.TryGetValue(profileId, out var remaining))
                {
                    // A count of 1 or less drops the entry; for example, 3 becomes 2.
                    if (remaining <= 1) convertingAudio.Remove(profileId);
                    else convertingAudio[profileId] = remaining - 1;
                }
                if (!disposed) Notify(null);
            });
        }
    }

    private void HandleCurrentFailure(Exception ex)
    {
        ReportStudioMessage(
            IssueCopy.Text("Studio.Notice.CurrentStateFailed", "Studio could not receive current application state. Review Issues before continuing.", System.Array.Empty<object>()),
            ex.ToString(),
            true);
        Notify(null);
    }

    private void ApplySeed(DesktopProjection captured, Dictionary<Guid, ProfileApplicationState> complete)
    {
        // A seed arriving after disposal is ignored, and seeded stays incomplete.
        if (disposed) return;
        // The language preference and projection are applied before the catalog, selection and
        // workspace refreshes.
        Localization.LocalizationService.Current.ApplyPreference(session.Settings.LanguagePreference);
        Projection = captured;
        RefreshCatalog(complete);
        SynchronizeInteractionSelection(complete);
        RefreshWorkspace(complete);
        ObserveRetirementDiagnostics();
        Notify(null);
        // Completed last, so code awaiting the seed sees the refreshed state.
        seeded.TrySetResult();
    }
}
