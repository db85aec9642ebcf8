using System.Globalization;
using System.IO;
using System.Linq;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;
using NorreVio.Localization;
using NorreVio.Persistence;

namespace NorreVio.Desktop.Studio;

public sealed record StudioWavImportFile(
    string Source,
    Guid? VariantId,
    bool Added,
    string Detail)
{
    public string UserDetail { get; init; } = "This file was not added. Check that it is an accessible audio file.";
}

public sealed record StudioWavImportResult(
    SlotTarget Target,
    IReadOnlyList<StudioWavImportFile> Files,
    int Requested,
    string? StopReason)
{
    public int Added => Files.Count(f => f.Added);
    public int Rejected => Files.Count(f => !f.Added);
    public int NotAttempted => Requested - Files.Count;
}

internal static class StudioStartupLanguage
{
    internal static async Task ApplyAsync(string[] arguments, string directory)
    {
        string? preference = null;
        try
        {
            var request = ProductLaunchRequest.Parse(arguments, directory);
            var root = request is null ? ExplicitSettingsRoot(arguments) : ProductStartupOptions.Load(request.Configuration).SettingsRoot;
            if (root is not null)
            {
                var document = await new JsonApplicationSettingsStore(root).LoadAsync();
                if (document.Status == LoadStatus.Loaded)
                {
                    preference = document.Document?.LanguagePreference;
                }
                else
                {
                    System.Diagnostics.Trace.TraceWarning("L10N:startup-settings:{0}", document.Status);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException
            or UnauthorizedAccessException or System.Text.Json.JsonException
            or ArgumentException
            or NotSupportedException)
        {
            System.Diagnostics.Trace.TraceWarning("L10N:startup-language:{0}", exception.GetType().Name);
        }
        LocalizationService.Current.ApplyPreference(preference);
    }

    // Display only: an ordinary read that never blocks launch.
    // One marker per failure class.
    internal static async Task<string?> ReadPreferenceAsync(string settingsRoot)
    {
        try
        {
            var document = await new JsonApplicationSettingsStore(settingsRoot).LoadAsync();
            return document.Status == LoadStatus.Loaded ? document.Document?.LanguagePreference : null;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            System.Diagnostics.Trace.TraceWarning("L10N:splash-language:{0}", exception.GetType().Name);
            return null;
        }
    }

    private static string? ExplicitSettingsRoot(string[] args)
    {
        if (args.Length != 12
            || args[0] != "--product-profile8"
            || args[1] != "--store"
            || args[3] != "--settings"
            || args[5] != "--engine-config"
            || args[7] != "--cover-worker"
            || args[9] != "--cover-sha256"
            || args[11] != "--attended"
            || !Path.IsPathFullyQualified(args[2])
            || !Path.IsPathFullyQualified(args[4])
            || !Path.IsPathFullyQualified(args[6])
            || !Path.IsPathFullyQualified(args[8]))
        {
            return null;
        }
        return args[4];
    }
}

/// Parsing and formatting for the timeout setting, which the settings store
/// keeps in milliseconds while the controls expose seconds.
public static class StudioTimeoutText
{
    public const long StepMilliseconds = 100;
    public const long MinimumMilliseconds = StepMilliseconds;
    public const long MaximumMilliseconds = 60 * 100L;

    private const long ExactLimitMilliseconds = long.MaxValue / 10_000;

    public static string Format(long milliseconds, CultureInfo culture)
    {
        var seconds = (decimal)milliseconds / 1000m;
        return seconds.ToString(milliseconds % StepMilliseconds == 0 ? "0.0" : "0.0##", culture);
    }

    /// Parses user text to a count of seconds rounded to the nearest tenth.
    /// Accepts an optional leading plus sign and one decimal separator;
    /// rejects empty or symbol-only input, multiple separators and values
    /// outside the allowed range.
    public static bool TryParse(string text, CultureInfo culture, out long milliseconds, out string error) =>
        TryParse(text, culture, out milliseconds, out error, out _);

    internal static bool TryParse(
        string text,
        CultureInfo culture,
        out long milliseconds,
        out string error,
        out object? display)
    {
        milliseconds = 0;
        error = "Enter a duration in seconds (for example " + Format(3500, culture) + ").";
        display = WorkspaceText.T("Behavior.Timeout.Invalid", Format(3500, culture));
        var normalized = text.Trim();
        if (normalized.StartsWith('+'))
        {
            normalized = normalized[1..];
        }

        var separator = culture.NumberFormat.NumberDecimalSeparator;
        var parts = normalized.Split(separator);
        if (parts.Length is < 1 or > 2
            || parts.All(p => p.Length == 0)
            || parts.Any(p => p.Any(c => c is < '0' or > '9')))
        {
            return false;
        }
        if (parts[0].Length == 0)
        {
            parts[0] = "0";
        }

        if (!long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var whole))
        {
            return false;
        }

        var fraction = parts.Length == 2 ? parts[1] : "";
        var tenth = int.Parse(fraction[..Math.Min(2, fraction.Length)].PadRight(2, '0'),
            CultureInfo.InvariantCulture);
        long total;
        try
        {
            total = checked((whole * 10 + ((tenth + 5) / 10)));
        }
        catch (OverflowException)
        {
            total = long.MaxValue / 100;
        }

        if (total is < 1 or > 60)
        {
            error = "Use a value from " + Format(100, culture) + " to "
                + Format(MaximumMilliseconds, culture) + " seconds.";
            display = WorkspaceText.T("Behavior.Timeout.Range", Format(100, culture), Format(MaximumMilliseconds, culture));
            return false;
        }

        milliseconds = total * 100;
        error = null;
        display = null;
        return true;
    }

    public static string FormatExact(long milliseconds, CultureInfo culture) =>
        ((decimal)milliseconds / 1000m).ToString("0.###", culture);

    /// Parses user text to a positive count of seconds with whole-millisecond
    /// precision. Extra decimals are accepted only when they are zeros; any
    /// finer precision is rejected rather than rounded.
    public static bool TryParseExact(string text, CultureInfo culture, out long milliseconds, out string error) =>
        TryParseExact(text, culture, out milliseconds, out error, out _);

    internal static bool TryParseExact(
        string text,
        CultureInfo culture,
        out long milliseconds,
        out string error,
        out object? display)
    {
        milliseconds = 0;
        error = "Enter a positive duration in seconds, with whole-millisecond precision (for example "
            + FormatExact(3125, culture) + ").";
        display = WorkspaceText.T("Behavior.Timeout.Invalid", FormatExact(3125, culture));
        var normalized = text.Trim();
        if (normalized.StartsWith('+'))
        {
            normalized = normalized[1..];
        }

        var separator = culture.NumberFormat.NumberDecimalSeparator;
        var parts = normalized.Split(separator);
        if (parts.Length is < 1 or > 2
            || parts.All(p => p.Length == 0)
            || parts.Any(p => p.Any(c => c is < '0' or > '9')))
        {
            return false;
        }
        if (parts[0].Length == 0)
        {
            parts[0] = "0";
        }

        if (!long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var whole))
        {
            return false;
        }

        var fraction = parts.Length == 2 ? parts[1] : "";
        if (fraction.Length > 3 && fraction[3..].Any(c => c != '0'))
        {
            error = "Use whole milliseconds: the smallest step is " + FormatExact(1, culture)
                + " seconds. Values are never rounded.";
            display = WorkspaceText.T("Behavior.Timeout.Precision", FormatExact(1, culture));
            return false;
        }

        var thousandths = fraction[..Math.Min(3, fraction.Length)].PadRight(3, '0');
        try
        {
            milliseconds = checked(whole * 1000 + int.Parse(thousandths, CultureInfo.InvariantCulture));
        }
        catch (OverflowException)
        {
            return false;
        }

        if (milliseconds is < 1 or > ExactLimitMilliseconds)
        {
            error = "Enter a positive duration within the technical limit of "
                + FormatExact(ExactLimitMilliseconds, culture) + " seconds.";
            display = WorkspaceText.T("Behavior.Timeout.Limit", FormatExact(ExactLimitMilliseconds, culture));
            milliseconds = 0;
            return false;
        }

        error = null;
        display = null;
        return true;
    }
}
