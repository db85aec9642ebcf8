/*
 * Records one microphone take into a temporary WAV file through Windows shared-mode audio capture,
 * using NAudio's WASAPI wrappers. EnumerateInputs lists active capture endpoints with the system
 * default first. CreateRecording hands each request to a CaptureOperation whose Run method
 * executes on a long-running task: it opens a session for the exact endpoint, picks a lossless
 * PCM16 or float32 output format, and pulls native packets through ReadPackets into a buffer
 * preallocated for the whole frame budget. A bounded channel carries slices of that buffer to a
 * consumer task, which writes the WAV and publishes progress with level readings. Stop and Cancel
 * only set flags under a shared lock; Run itself stops and disposes native resources, joins the
 * consumer, finalizes and re-reads the WAV, and returns a result carrying a capped diagnostic
 * trace and any cleanup failures.
 */
using System.Diagnostics;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Channels;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace NorreVio.Audio;

/// <summary>
/// All device access goes through the two factories given to the internal constructor. The public
/// constructor binds them to WindowsCaptureSession, EnumerateWindowsInputs and a fixed folder under
/// the user's temp path.
/// </summary>
public sealed class WasapiAudioRecordingService : IAudioRecordingService
{
    /// <summary>
    /// Opens a capture session for one exact endpoint identity; each recording calls it at most
    /// once, on its worker task.
    /// </summary>
    private readonly Func<EndpointIdentity, ICaptureSession> open;
    private readonly Func<IReadOnlyList<RecordingEndpoint>> enumerate;
    /// <summary>
    /// Parent folder for per-recording subdirectories; Run creates it on demand, the constructors
    /// never touch the disk.
    /// </summary>
    private readonly string temporaryRoot;

    /// <summary>
    /// Win32 VirtualQuery, used only by ValidateReadableBuffer to inspect native packet memory
    /// before copying it; a zero return means the query failed.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nuint VirtualQuery(nint address, out MemoryRegion region, nuint length);

    public WasapiAudioRecordingService()
        : this(endpoint => new WindowsCaptureSession(endpoint), EnumerateWindowsInputs,
            Path.Combine(Path.GetTempPath(), "NorreVio-recording"))
    {
    }

    internal WasapiAudioRecordingService(
        Func<EndpointIdentity, ICaptureSession> open,
        Func<IReadOnlyList<RecordingEndpoint>> enumerate,
        string temporaryRoot)
    {
        this.open = open;
        this.enumerate = enumerate;
        this.temporaryRoot = temporaryRoot;
    }

    /// <summary>
    /// Re-enumerates on every call; nothing is cached between calls.
    /// </summary>
    public IReadOnlyList<RecordingEndpoint> EnumerateInputs() => enumerate();

