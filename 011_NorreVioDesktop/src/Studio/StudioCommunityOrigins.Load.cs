using System.IO;
using System.Text.Json;

namespace NorreVio.Desktop.Studio;

internal sealed partial class StudioCommunityOrigins
{
    /// <summary>
    /// Reads the registry. A missing file is an empty registry; a file that cannot be read blocks writes
    /// until it can; an invalid file reads as empty and is moved aside by the next write.
    /// </summary>
    private void Load()
    {
        try
        {
            entries = File.Exists(path) ? Parse(File.ReadAllBytes(path)) : new();
            invalidFile = false;
            readFailed = false;
            LoadFailure = null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            entries = new();
            readFailed = true;
            LoadFailure = exception.Message;
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException or FormatException
            or KeyNotFoundException or InvalidOperationException or ArgumentException)
        {
            entries = new();
            invalidFile = true;
            readFailed = false;
            LoadFailure = exception.Message;
        }
    }
}
