// Stand-in for the Windows local output device (WASAPI render, WasapiAudioMonitor in 001) behind ILocalAudioRenderer:
// it takes the PCM it is handed, keeps it as the device's played audio, and ends each playback once it has it all.
// Compiled into the tests (tests/NorreVio.Tests/NorreVio.Tests.csproj); see README.md.
using NorreVio.Core;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.LocalOutput;

public sealed class LocalOutputDevice : ILocalAudioRenderer
{
    readonly List<float[]> played = [];

    public string Endpoint { get; init; } = "local-output";

    /// <summary>The samples of each playback, in the order they were started.</summary>
    public IReadOnlyList<float[]> Played { get { lock (played) return [.. played]; } }

    public ILocalRenderPlayback? Start(string id, ProcessedPcm source, LocalOutputPreference output)
    {
        var samples = source.Samples.ToArray();
        lock (played) played.Add(samples);
        return new Playback(Endpoint, samples.Length / source.Channels);
    }

    sealed class Playback(string endpoint, long frames) : ILocalRenderPlayback
    {
        public Task<LocalRenderStart> Started { get; } = Task.FromResult(new LocalRenderStart(true, endpoint));
        public Task<LocalRenderResult> Completion { get; } = Task.FromResult(new LocalRenderResult(true, false, endpoint, null, frames, 0, 0, true));
        public void Cancel() { }
    }
}
