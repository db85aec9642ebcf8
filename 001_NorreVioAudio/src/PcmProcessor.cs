/*
 * Prepares pitch- and speed-adjusted mono PCM through a native adapter called by P/Invoke, and
 * caches the results in memory and on disk. PlanOutput rejects invalid input or parameters. It
 * keeps the input length for identity settings and very short sources, and otherwise asks the
 * native library for a frame count that it checks against an allocation cap. ProcessingContext
 * holds the source identity, start timestamp, path and cancellation token, turns native status
 * codes into results, and answers the native cancel callback. ProcessedPcmCache keys entries by
 * source hash, exact parameter bits and processor identity. It keeps a byte-bounded LRU list in
 * memory and stores checksummed files, which are deleted when a check fails and evicted
 * oldest-first by write time.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Diagnostics;
using NorreVio.Core.Contracts;

namespace NorreVio.Audio;

/// <summary>Caller-owned, cache-aware offline Signalsmith processing of one complete source buffer.</summary>
public sealed partial class PcmProcessor
{
    /// <summary>
    /// 67,108,864 bytes divided by four bytes per float sample gives a cap of 16,777,216 output
    /// frames.
    /// </summary>
    private const int MaximumOutputFrames = 67_108_864 / 4;   // allocation budget
    private const int CacheBytes = 32 * 1024 * 1024;
    private int cachedBytes;
    private readonly object cacheGate = new();
    private readonly LinkedList<(Key Key, PreparedPcm Samples, double Cost)> cache = new();
    public ProcessedPcmCache? Cache { get; set; }

    readonly record struct Key(string Source, int Master, int Gain, int Pitch, int Speed);

    private sealed class ProcessingContext(string source, long start, PcmProcessingPath? path, CancellationToken cancellation)
    {
        internal string source = source;
        internal long start = start;
        internal PcmProcessingPath? path = path;
        internal CancellationToken cancellation = cancellation;

        /// <summary>
        /// Failures report zero peak, not reused, and no Path, but they still carry the elapsed
        /// time since the stored Stopwatch timestamp.
        /// </summary>
        internal PcmProcessingResult Fail(PcmProcessingFailure reason, string? detail) =>
            new(false, null, reason, detail, source, 0, false, Stopwatch.GetElapsedTime(start).TotalMilliseconds);
        internal PcmProcessingResult Ok(PreparedPcm pcm, double peak, bool reused = false) =>
            new(true, pcm, null, null, source, peak, reused, Stopwatch.GetElapsedTime(start).TotalMilliseconds)
            {
                Path = path,
            };
        /// <summary>
        /// Handed to the native process call as its cancel callback. Returning 1 tells the adapter
        /// to stop once the token is signalled; the context pointer argument is ignored.
        /// </summary>
        internal int Cancel(nint _) => cancellation.IsCancellationRequested ? 1 : 0;
        /// <summary>
        /// Uses the same status-to-failure mapping as PlanOutput, so planning and processing report
        /// an adapter status in the same way.
        /// </summary>
        internal PcmProcessingResult FromStatus(int status) =>
            Fail(status switch
            {
                1 => PcmProcessingFailure.InvalidParameters,
                2 => PcmProcessingFailure.UnsupportedRatio,
                3 => PcmProcessingFailure.UnsupportedShortInput,
                4 or 6 => PcmProcessingFailure.ResourceLimit,
                5 => PcmProcessingFailure.Cancelled,
                8 => PcmProcessingFailure.InvalidInput,
                9 => PcmProcessingFailure.NonFiniteOutput,
                _ => PcmProcessingFailure.ProcessingFailed,
            }, $"Signalsmith adapter refused processing (status {status}).");
    }

    /// <summary>
    /// True when the source is shorter than a tenth of a second; for example, 4,799 frames at
    /// 48,000 Hz gives 47,990 &lt; 48,000. Int128 keeps the multiplication by ten from overflowing
    /// for any frame count.
    /// </summary>
    private static bool BelowDurationFloor(PreparedPcm original) =>
        (Int128)original.OriginalDuration.Frames * 10 < original.OriginalDuration.SampleRate;

    /// <summary>
    /// Runs the synchronous Process on a thread-pool thread, so the caller's thread is not blocked
    /// while the native work runs.
    /// </summary>
    public Task<PcmProcessingResult> ProcessAsync(PcmProcessingContext context, CancellationToken cancellation = default) =>
        Task.Run(() => Process(context, cancellation));

    /// <summary>
    /// Identity is the lowercase hex SHA-256 of the raw sample bytes, so two buffers with identical
    /// samples share one identity.
    /// </summary>
    internal static string SourceIdentity(PreparedPcm pcm) =>
        Convert.ToHexStringLower(
            SHA256.HashData(MemoryMarshal.AsBytes(pcm.Samples.AsSpan())));

    /// <summary>
    /// Returns either a frame count or a failure with detail, never both. Returning inputFrames
    /// means the output keeps the input length.
    /// </summary>
    internal static (int? Frames, PcmProcessingFailure? Failure, string? Detail) PlanOutput(
        int inputFrames, OriginalAudioDuration originalOfInput, float pitch, float speed)
    {
        if (inputFrames <= 0 || originalOfInput.Frames <= 0 || originalOfInput.SampleRate <= 0)
        {
            return (null, PcmProcessingFailure.InvalidInput,
                "Processing requires complete nonempty finite mono 48 kHz PCM.");
        }
        // NaN and infinities are rejected, and so are zero and negative speed. Pitch may be any
        // finite number of semitones, negatives included.
        if (!float.IsFinite(pitch) || !float.IsFinite(speed) || speed <= 0)
        {
            return (null, PcmProcessingFailure.InvalidParameters,
                "Gain must be nonnegative finite, Pitch finite semitones and Speed positive finite.");
        }
        // Identity settings, or a source under a tenth of a second, keep the input length without
        // loading the native library.
        if (pitch == 0 && speed == 1 ||
            (Int128)originalOfInput.Frames * 10 < originalOfInput.SampleRate)
        {
            return (inputFrames, null, null);
        }
        try
        {
            // The ABI check runs before any other native entry point is used. A missing library
            // surfaces here as DllNotFoundException and is caught below.
            int abi = Native.AbiVersion();
            if (abi != 1)
            {
                return (null, PcmProcessingFailure.DependencyUnavailable, "Unsupported Signalsmith adapter ABI.");
            }
            int result = Native.OutputFrames(inputFrames, pitch, speed, out int frames);
            // Status 2 is not treated as a failure here: planning falls back to the unchanged
            // input length.
            if (result == 2)
            {
                return (inputFrames, null, null);
            }
            if (result != 0)
            {
                return (null, result switch
                    {
                        1 => PcmProcessingFailure.InvalidParameters,
                        2 => PcmProcessingFailure.UnsupportedRatio,
                        3 => PcmProcessingFailure.UnsupportedShortInput,
                        4 or 6 => PcmProcessingFailure.ResourceLimit,
                        5 => PcmProcessingFailure.Cancelled,
                        8 => PcmProcessingFailure.InvalidInput,
                        9 => PcmProcessingFailure.NonFiniteOutput,
                        _ => PcmProcessingFailure.ProcessingFailed,
                    }, $"Signalsmith adapter refused processing (status {result}).");
            }
            // A zero or negative count, or one above the 16,777,216-frame cap, is reported as a
            // resource limit rather than allocated.
            if (frames <= 0 || frames > MaximumOutputFrames)
            {
                return (null, PcmProcessingFailure.ResourceLimit,
                    "Complete processed output exceeds the 64 MiB preparation allocation budget or has no representable frame.");
            }
            // Preroll grows with the effective speed. For example, with 96,000 input frames and
            // 48,000 planned frames, speed is 2 and preroll is 2880 + 2 × 2880 = 8,640. Since
            // 96,000 ≥ 8,640, the planned 48,000 is used, while a 5,000-frame input with the same
            // ratio would keep its 5,000 frames.
            float effectiveSpeed = (float)inputFrames / frames;
            float preroll = 2880f + effectiveSpeed * 2880f;
            return inputFrames < Math.Truncate(preroll)
                ? (inputFrames, null, null)
                : (frames, null, null);
        }
        catch (Exception exception) when (exception is DllNotFoundException
            or EntryPointNotFoundException or BadImageFormatException)
        {
            return (null, PcmProcessingFailure.DependencyUnavailable,
                $"Signalsmith adapter is unavailable: {exception.Message}");
        }
    }

    private const string Library = "NorreVio.Signalsmith.dll";

    private static class Native
    {
        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int cv_signalsmith_abi_version();

        internal static int AbiVersion() => cv_signalsmith_abi_version();

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int cv_signalsmith_output_frames(
            int frames, double semitones, double speed, out int outputFrames);

        /// <summary>
        /// The float pitch and speed from PlanOutput are widened to double when passed to this
        /// wrapper.
        /// </summary>
        internal static int OutputFrames(int frames, double semitones, double speed, out int outputFrames) =>
            cv_signalsmith_output_frames(frames, semitones, speed, out outputFrames);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        internal static unsafe extern int cv_signalsmith_process(
            float* input,
            int frames,
            double semitones,
            double speed,
            float* output,
            int capacity,
            Cancel cancel,
            nint cancelContext,
            out int writtenFrames);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate int Cancel(nint context);

        /// <summary>
        /// The caller must keep input and output pinned for the whole call, keep the cancel
        /// delegate alive until the call returns, and size output to capacity frames.
        /// </summary>
        internal static unsafe int Process(
            float* input,
            int frames,
            double semitones,
            double speed,
            float* output,
            int capacity,
            Cancel cancel,
            nint cancelContext,
            out int writtenFrames) => cv_signalsmith_process(input, frames, semitones, speed, output, capacity, cancel, cancelContext, out writtenFrames);
    }
}

/// <summary>Versioned content-addressed cache: bounded LRU memory plus bounded paged-file storage.</summary>
public sealed partial class ProcessedPcmCache
{
    /// <summary>
    /// Default disk budget of 2 GiB for the paged files.
    /// </summary>
    public const long DiskBudgetBytes = 2L * 1024 * 1024 * 1024;
    /// <summary>
    /// Eight-byte marker that ReadDisk requires at the start of each cache file.
    /// </summary>
    private static readonly byte[] Magic = "CVPCM1\0\0"u8.ToArray();
    public const long DefaultMinimumFreeBytes = 5L * 1024 * 1024 * 1024;
    private const long MinimumMemoryBudget = 128L * 1024 * 1024;
    private const long MaximumMemoryBudget = 512L * 1024 * 1024;
    private readonly string? directory;
    private readonly long memoryBudget;
    private readonly long diskBudget;
    private readonly long minimumFree;
    private readonly object gate = new();
    private readonly object diskGate = new();
    /// <summary>
    /// The front of the list is the most recently used entry and the back is evicted first. entries
    /// maps each key to its node for constant-time lookup and move.
    /// </summary>
    private readonly LinkedList<(string Key, float[] Samples)> recent = new();
    private readonly Dictionary<string, LinkedListNode<(string Key, float[] Samples)>> entries = new(StringComparer.Ordinal);
    private long memoryBytes;
    private long? diskBytes;

    /// <summary>Pass <c>null</c> to disable disk storage.</summary>
    public ProcessedPcmCache(
        string? cacheRoot,
        long? memoryBudgetBytes = null,
        long diskBudgetBytes = DiskBudgetBytes,
        long minimumFreeBytes = DefaultMinimumFreeBytes)
    {
        // A versioned subdirectory keeps these files apart from other content under the cache
        // root.
        directory = cacheRoot is null ? null : Path.Combine(cacheRoot, "pcm-v1");
        memoryBudget = memoryBudgetBytes ?? AdaptiveMemoryBudget();
        diskBudget = diskBudgetBytes;
        minimumFree = minimumFreeBytes;
    }

    /// <summary>
    /// Uses one twentieth of the memory available to the GC, clamped to 128–512 MiB. For example, 8
    /// GiB gives about 410 MiB, and 16 GiB clamps to 512 MiB.
    /// </summary>
    public static long AdaptiveMemoryBudget()
    {
        GCMemoryInfo info = GC.GetGCMemoryInfo();
        return Math.Clamp(info.TotalAvailableMemoryBytes / 20, MinimumMemoryBudget, MaximumMemoryBudget);
    }

    public long MemoryBudgetBytes => memoryBudget;
    public long MemoryBytes { get { lock (gate) return memoryBytes; } }

    /// <summary>
    /// Pitch and speed enter the key as their exact IEEE bit patterns in hex, for example 1f as
    /// 3f800000. Values that differ only in the last bit therefore get separate entries.
    /// </summary>
    public static string Key(string sourceSha256, float pitchSemitones, float speed) =>
        $"{sourceSha256}|{BitConverter.SingleToInt32Bits(pitchSemitones):x8}|{BitConverter.SingleToInt32Bits(speed):x8}|{AudioEvidenceStore.ProcessorIdentity}";

    public float[]? TryGet(string key, int frames, bool retainInMemory = true)
    {
        lock (gate)
        {
            if (entries.TryGetValue(key, out LinkedListNode<(string Key, float[] Samples)>? entry))
            {
                // A memory hit with the wrong length returns null directly; the disk is not
                // consulted.
                if (entry.Value.Samples.Length != frames) return null;
                recent.Remove(entry); recent.AddFirst(entry); return entry.Value.Samples;
            }
        }
        // Disk reading happens outside gate, so slow file I/O never blocks memory lookups.
        float[]? fromDisk = ReadDisk(key, frames);
        if (fromDisk is not null && retainInMemory) Remember(key, fromDisk);
        return fromDisk;
    }

    public void Put(string key, float[] samples, bool retainInMemory = true)
    {
        if (retainInMemory) Remember(key, samples);
        WriteDisk(key, samples);
    }

    private void Remember(string key, float[] samples)
    {
        // Cost is four bytes per float. An array larger than the whole budget is never kept, which
        // keeps the eviction loop from emptying the cache for it.
        long cost = samples.Length * 4L;
        if (cost > memoryBudget) return;
        lock (gate)
        {
            // Replacing an existing key first subtracts the old array's size, so memoryBytes
            // matches the arrays in the list.
            if (entries.Remove(key, out LinkedListNode<(string Key, float[] Samples)>? replaced))
            { recent.Remove(replaced); memoryBytes -= replaced.Value.Samples.Length * 4L; }
            entries[key] = recent.AddFirst((key, samples));
            memoryBytes += cost;
            // Evicts from the least recently used end until the total fits the budget again.
            while (memoryBytes > memoryBudget)
            {
                LinkedListNode<(string Key, float[] Samples)>? oldest = recent.Last;
                if (oldest is null) break;
                recent.RemoveLast(); entries.Remove(oldest.Value.Key); memoryBytes -= oldest.Value.Samples.Length * 4L;
            }
        }
    }

    private string? PathOf(string key)
    {
        if (directory is null) return null;
        // The file name is the SHA-256 of the whole key, so arbitrary key text always maps to a
        // fixed-length, path-safe name.
        string digest = Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)));
        return Path.Combine(directory, digest + ".pcm");
    }

    private float[]? ReadDisk(string key, int frames)
    {
        string? path = PathOf(key); if (path is null) return null;
        try
        {
            if (!File.Exists(path)) return null;
            byte[] bytes = File.ReadAllBytes(path);
            byte[] keyBytes = System.Text.Encoding.UTF8.GetBytes(key);
            // The layout is magic, key length as int32, key UTF-8 bytes, frame count as int32, a
            // 32-byte SHA-256 of the payload, then frames × 4 payload bytes. The total length is
            // checked first, so later offsets stay inside the array.
            int header = Magic.Length + 4 + keyBytes.Length + 4 + 32;
            if (bytes.Length != header + frames * 4L || !bytes.AsSpan(0, Magic.Length).SequenceEqual(Magic)) return Discard(path);
            int offset = Magic.Length;
            if (BitConverter.ToInt32(bytes, offset) != keyBytes.Length) return Discard(path);
            offset += 4;
            if (!bytes.AsSpan(offset, keyBytes.Length).SequenceEqual(keyBytes)) return Discard(path);
            offset += keyBytes.Length;
            if (BitConverter.ToInt32(bytes, offset) != frames) return Discard(path);
            offset += 4;
            ReadOnlySpan<byte> digest = bytes.AsSpan(offset, 32); offset += 32;
            ReadOnlySpan<byte> payload = bytes.AsSpan(offset);
            // A payload whose hash differs from the stored digest is deleted. Any sample that is
            // not finite also causes deletion.
            if (!SHA256.HashData(payload).AsSpan().SequenceEqual(digest)) return Discard(path);
            float[] samples = MemoryMarshal.Cast<byte, float>(payload).ToArray();
            foreach (float sample in samples)
            {
                if (!float.IsFinite(sample)) return Discard(path);
            }
            // Refreshing the write time marks the file as recently used, since MakeRoom evicts by
            // LastWriteTimeUtc. A failure here does not reject the data.
            try { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return samples;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    /// <summary>
    /// Always returns null so that ReadDisk can return its result directly. The running disk total
    /// is reduced only when it has already been computed.
    /// </summary>
    private float[]? Discard(string path)
    {
        lock (diskGate)
        {
            try
            {
                long length = new FileInfo(path).Length;
                File.Delete(path);
                if (diskBytes is not null) diskBytes -= length;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
        return null;
    }

    private void MakeRoom(long incoming)
    {
        lock (diskGate)
        {
            // On first use, temporary files older than ten minutes are removed and the .pcm sizes
            // are summed. Later calls adjust this running total instead of rescanning. The method
            // assumes disk storage is enabled.
            if (diskBytes is null)
            {
                foreach (FileInfo temporary in new DirectoryInfo(directory!).EnumerateFiles("*.tmp"))
                {
                    try { if (temporary.LastWriteTimeUtc < DateTime.UtcNow.AddMinutes(-10)) temporary.Delete(); }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
                }
                diskBytes = Directory.EnumerateFiles(directory!, "*.pcm").Sum(f => new FileInfo(f).Length);
            }
            if (diskBytes + incoming <= diskBudget) return;
            // Deletes files from the oldest write time onward until the incoming size fits. Files
            // that cannot be deleted are skipped, and the method returns even if the budget is
            // still exceeded.
            foreach (FileInfo candidate in new DirectoryInfo(directory!).EnumerateFiles("*.pcm")
                .OrderBy(f => f.LastWriteTimeUtc).ToArray())
            {
                if (diskBytes + incoming <= diskBudget) break;
                try { long length = candidate.Length; candidate.Delete(); diskBytes -= length; }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            }
        }
    }
}
