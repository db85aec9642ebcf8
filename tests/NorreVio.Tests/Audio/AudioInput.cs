/*
 * Makes the audio tests' inputs inside one temporary root, which Dispose deletes. It writes sine
 * WAV files with NAudio, produces compressed copies by running ffmpeg, and sets up a Decoders
 * folder whose .exe names link to the ffmpeg and ffprobe found on PATH. Rms measures the level
 * that the tests compare against a sine's amplitude/√2.
 */
using System.Diagnostics;
using NAudio.Wave;

namespace NorreVio.Tests.Audio;

/// <summary>Input the audio tests make for themselves in a temporary folder.</summary>
internal sealed class AudioInput : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("norrevio-audio-").FullName;

    public string Staging => Path.Combine(Root, "staging");

    /// <summary>A sine WAV: PCM16, or float32 when <paramref name="floating"/>.</summary>
    public string Wave(string name, int sampleRate, int channels, double seconds, float amplitude = 0.5f,
        double frequency = 440, bool floating = false)
    {
        var path = Path.Combine(Root, name);
        var format = floating ? WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels) : new WaveFormat(sampleRate, 16, channels);
        using var writer = new WaveFileWriter(path, format);
        // Frames are rounded, so 1.5 s at 44,100 Hz gives 66,150.
        var frames = (int)Math.Round(seconds * sampleRate);
        var frame = new float[channels];
        for (var index = 0; index < frames; index++)
        {
            // Every channel gets the same sample, so a stereo file carries two identical channels.
            Array.Fill(frame, amplitude * (float)Math.Sin(2 * Math.PI * frequency * index / sampleRate));
            writer.WriteSamples(frame, 0, channels);
        }
        return path;
    }

    /// <summary>Runs Debian's ffmpeg to make a compressed file from a WAV.</summary>
    public string Encode(string wave, string name, params string[] codec)
    {
        var path = Path.Combine(Root, name);
        var start = new ProcessStartInfo(Ffmpeg("ffmpeg")) { RedirectStandardError = true, RedirectStandardOutput = true };
        // The arguments run as -nostdin -v error -i <wave>, then the codec options, then the
        // output path, so only errors reach stderr.
        foreach (var argument in new[] { "-nostdin", "-v", "error", "-i", wave }.Concat(codec).Append(path))
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Standard error is read to the end before waiting, so a full pipe cannot keep the process
        // from exiting.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
        return path;
    }

    /// <summary>
    /// The importer runs ffprobe.exe / ffmpeg.exe from its Decoders folder; on Linux that folder links to
    /// the ffmpeg found on PATH.
    /// </summary>
    public static string Decoders(string directory)
    {
        Directory.CreateDirectory(directory);
        foreach (var tool in new[] { "ffmpeg", "ffprobe" })
        {
            var link = Path.Combine(directory, tool + ".exe");
            // An existing link is left as it is, so repeated calls over one folder do not fail.
            if (!File.Exists(link)) File.CreateSymbolicLink(link, Ffmpeg(tool));
        }
        return directory;
    }

    /// <summary>
    /// Takes the first PATH directory that holds the tool under its bare name, and throws if none
    /// does.
    /// </summary>
    private static string Ffmpeg(string tool) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Select(directory => Path.Combine(directory, tool)).FirstOrDefault(File.Exists)
        ?? throw new InvalidOperationException($"{tool} is not on PATH (apt-get install ffmpeg).");

    public static double Rms(IEnumerable<float> samples)
    {
        double sum = 0; long count = 0;
        foreach (var sample in samples) { sum += (double)sample * sample; count++; }
        // An empty sequence gives 0/0, which is NaN.
        return Math.Sqrt(sum / count);
    }

    public void Dispose()
    {
        // A deletion that fails with an IOException is ignored, and the folder is left behind.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
