using System.Collections.Immutable;
using NorreVio.Core.Contracts;

namespace NorreVio.Audio;

/// <summary>Complete decoded interleaved PCM of one asset, with the duration of the original it came from.</summary>
public sealed record PreparedPcm(int SampleRate, int Channels, ImmutableArray<float> Samples,
    OriginalAudioDuration OriginalDuration)
{
    public int Frames => Samples.Length / Channels;
}
