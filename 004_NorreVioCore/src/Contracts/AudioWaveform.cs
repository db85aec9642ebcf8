/*
 * Holds a waveform's frame count, sample rate and peaks, or an error.
 */
namespace NorreVio.Core.Contracts;

using System.Collections.Immutable;
using NorreVio.Core.Domain;

public sealed record AudioWaveform(AssetReference Asset, int Frames, int SampleRate,
    OriginalAudioDuration Original, ImmutableArray<WaveformPeak> Peaks, string? Error = null)
{
    /// <summary>
    /// Peaks that are default or empty count as undecodable.
    /// </summary>
    public bool Decodable => Error is null && Frames > 0 && SampleRate > 0 && !Peaks.IsDefaultOrEmpty;
}
