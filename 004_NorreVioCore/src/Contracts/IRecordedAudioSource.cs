namespace NorreVio.Core.Contracts;

/// <summary>Owned copy of finalized recorded audio; the consumer disposes it.</summary>
public interface IRecordedAudioSource : IDisposable
{
    string Path { get; }

    long Frames { get; }

    int SampleRate { get; }

    int Channels { get; }
}
