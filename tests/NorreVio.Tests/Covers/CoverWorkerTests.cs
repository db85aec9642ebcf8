/*
 * Runs the cover worker as a child process and reads each reply as the codec does, checking the
 * reply against the launched process. Images are drawn with SkiaSharp, red on the left and blue on
 * the right, so sampling one pixel on each side shows that scaling and rotation kept the picture's
 * orientation. Refused inputs are checked by exit code, standard error and reply length. The last
 * two tests call the codec and CoverWorkerReceipts directly on a temporary root to check the
 * launch refusal and recovery.
 */
using System.Diagnostics;
using NorreVio.Core.Contracts;
using NorreVio.Cover.Windows;
using SkiaSharp;

namespace NorreVio.Tests.Covers;

// The cover worker runs here as the codec launches it on Windows (image on standard input, "--screenshot" for the
// screenshot bounds); its reply is read with the codec's own reader. The AppContainer and Job object around it are
// Windows-only and are not reached here.
public class CoverWorkerTests
{
    /// <summary>
    /// ProcessId is kept so the reply can be matched to the worker that wrote it.
    /// </summary>
    sealed record Reply(int ExitCode, byte[] Output, string Error, int ProcessId);

    static async Task<Reply> RunWorker(byte[] input, bool screenshot = false)
    {
        // Uses DOTNET_HOST_PATH when it is set, otherwise dotnet from the PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "NorreVio.Cover.Worker.dll"));
        if (screenshot) start.ArgumentList.Add("--screenshot");
        using var worker = Process.Start(start)!;
        var output = new MemoryStream();
        // Both output pipes are drained before input is written, so a worker that writes while
        // still reading cannot block on a full pipe.
        Task reading = worker.StandardOutput.BaseStream.CopyToAsync(output);
        Task<string> error = worker.StandardError.ReadToEndAsync();
        // The worker may stop reading and exit early, as it does with oversized input; the
        // resulting IOException is ignored, and the exit code is checked instead.
        try { await worker.StandardInput.BaseStream.WriteAsync(input); } catch (IOException) { }
        // Closing standard input marks the end of the image for the worker.
        worker.StandardInput.Close();
        await reading;
        // Waiting is capped at 60 s, so a stuck worker fails the test.
        await worker.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        return new(worker.ExitCode, output.ToArray(), await error, worker.Id);
    }

    static async Task<NormalizedProfileCover> Read(Reply reply, bool screenshot = false)
    {
        int started = -1;
        // ReadNormalized reports a process id and creation time from the reply; matching that id
        // to the launched process proves the reply came from this worker.
        var image = await WindowsProfileCoverCodec.ReadNormalized(new MemoryStream(reply.Output),
            (pid, creation) => { Assert.True(creation > 0); started = pid; }, screenshot, CancellationToken.None);
        Assert.Equal(reply.ProcessId, started);
        return image;
    }

