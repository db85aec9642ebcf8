/*
 * Turns one variant's managed asset into a compressed managed copy whose revision follows the old
 * one, reporting success, failure or cancellation as a conversion candidate instead of throwing.
 */
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>Compresses one managed WAV Variant into a new managed asset and holds it until the batch commits.</summary>
    private async Task<ConversionCandidate> PrepareConversion(IManagedAudioCompressor compressor,
        IProfileAssetStore assets, Guid profileId, VariantDocument variant, CancellationToken cancellation)
    {
        var old = variant.Asset;
        IPreparedAudioSource? prepared = null;
        try
        {
            // The source stream is closed before copying, since only the compressed output is
            // needed afterwards.
            using (var wave = assets.OpenRead(old))
                prepared = await compressor.CompressManagedAsync(wave, cancellation).ConfigureAwait(false);
            var copy = await assets.CopyAsync(profileId, prepared.Path, prepared.Format, cancellation)
                .ConfigureAwait(false);
            // Failed candidates carry a null asset and no hold, so callers must check the outcome
            // before using the asset.
            if (copy.Outcome != CommitOutcome.Committed || copy.Asset is null)
                return new(old, variant.Id, null!, null, copy.Detail ?? $"Audio conversion copy was {copy.Outcome}.");
            var copied = copy.Asset with { Revision = NextRevision(old.Revision, $"Asset {profileId}/{variant.Id}") };
            var hold = assets.Retain(copied);
            // A cancellation that arrives after the hold is taken hands the copy and its hold to
            // retirement instead of returning them.
            if (cancellation.IsCancellationRequested)
                return await RetireConversionCandidateAsync(assets, profileId, variant, old, copied, hold,
                    "Audio conversion cancelled.", cancelled: true).ConfigureAwait(false);
            return new(old, variant.Id, copied, hold, "Converted to compressed managed audio.");
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return new(old, variant.Id, null!, null, "Audio conversion cancelled.", Cancelled: true);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return new(old, variant.Id, null!, null, "Audio conversion failed: " + exception.Message);
        }
        finally
        {
            // The temporary compressed source is disposed on every path, success included.
            prepared?.Dispose();
        }
    }
}
