/*
 * Runs cover-image normalization as a queue with at most one active and one pending request, kept
 * in static fields shared by every codec instance and guarded by QueueGate. A newer request
 * replaces any unstarted one and cancels the active one. Each execution gets its own operation id.
 * An unresolved containment failure blocks all new work until RecoverWorkerResourcesAsync succeeds
 * for that id. Worker replies are read as a 24-byte start receipt, a 40-byte header, then a PNG
 * body that must end the stream.
 */
using System.Buffers.Binary;
using NorreVio.Core.Contracts;

namespace NorreVio.Cover.Windows;

public sealed partial class WindowsProfileCoverCodec : IProfileCoverCodec
{
    private static readonly object QueueGate = new();
    private static Request? active;
    private static Request? pending;
    private static Guid? containmentUnresolved;
    private sealed class Request(WindowsProfileCoverCodec codec, byte[] bytes, CancellationToken cancellation, bool screenshot)
    {
        internal readonly WindowsProfileCoverCodec Codec = codec; internal readonly byte[] Bytes = bytes; internal readonly bool Screenshot = screenshot;
        /// <summary>
        /// Linked to the caller's token, so either the caller's cancellation or Stop.Cancel from a
        /// newer request ends the work.
        /// </summary>
        internal readonly CancellationTokenSource Stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        /// <summary>
        /// Continuations run asynchronously, so completing a request inside the lock does not run
        /// awaiting callers' code inline.
        /// </summary>
        internal readonly TaskCompletionSource<CoverCodecResult> Completion = new(TaskCreationOptions.RunContinuationsAsynchronously); internal bool Superseded;
    }
    private string? workerPath; private string? workerSha256;
    private readonly CoverWorkerReceipts receipts;
    private const int InputLimit = 16 * 1024 * 1024;
    public WindowsProfileCoverCodec(string workerPath, string workerSha256, string resourceReceiptDirectory)
    {
        this.workerPath = workerPath; this.workerSha256 = workerSha256; receipts = new(resourceReceiptDirectory);
    }
    public async Task<CoverCodecResult> RecoverWorkerResourcesAsync(Guid operationId)
    {
        var result = await receipts.Recover(operationId).ConfigureAwait(false);
        // The block is lifted only when recovery reports no failure and the id matches the
        // blocking operation; recovering any other id leaves it in place.
        if (result.Failure == CoverFailure.None) lock (QueueGate) if (containmentUnresolved is { } unresolved && unresolved == operationId) containmentUnresolved = null;
        return result;
    }
    public Task<CoverCodecResult> NormalizeAsync(ReadOnlyMemory<byte> source, CancellationToken cancellation = default)
        => Queue(source, cancellation, false);
    public Task<CoverCodecResult> NormalizeScreenshotAsync(ReadOnlyMemory<byte> source, CancellationToken cancellation = default)
        => Queue(source, cancellation, true);
    private Task<CoverCodecResult> Queue(ReadOnlyMemory<byte> source, CancellationToken cancellation, bool screenshot)
    {
        // Empty input or input over 16 MiB is rejected before queuing and never reaches the
        // worker.
        if (source.Length == 0 || source.Length > InputLimit)
            return Task.FromResult(new CoverCodecResult(CoverFailure.WorkerFrame, null));
        if (cancellation.IsCancellationRequested)
            return Task.FromResult(new CoverCodecResult(CoverFailure.TimedOut, null));
        lock (QueueGate)
        {
            // While an earlier operation is unresolved, every new request fails at once with a
            // Platform failure that carries that operation id.
            if (containmentUnresolved is not null)
                return Task.FromResult(CoverResultPresentation.Codec(new(CoverFailure.Platform,
                    null, "Earlier broker failure has no verified decoder termination receipt: " + containmentUnresolved), "Cover.Worker.UnverifiedTermination",
                    containmentUnresolved.Value.ToString("D")));
            // Coalesce unstarted work.
            if (pending is not null)
            {
                // The replaced waiting request completes as Superseded, so at most one request is
                // ever pending.
                pending.Completion.SetResult(new(CoverFailure.Superseded, null));
                pending.Stop.Dispose();
                pending = null;
            }
            var request = new Request(this, source.ToArray(), cancellation, screenshot);
            // For example, if A is active and B arrives, B waits and A is cancelled. If C then
            // arrives, B completes as Superseded and C waits.
            if (active is null) { active = request; _ = Drain(request); }
            else { pending = request; active.Superseded = true; active.Stop.Cancel(); }
            return request.Completion.Task;
        }
    }
    private async Task<CoverCodecResult> Execute(byte[] bytes, CancellationToken cancellation, bool screenshot)
    {
        // A fresh id is stamped on the result so a later recovery call can target this exact
        // execution.
        var operation = Guid.NewGuid();
        var result = await ExecuteOwned(bytes, cancellation, operation, screenshot).ConfigureAwait(false);
        return CoverResultPresentation.Codec(result with { WorkerOperationId = operation }, CoverResultPresentation.For(result));
    }
    private static async Task<(byte[] Header, byte[] Png)> ReadReply(Stream stream, Action<int, long> decoderStarted, bool screenshot, CancellationToken cancellation)
    {
        var start = new byte[24];
        await stream.ReadExactlyAsync(start, cancellation).ConfigureAwait(false);
        if (BinaryPrimitives.ReadUInt32LittleEndian(start) != 0x53564343u)
            throw ExceptionPresentation.Attach<InvalidDataException>(new InvalidDataException("Invalid decoder start receipt."),
                PresentationText.Text("Cover.Worker.StartReceipt", "Invalid decoder start receipt."));
        // Bytes 20–23 must be zero. When the value at offset 4 is nonzero, the value at offset 16
        // must equal 1.
        if (BinaryPrimitives.ReadUInt32LittleEndian(start.AsSpan(20)) != 0 ||
            (BinaryPrimitives.ReadUInt32LittleEndian(start.AsSpan(4)) != 0 && BinaryPrimitives.ReadUInt32LittleEndian(start.AsSpan(16)) != 1))
            throw ExceptionPresentation.Attach<InvalidDataException>(new InvalidDataException("Invalid decoder resource ownership receipt."),
                PresentationText.Text("Cover.Worker.OwnershipReceipt", "Invalid decoder resource ownership receipt."));
        // The checked cast throws OverflowException when the value at offset 4 exceeds
        // int.MaxValue.
        decoderStarted(checked((int)BinaryPrimitives.ReadUInt32LittleEndian(start.AsSpan(4))), BinaryPrimitives.ReadInt64LittleEndian(start.AsSpan(8)));
        var header = new byte[40];
        await stream.ReadExactlyAsync(header, cancellation).ConfigureAwait(false);
        // The body length sits at header offset 16. It is capped at 8 MiB, or 32 MiB for
        // screenshots, before any buffer is allocated.
        int length = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(16)));
        if (BinaryPrimitives.ReadUInt32LittleEndian(header) != 0x32564343u || length < 0 ||
            length > (screenshot ? 32 : 8) * 1024 * 1024)
            throw ExceptionPresentation.Attach<InvalidDataException>(new InvalidDataException("Invalid worker reply envelope."),
                PresentationText.Text("Cover.Worker.ReplyEnvelope", "Invalid worker reply envelope."));
        var png = new byte[length];
        await stream.ReadExactlyAsync(png, cancellation).ConfigureAwait(false);
        // A further one-byte read must hit end of stream; any extra byte rejects the whole reply.
        if (await stream.ReadAsync(new byte[1], cancellation).ConfigureAwait(false) != 0)
            throw ExceptionPresentation.Attach<InvalidDataException>(new InvalidDataException("Trailing worker output."),
                PresentationText.Text("Cover.Worker.TrailingOutput", "Trailing worker output."));
        return (header, png);
    }
    private static async Task<byte[]> ReadBoundedError(Stream stream, CancellationToken cancellation)
    {
        var data = new byte[1024];
        int used = await stream.ReadAsync(data, cancellation).ConfigureAwait(false);
        // A single read of up to 1024 bytes, trimmed to the count actually read, so a longer error
        // message comes back cut short.
        return data[..used];
    }
}