    // Left half red, right half blue.
    static byte[] Picture(int width, int height, SKEncodedImageFormat format)
    {
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Blue);
            using var red = new SKPaint { Color = SKColors.Red };
            canvas.DrawRect(0, 0, width / 2f, height, red);
        }
        using var data = bitmap.Encode(format, 90);
        return data.ToArray();
    }

    static SKColor Pixel(NormalizedProfileCover image, int x, int y)
    {
        using var bitmap = SKBitmap.Decode(image.Png.AsSpan().ToArray());
        return bitmap.GetPixel(x, y);
    }

    /// <summary>
    /// The loose thresholds tolerate JPEG and scaling error near the colour boundary.
    /// </summary>
    static bool Reddish(SKColor c) => c.Red > 200 && c.Blue < 60;
    static bool Bluish(SKColor c) => c.Blue > 200 && c.Red < 60;

    [Fact]
    public async Task A_large_png_becomes_a_bounded_managed_cover_read_by_the_codec()
    {
        var reply = await RunWorker(Picture(3000, 1500, SKEncodedImageFormat.Png));

        Assert.Equal(0, reply.ExitCode);
        var image = await Read(reply);
        // 3000×1500 is scaled to 2048×1024, which keeps the 2:1 shape with the long side at 2048.
        Assert.Equal((2048, 1024), (image.PixelWidth, image.PixelHeight));
        Assert.True(ManagedCoverPng.Verify(image.Png.AsSpan(), image.PixelWidth, image.PixelHeight));
        // x 10 and x 2037 sit well inside the left and right halves.
        Assert.True(Reddish(Pixel(image, 10, 512)) && Bluish(Pixel(image, 2037, 512)));
    }

    [Fact]
    public async Task A_jpeg_is_turned_upright_by_its_exif_orientation()
    {
        byte[] jpeg = Picture(400, 200, SKEncodedImageFormat.Jpeg);
        // APP1 Exif with Orientation 6 (stored turned: shown after a quarter turn clockwise).
        byte[] exif = [0xFF, 0xE1, 0x00, 0x22, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0,
            (byte)'I', (byte)'I', 0x2A, 0x00, 0x08, 0, 0, 0, 0x01, 0x00,
            0x12, 0x01, 0x03, 0x00, 0x01, 0, 0, 0, 0x06, 0x00, 0, 0, 0, 0, 0, 0];
        // The Exif segment is inserted straight after the JPEG's two-byte start-of-image marker.
        byte[] turned = [.. jpeg[..2], .. exif, .. jpeg[2..]];

        var reply = await RunWorker(turned);

        Assert.Equal(0, reply.ExitCode);
        var image = await Read(reply);
        // After the quarter turn, 400×200 becomes 200×400 and the red left half ends up on top:
        // (100,20) is red and (100,380) is blue.
        Assert.Equal((200, 400), (image.PixelWidth, image.PixelHeight));
        Assert.True(Reddish(Pixel(image, 100, 20)) && Bluish(Pixel(image, 100, 380)));
    }

    [Fact]
    public async Task A_file_that_is_not_an_image_is_refused_without_a_reply()
    {
        // Text that is neither PNG nor JPEG gives exit code 2 and a reason on standard error.
        var reply = await RunWorker("profile,name\nHorns,1\n"u8.ToArray());

        Assert.Equal(2, reply.ExitCode);
        Assert.Contains("neither PNG nor JPEG", reply.Error);
        Assert.Equal(24, reply.Output.Length);
        // The 24-byte reply ends before ReadNormalized has what it needs, so reading throws
        // EndOfStreamException.
        await Assert.ThrowsAsync<EndOfStreamException>(() => Read(reply));
    }

    [Fact]
    public async Task Damaged_or_oversized_images_are_refused_with_their_reason()
    {
        byte[] png = Picture(64, 64, SKEncodedImageFormat.Png);

        // The first half of a PNG is damaged input and gives exit code 3.
        var damaged = await RunWorker(png[..(png.Length / 2)]);
        // A valid PNG followed by 16 MiB (16_777_216 bytes) of zeros is refused as oversized with
        // exit code 4.
        var oversized = await RunWorker([.. png, .. new byte[16 * 1024 * 1024]]);

        Assert.Equal(3, damaged.ExitCode);
        Assert.Equal(4, oversized.ExitCode);
        // Both refusals produce the same 24-byte reply length as the non-image case.
        Assert.Equal(24, damaged.Output.Length);
        Assert.Equal(24, oversized.Output.Length);
    }

    [Fact]
    public async Task Screenshot_mode_keeps_larger_images_and_only_the_screenshot_reader_accepts_them()
    {
        var reply = await RunWorker(Picture(3000, 1500, SKEncodedImageFormat.Png), screenshot: true);

        Assert.Equal(0, reply.ExitCode);
        var image = await Read(reply, screenshot: true);
        Assert.Equal((3000, 1500), (image.PixelWidth, image.PixelHeight));
        // The same 3000×1500 reply that the screenshot reader accepts is refused by the default
        // reader with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => Read(reply));
    }

    [Fact]
    public async Task The_reader_refuses_a_reply_whose_png_was_altered()
    {
        var reply = await RunWorker(Picture(32, 32, SKEncodedImageFormat.Png));
        // Inverts the byte 84 bytes into the reply; the reader must detect the altered PNG.
        reply.Output[24 + 40 + 20] ^= 0xFF;

        await Assert.ThrowsAsync<InvalidDataException>(() => Read(reply));
    }

    [Fact]
    public async Task The_codec_launches_no_worker_whose_sha256_differs()
    {
        var root = Directory.CreateTempSubdirectory("norrevio-covers-");
        try
        {
            var codec = new WindowsProfileCoverCodec(Path.Combine(AppContext.BaseDirectory, "NorreVio.Cover.Worker.dll"),
                new string('0', 64), root.FullName);

            // NormalizeAsync is expected to refuse before any launch: the result carries an
            // operation id but no worker, and no worker-operations directory is written under the
            // root.
            var result = await codec.NormalizeAsync(Picture(8, 8, SKEncodedImageFormat.Png));

            Assert.Equal(CoverFailure.WorkerUnavailable, result.Failure);
            Assert.NotNull(result.WorkerOperationId);
            Assert.Null(result.Worker);
            Assert.False(Directory.Exists(Path.Combine(root.FullName, "worker-operations")));
        }
        finally { root.Delete(true); }
    }

    [Fact]
    public async Task Recovery_retires_only_receipts_it_can_prove_finished()
    {
        var root = Directory.CreateTempSubdirectory("norrevio-covers-");
        try
        {
            var receipts = new CoverWorkerReceipts(root.FullName);
            var codec = new WindowsProfileCoverCodec(Path.Combine(AppContext.BaseDirectory, "NorreVio.Cover.Worker.dll"),
                new string('0', 64), root.FullName);
            using var self = Process.GetCurrentProcess();
            // The live receipt names this test process and its start time as UTC file time, so the
            // recorded process is still running.
            var live = new CoverWorkerReceipt(1, Guid.NewGuid(), new string('A', 64), Environment.ProcessId,
                self.StartTime.ToUniversalTime().ToFileTimeUtc());
            // No process id is recorded, so nothing shows that the worker ever started.
            var unobserved = new CoverWorkerReceipt(1, Guid.NewGuid(), new string('A', 64));
            var retired = new CoverWorkerReceipt(1, Guid.NewGuid(), new string('A', 64), Retired: true);
            foreach (var receipt in new[] { live, unobserved, retired }) await receipts.Save(null, receipt);

            var active = await codec.RecoverWorkerResourcesAsync(live.OperationId);
            var unproven = await codec.RecoverWorkerResourcesAsync(unobserved.OperationId);
            var done = await codec.RecoverWorkerResourcesAsync(retired.OperationId);
            // An operation id with no receipt at all.
            var missing = await codec.RecoverWorkerResourcesAsync(Guid.NewGuid());

            Assert.Equal(CoverFailure.Ambiguous, active.Failure);
            Assert.Contains("remains active", active.Detail);
            Assert.Equal(CoverFailure.Ambiguous, unproven.Failure);
            Assert.Contains("not durably observed", unproven.Detail);
            // The unproven receipt is left on disk unchanged.
            Assert.Equal(unobserved, await receipts.Read(unobserved.OperationId));
            Assert.Equal(CoverFailure.None, done.Failure);
            // An unknown operation is reported as Ambiguous, not as success.
            Assert.Equal(CoverFailure.Ambiguous, missing.Failure);
        }
        finally { root.Delete(true); }
    }
}
