/*
 * Turns a user-chosen audio file into an importable source: a RIFF/WAVE file is passed through or
 * encoded to Opus; any other file is checked with ffprobe, decoded by ffmpeg into a staged 32-bit
 * float WAV, then kept as WAV, passed through as Ogg, or encoded to Opus. PrepareImportAsync and
 * CompressWaveAsync throttle callers with static semaphores and run the blocking work on the
 * thread pool. The staging folder belongs to the local `staged` until it is handed to a returned
 * source. After that handoff the local is set to null so the finally block deletes the folder only
 * on failure.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NAudio.Wave;

namespace NorreVio.Audio;

public sealed class ExternalAudioImporter : IAudioSourceImporter
{
    /// <summary>
    /// Static, so at most two imports run at once across every importer instance in the process.
    /// </summary>
    private static readonly SemaphoreSlim Workers = new(2);
    /// <summary>
    /// Also static: only one Opus conversion from CompressWaveAsync runs at a time in the process.
    /// </summary>
    private static readonly SemaphoreSlim ConversionWorker = new(1);
    /// <summary>
    /// 512 MiB of decoded float PCM. At 48 kHz stereo (8 bytes per frame, 384,000 bytes per second)
    /// that is about 1,398 seconds, or roughly 23 minutes of audio.
    /// </summary>
    private const long MaximumDecodedBytes = 512L * 1024 * 1024;
    private readonly string decoders;
    private readonly string staging;

    public ExternalAudioImporter(string? decoderDirectory = null,
        string? stagingDirectory = null)
    {
        decoders = decoderDirectory ?? Path.Combine(AppContext.BaseDirectory, "Decoders");
        staging = stagingDirectory ?? Path.Combine(Path.GetTempPath(), "NorreVio", "AudioImports");
    }

    public bool CompressToOpus { get; init; }

    public async Task<IPreparedAudioSource> PrepareImportAsync(
        string source, CancellationToken cancellation)
    {
        await Workers.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // Task.Run unwraps the task returned by the async Prepare, so the semaphore slot is
            // held until the whole import finishes, not just until its first await.
            return await Task.Run(() => Prepare(source, cancellation), cancellation)
                .ConfigureAwait(false);
        }
        finally
        {
            Workers.Release();
        }
    }

    public async Task<IPreparedAudioSource> CompressWaveAsync(Stream wave,
        CancellationToken cancellation)
    {
        // Checked before taking the semaphore, so a misconfigured importer fails without waiting
        // for a slot.
        if (!CompressToOpus) throw new InvalidOperationException("Opus compression is not enabled for this importer.");
        await ConversionWorker.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                // Pool threads are reused, so the lowered priority must be put back in the
                // finally. EncodeStaged rewinds the caller's stream, which therefore has to be
                // seekable; the caller keeps ownership of it.
                var thread = Thread.CurrentThread;
                var original = thread.Priority;
                thread.Priority = ThreadPriority.BelowNormal;
                try { return EncodeStaged(wave, null, cancellation); }
                finally { thread.Priority = original; }
            }, cancellation).ConfigureAwait(false);
        }
        finally { ConversionWorker.Release(); }
    }

    private async Task<IPreparedAudioSource> Prepare(
        string source, CancellationToken cancellation)
    {
        // A relative path would resolve against the current directory, which is not fixed for this
        // process, so only fully qualified paths are accepted.
        if (!Path.IsPathFullyQualified(source))
            throw new IOException("Choose an accessible audio file with an absolute path.");
        using var original = new FileStream(
            source, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (original.Length == 0) throw new InvalidDataException("The audio file is empty.");
        var header = new byte[12];
        var headerBytes = original.Read(header);
        // Rewound so that both the WAV fast path and the later integrity check read from byte 0.
        original.Position = 0;
        // The fast path only checks the 12-byte RIFF....WAVE header and never runs ffprobe.
        // Without Opus, the original file is returned unchanged and has no staging to clean up.
        if (headerBytes == 12 && header.AsSpan(0, 4).SequenceEqual("RIFF"u8) &&
            header.AsSpan(8, 4).SequenceEqual("WAVE"u8))
            return CompressToOpus ? EncodeStaged(original, null, cancellation)
                : new OriginalSource(source);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The two-minute cap covers probing, validation, decoding and any encoding below it. A
        // timeout shows up as cancellation of `token` only, which the catch filter near the end
        // tells apart from the caller cancelling.
        linked.CancelAfter(TimeSpan.FromMinutes(2));
        var token = linked.Token;
        AudioImportStaging? staged = null;
        Exception? producing = null;
        try
        {
            string text;
            using (var probe = Start("ffprobe.exe", [
                "-v", "error", "-show_streams", "-show_format", "-of", "json",
                "-i", source]))
            using (token.Register(() => Stop(probe)))
            {
                // Both pipes are drained at the same time, before anything is awaited, so ffprobe
                // cannot block on a full stderr pipe while stdout is being read.
                var output = ReadText(probe.StandardOutput, 128 * 1024, token);
                var diagnostics = ReadText(probe.StandardError, 64 * 1024, token);
                try
                {
                    text = await output.ConfigureAwait(false);
                    await probe.WaitForExitAsync(token).ConfigureAwait(false);
                    var result = await diagnostics.ConfigureAwait(false);
                    if (probe.ExitCode != 0) throw new InvalidDataException(
                        $"This file could not be recognized as supported audio. {result.Trim()}");
                }
                finally
                {
                    Stop(probe);
                    // Join waits up to five seconds for the process to exit; awaiting the readers
                    // afterwards makes sure no read outlives the disposed process.
                    await Join(probe).ConfigureAwait(false);
                    try { await Task.WhenAll(output, diagnostics).ConfigureAwait(false); }
                    catch (OperationCanceledException) { }
                }
            }
            using var info = JsonDocument.Parse(text);
            var streams = info.RootElement.GetProperty("streams").EnumerateArray().ToArray();
            var audio = streams.Where(s => s.TryGetProperty("codec_type", out var t) &&
                t.GetString() == "audio").ToArray();
            // Rejects any file that lacks exactly one audio stream. Any other stream is allowed
            // only if its disposition marks it as an attached picture; one video track, for
            // example, fails the check.
            if (audio.Length != 1 || streams.Any(s =>
                s.GetProperty("codec_type").GetString() != "audio" &&
                (!s.TryGetProperty("disposition", out var d) ||
                    !d.TryGetProperty("attached_pic", out var a) || a.GetInt32() != 1)))
                throw new InvalidDataException(
                    "Choose a file containing one supported audio stream. Multiplexed audio/video files are not supported.");
            string codec = audio[0].TryGetProperty("codec_name", out var name)
                ? name.GetString() ?? "unknown" : "unknown";
            var container = info.RootElement.GetProperty("format")
                .GetProperty("format_name").GetString() ?? "unknown";
            // The accepted codecs depend on the container: for example "ogg" with "opus" passes,
            // while "mp3" with "mp2" or any comma-separated format_name such as a video container
            // falls to the default and is rejected.
            bool acceptedCodec = container switch
            {
                "mp3" => codec == "mp3",
                "flac" => codec == "flac",
                "ogg" => codec is "vorbis" or "opus" or "flac",
                "wav" => codec is "pcm_s16le" or "pcm_s24le" or "pcm_s32le" or "pcm_f32le" or "pcm_u8",
                _ => false
            };
            if (!acceptedCodec) throw new InvalidDataException(
                $"Unsupported audio encoding: {codec} in {container}. Choose WAV, MP3, FLAC, Ogg Vorbis or Ogg Opus.");
            int channels = audio[0].GetProperty("channels").GetInt32();
            if (channels is not (1 or 2)) throw new InvalidDataException(
                "Only mono and stereo source audio are supported; no channels were discarded.");
            // ffprobe reports sample_rate as a JSON string. A missing or unparsable value becomes
            // 0 and is rejected by the range check that follows.
            int rate = audio[0].GetProperty("sample_rate").GetString() is { } rateText &&
                int.TryParse(rateText, out var parsed) ? parsed : 0;
            if (rate is <= 0 or > 768000) throw new InvalidDataException(
                "The audio stream has an unsupported sample rate.");

            // A nonzero result is later compared with the decoded frame count. mp3Limit, when
            // present, is a byte length for the data that ffmpeg may read.
            var expected = AudioImportIntegrity.Validate(
                original, container, token, out var mp3Limit);
            staged = AudioImportStaging.Create(staging);
            var ffmpegInput = source;
            // When that limit differs from the file length, only the first `bounded` bytes are
            // copied into the staging folder, and ffmpeg decodes that copy instead of the source
            // file.
            if (mp3Limit is { } bounded && bounded != original.Length)
            {
                if (bounded > MaximumDecodedBytes)
                    throw new InvalidDataException(
                        "The tagged MP3 exceeds the 512 MiB staging budget.");
                var bounded_input = staged.CompressedPath;
                await using (var boundary = new FileStream(
                    bounded_input, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 65536, useAsync: true))
                {
                    await CopyPrefix(original, boundary, bounded, token).ConfigureAwait(false);
                }
                ffmpegInput = bounded_input;
            }
            var staged_wave = staged.WavePath;
            // The -err_detect flags and -xerror make ffmpeg stop on decoding errors; stream 0:a:0
            // is written as headerless little-endian float32 to stdout, with metadata dropped.
            using var process = Start("ffmpeg.exe",
            [
                "-nostdin", "-hide_banner", "-v", "error", "-xerror",
                "-max_alloc", "67108864", "-err_detect", "crccheck+bitstream+buffer+explode",
                "-i", ffmpegInput, "-map", "0:a:0",
                "-map_metadata", "-1", "-vn", "-sn", "-dn",
                "-c:a", "pcm_f32le", "-flags", "+bitexact", "-f", "f32le", "pipe:1"
            ]);
            using (token.Register(() => Stop(process)))
            {
                var diagnostics = ReadText(process.StandardError, 64 * 1024, token);
                long bytes = 0;
                try
                {
                    // The raw stream has no header, so the WAV format is built from the rate and
                    // channel count that ffprobe reported.
                    using (var wave = new WaveFileWriter(
                        staged_wave, WaveFormat.CreateIeeeFloatWaveFormat(rate, channels)))
                    {
                        // The buffer holds 65,536 read bytes plus up to 3 bytes carried over from
                        // a sample split between reads.
                        var buffer = new byte[65536 + 4];
                        int used = 0;
                        while (await process.StandardOutput.BaseStream
                            .ReadAsync(buffer.AsMemory(used, 65536), token)
                            .ConfigureAwait(false) is var read and > 0)
                        {
                            int complete = used + read;
                            // Only whole 4-byte floats are written. For example, with 2 bytes
                            // carried over and 65,535 read, complete is 65,537, 65,536 bytes are
                            // written, and the final byte moves to the front for the next read.
                            int writable = complete / 4 * 4;
                            bytes = checked(bytes + writable);
                            if (bytes > MaximumDecodedBytes)
                                throw new InvalidDataException(
                                    "The complete decoded source exceeds the 512 MiB import staging budget. No truncated audio was imported.");
                            ValidateSamples(buffer, writable);
                            wave.Write(buffer, 0, writable);
                            used = complete - writable;
                            if (used != 0)
                                Buffer.BlockCopy(buffer, writable, buffer, 0, used);
                        }
                        // Leftover bytes, no output, or a byte count that is not a whole number of
                        // frames (8 bytes for stereo) all mean a frame was cut short. The writer
                        // is disposed only after this check.
                        if (used != 0 || bytes == 0 || bytes % (channels * 4) != 0)
                            throw new InvalidDataException(
                                "The decoder returned empty or incomplete audio frames.");
                    }
                    await process.WaitForExitAsync(token).ConfigureAwait(false);
                    var result = await diagnostics.ConfigureAwait(false);
                    // Because ffmpeg runs at error verbosity, any text on stderr counts as a
                    // failure, even when the exit code is zero.
                    if (process.ExitCode != 0 || !string.IsNullOrWhiteSpace(result))
                        throw new InvalidDataException(
                            $"Audio decoding failed; the original and existing Variant were preserved. {result.Trim()}");
                    if (expected > 0 && bytes / (channels * 4) != expected)
                        throw new InvalidDataException(
                            "The audio ended before its declared complete sample count. No partial audio was imported.");
                    // Catches a timeout or cancellation that fired after ffmpeg had already
                    // finished cleanly.
                    token.ThrowIfCancellationRequested();
                }
                finally
                {
                    // This runs on every path, so a decoder that is still running after an error
                    // is killed and waited for before the staging folder can be deleted.
                    Stop(process);
                    await Join(process).ConfigureAwait(false);
                    try { await diagnostics.ConfigureAwait(false); }
                    catch (OperationCanceledException) { }
                }
                if (CompressToOpus)
                {
                    // An Ogg Vorbis or Opus source is kept as-is if the managed Ogg decoder agrees
                    // with ffmpeg. The staging folder travels with the result so that the result
                    // can dispose it.
                    if (container == "ogg" && codec is "vorbis" or "opus")
                    {
                        var format = Passthrough(original, channels,
                            bytes / (channels * 4), token);
                        if (format is not null)
                        {
                            var original_source = new OriginalSource(source, format.Value, staged);
                            // Ownership has moved to the returned source, so the finally block
                            // must not delete the staging folder.
                            staged = null;
                            return original_source;
                        }
                    }
                    using var source_wave = new FileStream(
                        staged_wave, FileMode.Open, FileAccess.Read, FileShare.Read);
                    // The staging folder already exists, so EncodeStaged writes the Opus file next
                    // to the staged WAV and does not delete the folder if encoding fails.
                    var encoded = EncodeStaged(source_wave, staged, token);
                    staged = null;
                    return encoded;
                }
            }
            var source_result = new PreparedSource(staged);
            staged = null;
            return source_result;
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            producing = new IOException(
                "Audio decoding exceeded its two-minute processing budget. No partial audio was imported.");
            throw producing;
        }
        catch (Exception exception) { producing = exception; throw; }
        finally
        {
            // A cleanup failure is recorded in the Data of the exception already being thrown
            // instead of replacing it.
            try { staged?.Dispose(); }
            catch (Exception exception) when (producing is not null &&
                exception is not OutOfMemoryException)
            { producing.Data["ImportStagingCleanupFailure"] = exception.ToString(); }
        }
    }

    private Process Start(string executable, IReadOnlyList<string> arguments)
    {
        // Only executables inside the decoder directory are started. ArgumentList passes each
        // argument separately, so paths with spaces need no quoting.
        var path = Path.Combine(decoders, executable);
        if (!File.Exists(path)) throw new IOException(
            "The packaged audio decoder is missing. Restore the complete NorreVio package.");
        var value = new ProcessStartInfo(path)
        {
            UseShellExecute = false, CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = decoders
        };
        foreach (var argument in arguments) value.ArgumentList.Add(argument);
        return Process.Start(value) ?? throw new IOException(
            "The packaged audio decoder could not start.");
    }

    /// <summary>
    /// Exposes the staged WAV; disposing it deletes the staging folder.
    /// </summary>
    private sealed class PreparedSource(AudioImportStaging staging) :
        IPreparedAudioSource
    {
        public string Path => staging.WavePath;
        public void Dispose() => staging.Dispose();
    }

    /// <summary>
    /// Exposes the staged Opus file, along with the durations the encoder reported for the input
    /// and for the output.
    /// </summary>
    private sealed class EncodedSource(AudioImportStaging staging, OpusAssetEncoder.Result result) :
        IPreparedAudioSource
    {
        public string Path => staging.OpusPath;
        public ManagedAudioFormat Format => ManagedAudioFormat.OggOpus;
        public OriginalAudioDuration SourceDuration => result.Source;
        public OriginalAudioDuration PreparedDuration => result.Prepared;
        public void Dispose() => staging.Dispose();
    }

    /// <summary>
    /// Points at a file outside staging. Staging is null on the WAV fast path, so Dispose then has
    /// nothing to remove.
    /// </summary>
    private sealed class OriginalSource(
        string path, ManagedAudioFormat format = ManagedAudioFormat.Wav,
        AudioImportStaging? staging = null) :
        IPreparedAudioSource
    {
        public string Path { get; } = path;
        public ManagedAudioFormat Format => format;
        public void Dispose() => staging?.Dispose();
    }

    private static async Task CopyPrefix(Stream original, Stream input,
        long length, CancellationToken token)
    {
        // Copies from the start whatever the current position is. Running out of bytes before
        // `length` means the file is shorter than the boundary that the integrity check approved.
        original.Position = 0;
        var buffer = new byte[64 * 1024];
        while (length > 0)
        {
            var read = await original.ReadAsync(buffer.AsMemory(
                0, (int)Math.Min(length, buffer.Length)), token).ConfigureAwait(false);
            if (read == 0) throw new EndOfStreamException(
                "The source ended before the validated audio boundary.");
            await input.WriteAsync(buffer.AsMemory(0, read), token)
                .ConfigureAwait(false);
            length -= read;
        }
    }

    private static void ValidateSamples(byte[] bytes, int count)
    {
        // The buffer is reinterpreted in place as floats in host byte order; `count` is always a
        // multiple of 4 here.
        var samples = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(
            bytes.AsSpan(0, count));
        // NaN or infinite samples end the import instead of being written to the staged WAV.
        for (int index = 0; index < samples.Length; index++)
            if (!float.IsFinite(samples[index]))
                throw new InvalidDataException(
                    "The decoded audio contains nonfinite samples.");
    }

    private static async Task<string> ReadText(
        StreamReader reader, int limit, CancellationToken cancellation)
    {
        var result = new StringBuilder();
        var buffer = new char[4096];
        int count;
        // Reading continues after the limit is reached, so the child process never blocks on a
        // full pipe. For example, with limit 65,536 and 65,000 characters kept, a 4,096-character
        // chunk adds just 536.
        while ((count = await reader.ReadAsync(
            buffer.AsMemory(), cancellation).ConfigureAwait(false)) > 0)
            if (result.Length < limit)
                result.Append(buffer, 0, Math.Min(count, limit - result.Length));
        return result.ToString();
    }

    private static void Stop(Process process)
    {
        // Ignores errors raised when the process has already exited or cannot be killed any more,
        // so Stop can be called more than once from cancellation callbacks and finally blocks.
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
        catch (AggregateException exception) when (exception.Flatten().InnerExceptions
            .All(e => e is System.ComponentModel.Win32Exception or InvalidOperationException))
        { }
    }

    private static async Task Join(Process process)
    {
        try
        {
            // CancellationToken.None is passed so Join still waits after the import token is
            // cancelled; only the five-second limit ends the wait.
            await process.WaitForExitAsync(CancellationToken.None)
                .WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
        }
        catch (TimeoutException exception)
        {
            // Thrown from finally blocks, so it replaces any exception that was already in flight.
            throw new IOException(
                "The owned audio decoder did not stop after cancellation. No partial audio was imported.",
                exception);
        }
    }

    private static ManagedAudioFormat? Passthrough(FileStream original,
        int channels, long ffmpegFrames, CancellationToken token)
    {
        try
        {
            original.Position = 0;
            var codec = OggAudioCodec.Identify(original);
            var pcm = OggAudioCodec.Decode(original, token);
            // The managed decoder has to agree with ffmpeg on the channel count and on the frame
            // count within 2,048 frames; otherwise the file is re-encoded.
            if (pcm.Channels != channels || Math.Abs(pcm.Frames - ffmpegFrames) > 2048)
                return null;
            return codec == OggCodec.Opus
                ? ManagedAudioFormat.OggOpus : ManagedAudioFormat.OggVorbis;
        }
        catch (Exception exception) when (exception is not OperationCanceledException
            and not OutOfMemoryException)
        {
            // Any decode failure other than cancellation or out-of-memory just falls back to
            // re-encoding the staged WAV.
            return null;
        }
        finally { original.Position = 0; }
    }

    private IPreparedAudioSource EncodeStaged(Stream wave, AudioImportStaging? existing,
        CancellationToken token)
    {
        // Only a staging folder created here is deleted on failure; one passed in still belongs to
        // Prepare, whose finally block cleans it up.
        var staged = existing ?? AudioImportStaging.Create(staging);
        bool disposeOnFailure = existing is null;
        try
        {
            wave.Position = 0;
            OpusAssetEncoder.Result result;
            // CreateNew fails if an Opus file already exists in the staging folder rather than
            // overwriting it.
            using (var opus = new FileStream(staged.OpusPath, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                try { result = OpusAssetEncoder.EncodeWave(wave, opus, token); }
                catch (FormatException exception)
                {
                    throw new InvalidDataException(
                        "This WAV file could not be read: " + exception.Message, exception);
                }
                // The file is flushed to disk before the source is returned, so a reader of
                // OpusPath sees the complete file.
                opus.Flush(flushToDisk: true);
            }
            return new EncodedSource(staged, result);
        }
        catch
        {
            if (disposeOnFailure) staged.Dispose();
            throw;
        }
    }
}
