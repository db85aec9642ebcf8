/*
 * Validates one audio asset for a profile variant and returns the outcome as an AssetHealth. When
 * there is an evidence store and a decoder that can hash content, a stored summary for that hash
 * replaces decoding; otherwise the asset is decoded and the summary is written back. An
 * AssetException becomes a Fail health instead of propagating. Under the shared gate, the result
 * is stored as current health only if the variant still points at the same asset, id and
 * validation sequence; otherwise it goes only to the caller, or into authoring health for an
 * unassigned managed reference.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Linq.Expressions;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NAudio.CoreAudioApi;
using NVorbis;
using Concentus;

namespace NorreVio.Audio;

public sealed partial class AudioService : IAudioService, IAudioPreview, IAudioSampleListening, IManagedAudioCompressor, IAudioSourceImporter, IAudioWaveform
{
    public async Task<AssetHealth> ValidateAssetAsync(
        AssetValidationRequest request,
        CancellationToken cancellation)
    {
        var (owner, variant, asset, id, sequence) = request;
        PreparedPcm? prepared = null;
        AssetHealth health;
        try
        {
            // Hashing is attempted only when there is an evidence store to look the hash up in;
            // without one, path stays null and every call decodes.
            var identity = Evidence is null ? null : decoder as IAssetContentIdentity;
            string? path = identity?.ContentSha256(asset, cancellation);
            cancellation.ThrowIfCancellationRequested();
            var cached = path is null ? null : Evidence!.ReadSource(path);
            if (cached is not null)
                health = new(owner, variant, asset, HealthStatus.Good, null, null, id, new(cached.OriginalFrames, cached.OriginalSampleRate), sequence, cached.PreparedFrames, cached.PcmSha256);
            else
            {
                prepared = await decoder.DecodeAsync(asset, cancellation).ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                health = new(owner, variant, asset, HealthStatus.Good, null, null, id, prepared.OriginalDuration, sequence, prepared.Frames, PcmProcessor.SourceIdentity(prepared));
                // The hash is computed again after decoding, and evidence is written only if it is
                // unchanged, so content replaced during the decode is not recorded under the old
                // decode's summary.
                if (path is not null && path == identity!.ContentSha256(asset, cancellation))
                    Evidence!.WriteSource(path, new(prepared.OriginalDuration.Frames, prepared.OriginalDuration.SampleRate, prepared.Frames, health.SourceSha256!));
            }
        }
        catch (AssetException error) { health = new(owner, variant, asset, HealthStatus.Fail, error.Reason, error.Message, id, error.OriginalDuration, sequence, null, null); }
        finally { prepared = null; }

        lock (gate)
        {
            // Checked again under the gate so a cancelled validation never writes shared health.
            cancellation.ThrowIfCancellationRequested();
            var current = currentAssets.GetValueOrDefault((owner, variant));
            // A result for an asset the variant no longer points at, or from an older validation
            // sequence, is stale and is not stored as current health; with membership id
            // Guid.Empty and a valid managed reference, a Good result is kept as authoring health
            // instead.
            if (current is not null && current.Asset == asset && current.Id == id && current.ValidationSequence == sequence)
            {
                this.health[(owner, variant, asset)] = health;
                current.Failed = health.Status == HealthStatus.Fail;
                current.AutomaticRecoveryFailed = false;
            }
            else if (id == Guid.Empty && asset.IsValidManagedReference(owner) && health.Status == HealthStatus.Good)
                authoringHealth[(owner, variant, asset)] = health;
        }
        return health;
    }
}
