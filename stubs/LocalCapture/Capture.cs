// Stand-in for the Windows microphone device (WASAPI capture, WasapiAudioRecordingService in 001) behind IAudioRecordingService:
// one input whose signal is the WAV it is given; a take captures it from Start and, once stopped, hands over a copy.
// Compiled into the tests (tests/NorreVio.Tests/NorreVio.Tests.csproj); see README.md.
using NorreVio.Core.Contracts;

namespace NorreVio.LocalCapture;

public sealed class Capture(string signal) : IAudioRecordingService
{
    public static readonly RecordingEndpoint Input = new(new("{0.0.1.00000000}.{6a3c1f0e-2b44-4c1e-9d51-0f5e7a1b2c03}"), "Desk microphone", true);

    public IReadOnlyList<RecordingEndpoint> EnumerateInputs() => [Input];

    public IAudioRecordingOperation CreateRecording(RecordingCaptureRequest request, Action<RecordingCaptureState> changed) =>
        new Take(request, changed, signal);

    sealed class Take : IAudioRecordingOperation
    {
        readonly TaskCompletionSource<RecordingCaptureResult> done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        readonly string signal;

        public Take(RecordingCaptureRequest request, Action<RecordingCaptureState> changed, string signal)
        {
            (Request, this.signal) = (request, signal);
            using (var reader = new NAudio.Wave.WaveFileReader(signal))
                State = new(request, RecordingCaptureStage.Capturing, 0, reader.WaveFormat.SampleRate, RecordingDuration.MaximumFrames(request.Speed, reader.WaveFormat.SampleRate));
            _ = Task.Run(() => changed(State));
        }

        public RecordingCaptureRequest Request { get; }
        public RecordingCaptureState State { get; private set; }
        public Task<RecordingCaptureResult> Completion => done.Task;

        /// <summary>
        /// Stop hands over a copy of the entire given WAV however long the take ran, so
        /// CapturedFrames is the file's sample count and not what a live microphone would have
        /// picked up between start and stop.
        /// </summary>
        public void Stop()
        {
            var path = Path.Combine(Directory.CreateTempSubdirectory("norrevio-capture-").FullName, "capture.wav");
            File.Copy(signal, path);
            using var reader = new NAudio.Wave.WaveFileReader(path);
            State = State with { Stage = RecordingCaptureStage.Captured, CapturedFrames = reader.SampleCount };
            done.TrySetResult(new(State, new Source(path, reader.SampleCount, reader.WaveFormat.SampleRate, reader.WaveFormat.Channels)));
        }

        public void Cancel()
        {
            State = State with { Stage = RecordingCaptureStage.Cancelled };
            done.TrySetResult(new(State));
        }
    }

    sealed record Source(string Path, long Frames, int SampleRate, int Channels) : IRecordedAudioSource
    {
        public void Dispose() => Directory.Delete(System.IO.Path.GetDirectoryName(Path)!, true);
    }
}
