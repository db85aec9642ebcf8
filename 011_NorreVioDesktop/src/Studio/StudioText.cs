namespace NorreVio.Desktop.Studio;

/// <summary>Text from outside the Studio (exception messages, file names) made fit for one displayed line.</summary>
internal static class StudioText
{
    private const int MaximumLength = 240;

    internal static string Safe(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var line = new string(value.Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        return line.Length <= MaximumLength ? line : line[..MaximumLength] + "…";
    }
}
