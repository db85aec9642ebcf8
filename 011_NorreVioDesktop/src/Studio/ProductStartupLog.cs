/*
 * Appends one JSON line per startup stage, carrying a UTC timestamp and the process id, to a log
 * under local application data or to PathOverride.
 */
using System;
using System.IO;
using System.Text.Json;

namespace NorreVio.Desktop.Studio;

internal sealed class ProductStartupLog
{
    internal static string? PathOverride { get; set; }
    /// <summary>
    /// PathOverride is read once per instance, so it must be set before construction to take
    /// effect.
    /// </summary>
    public string Path { get; } = PathOverride ?? System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NorreVio",
            "Logs",
            "studio.log");

    public void Write(string stage, object? detail = null)
    {
        // IO and access-denied failures are ignored, so the entry is simply lost rather than
        // stopping the caller.
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            using var handle = new FileStream(Path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
            // A log past 1 MiB is emptied before the new line is appended.
            if (handle.Length > 1_048_576) handle.SetLength(0);
            handle.Position = handle.Length;
            using var stream = new StreamWriter(handle);
            stream.WriteLine(JsonSerializer.Serialize(
                new { timestamp = DateTimeOffset.UtcNow, processId = Environment.ProcessId, stage, detail }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
