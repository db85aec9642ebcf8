/*
 * Turns one PNG or JPEG read from standard input into a bounded, upright, sRGB RGBA PNG on
 * standard output. Main writes and flushes the start receipt before reading anything, reads a
 * bounded input, then hands it to Normalize. Normalize checks the signature, decodes at a reduced
 * size where the codec allows, draws through an orientation matrix into a target sized by Fit,
 * encodes the result and strips chunks with KeepManagedChunks. Only a zero code lets Main write
 * the header and PNG; every other path returns an exit code and sends its reason through Fail.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using SkiaSharp;

namespace NorreVio.Cover.Worker;

/// <summary>
/// The cover worker that WindowsProfileCoverCodec launches: reads one PNG or JPEG (at most 16 MiB) from standard
/// input and writes the reply the codec reads on standard output: the 24-byte start receipt "CCVS", the 40-byte
/// header "CCV2" and the normalised PNG (8-bit RGBA, sRGB, bounded). "--screenshot" selects the screenshot bounds.
/// A refused input writes no header; a short reason goes to standard error and the exit code names the failure.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Exit codes seen by the launcher, with 0 meaning success; InputLimit covers both oversized
    /// input and too many decoded pixels.
    /// </summary>
    internal const int Refused = 1, UnsupportedFormat = 2, InvalidData = 3, InputLimit = 4, UnsupportedColor = 5, OutputLimit = 6, MemoryLimit = 7;
    private const int InputBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Ceiling of 64 Mi decoded pixels, checked after any downscaling done by the codec.
    /// </summary>
    private const long DecodedPixels = 64L * 1024 * 1024;

    private static int Main(string[] args)
    {
        // Screenshot mode needs "--screenshot" as the only argument; any other argument list is
        // refused before anything is written.
        bool screenshot = args is ["--screenshot"];
        if (args.Length != 0 && !screenshot)
            return Fail(Refused, "Usage: NorreVio.Cover.Worker [--screenshot] < image > reply");
        using Stream output = Console.OpenStandardOutput();
        // The receipt is written and flushed before the input is read, so it is already out even
        // if reading or decoding fails later.
        output.Write(StartReceipt());
        output.Flush();
        byte[] input;
        using (Stream source = Console.OpenStandardInput())
        {
            input = ReadBounded(source);
        }
        // ReadBounded stops once past the limit, so a length above 16 MiB marks input that is too
        // large, while exactly 16 MiB is accepted.
        if (input.Length > InputBytes)
            return Fail(InputLimit, "Input exceeds 16 MiB.");
        int code;
        byte[] png; int width, height; string? reason;
        try
        {
            // An OutOfMemoryException raised anywhere in Normalize maps to MemoryLimit instead of
            // ending the process with an unhandled exception.
            code = Normalize(input, screenshot, out png, out width, out height, out reason);
        }
        catch (OutOfMemoryException)
        {
            return Fail(MemoryLimit, "Image needs more memory than the worker may use.");
        }
        // On failure no header follows the receipt, so the reader gets no image.
        if (code != 0)
            return Fail(code, reason!);
        // The header carries the PNG length and is followed by exactly that many bytes.
        output.Write(Header(screenshot, width, height, png.Length));
        output.Write(png);
        output.Flush();
        return 0;
    }

    private static int Fail(int code, string reason)
    {
        Console.Error.Write(reason);
        return code;
    }

    /// <summary>
    /// Builds 24 little-endian bytes: the tag at offset 0, the process ID at 4, the process start
    /// time as a UTC FILETIME at 8, a constant 1 at 16, and zeros after that.
    /// </summary>
    private static byte[] StartReceipt()
    {
        var start = new byte[24];
        using Process self = Process.GetCurrentProcess();
        BinaryPrimitives.WriteUInt32LittleEndian(start, 0x53564343u);
        BinaryPrimitives.WriteUInt32LittleEndian(start.AsSpan(4), (uint)Environment.ProcessId);
        BinaryPrimitives.WriteInt64LittleEndian(start.AsSpan(8), self.StartTime.ToUniversalTime().ToFileTimeUtc());
        BinaryPrimitives.WriteUInt32LittleEndian(start.AsSpan(16), 1);
        return start;
    }

    /// <summary>
    /// Builds 40 little-endian bytes: the tag at 0, 1 for screenshot mode at 4, width at 8, height
    /// at 12, PNG length at 16, and zeros from 20 on.
    /// </summary>
    private static byte[] Header(bool screenshot, int width, int height, int length)
    {
        var header = new byte[40];
        BinaryPrimitives.WriteUInt32LittleEndian(header, 0x32564343u);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), screenshot ? 1u : 0u);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), (uint)width);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(12), (uint)height);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(16), (uint)length);
        return header;
    }

    private static byte[] ReadBounded(Stream source)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        // The limit is tested before each write, so the buffer can exceed it by at most one 80 KiB
        // chunk; that is enough for Main to detect excess input without reading all of it.
        while ((read = source.Read(chunk)) > 0 && buffer.Length <= InputBytes)
            buffer.Write(chunk, 0, read);
        return buffer.ToArray();
    }

    private static int Normalize(byte[] input, bool screenshot, out byte[] png, out int width, out int height, out string? reason)
    {
        png = []; width = height = 0; reason = null;
        ReadOnlySpan<byte> bytes = input;
        // The PNG signature and the JPEG start-of-image marker set the expected format, and the
        // codec's own detection must agree, so data that only starts like one format is rejected.
        bool isPng = bytes.StartsWith((ReadOnlySpan<byte>)[137, 80, 78, 71, 13, 10, 26, 10]);
        bool isJpeg = bytes.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF]);
        if (!isPng && !isJpeg)
        { reason = "Input is neither PNG nor JPEG."; return UnsupportedFormat; }
        using SKData data = SKData.CreateCopy(input);
        using SKCodec? codec = SKCodec.Create(data);
        if (codec is null || codec.EncodedFormat != (isPng ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg))
        { reason = "Image data cannot be read."; return InvalidData; }
        SKImageInfo source = codec.Info;
        if (source.Width <= 0 || source.Height <= 0)
        { reason = "Image has no pixels."; return InvalidData; }
        if (source.ColorType == SKColorType.Unknown)
        { reason = "Image colour format is not supported."; return UnsupportedColor; }
        // These four origins rotate by 90 degrees, so the upright image swaps the stored width and
        // height before Fit sizes the target.
        bool turned = codec.EncodedOrigin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop
            or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
        (int upright, int across) = turned ? (source.Width, source.Height) : (source.Height, source.Width);
        (double scale, width, height) = Fit(across, upright, screenshot);
        // JPEG decodes straight to a smaller size where the codec supports it; the rest is resampled below.
        SKSizeI decoded = codec.GetScaledDimensions((float)Math.Max(scale, 1.0 / 8));
        // A scaled size of zero, or one larger than the stored image, falls back to full-size
        // decoding; the scale passed to the codec is never below 1/8.
        if (decoded.Width < 1 || decoded.Height < 1 || decoded.Width > source.Width || decoded.Height > source.Height)
            decoded = new(source.Width, source.Height);
        // Checked on the decode size, so a large JPEG that the codec shrinks can still pass.
        if ((long)decoded.Width * decoded.Height > DecodedPixels)
        { reason = "Image has too many pixels."; return InputLimit; }
        // Decodes into premultiplied RGBA8888 in sRGB, converting colour where the codec can;
        // InvalidConversion means it cannot.
        var info = new SKImageInfo(decoded.Width, decoded.Height, SKColorType.Rgba8888, SKAlphaType.Premul, SKColorSpace.CreateSrgb());
        using var pixels = new SKBitmap();
        if (!pixels.TryAllocPixels(info))
        { reason = "Image needs more memory than the worker may use."; return MemoryLimit; }
        SKCodecResult result = codec.GetPixels(info, pixels.GetPixels());
        if (result is SKCodecResult.InvalidConversion)
        { reason = "Image colour format is not supported."; return UnsupportedColor; }
        if (result is not SKCodecResult.Success)
        { reason = "Image data cannot be decoded: " + result; return InvalidData; }
        using var normalized = new SKBitmap();
        // Allocates the target at the final Fit size, apart from the decode buffer; both stay
        // alive until drawing is finished.
        if (!normalized.TryAllocPixels(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul, SKColorSpace.CreateSrgb())))
        { reason = "Image needs more memory than the worker may use."; return MemoryLimit; }
        using (var canvas = new SKCanvas(normalized))
        {
            // Clearing to transparent gives defined alpha wherever the drawn image leaves pixels
            // uncovered.
            canvas.Clear(SKColors.Transparent);
            // The matrix maps drawn coordinates onto the upright target, and drawing uses the
            // stored axes, so for turned origins the rectangle is height by width.
            canvas.SetMatrix(Orientation(codec.EncodedOrigin, width, height));
            (int drawnWidth, int drawnHeight) = turned ? (height, width) : (width, height);
            using SKImage image = SKImage.FromBitmap(pixels);
            // Mitchell cubic sampling resamples the decoded size down to the target size.
            canvas.DrawImage(image, new SKRect(0, 0, drawnWidth, drawnHeight), new SKSamplingOptions(SKCubicResampler.Mitchell));
        }
        using SKData encoded = normalized.PeekPixels().Encode(new SKPngEncoderOptions(SKPngEncoderFilterFlags.AllFilters, 9));
        // The PNG is encoded at level 9 with all filters; a null result is reported as
        // InvalidData.
        if (encoded is null)
        { reason = "Image cannot be encoded."; return InvalidData; }
        // The output limit is applied to the PNG after stripping, not to the raw encoder output.
        png = KeepManagedChunks(encoded.Span);
        // Screenshots may reach 32 MiB and covers 8 MiB.
        if (png.Length > (screenshot ? 32 : 8) * 1024 * 1024)
        { reason = "Normalised image exceeds the output limit."; return OutputLimit; }
        return 0;
    }

    // Covers fit 2048 per axis (so at most 4 Mi pixels); screenshots fit 8192 per axis and 16 Mi pixels. Never enlarged.
    private static (double Scale, int Width, int Height) Fit(int width, int height, bool screenshot)
    {
        int axis = screenshot ? 8192 : 2048;
        long pixels = screenshot ? 16 * 1024 * 1024 : 4 * 1024 * 1024;
        // The scale is the smallest of 1, both axis ratios and the square root of the pixel-budget
        // ratio, so the image is never enlarged. For a 4000 × 3000 cover the axis ratios are 0.512
        // and 0.683 and the pixel root is about 0.591, giving scale 0.512 and a 2048 × 1536
        // target.
        double scale = Math.Min(1, Math.Min((double)axis / width, (double)axis / height));
        scale = Math.Min(scale, Math.Sqrt(pixels / ((double)width * height)));
        // Adding 1e-6 stops an exact product such as 2048.0 from flooring to 2047 through rounding
        // error; both sides are then clamped to 1 through axis.
        int fitWidth = Math.Clamp((int)Math.Floor(width * scale + 1e-6), 1, axis);
        int fitHeight = Math.Clamp((int)Math.Floor(height * scale + 1e-6), 1, axis);
        // Flooring and clamping can still leave the product over budget, so the longer side
        // shrinks one pixel at a time until it fits.
        while ((long)fitWidth * fitHeight > pixels)
            if (fitWidth >= fitHeight) fitWidth--; else fitHeight--;
        return (scale, fitWidth, fitHeight);
    }

    // Maps the decoded (stored) image onto the upright target of width x height.
    private static SKMatrix Orientation(SKEncodedOrigin origin, int width, int height) => origin switch
    {
        SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, width, 0, 1, 0, 0, 0, 1),
        SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, width, 0, -1, height, 0, 0, 1),
        SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, height, 0, 0, 1),
        SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
        SKEncodedOrigin.RightTop => new SKMatrix(0, -1, width, 1, 0, 0, 0, 0, 1),
        SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, width, -1, 0, height, 0, 0, 1),
        SKEncodedOrigin.LeftBottom => new SKMatrix(0, 1, 0, -1, 0, height, 0, 0, 1),
        _ => SKMatrix.Identity,
    };

    // The managed cover PNG holds IHDR, IDAT and IEND, and before the data only sRGB, gAMA or pHYs.
    private static byte[] KeepManagedChunks(ReadOnlySpan<byte> encoded)
    {
        using var kept = new MemoryStream(encoded.Length);
        // Copies the 8-byte PNG signature unchanged.
        kept.Write(encoded[..8]);
        // Each chunk holds a 4-byte big-endian length, a 4-byte type, its data and a 4-byte CRC,
        // so it takes length + 12 bytes; the loop stops when fewer than 12 bytes remain.
        for (int offset = 8; offset + 12 <= encoded.Length;)
        {
            // checked makes any length above int.MaxValue throw OverflowException.
            int length = checked((int)BinaryPrimitives.ReadUInt32BigEndian(encoded[offset..]));
            ReadOnlySpan<byte> type = encoded.Slice(offset + 4, 4);
            // Kept chunks are copied whole, CRC included; gAMA is kept only when its stored value
            // is 45455, and every other chunk type is dropped.
            if (type.SequenceEqual("IHDR"u8) || type.SequenceEqual("IDAT"u8) || type.SequenceEqual("IEND"u8)
                || type.SequenceEqual("sRGB"u8) || type.SequenceEqual("pHYs"u8)
                || (type.SequenceEqual("gAMA"u8) && BinaryPrimitives.ReadUInt32BigEndian(encoded[(offset + 8)..]) == 45455))
                kept.Write(encoded.Slice(offset, length + 12));
            // Every chunk, kept or dropped, moves the offset on by its full size.
            offset += length + 12;
        }
        return kept.ToArray();
    }
}