    /// <summary>
    /// Capture starts at once: the CaptureOperation constructor launches Run, so the returned
    /// operation is already running in the Starting stage.
    /// </summary>
    public IAudioRecordingOperation CreateRecording(
        RecordingCaptureRequest request, Action<RecordingCaptureState> changed)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(changed);
        // An empty Guid or an endpoint that ConfigurationValidation rejects fails here, before any
        // device or thread is touched. No code path in this class substitutes a default device for
        // the requested one.
        if (request.Id == Guid.Empty || !ConfigurationValidation.Valid(request.Endpoint))
            throw new ArgumentException("Recording requires an operation identity and an explicit endpoint identity.");
        _ = request.MaximumSeconds;
        return new CaptureOperation(request, changed, open, temporaryRoot);
    }

    /// <summary>
    /// Sort order is the default endpoint first (true sorts before false when descending), then
    /// name ignoring case, then the raw id as an ordinal tiebreak. Example: "USB Mic" (default),
    /// "array" and "Headset" come out as USB Mic, array, Headset.
    /// </summary>
    internal static IReadOnlyList<RecordingEndpoint> DefaultFirst(
        IEnumerable<RecordingEndpoint> endpoints)
        => [.. endpoints
            .OrderByDescending(e => e.IsWindowsDefault)
            .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(e => e.Id.Value, StringComparer.Ordinal)];

    private static IReadOnlyList<RecordingEndpoint> EnumerateWindowsInputs()
    {
        using var enumerator = new MMDeviceEnumerator();
        string? defaultId = null;
        // A COMException with this one HRESULT is swallowed and leaves defaultId null, so no
        // endpoint is flagged as default; any other failure propagates.
        try { using var defaultDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia); defaultId = defaultDevice.ID; }
        catch (COMException exception) when (exception.HResult == unchecked((int)0x80070490)) { }
        var endpoints = new List<RecordingEndpoint>();
        // Each device is disposed as soon as its id and friendly name have been copied into the
        // record.
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            using (device) endpoints.Add(new(new(device.ID), device.FriendlyName, device.ID == defaultId));
        return DefaultFirst(endpoints);
    }

    /// <summary>
    /// Carries the original failure's message and inner exception, plus the canonical text of any
    /// disposal failures hit while unwinding a half-built session.
    /// </summary>
    internal sealed class CaptureInitializationException(
        Exception original,
        string? cleanupFailure) :
        IOException(original.Message, original)
    {
        public string? CleanupFailure { get; } = cleanupFailure;
    }

    /// <summary>
    /// Disposes the client, device and enumerator in that order, each in its own try so one failure
    /// cannot skip the rest; nulls are skipped. Disposal failures are joined into a single
    /// presentation text, which is both stored on the returned exception and attached to it after
    /// the main failure text.
    /// </summary>
    internal static CaptureInitializationException RetireFailedInitialization(
        Exception original,
        IDisposable? client,
        IDisposable? device,
        IDisposable? enumerator)
    {
        PresentationText? cleanup = null;
        foreach (var (label, semantic, resource) in new[]
        {
            ("client", "Recording.Retirement.Client", client),
            ("device", "Recording.Retirement.Device", device),
            ("enumerator", "Recording.Retirement.Enumerator", enumerator),
        })
        {
            try { resource?.Dispose(); }
            catch (Exception disposeFailure)
            {
                cleanup = RecordingResultPresentation.Join(cleanup,
                    PresentationText.Text(
                        "Recording.Retirement.InitializationDisposal",
                        $"Capture initialization {label} disposal failed: {disposeFailure.Message}",
                        PresentationText.Text(semantic, label),
                        ExceptionPresentation.For(disposeFailure)));
            }
        }
        var failure = RecordingResultPresentation.Initialization(
            new CaptureInitializationException(original, cleanup?.Canonical), cleanup);
        var presentation = PresentationText.Text(
            "Recording.Retirement.InitializationFailure",
            "Recording microphone initialization failed: " + original.Message,
            ExceptionPresentation.For(original));
        // The attached presentation puts the initialization failure first and the cleanup
        // failures, if any, after it.
        return ExceptionPresentation.Attach(failure,
            RecordingResultPresentation.Join(presentation, cleanup));
    }

    /// <summary>
    /// Timing of one packet: the device position and QPC value from GetBuffer, plus the Stopwatch
    /// timestamps taken just before acquisition and just after release.
    /// </summary>
    internal sealed record PacketPosition(
        long DevicePosition, long Qpc100ns, long AcquiredTicks, long ReleasedTicks);

    /// <summary>
    /// Sequential layout that VirtualQuery fills in; its size is passed with Marshal.SizeOf so the
    /// call knows how much to write.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryRegion
    {
        public nint BaseAddress;
        public nint AllocationBase;
        public uint AllocationProtect;
        public nuint RegionSize;
        public uint State, Protect, Type;
    }

    /// <summary>
    /// Call order is Start, then repeated ReadAvailable, then Stop and Dispose; Run follows that
    /// order and calls Stop only if Start was attempted.
    /// </summary>
    internal interface ICaptureSession : IDisposable
    {
        EndpointIdentity Endpoint { get; }
        WaveFormat Format { get; }
        /// <summary>
        /// These two members default to null, so a session that reports no configuration or packet
        /// timing still satisfies the interface.
        /// </summary>
        RecordingNativeConfiguration? Configuration => null;
        PacketPosition? LastPacket => null;
        void Start();
        void ReadAvailable(CapturedData receive);
        void Stop();
    }

    /// <summary>
    /// Receives one packet's bytes and flags; returning false tells ReadPackets to stop draining
    /// for this call.
    /// </summary>
    internal delegate bool CapturedData(
        ReadOnlySpan<byte> data, AudioClientBufferFlags flags);

    /// <summary>
    /// Minimal view of the native packet reader, so ReadPackets can be driven without a real audio
    /// client.
    /// </summary>
    internal interface ICapturePackets
    {
        int NextSize();
        nint Acquire(out int frames, out AudioClientBufferFlags flags,
            out long position, out long qpc);
        void Release(int frames);
    }

    private sealed class NativePackets(AudioCaptureClient packets) : ICapturePackets
    {
        public int NextSize() => packets.GetNextPacketSize();
        public nint Acquire(out int frames, out AudioClientBufferFlags flags,
            out long position, out long qpc) => packets.GetBuffer(out frames, out flags, out position, out qpc);
        public void Release(int frames) => packets.ReleaseBuffer(frames);
    }

    /// <summary>
    /// Owns one enumerator, device and audio client for a single explicit endpoint; the packet
    /// reader and copy buffer exist only after Start.
    /// </summary>
    private sealed class WindowsCaptureSession : ICaptureSession
    {
        private readonly MMDeviceEnumerator enumerator;
        private readonly MMDevice device;
        private readonly AudioClient client;
        private AudioCaptureClient? packets;
        private NativePackets? nativePackets;
        private byte[]? packetBuffer;
        public RecordingNativeConfiguration? Configuration { get; private set; }
        public PacketPosition? LastPacket { get; private set; }

        public EndpointIdentity Endpoint => new(device.ID);
        public WaveFormat Format { get; }

        /// <summary>
        /// Rejects an id that resolves to a different device, a render endpoint or an inactive
        /// endpoint instead of falling back to another microphone.
        /// </summary>
        public WindowsCaptureSession(EndpointIdentity endpoint)
        {
            // If any step throws, the fields not yet assigned are still null;
            // RetireFailedInitialization disposes whatever was created and the constructor
            // rethrows its CaptureInitializationException.
            try
            {
                enumerator = new();
                device = enumerator.GetDevice(endpoint.Value);
                if (device.ID != endpoint.Value || device.DataFlow != DataFlow.Capture ||
                    device.State != DeviceState.Active)
                    throw new IOException("The explicit recording microphone is unavailable or is not an active capture endpoint; no substitute selected.");
                client = device.AudioClient;
                // The device mix format is kept as delivered; Run converts it to a standard format
                // and derives the output format from it.
                Format = client.MixFormat;
            }
            catch (Exception exception)
            { throw RetireFailedInitialization(exception, client, device, enumerator); }
        }

        public void Start()
        {
            // Shared mode with a buffer duration of 500,000 in 100-nanosecond units (50 ms) and a
            // periodicity of zero.
            client.Initialize(AudioClientShareMode.Shared, AudioClientStreamFlags.None,
                500_000, 0, Format, Guid.Empty);
            packets = client.AudioCaptureClient;
            nativePackets = new(packets);
            // One frame-aligned byte array as large as the whole endpoint buffer, so any packet
            // fits. Example: 480 frames of 8-byte frames gives 3,840 bytes; checked makes an
            // overflow throw instead of wrapping.
            packetBuffer = new byte[checked(client.BufferSize * Format.BlockAlign)];
            // Snapshot of the negotiated settings, taken before the stream starts; Run copies it
            // into the result diagnostics.
            Configuration = new RecordingNativeConfiguration(
                "Shared", Format.SampleRate, Format.Channels, Format.BitsPerSample, Format.Encoding.ToString(),
                Format.BlockAlign, 500_000, client.BufferSize, client.DefaultDevicePeriod, client.MinimumDevicePeriod);
            client.Start();
        }
        public void ReadAvailable(CapturedData receive)
        {
            // Checked on every drain, so a device that is unplugged or disabled mid-take ends the
            // recording with an error.
            if (device.State != DeviceState.Active)
                throw new IOException("The recording microphone became unavailable.");
            // ReadPackets reports each packet's position before handing its bytes to receive, so
            // LastPacket always describes the packet currently being delivered.
            ReadPackets(nativePackets!, Format, packetBuffer!, receive, p => LastPacket = p);
        }
        public void Stop() => client.Stop();
        /// <summary>
        /// Nested finally blocks guarantee the device and enumerator are still disposed when an
        /// earlier Dispose throws.
        /// </summary>
        public void Dispose()
        {
            try { client.Dispose(); }
            finally
            {
                try { device.Dispose(); }
                finally { enumerator.Dispose(); }
            }
        }
    }

    /// <summary>
    /// Drains every packet currently queued. Each packet is released in a finally as soon as its
    /// bytes are copied into packetBuffer, and only then is receive called; the callback therefore
    /// never sees native memory and can be slow without holding a native buffer.
    /// </summary>
    internal static void ReadPackets(
        ICapturePackets packets,
        WaveFormat format,
        byte[] packetBuffer,
        CapturedData receive,
        Action<PacketPosition> position)
    {
        while (packets.NextSize() > 0)
        {
            var acquiredAt = Stopwatch.GetTimestamp();
            var source = packets.Acquire(out var frames, out var flags, out var devicePosition, out var qpc);
            // A zero-frame acquisition ends the drain right away.
            if (frames == 0) return;
            try
            {
                // Negative counts, a zero alignment or a packet larger than packetBuffer are
                // rejected before any copy. Example: 480 frames × 8 bytes = 3,840 bytes, which
                // must not exceed packetBuffer.Length.
                if (frames < 0 || format.BlockAlign <= 0)
                    throw new InvalidDataException("Capture returned an unsafe native frame count or alignment.");
                var bytes = checked(frames * format.BlockAlign);
                if (bytes > packetBuffer.Length)
                    throw new InvalidDataException("Capture packet exceeds the actual native buffer capacity.");
                // Silent packets are zero-filled without reading the native pointer at all; the
                // driver's bytes for them are ignored.
                if ((flags & AudioClientBufferFlags.Silent) != 0) Array.Clear(packetBuffer, 0, bytes);
                else
                {
                    // Checked right before the copy so an unreadable pointer raises
                    // InvalidDataException instead of faulting the process.
                    ValidateReadableBuffer(source, bytes);
                    Marshal.Copy(source, packetBuffer, 0, bytes);
                }
            }
            finally { packets.Release(frames); }
            // Recorded after release, so ReleasedTicks minus AcquiredTicks spans the whole
            // acquire, copy and release.
            position(new(devicePosition, qpc, acquiredAt, Stopwatch.GetTimestamp()));
            if (!receive(packetBuffer.AsSpan(0, frames * format.BlockAlign), flags)) break;
        }
    }

    /// <summary>
    /// Walks the range [address, address + bytes) one memory region at a time. Each region must be
    /// committed, not a guard page, and have a low protection byte from a fixed list, or the buffer
    /// is refused.
    /// </summary>
    private static void ValidateReadableBuffer(nint address, int bytes)
    {
        const uint memoryCommit = 0x00001000, pageGuard = 0x00000100;
        if (address == 0 || bytes <= 0)
            throw new InvalidDataException("Capture returned an invalid native PCM buffer.");
        var cursor = unchecked((nuint)address);
        // checked makes a range that would wrap past the top of the address space throw.
        var end = checked(cursor + unchecked((nuint)bytes));
        while (cursor < end)
        {
            var unreadable = VirtualQuery(unchecked((nint)cursor), out var region,
                unchecked((nuint)Marshal.SizeOf<MemoryRegion>())) == 0 ||
                region.State != memoryCommit || (region.Protect & pageGuard) != 0 ||
                (region.Protect & 0xFF) is not (0x02 or 0x04 or 0x08 or 0x20 or 0x40 or 0x80);
            if (unreadable)
                throw new InvalidDataException("Capture returned an unreadable native PCM buffer.");
            // Jumps to the end of the region containing the cursor. Example: a 3,840-byte buffer
            // starting 1,024 bytes before a region boundary takes two queries.
            var next = checked(unchecked((nuint)region.BaseAddress) + region.RegionSize);
            // A region end that does not move forward is refused, so the loop cannot spin forever.
            if (next <= cursor)
                throw new InvalidDataException("Capture returned an invalid native PCM range.");
            cursor = next;
        }
    }

    /// <summary>
    /// Extensible formats are reduced to their plain equivalent; Run then checks that block
    /// alignment and byte rate survived the conversion.
    /// </summary>
    internal static WaveFormat StandardFormat(WaveFormat format) =>
        format is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : format;

    /// <summary>
    /// Accepts only mono or stereo, a positive rate, 8, 16, 24 or 32 bits, and consistent block
    /// alignment and byte rate. PCM16 stays PCM16; 8- and 24-bit PCM become float32; 32-bit float
    /// stays float32; 32-bit integer PCM is refused. Example: 48 kHz stereo 24-bit (block 6,
    /// 288,000 bytes/s) becomes float32 stereo with block 8.
    /// </summary>
    internal static WaveFormat RecordingOutputFormat(WaveFormat input)
    {
        var channels = input.Channels is 1 or 2;
        var sampleRate = input.SampleRate > 0;
        var depth = input.BitsPerSample is 8 or 16 or 24 or 32;
        if (!channels || !sampleRate || !depth ||
            input.BlockAlign != input.Channels * input.BitsPerSample / 8 ||
            input.AverageBytesPerSecond != (long)input.SampleRate * input.BlockAlign)
            throw new InvalidDataException("Recording requires a consistent mono/stereo PCM microphone format.");
        if (input.Encoding == WaveFormatEncoding.Pcm &&
            input.BitsPerSample is 8 or 16 or 24)
            return input.BitsPerSample == 16
                ? new WaveFormat(input.SampleRate, 16, input.Channels)
                : WaveFormat.CreateIeeeFloatWaveFormat(input.SampleRate, input.Channels);
        if (input.Encoding == WaveFormatEncoding.IeeeFloat && input.BitsPerSample == 32)
            return WaveFormat.CreateIeeeFloatWaveFormat(input.SampleRate, input.Channels);
        throw new InvalidDataException(
            "This microphone's representation cannot be stored losslessly in the supported PCM16/float32 WAV source format.");
    }

    /// <summary>
    /// Writes one block in the format RecordingOutputFormat chose for input; the conversion is
    /// exact because 8- and 24-bit integers fit in a float's 24-bit mantissa.
    /// </summary>
    private static void WriteLossless(
        WaveFileWriter writer, ReadOnlySpan<byte> data, WaveFormat input)
    {
        // Float input is scanned first, so a block containing NaN or infinity fails whole and
        // nothing of it is written.
        if (input.Encoding == WaveFormatEncoding.IeeeFloat)
            for (var offset = 0; offset < data.Length; offset += 4)
                if (!float.IsFinite(BitConverter.Int32BitsToSingle(
                        BinaryPrimitives.ReadInt32LittleEndian(data[offset..]))))
                    throw new InvalidDataException("The microphone supplied nonfinite audio data.");
        // 16-bit PCM and 32-bit float already match the output format and are written byte for
        // byte.
        if (input.BitsPerSample is 16 or 32)
        {
            writer.Write(data.ToArray(), 0, data.Length);
            return;
        }
        var sourceBytes = input.BitsPerSample / 8;
        // Each source sample becomes one 4-byte float. Example: 600 bytes of 24-bit data give 200
        // samples and an 800-byte output.
        var converted = new byte[checked(data.Length / sourceBytes * 4)];
        for (int read = 0, write = 0; read < data.Length; read += sourceBytes, write += 4)
        {
            const float denominator = 8_388_608f;
            // 8-bit samples are unsigned around 128; 24-bit samples are assembled little-endian
            // and sign-extended by shifting left then arithmetically right by 8. Example: bytes 00
            // 00 80 give 0x800000, sign-extended to −8,388,608, which divided by 8,388,608 is
            // −1.0.
            float sample = (sourceBytes == 1
                ? data[read] - 128
                : (data[read] | data[read + 1] << 8 | data[read + 2] << 16) << 8 >> 8) /
                (sourceBytes == 1 ? 128f : denominator);
            BinaryPrimitives.WriteInt32LittleEndian(converted.AsSpan(write), BitConverter.SingleToInt32Bits(sample));
        }
        writer.Write(converted, 0, converted.Length);
    }

    /// <summary>
    /// Returns peak and RMS of one block, clamped to 0..1, over every sample of every channel;
    /// frames is passed through unchanged. Example: float samples 0.5 and −0.5 give peak 0.5 and
    /// RMS sqrt((0.25 + 0.25) / 2) = 0.5.
    /// </summary>
    internal static RecordingSignal MeasureSignal(
        ReadOnlySpan<byte> data, WaveFormat format, long frames, bool silent)
    {
        // Silent or empty blocks report zero level without decoding anything.
        if (silent || data.IsEmpty) return new(frames, 0, 0);
        var bytes = format.BitsPerSample / 8;
        double sum = 0;
        float peak = 0;
        for (var offset = 0; offset < data.Length; offset += bytes)
        {
            var sample = format.Encoding == WaveFormatEncoding.IeeeFloat
                ? BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(data[offset..]))
                : bytes switch
                {
                    2 => BinaryPrimitives.ReadInt16LittleEndian(data[offset..]) / 32768f,
                    1 => (data[offset] - 128) / 128f,
                    _ => ((data[offset] | data[offset + 1] << 8 | data[offset + 2] << 16) << 8 >> 8) /
                        8_388_608f,
                };
            peak = Math.Max(peak, Math.Abs(sample));
            sum += (double)sample * sample;
        }
        return new(frames, Math.Clamp(peak, 0, 1),
            (float)Math.Clamp(Math.Sqrt(sum / (data.Length / bytes)), 0, 1));
    }

    /// <summary>
    /// Appends a message with "; " as separator, starting the chain when nothing has failed yet.
    /// </summary>
    private static string? Join(string? first, string next) => first is null ? next : first + "; " + next;

    /// <summary>
    /// One recording's lifecycle. The constructor starts Run on a long-running task. Other threads
    /// only set flags through Stop or Cancel and read State, with all shared fields guarded by
    /// sync; Run alone owns native and file resources and sets terminal when it finishes.
    /// </summary>
    private sealed class CaptureOperation : IAudioRecordingOperation
    {
        public RecordingCaptureRequest Request { get; }
        private readonly object sync = new();
        /// <summary>
        /// Completed by the first Stop or Cancel so the capture loop's short wait returns at once
        /// instead of timing out.
        /// </summary>
        private readonly TaskCompletionSource intent = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly Action<RecordingCaptureState> changed;
        private readonly long traceOrigin = Stopwatch.GetTimestamp();
        /// <summary>
        /// Diagnostic events, guarded by locking the list itself rather than sync, so tracing never
        /// contends with state reads.
        /// </summary>
        private readonly List<RecordingTraceEvent> trace = new(2048);
        private int omittedEvents;
        private RecordingCaptureState state;
        /// <summary>
        /// stop ends capture; cancelled additionally discards the take; terminal makes later Stop
        /// or Cancel calls no-ops.
        /// </summary>
        private bool stop, cancelled, terminal;

        public RecordingCaptureState State { get { lock (sync) return state; } }
        public Task<RecordingCaptureResult> Completion { get; }

        internal CaptureOperation(RecordingCaptureRequest request, Action<RecordingCaptureState> changed,
            Func<EndpointIdentity, ICaptureSession> open, string root)
        {
            Request = request;
            this.changed = changed;
            state = new(request, RecordingCaptureStage.Starting, 0, 0, 0, null);
            Completion = Task.Factory.StartNew(() => Run(open, root),
                CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        public void Stop() => RequestStop(false);
        public void Cancel() => RequestStop(true);
        /// <summary>
        /// The first request moves the stage to Stopping; a later Cancel can still upgrade an
        /// earlier Stop to a discard, since cancelled is only ever ORed on.
        /// </summary>
        private void RequestStop(bool cancel)
        {
            lock (sync)
            {
                if (terminal) return;
                Trace(cancel ? "CancelRequest" : "StopRequest");
                stop = true; cancelled |= cancel;
                state = state with { Stage = RecordingCaptureStage.Stopping };
                intent.TrySetResult();
            }
        }

        private bool ShouldStop { get { lock (sync) return stop; } }
        private bool ShouldDiscard { get { lock (sync) return cancelled; } }

        /// <summary>
        /// Appends one timestamped event, with ticks relative to traceOrigin so they read as
        /// offsets from the operation's start.
        /// </summary>
        private void Trace(
            string phase, long frames = 0, AudioClientBufferFlags flags = 0,
            PacketPosition? packet = null, Exception? error = null)
        {
            lock (trace)
            {
                var diagnostic = phase is "Packet" or "DrainStart" or "DrainEnd" or "ObserverStart" or
                    "ObserverEnd" or "DataDiscontinuity" or "TimestampError" or
                    "DevicePositionDiscontinuity" or "DevicePositionUnavailable";
                // The list holds at most 8,192 events, but high-frequency diagnostic phases stop
                // at 8,128, keeping the last 64 slots for lifecycle events such as stop, failure
                // and retirement; anything beyond that is only counted in omittedEvents.
                if (trace.Count >= (diagnostic ? 8_128 : 8_192))
                {
                    omittedEvents++;
                    return;
                }
                trace.Add(new(
                    Stopwatch.GetTimestamp() - traceOrigin, phase, frames, (int)flags,
                    packet?.DevicePosition, packet?.Qpc100ns,
                    packet?.AcquiredTicks - traceOrigin, packet?.ReleasedTicks - traceOrigin,
                    error?.HResult));
            }
        }

        /// <summary>
        /// While a stop is pending and the operation is not terminal, any published stage is
        /// overridden to Stopping. The observer runs outside the lock and receives the state as
        /// re-read after the update.
        /// </summary>
        private void Publish(RecordingCaptureState next)
        {
            lock (sync) state = next with { Stage = stop && !terminal ? RecordingCaptureStage.Stopping : next.Stage };
            changed(State);
        }

        /// <summary>
        /// Producer side of the capture: sets everything up, drains packets until stop, budget or
        /// deadline, then retires resources in a fixed order. Every failure becomes text in failure
        /// or retirementFailure instead of escaping, so Completion always yields a result.
        /// </summary>
        private RecordingCaptureResult Run(Func<EndpointIdentity, ICaptureSession> open, string root)
        {
            ICaptureSession? session = null;
            WaveFileWriter? writer = null;
            TemporarySource? source = null;
            WaveFormat? output = null;
            string? directory = null, wav = null, failure = null;
            PresentationText? retirementFailure = null;
            RecordingNativeConfiguration? configuration = null;
            long frames = 0, budget = 0;
            int sampleRate = 0;
            var started = false;
            Channel<ReadOnlyMemory<byte>>? captured = null;
            Task? processing = null;
            Exception? consumerError = null;
            long receivedFrames = 0;
            long? nextPosition = null;
            Trace("StartRequest");
            try
            {
                // A Stop or Cancel that arrives before the worker starts skips opening the device
                // entirely.
                if (!ShouldStop)
                {
                    session = open(Request.Endpoint);
                    Trace("DeviceOpened");
                    // A session that resolved to another endpoint is refused, never recorded from.
                    if (session.Endpoint != Request.Endpoint)
                        throw new IOException("Capture resolved a different endpoint; no substitute permitted.");
                    var input = StandardFormat(session.Format);
                    if (input.BlockAlign != session.Format.BlockAlign ||
                        input.AverageBytesPerSecond != session.Format.AverageBytesPerSecond)
                        throw new InvalidDataException("The microphone's extensible format has inconsistent frame alignment.");
                    output = RecordingOutputFormat(input);
                    sampleRate = input.SampleRate;
                    // budget is the hard frame limit derived from the request speed and the source
                    // rate; zero means not even one frame fits.
                    budget = RecordingDuration.MaximumFrames(Request.Speed, sampleRate);
                    if (budget == 0)
                        throw new InvalidDataException("The recording limit is shorter than one source frame at this microphone's sample rate.");
                    // Refuses budgets whose finished WAV data would exceed this fixed size, before
                    // any buffer or file is created.
                    if (budget * output.BlockAlign > 4_294_967_195L)
                        throw new InvalidDataException("The microphone format exceeds the supported finite WAV size.");
                    // The whole take is preallocated at the source frame size. Example: a budget
                    // of 480,000 frames with 6-byte frames needs 2,880,000 bytes; a size beyond
                    // the int range throws through checked. Each packet gets its own slice, so the
                    // consumer can read a slice while later packets land elsewhere.
                    var pcm = new byte[checked((int)(budget * input.BlockAlign))];
                    Directory.CreateDirectory(root);
                    // Request id plus a fresh Guid, so repeated takes for the same request never
                    // share a folder.
                    directory = Path.Combine(root, Request.Id.ToString("N") + "-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(directory);
                    wav = Path.Combine(directory, "capture.wav");
                    writer = new(wav, output);
                    if (!ShouldStop)
                    {
                        // Up to 1,024 pending blocks. The producer uses TryWrite, so a full
                        // channel fails the take instead of blocking the capture loop.
                        captured = Channel.CreateBounded<ReadOnlyMemory<byte>>(
                            new BoundedChannelOptions(1024)
                        { SingleReader = true, SingleWriter = true,
                            FullMode = BoundedChannelFullMode.Wait });
                        var started_gate = new TaskCompletionSource(
                            TaskCreationOptions.RunContinuationsAsynchronously);
                        // Consumer task: waits for native start, publishes Capturing, then writes
                        // and reports each block in order. Any exception is stored in
                        // consumerError and turned into a stop request, which also ends the
                        // producer loop.
                        processing = Task.Run(async () =>
                        {
                        try
                        {
                            // If native start fails, this gate is cancelled and the await throws
                            // TaskCanceledException, which the finally block does not report as a
                            // processing failure.
                            await started_gate.Task.ConfigureAwait(false);
                            Trace("ObserverStart");
                            Publish(new(Request, RecordingCaptureStage.Capturing, frames, sampleRate, budget, null));
                            Trace("ObserverEnd");
                            await foreach (var block in captured.Reader.ReadAllAsync().ConfigureAwait(false))
                            {
                                // After Cancel, blocks still queued are dropped instead of
                                // written.
                                if (ShouldDiscard) break;
                                WriteLossless(writer, block.Span, input);
                                frames += block.Length / input.BlockAlign;
                                Trace("ObserverStart", frames);
                                Publish(new(Request, RecordingCaptureStage.Capturing, frames, sampleRate, budget, null)
                                { Signal = MeasureSignal(block.Span, input, frames, false) });
                                Trace("ObserverEnd", frames);
                            }
                        }
                        catch (Exception processingFailure) { Trace("ProcessingFailure", frames, error: processingFailure); consumerError = processingFailure; RequestStop(false); }
                        });
                        try
                        {
                            // Set before Start so Stop is attempted in the finally block even when
                            // Start throws part-way through.
                            started = true;
                            Trace("NativeStartRequest");
                            session.Start();
                            configuration = session.Configuration;
                            Trace("NativeStartAcknowledged");
                            started_gate.TrySetResult();
                        }
                        catch { started_gate.TrySetCanceled(); throw; }
                        var clock = Stopwatch.StartNew();
                        // Called by ReadPackets for every packet. It traces flags and
                        // device-position continuity, copies at most the remaining budget into the
                        // next pcm slice and queues that slice. Returning false ends the current
                        // drain.
                        var receive = new CapturedData((data, flags) =>
                        {
                            if (ShouldStop || receivedFrames == budget) return false;
                            var packet = session.LastPacket;
                            Trace("Packet", data.Length / input.BlockAlign, flags, packet);
                            if ((flags & AudioClientBufferFlags.DataDiscontinuity) != 0)
                                 Trace("DataDiscontinuity", data.Length / input.BlockAlign, flags, packet);
                            if ((flags & AudioClientBufferFlags.TimestampError) != 0)
                                 Trace("TimestampError", data.Length / input.BlockAlign, flags, packet);
                            if (data.Length % input.BlockAlign != 0)
                                throw new InvalidDataException("Capture returned an incomplete source frame.");
                            // Continuity is tracked only across packets with a usable timestamp;
                            // the next expected position is this position plus this packet's
                            // frames. Example: position 9,600 with 480 frames expects 10,080 next.
                            if (packet is not null && (flags & AudioClientBufferFlags.TimestampError) == 0)
                            {
                                if (nextPosition is long expected &&
                                    packet.DevicePosition != expected)
                                    Trace("DevicePositionDiscontinuity",
                                        data.Length / input.BlockAlign, flags, packet);
                                if (packet.DevicePosition >= 0 && packet.DevicePosition <=
                                    long.MaxValue - (data.Length / input.BlockAlign))
                                    nextPosition = packet.DevicePosition + data.Length / input.BlockAlign;
                                else { nextPosition = null; Trace("DevicePositionUnavailable", 0, flags, packet); }
                            }
                            else nextPosition = null;
                            if (data.IsEmpty) return !ShouldStop;
                            // The final packet is cut to fit the budget. Example: budget 48,000,
                            // 47,900 already received and a 480-frame packet gives available =
                            // 100.
                            var available = (int)Math.Min(
                                data.Length / input.BlockAlign, budget - receivedFrames);
                            var incoming = data[..checked(available * input.BlockAlign)];
                            var block = pcm.AsMemory(checked((int)(receivedFrames * input.BlockAlign)), incoming.Length);
                            // Silent packets store digital silence: 128 for unsigned 8-bit
                            // samples, 0 otherwise.
                            if ((flags & AudioClientBufferFlags.Silent) != 0)
                                block.Span.Fill(input.BitsPerSample == 8 ? (byte)128 : (byte)0);
                            else incoming.CopyTo(block.Span);
                            if (!captured.Writer.TryWrite(block))
                                throw new IOException("Recording processing could not keep up with the finite capture buffer; the take was discarded.");
                            receivedFrames += available;
                            return !ShouldStop && receivedFrames < budget;
                        });
                        // Also ends at the MaximumSeconds wall-clock deadline. Between drains it
                        // waits up to 5 ms, and Stop or Cancel cuts that wait short.
                        while (!ShouldStop && receivedFrames < budget && clock.Elapsed.TotalSeconds < Request.MaximumSeconds)
                        {
                            Trace("DrainStart", receivedFrames);
                            session.ReadAvailable(receive);
                            Trace("DrainEnd", receivedFrames);
                            if (receivedFrames < budget && !ShouldStop) intent.Task.Wait(5);
                        }
                        // When the deadline ended the loop, one more drain collects packets
                        // already queued; any remaining shortfall is only traced, not treated as
                        // an error.
                        if (!ShouldStop && receivedFrames < budget && configuration is not null)
                        {
                            Trace("AutomaticDeadlineDrain", receivedFrames);
                            session.ReadAvailable(receive);
                            if (!ShouldStop && receivedFrames < budget)
                                Trace("AutomaticDeadlineFrameShortfall", budget - receivedFrames);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // The trace keeps the inner exception's HResult when there is one.
                Trace("CaptureFailure", receivedFrames, error: exception.InnerException ?? exception);
                failure = "Recording failed: " + exception.Message;
                if (exception is CaptureInitializationException initialization)
                    retirementFailure = RecordingResultPresentation.InitializationCleanup(
                        exception, initialization.CleanupFailure);
            }
            finally
            {
                // Sets the stop flag so a Capturing publish racing with shutdown reports Stopping.
                if (!ShouldStop) RequestStop(false);
                // Retirement order matters: stop and dispose the native session, complete the
                // channel, wait for the consumer, and only then dispose the writer, since the
                // consumer is still writing to it until joined.
                if (started)
                {
                    try
                    {
                        Trace("NativeStopRequest", receivedFrames);
                        session!.Stop();
                        Trace("NativeStopCompleted", receivedFrames);
                    }
                    catch (Exception exception)
                    {
                        Trace("NativeStopFailure", error: exception);
                        retirementFailure = RecordingResultPresentation.Join(retirementFailure,
                            PresentationText.Text("Recording.Retirement.Stop", "Capture stop failed: " + exception.Message,
                                ExceptionPresentation.For(exception)));
                        failure = Join(failure, "Capture stop failed: " + exception.Message);
                    }
                }
                if (session is not null)
                    try { session.Dispose(); Trace("NativeResourcesReleased", receivedFrames); }
                    catch (Exception exception)
                    {
                        Trace("NativeDisposeFailure", error: exception);
                        retirementFailure = RecordingResultPresentation.Join(retirementFailure,
                            PresentationText.Text("Recording.Retirement.Disposal", "Capture resource disposal failed: " + exception.Message,
                                ExceptionPresentation.For(exception)));
                        failure = Join(failure, "Capture resource disposal failed: " + exception.Message);
                    }
                captured?.Writer.TryComplete();
                if (processing is not null) processing.GetAwaiter().GetResult();
                Trace("ProcessingJoined", frames);
                // A cancelled gate only means native start failed, which is already reported, so
                // it is not counted twice.
                if (consumerError is not null && consumerError is not TaskCanceledException)
                    failure = Join(failure, "Recording processing failed: " + consumerError.Message);
                // Disposing the writer finalizes the WAV header; a failure here fails the take.
                if (writer is not null) try { writer.Dispose(); }
                    catch (Exception exception) { failure = Join(failure, "Capture WAV finalization failed: " + exception.Message); }
            }
            bool cancelled;
            lock (sync) cancelled = this.cancelled;
            // The finished file is re-read: it must hold exactly frames × output block bytes,
            // within the budget, in exactly the output format. Only then does a TemporarySource
            // take ownership of the file and folder.
            if (failure is null && !cancelled)
                try
                {
                    if (frames <= 0 || wav is null || output is null)
                        throw new InvalidDataException("The recording contains no captured audio frames.");
                    using var reader = new WaveFileReader(wav);
                    if (frames > budget || reader.Length != checked(frames * output.BlockAlign) ||
                        !reader.WaveFormat.Equals(output))
                        throw new InvalidDataException("The finalized recording has inconsistent source frames, format or recording limit.");
                    source = new(wav, directory!, frames, sampleRate, output.Channels);
                    Trace("WavValidated", frames);
                }
                catch (Exception exception) { failure = "Recording finalization failed: " + exception.Message; }
            // Without a source, the WAV and its folder are removed here. The folder delete is
            // non-recursive, so any other file left in it makes this step fail and be reported.
            if (source is null && directory is not null)
                try { if (wav is not null && File.Exists(wav)) File.Delete(wav); Directory.Delete(directory); }
                catch (Exception exception)
                {
                    retirementFailure = RecordingResultPresentation.Join(retirementFailure,
                        PresentationText.Text("Recording.Retirement.Temporary", "Temporary recording cleanup failed: " + exception.Message,
                            ExceptionPresentation.For(exception)));
                    failure = Join(failure, "Temporary recording cleanup failed: " + exception.Message);
                }
            TemporarySource? doomed = null;
            // A Cancel that arrived after validation still discards the take. Setting terminal
            // here makes every later Stop or Cancel a no-op; the stage is Failed if any failure
            // text exists, otherwise Cancelled or Captured.
            lock (sync)
            {
                if (this.cancelled && source is not null) { doomed = source; source = null; }
                terminal = true;
                state = new(Request, failure is not null ? RecordingCaptureStage.Failed :
                    this.cancelled ? RecordingCaptureStage.Cancelled : RecordingCaptureStage.Captured,
                    frames, sampleRate, budget, failure);
            }
            if (doomed is not null) try { doomed.Dispose(); }
                catch (Exception exception)
                {
                    failure = Join(failure, "Cancelled recording cleanup failed: " + exception.Message);
                    retirementFailure = RecordingResultPresentation.Join(retirementFailure,
                        PresentationText.Text("Recording.Retirement.Cancelled", "Cancelled recording cleanup failed: " + exception.Message,
                            ExceptionPresentation.For(exception)));
                    lock (sync) state = state with { Stage = RecordingCaptureStage.Failed, Detail = failure };
                }
            // The final state is delivered once. If the observer throws, a kept take is deleted
            // and the stage becomes Failed with the observer's message.
            try { changed(State); }
            catch (Exception observerFailure)
            {
                if (source is not null)
                {
                    try { source.Dispose(); }
                    catch (Exception cleanupFailure)
                    {
                        retirementFailure = RecordingResultPresentation.Join(retirementFailure,
                            PresentationText.Text("Recording.Retirement.Temporary", "Temporary recording cleanup failed: " + cleanupFailure.Message,
                                ExceptionPresentation.For(cleanupFailure)));
                        failure = Join(failure, "Temporary recording cleanup failed: " + cleanupFailure.Message);
                    }
                    source = null;
                }
                lock (sync)
                {
                    state = state with { Stage = RecordingCaptureStage.Failed, Detail =
                        Join(failure, "Recording observer failed: " + observerFailure.Message) };
                }
            }
            Trace(retirementFailure is null ? "Retired" : "RetirementUnconfirmed", frames);
            // Resources count as retired only when no stop, disposal or cleanup step failed.
            // Diagnostics carry the Stopwatch frequency so the relative tick values can be
            // converted to time.
            return RecordingResultPresentation.Capture(new(State, source) {
                ResourcesRetired = retirementFailure is null,
                RetirementError = retirementFailure?.Canonical,
                Diagnostics = new(Request.Id, traceOrigin, Stopwatch.Frequency,
                    configuration, trace.ToArray(), omittedEvents) }, retirementFailure);
        }
    }

    /// <summary>
    /// Owns a validated WAV and its folder until disposed. Dispose deletes the file, then the
    /// folder without recursion; the flag is set last, so a failed delete leaves it retryable.
    /// </summary>
    private sealed class TemporarySource(string path, string directory, long frames, int sampleRate, int channels)
        : IRecordedAudioSource
    {
        private bool disposed;
        public string Path { get; } = path;
        public long Frames { get; } = frames;
        public int SampleRate { get; } = sampleRate;
        public int Channels { get; } = channels;
        public void Dispose()
        {
            if (disposed) return;
            if (File.Exists(Path)) File.Delete(Path);
            Directory.Delete(directory!, false);
            disposed = true;
        }
    }
}
