/*
 * Validates one mono 48 kHz source and its settings, returns a cached result when an identical
 * request was seen, and otherwise picks a processing path. Bypass paths copy the source unchanged,
 * while the Signalsmith path asks the native adapter for an output size, reuses or fills the
 * processed-sample cache, and runs the adapter. The combined gain is then applied in place and
 * checked for finiteness, and the result may be kept in an in-memory least-recently-used list
 * bounded by CacheBytes. WriteDisk stores one processed array as a checksummed record file,
 * written to a temporary name and then moved over the target.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace NorreVio.Audio;

public sealed partial class PcmProcessor
{
    /// <summary>Processes one complete mono 48 kHz source: Pitch/Speed through the native adapter, then gain.</summary>
    public PcmProcessingResult Process(PcmProcessingContext context, CancellationToken cancellation = default)
    {
        var start = Stopwatch.GetTimestamp();
        var original = context.Original;
        var settings = context.Settings;
        // Computed before validation so the failure results below are also built from a context
        // that holds the identity; the guard keeps SourceIdentity away from a default array or
        // multi-channel input, which get an empty identity.
        var source = original.Channels == 1 && !original.Samples.IsDefault ? SourceIdentity(original) : "";
        var run = new ProcessingContext(source, start, null, cancellation);
        // Samples.Length must equal Frames exactly, which together with Channels == 1 means no
        // partial or interleaved data.
        if (original.SampleRate != 48_000 || original.Channels != 1 || original.Frames <= 0
            || original.Samples.Length != original.Frames || !original.Samples.All(float.IsFinite))
            return run.Fail(PcmProcessingFailure.InvalidInput, "Processing requires complete nonempty finite mono 48 kHz PCM.");
        // Example: MasterGain 0.5 and Gain 2 give 1.0. A product that overflows to infinity is
        // rejected by the IsFinite test.
        var gain = context.MasterGain * settings.Gain;
        if (!float.IsFinite(gain) || gain < 0 || !float.IsFinite(settings.PitchSemitones)
            || !float.IsFinite(settings.Speed) || settings.Speed <= 0)
            return run.Fail(PcmProcessingFailure.InvalidParameters,
                "Gain must be nonnegative finite, Pitch finite semitones and Speed positive finite.");
        if (cancellation.IsCancellationRequested) return run.Fail(PcmProcessingFailure.Cancelled, "Processing was cancelled.");

        // The floats are keyed by raw bit pattern, so only bit-identical settings match; +0 and −0
        // pitch make separate entries.
        var key = new Key(source, BitConverter.SingleToInt32Bits(context.MasterGain), BitConverter.SingleToInt32Bits(settings.Gain),
            BitConverter.SingleToInt32Bits(settings.PitchSemitones), BitConverter.SingleToInt32Bits(settings.Speed));
        lock (cacheGate)
        {
            // Linear search; a hit moves its node to the front so that eviction, which takes from
            // Last, drops the least recently used entry.
            for (var node = cache.First; node is not null; node = node.Next)
            {
                if (node.Value.Key != key) continue;
                cache.Remove(node); cache.AddFirst(node);
                // The path is rederived from settings and duration because cached entries do not
                // store it; PathOf returns only one of three paths.
                run.path = PathOf(node.Value.Samples, original, settings);
                return run.Ok(node.Value.Samples, Peak(node.Value.Samples.Samples.AsSpan()), true);
            }
        }

        float[] processed;
        var reused = false;
        // The copy matters: the gain loop below writes into processed, and it must not alter the
        // source's samples.
        if (settings.PitchSemitones == 0 && settings.Speed == 1) { run.path = PcmProcessingPath.NeutralBypass; processed = original.Samples.ToArray(); }
        else if (BelowDurationFloor(original)) { run.path = PcmProcessingPath.ShortClipBypass; processed = original.Samples.ToArray(); }
        else
        {
            int status, capacity;
            try
            {
                // The ABI version is checked before any other native call; a missing or mismatched
                // library surfaces here and is mapped to DependencyUnavailable.
                if (Native.AbiVersion() != 1)
                    return run.Fail(PcmProcessingFailure.DependencyUnavailable, "Unsupported Signalsmith adapter ABI.");
                status = Native.OutputFrames(original.Frames, settings.PitchSemitones, settings.Speed, out capacity);
            }
            catch (Exception exception) when (exception is DllNotFoundException
                or EntryPointNotFoundException or BadImageFormatException)
            {
                return run.Fail(PcmProcessingFailure.DependencyUnavailable, $"Signalsmith adapter is unavailable: {exception.Message}");
            }
            // Status 2 from the size query means the adapter declines these inputs, so the source
            // passes through unchanged.
            if (status == 2) { run.path = PcmProcessingPath.NumericalIneligibilityBypass; processed = original.Samples.ToArray(); }
            else if (status != 0) return run.FromStatus(status);
            else if (capacity <= 0 || capacity > MaximumOutputFrames)
                return run.Fail(PcmProcessingFailure.ResourceLimit,
                    "Complete processed output exceeds the 64 MiB preparation allocation budget or has no representable frame.");
            else if (original.Frames < Math.Truncate(2880f + (float)original.Frames / capacity * 2880f))
            { run.path = PcmProcessingPath.InsufficientContextBypass; processed = original.Samples.ToArray(); }
            else
            {
                run.path = PcmProcessingPath.Signalsmith;
                // This key holds no gain because the stored samples are pre-gain, so requests that
                // differ only in gain share one entry.
                var cacheKey = ProcessedPcmCache.Key(source, settings.PitchSemitones, settings.Speed);
                var stored = Cache?.TryGet(cacheKey, capacity, context.RetainInMemory);
                // The clone keeps the in-place gain loop from changing the cached array.
                if (stored is not null) { processed = (float[])stored.Clone(); reused = true; }
                else
                {
                    processed = new float[capacity];
                    int written;
                    // The delegate is held in a local and kept alive past the native call so the
                    // collector cannot reclaim it while native code may still invoke it.
                    Native.Cancel callback = run.Cancel;
                    unsafe
                    {
                        fixed (float* input = original.Samples.AsSpan())
                        fixed (float* output = processed)
                            status = Native.Process(input, original.Frames, settings.PitchSemitones, settings.Speed,
                                output, capacity, callback, 0, out written);
                    }
                    GC.KeepAlive(callback);
                    if (status != 0) return run.FromStatus(status);
                    // Any short write is a failure; output must fill the whole capacity reported
                    // earlier.
                    if (written != capacity)
                        return run.Fail(PcmProcessingFailure.ProcessingFailed,
                            $"Signalsmith adapter wrote {written} of {capacity} frames.");
                    // A pre-gain clone is stored because processed is scaled in place next.
                    Cache?.Put(cacheKey, (float[])processed.Clone(), context.RetainInMemory);
                }
            }
        }

        // Checking after each multiply catches overflow, for example 3e38 × 2 becomes infinity.
        for (var index = 0; index < processed.Length; index++)
        {
            processed[index] *= gain;
            if (!float.IsFinite(processed[index]))
                return run.Fail(PcmProcessingFailure.NonFiniteOutput, "Processing produced nonfinite samples.");
        }
        // AsImmutableArray wraps processed without copying, so the array must not be written after
        // this point.
        var pcm = new PreparedPcm(48_000, 1, ImmutableCollectionsMarshal.AsImmutableArray(processed), original.OriginalDuration);
        var result = run.Ok(pcm, Peak(processed), reused);
        // Only an entry that alone fits the byte budget (4 bytes per float) is kept, so the
        // eviction loop can never remove the entry just added.
        if (context.RetainInMemory && processed.Length * 4L <= CacheBytes)
            lock (cacheGate)
            {
                cache.AddFirst((key, pcm, result.ElapsedMilliseconds));
                cachedBytes += processed.Length * 4;
                while (cachedBytes > CacheBytes && cache.Last is { } oldest)
                {
                    cache.RemoveLast();
                    cachedBytes -= oldest.Value.Samples.Samples.Length * 4;
                }
            }
        return result;
    }

    private static PcmProcessingPath PathOf(PreparedPcm output, PreparedPcm original, NorreVio.Core.Domain.ProcessingSettings settings)
        => settings.PitchSemitones == 0 && settings.Speed == 1 ? PcmProcessingPath.NeutralBypass
            : BelowDurationFloor(original) ? PcmProcessingPath.ShortClipBypass : PcmProcessingPath.Signalsmith;

    /// <summary>
    /// Largest absolute sample, or 0 for an empty span.
    /// </summary>
    private static double Peak(ReadOnlySpan<float> samples)
    {
        float peak = 0;
        foreach (var sample in samples) peak = Math.Max(peak, Math.Abs(sample));
        return peak;
    }
}

public sealed partial class ProcessedPcmCache
{
    private void WriteDisk(string key, float[] samples)
    {
        var path = PathOf(key);
        // A null path means no disk location for this key, and nothing is written.
        if (path is null) return;
        try
        {
            Directory.CreateDirectory(directory!);
            var keyBytes = System.Text.Encoding.UTF8.GetBytes(key);
            var payload = MemoryMarshal.AsBytes(samples.AsSpan());
            // Record layout: magic, key length, UTF-8 key, sample count, SHA-256 of the payload,
            // then the raw float bytes. For example, a 5-byte key and 10 samples need Magic.Length
            // + 4 + 5 + 4 + 32 + 40 bytes.
            var bytes = new byte[Magic.Length + 4 + keyBytes.Length + 4 + 32 + payload.Length];
            var offset = 0;
            Magic.CopyTo(bytes, offset); offset += Magic.Length;
            BitConverter.TryWriteBytes(bytes.AsSpan(offset), keyBytes.Length); offset += 4;
            keyBytes.CopyTo(bytes, offset); offset += keyBytes.Length;
            BitConverter.TryWriteBytes(bytes.AsSpan(offset), samples.Length); offset += 4;
            SHA256.HashData(payload, bytes.AsSpan(offset, 32)); offset += 32;
            payload.CopyTo(bytes.AsSpan(offset));
            // Room is made for the full record size before the temporary file is written.
            MakeRoom(bytes.Length);
            var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
            File.WriteAllBytes(temporary, bytes);
            // The move replaces the target in one step, and the tracked disk total changes only by
            // the difference from the replaced file's size.
            lock (diskGate)
            {
                var previous = File.Exists(path) ? new FileInfo(path).Length : 0;
                File.Move(temporary, path, true);
                if (diskBytes is not null) diskBytes += bytes.Length - previous;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
