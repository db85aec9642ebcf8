/*
 * Adds to the partial audio service a private record that bundles one measured result: asset
 * health, profile processing, an optional frame count, optional error text, a trim and a processed
 * flag.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks.Sources;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Audio;

public sealed partial class AudioService:
    IAudioSourceImporter,
    IAudioService,
    IAudioPreview,
    IAudioSampleListening,
    IManagedAudioCompressor,
    IAudioWaveform
{
    private sealed partial class Operation: IAudioOperation
    {
    }

    /// <summary>
    /// Processed defaults to true, so callers pass it only to mark a result as not processed;
    /// Frames and Error may be null.
    /// </summary>
    private sealed record MeasuredEffective(
        AssetHealth Health,
        ProfileProcessing Processing,
        int? Frames,
        string? Error,
        VariantTrim Trim,
        bool Processed = true);
}
