using System.Collections.Immutable;

namespace NorreVio.Audio;

/// <summary>
/// Decoded interleaved PCM. The float array is not ImmutableArray so consumers can use
/// Span and SIMD without unwrapping.
/// </summary>
internal sealed record OggPcm(float[] Samples, int Channels, int SampleRate, long Frames);
