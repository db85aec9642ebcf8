/*
 * Tags a block of float samples with its playback, sample rate and channel count.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Immutable;
using NorreVio.Core.Contracts;
using NVorbis;
using Concentus;

namespace NorreVio.Audio;

public sealed record PcmBlock(Guid PlaybackId, int SampleRate, int Channels, ImmutableArray<float> Samples)
{ public int Frames => Samples.Length / Channels; }
