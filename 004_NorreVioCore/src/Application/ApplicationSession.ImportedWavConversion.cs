/*
 * Converts a Profile's managed WAV assets to compressed managed audio in repeated batches, and
 * returns the counts of converted, remaining and kept WAVs. Each pass snapshots the candidates
 * under `gate`, prepares copies outside the lock, and then publishes them under `gate` when
 * authoring is not busy. Every step first checks that the Profile context generation has not
 * changed. Copies that are not published are retired in `finally`. A per-Profile entry in
 * `conversionsRunning` allows only one conversion per Profile at a time.
 */
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    public async Task<ManagedAudioConversionResult> ConvertImportedWavsAsync(
        Guid profileId,
        CancellationToken cancellation = default,
        int batchSize = 256)
    {
        if (audio is not IManagedAudioCompressor compressor || !compressor.CompressionEnabled)
            return new(0, 0, 0, true,
                "Managed audio compression is not available in this composition.");
        if (ManagedAssets is not { } assets)
            return new(0, 0, 0, true,
                "Managed audio compression is not available in this composition.");

        // The entry is added only when no conversion for this Profile is running. The outer
        // `finally` removes it on every exit path after this point.
        lock (gate) if (!conversionsRunning.Add(profileId))
            return new(0, 0, 0, true, "A conversion is already running for this Profile.");
        try
        {
            var converted = 0;
            var kept = 0;
            while (true)
            {
                if (cancellation.IsCancellationRequested)
                    return new(converted, CountWav(profileId), kept, true, "Audio conversion cancelled.");
                long generation;
                VariantDocument[] batch;
                lock (gate)
                {
                    if (closing || !ConversionAllowed(profileId))
                        return new(converted, CountWav(profileId), kept, true,
                            "The Profile is not open for editing outside Gameplay.");
                    generation = ProfileContextGeneration(profileId);
                    // `DistinctBy(v => v.Asset)` converts an asset shared by several Variants only
                    // once. Publication later remaps every Variant that references it.
                    var candidates = SlotOwnership.EnumerateSlots(profiles[profileId])
                        .SelectMany(s => s.Item2.Variants)
                        .Where(v => IsConvertibleWav(v, profileId))
                        .DistinctBy(v => v.Asset)
                        .ToArray();
                    // Returning here with `false` signals a finished run with no partial result.
                    if (candidates.Length == 0)
                        return new(converted, CountWav(profileId), kept, false, null);
                    // Each pass takes at most `batchSize` candidates. For example, with 600
                    // candidates and the default 256, the first pass prepares 256 and the loop
                    // then re-enumerates.
                    batch = candidates.Take(batchSize).ToArray();
                }

                var prepared = new List<ConversionCandidate>();
                var epochChanged = false;
                foreach (var variant in batch)
                {
                    lock (gate)
                    {
                        // Checked before each preparation, so a context change abandons the rest
                        // of the batch instead of preparing stale copies.
                        if (closing || generation != ProfileContextGeneration(profileId)
                            || !ConversionAllowed(profileId))
                        {
                            epochChanged = true; break;
                        }
                    }
                    if (cancellation.IsCancellationRequested) { epochChanged = true; break; }
                    var item = await PrepareConversion(
                        compressor, assets, profileId, variant, cancellation).ConfigureAwait(false);
                    // A prepared copy is queued for publication. A failure that is not a
                    // cancellation keeps the WAV, counts it, and records the old asset id in
                    // `conversionFailures` with a diagnostic. A cancelled item is neither kept nor
                    // queued.
                    if (item.Copied is not null) prepared.Add(item);
                    else if (!item.Cancelled)
                    {
                        kept++;
                        lock (gate) conversionFailures.Add((profileId, item.Old.AssetId!.Value));
                        RecordAssetDiagnostic(
                            $"Audio conversion kept WAV for {item.Old.Path}: {item.Detail}");
                    }
                }

                var outputs = new HashSet<ConversionCandidate>();
                try
                {
                    while (!epochChanged && prepared.Count > 0)
                    {
                        lock (gate)
                        {
                            if (closing || generation != ProfileContextGeneration(profileId)
                                || !ConversionAllowed(profileId))
                            {
                                epochChanged = true; break;
                            }
                            // While authoring is busy, the loop polls every 250 ms until
                            // publication is possible, the context changes or cancellation occurs.
                            if (!AuthoringBusy(profileId))
                            {
                                var current = profiles[profileId];
                                // Only copies whose old asset is still referenced by the current
                                // Profile are published. Copies of assets removed during
                                // preparation stay out of `outputs` and are retired.
                                var references = SlotOwnership.EnumerateSlots(current)
                                    .SelectMany(s => s.Item2.Variants)
                                    .Select(v => v.Asset).ToHashSet();
                                foreach (var item in prepared)
                                    if (references.Contains(item.Old)) outputs.Add(item);
                                var map = outputs.ToDictionary(r => r.Old, r => r.Copied!);
                                var next = MapVariants(current,
                                    v => map.TryGetValue(v.Asset, out var copied)
                                        ? v with { Asset = copied } : v);
                                // The commit happens only when remapping changed the Profile, and
                                // it is admitted against the generation captured for this batch.
                                if (next != current)
                                    CommitCore(next, null, null, admittedGeneration: generation);
                                // `converted` counts distinct assets, not the Variants that were
                                // remapped.
                                converted += outputs.Count;
                                break;
                            }
                        }
                        if (cancellation.IsCancellationRequested) { epochChanged = true; break; }
                        try
                        {
                            await System.Threading.Tasks.Task.Delay(
                                    250, cancellation).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) { epochChanged = true; break; }
                    }
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // Clearing `outputs` makes the `finally` block retire every prepared copy,
                    // because none of them was published.
                    outputs.Clear();
                    epochChanged = true;
                    RecordAssetDiagnostic($"Audio conversion batch was not published: {ex.Message}");
                }
                finally
                {
                    foreach (var item in prepared)
                    {
                        // Every hold is disposed, whether or not its copy was published.
                        item.Hold?.Dispose();
                        if (!outputs.Contains(item))
                            await RetireConverted(assets, profileId, item).ConfigureAwait(false);
                    }
                }
                // A normal pass loops back for the next batch. An abandoned pass returns a partial
                // result whose message depends on whether cancellation was requested.
                if (epochChanged)
                    return new(converted, CountWav(profileId), kept, true,
                        cancellation.IsCancellationRequested
                            ? "Audio conversion cancelled."
                            : "The Profile context changed; the batch was abandoned.");
            }
        }
        finally { lock (gate) conversionsRunning.Remove(profileId); }
    }
}
