/*
 * Handles answers that arrive after a delay and may no longer match the current selection.
 * Recording availability runs only while `recordingObservation` still points at the selected
 * input. A waveform read is kept only if `waveformKey` still equals its request. A list selection
 * is restored only if `selectionGeneration` has not moved on since the reorder. Each path compares
 * shared view state against a key it captured earlier and drops the result when they differ.
 */
using System.Collections.Immutable;
using System.Windows.Controls;
using System.Windows.Threading;
using NorreVio.Core.Domain;

namespace NorreVio.Desktop.Studio;

public partial class ProfileWorkspaceView
{
    /// <summary>Checks whether the selected Slot can record now; the observation key decides whether the answer still applies.</summary>
    private Task ResolveRecordingAvailabilityAsync(NorreVio.Core.Application.WorkspaceAuthoringContext context, EndpointIdentity input) =>
        recordingObservation is { } key && key.Session == input
            ? new RecordingInspection { view = this, context = context, key = key }.RunAsync()
            : Task.CompletedTask;

    /// <summary>Reads the selected Variant's waveform; a newer selection or a cancellation drops the answer.</summary>
    private async Task LoadWaveform((SlotTarget Slot, Guid Variant, AssetReference Asset, long? Revision) request,
        CancellationToken cancellation)
    {
        // Apart from a cancelled read and a stale request, both the success path and the failure
        // path fall through to projection and recheck.
        try
        {
            var data = await model.InspectWaveformAsync(request.Slot, request.Variant, request.Asset, cancellation);
            // Tuple equality compares all four parts. A new Revision for the same Slot, Variant
            // and Asset therefore also makes this result stale.
            if (cancellation.IsCancellationRequested || waveformKey != request) return;
            waveformData = data;
            // A result that reports an error is still stored as `waveformData`, and the request is
            // also marked as failed.
            if (data.Error is not null) waveformFailedKey = request;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Only cancellation through this token is swallowed silently. Any other
            // `OperationCanceledException` reaches the general catch below.
            return;
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            // A failure for a request that is no longer current changes nothing.
            // `OutOfMemoryException` is not caught here and propagates.
            if (waveformKey != request) return;
            waveformFailedKey = request;
        }
        ProjectWaveform();
        RefreshSourceRecheck();
    }

    /// <summary>Selects the moved items again once the list shows the revision that moved them.</summary>
    private void RestoreSelectionAfter(ListBox list, ImmutableArray<Guid> moved, long revision, long generation) =>
        Dispatcher.InvokeAsync(() =>
        {
            // The list may not yet show the moved items. Example: with `revision` 7 and
            // `displayed.Revision` 6, nothing is selected on this pass.
            if (reorderDisposed || generation != selectionGeneration || displayed is null || displayed.Revision < revision) return;
            var saved = rebinding;
            // While `rebinding` is set, the selection handlers return early, so this restore is
            // not taken as a user selection. Restoring the saved value keeps any outer rebinding
            // state.
            rebinding = true;
            try
            {
                list.SelectedItems.Clear();
                foreach (var item in list.Items)
                    if (StudioCollectionReorder.Id(item) is { } id && moved.Contains(id)) list.SelectedItems.Add(item);
            }
            finally { rebinding = saved; }
            (list.ItemContainerGenerator.ContainerFromItem(list.SelectedItem) as ListBoxItem)?.Focus();
        }, DispatcherPriority.Loaded);
}
