/*
 * Supplies the application's branding images. It reads the icon file from an embedded manifest
 * resource, parses that file into its directory entries and narrows them to one image for a
 * requested size. It also chooses the wordmark PNG by display scale. IconBytes feeds Entries,
 * whose result Pick chooses from; Brand maps a scale through BrandName to a resource name and
 * keeps one decoded image per name.
 */
namespace NorreVio.Desktop.Studio;

using System.Buffers.Binary;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// The app's brand artwork for the window chrome: its own icons, taken from the resources it already ships.
internal static class StudioBrandArt
{
    /// The application icon's manifest resource.
    internal const string IconResource = "NorreVio.Desktop.Branding.norrevio.ico";

    /// <summary>
    /// Holds the icon bytes after the first read so later calls skip the resource stream.
    /// </summary>
    private static byte[]? icon;

    internal static byte[] IconBytes()
    {
        if (icon is { } cached)
        {
            return cached;
        }

        using var stream = typeof(StudioBrandArt).Assembly.GetManifestResourceStream(IconResource)
            ?? throw new InvalidDataException("The NorreVio icon resource is missing.");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return icon = buffer.ToArray();
    }

    /// The images an .ico file carries, in file order; a dimension byte of 0 means 256, as on disk.
    internal static IReadOnlyList<IconEntry> Entries(ReadOnlySpan<byte> ico)
    {
        // The six-byte header must carry a reserved 0 and type 1 (icon) before the image count is
        // trusted.
        if (ico.Length < 6 || BinaryPrimitives.ReadUInt16LittleEndian(ico) != 0 ||
            BinaryPrimitives.ReadUInt16LittleEndian(ico[2..]) != 1)
        {
            throw new InvalidDataException("Not an icon file.");
        }

        var count = BinaryPrimitives.ReadUInt16LittleEndian(ico[4..]);
        // Each directory entry takes 16 bytes after the header, so three images need at least 54
        // bytes, and their data may not start before offset 54.
        if (count == 0 || ico.Length < 6 + count * 16)
        {
            throw new InvalidDataException("Truncated icon directory.");
        }

        var list = new List<IconEntry>(count);
        for (var index = 0; index < count; index++)
        {
            var entry = ico.Slice(6 + index * 16, 16);
            var size = entry[0] == 0 ? 256 : entry[0];
            var length = BinaryPrimitives.ReadInt32LittleEndian(entry[8..]);
            var offset = BinaryPrimitives.ReadInt32LittleEndian(entry[12..]);
            // The long addition keeps offset plus length from overflowing int before the bounds
            // check.
            if (length <= 0 || offset < 6 + count * 16 || (long)offset + length > ico.Length)
            {
                throw new InvalidDataException("Icon entry outside the file.");
            }

            list.Add(new IconEntry(size, offset, length));
        }

        return list;
    }

    /// The smallest image not below <paramref name="size"/>; failing that, the largest available.
    internal static IconEntry Pick(IReadOnlyList<IconEntry> entries, int size) =>
        entries.Where(e => e.Size >= size).OrderBy(e => e.Size).Cast<IconEntry?>().FirstOrDefault()
        ?? entries.MaxBy(e => e.Size);

    internal readonly record struct IconEntry(int Size, int Offset, int Length);

    private static readonly Dictionary<string, ImageSource> brands = new(StringComparer.Ordinal);

    internal static readonly (double Scale, string Resource)[] BrandScales =
    [
        (1.0, "1x"), (1.25, "1_25x"), (1.5, "1_5x"), (2.0, "2x"), (3.0, "3x"),
    ];

    internal static string BrandName(double scale) =>
        BrandScales.FirstOrDefault(s => s.Scale >= scale - 0.01).Resource ?? BrandScales[^1].Resource;

    /// The wordmark PNG for this scale, frozen so every caller shares one decode.
    internal static ImageSource Brand(double scale)
    {
        var name = BrandName(scale);
        // The lock guards the shared dictionary, and scales that map to one name share one cached
        // image.
        lock (brands)
        {
            if (brands.TryGetValue(name, out var cached))
            {
                return cached;
            }

            var brand = new System.Windows.Media.Imaging.BitmapImage();
            brand.BeginInit();
            brand.UriSource = new Uri(
                "pack://application:,,,/NorreVio.Desktop;component/Studio/Branding/norrevio-gui-brand@" + name + ".png");
            // OnLoad decodes the whole file during EndInit, and freezing makes the image read-only
            // so it can be shared across threads.
            brand.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            brand.EndInit();
            brand.Freeze();
            brands[name] = brand;
            return brand;
        }
    }
}
